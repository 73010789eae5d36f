using Perimetro.Core;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Perimetro.Gameplay
{
    /// <summary>
    /// Universal Render Pipeline post-processing done in code: bloom makes the neon Shapes geometry
    /// glow; a vignette with a hit flash and low-HP pulse sells the damage feedback. Applied on top
    /// of the URP asset's global settings (additional camera data → Post-Processing toggle).
    /// </summary>
    public static class PostFx
    {
        /// <summary>
        /// Static and read in Setup, so Tune before Setup still takes effect.
        /// </summary>
        public static float BloomIntensity = 1.25f;
        public static float BloomThreshold = 0.55f;
        public static float BloomScatter = 0.55f;
        private static Bloom bloom;
        private static Vignette vig;
        private static float hitFlash;
        private const float VigBase = 0.28f;

        /// <summary>Tunes the neon at runtime (threshold, intensity, scatter).</summary>
        public static void Tune(float threshold, float intensity, float scatter)
        {
            BloomThreshold = threshold;
            BloomIntensity = intensity;
            BloomScatter = scatter;
            if (bloom == null) return;
            bloom.threshold.Override(threshold);
            bloom.scatter.Override(scatter);
            // Glow off zeroes only intensity; threshold and scatter keep their values for when it
            // returns.
            bloom.intensity.Override(GameSettings.Glow ? intensity : 0f);
        }

        /// <summary>
        /// Max keeps a weaker hit from cutting a stronger flash short. Any hit flashes at least
        /// 0.35.
        /// </summary>
        public static void Hit(float strength) { hitFlash = Mathf.Max(hitFlash, 0.35f + 0.65f * Mathf.Clamp01(strength)); }

        /// <summary>Per-frame damage feedback; low HP keeps a slow red pulse.</summary>
        public static void TickDamage(float hpFrac)
        {
            if (vig == null) return;
            // Decays 2.2 per second, so a full flash fades in about 0.45 s, paused or not.
            hitFlash = Mathf.Max(0f, hitFlash - Time.unscaledDeltaTime * 2.2f);
            // Ramps from 0 at 35% HP to full at 0, times a pulse of 0.1..1; at 17.5% HP it swings
            // between 0.05 and 0.5.
            float low = hpFrac < 0.35f ? (0.35f - hpFrac) / 0.35f * (0.55f + 0.45f * Mathf.Sin(Time.unscaledTime * 6f)) : 0f;
            float redness = Mathf.Clamp01(Mathf.Max(hitFlash, low)) * (GameSettings.Glow ? 1f : 0.5f); // glow off = muted flash
            vig.color.Override(Color.Lerp(Color.black, new Color(1f, 0.1f, 0.08f), redness));
            // Intensity ranges from 0.28 to 0.52.
            vig.intensity.Override(VigBase + 0.24f * redness);
        }

        public static void Setup(Camera cam)
        {
            if (cam == null) return;
            UniversalAdditionalCameraData data = cam.GetUniversalAdditionalCameraData();
            // Without this the camera ignores the volume entirely.
            data.renderPostProcessing = true;

            var go = new GameObject("PostFx");
            var v = go.AddComponent<Volume>();
            v.isGlobal = true;
            // Priority 10 makes this global volume win over lower-priority ones.
            v.priority = 10f;
            // Each Setup makes a new object and profile; the static fields always point at the
            // newest.
            VolumeProfile p = ScriptableObject.CreateInstance<VolumeProfile>();

            bloom = p.Add<Bloom>(true);
            bloom.threshold.Override(BloomThreshold);
            bloom.scatter.Override(BloomScatter);
            bloom.tint.Override(Color.white);
            bloom.highQualityFiltering.Override(true);
            bloom.intensity.Override(GameSettings.Glow ? BloomIntensity : 0f);

            var vg = p.Add<Vignette>(true);
            // Resetting here keeps a flash from a previous camera from carrying over.
            vig = vg; hitFlash = 0f;
            vg.color.Override(Color.black);
            vg.intensity.Override(VigBase);
            vg.smoothness.Override(0.45f);

            v.sharedProfile = p;
        }

        /// <summary>Re-reads the settings toggle (called when leaving the Settings window).</summary>
        public static void Apply()
        {
            if (bloom != null) bloom.intensity.Override(GameSettings.Glow ? BloomIntensity : 0f);
        }
    }
}
