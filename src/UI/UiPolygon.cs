using UnityEngine;
using UnityEngine.UI;

namespace Perimetro.UI
{
    /// <summary>
    /// One regular polygon of a composite icon, in body radii: the unit body is a polygon of
    /// radius 1 at the origin.
    /// </summary>
    public struct PolyPart
    {
        public int Sides;
        public Vector2 Offset;      // centre, in body radii
        public float Rotation;      // degrees, counter-clockwise
        public float Scale;         // radius, in body radii
        public Color Color;

        public PolyPart(int sides, Vector2 offset, float rotationDeg, float scale, Color color)
        {
            Sides = sides;
            Offset = offset;
            Rotation = rotationDeg;
            Scale = scale;
            Color = color;
        }
    }

    /// <summary>
    /// Polygon outlines as a uGUI graphic, the shapes of the game's enemies drawn in a popup:
    /// either one polygon filling the rect (Set) or a set of parts (SetParts). Like Shapes.Polygon,
    /// the first vertex points straight up.
    /// </summary>
    public class UiPolygon : MaskableGraphic
    {
        /// <summary>Stroke width in pixels of the single polygon drawn by Set.</summary>
        public float Thickness = 6f;

        private int sides = 6;
        private PolyPart[] parts;
        private float extent = 1f;
        private float size;
        private float partThickness;

        /// <summary>One polygon of the given sides, as large as the rect, in color.</summary>
        public void Set(int sides, Color color)
        {
            this.sides = sides;
            parts = null;
            this.color = color;
            SetVerticesDirty();
        }

        /// <summary>
        /// A composite icon: extent is how many body radii from the centre must fit in half the
        /// icon, size the icon's side in pixels and thickness the stroke of every part.
        /// </summary>
        public void SetParts(PolyPart[] parts, float extent, float size, float thickness)
        {
            this.parts = parts;
            this.extent = extent > 0f ? extent : 1f;
            this.size = size;
            partThickness = thickness;
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = GetPixelAdjustedRect();
            Vector2 c = r.center;
            if (parts == null)
            {
                Outline(vh, sides, c, Mathf.Min(r.width, r.height) * 0.5f, 0f, Thickness, color);
                return;
            }
            // Pixels per body radius: the extent fills half the icon.
            float unit = (size > 0f ? size : Mathf.Min(r.width, r.height)) * 0.5f / extent;
            foreach (var p in parts)
                Outline(vh, p.Sides, c + p.Offset * unit, p.Scale * unit, p.Rotation, partThickness, p.Color);
        }

        /// <summary>
        /// A ring of the polygon's outline: outer corners at radius, inner ones thickness further
        /// in (never past the centre), joined by one quad per side.
        /// </summary>
        private static void Outline(VertexHelper vh, int sides, Vector2 centre, float radius, float rotationDeg,
            float thickness, Color col)
        {
            sides = Mathf.Max(3, sides);
            if (radius <= 0f) return;
            float inner = Mathf.Max(0f, radius - Mathf.Max(0f, thickness));
            int b = vh.currentVertCount;
            var v = UIVertex.simpleVert;
            v.color = col;
            for (int i = 0; i < sides; i++)
            {
                float a = (90f + rotationDeg + 360f * i / sides) * Mathf.Deg2Rad;
                var dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                v.position = centre + dir * radius; vh.AddVert(v);
                v.position = centre + dir * inner; vh.AddVert(v);
            }
            for (int i = 0; i < sides; i++)
            {
                int o0 = b + i * 2, i0 = o0 + 1;
                int o1 = b + ((i + 1) % sides) * 2, i1 = o1 + 1;
                vh.AddTriangle(o0, o1, i1);
                vh.AddTriangle(o0, i1, i0);
            }
        }
    }
}
