using UnityEngine;
using UnityEngine.UI;

namespace Perimetro.UI
{
    /// <summary>
    /// A right-pointing triangle as a 3-vertex Graphic, filling its rect: base on the left edge, point at the
    /// middle of the right edge. Takes the graphic's color.
    /// </summary>
    public class TriangleMark : Graphic
    {
        /// <summary>
        /// Vertices in order: bottom-left, top-left, then the middle of the right edge.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            // The helper may still hold an earlier mesh.
            vh.Clear();
            Rect r = GetPixelAdjustedRect();
            UIVertex v = UIVertex.simpleVert;
            v.color = color;
            v.position = new Vector3(r.xMin, r.yMin); vh.AddVert(v);
            v.position = new Vector3(r.xMin, r.yMax); vh.AddVert(v);
            v.position = new Vector3(r.xMax, r.center.y); vh.AddVert(v);
            vh.AddTriangle(0, 1, 2);
        }
    }
}
