/*
 * Draws a ruler as quads: a baseline along the bottom edge, or along the left edge when Vertical
 * is set, with a tick every Step from the start of the rect. Every fifth tick, the first included,
 * is TickLong instead of TickShort.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Perimetro.UI
{
    /// Regla de espaciado constante: línea de base y marcas, una larga cada cinco.
    public class HudRuler : MaskableGraphic
    {
        public bool Vertical;
        public float Step = 14f;
        public float Thickness = 2f;
        public float TickShort = 8f;
        public float TickLong = 16f;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var r = GetPixelAdjustedRect();

            void Bar(float x0, float y0, float x1, float y1)
            {
                int i = vh.currentVertCount;
                var v = UIVertex.simpleVert;
                v.color = color;
                v.position = new Vector3(x0, y0); vh.AddVert(v);
                v.position = new Vector3(x0, y1); vh.AddVert(v);
                v.position = new Vector3(x1, y1); vh.AddVert(v);
                v.position = new Vector3(x1, y0); vh.AddVert(v);
                vh.AddTriangle(i, i + 1, i + 2);
                vh.AddTriangle(i, i + 2, i + 3);
            }

            if (!Vertical)
            {
                Bar(r.xMin, r.yMin, r.xMax, r.yMin + Thickness);
                int k = 0;
                // Ticks are drawn while x is at most xMax, so width 100 and Step 14 give 8 ticks,
                // the long ones at 0 and 70; Step must be positive for the loop to end.
                for (float x = r.xMin; x <= r.xMax; x += Step, k++)
                    Bar(x, r.yMin, x + Thickness, r.yMin + (k % 5 == 0 ? TickLong : TickShort));
            }
            else
            {
                Bar(r.xMin, r.yMin, r.xMin + Thickness, r.yMax);
                int k = 0;
                for (float y = r.yMin; y <= r.yMax; y += Step, k++)
                    Bar(r.xMin, y, r.xMin + (k % 5 == 0 ? TickLong : TickShort), y + Thickness);
            }
        }
    }
}
