// Stand-in for the Unity engine (not Unity's code): 2D rectangles and 3D bounding boxes.
using System;
using System.Globalization;

namespace UnityEngine
{
    public struct Rect
    {
        private float xField, yField, widthField, heightField;

        public Rect(float x, float y, float width, float height)
        {
            xField = x;
            yField = y;
            widthField = width;
            heightField = height;
        }

        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax)
        {
            return new Rect(xmin, ymin, xmax - xmin, ymax - ymin);
        }

        public float x { get { return xField; } set { xField = value; } }
        public float y { get { return yField; } set { yField = value; } }
        /// <summary>
        /// Unity's Rect also lets width and height be set.
        /// </summary>
        public float width { get { return widthField; } }
        public float height { get { return heightField; } }
        /// <summary>
        /// Unity's xMin is x itself even for a negative width; here the smaller edge is taken, so
        /// Overlaps and Contains accept flipped rectangles as Unity does only with allowInverse.
        /// </summary>
        public float xMin { get { return Math.Min(xField, xField + widthField); } }
        public float xMax { get { return Math.Max(xField, xField + widthField); } }
        public float yMin { get { return Math.Min(yField, yField + heightField); } }
        public float yMax { get { return Math.Max(yField, yField + heightField); } }
        public Vector2 center { get { return new Vector2(xField + widthField / 2f, yField + heightField / 2f); } }

        public bool Overlaps(Rect other)
        {
            return other.xMax > xMin && other.xMin < xMax && other.yMax > yMin && other.yMin < yMax;
        }

        public bool Contains(Vector2 point)
        {
            return point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;
        }

        public override bool Equals(object other)
        {
            return other is Rect r && r.xField == xField && r.yField == yField && r.widthField == widthField && r.heightField == heightField;
        }

        public override int GetHashCode() { return xField.GetHashCode() ^ (widthField.GetHashCode() << 2) ^ (yField.GetHashCode() >> 2) ^ (heightField.GetHashCode() >> 1); }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "(x:{0:F2}, y:{1:F2}, width:{2:F2}, height:{3:F2})", xField, yField, widthField, heightField);
        }
    }

    public struct Bounds
    {
        internal Vector3 centerField;
        internal Vector3 sizeField;

        internal Bounds(Vector3 center, Vector3 size)
        {
            centerField = center;
            sizeField = size;
        }

        public Vector3 size { get { return sizeField; } }
    }
}
