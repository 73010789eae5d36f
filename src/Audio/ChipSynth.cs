using System;

namespace Perimetro.Audio {
    /// <summary>The oscillators of ChipSynth.</summary>
    public enum Wave {
        Square,
        Triangle,
        Noise,
    }

    /// <summary>
    /// A small chip-style synth: one note at a time as a sample buffer at 44.1 kHz, mono,
    /// which ChipMusic and Sfx mix into their own buffers.
    /// </summary>
    public static class ChipSynth {
        public const int SampleRate = 44100;

        /// <summary>
        /// One note: <paramref name="wave"/> gliding from freqStart to freqEnd Hz over
        /// <paramref name="seconds"/>, peak <paramref name="amp"/>. duty is the high part of a
        /// Square period (.125/.25/.5); Triangle and Noise ignore it. shape curves the decay:
        /// below 1 a percussive drop (.3 hats, .6 kicks), about 1 a straight fade, above 1 a
        /// held note that falls away at the end (1.2–1.5 leads). For Noise the frequency sets
        /// how fast the noise register steps (twice a period), so high values hiss and low ones
        /// rumble.
        /// </summary>
        public static float[] Tone(Wave wave, float freqStart, float freqEnd, float seconds,
                                   float amp, float duty, float shape) {
            int n = (int)Math.Round(Math.Max(0f, seconds) * SampleRate);
            var o = new float[n];
            if (n == 0) return o;
            float f0 = Math.Max(1f, freqStart), f1 = Math.Max(1f, freqEnd);
            // An exponential glide: equal musical steps per sample, so a kick falls like a drum.
            double step = Math.Pow(f1 / f0, 1.0 / n);
            double f = f0, phase = 0;
            float d = Math.Clamp(duty, .01f, .99f);
            float power = 1f / Math.Max(.05f, shape);
            // A 1.5 ms ramp at the start keeps notes from clicking in.
            int attack = Math.Min(66, n / 4);
            // A 15-bit noise register, seeded from the note's arguments so each call is
            // repeatable and a given drum always sounds the same.
            int lfsr = 1 + (int)((f0 * 7f + f1 * 13f + seconds * 1000f) % 32766f);
            float noise = (lfsr & 1) == 1 ? 1f : -1f;
            for (int i = 0; i < n; i++) {
                float v;
                switch (wave) {
                    case Wave.Square:
                        v = phase < d ? 1f : -1f;
                        break;
                    case Wave.Triangle:
                        v = phase < .5 ? (float)(4 * phase - 1) : (float)(3 - 4 * phase);
                        break;
                    default:
                        v = noise;
                        break;
                }
                // Noise steps its register twice a period, like a square wave's two edges.
                phase += (wave == Wave.Noise ? 2 * f : f) / SampleRate;
                while (phase >= 1) {
                    phase -= 1;
                    if (wave == Wave.Noise) {
                        int bit = (lfsr ^ (lfsr >> 1)) & 1;
                        lfsr = (lfsr >> 1) | (bit << 14);
                        noise = (lfsr & 1) == 1 ? 1f : -1f;
                    }
                }
                f *= step;
                float env = (float)Math.Pow(1.0 - (double)i / n, power);
                if (i < attack) env *= (float)i / attack;
                o[i] = v * amp * env;
            }
            return o;
        }

        /// <summary>
        /// The last pass over a mixed track: clamped to ±1, quantised to a
        /// <paramref name="bits"/>-bit grid as a chip's DAC would, then scaled by
        /// <paramref name="gain"/>. Works in place and returns the same buffer.
        /// </summary>
        public static float[] Finish(float[] buffer, int bits, float gain) {
            float levels = bits >= 2 && bits < 24 ? (1 << (bits - 1)) - 1 : 0f;
            for (int i = 0; i < buffer.Length; i++) {
                float v = Math.Clamp(buffer[i], -1f, 1f);
                if (levels > 0f) v = MathF.Round(v * levels) / levels;
                buffer[i] = v * gain;
            }
            return buffer;
        }
    }
}
