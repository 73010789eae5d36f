/*
 * Stores the player's preferences (music and effects volume, fullscreen, glow, shake) in
 * PlayerPrefs and reads each one again on every access, with a default when the key is absent.
 * Apply pushes the stored screen mode onto the engine, fixes the master volume, and starts
 * localization.
 */
using UnityEngine;

namespace Perimetro.Core
{
    /// <summary>Preferencias del jugador, persistidas en PlayerPrefs.</summary>
    public static class GameSettings
    {
        private const string MusicKey = "musicVolume";
        private const string SfxKey = "sfxVolume";
        private const string FullscreenKey = "fullscreen";

        /// <summary>
        /// The setter clamps to 0..1, so 1.5 is stored as 1. The getter returns 0.8 while no value
        /// has been saved, and it does not clamp what it reads.
        /// </summary>
        public static float MusicVolume { get => PlayerPrefs.GetFloat(MusicKey, 0.8f); set => PlayerPrefs.SetFloat(MusicKey, Mathf.Clamp01(value)); }
        public static float SfxVolume { get => PlayerPrefs.GetFloat(SfxKey, 0.8f); set => PlayerPrefs.SetFloat(SfxKey, Mathf.Clamp01(value)); }

        public static bool Fullscreen
        {
            get => PlayerPrefs.GetInt(FullscreenKey, 1) == 1;
            // Besides storing the flag, the setter changes the screen mode at once. Apply later
            // derives the same mode from the stored value.
            set { PlayerPrefs.SetInt(FullscreenKey, value ? 1 : 0); Screen.fullScreenMode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed; }
        }

        public static bool Glow { get => PlayerPrefs.GetInt("glow", 1) == 1; set => PlayerPrefs.SetInt("glow", value ? 1 : 0); }
        public static bool Shake { get => PlayerPrefs.GetInt("shake", 1) == 1; set => PlayerPrefs.SetInt("shake", value ? 1 : 0); }

        public static void Apply()
        {
            // El volumen maestro siempre al máximo: música y efectos se regulan por separado.
            AudioListener.volume = 1f;
            Screen.fullScreenMode = Fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
            // Loc.Init only does work on its first call, so calling Apply again does not reload
            // the language.
            Loc.Init();
        }
    }
}
