// A stand-in for the engine's audio (AudioSource, AudioClip, AudioListener): no sound device here.
// Clips hold their samples, sources hold volume, pitch and play state, and the frame loop moves
// the play position of every sounding source with AudioSource.AdvanceAll.
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace UnityEngine {
    /// <summary>Samples in memory, interleaved by channel.</summary>
    public sealed class AudioClip : Object {
        float[] data;
        int sampleCount, channelCount, rate;

        AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) {
            var clip = new AudioClip();
            clip.name = name;
            clip.sampleCount = System.Math.Max(0, lengthSamples);
            clip.channelCount = System.Math.Max(1, channels);
            clip.rate = System.Math.Max(1, frequency);
            clip.data = new float[clip.sampleCount * clip.channelCount];
            return clip;
        }

        /// <summary>Copies data into the clip from sample offsetSamples on; the rest is cut.</summary>
        public bool SetData(float[] data, int offsetSamples) {
            if (data == null || offsetSamples < 0) return false;
            int at = offsetSamples * channelCount;
            int n = System.Math.Min(data.Length, this.data.Length - at);
            if (n > 0) System.Array.Copy(data, 0, this.data, at, n);
            return true;
        }

        /// <summary>Length in samples per channel.</summary>
        internal int samples => sampleCount;
        /// <summary>Length in seconds.</summary>
        public float length => sampleCount / (float)rate;

        internal float[] Data => data;
    }

    /// <summary>
    /// Plays a clip (looping or not) and any number of one-shots over it. Nothing is heard;
    /// time moves on when the player calls AdvanceAll once a frame.
    /// </summary>
    public sealed class AudioSource : Behaviour {
        sealed class OneShot {
            public AudioClip Clip;
            public float Volume;
            public float Left;
        }

        static readonly List<AudioSource> Sounding = new List<AudioSource>();

        readonly List<OneShot> oneShots = new List<OneShot>();
        AudioClip current;
        bool playing, listed;
        float position;

        internal AudioSource() { }

        /// <summary>Setting another clip stops the one playing.</summary>
        public AudioClip clip {
            get => current;
            set {
                if (ReferenceEquals(value, current)) return;
                current = value;
                playing = false;
                position = 0f;
            }
        }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool isPlaying => playing && clip != null;

        /// <summary>Play position in seconds, kept inside the clip.</summary>
        public float time {
            get => position;
            set => position = clip == null ? 0f : System.Math.Clamp(value, 0f, clip.length);
        }

        /// <summary>Starts the clip from the current time, or from the start when already playing.</summary>
        public void Play() {
            if (clip == null) return;
            if (playing || position >= clip.length) position = 0f;
            playing = true;
            Advancing();
        }

        public void Stop() {
            playing = false;
            position = 0f;
        }

        public void PlayOneShot(AudioClip clip, float volumeScale) {
            if (clip == null) return;
            oneShots.Add(new OneShot { Clip = clip, Volume = volumeScale, Left = clip.length });
            Advancing();
        }

        void Advancing() {
            if (listed) return;
            listed = true;
            Sounding.Add(this);
        }

        /// <summary>
        /// Moves every sounding source on by dt seconds of real time times its pitch: a looping
        /// clip wraps, another stops at its end, one-shots end after their clip's length.
        /// </summary>
        internal static void AdvanceAll(float dt) {
            for (int i = Sounding.Count - 1; i >= 0; i--) {
                var s = Sounding[i];
                if (s == null) { Sounding.RemoveAt(i); continue; }
                float step = dt * System.Math.Max(0f, s.pitch);
                if (s.playing) {
                    float len = s.clip != null ? s.clip.length : 0f;
                    s.position += step;
                    if (len <= 0f) s.Stop();
                    else if (s.position >= len) {
                        if (s.loop) s.position %= len;
                        else s.Stop();
                    }
                }
                for (int k = s.oneShots.Count - 1; k >= 0; k--) {
                    s.oneShots[k].Left -= step;
                    if (s.oneShots[k].Left <= 0f) s.oneShots.RemoveAt(k);
                }
                if (!s.playing && s.oneShots.Count == 0) {
                    s.listed = false;
                    Sounding.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// One line on what this source plays, or null when it is silent:
        /// "clip=Music.Level1 volume=0.70 loop time=1.2/62.6s samples=2760000" and then each
        /// one-shot as "oneshot=Sfx.Shot volume=0.24".
        /// </summary>
        internal string Describe() {
            var inv = CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            if (isPlaying) {
                sb.Append("clip=").Append(clip.name)
                  .Append(" volume=").Append(volume.ToString("0.00", inv));
                if (pitch != 1f) sb.Append(" pitch=").Append(pitch.ToString("0.00", inv));
                if (loop) sb.Append(" loop");
                sb.Append(" time=").Append(position.ToString("0.0", inv))
                  .Append('/').Append(clip.length.ToString("0.0", inv)).Append('s')
                  .Append(" samples=").Append(clip.samples.ToString(inv));
            }
            foreach (var o in oneShots) {
                if (sb.Length > 0) sb.Append("; ");
                sb.Append("oneshot=").Append(o.Clip.name)
                  .Append(" volume=").Append((o.Volume * volume).ToString("0.00", inv));
            }
            return sb.Length > 0 ? sb.ToString() : null;
        }
    }

    /// <summary>The one ear of the scene; only its master volume is kept.</summary>
    public sealed class AudioListener : Behaviour {
        internal AudioListener() { }

        public static float volume { get; set; } = 1f;
    }
}
