using Perimetro.Gameplay;
using UnityEngine;

namespace Perimetro.UI
{
    /// <summary>
    /// The colours every screen is built from.
    /// </summary>
    public static class UiTheme
    {
        /// <summary>
        /// Camera background and opaque panel backs. The same value as Palette.Background, so
        /// anything drawn in the background colour (BossBrain's ring-gap cut) matches the sky.
        /// </summary>
        public static readonly Color Navy = Palette.Background;
        public static readonly Color Ice = new Color(0.86f, 0.93f, 0.97f, 1f);      // main text and lines
        public static readonly Color IceDim = new Color(0.52f, 0.60f, 0.66f, 1f);   // secondary text
        public static readonly Color Cyan = new Color(0.20f, 0.88f, 1.00f, 1f);     // accent, the #33E0FF of ShopMenu.Hl
        public static readonly Color CyanSoft = new Color(0.20f, 0.88f, 1.00f, 0.45f); // thin rules and outlines
        public static readonly Color Orange = new Color(1.00f, 0.60f, 0.16f, 1f);   // highlights, focus, coins
        public static readonly Color PanelSolid = new Color(0.05f, 0.09f, 0.13f, 1f); // opaque panel face
    }
}
