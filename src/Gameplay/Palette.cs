using UnityEngine;

namespace Perimetro.Gameplay
{
    // Paleta fija de colores del juego.
    public static class Palette
    {
        private static Color Hex(int rgb)
        {
            // 0xRRGGBB, 8 bits per channel, with alpha always 1. 0xFF8000 gives (1, 0.502, 0, 1).
            return new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f, 1f);
        }

        // casi negro (no negro puro)
        public static readonly Color Background = Hex(0x0E0E10);
        public static readonly Color Shape = Hex(0xEDEDED);  // tinta/blanco
        public static readonly Color Danger = Hex(0xFF3B3B);  // peligro
        public static readonly Color Reward = Hex(0xFFC83D);  // recompensa / oro
        /// <summary>
        /// Given as float components instead of through Hex.
        /// </summary>
        public static readonly Color Heal = new Color(0.35f, 1f, 0.55f, 1f); // curación: verde
    }
}
