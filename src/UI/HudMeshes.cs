/*
 * Three UI graphics that rebuild their meshes from the pixel-adjusted rect whenever Unity
 * repopulates them: chevron arrows, evenly spaced divider bars and a reference grid. Each clears
 * the VertexHelper first, then adds vertices tinted with the graphic's color. Each reads
 * currentVertCount before adding a shape, so its triangle indices point at that shape's own
 * vertices.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Perimetro.UI
{
    /// <summary>
    /// Chevron arrow head(s) at the end of a speed bar, Count arrows side by side.
    /// Mirror flips them so the same prefab serves both columns.
    /// </summary>
    public class HudChevrons : MaskableGraphic
    {
        public int Count = 2;
        public bool Mirror;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = GetPixelAdjustedRect();
            // The width is split evenly among the arrows; for example, width 100 with Count 2
            // gives two arrows 50 units wide.
            float w = r.width / Count;              // each arrow's footprint
            // head is used as a horizontal offset and sets the thickness of each arm; for example,
            // height 30 gives 10.2.
            float head = r.height * 0.34f;          // chevron depth
            Vector2 center = new Vector2(r.center.x, r.center.y);
            for (int i = 0; i < Count; i++)
            {
                float x = r.xMin + i * w;
                // Later arrows append after earlier ones, so indices are offset from this base
                // rather than starting at 0.
                int baseIdx = vh.currentVertCount;
                var v = UIVertex.simpleVert;
                v.color = color;
                // A 6-vertex ">" outline: outer front tip, inner notch, back.
                Vector2[] p = {
                    new Vector2(x,            r.yMax),
                    new Vector2(x + head,     r.yMax),
                    new Vector2(x + w*0.92f,  center.y),
                    new Vector2(x + head,     r.yMin),
                    new Vector2(x,            r.yMin),
                    new Vector2(x + w*0.92f - head, center.y),   // inner notch
                };
                for (int j = 0; j < 6; j++)
                {
                    Vector2 q = p[j];
                    // Each x is reflected about the rect's horizontal middle; with xMin 0 and xMax
                    // 100, x 10 becomes 90.
                    if (Mirror) q.x = r.xMax - (q.x - r.xMin);
                    v.position = q;
                    vh.AddVert(v);
                }
                // Reflection reverses the vertex order around each triangle, so the index order is
                // swapped here to keep the same winding as the unmirrored case.
                if (Mirror)
                {
                    vh.AddTriangle(baseIdx, baseIdx + 2, baseIdx + 1);         // arm A
                    vh.AddTriangle(baseIdx, baseIdx + 5, baseIdx + 2);         // closing
                    vh.AddTriangle(baseIdx + 5, baseIdx + 3, baseIdx + 2);     // arm B
                    vh.AddTriangle(baseIdx + 5, baseIdx + 4, baseIdx + 3);
                }
                else
                {
                    // Four triangles fill the outline between the back edge (0, 4) and the inner
                    // notch (5), meeting at the tip (2).
                    vh.AddTriangle(baseIdx, baseIdx + 1, baseIdx + 2);
                    vh.AddTriangle(baseIdx, baseIdx + 2, baseIdx + 5);
                    vh.AddTriangle(baseIdx + 5, baseIdx + 2, baseIdx + 3);
                    vh.AddTriangle(baseIdx + 5, baseIdx + 3, baseIdx + 4);
                }
            }
        }
    }

    /// <summary>
    /// Evenly spaced fine segment divider bars, auto-laid.
    /// </summary>
    public class HudSegments : MaskableGraphic
    {
        public int Count = 10;
        public float Width = 3f;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = GetPixelAdjustedRect();
            // Starting at 1 and stopping before Count draws only the inner dividers, none on the
            // rect's edges; Count 10 gives 9 bars.
            for (int i = 1; i < Count; i++)          // dividers only
            {
                // Each bar is centred on its division; for example, width 200, Count 10 and Width
                // 3 put the first bar at xMin + 18.5.
                float x = r.xMin + (r.width * i / Count) - Width * 0.5f;
                int b = vh.currentVertCount;
                var v = UIVertex.simpleVert;
                v.color = color;
                v.position = new Vector3(x, r.yMin); vh.AddVert(v);
                v.position = new Vector3(x, r.yMax); vh.AddVert(v);
                v.position = new Vector3(x + Width, r.yMax); vh.AddVert(v);
                v.position = new Vector3(x + Width, r.yMin); vh.AddVert(v);
                vh.AddTriangle(b, b + 1, b + 2);
                vh.AddTriangle(b, b + 2, b + 3);
            }
        }
    }

    /// <summary>
    /// Reference grid: evenly spaced vertical / horizontal segments.
    /// </summary>
    public class HudGrid : MaskableGraphic
    {
        public float Step = 72f;
        public float Width = 2f;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = GetPixelAdjustedRect();
            // Bars start on the edges and repeat every Step while still inside; width 144 with
            // Step 72 gives bars at 0, 72 and 144, and the last one sticks out Width past the
            // edge.
            for (float x = r.xMin; x <= r.xMax; x += Step) Bar(x, r.yMin, x + Width, r.yMax);
            for (float y = r.yMin; y <= r.yMax; y += Step) Bar(r.xMin, y, r.xMax, y + Width);

            // Adds one quad spanning (x0, y0) to (x1, y1) as two triangles, using the enclosing vh
            // and color.
            void Bar(float x0, float y0, float x1, float y1)
            {
                int b = vh.currentVertCount;
                var v = UIVertex.simpleVert;
                v.color = color;
                v.position = new Vector3(x0, y0); vh.AddVert(v);
                v.position = new Vector3(x0, y1); vh.AddVert(v);
                v.position = new Vector3(x1, y1); vh.AddVert(v);
                v.position = new Vector3(x1, y0); vh.AddVert(v);
                vh.AddTriangle(b, b + 1, b + 2);
                vh.AddTriangle(b, b + 2, b + 3);
            }
        }
    }
}
