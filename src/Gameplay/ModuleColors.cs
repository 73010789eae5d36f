using System.Collections.Generic;
using UnityEngine;

namespace Perimetro.Gameplay
{
    /// <summary>
    /// One palette, two jobs. Module icons keep their strong saturated colors (readable at any size),
    /// while sector territory gets a darker toned fill of the same hue.
    /// </summary>
    public static class ModuleColors
    {
        /// <summary>
        /// Indexed by (int)ModuleType, so the order must match the enum. A type value of 6 or more
        /// throws.
        /// </summary>
        private static readonly Color[] colors =
        {
            new Color(0.25f, 0.75f, 1f,   1f), // cyan
            new Color(1f,    0.78f, 0.24f,1f), // amber
            new Color(0.35f, 0.85f, 0.45f,1f), // green
            new Color(0.78f, 0.45f, 1f,   1f), // violet
            new Color(1f,    0.55f, 0.2f, 1f), // orange
            new Color(1f,    0.5f,  0.78f,1f), // pink
        };

        private static readonly Dictionary<ModuleType, Material> fills = new Dictionary<ModuleType, Material>();

        public static Color Of(ModuleType t) { return colors[(int)t]; }

        /// <summary>Hex (no '#') for rich-text color tags in the UI.</summary>
        public static string Hex(ModuleType t)
        {
            return ColorUtility.ToHtmlStringRGB(colors[(int)t]);
        }

        /// <summary>Wraps text in a rich-text color tag — "where did that effect come from".</summary>
        public static string Tint(ModuleType t, string text)
        {
            return "<color=#" + Hex(t) + ">" + text + "</color>";
        }

        /// <summary>
        /// Toned sector fill on the shape layer, one shared material per module type so every fill
        /// of that type shares it.
        /// </summary>
        public static Material Fill(ModuleType t)
        {
            Material m;
            // The null check rebuilds the entry if the cached material was destroyed.
            if (fills.TryGetValue(t, out m) && m != null) return m;
            // Fully qualified because the Tint method in this class hides the Tint type.
            m = new Material(Shapes.Material(Perimetro.Gameplay.Tint.Shape));
            m.name = "SectorFill_" + t;
            // Scaling multiplies alpha too, so alpha is reset next. Example: cyan becomes (0.105,
            // 0.315, 0.42).
            Color c = colors[(int)t] * 0.42f;
            c.a = 1f;                          // opaque; RGB enters toned-down
            // Sets whichever colour property the shader exposes.
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            fills[t] = m;
            return m;
        }
    }
}
