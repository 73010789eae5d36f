using UnityEngine;

namespace Perimetro.Gameplay
{
    /// <summary>Shared module readability rules: black border, white or dark socket, colored content.</summary>
    public static class ModuleArt
    {
        public static readonly Color Black = new Color(0f, 0f, 0f, 1f);
        public static readonly Color Dark = new Color(0.075f, 0.075f, 0.09f, 1f);
        public static readonly Color White = new Color(0.93f, 0.93f, 0.93f, 1f);
        public const float Border = 0.035f;

        /// <summary>
        /// SetParent with false makes pos and rotDeg local to the parent.
        /// </summary>
        public static Transform Container(Transform parent, string name, Vector2 pos, float rotDeg = 0f)
        {
            var g = new GameObject(name);
            g.transform.SetParent(parent, false);
            g.transform.localPosition = pos;
            g.transform.localRotation = Quaternion.Euler(0f, 0f, rotDeg);
            return g.transform;
        }

        // Pieces are drawn on the shape layer with their own flat-colored material.
        private static MeshRenderer Piece(Transform parent, string name, Mesh mesh, Color color, int order)
        {
            MeshRenderer r = Shapes.CreateObject(name, mesh, Tint.Shape, order, parent);
            r.sharedMaterial = Shapes.AreaMaterial(color);
            return r;
        }

        public static MeshRenderer Poly(Transform parent, int sides, float radius, Color color, int order,
                                        Vector2 pos = default, float rotDeg = 0f, float border = 0f)
        {
            if (border > 0f)
            {
                // Drawn one order below and border larger in radius, so it shows as a black rim
                // behind the piece.
                Transform bg = Piece(parent, "Border", Shapes.Polygon(sides), Black, order - 1).transform;
                bg.localPosition = pos;
                bg.localRotation = Quaternion.Euler(0f, 0f, rotDeg);
                bg.localScale = new Vector3(radius + border, radius + border, 1f);
            }
            MeshRenderer r = Piece(parent, "Poly", Shapes.Polygon(sides), color, order);
            r.transform.localPosition = pos;
            r.transform.localRotation = Quaternion.Euler(0f, 0f, rotDeg);
            r.transform.localScale = new Vector3(radius, radius, 1f);
            return r;
        }

        public static void Rect(Transform parent, float width, float length, Color color, int order,
                                Vector2 pos = default, float rotDeg = 0f, float border = 0f, bool centered = false,
                                bool tapered = false)
        {
            // The local encoding is width along x, length along y: centering an OFFSET rect has to
            // shift along the module's forward vector, not along its local y. Rotation-aware, so a
            // tilted barrel lands exactly where its base ended.
            float a = rotDeg * Mathf.Deg2Rad;
            // Local +y rotated by rotDeg: 0° gives (0,1), 90° gives (-1,0).
            var fwd = new Vector2(-Mathf.Sin(a), Mathf.Cos(a));
            // Example: length 0.3 at 0° moves the rect 0.15 down its own axis.
            Vector2 c = centered ? pos - fwd * (length * 0.5f) : pos;
            if (border > 0f)
            {
                Transform bg = Piece(parent, "Border", tapered ? Shapes.Tapered() : Shapes.Barrel(), Black, order - 1).transform;
                // Pulled back by border along fwd and grown by 2·border each way, so the black
                // frame also covers the base end.
                bg.localPosition = c - fwd * border;
                bg.localRotation = Quaternion.Euler(0f, 0f, rotDeg);
                bg.localScale = new Vector3(width + 2f * border, length + 2f * border, 1f);
            }
            Transform t = Piece(parent, "Rect", tapered ? Shapes.Tapered() : Shapes.Barrel(), color, order).transform;
            t.localPosition = c;
            t.localRotation = Quaternion.Euler(0f, 0f, rotDeg);
            t.localScale = new Vector3(width, length, 1f);
        }

        /// <summary>White frame + dark fill: the socket every module content sits inside.</summary>
        public static float Socket(Transform parent, int sides, float radius, int order = 3)
        {
            // The white frame sits at order+1 with its black border at order, and the dark fill
            // goes above both at order+2.
            Poly(parent, sides, radius, White, order + 1, default, 0f, Border);
            Poly(parent, sides, radius - 0.045f, Dark, order + 2);
            // Returns the inner radius for the content, e.g. 0.24 gives 0.195.
            return radius - 0.045f;
        }
    }
}
