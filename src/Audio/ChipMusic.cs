/*
 * Renders looping chiptune tracks as float sample buffers by summing synthesized notes and drum
 * hits into one array. Render maps a numeric music id to the menu track, a game theme or a boss
 * track. Each renderer walks the bars, picks chords, riffs or melody rows from the static tables
 * by bar and section, and places ChipSynth.Tone outputs at sample offsets derived from one rounded
 * beat length. Every renderer ends the same way: Loud normalizes and soft-clips the mix, DcBlock
 * removes offset, the boss tracks fade their last samples, and ChipSynth.Finish produces the
 * returned array.
 */
using System;
using UnityEngine;

namespace Perimetro.Audio {
    /// <summary>
    /// Chiptune music rendered to sample buffers: a menu track, a calmer menu
    /// variant, the in-level themes and the boss themes, each with its own
    /// form, tempo and drum shape.
    /// </summary>
    public static class ChipMusic {
        /// <summary>
        /// Tempo used by RenderMenuCalm and by DurationSeconds; the other renderers each set their
        /// own tempo.
        /// </summary>
        const float Bpm = 92f;
        /// <summary>
        /// Boss themes also use this as the length of each of their sections, whatever their tempo.
        /// </summary>
        const int BarsPerSection = 8;    // one piece of action: both layers switch together
        const int Sections = 3;          // A -> B (busier) -> C (melody lifts)
        /// <summary>
        /// Three sections of eight bars gives 24 bars for the menu, calm menu and game themes.
        /// </summary>
        const int Bars = BarsPerSection * Sections;
        /// <summary>
        /// Counts 4 beats a bar at the 92 bpm constant: 24 × 4 × 60 / 92 ≈ 62.6 seconds.
        /// </summary>
        public static float DurationSeconds => Bars * 4 * 60f / Bpm;

        // phrase: i -> VI -> III -> VII, two bars a chord
        static readonly Chord[] Chords = {
            new Chord { Bass = 45, Tones = new[] { 57, 60, 64, 69 } },   // A minor
            new Chord { Bass = 41, Tones = new[] { 53, 57, 60, 65 } },   // F
            new Chord { Bass = 48, Tones = new[] { 60, 64, 67, 72 } },   // C
            new Chord { Bass = 43, Tones = new[] { 55, 59, 62, 67 } },   // G
        };

        // one arp pattern per section
        static readonly int[][] ArpPatterns = {
            new[] { 0, 1, 2, 3, 2, 1, 2, 1 },
            new[] { 0, 2, 1, 3, 2, 1, 3, 2 },
            new[] { 3, 2, 1, 0, 1, 2, 1, 2 },
        };

        static readonly Chord[] GameChords = {
            new Chord { Bass = 40, Tones = new[] { 64, 67, 71, 76 } },
            new Chord { Bass = 36, Tones = new[] { 60, 64, 67, 72 } },
            new Chord { Bass = 43, Tones = new[] { 62, 67, 71, 74 } },
            new Chord { Bass = 38, Tones = new[] { 62, 66, 69, 74 } },
        };

        /// <summary>
        /// Chord-tone indices (0..3) read per sixteenth, wrapping every eight; also the first entry
        /// of ThemeArp.
        /// </summary>
        static readonly int[] ArpShapeBase = { 0, 1, 2, 3, 2, 1, 2, 3 };

        /// <summary>
        /// The same array as ArpShapeBase under a second name, read by RenderMenu.
        /// </summary>
        static readonly int[] ArpShape = ArpShapeBase;

        static readonly Chord[] BossChords = {
            new Chord { Bass = 38, Tones = new[] { 62, 65, 69, 74 } },
            new Chord { Bass = 34, Tones = new[] { 58, 62, 65, 70 } },
            new Chord { Bass = 36, Tones = new[] { 60, 64, 67, 72 } },
            new Chord { Bass = 45, Tones = new[] { 57, 61, 64, 69 } },
        };

        // The game's themes: pairs of (semitones above the theme root, minor flag),
        // one pair per chord
        static readonly int[][] Progressions = {
            new[] { 0, 1,  8, 0,  3, 0, 10, 0 },
            new[] { 0, 1,  5, 1,  8, 0,  7, 0 },
            new[] { 0, 1, 10, 0,  8, 0, 10, 0 },
            new[] { 0, 0,  7, 0,  9, 1,  5, 0 },
            new[] { 0, 1,  3, 0, 10, 0,  5, 1 },
        };

        /// <summary>
        /// Picked by theme % 6, so theme 6 reuses theme 0's shape; every value indexes a chord's
        /// four Tones.
        /// </summary>
        static readonly int[][] ThemeArp = {
            ArpShapeBase,
            new [] { 0, 2, 1, 3, 0, 2, 1, 3 },                      // clockwise
            new [] { 3, 2, 1, 0, 1, 2, 3, 2 },                      // down into it
            new [] { 0, 1, 0, 2, 0, 3, 0, 2 },                      // the ladder - strong every other beat
            new [] { 0, 3, 1, 3, 2, 3, 1, 3 },                      // pedal below, chord high
            new [] { 0, 2, 3, 1, 3, 2, 1, 0 },                      // up and back down
        };

        /// <summary>
        /// Lead waveform, picked by theme % 4.
        /// </summary>
        static readonly Wave[] ThemeLead = {
            Wave.Square, Wave.Square, Wave.Triangle, Wave.Square,
        };

        /// <summary>
        /// Duty cycle passed to the lead's tone, picked by (theme / 2) % 4, so themes 0 and 1 share
        /// .125 and themes 2 and 3 share .25.
        /// </summary>
        static readonly float[] ThemeDuty = { .125f, .25f, .50f, .375f };

        // chord tone index per eighth, -1 = rest
        static readonly int[][] MenuMotifs = {
            new[] { 3, -1, 2, 3, -1, 2, 1, -1 },
            new[] { 2, 3, -1, 3, 2, -1, 1, 2 },
            new[] { 3, 3, 2, -1, 3, 2, 1, 0 },
        };

        /// <summary>
        /// Absolute MIDI pitches for RenderBoss's lead; the melody's scale index 0..7 reads into it
        /// directly.
        /// </summary>
        static readonly int[] BossScale = { 64, 65, 67, 69, 71, 72, 74, 76 };  // E phrygian
        /// <summary>
        /// RenderBoss bass root per bar, chosen by bar % 4.
        /// </summary>
        static readonly int[] BossRoots = { 40, 40, 41, 43 };                  // E E F G
        /// <summary>
        /// Semitone offsets added to the root on each eighth; the 12 jumps an octave on the fourth
        /// eighth. The row is chosen by bar % 4 in RenderBoss and in the circle style.
        /// </summary>
        static readonly int[][] BossRiffs = {
            new[] { 0, 0, 0, 12, 0, 0, 1, 0 },
            new[] { 0, 0, 0, 12, 0, 0, 0, 1 },
            new[] { 0, 0, 0, 12, 0, 0, 1, 0 },
            new[] { 0, 1, 0, 12, 0, 1, 0, 3 },
        };
        // melody: [eighth it starts on, scale index, length in eighths]
        static readonly int[][][] BossMelody = {
            new[] { new[] { 0, 7, 4 }, new[] { 4, 6, 2 }, new[] { 6, 5, 2 } },
            new[] { new[] { 0, 4, 4 }, new[] { 4, 5, 2 }, new[] { 6, 6, 2 } },
            new[] { new[] { 0, 1, 4 }, new[] { 4, 0, 2 }, new[] { 6, 1, 2 } },
            new[] { new[] { 0, 3, 2 }, new[] { 2, 4, 2 }, new[] { 4, 5, 2 }, new[] { 6, 6, 2 } },
        };

        /// <summary>
        /// Same [start eighth, scale index, length] layout as BossMelody, read by the march, circle
        /// and mirror styles; each row fills the eight eighths of a bar.
        /// </summary>
        static readonly int[][][] MelB = {
            new[] { new[] { 0, 0, 2 }, new[] { 2, 2, 2 }, new[] { 4, 4, 4 } },
            new[] { new[] { 0, 4, 2 }, new[] { 2, 5, 2 }, new[] { 4, 7, 4 } },
            new[] { new[] { 0, 7, 2 }, new[] { 2, 5, 2 }, new[] { 4, 4, 2 }, new[] { 6, 2, 2 } },
            new[] { new[] { 0, 2, 2 }, new[] { 2, 4, 2 }, new[] { 4, 5, 2 }, new[] { 6, 7, 2 } },
        };
        /// <summary>
        /// One-eighth notes with gaps, closing on a two-eighth note; read by the swarm, orbit and
        /// hive styles.
        /// </summary>
        static readonly int[][][] MelC = {
            new[] { new[] { 0, 0, 1 }, new[] { 1, 0, 1 }, new[] { 3, 2, 1 }, new[] { 4, 4, 1 }, new[] { 6, 3, 2 } },
            new[] { new[] { 0, 7, 1 }, new[] { 1, 7, 1 }, new[] { 3, 5, 1 }, new[] { 4, 4, 1 }, new[] { 6, 5, 2 } },
            new[] { new[] { 0, 0, 1 }, new[] { 1, 1, 1 }, new[] { 3, 0, 1 }, new[] { 4, 1, 1 }, new[] { 6, 2, 2 } },
            new[] { new[] { 0, 4, 1 }, new[] { 2, 5, 1 }, new[] { 4, 6, 1 }, new[] { 5, 7, 1 }, new[] { 6, 7, 2 } },
        };

        // per-style scales - every regular boss its own song
        static readonly int[] Phrygian = { 0, 1, 3, 5, 7, 8, 10, 12 };
        /// <summary>
        /// Like the others, semitone offsets from the tonic with eight steps ending on the octave,
        /// so LeadMidi's clamp to 0..7 always lands inside the array.
        /// </summary>
        static readonly int[] HarmMinor = { 0, 2, 3, 5, 7, 8, 11, 12 };
        static readonly int[] Dorian = { 0, 2, 3, 5, 7, 9, 10, 12 };
        static readonly int[] PhrygDom = { 0, 1, 4, 5, 7, 8, 10, 12 };
        static readonly int[] Locrian = { 0, 1, 3, 5, 6, 8, 10, 12 };
        static readonly int[] Aeolian = { 0, 2, 3, 5, 7, 8, 10, 12 };

        /// <summary>
        /// Parameters for one regular boss track; AddBossBar reads the tonic, scale and roots and
        /// RenderBossTheme reads the tempo and section list.
        /// </summary>
        sealed class BossStyle {
            /// <summary>
            /// Kind names in play order, each lasting BarsPerSection bars; the count sets the track
            /// length.
            /// </summary>
            public string[] Sections;
            public float Bpm;
            /// <summary>
            /// MIDI note the bass roots and lead are built on.
            /// </summary>
            public int Tonic;
            public int[] Scale;
            /// <summary>
            /// Semitone offsets above Tonic, one per bar of the four-bar cycle.
            /// </summary>
            public int[] Roots;
        }

        /// <summary>
        /// Indexed by boss variant; entry 9 lists four section kinds, so its own kind name is never
        /// played.
        /// </summary>
        static readonly BossStyle[] BossStyles = {
            null,                                         // variant 0 plays RenderBoss
            Style("march", 150, 38, HarmMinor, new[] { 0, 0, 5, 7 }),
            Style("swarm", 188, 45, PhrygDom, new[] { 0, 1, 0, 3 }),
            Style("armor", 126, 36, Locrian, new[] { 0, 0, 5, 1 }),
            Style("circle", 172, 41, HarmMinor, new[] { 0, 5, 8, 7 }),
            Style("orbit", 176, 45, Aeolian, new[] { 0, 8, 3, 10 }),
            Style("mirror", 168, 40, Dorian, new[] { 0, 5, 0, 7 }),
            Style("hive", 184, 43, PhrygDom, new[] { 0, 1, 4, 1 }),
            Style("eclipse", 112, 38, Locrian, new[] { 0, 6, 0, 3 }),
            Style("core", 180, 40, HarmMinor, new[] { 0, 8, 5, 7 }, new[] { "orbit", "mirror", "hive", "eclipse" }),
            Style("march", 138, 41, Dorian, new[] { 0, 5, 0, 7 }, new[] { "march", "swarm" }),
            Style("swarm", 170, 43, Aeolian, new[] { 0, 3, 5, 3 }, new[] { "swarm", "hive" }),
            Style("armor", 118, 40, HarmMinor, new[] { 0, 0, 3, 5 }, new[] { "armor", "march" }),
            Style("circle", 160, 38, Dorian, new[] { 0, 3, 7, 5 }, new[] { "circle", "orbit" }),
            Style("orbit", 156, 42, PhrygDom, new[] { 0, 1, 0, 5 }, new[] { "orbit", "mirror" }),
            Style("mirror", 148, 44, Aeolian, new[] { 0, 5, 3, 7 }, new[] { "mirror", "circle" }),
            Style("hive", 176, 39, Locrian, new[] { 0, 1, 5, 1 }, new[] { "hive", "swarm" }),
            Style("eclipse", 104, 41, Phrygian, new[] { 0, 1, 0, 6 }, new[] { "eclipse", "armor" }),
            Style("march", 162, 45, HarmMinor, new[] { 0, 8, 5, 7 }, new[] { "march", "circle" }),
            Style("orbit", 168, 36, Aeolian, new[] { 0, 10, 8, 7 }, new[] { "orbit", "hive", "mirror", "eclipse" }),
            Style("march", 150, 38, HarmMinor, new[] { 0, 5, 8, 7 }, new[] { "march", "circle", "orbit", "hive" }),
            Style("swarm", 172, 40, PhrygDom, new[] { 0, 1, 4, 1 }, new[] { "swarm", "mirror", "hive", "eclipse" }),
            Style("armor", 128, 36, Locrian, new[] { 0, 0, 5, 1 }, new[] { "armor", "march", "circle", "armor" }),
            Style("orbit", 180, 45, Aeolian, new[] { 0, 8, 3, 10 }, new[] { "orbit", "hive", "swarm", "mirror" }),
            Style("hive", 164, 41, Phrygian, new[] { 0, 1, 0, 3 }, new[] { "hive", "eclipse", "circle", "march" }),
            Style("mirror", 144, 43, Dorian, new[] { 0, 5, 0, 7 }, new[] { "mirror", "orbit", "armor", "swarm" }),
            Style("circle", 186, 39, HarmMinor, new[] { 0, 3, 8, 5 }, new[] { "circle", "hive", "orbit", "mirror" }),
            Style("eclipse", 120, 37, PhrygDom, new[] { 0, 6, 0, 1 }, new[] { "eclipse", "armor", "eclipse", "march" }),
            Style("swarm", 176, 44, Locrian, new[] { 0, 5, 1, 6 }, new[] { "swarm", "orbit", "hive", "circle" }),
        };

        /// <summary>
        /// With no sections given, the kind is played twice, giving 16 bars; an explicit list of
        /// four gives 32 bars.
        /// </summary>
        static BossStyle Style(string kind, float bpm, int tonic, int[] scale, int[] roots,
                               params string[] sections) {
            return new BossStyle {
                Bpm = bpm, Tonic = tonic, Scale = scale, Roots = roots,
                Sections = sections.Length > 0 ? sections : new[] { kind, kind },
            };
        }

        // ----- entry point --------------------------------------------------

        public static float[] Render(MusicId id) {
            // Ranges are tested from the top down: 41 and up map to variant 20 onward, 31..40 to
            // variants 10..19, 21..30 to variants 0..9, 1..20 to game themes 0..19, anything lower
            // to the menu. For example id 25 gives variant 4, the circle style at 172 bpm.
            int n = (int)id;
            if (n >= 41) return RenderBossTheme(20 + n - 41);
            if (n >= 31) return RenderBossTheme(10 + n - 31);
            if (n >= 21) return RenderBossTheme(n - 21);
            if (n >= 1) return RenderGame(n - 1);
            return RenderMenu();
        }

        // ----- boss building blocks

        static void BBass(float[] buf, int at, int midi, float beats, float beat, float amp = .55f) {
            // A triangle body plus a quieter, shorter square pulse at the same pitch, so the bass
            // gains an edge without doubling its length.
            float f = Hz(midi);
            Add(buf, at, ChipSynth.Tone(Wave.Triangle, f, f, beats * beat, amp, .5f, .8f));
            Add(buf, at, ChipSynth.Tone(Wave.Square, f, f, beats * beat * .7f, .08f, .125f, .7f));
        }
        /// <summary>
        /// Stacks the octave, the octave plus fifth and two octaves above the given note.
        /// </summary>
        static void BStab(float[] buf, int at, int midi, float beats, float beat) {
            int[] chord = { 12, 19, 24 };
            foreach (var o in chord) {
                float f = Hz(midi + o);
                Add(buf, at, ChipSynth.Tone(Wave.Square, f, f, beats * beat, .05f, .5f, .5f));
            }
        }
        /// <summary>
        /// A triangle sweeping from 130 to 42 Hz for .11 s, the fixed-length kick all boss styles
        /// share.
        /// </summary>
        static void BKick(float[] buf, int at) {
            Add(buf, at, ChipSynth.Tone(Wave.Triangle, 130, 42, .11f, .62f, .5f, .6f));
        }
        static void BSnare(float[] buf, int at, float amp = .26f) {
            Add(buf, at, ChipSynth.Tone(Wave.Noise, 3000, 1800, .13f, amp, .5f, .4f));
        }
        /// <summary>
        /// Very short fixed-pitch noise; callers set the amplitude to accent offbeats.
        /// </summary>
        static void BHat(float[] buf, int at, float amp) {
            Add(buf, at, ChipSynth.Tone(Wave.Noise, 8000, 8000, .03f, amp, .5f, .3f));
        }
        /// <summary>
        /// With midi1 left negative the note holds its pitch; otherwise it glides to midi1, which
        /// is truncated to an int before conversion.
        /// </summary>
        static void BLead(float[] buf, int at, int midi, float secs, float amp = .13f,
                          float duty = .25f, float midi1 = -1f) {
            float f = Hz(midi), f1 = midi1 < 0 ? f : Hz((int)midi1);
            Add(buf, at, ChipSynth.Tone(Wave.Square, f, f1, secs, amp, duty, 1.2f));
        }

        /// <summary>
        /// Variant 0 or below falls back to RenderBoss; higher variants beyond the table are
        /// clamped to its last entry.
        /// </summary>
        static float[] RenderBossTheme(int variant) {
            if (variant <= 0) return RenderBoss();
            BossStyle s = BossStyles[Mathf.Clamp(variant, 0, BossStyles.Length - 1)];
            int SR = ChipSynth.SampleRate;
            // At 150 bpm a beat is .4 s; B rounds it to whole samples once so every later offset
            // stays on an exact multiple.
            float beat = 60f / s.Bpm;
            int B = Mathf.RoundToInt(beat * SR), bar = B * 4;
            // the section count differs per style, so size off the total
            int totalBars = BarsPerSection * s.Sections.Length;
            // A two-section style gets 16 bars, a four-section style 32.
            var buf = new float[bar * totalBars];
            for (int b = 0; b < totalBars; b++) {
                int sec = b / BarsPerSection;
                // Section sec covers bars sec*8 .. sec*8+7; the Min guard keeps the index in
                // range.
                AddBossBar(buf, s.Sections[Mathf.Min(sec, s.Sections.Length - 1)], s,
                           b, sec, b * bar, beat, B);
            }
            // Normalize first, then strip offset, then fade, so the fade acts on the final level.
            Loud(buf);
            DcBlock(buf);
            // the loop point is on the downbeat too
            for (int i = 0; i < 220 && i < buf.Length; i++) buf[buf.Length - 1 - i] *= i / 220f;
            // The same Finish call and arguments as the game and menu tracks.
            return ChipSynth.Finish(buf, 8, .5f);
        }

        /// <summary>
        /// Writes one bar starting at sample t0, with its sound chosen by kind and shaped by the
        /// bar's position.
        /// </summary>
        static void AddBossBar(float[] buf, string kind, BossStyle s, int bar, int sec,
                               int t0, float beat, int beatSamples) {
            // E is an eighth and es a sixteenth in samples, each truncated from the rounded beat.
            int E = beatSamples / 2;
            int es = beatSamples / 4;
            // The four-bar cycle of roots, riffs and melody rows restarts every four bars,
            // regardless of section boundaries.
            int i = bar % 4;                  // the riff position within its four bars
            // Sections 1 and 3 are lifts, sections 0 and 2 are not.
            bool lift = sec % 2 == 1;         // every other section the track opens up
            // For march at tonic 38 with roots {0,0,5,7}, bar 2 of the cycle has root 43.
            int rootMidi = s.Tonic + s.Roots[i];
            // the lead sits two octaves up, stepping through the style's own mode
            int leadBase = s.Tonic + 24;
            // Scale index plus an extra offset (0, 12 for an octave), read from the style's mode
            // on top of leadBase.
            int LeadMidi(int idx, int oct) => leadBase + s.Scale[Mathf.Clamp(idx, 0, 7)] + oct;
            int[] riff = BossRiffs[i];

            // Each case writes bass, harmony, lead and drums for a single bar; the kick always
            // lands on t0.
            switch (kind) {
                case "march":   // straight stabs, kick every other eighth, a lead that shouts
                    // Each bass note lasts .85 of a beat, leaving a short gap before the next.
                    for (int k = 0; k < 4; k++)
                        BBass(buf, t0 + k * beatSamples, rootMidi, .85f, beat);
                    BStab(buf, t0, rootMidi, .8f, beat);
                    BStab(buf, t0 + 4 * E, rootMidi, .8f, beat);
                    if (lift) BStab(buf, t0 + 6 * E, rootMidi, .4f, beat);
                    foreach (int[] n in MelB[i])
                        BLead(buf, t0 + n[0] * E, LeadMidi(n[1], lift ? 12 : 0), n[2] * .5f * beat * .95f);
                    // k steps 0, 2, 4, 6, which puts a kick on every beat.
                    for (int k = 0; k < 8; k += 2) BKick(buf, t0 + k * E);
                    BSnare(buf, t0 + beatSamples); BSnare(buf, t0 + 3 * beatSamples);
                    // The last bar of each eight-bar section adds four sixteenth snares on beat
                    // four.
                    if (bar % 8 == 7) for (int k = 0; k < 4; k++) BSnare(buf, t0 + 3 * beatSamples + k * es, .20f);
                    for (int k = 0; k < 8; k++) if (k % 2 == 1) BHat(buf, t0 + k * E, .05f);
                    break;
                case "swarm": { // sixteenth hats and pulses, offbeat bass and lead
                    // Odd eighths rise a semitone, giving the bass a two-note buzz.
                    for (int k = 0; k < 8; k++)
                        BBass(buf, t0 + k * E, rootMidi + (k % 2 == 1 ? 1 : 0), .4f, beat, .5f);
                    for (int k = 0; k < 16; k++) {
                        // Two octaves and a fifth... no: three octaves above the tonic,
                        // alternating the mode's first two degrees each sixteenth.
                        float f = Hz(leadBase + 12 + s.Scale[k % 2 == 0 ? 0 : 1]);
                        Add(buf, t0 + k * es, ChipSynth.Tone(Wave.Square, f, f, .2f * beat, .06f, .125f, .6f));
                    }
                    foreach (int[] n in MelC[i])
                        BLead(buf, t0 + n[0] * E, LeadMidi(n[1], 12), n[2] * .5f * beat * .7f, .10f, .125f);
                    // Eighths 0, 3, 4 and 7 give a syncopated kick.
                    foreach (int k in new[] { 0, 3, 4, 7 }) BKick(buf, t0 + k * E);
                    BSnare(buf, t0 + beatSamples); BSnare(buf, t0 + 3 * beatSamples);
                    for (int k = 0; k < 16; k++) BHat(buf, t0 + k * es, k % 2 == 1 ? .05f : .03f);
                    break;
                }
                case "armor":   // long notes, a hat every beat, every sound stretched
                    for (int k = 0; k < 4; k++)
                        BBass(buf, t0 + k * beatSamples, rootMidi + (k % 2 == 1 ? 12 : 0), .95f, beat, .6f);
                    BStab(buf, t0, rootMidi, 1.8f, beat);
                    // A longer, lower noise sweep on beats two and four stands in for the snare in
                    // this style.
                    foreach (int k in new[] { 1, 3 }) Add(buf, t0 + k * beatSamples,
                        ChipSynth.Tone(Wave.Noise, 1600, 700, .22f, .34f, .5f, .5f));
                    foreach (int[] n in BossMelody[i])
                        BLead(buf, t0 + n[0] * E, LeadMidi(n[1], 0), n[2] * .5f * beat * .95f, .15f, .5f);
                    // The second kick falls on the offbeat of beat three.
                    BKick(buf, t0); BKick(buf, t0 + 2 * beatSamples + beatSamples / 2);
                    for (int k = 0; k < 4; k++) BHat(buf, t0 + k * beatSamples, .04f);
                    break;
                case "circle":  // the riff as a bass line, the lead repeated on lifts
                    for (int k = 0; k < 8; k++) {
                        // riff[3] is 12, so the fourth eighth jumps an octave above the root.
                        float f = Hz(rootMidi + riff[k]);
                        Add(buf, t0 + k * E, ChipSynth.Tone(Wave.Triangle, f, f, .42f * beat, .55f, .5f, .8f));
                    }
                    foreach (int k in new[] { 0, 3, 4, 6 }) BStab(buf, t0 + k * E, rootMidi, .34f, beat);
                    foreach (int[] n in MelB[i]) {
                        if (!lift)
                            BLead(buf, t0 + n[0] * E, LeadMidi(n[1], 12), n[2] * .5f * beat * .95f);
                        else
                            for (int k = 0; k < n[2] * 2; k++) BLead(buf, t0 + n[0] * E + k * es,
                                LeadMidi(n[1], 12), .22f * beat, .11f);
                    }
                    // A one-beat glide from leadBase+12 up an octave on beat four, at the end of
                    // each four-bar cycle and in the second bar of lift cycles.
                    if (i == 3 || (lift && i == 1)) BLead(buf, t0 + 3 * beatSamples, leadBase + 12, beat, .12f, .25f, leadBase + 24);
                    for (int k = 0; k < 8; k++) {
                        // Outside lifts eighths 1 and 5 are skipped, leaving six kicks; lifts kick
                        // every eighth.
                        if (!lift && (k == 1 || k == 5)) continue;
                        BKick(buf, t0 + k * E);
                    }
                    BSnare(buf, t0 + beatSamples); BSnare(buf, t0 + 3 * beatSamples);
                    // A long falling noise burst marks the start of each four-bar cycle.
                    if (i == 0) Add(buf, t0, ChipSynth.Tone(Wave.Noise, 6500, 3500, .6f, .12f, .5f, .45f));
                    for (int k = 0; k < 16; k++) BHat(buf, t0 + k * es, k % 2 == 1 ? .05f : .03f);
                    break;
                case "orbit": { // a sixteenth arp circling the root, the lead only on lifts
                    // Semitone steps up and back down over two octaves: root, fifth, octave,
                    // octave-plus-fifth, two octaves.
                    int[] t = { 0, 7, 12, 19, 24, 19, 12, 7 };
                    for (int k = 0; k < 4; k++)
                        BBass(buf, t0 + k * beatSamples, rootMidi, .9f, beat, .55f);
                    for (int k = 0; k < 16; k++) {
                        // Starts two octaves above the root, a third octave on lifts.
                        float f = Hz(rootMidi + 24 + t[k % 8] + (lift ? 12 : 0));
                        Add(buf, t0 + k * es, ChipSynth.Tone(Wave.Square, f, f, .2f * beat, .1f, .25f, .6f));
                    }
                    // The lead sounds only in cycle bars 0 and 2 of lift sections.
                    if (lift && i % 2 == 0) foreach (int[] n in MelC[i])
                        BLead(buf, t0 + n[0] * E, LeadMidi(n[1], 12), n[2] * .5f * beat * .8f, .09f);
                    for (int k = 0; k < 4; k++) BKick(buf, t0 + k * beatSamples);
                    BSnare(buf, t0 + beatSamples); BSnare(buf, t0 + 3 * beatSamples);
                    for (int k = 1; k < 16; k += 2) BHat(buf, t0 + k * es, .04f);
                    break;
                }
                case "mirror":  // the melody played backwards in the second half, inverted on lifts
                    for (int k = 0; k < 8; k++)
                        BBass(buf, t0 + k * E, rootMidi + (k % 2 == 1 ? 12 : 0), .42f, beat);
                    // Bars 2 and 3 read rows 1 and 0 backwards: each note's start becomes 8 -
                    // start - length, so {4,7,4} from row 1 starts at eighth 0.
                    bool rev = i >= 2;
                    foreach (int[] n in MelB[rev ? 3 - i : i])
                        BLead(buf, t0 + (rev ? 8 - n[0] - n[2] : n[0]) * E,
                              LeadMidi(lift ? 7 - n[1] : n[1], 12),
                              n[2] * .5f * beat * .95f, .13f);
                    foreach (int k in new[] { 0, 3, 4, 7 }) BKick(buf, t0 + k * E);
                    BSnare(buf, t0 + beatSamples); BSnare(buf, t0 + 3 * beatSamples);
                    for (int k = 0; k < 8; k++) if (k % 2 == 1) BHat(buf, t0 + k * E, .05f);
                    break;
                case "hive": {  // a fast trilled lead, kicks only on beats one and three
                    for (int k = 0; k < 8; k++)
                        BBass(buf, t0 + k * E, rootMidi + (k % 2 == 1 ? 1 : 0), .4f, beat, .5f);
                    foreach (int[] n in MelC[i])
                        for (int k = 0; k < n[2] * 4; k++) {
                            float f = Hz(LeadMidi(Mathf.Max(0, n[1] - (k % 2)), 12));
                            Add(buf, t0 + n[0] * E + k * (E / 4), ChipSynth.Tone(Wave.Square, f, f, .1f * beat, .09f, .125f, .5f));
                        }
                    BKick(buf, t0); BKick(buf, t0 + 4 * E);
                    BSnare(buf, t0 + beatSamples, .20f); BSnare(buf, t0 + 3 * beatSamples, .20f);
                    for (int k = 0; k < 16; k++) BHat(buf, t0 + k * es, k % 2 == 1 ? .05f : .03f);
                    break;
                }
                case "eclipse": { // nearly silence: one held bass, the odd held lead note, a kick far apart
                    // One bass note held 3.8 beats covers almost the whole bar.
                    BBass(buf, t0, rootMidi, 3.8f, beat, .5f);
                    // silences alternate with phrases
                    if (i % 2 == 0) {
                        BStab(buf, t0, rootMidi, 1.6f, beat);
                        int n0 = LeadMidi(i == 0 ? 4 : 2, 0);
                        // The three-beat lead glides down a semitone from its start pitch.
                        BLead(buf, t0, n0, 3.0f * beat, .11f, .5f, n0 - 1);
                    }
                    BKick(buf, t0);
                    // The cycle's last bar adds a low noise swell on beat three and a hat on every
                    // beat.
                    if (i == 3) {
                        Add(buf, t0 + 2 * beatSamples, ChipSynth.Tone(Wave.Noise, 300, 200, beat, .12f, .5f, .5f));
                        for (int k = 0; k < 4; k++) BHat(buf, t0 + k * beatSamples, .04f);
                    }
                    break;
                }
            }
        }

        // -----------------------------------------------------------------

        static float[] RenderGame(int theme) {
            int SR = ChipSynth.SampleRate;
            // 146 bpm plus 2 per theme, so theme 0 is 146 and theme 10 is 166.
            float bpm = ThemeBpm(theme);
            var ch = ThemeChordsFor(theme);
            var arp = ThemeArp[theme % ThemeArp.Length];
            Wave lead = ThemeLead[theme % ThemeLead.Length];
            float duty = ThemeDuty[(theme / 2) % ThemeDuty.Length];
            float beat = 60f / bpm;
            int B = Mathf.RoundToInt(beat * SR), bar = B * 4;
            var buf = new float[bar * Bars];

            // The bar count is fixed at Bars here, unlike the boss themes.
            for (int b = 0; b < Bars; b++) {
                int ph = b / BarsPerSection,
                    barInSection = b % BarsPerSection,
                    chordIndex = (barInSection / 2 + ph) % 4;   // roles rotate with the sections
                Chord c = ch[chordIndex];
                int B0 = b * bar;
                bool fill = barInSection == BarsPerSection - 1;   // the last bar of the section

                // BASS - eighths on the root, octave up on a few of them
                for (int k = 0; k < 8; k++) {
                    // Eighths 2, 5 and 7 jump an octave up.
                    int up = k == 2 || k == 5 || k == 7 ? 12 : 0;
                    float f = Hz(c.Bass + up);
                    int at = B0 + k * B / 2;
                    Add(buf, at, ChipSynth.Tone(Wave.Triangle, f, f, .42f * beat, .55f, .5f, .8f));
                    Add(buf, at, ChipSynth.Tone(Wave.Square, f, f, .3f * beat, .07f, .125f, .7f));
                }
                // ARP - sixteenths, an octave up in the last section
                int arpUp = ph == 2 ? 12 : 0;
                for (int k = 0; k < 16; k++) {
                    float f = Hz(c.Tones[arp[k % 8]] + arpUp);
                    // k * bar is computed before dividing, so rounding never accumulates across
                    // the sixteenths.
                    Add(buf, B0 + k * bar / 16, ChipSynth.Tone(Wave.Square, f, f, .2f * beat, .14f, .25f, .6f));
                }
                // LEAD - one held chord tone per bar in the theme's own voice
                int tone = ph == 0 ? 2 : 3;
                // Sits an octave above the chord tones, two octaves in the last section.
                float lf = Hz(c.Tones[tone] + 12 + (ph == 2 ? 12 : 0));
                Add(buf, B0, ChipSynth.Tone(lead, lf, lf, 1.5f * beat, .1f, duty, .8f));
                // DRUMS
                for (int k = 0; k < 4; k++)
                    Add(buf, B0 + k * B, ChipSynth.Tone(Wave.Triangle, 130f, 45f, .12f, .62f, .5f, .6f));
                // From section 1 on, an extra kick falls on the offbeat of beat three.
                if (ph >= 1)
                    Add(buf, B0 + 2 * B + B / 2, ChipSynth.Tone(Wave.Triangle, 130f, 45f, .1f, .5f, .5f, .6f));
                for (int k = 1; k < 4; k += 2)
                    Add(buf, B0 + k * B, ChipSynth.Tone(Wave.Noise, 2800f, 1800f, .12f, .22f, .5f, .4f));
                // The last bar of every section adds four sixteenth snares on beat four.
                if (fill) for (int f = 0; f < 4; f++)
                    Add(buf, B0 + 3 * B + f * B / 4, ChipSynth.Tone(Wave.Noise, 2800f, 2000f, .07f, .18f, .5f, .4f));
                int hats = ph >= 1 ? 16 : 8;
                for (int k = 0; k < hats; k++) {
                    bool accent = hats == 8 || k % 2 == 1;
                    // With eight hats each sits one eighth later than k alone would put it, so
                    // they land on offbeats (the last on the next bar's downbeat, dropped by Add
                    // in the final bar); all eight are accented. With sixteen, odd ones are
                    // accented.
                    int at = B0 + k * bar / hats + (hats == 8 ? B / 2 : 0);
                    Add(buf, at, ChipSynth.Tone(Wave.Noise, 7500f, 7500f, .035f, accent ? .07f : .04f, .5f, .3f));
                }
            }
            Loud(buf);
            DcBlock(buf);
            return ChipSynth.Finish(buf, 8, .5f);
        }

        // menu - arp, motif and drums over the A minor phrase
        static float[] RenderMenu() {
            int SR = ChipSynth.SampleRate;
            float bpm = 126f;
            float beat = 60f / bpm;
            int B = Mathf.RoundToInt(beat * SR), bar = B * 4;
            var buf = new float[bar * Bars];
            for (int b = 0; b < Bars; b++) {
                int ph = b / BarsPerSection;
                int barInSection = b % BarsPerSection;
                int chordIndex = (barInSection / 2 + ph) % 4;
                Chord c = Chords[chordIndex];
                int B0 = b * bar;
                bool fill = barInSection == BarsPerSection - 1;
                for (int k = 0; k < 8; k++) {                     // pedal tone pulsing, offbeats up
                    // Odd eighths jump an octave above the bass note.
                    float f = Hz(c.Bass + (k % 2 == 1 ? 12 : 0));
                    Add(buf, B0 + k * B / 2, ChipSynth.Tone(Wave.Triangle, f, f, .42f * beat, .5f, .5f, .8f));
                }
                // Section 0 plays eight longer arp notes a bar, later sections sixteen shorter
                // ones.
                int arpN = ph == 0 ? 8 : 16;
                for (int k = 0; k < arpN; k++) {
                    float f = Hz(c.Tones[ArpShape[k % 8]] + (ph == 2 ? 12 : 0));
                    Add(buf, B0 + k * bar / arpN, ChipSynth.Tone(Wave.Square, f, f,
                        (ph == 0 ? .38f : .2f) * beat, .07f, .25f, .6f));
                }
                // The motif row is chosen by section index, so MenuMotifs needs one row per
                // section; entries are chord-tone indices and -1 rests.
                int[] motif = MenuMotifs[ph];                     // the same-note-each-time motif
                for (int k = 0; k < 8; k++)
                    if (motif[k] >= 0) {
                        float f = Hz(c.Tones[motif[k]] + 12);
                        Add(buf, B0 + k * B / 2, ChipSynth.Tone(Wave.Square, f, f, .45f * beat, .16f, .25f, .7f));
                    }
                Add(buf, B0, ChipSynth.Tone(Wave.Triangle, 125f, 45f, .12f, .6f, .5f, .6f));
                Add(buf, B0 + 2 * B, ChipSynth.Tone(Wave.Triangle, 125f, 45f, .12f, .6f, .5f, .6f));
                // From section 1 on, an extra kick falls on the offbeat of beat four.
                if (ph >= 1)
                    Add(buf, B0 + 3 * B + B / 2, ChipSynth.Tone(Wave.Triangle, 125f, 45f, .1f, .5f, .5f, .6f));
                for (int k = 1; k < 4; k += 2)
                    Add(buf, B0 + k * B, ChipSynth.Tone(Wave.Noise, 2800f, 1800f, .11f, .2f, .5f, .4f));
                if (fill) for (int f = 0; f < 4; f++)
                    Add(buf, B0 + 3 * B + f * B / 4, ChipSynth.Tone(Wave.Noise, 2800f, 2000f, .06f, .16f, .5f, .4f));
                int hats = ph >= 1 ? 16 : 8;
                for (int k = 0; k < hats; k++) {
                    bool accent = hats == 8 || k % 2 == 1;
                    int at = B0 + k * bar / hats + (hats == 8 ? B / 2 : 0);
                    Add(buf, at, ChipSynth.Tone(Wave.Noise, 7500f, 7500f, .035f, accent ? .06f : .035f, .5f, .3f));
                }
            }
            Loud(buf);
            DcBlock(buf);
            return ChipSynth.Finish(buf, 8, .5f);
        }

        // calmer menu - held bass, a plain arp and two long lead notes a bar
        static float[] RenderMenuCalm() {
            int SR = ChipSynth.SampleRate;
            float beat = 60f / Bpm;
            int B = Mathf.RoundToInt(beat * SR), bar = B * 4;
            var buf = new float[bar * Bars];
            for (int b = 0; b < Bars; b++) {
                int ph = b / BarsPerSection;
                int barInSection = b % BarsPerSection;
                Chord c = Chords[(barInSection / 2 + ph) % 4];
                int B0 = b * bar;
                // Sections 0 and 1 hold two bass notes a bar; section 2 switches to four quarters
                // with odd beats an octave up.
                if (ph < 2) {
                    for (int k = 0; k < 2; k++)
                        Add(buf, B0 + k * 2 * B, ChipSynth.Tone(Wave.Triangle, Hz(c.Bass), Hz(c.Bass), 1.9f * beat, .5f, .5f, 1.2f));
                } else {
                    for (int k = 0; k < 4; k++) {
                        float f = Hz(c.Bass + (k % 2 == 1 ? 12 : 0));
                        Add(buf, B0 + k * B, ChipSynth.Tone(Wave.Triangle, f, f, .9f * beat, .5f, .5f, .9f));
                    }
                }
                // Read straight by eighth, so each row must have eight entries.
                int[] arp = ArpPatterns[ph];
                for (int k = 0; k < 8; k++) {
                    float f = Hz(c.Tones[arp[k]]);
                    Add(buf, B0 + k * B / 2, ChipSynth.Tone(Wave.Square, f, f, .45f * beat, .16f, .25f, .6f));
                }
                // Section 0 plays tones 2 then 1, section 1 plays 1 then 2, section 2 plays only
                // tone 3 on beat one.
                int first = ph == 0 ? 2 : ph == 1 ? 1 : 3;
                int second = ph == 0 ? 1 : ph == 1 ? 2 : -1;
                Add(buf, B0, ChipSynth.Tone(Wave.Square, Hz(c.Tones[first] + 12), Hz(c.Tones[first] + 12),
                    1.6f * beat, .13f, .125f, .8f));
                if (second >= 0)
                    Add(buf, B0 + 2 * B, ChipSynth.Tone(Wave.Square, Hz(c.Tones[second] + 12), Hz(c.Tones[second] + 12),
                        1.6f * beat, .13f, .125f, .8f));
                // Section 1 has louder offbeat hats and, below, kicks on beats one and three; the
                // other sections have no kick.
                float hatAmp = ph == 1 ? .09f : .06f;
                for (int k = 0; k < 4; k++)
                    Add(buf, B0 + k * B + B / 2, ChipSynth.Tone(Wave.Noise, 7000f, 7000f, .05f, hatAmp, .5f, .3f));
                if (ph == 1) {
                    Add(buf, B0, ChipSynth.Tone(Wave.Triangle, 110f, 45f, .14f, .55f, .5f, .6f));
                    Add(buf, B0 + 2 * B, ChipSynth.Tone(Wave.Triangle, 110f, 45f, .14f, .55f, .5f, .6f));
                }
            }
            Loud(buf);
            DcBlock(buf);
            // Finishes with .45 where the other renderers pass .5.
            return ChipSynth.Finish(buf, 8, .45f);
        }

        /// <summary>
        /// Fallback for boss variant 0: 16 bars at 164 bpm, with the four-bar root and riff cycle
        /// from BossRoots and BossRiffs.
        /// </summary>
        static float[] RenderBoss() {
            // E phrygian riff, struck chords and a lead that turns into repeated
            // eighths in the second half
            int SR = ChipSynth.SampleRate;
            float bpm = 164f;
            float beat = 60f / bpm;
            int B = Mathf.RoundToInt(beat * SR), bar = B * 4, E = B / 2;
            int totalBars = 16;
            // Eighths hit by the six kicks in the first half.
            int[] floorKicks = { 0, 2, 3, 4, 6, 7 };
            var buf = new float[bar * totalBars];

            for (int b = 0; b < totalBars; b++) {
                // ph is 0 for bars 0..7 and 1 for bars 8..15; i picks the root, riff and melody
                // row.
                int ph = b / 8, i = b % 4, B0 = b * bar;
                int root = BossRoots[i];
                int[] riff = BossRiffs[i];

                // ----- BASS - the roar
                for (int k = 0; k < 8; k++) {
                    float f = Hz(root + riff[k]);
                    Add(buf, B0 + k * E, ChipSynth.Tone(Wave.Triangle, f, f, .42f * beat, .55f, .5f, .8f));
                    Add(buf, B0 + k * E, ChipSynth.Tone(Wave.Square, f, f, .30f * beat, .09f, .125f, .7f)); // the growl over it
                }
                // the shout: the root's octaves and fifth stacked on a syncopated rhythm
                foreach (int k in new[] { 0, 3, 4, 6 })
                    foreach (int o in new[] { 12, 19, 24 }) {
                        // Octave, octave-plus-fifth and two octaves above the bar's root.
                        float f = Hz(root + o);
                        Add(buf, B0 + k * E, ChipSynth.Tone(Wave.Square, f, f, .34f * beat, .05f, .5f, .5f));
                    }

                // ----- LEAD - an octave up so it cuts through
                foreach (int[] n in BossMelody[i]) {
                    // Scale index 7 gives 76, sounded an octave up at 88.
                    float f = Hz(BossScale[n[1]] + 12);
                    int at = B0 + n[0] * E;
                    if (ph == 0)
                        Add(buf, at, ChipSynth.Tone(Wave.Square, f, f,
                            n[2] * .5f * beat * .95f, .13f, .25f, 1.2f));
                    else
                        for (int k = 0; k < n[2] * 2; k++)
                            Add(buf, at + k * E / 2, ChipSynth.Tone(Wave.Square, f, f,
                                .22f * beat, .11f, .25f, .6f));
                }
                // a slide up into the loop's return
                if (ph == 1 && i == 3)
                    Add(buf, B0 + 3 * B, ChipSynth.Tone(Wave.Square, Hz(76), Hz(88), beat, .12f, .25f, 1.5f));

                // ----- DRUMS - busy kicks first half, every eighth in the second
                int kicks = ph == 0 ? 6 : 8;
                // Kicks fall on floorKicks in the first half and on every eighth in the second.
                for (int k = 0; k < kicks; k++)
                    BKick(buf, B0 + (ph == 0 ? floorKicks[k] : k) * E);
                BSnare(buf, B0 + B); BSnare(buf, B0 + 3 * B);
                // Long falling noise marks the start of each four-bar cycle.
                if (i == 0) Add(buf, B0, ChipSynth.Tone(Wave.Noise, 6500, 3500, .6f, .12f, .5f, .45f));

                // ----- HATS - sixteenths throughout
                for (int k = 0; k < 16; k++)
                    BHat(buf, B0 + k * bar / 16, k % 2 == 1 ? .05f : .03f);
            }
            Loud(buf);
            DcBlock(buf);
            // the fade guarantees a silent sample at the wrap
            for (int i = 0; i < 220 && i < buf.Length; i++) buf[buf.Length - 1 - i] *= i / 220f;
            return ChipSynth.Finish(buf, 8, .5f);
        }

        // ----- helpers -------------------------------------------------------

        struct Chord { public int Bass; public int[] Tones; }

        static float ThemeBpm(int t) => 146f + 2f * t;
        /// <summary>
        /// Builds four chords from the theme root and the theme's progression row; theme 0 gives
        /// root 40 and row {0,min, 8,maj, 3,maj, 10,maj}, bass notes 40, 36, 43, 38.
        /// </summary>
        static Chord[] ThemeChordsFor(int t) {
            // Steps the root by a fifth (7 semitones) per theme, wrapping within one octave from
            // 36: theme 1 gives 47, theme 2 gives 42.
            int root = 36 + (4 + t * 7) % 12;
            var p = Progressions[t % Progressions.Length];
            var o = new Chord[4];
            for (int k = 0; k < 4; k++) {
                // The offset wraps modulo 12, so bass notes stay in 36..47; 40 plus 8 semitones
                // gives 36, not 48.
                int b = 36 + (root - 36 + p[k * 2]) % 12;
                o[k] = Triad(b, p[k * 2 + 1] == 1);
            }
            return o;
        }

        static Chord Triad(int bass, bool minor)
            => new Chord { Bass = bass, Tones = new[] { bass + 24, bass + 24 + (minor ? 3 : 4), bass + 31, bass + 36 } };

        // soft-clip to a fixed peak
        static void Loud(float[] buf) {
            // Finds the largest absolute sample so the whole mix can be scaled by one factor.
            float peak = 0f;
            foreach (float v in buf) peak = Mathf.Max(peak, Mathf.Abs(v));
            // A silent buffer is left untouched, which also avoids dividing by zero.
            if (peak <= 0f) return;
            float norm = 1f / peak;
            // Chosen so a sample at the peak maps to exactly ±.9; a half-peak sample maps to about
            // .74, compressing quieter parts upward.
            float makeup = .9f / (float)Math.Tanh(2.2);
            for (int i = 0; i < buf.Length; i++)
                buf[i] = (float)Math.Tanh(buf[i] * norm * 2.2) * makeup;
        }

        /// <summary>
        /// Equal-tempered MIDI to frequency: note 69 is 440 Hz, 57 is 220, 45 is 110.
        /// </summary>
        static float Hz(int midi) => 440f * Mathf.Pow(2f, (midi - 69) / 12f);

        /// <summary>
        /// Mixes by summing into the buffer; samples falling before 0 or past the end are dropped,
        /// so notes near the end are cut off rather than wrapping to the start.
        /// </summary>
        static void Add(float[] buf, int start, float[] tone) {
            for (int i = 0; i < tone.Length; i++) {
                int j = start + i;
                if (j >= 0 && j < buf.Length) buf[j] += tone[i];
            }
        }

        // one-pole DC blocker
        static void DcBlock(float[] s) {
            float prevIn = 0f, prevOut = 0f;
            for (int i = 0; i < s.Length; i++) {
                // y = x - previous x + .995 × previous y; a constant input decays by the factor
                // .995 each sample.
                float y = s[i] - prevIn + .995f * prevOut;
                prevIn = s[i];
                prevOut = y;
                s[i] = y;
            }
        }
    }
}
