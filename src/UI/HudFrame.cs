/*
 * Draws a rectangle whose chosen corners are cut off, either as a filled polygon or as an outline
 * Thickness thick. The outline points are collected clockwise from the top-left, one for each
 * plain corner and two for each cut corner. When Filled is set, triangles fan out from the first
 * point. Otherwise every point is offset along its miter direction, and quads join the two rings
 * of points.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Perimetro.UI
{
    /// Un rectángulo con las esquinas elegidas cortadas: Filled lo rellena,
    /// si no queda el marco hueco.
    public class HudFrame : MaskableGraphic
    {
        public bool Filled;
        public float Thickness = 2f;
        public float Chamfer = 18f;
        /// <summary>
        /// Cut flags in the order top-left, top-right, bottom-right, bottom-left; entries 0 to 3
        /// are read.
        /// </summary>
        public bool[] Cut = new bool[] { true, false, true, false };

        public void Set(bool filled, float thickness, float chamfer, Color c)
        {
            Filled = filled;
            Thickness = thickness;
            Chamfer = chamfer;
            color = c;
            // Marks the mesh for rebuild; changes made directly to Cut do not pass through here.
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var r = GetPixelAdjustedRect();
            // The cut is capped at half the shorter side: a 100 × 30 rect with Chamfer 18 gets 15.
            float cut = Mathf.Min(Chamfer, Mathf.Min(r.width, r.height) * 0.5f);

            // Vertices del perimetro contando cada esquina cortada o no.
            var pts = new List<Vector2>();
            void Corner(Vector2 corner, Vector2 dirIn1, Vector2 dirIn2, bool cutIt)
            {
                if (!cutIt) { pts.Add(corner); return; }
                pts.Add(corner + dirIn1 * cut);
                pts.Add(corner + dirIn2 * cut);
            }
            // Recorrido horario: izq-arriba, der-arriba, der-abajo, izq-abajo.
            Corner(new Vector2(r.xMin, r.yMax), Vector2.down, Vector2.right, Cut[0]);
            Corner(new Vector2(r.xMax, r.yMax), Vector2.left, Vector2.down, Cut[1]);
            Corner(new Vector2(r.xMax, r.yMin), Vector2.up, Vector2.left, Cut[2]);
            Corner(new Vector2(r.xMin, r.yMin), Vector2.right, Vector2.up, Cut[3]);

            int n = pts.Count;

            if (Filled)
            {
                for (int i = 0; i < n; i++)
                    vh.AddVert(pts[i], color, Vector2.zero);
                for (int i = 1; i < n - 1; i++)
                    vh.AddTriangle(0, i + 1, i);
                return;
            }

            // Anillo: cada vértice se desplaza hacia fuera por el promedio de las
            // normales (miter), con tope para los ángulos agudos.
            var outs = new Vector2[n];
            for (int i = 0; i < n; i++)
            {
                var prev = pts[(i - 1 + n) % n];
                var cur = pts[i];
                var next = pts[(i + 1) % n];
                var dIn = (cur - prev).normalized;
                var dOut = (next - cur).normalized;
                // On this clockwise walk (d.y, -d.x) points into the rect, so the outline grows
                // inward from the rect's edge.
                var nIn = new Vector2(dIn.y, -dIn.x);
                var nOut = new Vector2(dOut.y, -dOut.x);
                var mid = (nIn + nOut).normalized;
                // Dividing by the cosine between mid and the edge normal keeps each edge Thickness
                // thick. At a right angle that cosine is 0.707, so Thickness 2 moves the corner
                // about 2.83, and the 0.35 floor limits any move to about 2.86 × Thickness.
                float cap = Mathf.Max(0.35f, Vector2.Dot(mid, nIn));
                outs[i] = cur + mid * (Thickness / cap);
            }

            for (int i = 0; i < n; i++)
                vh.AddVert(pts[i], color, Vector2.zero);
            for (int i = 0; i < n; i++)
                vh.AddVert(outs[i], color, Vector2.zero);

            // Edge points are vertices 0 to n-1 and offset points n to 2n-1; each edge becomes two
            // triangles.
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                vh.AddTriangle(i, j, n + i);
                vh.AddTriangle(j, n + j, n + i);
            }
        }
    }
}
