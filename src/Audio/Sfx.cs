using System;
using System.Collections.Generic;
using Perimetro.Core;
using UnityEngine;

namespace Perimetro.Audio {
    /// <summary>The game's sound effects.</summary>
    public enum SfxId {
        MenuConfirm,
        MenuBack,
        MenuTick,
        MenuMove,
        MenuToggleOn,
        MenuToggleOff,
        GameStart,
        GameQuit,
        Shot,
        Kill,
        BossKill,
        BossSpawn,
        BaseHit,
        Place,
        Upgrade,
        LaserTick,
        MortarLaunch,
        MortarBlast,
        WaveStart,
        WaveClear,
        Defeat,
    }

    /// <summary>
    /// Short effects made with ChipSynth on first use and kept. Menu sounds take a pitch and
    /// play on real time, so they work while the game is paused; game sounds can be limited so
    /// a burst of shots or kills at 10× speed does not pile up. Volumes are × GameSettings.SfxVolume.
    /// </summary>
    public static class Sfx {
        // repeatLimit: at most this many starts of one effect per window of real time
        const int RepeatMax = 3;
        const float RepeatWindow = 0.1f;
        // throttle: at least this long between two starts of one effect
        const float ThrottleGap = 0.25f;
        const int MenuVoices = 6;

        static readonly Dictionary<SfxId, AudioClip> Clips = new Dictionary<SfxId, AudioClip>();
        static readonly Dictionary<SfxId, Queue<float>> Recent = new Dictionary<SfxId, Queue<float>>();
        static GameObject host;
        static AudioSource[] menu;
        static AudioSource game;
        static int nextMenu;

        /// <summary>A menu sound; pitch 1 is the sound as made, 2 an octave up.</summary>
        public static void Play(SfxId id, float volume = 1f, float pitch = 1f) {
            float v = volume * GameSettings.SfxVolume;
            if (v <= 0f) return;
            Host();
            // A free voice, else the one started longest ago.
            AudioSource s = null;
            for (int i = 0; i < menu.Length && s == null; i++) {
                var c = menu[(nextMenu + i) % menu.Length];
                if (!c.isPlaying) s = c;
            }
            if (s == null) s = menu[nextMenu];
            nextMenu = (Array.IndexOf(menu, s) + 1) % menu.Length;
            s.Stop();
            s.clip = Clip(id);
            s.volume = v;
            s.pitch = pitch;
            s.loop = false;
            s.Play();
        }

        /// <summary>
        /// A game sound. repeatLimit lets only a few starts of the same effect through per
        /// tenth of a second; throttle keeps a quarter second between two starts of it.
        /// </summary>
        public static void PlayGame(SfxId id, float volume, bool repeatLimit = false, bool throttle = false) {
            float v = volume * GameSettings.SfxVolume;
            if (v <= 0f) return;
            if ((repeatLimit || throttle) && !Allowed(id, repeatLimit, throttle)) return;
            Host();
            game.PlayOneShot(Clip(id), v);
        }

        static bool Allowed(SfxId id, bool repeatLimit, bool throttle) {
            float now = Time.unscaledTime;
            if (!Recent.TryGetValue(id, out var times)) Recent[id] = times = new Queue<float>();
            float keep = Mathf.Max(repeatLimit ? RepeatWindow : 0f, throttle ? ThrottleGap : 0f);
            // Older starts no longer count; a clock that went back (a new engine) clears them.
            while (times.Count > 0 && (now - times.Peek() >= keep || times.Peek() > now)) times.Dequeue();
            if (throttle && times.Count > 0) return false;
            if (repeatLimit && times.Count >= RepeatMax) return false;
            times.Enqueue(now);
            return true;
        }

        static void Host() {
            if (host != null) return;
            host = new GameObject("Sfx");
            UnityEngine.Object.DontDestroyOnLoad(host);
            menu = new AudioSource[MenuVoices];
            for (int i = 0; i < menu.Length; i++) menu[i] = NewSource();
            game = NewSource();
            nextMenu = 0;
        }

        static AudioSource NewSource() {
            var s = host.AddComponent<AudioSource>();
            s.playOnAwake = false;
            return s;
        }

        static AudioClip Clip(SfxId id) {
            if (Clips.TryGetValue(id, out var clip) && clip != null) return clip;
            float[] data = Make(id);
            clip = AudioClip.Create("Sfx." + id, data.Length, 1, ChipSynth.SampleRate, false);
            clip.SetData(data, 0);
            Clips[id] = clip;
            return clip;
        }

        // ----- the sounds -----------------------------------------------------

        static float[] Make(SfxId id) {
            switch (id) {
                case SfxId.MenuConfirm:     // two blips up a fifth
                    return Mix((0f, Sq(880, 880, .05f, .22f, .25f, .6f)),
                               (.05f, Sq(1320, 1320, .08f, .22f, .25f, .7f)));
                case SfxId.MenuBack:        // two blips down
                    return Mix((0f, Sq(660, 660, .05f, .2f, .25f, .6f)),
                               (.05f, Sq(440, 440, .08f, .2f, .25f, .7f)));
                case SfxId.MenuTick:
                    return Sq(1000, 1000, .035f, .18f, .5f, .4f);
                case SfxId.MenuMove:
                    return ChipSynth.Tone(Wave.Triangle, 700, 760, .045f, .35f, .5f, .5f);
                case SfxId.MenuToggleOn:
                    return Sq(500, 1000, .09f, .2f, .25f, .8f);
                case SfxId.MenuToggleOff:
                    return Sq(1000, 500, .09f, .2f, .25f, .8f);
                case SfxId.GameStart:       // C E G C up
                    return Arp(new[] { 523f, 659f, 784f, 1047f }, .07f, .2f, .25f);
                case SfxId.GameQuit:        // C G E down, over before the menu quits (0.45 s)
                    return Arp(new[] { 784f, 659f, 523f }, .09f, .2f, .5f);
                case SfxId.Shot:
                    return Mix((0f, Sq(900, 300, .07f, .2f, .25f, .4f)),
                               (0f, ChipSynth.Tone(Wave.Noise, 6000, 3000, .03f, .08f, .5f, .3f)));
                case SfxId.Kill:
                    return Mix((0f, ChipSynth.Tone(Wave.Noise, 4000, 1000, .12f, .25f, .5f, .4f)),
                               (0f, Sq(600, 150, .08f, .12f, .5f, .5f)));
                case SfxId.BossKill:        // a long crash over a falling drum
                    return Mix((0f, ChipSynth.Tone(Wave.Noise, 2500, 150, .8f, .3f, .5f, .7f)),
                               (0f, ChipSynth.Tone(Wave.Triangle, 220, 35, .6f, .4f, .5f, .8f)),
                               (0f, Sq(440, 55, .5f, .08f, .5f, .6f)));
                case SfxId.BossSpawn:       // a low rising growl
                    return Mix((0f, ChipSynth.Tone(Wave.Triangle, 55, 110, .5f, .55f, .5f, 1.1f)),
                               (0f, Sq(110, 220, .45f, .12f, .5f, 1.1f)),
                               (0f, ChipSynth.Tone(Wave.Noise, 400, 900, .4f, .12f, .5f, .8f)));
                case SfxId.BaseHit:
                    return Mix((0f, ChipSynth.Tone(Wave.Noise, 1500, 500, .16f, .3f, .5f, .5f)),
                               (0f, ChipSynth.Tone(Wave.Triangle, 160, 55, .15f, .4f, .5f, .6f)));
                case SfxId.Place:
                    return Mix((0f, ChipSynth.Tone(Wave.Triangle, 300, 450, .06f, .45f, .5f, .6f)),
                               (.04f, Sq(900, 900, .05f, .15f, .25f, .5f)));
                case SfxId.Upgrade:         // G C E up, thin pulse
                    return Arp(new[] { 784f, 1047f, 1319f }, .06f, .18f, .125f);
                case SfxId.LaserTick:
                    return Sq(1800, 1650, .025f, .12f, .125f, .3f);
                case SfxId.MortarLaunch:    // a thump and a rising whoosh
                    return Mix((0f, ChipSynth.Tone(Wave.Triangle, 180, 90, .08f, .45f, .5f, .5f)),
                               (0f, ChipSynth.Tone(Wave.Noise, 800, 2600, .15f, .15f, .5f, .6f)));
                case SfxId.MortarBlast:
                    return Mix((0f, ChipSynth.Tone(Wave.Noise, 1400, 200, .32f, .3f, .5f, .5f)),
                               (0f, ChipSynth.Tone(Wave.Triangle, 110, 38, .25f, .4f, .5f, .6f)));
                case SfxId.WaveStart:       // a two-note call
                    return Mix((0f, Sq(523, 523, .1f, .18f, .25f, .8f)),
                               (.11f, Sq(784, 784, .16f, .18f, .25f, 1.1f)));
                case SfxId.WaveClear:       // C E G C up, last note held
                    return Mix((0f, Arp(new[] { 523f, 659f, 784f }, .07f, .18f, .25f)),
                               (.21f, Sq(1047, 1047, .22f, .18f, .25f, 1.2f)));
                case SfxId.Defeat:          // a slow fall
                    return Mix((0f, Sq(440, 110, .9f, .18f, .5f, 1.2f)),
                               (0f, ChipSynth.Tone(Wave.Triangle, 220, 55, .9f, .4f, .5f, 1.2f)),
                               (.1f, ChipSynth.Tone(Wave.Noise, 600, 150, .6f, .1f, .5f, .6f)));
                default:
                    return Sq(1000, 1000, .03f, .15f, .5f, .4f);
            }
        }

        static float[] Sq(float f0, float f1, float seconds, float amp, float duty, float shape)
            => ChipSynth.Tone(Wave.Square, f0, f1, seconds, amp, duty, shape);

        // equal notes one after another
        static float[] Arp(float[] hz, float each, float amp, float duty) {
            var parts = new (float, float[])[hz.Length];
            for (int i = 0; i < hz.Length; i++)
                parts[i] = (i * each, Sq(hz[i], hz[i], each * 1.2f, amp, duty, .7f));
            return Mix(parts);
        }

        // tones added together, each starting at its time in seconds
        static float[] Mix(params (float at, float[] tone)[] parts) {
            int n = 0;
            foreach (var p in parts)
                n = Math.Max(n, Mathf.RoundToInt(p.at * ChipSynth.SampleRate) + p.tone.Length);
            var buf = new float[n];
            foreach (var p in parts) {
                int at = Mathf.RoundToInt(p.at * ChipSynth.SampleRate);
                for (int i = 0; i < p.tone.Length; i++) buf[at + i] += p.tone[i];
            }
            return buf;
        }
    }
}
