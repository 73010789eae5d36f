/*
 * Builds and redraws a flat fan-shaped mesh showing the area a laser sweep can reach from a point.
 * The constructor creates the mesh and its tinted object once, Update rebuilds the geometry only
 * when its inputs change, and Destroy frees both.
 */
using UnityEngine;

namespace Perimetro.Gameplay
{
    public sealed class ActionArea
    {
        private const int Steps = 40;

        private readonly Transform t;
        private readonly Mesh mesh;
        private Vector2 lastFrom;
        private float key = float.NaN;

        public ActionArea(string name, Color moduleColor, float alpha)
        {
            Color c = moduleColor; c.a = alpha;
            mesh = new Mesh { name = name };
            mesh.MarkDynamic();
            var mr = Shapes.CreateObject(name, mesh, Tint.Dim, -6, null);
            mr.sharedMaterial = Shapes.AreaMaterial(c);
            t = mr.transform;
        }

        public void Update(Vector2 from, float outward, float half, float circle)
        {
            if (mesh == null) return;
            // Folds the three sweep inputs into one number so an unchanged frame can return early.
            float newKey = circle * 7.31f + half * 3.17f + outward * 1.13f;
            // The NaN start key never compares equal, so the first call always builds; 0.0004 is
            // 0.02 squared, a distance threshold.
            if (Mathf.Approximately(newKey, key) && (from - lastFrom).sqrMagnitude < 0.0004f) return;
            key = newKey; lastFrom = from;

            var v = new Vector3[Steps + 2];
            var tri = new int[Steps * 6];
            v[0] = from;
            // Spreads Steps+1 rim points across outward±half degrees, each ray clipped by
            // Laser.Reach; outward 90 and half 30 give 60° to 120° in 1.5° steps.
            for (int i = 0; i <= Steps; i++)
            {
                float a = (outward - half + 2f * half * i / Steps) * Mathf.Deg2Rad;
                var d = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                v[i + 1] = from + d * Laser.Reach(from, d, circle);
            }
            for (int i = 0; i < Steps; i++)
            {
                int k = i * 6;
                // Both windings: the area is two-sided, so no face ever vanishes into the back-cull.
                tri[k] = 0; tri[k + 1] = i + 1; tri[k + 2] = i + 2;
                tri[k + 3] = 0; tri[k + 4] = i + 2; tri[k + 5] = i + 1;
            }
            // Clearing first keeps the new triangles from being checked against the old vertex
            // array.
            mesh.Clear(); mesh.vertices = v; mesh.triangles = tri; mesh.RecalculateBounds();
        }

        public void Destroy()
        {
            if (t != null) Object.Destroy(t.gameObject);
            // The mesh is a separate asset, so destroying the GameObject alone would not free it.
            if (mesh != null) Object.Destroy(mesh);
        }
    }
}
