using Perimetro.Core;
using Perimetro.UI;
using UnityEngine;

namespace Perimetro.Gameplay
{
    /// <summary>
    /// Bootstraps the whole game from an empty scene. Nothing is authored in the inspector: one object with
    /// this script wires everything.
    /// </summary>
    public class GameBootstrap : MonoBehaviour
    {
        /// <summary>
        /// AddComponent runs each component's Awake at once, so this order is the order in which
        /// they initialise.
        /// </summary>
        private void Awake()
        {
            // Settings are applied before any component below is created.
            GameSettings.Apply();

            var cam = Camera.main;
            if (cam != null)
            {
                cam.orthographic = true;
                // A half-height of 7.5 makes the view 15 world units tall. z = -10 matches the
                // home position Fx restores after shaking.
                cam.orthographicSize = 7.5f;          // half-height in world units
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = UiTheme.Navy;
                cam.transform.position = new Vector3(0f, 0f, -10f);
                if (cam.GetComponent<AudioListener>() == null) cam.gameObject.AddComponent<AudioListener>();
                CameraFit.Attach(cam);
                PostFx.Setup(cam);
            }

            gameObject.AddComponent<SimClock>();
            gameObject.AddComponent<GameState>();
            gameObject.AddComponent<EnemyManager>();
            gameObject.AddComponent<ProjectileManager>();
            gameObject.AddComponent<OrbManager>();
            gameObject.AddComponent<BaseController>();
            gameObject.AddComponent<WaveSpawner>();
            gameObject.AddComponent<RangeRings>();
            gameObject.AddComponent<HealRings>();
            gameObject.AddComponent<Fx>();            // polish layer: bursts, shake, floating text
            gameObject.AddComponent<GameMusic>();     // music per wave tier
            // StressMode and DebugHud exist only in the editor and in debug builds.
            if (Application.isEditor || Debug.isDebugBuild)
            {
                gameObject.AddComponent<StressMode>();      // dev-only (editor/debug builds)
                gameObject.AddComponent<DebugHud>();
            }
            gameObject.AddComponent<GameHud>();
            gameObject.AddComponent<PauseMenu>();
            gameObject.AddComponent<ShopMenu>();
            gameObject.AddComponent<AscendMenu>();
            gameObject.AddComponent<Tutorial>();
            gameObject.AddComponent<TreeTutorial>();
        }
    }

    /// <summary>
    /// Music per wave tier, swapping only at tier changes.
    /// Boss and elite waves switch to their own track families.
    /// </summary>
    public class GameMusic : MonoBehaviour
    {
        private const float Volume = 0.7f;
        private Audio.MusicId playing = Audio.MusicId.Level1;
        /// <summary>
        /// Starts at 0, so the first Update checks at once. It runs on real time, so checks
        /// continue while paused.
        /// </summary>
        private float nextCheck;   // polled twice a second

        private void Start()
        {
            playing = Track();
            Audio.Music.Play(playing, Volume, 2f, 0f);
        }

        /// <summary>Twenty tiers of five waves each up to wave 100, then every 10 waves through the nine endless tracks.</summary>
        private static Audio.MusicId Track()
        {
            int wave = GameState.Instance != null ? GameState.Instance.Wave : 1;
            // Waves 101–110 use EndlessA, and each further 10 waves moves up one track. After 90
            // waves the cycle repeats: wave 191 is back on EndlessA.
            if (wave > 100) return Audio.MusicId.EndlessA + (wave - 101) / 10 % 9;
            // Waves 1–5 give tier 0 (Level1) and wave 6 gives Level2. Waves 96–100 give tier 19. A
            // wave of 0 or below counts as wave 1.
            int tier = Mathf.Clamp((Mathf.Max(1, wave) - 1) / 5, 0, 19);
            return Audio.MusicId.Level1 + tier;
        }

        /// <summary>Mini-boss families M1–M10, stepping every 10 waves (M1 = up to 14 … M10 = 95 on).</summary>
        private static Audio.MusicId MiniTrack()
        {
            int wave = GameState.Instance != null ? GameState.Instance.Wave : 5;
            // Wave 14 gives (9)/10 = 0 (M1), wave 15 gives M2, and wave 95 and up gives M10.
            // Earlier waves clamp to M1.
            return Audio.MusicId.MiniA + Mathf.Clamp((wave - 5) / 10, 0, 9);
        }

        /// <summary>Boss families B1–B10, stepping every 10 waves (B1 = up to 19 … B10 = 100 on).</summary>
        private static Audio.MusicId BossTrack()
        {
            // Waves 10–19 give family 0. Waves below 10 give -1, which clamps to 0. Wave 100 and
            // up gives 9.
            int fam = Mathf.Clamp((GameState.Instance != null ? GameState.Instance.Wave : 10) / 10 - 1, 0, 9);
            return Audio.MusicId.BossA + fam;
        }

        private void Update()
        {
            if (Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 0.5f;
            var em = EnemyManager.Instance;
            bool boss = em != null && em.FindBoss() != null;
            // Elite waves get their own music while an elite is alive.
            bool mini = !boss && em != null && em.HasElite();
            Audio.MusicId want = boss ? BossTrack() : mini ? MiniTrack() : Track();
            if (want == playing) return;
            playing = want;                           // crossfade at the tier change / boss arrival
            // Boss and elite switches pass 0.6 instead of 2, so they cut in faster than tier
            // changes.
            Audio.Music.Play(want, Volume, boss || mini ? 0.6f : 2f, 0f);
        }
    }

    /// <summary>Current wave + persistent coins for the run.</summary>
    public class GameState : MonoBehaviour
    {
        public static GameState Instance { get; private set; }

        public int Wave = 1;
        public float LastDefeatTime = -100f;
        public const double StartingCoins = 200;
        public BigNumber Coins;
        public Mods Mods = Perimetro.Gameplay.Mods.Default;
        public int TreeSeed;   // the star layout; new on Ascend
        public int KillsThisWave;
        private readonly System.Collections.Generic.HashSet<string> owned = new System.Collections.Generic.HashSet<string>();
        /// <summary>Coins earned this wave, for the post-wave diagnostics.</summary>
        public BigNumber EarnedThisWave = BigNumber.Zero;
        /// <summary>Damage the base received this wave.</summary>
        public BigNumber DamageTakenThisWave = BigNumber.Zero;
        /// <summary>
        /// Holds the part below one coin between calls. It is reset wherever Coins is replaced, so
        /// an old remainder never leaks into a new run.
        /// </summary>
        private BigNumber coinFraction = BigNumber.Zero;   // fractional coin remainder, carried between kills

        private void Awake()
        {
            Instance = this;
            Prestige.Load();
            if (Core.GameModes.Current == Core.GameMode.Endless)
                foreach (var id in Prestige.LoadTree()) owned.Add(id);   // permanent upgrades persist in endless only
            // The range starts at 1, so a seed is never 0. RestoreRun relies on this, reading 0 as
            // "no saved seed".
            TreeSeed = UnityEngine.Random.Range(1, int.MaxValue);
            Coins = new BigNumber(Prestige.StartCoins);
            coinFraction = BigNumber.Zero;
            RebuildMods();
        }

        private void RebuildMods()
        {
            var m = Mods.Default;
            foreach (var n in UpgradeTree.Nodes)
                if (owned.Contains(n.Id)) n.Apply(ref m);
            Prestige.ApplyTo(ref m);
            Mods = m;
        }

        /// <summary>Cash the Wave Payout and reset to wave 1 for a stronger next run. Returns payout.</summary>
        public int Ascend()
        {
            int payout = Prestige.Ascend(Wave);
            RunSave.Delete();                                   // a clean restart has nothing to resume
            if (!Core.GameModes.IsEndless) owned.Clear();       // Perimetro builds the paths from zero every run
            TreeSeed = UnityEngine.Random.Range(1, int.MaxValue);   // a new run is a new bloom
            Wave = 1;
            Coins = new BigNumber(Prestige.StartCoins);
            coinFraction = BigNumber.Zero;
            RebuildMods();
            if (BaseController.Instance != null) BaseController.Instance.ResetRun();
            if (WaveSpawner.Instance != null) WaveSpawner.Instance.RestartRun();
            return payout;
        }

        /// <summary>The run's permanent purchases, for the resume save. Endless-tree entries are re-added
        /// from the prestige save after a restore, same as a fresh launch.</summary>
        public string[] OwnedIds()
        {
            var all = new string[owned.Count];
            owned.CopyTo(all);
            return all;
        }

        /// <summary>Reinstate a saved run: wave, coins, and the owned set (the endless tree rides on top;
        /// in Perimetro mode the saved ids are the WHOLE set — they persisted the tree with the run).</summary>
        public void RestoreRun(int wave, BigNumber coins, int treeSeed, string[] ownedIds)
        {
            // Clamped at 0, not 1. Track() treats 0 as wave 1.
            Wave = Mathf.Max(0, wave);
            // The fraction is dropped, so Coins stays whole after a restore.
            Coins = coins.Floor();
            coinFraction = BigNumber.Zero;
            if (treeSeed != 0) TreeSeed = treeSeed;             // older saves have none: keep the fresh one
            owned.Clear();
            // A null array restores an empty owned set.
            if (ownedIds != null) foreach (var id in ownedIds) owned.Add(id);
            if (Core.GameModes.Current == Core.GameMode.Endless)
                foreach (var id in Prestige.LoadTree()) owned.Add(id);
            RebuildMods();
        }

        public void AddCoins(BigNumber amount)
        {
            // Only whole coins are credited; the fractional part carries over so small drops add up.
            var total = amount + coinFraction;
            // Drops of 0.4 add up as 0.4, 0.8, 1.2: the third credits 1 coin and carries 0.2.
            var whole = total.Floor();
            coinFraction = total - whole;
            Coins += whole;
            // Only credited whole coins count toward the wave's earnings.
            if (whole > BigNumber.Zero) EarnedThisWave += whole;
        }

        public bool TrySpend(BigNumber cost)
        {
            // On failure Coins is left unchanged.
            if (Coins < cost) return false;
            Coins -= cost;
            return true;
        }

        public bool Has(string id) => owned.Contains(id);

        /// <summary>The node's status, price included: the tree's own state first, then money.</summary>
        public int Status(UpgradeNode n)
        {
            int st = UpgradeTree.State(n, Has);
            // A nonzero tree state is returned as is. Only 0 falls through to the affordability
            // check.
            if (st != 0) return st;
            // The price depends on the current wave. BuyUpgrade charges the same CostAt(Wave) that
            // this check compared.
            return Coins < new BigNumber(n.CostAt(Wave)) ? (int)UpgradeState.Locked : (int)UpgradeState.Available;
        }

        public bool BuyUpgrade(UpgradeNode n)
        {
            if (Status(n) != (int)UpgradeState.Available) return false;
            Coins -= new BigNumber(n.CostAt(Wave));
            owned.Add(n.Id);
            if (Core.GameModes.Current == Core.GameMode.Endless) Prestige.SaveTree(owned);   // the endless tree persists across runs
            RebuildMods();
            var bc = BaseController.Instance;
            // Max HP and synergies are recomputed from the rebuilt Mods.
            if (bc != null) { bc.RefreshMaxHp(); bc.RecomputeSynergies(); }
            return true;
        }
    }

    /// <summary>
    /// One outline per healing elite (a faint fill plus a slowly pulsing edge over its heal field) and one
    /// ring per shielder. Objects are pooled and hidden when unused.
    /// </summary>
    public class HealRings : MonoBehaviour
    {
        private static readonly Color HealFill = new Color(0.25f, 1f, 0.45f, 0.10f);
        private static readonly Color HealEdge = new Color(0.35f, 1f, 0.55f, 0.95f);
        private static readonly Color ShieldEdge = new Color(0.45f, 0.9f, 1f, 0.28f);
        private const int Segments = 96;
        private readonly System.Collections.Generic.List<Transform> fills = new System.Collections.Generic.List<Transform>();
        private readonly System.Collections.Generic.List<Transform> heals = new System.Collections.Generic.List<Transform>();
        private readonly System.Collections.Generic.List<Transform> shields = new System.Collections.Generic.List<Transform>();

        private static Transform Make(Transform parent, string name, Mesh mesh, Color c, int order)
        {
            var r = Shapes.CreateObject(name, mesh, Tint.Reward, order, parent);
            // The material is replaced by an area material in the given colour, so the Tint passed
            // above is not what shows.
            r.sharedMaterial = Shapes.AreaMaterial(c);
            return r.transform;
        }

        private static void Put(Transform t, Vector3 p, float radius)
        {
            t.gameObject.SetActive(true);
            t.position = new Vector3(p.x, p.y, 0f);
            t.localScale = new Vector3(radius, radius, 1f);
        }

        private void Update()
        {
            var em = EnemyManager.Instance;
            int h = 0, s = 0;
            if (em != null)
            {
                // ±3% pulse on real time, so the edge keeps pulsing while paused.
                float pulse = 1f + 0.03f * Mathf.Sin(Time.unscaledTime * 3f);
                var act = em.Active;
                for (int i = 0; i < act.Count; i++)
                {
                    var e = act[i];
                    if (e.elite == 2)
                    {
                        float r = EnemyManager.HealRadius;
                        // fills and heals always grow together, so index h addresses a matching
                        // fill and edge. The fill at -4 draws below the edge at -3.
                        if (h == heals.Count) { fills.Add(Make(transform, "HealArea", Shapes.Polygon(Segments), HealFill, -4)); heals.Add(Make(transform, "HealRing", Shapes.Ring(Segments, 0.955f), HealEdge, -3)); }
                        Put(fills[h], e.t.position, r);
                        Put(heals[h], e.t.position, r * pulse);
                        h++;
                    }
                    else if (e.trait == 2)   // Shielder
                    {
                        if (s == shields.Count) shields.Add(Make(transform, "ShielderRing", Shapes.Ring(Segments, 0.965f), ShieldEdge, -3));
                        Put(shields[s++], e.t.position, EnemyManager.ShielderRadius);
                    }
                }
            }
            // Pooled objects past this frame's count are hidden. The pools never shrink.
            for (int i = h; i < heals.Count; i++) { heals[i].gameObject.SetActive(false); fills[i].gameObject.SetActive(false); }
            for (int i = s; i < shields.Count; i++) shields[i].gameObject.SetActive(false);
        }
    }
}
