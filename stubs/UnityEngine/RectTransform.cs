// Stand-in for the Unity engine (not Unity's code): a Transform laid out as a rectangle relative
// to its parent's rectangle. A RectTransform with no RectTransform parent is a canvas root: it
// covers the 1920x1080 screen, and world units are screen pixels (origin at bottom left).
namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        internal const float CanvasWidth = 1920f, CanvasHeight = 1080f;

        internal RectTransform()
        {
        }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        /// <summary>Lower-left corner relative to the anchors.</summary>
        public Vector2 offsetMin
        {
            get { return anchoredPosition - Vector2.Scale(sizeDelta, pivot); }
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }

        /// <summary>Upper-right corner relative to the anchors.</summary>
        public Vector2 offsetMax
        {
            get { return anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); }
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        /// <summary>True when no RectTransform is above: the object stands for a screen canvas.</summary>
        internal bool IsCanvasRoot
        {
            get { return !(parentField is RectTransform); }
        }

        /// <summary>The rectangle in local space (relative to the pivot).</summary>
        public Rect rect
        {
            get
            {
                Vector2 size = Size;
                Vector2 p = IsCanvasRoot ? new Vector2(0.5f, 0.5f) : pivot;
                return new Rect(-p.x * size.x, -p.y * size.y, size.x, size.y);
            }
        }

        private Vector2 Size
        {
            get
            {
                if (IsCanvasRoot) return new Vector2(CanvasWidth, CanvasHeight);
                Rect pr = ((RectTransform)parentField).rect;
                return new Vector2(pr.width * (anchorMax.x - anchorMin.x) + sizeDelta.x,
                                   pr.height * (anchorMax.y - anchorMin.y) + sizeDelta.y);
            }
        }

        // The point in the parent's rect the anchored position is measured from.
        private Vector2 AnchorReference
        {
            get
            {
                Rect pr = ((RectTransform)parentField).rect;
                Vector2 a = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
                return new Vector2(pr.x + pr.width * a.x, pr.y + pr.height * a.y);
            }
        }

        internal override Vector3 GetLocalPosition()
        {
            if (IsCanvasRoot)
            {
                // A canvas root sits at the screen centre unless it was put under a plain Transform.
                return parentField == null ? new Vector3(CanvasWidth / 2f, CanvasHeight / 2f, localPositionField.z) : localPositionField;
            }
            Vector2 p = AnchorReference + anchoredPosition;
            return new Vector3(p.x, p.y, localPositionField.z);
        }

        internal override void SetLocalPosition(Vector3 value)
        {
            localPositionField = value;
            if (!IsCanvasRoot) anchoredPosition = new Vector2(value.x, value.y) - AnchorReference;
        }

        /// <summary>Fills the array with the world corners: bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4) return;
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }
}
