using System.Collections.Generic;
using Perimetro.Core;
using UnityEngine;

namespace Perimetro.Audio {
    /// <summary>
    /// The tracks ChipMusic.Render knows, by number: the menu, twenty level themes, then three
    /// families of boss songs. GameMusic adds a tier to Level1, BossA, MiniA and EndlessA, so
    /// each family must stay contiguous.
    /// </summary>
    public enum MusicId {
        Menu = 0,
        Level1 = 1, Level2, Level3, Level4, Level5, Level6, Level7, Level8, Level9, Level10,
        Level11, Level12, Level13, Level14, Level15, Level16, Level17, Level18, Level19, Level20,
        BossA = 21, BossB, BossC, BossD, BossE, BossF, BossG, BossH, BossI, BossJ,
        MiniA = 31, MiniB, MiniC, MiniD, MiniE, MiniF, MiniG, MiniH, MiniI, MiniJ,
        EndlessA = 41, EndlessB, EndlessC, EndlessD, EndlessE, EndlessF, EndlessG, EndlessH, EndlessI,
    }

    /// <summary>
    /// One music track at a time, looping, on a host kept across scene loads. A new track
    /// cross-fades from the old one; fades run on real time, so they go on while the game is
    /// paused or sped up. The volume heard is the track's volume × GameSettings.MusicVolume,
    /// read every frame.
    /// </summary>
    public static class Music {
        // Rendering a track takes a while, so each is rendered once and its clip kept.
        static readonly Dictionary<MusicId, AudioClip> Clips = new Dictionary<MusicId, AudioClip>();
        static MusicHost host;

        /// <summary>
        /// Plays <paramref name="id"/> at <paramref name="volume"/>, looping from
        /// <paramref name="startAt"/> seconds in, fading in over <paramref name="fadeSeconds"/>
        /// while the track playing fades out. The track already playing only takes the new volume.
        /// </summary>
        public static void Play(MusicId id, float volume, float fadeSeconds, float startAt) {
            Host().Play(id, Clip(id), volume, fadeSeconds, startAt);
        }

        /// <summary>Fades the current track out over fadeSeconds, then stops it.</summary>
        public static void Stop(float fadeSeconds) {
            if (host != null) host.FadeOut(fadeSeconds);
        }

        static AudioClip Clip(MusicId id) {
            // The null check also catches a clip the engine has let go of.
            if (Clips.TryGetValue(id, out var clip) && clip != null) return clip;
            float[] data = ChipMusic.Render(id);
            clip = AudioClip.Create("Music." + id, data.Length, 1, ChipSynth.SampleRate, false);
            clip.SetData(data, 0);
            Clips[id] = clip;
            return clip;
        }

        static MusicHost Host() {
            if (host != null) return host;
            var go = new GameObject("Music");
            Object.DontDestroyOnLoad(go);
            host = go.AddComponent<MusicHost>();
            return host;
        }
    }

    /// <summary>
    /// Two sources, so one track can fade out while the next fades in. Each has a fade level
    /// that moves toward 1 for the current track and toward 0 for the one leaving.
    /// </summary>
    internal sealed class MusicHost : MonoBehaviour {
        sealed class Voice {
            public AudioSource Source;
            public MusicId Id;
            public float Volume;     // the volume Play asked for
            public float Level;      // the fade, 0–1
            public float Rate;       // fade speed, levels per second
        }

        readonly Voice[] voices = new Voice[2];
        Voice current;

        void Awake() {
            for (int i = 0; i < voices.Length; i++) {
                var s = gameObject.AddComponent<AudioSource>();
                s.playOnAwake = false;
                s.loop = true;
                voices[i] = new Voice { Source = s };
            }
        }

        internal void Play(MusicId id, AudioClip clip, float volume, float fade, float startAt) {
            if (current != null && current.Id == id && current.Source.isPlaying) {
                current.Volume = volume;
                Apply(current);
                return;
            }
            float rate = Rate(fade);
            if (current != null) current.Rate = rate;
            // A silent voice if there is one, else the quieter: a track still fading out is cut.
            var v = Free();
            v.Source.Stop();
            v.Source.clip = clip;
            v.Source.loop = true;
            v.Source.time = clip.length > 0f ? Mathf.Repeat(startAt, clip.length) : 0f;
            v.Source.Play();
            v.Id = id;
            v.Volume = volume;
            v.Level = fade > 0f ? 0f : 1f;
            v.Rate = rate;
            current = v;
            foreach (var w in voices) Apply(w);
        }

        Voice Free() {
            Voice best = null;
            foreach (var v in voices) {
                if (v == current) continue;
                if (!v.Source.isPlaying) return v;
                if (best == null || v.Level < best.Level) best = v;
            }
            return best;
        }

        internal void FadeOut(float fade) {
            if (current == null) return;
            current.Rate = Rate(fade);
            if (fade <= 0f) {
                current.Level = 0f;
                current.Source.Stop();
            }
            current = null;
        }

        // No fade: a rate that gets there within any frame.
        static float Rate(float fade) => fade > 0f ? 1f / fade : 1e6f;

        void Update() {
            // A long frame (a track just rendered) would skip the fade, so one step is capped.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            foreach (var v in voices) {
                if (!v.Source.isPlaying) continue;
                float target = v == current ? 1f : 0f;
                v.Level = Mathf.MoveTowards(v.Level, target, v.Rate * dt);
                if (v != current && v.Level <= 0f) v.Source.Stop();
                Apply(v);
            }
        }

        static void Apply(Voice v) {
            v.Source.volume = v.Volume * v.Level * GameSettings.MusicVolume;
        }
    }
}
