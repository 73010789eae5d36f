using System.Collections.Generic;
using UnityEngine;
using Perimetro.Core;
using Perimetro.Audio;
using Perimetro.UI;

namespace Perimetro.Gameplay
{
    public class WaveSpawner : MonoBehaviour
    {
        public const float SpawnRadius = 24f;
        /// <summary>
        /// Swarm waves stretch this window to 40 s.
        /// </summary>
        const float SpawnDuration = 20f;
        const float IntermissionTime = 4f;
        const float LaneSpread = 12f;
        public const int MixedFromWave = 71;
        public const float EscortShare = 0.34f;
        public const float SaboteurEscortShare = 0.6f;
        public const float SwarmEscortShare = 0.1f;
        public const float HeavyEscortShare = 0.25f;
        public const float HeavyGrowCap = 3f;
        public const float SaboteurEscortHp = 1f;
        public const int LateFewerFrom = 81;
        public const int QuietOrbiterFrom = 31;
        public const double QuietDamage = 0.08;
        public const float QuickDefeatSeconds = 25f;
        public const float QuickCountStep = 0.1f;
        public const int QuickCountMaxSteps = 3;
        int quickStreak;
        float waveStartedAt;
        public const float SwarmDurationMult = 2f;
        public const int BlockerFirstWave = 20;
        public const float OneSideStrayShare = 0.15f;
        float[] sideDirs;

        // El desafío elegido; CardOn dice si rige en la oleada actual.
        public static RiskCard Active;
        bool eliteSpawned;
        public const int MaxJammed = 3;

        Phase phase;
        int toSpawn, spawned;
        float interTimer;
        LaneMarkers markers;
        float[] lanes;
        bool demoEndRequested;
        bool loading;
        public bool Running = true;
        bool pressureLoaded;
        int defeatStreak;

        // Aumento dentro de una oleada cuando va bien (<25% golpeada): empieza manso y termina duro (+100%),
        // y se frena con los golpes (>25%); pasado el 60% de daño se suaviza (hasta -30%).
        public const float IntraMax      = 1f;
        public const float IntraUntil    = 0.25f;
        public const float IntraSoftFrom = 0.6f;
        public const float IntraSoftFull = 0.9f;
        public const float IntraSoftMax  = 0.3f;
        static bool spawningWaveShip;

        float spawnElapsed;
        public const int MinCompanions = 4;
        float companionT;

        public int EliteKindSpawned { get; private set; }
        public float EliteSpawnedAt { get; private set; } = -100f;
        public float BossSpawnedAt { get; private set; } = -100f;
        int sideSeg = -1, sideSoon = -1;
        public static float StrayChance = 0.20f;
        public static float LateCountMult = 0.9f;
        public static float PreBossCountMult = 0.8f;
        /// <summary>
        /// Static, so the value carries across restarts of the spawner.
        /// </summary>
        static double lastPlainDamage = 1;
        public const int NewEnemyEvery = 5, NewEnemyOffset = 2;  // una novedad cada 5 oleadas
        public const int HeavyFirstWave = 8, SwarmFirstWave = 9, SnipersFirstWave = 14, SaboteursFirstWave = 24;
        public const float HeavyChargeAfter = 8f, HeavyChargeDamage = 2f, HeavyChargeSpeed = 1.3f;
        public const int RammerFirstWave = 2;
        public const float RammerDebutShare = 0.35f;
        public const float RammerShare = 0.12f;
        public const float RammerRush = 2.4f, RammerDamage = 1.5f;
        public const float BossLineInner = 0.88f;
        public const int OrbitalFirstWave = 81, MaxOrbitals = 1;
        public const int MinelayerFirstWave = 91;
        public static float EarlySpeed1 = 1.4f, EarlySpeed2 = 1.25f, EarlySpeed3 = 1.1f; // velocidad al entrar (oleadas 1-3)
        public static float EarlyCount1 = 1.5f, EarlyCount2 = 1.3f;                       // oleadas al comienzo, asustan
        public static float PauseShare = 0.33f, PauseMin = 1.2f, PauseMax = 2.5f;        // a veces se detienen a media distancia
        public static readonly Color BlockerColor = new Color(0.72f, 0.74f, 0.82f, 1f);
        static readonly Dictionary<int, WaveKind> kindCache = new Dictionary<int, WaveKind>();

        public static WaveSpawner Instance { get; private set; }

        // Relief: tras morir rápido, la siguiente oleada llega algo más contenida.
        public float CountRelief => 1f - QuickCountStep * Mathf.Min(quickStreak, QuickCountMaxSteps);
        int reliefWave = -1;

        // Oleada de un lado: los segmentos suben de 2 a 5 con las oleadas.
        public static int SideSegments(int wave) => Mathf.Clamp(2 + wave / BlockerFirstWave, 2, 5);

        // Bloqueadores de las oleadas de un lado, desde la oleada 20.
        public static int BlockersFor(int wave)
            => wave >= BlockerFirstWave ? Mathf.Clamp(1 + wave / 30, 1, 3) : 0;

        void SetupOneSide()
        {
            int segs = SideSegments(GameState.Instance.Wave);
            sideDirs = new float[segs];
            // The first segment reuses lane 0 so it matches the marker shown at wave start and in
            // the preview.
            sideDirs[0] = lanes[0];
            const float sep = 80f;
            for (int i = 1; i < segs; i++)
            {
                float d = 0f;
                for (int attempt = 0; attempt < 60; attempt++)
                {
                    d = Random.value * 360f;
                    // The 80° gap is only checked against the previous direction. After 60 failed
                    // tries the last random angle is kept as is.
                    if (Mathf.Abs(Mathf.DeltaAngle(d, sideDirs[i - 1])) >= sep) break;
                }
                sideDirs[i] = d;
            }
            sideSeg = 0;
            sideSoon = 0;
        }

        void SpawnBlockers(int wave)
        {
            bool orbital = wave >= OrbitalFirstWave;
            // From wave 81 blockers become orbitals, capped at MaxOrbitals.
            int n = orbital ? Mathf.Min(BlockersFor(wave), MaxOrbitals) : BlockersFor(wave);
            for (int i = 0; i < n; i++)
            {
                var e = SpawnAtRing(wave, 6, Random.value * 360f,
                    orbital ? 6f : 4f, 0.9f, 1.3f, 3f);
                if (e == null) continue;
                MakeRanged(e, 4, orbital ? OrbitalColor : BlockerColor);
                e.orbitDir = Random.value < 0.5f ? -1f : 1f;
                // A non-orbital blocker's first shot is ~28 hours away, so only orbitals fire.
                e.fireT = orbital ? Random.Range(2f, 3.5f) : 99999f;
            }
        }

        public enum WaveKind { Normal, Swarm, Heavy, OneSide, Snipers, Saboteurs, Mixed, Orbital, Minelayer }

        static WaveKind Roll(int wave)
        {
            // Waves 1-3 and boss waves are Normal; each special kind debuts on its fixed wave.
            if (wave < 4 || Economy.IsBossWave(wave)) return WaveKind.Normal;
            if (wave == HeavyFirstWave) return WaveKind.Heavy; if (wave == SwarmFirstWave) return WaveKind.Swarm;
            if (wave == SnipersFirstWave) return WaveKind.Snipers; if (wave == SaboteursFirstWave) return WaveKind.Saboteurs;
            // Seeded per wave, so repeated calls agree. KindUncached relies on this when it
            // re-rolls the previous wave to compare kinds.
            var r = new System.Random(wave * 40503 + 977);
            r.NextDouble();
            r.NextDouble();
            double roll = r.NextDouble();
            if (roll < 0.25) return WaveKind.Normal;
            var open = new List<WaveKind> { WaveKind.OneSide };
            if (wave > HeavyFirstWave) open.Add(WaveKind.Heavy);
            if (wave > SwarmFirstWave) open.Add(WaveKind.Swarm);
            if (wave > SnipersFirstWave) open.Add(WaveKind.Snipers);
            if (wave > SaboteursFirstWave) open.Add(WaveKind.Saboteurs);
            // After the 25% Normal band, the rest of the roll is split evenly over the unlocked
            // kinds. At wave 30 there are five: a roll of 0.7 gives (0.45 / 0.75 * 5) = 3, which
            // is Snipers. Min guards a roll that maps to open.Count.
            return open[Mathf.Min(open.Count - 1, (int)((roll - 0.25) / 0.75 * open.Count))];
        }

        public static WaveKind KindFor(int wave)
        {
            // Entries are never removed. This relies on KindUncached being deterministic for a
            // given wave.
            if (kindCache.TryGetValue(wave, out var cached)) return cached;
            var kind = KindUncached(wave);
            kindCache[wave] = kind;
            return kind;
        }

        static WaveKind KindUncached(int wave)
        {
            // This check runs before the elite check, so from wave 71 elite waves such as 75 are
            // also Mixed. Only boss waves escape.
            if (wave >= MixedFromWave && !Economy.IsBossWave(wave)) return WaveKind.Mixed;
            // Las de élite son normales: su novedad es la élite misma.
            if (IsEliteWave(wave)) return WaveKind.Normal;
            var kind = Roll(wave);
            // Stops the same special kind from running two waves in a row. It compares against the
            // raw roll of the previous wave, not its final kind.
            if (kind != WaveKind.Normal && Roll(wave - 1) == kind)
                return WaveKind.Normal;
            return kind;
        }

        // ---- Desafíos de oleada: el jugador elige entre 3 antes de la oleada ----
        public sealed class RiskCard
        {
            public string Id;                                  // loc: card.<id>.name
            public float Count = 1f, Hp = 1f, Speed = 1f, Damage = 1f, Coins = 1f;
            public bool Blackout;                              // se apaga un módulo durante la oleada
        }
        static readonly RiskCard[] CardPool = {
            new RiskCard { Id = "tide",      Count = 1.5f,           Coins = 1.75f },
            new RiskCard { Id = "rush",      Speed = 1.3f,           Coins = 1.6f },
            new RiskCard { Id = "iron",      Hp = 2f,                Coins = 2f },
            new RiskCard { Id = "brownout",  Blackout = true,        Coins = 2f },
            new RiskCard { Id = "fragile",   Damage = 1.5f,          Coins = 1.8f },
        };

        sealed class TimedJam
        {
            public SlotModule M;
            public float Left;
        }

        public RiskCard[] Offered { get; private set; }

        public static int ActiveWave = -1;              // la oleada para la que rige el desafío elegido
        public static bool CardsEnabled = false;            // apagado hasta que exista una forma legítima; el multiplicador queda donde lo espera
        public static bool CardWave(int wave)
            => CardsEnabled && wave >= 3 && wave % 5 != 0 && !Economy.IsBossWave(wave); // no la de élite
        /// <summary>
        /// A card applies only to the wave number stored in ActiveWave, so a stale Active has no
        /// effect elsewhere.
        /// </summary>
        static bool CardOn(int wave) => Active != null && ActiveWave == wave;
        public static float CoinMult => GameState.Instance != null && CardOn(GameState.Instance.Wave) ? Active.Coins : 1f;
        public static float DamageMult => GameState.Instance != null && CardOn(GameState.Instance.Wave) ? Active.Damage : 1f;

        void MakeOffer(int nextWave)
        {
            Offered = null;
            if (!CardWave(nextWave)) return;
            var b = BaseController.Instance;
            int filled = 0;
            if (b != null) for (int i = 0; i < b.Sides; i++) if (b.ModuleAt(i) != null) filled++;
            var pool = new List<RiskCard>(CardPool);
            // Blackout needs at least three fitted modules. The pool always keeps at least four
            // cards, so three distinct picks are always possible.
            if (filled < 3) pool.RemoveAll(c => c.Blackout);
            var offer = new RiskCard[3];
            for (int i = 0; i < 3; i++)
            {
                int j = Random.Range(0, pool.Count);
                offer[i] = pool[j];
                pool.RemoveAt(j);
            }
            Offered = offer;
        }

        public void ChooseCard(int index)
        {
            if (Offered == null || index < 0 || index >= Offered.Length) return;
            Active = Offered[index];
            // Cards are chosen during the intermission, while Wave still holds the wave just
            // cleared.
            ActiveWave = GameState.Instance.Wave + 1;
            Offered = null;
        }

        // Oleadas de élite (que reconocés a lo lejos): la rojo es más dura y da el doble; la verde
        // (coloso) aguanta mucho y da moneda - sabé guardar la plata para comprar reparación y evolución.
        public static bool IsEliteWave(int wave) { return wave % 10 == 5 && !Economy.IsBossWave(wave); }
        // 1 = rojo (rush: rápido y duro), 2 = verde (coloso: aguanta uno solo), 3 = rosa escudero (escolta y detiene el ataque)
        public static int EliteKindFor(int wave) { return ((wave / 10) % 3) + 1; }
        void SpawnElite(int wave)
        {
            int kind = EliteKindFor(wave);
            int countedSides = MaxSidesFor(wave);
            // La vida de la élite no sigue del todo al aumento de la oleada ni a la presión.
            double hpMult = Economy.WaveHpBoost(wave) * Economy.PressureFor(wave);
            // Scales the elite's hp by sqrt(boost) / (boost * pressure). With boost 4 and pressure
            // 1 that is 2 / 4 = 0.5. The > 0.001 test avoids dividing by zero.
            float waveTight = hpMult > 0.001 ? (float)(System.Math.Sqrt(Economy.WaveHpBoost(wave)) / hpMult) : 1f;
            // Nace en el primer carril de la oleada.
            var e = SpawnAtRing(wave, countedSides, lanes[0] + Random.Range(-LaneSpread, LaneSpread), (kind == 3 ? 9f : kind == 1 ? 28f : 11f) * waveTight, kind == 3 ? RammerRush : 0.75f, 2f, kind == 1 ? 18f : 12f);
            if (e == null) return;
            e.elite = kind;
            if (kind == 1 || kind == 2) e.fireT = 2f;   // tira enseguida
            EliteSpawnedAt = Time.time;
            EliteKindSpawned = kind;
            if (kind == 3) e.contactDamage *= 2f;        // golpea el doble
            e.armored = true;
            e.rend.sharedMaterial = Shapes.AreaMaterial(kind == 2 ? Palette.Heal : Palette.Reward);
            if (kind == 3)
            {
                // Escolta: se planta al borde del alcance del cañón.
                MakeRanged(e, 1, Palette.Reward);
                e.stopDist = Mathf.Max(4f, Cannon.SharedRange - 0.3f);
                e.fireT = 2.5f;
            }
            EnemyManager.Instance.FitLabel(e, 1f);
            Fx.Float(Vector2.up * 3.2f, Perimetro.Core.Loc.T("elite.name." + kind), Palette.Reward, true);
            Sfx.PlayGame(SfxId.BossSpawn, 0.6f);
        }

        public static int CountFor(int wave)
        {
            int count = Economy.WaveEnemyCount(wave);
            switch (KindFor(wave))
            {
                // Base 10 gives Swarm 44, Heavy 5, Snipers 5, Saboteurs 7, Mixed 8. The late,
                // wave-39, early and wave-10 factors follow in order; the card multiplies last,
                // rounding up.
                case WaveKind.Swarm: count = Mathf.CeilToInt(count * 4.4f); break;      // enjambre: muchos y rápidos
                case WaveKind.Heavy: count = Mathf.Max(5, Mathf.RoundToInt(count * 0.4f)); break;   // pelotón: menos pero pesados
                case WaveKind.Snipers: count = Mathf.Max(5, Mathf.RoundToInt(count * 0.5f)); break; // los van a castigar a distancia
                case WaveKind.Saboteurs: count = Mathf.Max(4, Mathf.RoundToInt(count * 0.7f)); break;  // pocos, pero te van a jammear
                case WaveKind.Mixed: count = Mathf.RoundToInt(count * 0.8f); break;
            }
            if (wave >= LateFewerFrom) count = Mathf.RoundToInt(count * LateCountMult);
            if (wave == 39) count = Mathf.RoundToInt(count * PreBossCountMult);
            if (wave == 1) count = Mathf.RoundToInt(count * EarlyCount1); else if (wave == 2) count = Mathf.RoundToInt(count * EarlyCount2);
            if (wave == 10) count = Mathf.Max(3, Mathf.RoundToInt(count * 0.7f));
            return CardOn(wave) ? Mathf.CeilToInt(count * Active.Count) : count;
        }

        // Saboteadores: jammean un módulo (o el mejor) por tiempo limitado; no se apilan - si ya hay 3 jammeados se ignora.
        readonly List<TimedJam> jams = new List<TimedJam>();

        public void JamRandom(float seconds, bool best = false)
        {
            var b = BaseController.Instance;
            if (b == null) return;
            int total = 0, already = 0;
            for (int i = 0; i < b.Sides; i++)
            {
                var m = b.ModuleAt(i);
                if (m == null) continue;
                if (m.Jammed) already++; else total++;
            }
            // At least two unjammed modules must remain, so one always keeps working. Jammed
            // modules count toward the cap of three.
            if (total <= 1) return;
            if (already >= MaxJammed) return;
            SlotModule target = BossBrain.RandomLiveModule(b);
            // With best, the pick moves to the highest-level unjammed module; the random pick only
            // wins ties.
            if (best)
            {
                for (int i = 0; i < b.Sides; i++)
                {
                    var m = b.ModuleAt(i);
                    if (m != null && !m.Jammed && (target == null || m.Lvl > target.Lvl)) target = m;
                }
            }
            if (target == null) return;
            target.SetJammed(true);
            jams.Add(new TimedJam { M = target, Left = seconds });
            Fx.Float((Vector2)target.transform.position + Vector2.up * 0.8f, Perimetro.Core.Loc.T("boss.jam"), Palette.Danger, true);
        }

        void UnjamAll()
        {
            foreach (var j in jams) if (j.M != null) j.M.SetJammed(false);
            jams.Clear();
        }

        void TickJams(float dt)
        {
            // Walks backwards so RemoveAt does not skip the next timer.
            for (int i = jams.Count - 1; i >= 0; i--)
            {
                var j = jams[i];
                j.Left -= dt;
                if (j.M == null)
                {
                    jams.RemoveAt(i);                       // timer de un módulo vendido: limpio
                    continue;
                }
                if (j.Left <= 0f)
                {
                    j.M.SetJammed(false);
                    jams.RemoveAt(i);
                }
            }
        }

        void OnEnable() => SimClock.Step += TickJams;
        /// <summary>
        /// Releases every jam so no module stays jammed after the spawner is disabled.
        /// </summary>
        void OnDisable() { SimClock.Step -= TickJams; UnjamAll(); }

        void Awake()
        {
            Instance = this;
            // The card fields are static and outlive the scene, so they are cleared on every load.
            Active = null;
            ActiveWave = -1;
        }

        public bool InIntermission => phase == Phase.Intermission;
        public bool IntroWaiting => phase == Phase.IntroWait;   // jefe / élite: "sentido" antes de empezar a contar
        enum Phase { Spawning, Clearing, Intermission, DemoEnd, IntroWait }

        // El "sentido" del jefe o de la élite se muestra antes de la oleada. Soltar para arrancar la oleada.
        public void ReleaseIntro() { if (phase == Phase.IntroWait) FinishStart(GameState.Instance.Wave); }

        public void RequestDemoEnd() { demoEndRequested = true; }

        // Trailer: corta lo que quedaba por nacer en la oleada actual.
        public void CancelRemainingSpawns() { spawned = toSpawn; }
        public bool HasPendingSpawns => spawned < toSpawn;

        public void SkipIntermission() { if (phase == Phase.Intermission) interTimer = 0f; }

        void Start()
        {
            markers = gameObject.AddComponent<LaneMarkers>();
            BaseController.Instance.Defeated += OnDefeated;
            if (RunSave.LoadPending)
            {
                loading = true;
                StartCoroutine(LoadThenResume());
                return;
            }
            StartWave();
            RunSave.SaveTestSlot();
        }

        System.Collections.IEnumerator LoadThenResume()
        {
            // Waits one frame so the base and modules finish their own startup before the save
            // overwrites them.
            yield return null;   // deja correr a la base y los módulos antes de pisarlos
            int savedWave = RunSave.Apply();
            // A negative result starts the current wave as is; otherwise play resumes at the wave
            // after the saved one.
            if (savedWave < 0) { loading = false; StartWave(); yield break; }
            GameState.Instance.Wave = savedWave + 1;
            GameHud.LoadedPending = true;
            loading = false;
            StartWave();
        }

        public static int LaneCountFor(int wave)
        {
            return Mathf.Clamp(2 + wave / 10, 2, 6);
        }

        public static float[] Lanes(int wave)
        {
            // Seeded from the wave number, so the same wave always yields the same lanes. The
            // intermission preview (Lanes(wave + 1)) and StartWave must agree on where enemies
            // will enter.
            var rng = new System.Random(wave * unchecked((int)0x9E3779B1) ^ unchecked((int)0x5BD1E995));
            rng.NextDouble(); rng.NextDouble(); rng.NextDouble();
            int count = LaneCountFor(wave);
            // Two lanes need 70° apart; six lanes need 51°. After 200 failed attempts the last
            // candidate is kept even if it is too close.
            float minSep = Mathf.Min(70f, 306f / count);   // claro entre puertas, también con 6
            var lanes = new float[count];
            lanes[0] = (float)(rng.NextDouble() * 360.0);
            for (int i = 1; i < count; i++)
            {
                float candidate = 0f;
                for (int attempt = 0; attempt < 200; attempt++)
                {
                    candidate = (float)(rng.NextDouble() * 360.0);
                    bool farFromOthers = true;
                    for (int j = 0; j < i; j++)
                        if (Mathf.Abs(Mathf.DeltaAngle(candidate, lanes[j])) < minSep) farFromOthers = false;
                    if (farFromOthers) break;
                }
                lanes[i] = candidate;
            }
            return lanes;
        }

        static string PressureKey => "perimetro.pressure." + (GameModes.IsEndless ? "endless" : "campaign");
        static void SavePressure() => PlayerPrefs.SetString(PressureKey, Economy.PressureToString());

        static string ReliefKey => "perimetro.relief." + (GameModes.IsEndless ? "endless" : "campaign");
        void SaveRelief() => PlayerPrefs.SetString(ReliefKey,
            reliefWave + "|" + defeatStreak + "|" + quickStreak);
        public int DefeatStreak => defeatStreak;
        public void StartWave()
        {
            int wave = GameState.Instance.Wave;
            // Runs once per component. Wave 1 starts from fresh pressure; later waves read the
            // pressure saved for the current mode.
            if (!pressureLoaded)
            {
                pressureLoaded = true;
                if (wave <= 1) Economy.ResetPressure();
                else Economy.PressureFromString(PlayerPrefs.GetString(PressureKey, ""));
                // Las rachas de derrota se conservan entre reinicios si siguen en la misma oleada.
                string[] rel = PlayerPrefs.GetString(ReliefKey, "").Split('|');
                // The relief record is "wave|defeatStreak|quickStreak". It is restored only if it
                // was saved for the wave now starting; otherwise both streaks reset just below.
                if (rel.Length == 3 && int.TryParse(rel[0], out int w) && int.TryParse(rel[1], out int d)
                    && int.TryParse(rel[2], out int q)
                    && w == wave)
                { reliefWave = w; defeatStreak = Mathf.Max(0, d); quickStreak = Mathf.Max(0, q); }
                SavePressure();
            }
            // Starting wave 1 anew clears pressure. Retrying wave 1 after a defeat keeps it,
            // because reliefWave already matches.
            if (wave <= 1 && wave != reliefWave) { Economy.ResetPressure(); SavePressure(); }
            if (wave != reliefWave)
            {
                reliefWave = wave;
                defeatStreak = 0;
                quickStreak = 0;
                SaveRelief();
            }
            waveStartedAt = Time.time;
            // Each defeat on this wave takes 6%, up to five: two defeats give 0.88, five or more
            // give 0.70.
            Economy.DefeatRelief = 1d - Economy.ReliefPerDefeat * Mathf.Min(defeatStreak, Economy.ReliefMaxSteps);
            GameState.Instance.EarnedThisWave = BigNumber.Zero;
            GameState.Instance.KillsThisWave = 0;
            GameState.Instance.DamageTakenThisWave = BigNumber.Zero;
            // The base comes back to full life at the start of each wave.
            if (BaseController.Instance != null) BaseController.Instance.ResetHp();
            // Never below one ship. CountRelief is 0.7 after three quick defeats.
            toSpawn = Mathf.Max(1, Mathf.RoundToInt(CountFor(wave) * CountRelief));
            eliteSpawned = false;
            Offered = null;
            UnjamAll();
            // 9999 s lasts the whole wave; UnjamAll at wave end releases it.
            if (CardOn(wave) && Active.Blackout) JamRandom(9999f, true);   // el desafío de apagón
            spawned = 0; spawnElapsed = 0f;
            lanes = Lanes(wave);
            sideDirs = null;
            if (KindFor(wave) == WaveKind.OneSide)
            {
                SetupOneSide();
                markers.Show(new[] { sideDirs[0] });
            }
            else
                markers.Show(lanes);
            // Boss and elite waves wait here; FinishStart then runs only through ReleaseIntro.
            if (Economy.IsBossWave(wave) || IsEliteWave(wave)) { phase = Phase.IntroWait; return; }   // jefe/élite: "sentido" antes de empezar a contar
            FinishStart(wave);
        }

        void FinishStart(int wave)
        {
            if (Economy.IsBossWave(wave)) SpawnBoss(wave);
            if (KindFor(wave) == WaveKind.OneSide) SpawnBlockers(wave);
            // Si la última oleada común pasó casi sin daño, esta entra con un orbital.
            if (!Economy.IsBossWave(wave) && wave >= QuietOrbiterFrom
                && (KindFor(wave) == WaveKind.Normal || KindFor(wave) == WaveKind.OneSide)
                && lastPlainDamage < QuietDamage
                && OrbitalsAlive() < MaxOrbitals)
            {
                var o = SpawnAtRing(wave, 6, Random.value * 360f, 6f, 0.9f, 1.4f, 4f);
                if (o != null) { MakeRanged(o, 4, OrbitalColor); o.orbitDir = Random.value < 0.5f ? -1f : 1f;
                    o.fireT = Random.Range(2f, 3.5f); }
            }
            if (!Economy.IsBossWave(wave) && KindFor(wave) != WaveKind.Normal)
                Fx.Float(Vector2.up * 3.2f, Perimetro.Core.Loc.T("wave.kind." + KindFor(wave)), Palette.Reward, true);
            // Los avisos de alivio van abajo, lejos del anuncio de la oleada.
            if (CountRelief < 0.999f)
                Fx.Float(Vector2.down * 4.4f, string.Format(Perimetro.Core.Loc.T("hud.relief.count"),
                    Mathf.RoundToInt((1f - CountRelief) * 100f)), Palette.Heal, true);
            if (Economy.DefeatRelief < 0.999)
                Fx.Float(Vector2.down * 3.2f, string.Format(Perimetro.Core.Loc.T("hud.relief"),
                    Mathf.RoundToInt((float)((1 - Economy.DefeatRelief) * 100))), Palette.Heal, true);
            if (CardOn(wave))
                Fx.Float(Vector2.up * 4.6f, Perimetro.Core.Loc.T("hud.card.active") + ": " + Perimetro.Core.Loc.T("card." + Active.Id + ".name"), Palette.Danger, true);
            float waveBonus = GameState.Instance.Mods.WaveBonus;
            // Pays waveBonus per wave number, e.g. a bonus of 2 at wave 30 gives 60 coins.
            if (waveBonus > 0f) GameState.Instance.AddCoins(new BigNumber(waveBonus * wave));
            phase = Phase.Spawning;
            if (Time.timeSinceLevelLoad > 1.5f) // no al entrar a la partida ni al cargarla: el sonido que se repite es ruido
                Sfx.PlayGame(SfxId.WaveStart, 0.55f);
        }

        public void RestartRun()
        {
            Active = null; ActiveWave = -1; Offered = null;
            EnemyManager.Instance.ClearAll();
            ProjectileManager.Instance.ClearAll();
            StartWave();
        }

        /// <summary>
        /// The wave number is left unchanged, so StartWave restarts the same wave and the saved
        /// streaks still match it. Streaks and pressure are saved before the restart.
        /// </summary>
        void OnDefeated()
        {
            GameState.Instance.LastDefeatTime = Time.unscaledTime;
            defeatStreak++;
            Economy.RelaxPressure(GameState.Instance.Wave);
            SavePressure();
            // Only counts as quick if the base fell within 25 s of the wave start.
            if (Time.time - waveStartedAt < QuickDefeatSeconds) quickStreak++;
            SaveRelief();
            Sfx.PlayGame(SfxId.Defeat, 0.8f);
            EnemyManager.Instance.ClearAll();
            ProjectileManager.Instance.ClearAll();
            BaseController.Instance.ResetHp();
            StartWave();
        }

        // Factor de aumento dentro de la oleada: crece a medida que sale la oleada mientras la base
        // está intacta; se frena cuando te pegan y se suaviza si el daño es grande.
        static float IntraWaveBoost
        {
            get
            {
                var inst = Instance; var gs = GameState.Instance; var b = BaseController.Instance;
                if (inst == null || gs == null || b == null || inst.toSpawn <= 0) return 1f;
                if (Economy.IsBossWave(gs.Wave)) return 1f;
                // Worked example: with half the wave out and 10% damage taken, dmg = 0.4 and the
                // boost is 1 + 0.5 * 0.6 = 1.3. From 25% to 60% damage it stays at 1. At 75%
                // damage it is 1 - 0.3 * 0.5 = 0.85, bottoming out at 0.7 from 90%.
                float spawned = Mathf.Clamp01(inst.spawned / (float)inst.toSpawn);
                float dmg = Mathf.Clamp01((float)(gs.DamageTakenThisWave / b.MaxHp).ToDouble() / IntraUntil);
                float dmgFrac = (float)(gs.DamageTakenThisWave / b.MaxHp).ToDouble();
                if (dmgFrac > IntraSoftFrom) return 1f - IntraSoftMax * Mathf.Clamp01((dmgFrac - IntraSoftFrom) / (IntraSoftFull - IntraSoftFrom));
                return 1f + IntraMax * spawned * (1f - dmg);
            }
        }

        // --- Ritmo dentro de la oleada ---
        // El total de la oleada llega igual; la pauta reparte cuándo sale: pareja, en ráfagas o al final.
        public static int RhythmFor(int wave)
        {
            if (wave < 6 || Economy.IsBossWave(wave)) return 0;
            var k = KindFor(wave);
            if (k == WaveKind.OneSide) return 0;   // los lanes los ordenan
            if (k == WaveKind.Swarm) return wave % 2 == 0 ? 2 : 0;   // cada dos: son numerosas
            // Rhythm 3 uses the even curve. Its difference is lane alternation in SpawnInLane.
            return wave % 4;   // el resto rota entre las cuatro pautas
        }
        // Cuánto salió con este progreso: 1 la ráfaga (todo al principio), 2 la cola (al final), 3 ida y vuelta.
        static float RhythmCurve(int rhythm, float x)
        {
            if (rhythm == 1)    // ráfaga: cada tercio sale en su primer 45%
            {
                // Min keeps x = 1 inside the third block, so the curve ends at exactly 1. Example:
                // x = 0.1 gives w = 0.3 and (0 + 0.667) / 3 = 0.22. From x = 0.15 the first third
                // is fully out.
                float w = Mathf.Min(3f - 1e-3f, x * 3f);
                var w0 = (int)w;
                return (w0 + Mathf.Clamp01((w - w0) / 0.45f)) / 3f;
            }
            // Tail: at half the window only about 27% has spawned (0.5^1.9).
            if (rhythm == 2) return Mathf.Pow(x, 1.9f);   // cola
            return x;                                     // estándar y enjambre: pareja
        }
        // --- Acompañantes ---
        // Mientras hay un jefe o una élite en cancha, los básicos nacen solos desde los lanes de la oleada,
        // sin cambiar las oleadas, que siguen iguales.
        void UpdateCompanions()
        {
            if (!Running || loading || GameState.Instance == null || EnemyManager.Instance == null || lanes == null || lanes.Length == 0) return;
            if (phase != Phase.Spawning && phase != Phase.Clearing) return;
            bool heavy = false; int smalls = 0;
            var act = EnemyManager.Instance.Active;
            for (int i = 0; i < act.Count; i++)
            {
                var e = act[i];
                if (e.boss || e.elite != 0) heavy = true;
                else if (!e.shield && !e.eternal) smalls++;
            }
            if (!heavy) return;                                   // sin jefe ni élite no rellenamos
            // The timer only runs while a boss or elite is alive.
            companionT -= Time.deltaTime;
            // At most one companion every 1.5 s, and only while fewer than four small ships are
            // alive.
            if (smalls >= MinCompanions || companionT > 0f) return;
            companionT = 1.5f;
            // El acompañante es un triángulo débil: no se confunde con el jefe.
            for (int i = 0; i < 1; i++)
            {
                var e = SpawnAtRing(GameState.Instance.Wave, 3, lanes[Random.Range(0, lanes.Length)] + Random.Range(-LaneSpread, LaneSpread), 0.25f, 1.1f, 0.7f, 0.1f);
                if (e != null)
                {
                    e.minion = true;
                    e.contactDamage *= 0.4f;          // pega poco
                }
            }
        }

        void Update()
        {
            UpdateCompanions();
            if (!Running || EnemyManager.Instance == null || GameState.Instance == null || loading) return;
            if (demoEndRequested)
            {
                demoEndRequested = false;
                EnemyManager.Instance.ClearAll();
                ProjectileManager.Instance.ClearAll();
                phase = Phase.DemoEnd;
                RunSave.Delete();
            }
            switch (phase)
            {
                case Phase.Spawning:
                    spawnElapsed += Time.deltaTime;
                    float spawnWindow = SpawnDuration * (KindFor(GameState.Instance.Wave) == WaveKind.Swarm ? SwarmDurationMult : 1f);
                    // Ceil means the first frame already releases one ship. Min keeps the target
                    // at toSpawn, and budget caps a frame at 40 spawns after a long frame.
                    int target = Mathf.Min(toSpawn, Mathf.CeilToInt(toSpawn * RhythmCurve(RhythmFor(GameState.Instance.Wave), Mathf.Clamp01(spawnElapsed / spawnWindow))));
                    int budget = 0;
                    while (spawned < target && budget++ < 40) { spawningWaveShip = true; SpawnInLane(GameState.Instance.Wave); spawningWaveShip = false; spawned++; }
                    // Integer half: with toSpawn 1 this is 0, so the elite appears before the
                    // first ship.
                    if (!eliteSpawned && IsEliteWave(GameState.Instance.Wave) && spawned >= toSpawn / 2)   // a mitad de la oleada
                    {
                        eliteSpawned = true;
                        SpawnElite(GameState.Instance.Wave);
                    }
                    if (spawned >= toSpawn)
                    {
                        // Covers waves where spawned jumped past the halfway check in the same
                        // frame.
                        if (!eliteSpawned && IsEliteWave(GameState.Instance.Wave))   // garantizado
                        {
                            eliteSpawned = true;
                            SpawnElite(GameState.Instance.Wave);
                        }
                        phase = Phase.Clearing;
                    }
                    break;
                case Phase.Clearing:
                    // The respite starts as soon as the wave ends, without the base restoring;
                    // the regen is earned between waves.
                    if (EnemyManager.Instance.Active.Count == 0)
                    {
                        if (BaseController.Instance != null)
                        {
                            double pressure = (GameState.Instance.DamageTakenThisWave / BaseController.Instance.MaxHp).ToDouble();
                            var waveKind = KindFor(GameState.Instance.Wave);
                            // Only plain, non-boss waves feed lastPlainDamage, which drives the
                            // quiet-wave orbiter.
                            if (!Economy.IsBossWave(GameState.Instance.Wave) && (waveKind == WaveKind.Normal || waveKind == WaveKind.OneSide))
                                lastPlainDamage = pressure;
                            Economy.RegulatePressure(GameState.Instance.Wave, pressure);
                            SavePressure();
                        }
                        // The campaign ends on clearing wave 100. No intermission follows and Wave
                        // is not incremented.
                        if (!GameModes.IsEndless && GameState.Instance.Wave >= Economy.CampaignLastWave)
                        {
                            phase = Phase.DemoEnd;
                            RunSave.Delete(GameMode.Campaign);
                            GameModes.EndlessUnlocked = true;
                            Sfx.PlayGame(SfxId.WaveClear, 0.55f);
                            GameHud.DemoEndPending = true;
                            break;
                        }
                        phase = Phase.Intermission;
                        if (TreeTutorial.UnlockAtWaveEnd)
                        {
                            TreeTutorial.UnlockAtWaveEnd = false;
                            if (!GameModes.IsEndless) { GameModes.TreeOpen = true; TreeTutorial.Pending = PlayerPrefs.GetInt(TreeTutorial.DoneKey, 0) == 0; }
                            GameHud.VictoryPending = true;
                        }
                        interTimer = IntermissionTime;
                        if (OrbManager.Instance != null) OrbManager.Instance.ClearAll();   // los orbes no viajan entre oleadas
                        // El desafío termina con su oleada.
                        Active = null; ActiveWave = -1; UnjamAll();
                        MakeOffer(GameState.Instance.Wave + 1);
                        RunSave.Save();
                        RunSave.SaveTestSlot();
                        Sfx.PlayGame(SfxId.WaveClear, 0.55f);
                        // One-side waves preview only the first lane, matching sideDirs[0] in
                        // SetupOneSide.
                        var preview = Lanes(GameState.Instance.Wave + 1);
                        markers.Show(KindFor(GameState.Instance.Wave + 1) == WaveKind.OneSide ? new[] { preview[0] } : preview, true);
                    }
                    break;
                case Phase.Intermission:
                    interTimer -= Time.deltaTime;
                    if (interTimer <= 0f)
                    {
                        GameState.Instance.Wave++;
                        StartWave();
                    }
                    break;
            }
        }

        /// <summary>
        /// Waves 1-6 get 3 sides, wave 7 gets 4, wave 12 gets 5; wave 37 onward gets 10.
        /// </summary>
        public static int MaxSidesFor(int wave) => Mathf.Clamp(3 + Mathf.Max(0, wave - 2) / 5, 3, 10);   // +1 cada 5 oleadas
        /// <summary>
        /// The int Random.Range excludes its upper bound, hence the + 1.
        /// </summary>
        static int PickSides(int wave) => wave < 3 ? 3 : Random.Range(3, MaxSidesFor(wave) + 1);

        // Avance de la próxima oleada (previsualización).
        public static WavePreview Preview(int wave) { return new WavePreview {
            Count = CountFor(wave), Kind = KindFor(wave), Lanes = Lanes(wave).Length,
            MaxSides = MaxSidesFor(wave), Boss = Economy.IsBossWave(wave),
            MaxHp = (Economy.IsBossWave(wave) ? Economy.BossHp(wave) : Economy.EnemyHp(wave, MaxSidesFor(wave))) * Prestige.EnemyHpMult,
        }; }
        public struct WavePreview { public int Count, Lanes, MaxSides; public bool Boss; public WaveKind Kind; public BigNumber MaxHp; }
        void SpawnBoss(int wave)
        {
            float angle = lanes[0] * Mathf.Deg2Rad;
            Vector2 pos = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * SpawnRadius;
            // Waves 50 and 100 get the larger boss size of 3.2.
            bool eternal = wave == Economy.FinalBossWave;   // el 50 y el 100 son más grandes
            var e = EnemyManager.Instance.Spawn(Economy.BossProfileFor(wave).Sides, Economy.BossHp(wave) * Prestige.EnemyHpMult,
                                                Economy.BossReward(wave), Economy.BossContact(wave),
                                                Economy.BossSpeedMult * Prestige.EnemySpeedMult,
                                                eternal || wave == Economy.CampaignLastWave ? Economy.FinalBossSize : Economy.BossSize, pos);
            e.boss = true;
            e.filter.sharedMesh = Shapes.Ring(e.sides, BossLineInner);
            BossBrain.Attach(e, wave);   // cada jefe tiene una técnica
            BossSpawnedAt = Time.time;
            Sfx.PlayGame(SfxId.BossSpawn, 0.9f);
            Fx.Shake(0.12f);
        }

        // --- Oleada mixta y colores de los enemigos especiales ---
        public static readonly Color HeavyChargeColor = new Color(1f, 0.5f, 0.1f, 1f);   // se encienden al cargar
        public static readonly Color RammerColor = new Color(1f, 0.15f, 0.6f, 1f);        // arponero: rosa
        public static readonly Color OrbitalColor = OrbManager.OrbColor;                  // orbital: el violeta de los orbes
        public static readonly Color MinelayerColor = EnemyManager.MineColor;             // minero: marca a juego con sus minas
        public static readonly Color SniperColor = new Color(1f, 0.55f, 0.2f, 1f);        // tirador: naranja ya conocido
        public static readonly Color SaboteurColor = new Color(0.75f, 0.4f, 1f, 1f);      // saboteador: violeta con sello de apagado
        static int MinelayersAlive()
        {
            int n = 0;
            var act = EnemyManager.Instance != null ? EnemyManager.Instance.Active : null;
            if (act != null) for (int i = 0; i < act.Count; i++) if (act[i].ranged == 5) n++;
            return n;
        }
        static int OrbitalsAlive()
        {
            int n = 0;
            var act = EnemyManager.Instance != null ? EnemyManager.Instance.Active : null;
            if (act != null) for (int i = 0; i < act.Count; i++) if (act[i].ranged == 4) n++;
            return n;
        }
        static WaveKind PickMixedKind()
        {
            int wave = GameState.Instance != null ? GameState.Instance.Wave : 0;
            // Desde la 81 los orbitales aparecen de a uno y poco seguido.
            if (wave >= OrbitalFirstWave && Random.value < 0.025f && OrbitalsAlive() < MaxOrbitals)
                return WaveKind.Orbital;
            if (wave >= MinelayerFirstWave && Random.value < 0.025f && MinelayersAlive() < 3)
                return WaveKind.Minelayer;   // siembra minas y cambia de puesto mientras tirás
            float r = Random.value;
            if (r < 0.58f) return WaveKind.Normal;
            if (r < 0.88f) return WaveKind.Swarm;
            if (r < 0.96f) return WaveKind.Heavy;
            return WaveKind.Snipers;
        }

        void SpawnInLane(int wave)
        {
            var kind = KindFor(wave);
            var shown = kind;                                // el tipo de la oleada, antes de la mezcla
            if (kind == WaveKind.Mixed) kind = PickMixedKind();
            // The first ship of wave 81 is always an orbital and of wave 91 a minelayer, whatever
            // the mix rolls.
            if (wave == OrbitalFirstWave && spawned == 0) kind = WaveKind.Orbital;    // el introductor del orbital
            if (wave == MinelayerFirstWave && spawned == 0) kind = WaveKind.Minelayer;  // y el del minero
            int maxSides = MaxSidesFor(wave);
            // En la mixta, pesados, orbitales, mineros y tiradores traen la vida de su propia oleada.
            float mixedHp = 1f;
            if (shown == WaveKind.Mixed) switch (kind)
                {
                    case WaveKind.Heavy: case WaveKind.Orbital: case WaveKind.Minelayer: case WaveKind.Snipers:
                        // Cancels the Mixed hp boost in favour of the boost of the ship's own
                        // kind. Snipers use theirs; the rest use Heavy's.
                        mixedHp = (float) (Economy.WaveHpBoost(wave, kind == WaveKind.Snipers ? WaveKind.Snipers : WaveKind.Heavy)
                            / Economy.WaveHpBoost(wave, WaveKind.Mixed));
                        break;
                }
            if (kind == WaveKind.OneSide)
            {
                if (sideDirs == null) SetupOneSide();
                // Algunos triángulos sueltos llegan desde cualquier lado.
                if (spawned >= 3 && Random.value < OneSideStrayShare)
                {
                    SpawnAtRing(wave, 3, Random.value * 360f, 0.4f, 1.35f, 0.75f, 0.45f);
                    return;
                }
                // Banda de llegadas por segmento y con anticipo: cada lado se ataca en su
                // ventana y el marcador del siguiente lado se enciende antes, así se lee el orden de ataque.
                int segs = sideDirs.Length;
                int total = Mathf.Max(1, toSpawn);
                // Each side gets an equal share of spawns, and soon looks ahead ceil(toSpawn *
                // 0.12) spawns. With toSpawn 30 and 3 segments, spawned 6 is still segment 0 while
                // soon is already 1, so both markers show.
                int seg = Mathf.Min(segs - 1, spawned * segs / total);
                int soon = Mathf.Min(segs - 1, (spawned + Mathf.CeilToInt(total * 0.12f)) * segs / total);
                if (seg != sideSeg || soon != sideSoon)
                {
                    sideSeg = seg; sideSoon = soon;
                    markers.Show(seg == soon ? new[] { sideDirs[seg] } : new[] { sideDirs[seg], sideDirs[soon] });
                }
                ApplyTrait(SpawnAtRing(wave, PickSides(wave), sideDirs[seg] + Random.Range(-LaneSpread * 0.6f, LaneSpread * 0.6f)), wave);
                return;
            }
            float escortShare = shown == WaveKind.Saboteurs ? SaboteurEscortShare : shown == WaveKind.Snipers ? EscortShare : shown == WaveKind.Heavy ? HeavyEscortShare : shown == WaveKind.Swarm ? SwarmEscortShare : 0f;
            if (escortShare > 0f && spawned >= 2 && Random.value < escortShare)
            {
                // Escolta: trae la vida de una oleada normal, no la de la oleada especial.
                double lift = Economy.WaveHpBoost(wave, WaveKind.Normal) / Economy.WaveHpBoost(wave, shown);
                if (shown == WaveKind.Saboteurs) lift *= SaboteurEscortHp;
                float laneAngle = lanes[Random.Range(0, lanes.Length)] + Random.Range(-LaneSpread, LaneSpread);
                float r = Random.value;
                if (r < (shown == WaveKind.Saboteurs ? 0.2f : 0.33f)) MakeRammer(SpawnAtRing(wave, PickSides(wave), laneAngle, (float) lift));
                else if (r < 0.6f) SpawnAtRing(wave, 3, laneAngle, (float) (0.4 * lift), 1.35f, 0.75f, 0.45f);
                else ApplyTrait(SpawnAtRing(wave, PickSides(wave), laneAngle, (float) lift, shown == WaveKind.Saboteurs ? 1.25f : 1f), wave);
                return;
            }
            // Normales desde la 20: a veces entra un triángulo, un escudero o un arponero.
            if (KindFor(wave) == WaveKind.Normal && wave >= BlockerFirstWave && spawned >= 2
                && Random.value < Mathf.Lerp(0.05f, 0.3f, Mathf.Clamp01((wave - BlockerFirstWave) / 50f)))
            {
                float blockerAngle = lanes[Random.Range(0, lanes.Length)] + Random.Range(-LaneSpread, LaneSpread);
                float b = Random.value;
                if (b < 0.5f) SpawnAtRing(wave, 3, blockerAngle, 0.4f, 1.35f, 0.75f, 0.45f);
                else if (b < 0.8f) SpawnAtRing(wave, Mathf.Max(3, maxSides - 1), blockerAngle, 2.2f, 0.9f, 1.05f, 2f);
                else MakeRammer(SpawnAtRing(wave, PickSides(wave), blockerAngle));
                return;
            }
            // A null angle makes SpawnAtRing pick any direction on the ring.
            bool stray = Random.value < StrayChance && kind != WaveKind.Snipers && kind != WaveKind.Saboteurs;  // los tiradores siempre salen en carril
            int lane = Random.Range(0, lanes.Length);
            if (RhythmFor(wave) == 3 && lanes.Length > 1)   // ida y vuelta: alterna entre los extremos del arreglo
                lane = (spawned * 6) / Mathf.Max(1, toSpawn) % 2 == 0 ? 0 : lanes.Length - 1;
            float? angle = stray ? null : (float?)(lanes[lane] + Random.Range(-LaneSpread, LaneSpread));
            if (kind == WaveKind.Swarm)
            {
                SpawnAtRing(wave, 3, angle, 0.4f, 1.35f, 0.75f, 0.45f);   // triángulo chico
            }
            else if (kind == WaveKind.Heavy)
            {
                float r = Random.value;
                // Wave 8 gives 1, wave 16 gives 1.5, wave 24 gives 2; capped at 3 from wave 40.
                float toughen = Mathf.Min(HeavyGrowCap, 1f + Mathf.Max(0, wave - HeavyFirstWave) / 16f); // cada oleada pesada viene un poco más dura
                if (r < 0.25f)
                {
                    var e = SpawnAtRing(wave, maxSides, angle, 3.6f * toughen * mixedHp, 0.7f, 1.3f, 3.5f);
                    if (e != null)
                    {
                        MakeRanged(e, 3, new Color(0.85f, 0.2f, 0.2f, 1f));
                        float span = Cannon.SharedRange - 1.5f;
                        e.stopDist = Random.Range(Mathf.Min(5f, span), Mathf.Max(5.5f, span));
                        e.fireT = Random.Range(1f, 3f);
                    }
                }
                else if (r < 0.62f)   // escudero
                {
                    // Shield bearers take half of the growth: toughen 2 gives 2.5 * 1.5 = 3.75.
                    SpawnAtRing(wave, Mathf.Max(3, maxSides - 1), angle, 2.5f * (1f + (toughen - 1f) * 0.5f) * mixedHp, 0.95f, 0.95f, 2f);
                }
                else
                    SpawnAtRing(wave, 3, angle, 0.5f, 1.2f, 0.7f, 0.6f);   // triángulo de enlace
            }
            else if (kind == WaveKind.Snipers)
            {
                MakeRanged(SpawnAtRing(wave, UnityEngine.Random.Range(4, Mathf.Max(5, maxSides + 1)), angle, 2.5f * mixedHp, 0.9f, 0.95f, 2.5f), 1, SniperColor);
            }
            else if (kind == WaveKind.Minelayer)
            {
                // Minero: tira y se mueve entre tiros.
                var e = SpawnAtRing(wave, 5, angle, 4f * mixedHp, 0.9f, 1.2f, 3f);
                if (e != null) { MakeRanged(e, 5, MinelayerColor); e.fireT = Random.Range(1.5f, 3f); }
            }
            else if (kind == WaveKind.Orbital)
            {
                // Órbita: gira alrededor del pentágono antes de acercarse.
                var e = SpawnAtRing(wave, 6, angle, 6f * mixedHp, 0.9f, 1.4f, 4f);
                if (e != null)
                {
                    MakeRanged(e, 4, OrbitalColor);
                    e.orbitDir = Random.value < 0.5f ? -1f : 1f;
                    e.fireT = Random.Range(2f, 3.5f);                                                  // su primer haz tarda
                }
            }
            else if (kind == WaveKind.Saboteurs)
            {
                MakeRanged(SpawnAtRing(wave, UnityEngine.Random.Range(4, Mathf.Max(5, maxSides + 1)), angle, 2.5f, 0.9f, 0.95f, 2f), 2, SaboteurColor);
            }
            else
            {
                ApplyTrait(SpawnAtRing(wave, PickSides(wave), angle), wave);   // el raso también puede traer rasgo
            }
        }

        // Rasgos en escolta/enjambre: sin fanfarria, igual que el extraviado.
        static void ApplyTrait(Enemy e, int wave)
        {
            // Shares stack as bands of one roll. At wave 20 they are 0.15 + 0.08 + 0.1 + 0.12, a
            // 45% chance of a trait; wave 2 only has the 35% rammer band. The start waves must
            // match TraitStartWave and TraitIntroFor.
            if (e == null || wave < 2) return;    // oleada 2: solo la carga
            float r = Random.value;
            float sY = wave >= 6 ? 0.15f : 0f;      // desde la oleada 6
            float sO = wave >= 11 ? 0.08f : 0f;
            float sT = wave >= 16 ? 0.1f : 0f;
            float sD = wave == RammerFirstWave ? RammerDebutShare : RammerShare;   // en la oleada 2 reparte, después queda raro
            int t = r < sY ? 1 : r < sY + sO ? 2 : r < sY + sO + sT ? 3 : r < sY + sO + sT + sD ? 4 : 0;
            if (t == 0) return;
            e.trait = t;
            // Mirrors MakeRammer; both must stay in step.
            if (t == 4) { e.pauseT = 0f; e.contactDamage *= RammerDamage; }
            e.armored = true;
            e.rend.sharedMaterial = Shapes.AreaMaterial(TraitColor(t));
        }

        // Arponero: no se detiene y pega más fuerte.
        static void MakeRammer(Enemy e)
        {
            if (e == null) return;
            e.trait = 4;
            e.pauseT = 0f;
            e.contactDamage *= RammerDamage;
            e.armored = true;
            e.rend.sharedMaterial = Shapes.AreaMaterial(RammerColor);
        }

        // Color de cada rasgo.
        public static Color TraitColor(int t)
        {
            switch (t)
            {
                case 4: return RammerColor;                                     // arponero
                case 2: return new Color(0.4f, 0.85f, 1f, 1f);      // hielo
                case 1: return new Color(1f, 0.9f, 0.3f, 1f);  // escorpión
                default: return new Color(0.35f, 1f, 0.5f, 1f);                 // veneno
            }
        }

        // Oleada en que se desbloquea cada rasgo.
        public static int TraitStartWave(int t) { switch (t) { case 4: return RammerFirstWave; case 2: return 11; case 1: return 6; default: return 16; } }
        // Rasgo que viene de estreno en esta oleada (o 0).
        public static int TraitIntroFor(int wave) { switch (wave) { case 16: return 3; case 11: return 2; case 6: return 1; default: return wave == RammerFirstWave ? 4 : 0; } }

        // Convierte al enemigo en tirador del tipo dado, con su color.
        public static void MakeRanged(Enemy e, int kind, Color tint)
        {
            if (e == null) return;
            e.ranged = kind;
            e.stopDist = Mathf.Max(5f, Cannon.SharedRange - 1.2f);          // frena cerca del límite de fuego
            // Kind 2 fires within a second; the others wait longer.
            e.fireT = kind == 2 ? Random.Range(0.6f, 1f) : Random.Range(1.5f, 3f);   // su primer disparo
            e.armored = true;
            e.rend.sharedMaterial = Shapes.AreaMaterial(tint);

        }

        public static Enemy SpawnAtRing(int wave, int sides, float? angleDegrees = null,
            float hpMult = 1f, float speedMult = 1f, float sizeMult = 1f, float rewardMult = 1f)
        {
            // El desafío elegido pasa por todo enemigo de su oleada.
            if (CardOn(wave))
            {
                hpMult *= Active.Hp;
                speedMult *= Active.Speed;
            }
            // Only ships counted in spawned get the in-wave ramp. Boss, elite, blockers, orbiter
            // and companions spawn with the flag off.
            if (spawningWaveShip) hpMult *= IntraWaveBoost;   // la rampa de presión de la tanda
            // Las tres primeras oleadas entran más rápido.
            if (wave <= 3 && !Economy.IsBossWave(wave))
                speedMult *= wave == 1 ? EarlySpeed1 : wave == 2 ? EarlySpeed2 : EarlySpeed3;
            float angle = angleDegrees.HasValue ? angleDegrees.Value * Mathf.Deg2Rad : Random.value * Mathf.PI * 2f;
            Vector2 pos = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * SpawnRadius;
            // Each ship's speed varies between 0.9x and 1.1x.
            float speed = Economy.EnemySpeed(sides) * Random.Range(0.9f, 1.1f)
                          * Prestige.EnemySpeedMult * speedMult;
            // A triangle gets size 0.69 and a ten-sided ship 1.25, before sizeMult.
            float size = (0.45f + 0.08f * sides) * sizeMult;
            var e = EnemyManager.Instance.Spawn(sides, Economy.EnemyHp(wave, sides) * (Prestige.EnemyHpMult * hpMult),
                                                Economy.EnemyReward(wave, sides) * rewardMult,
                                                Economy.EnemyContactDamage(wave, sides), speed, size, pos);
            // A third of ships stop once on the way, for 1.2-2.5 s.
            if (e != null && Random.value < PauseShare)
            {
                e.pauseAt = Random.Range(4.5f, Mathf.Max(5f, Cannon.SharedRange - 0.3f));
                e.pauseT = Random.Range(PauseMin, PauseMax);
            }
            return e;
        }
    }
}
