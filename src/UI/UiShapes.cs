using System;
using UnityEngine;

namespace Perimetro.UI
{
    /// <summary>
    /// Small white sprites drawn into textures on first use, so the UI needs no image assets.
    /// Images tint them through their colour.
    /// </summary>
    public static class UiShapes
    {
        private const int DiscSize = 64;
        private const int RoundedSize = 32;
        private const float RoundedRadius = 10f;
        private const int TriangleSize = 64;

        private static Sprite disc, rounded, triangle;

        /// <summary>A filled circle.</summary>
        public static Sprite Disc
        {
            get
            {
                if (disc == null)
                {
                    float r = DiscSize * 0.5f;
                    disc = Make("Disc", DiscSize, new Vector4(0f, 0f, 0f, 0f),
                        (x, y) => (x - r) * (x - r) + (y - r) * (y - r) <= r * r);
                }
                return disc;
            }
        }

        /// <summary>
        /// A rounded rectangle with 9-slice borders as wide as its corners, for Image.Type.Sliced.
        /// </summary>
        public static Sprite Rounded
        {
            get
            {
                if (rounded == null)
                {
                    float b = RoundedRadius + 2f;
                    rounded = Make("Rounded", RoundedSize, new Vector4(b, b, b, b), InsideRounded);
                }
                return rounded;
            }
        }

        /// <summary>A triangle pointing up: base along the bottom edge, tip at the top middle.</summary>
        public static Sprite Triangle
        {
            get
            {
                if (triangle == null)
                {
                    float s = TriangleSize;
                    // Inside when the point is below both slanted edges.
                    triangle = Make("Triangle", TriangleSize, new Vector4(0f, 0f, 0f, 0f),
                        (x, y) => y >= 0f && y <= s * (1f - Mathf.Abs(x - s * 0.5f) / (s * 0.5f)));
                }
                return triangle;
            }
        }

        private static bool InsideRounded(float x, float y)
        {
            // Distance to the inner rectangle shrunk by the radius, measured per axis.
            float s = RoundedSize, r = RoundedRadius;
            float dx = Mathf.Max(0f, Mathf.Max(r - x, x - (s - r)));
            float dy = Mathf.Max(0f, Mathf.Max(r - y, y - (s - r)));
            return dx * dx + dy * dy <= r * r;
        }

        /// <summary>
        /// White texture whose alpha is the share of 4×4 samples per pixel that fall inside the
        /// shape, which smooths the edges.
        /// </summary>
        private static Sprite Make(string name, int size, Vector4 border, Func<float, float, bool> inside)
        {
            var tex = new Texture2D(size, size);
            for (int py = 0; py < size; py++)
                for (int px = 0; px < size; px++)
                {
                    int hits = 0;
                    for (int sy = 0; sy < 4; sy++)
                        for (int sx = 0; sx < 4; sx++)
                            if (inside(px + (sx + 0.5f) / 4f, py + (sy + 0.5f) / 4f)) hits++;
                    tex.SetPixel(px, py, new Color(1f, 1f, 1f, hits / 16f));
                }
            tex.Apply();
            var sprite = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f, 0,
                SpriteMeshType.FullRect, border);
            sprite.name = name;
            return sprite;
        }
    }
}
