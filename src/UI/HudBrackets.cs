using UnityEngine;
using UnityEngine.UI;

namespace Perimetro.UI
{
    /// Las cuatro esquinas del encuadre: una L en cada una, sobre el rect del gráfico.
    public class HudBrackets : MaskableGraphic
    {
        public float Length = 56f;
        public float Thickness = 3f;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var r = GetPixelAdjustedRect();
            float L = Length, T = Thickness;

            // Axis-aligned quad from (x0,y0) to (x1,y1). Callers pass the lower-left corner first.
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

            // Arriba-izquierda / arriba-derecha / abajo-derecha / abajo-izquierda: dos
            // barras en L cada una, en los ejes del rectangulo.
            Bar(r.xMin, r.yMax - T, r.xMin + L, r.yMax); Bar(r.xMin, r.yMax - L, r.xMin + T, r.yMax);
            // Each L is a horizontal L×T bar and a vertical T×L bar sharing the T×T square at the
            // corner. If Length exceeds half the rect, brackets from neighbouring corners overlap.
            Bar(r.xMax - L, r.yMax - T, r.xMax, r.yMax); Bar(r.xMax - T, r.yMax - L, r.xMax, r.yMax);
            Bar(r.xMax - L, r.yMin, r.xMax, r.yMin + T); Bar(r.xMax - T, r.yMin, r.xMax, r.yMin + L);
            Bar(r.xMin, r.yMin, r.xMin + L, r.yMin + T); Bar(r.xMin, r.yMin, r.xMin + T, r.yMin + L);
        }
    }
}
