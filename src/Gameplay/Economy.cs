/*
 * Static tuning values and formulas for the game's numbers: enemy and boss health, rewards and
 * contact damage, module, upgrade and side costs, weapon output, and boss profiles chosen by wave.
 * Enemy health multiplies a base curve by a per-wave boost curve, a defeat relief factor and a
 * per-wave-kind pressure. RegulatePressure and RelaxPressure adjust that pressure after each wave,
 * and PressureToString and PressureFromString save and restore it. Late rewards follow an income
 * model: LevelUpNeed measures what the next target weapon level costs, and IncomeBoost and
 * BossReward scale payouts toward it. The income, cost and catch-up tables are computed on first
 * use and then kept, so later changes to the tuning fields do not reach them.
 */
using System;
using System.Globalization;
using System.Linq;
using Perimetro.Core;
using UnityEngine;

namespace Perimetro.Gameplay {
    public static class Economy {
        /// <summary>
        /// Multiplies each upgrade level's cost in UpgradeCost, and extends LevelUpNeed past level
        /// 120.
        /// </summary>
        public static double CostGrowth = 1.15;
        /// <summary>
        /// Per-wave factor in EnemyHpRaw: a wave 11 enemy has 1.06^10, about 1.79 times, the raw
        /// health of the same shape at wave 1.
        /// </summary>
        public static double EnemyHpGrowth = 1.06;
        /// <summary>
        /// Per-wave factor in EnemyReward; at the same rate as health, the raw reward is always a
        /// quarter of EnemyHpRaw for the same wave and shape.
        /// </summary>
        public static double RewardGrowth = 1.06;
        public static double ContactGrowth = 1.05;
        /// <summary>
        /// Shared per-level growth for cannon, laser and mortar output, also used as the base of
        /// LatePower.
        /// </summary>
        public static double CannonDamageGrowth = 1.09;
        public static double CollectorGrowth = 1.10;
        /// <summary>
        /// ModuleCost multiplies by this for each copy already owned: a module with base 25 costs
        /// 25, then 100, then 400.
        /// </summary>
        public static double RepeatCostGrowth = 4.0;
        /// <summary>
        /// Indexed by (int)ModuleType, as is UpgradeMult, so each enum value needs an entry in both
        /// arrays.
        /// </summary>
        public static readonly double[] ModuleBase = { 25, 40, 30, 60, 60, 45 };
        /// <summary>
        /// Scales the base upgrade cost of 10: the type at index 3 starts at 15.
        /// </summary>
        private static readonly double[] UpgradeMult = { 1, 1.2, 1, 1.5, 1.3, 1.1 };
        /// <summary>
        /// Refund keeps 60% of what was paid, rounded down: 25 returns 15.
        /// </summary>
        public const float RefundRate = 0.6f;

        // La presión de cada tipo de fase ajusta la vida de sus enemigos (nunca la
        // recompensa): busca que la base reciba un 50% de daño. Sube si la fase se
        // supera con holgura, baja si se sufre, y se relaja un 15% al caer.
        // Persiste en la partida.
        public const double PressureTarget = 0.50;                      // objetivo de daño por fase
        public const double PressureGain = 0.50;                         // fuerza de la regulación
        public const double PressureMin = 0.70;                          // tope inferior de presión
        public const double PressureMax = 1.60;                          // tope superior de presión
        public const double PressureOnDefeat = 0.85;                     // al caer: la presión baja al 85%
        public const double PressureGainDown = 0.70;                     // si se sufre, corrección algo más firme
        public const double PressureStepUp = 1.10;                       // como mucho sube un 10% por oleada
        public const double PressureStepDown = 0.80;                     // y como mucho baja un 20%
        /// <summary>
        /// One multiplier per WaveKind value, indexed by the kind's integer value, so the enum
        /// values are expected to run from 0 without gaps. Session-wide mutable state;
        /// ResetPressure and PressureFromString reinitialise it.
        /// </summary>
        private static readonly double[] pressures = NewPressures();
        /// <summary>
        /// Multiplies every enemy's health, including the fixed health of the first five bosses.
        /// </summary>
        public static double DefeatRelief = 1.0;         // relajación tras fallos
        public const double ReliefPerDefeat = 0.06;      // 6% de margen extra por cada fallo en esa fase
        public const int ReliefMaxSteps = 5;             // tope: el margen deja de crecer tras cinco fallos
        /// <summary>
        /// Scales only the part of WaveHpBoost above 1; at 0 the boost curve has no effect.
        /// </summary>
        public static double HpBoostScale = 1.0;

        // Curva de potencia por oleada: pares (oleada, multiplicador de vida),
        // interpolados linealmente; a partir de la última crece un 1,6% por oleada.
        private static readonly double[] BoostCurve = {
            1, 1.0, 2, 2.0, 5, 3.6, 10, 3.8, 20, 4.0, 30, 3.2, 35, 2.75, 40, 2.45, 45, 2.10,
            50, 1.80, 60, 2.05, 65, 2.35, 70, 3.0, 71, 4.0, 80, 5.0, 90, 6.0, 100, 7.1
        };
        /// <summary>
        /// Past the last curve point (wave 100, 7.1) the boost compounds: wave 110 gives 7.1 ×
        /// 1.016^10, about 8.3.
        /// </summary>
        public const double EndlessBoostGrowth = 1.016;

        /// <summary>
        /// The wave that uses CircleProfile; its health still comes from FixedBossHp.
        /// </summary>
        public const int FinalBossWave = 50;
        public const int CircleSides = 48;
        /// <summary>
        /// Also the base's health through BaseHp, so contact damage is counted against 100.
        /// </summary>
        public const int CampaignLastWave = 100;
        public const double FinalBossMult = 1.0;
        public const float FinalBossSize = 3.2f;
        public const int BossEvery = 10;
        public const float BossSpeedMult = 0.75f;
        public const float BossSize = 2.4f;
        /// <summary>
        /// Boss waves spawn this share of a normal wave's enemies, rounded up: wave 10 gets 17 of
        /// 28.
        /// </summary>
        public const float BossEscortShare = 0.6f;
        /// <summary>
        /// Lower bound on BossHp for any boss not covered by FixedBossHp.
        /// </summary>
        public const double CircleHp = 100000.0;
        public const int CatchUpTargetLevel = 50;
        /// <summary>
        /// Cumulative wave income for indices 0 to 51, filled once by BuildRawIncome.
        /// </summary>
        private static double[] rawIncome;
        public const double TreeCostMult = 3.0;
        public const double CatchUpExponent = 1.5;
        /// <summary>
        /// Up to this wave IncomeBoost stays at 1; from it on BossReward follows LevelUpNeed.
        /// </summary>
        public const int IncomeFrom = 20;
        public const double BossRewardWaves = 2.0;
        /// <summary>
        /// CostSixTo for levels 0 to 129, filled on the first CostSixCached call.
        /// </summary>
        private static double[] costSix;
        public const float TowerRotateCooldown = 3f;
        public const float BossHoldMargin = 1f;
        public const float BossRelocateWarn = 2f;
        public const float BossGlide = 0.6f;
        public const float BossEnrageAfter = 35f;
        public const float BossEnrageFactor = 0.6f;
        public const int CircleShields = 6;
        public const float CircleShieldSpin = 38f;
        public const float CircleShieldSize = 1.25f;
        public const float CircleShieldArmor = 0.3f;
        public const double CircleShieldHpMult = 6.0;
        public const float ShieldRepairCap = 0.01f;
        public const double MortarArmoredMult = 2.0;
        public const float MortarCooldown = 2.5f;
        public const float MortarFlight = 0.8f;
        public const float MortarBlastBase = 1.3f;
        public const float MortarBlastPerLevel = 0.05f;
        public const float MortarBlastMax = 2f;
        public const float MortarBossMult = 2f;

        /// <summary>
        /// Only bosses after wave 50 use this, through the computed branch of BossHp.
        /// </summary>
        public static double BossHpMult = 25.0;
        /// <summary>
        /// Enters only the base reward in BossReward, which is returned only below IncomeFrom.
        /// </summary>
        public static double BossRewardMult = 40.0;
        public static double BossContactMult = 3.0;
        /// <summary>
        /// Negative means not yet computed; the computed value is never negative, so it is worked
        /// out once.
        /// </summary>
        private static double catchUp = -1.0;
        /// <summary>
        /// IncomeBoost compares LevelUpNeed against this multiple of a normal wave's income;
        /// IncomeLateRatio replaces it from wave 71.
        /// </summary>
        public static double IncomeModelRatio = 1.5;
        public static double IncomeLateRatio = 1.1;
        public static double IncomeScale = 1.0;
        public static double LaserBaseDps = 9.5;
        public static float RepairDelay = 3f;
        public static double BaseDamageScale = 1.0;
        /// <summary>
        /// BossDamageScaleFor returns this only below wave 40.
        /// </summary>
        public static double BossDamageScale = 0.7;

        /// <summary>
        /// Arguments follow the BossProfile constructor: key, sides, minion interval, minion count,
        /// relocate interval, shot interval, shot warning, shot HP fraction, shot multiplier,
        /// armor, exposed time, HP multiplier, glide. These four rotate by decade and also serve
        /// bosses after wave 100.
        /// </summary>
        private static readonly BossProfile[] BossProfiles = {
            new BossProfile("centinela", 6, 6f, 2, 9f, 3f, 1.2f, 0f, 0.0, 1f, 0f, 1.6, 0.6f),
            new BossProfile("artillero", 7, 6f, 2, 11f, 5f, 1.8f, 1f, 2.2, 1f, 0f, 3.0, 0.6f),
            new BossProfile("enjambre", 8, 2.5f, 10, 6f, 6f, 1.2f, 0f, 0.0, 1f, 0f, 1.0, 0.6f),
            new BossProfile("blindado", 9, 3f, 10, 10f, 7f, 2.5f, 1f, 0.35, 0.5f, 2.5f, 1.3, 2.5f)
        };
        private static readonly BossProfile CircleProfile =
            new BossProfile("circulo", CircleSides, 5f, 3, 9f, 3.5f, 1.5f, 1f, 0.3, 1f, 0f, 1.0, 0.6f);
        /// <summary>
        /// Exactly one entry per boss wave from 60 to 100, looked up as wave / 10 − 6.
        /// </summary>
        private static readonly BossProfile[] LateProfiles = {
            new BossProfile("orbitador", 4, 6f, 3, 0f, 2.2f, 0.7f, 1f, 0.0, 1f, 0f, 1.6, 0.6f),
            new BossProfile("espejo", 4, 5f, 10, 8f, 5f, 1.6f, 1f, 0.0, 1f, 0f, 1.5, 0.6f),
            new BossProfile("colmena", 6, 3.5f, 6, 10f, 7f, 1.4f, 1f, 0.0, 1f, 0f, 0.4, 0.6f),
            new BossProfile("eclipse", 4, 4f, 4, 10f, 0f, 1f, 0f, 0.0, 1f, 0f, 0.35, 0.6f),
            new BossProfile("nucleo", 3, 5f, 3, 9f, 4f, 1.5f, 1f, 0.0, 1f, 0f, 0.45, 0.6f)
        };

        // Fuerza por lados: a partir de seis, cada lado extra pesa un 12% más.
        public static double SideStrength(int sides) {
            // Linear up to six sides; beyond that, an octagon weighs 8 × 1.24 = 9.92 and the
            // 48-sided circle 48 × 6.04 ≈ 290.
            return sides <= 6 ? sides : sides * (1.0 + 0.12 * (sides - 6));
        }

        // Velocidad: más lento cuantos más lados (más grande el polígono).
        public static float EnemySpeed(int sides) {
            // Three sides move at 1.6 and six at 1.0, where both pieces meet; each further side
            // takes off 0.03.
            return sides <= 6 ? 2.2f - 0.2f * sides : 1f - 0.03f * (sides - 6);
        }

        public static BigNumber EnemyHp(int wave, int sides) {
            // On boss waves PressureFor returns 1, so only the boost curve and DefeatRelief act
            // there.
            return EnemyHpRaw(wave, sides) * (WaveHpBoost(wave) * DefeatRelief * PressureFor(wave));
        }

        // Presión por fase: el multiplicador de vida de cada tipo de fase (no de
        // su recompensa). Empieza en 1 y se regula sola.
        private static double[] NewPressures() {
            // Sized from the WaveKind enum, so each kind has its own slot, starting at 1.
            int n = Enum.GetValues(typeof(WaveSpawner.WaveKind)).Length;
            var a = new double[n];
            for (int i = 0; i < n; i++) a[i] = 1.0;
            return a;
        }
        public static double PressureFor(int wave) {
            if (IsBossWave(wave)) return 1.0;
            return pressures[(int)WaveSpawner.KindFor(wave)];
        }
        // Tras cada oleada: si la base recibió más del 50% de daño, la presión
        // baja; si recibió menos, sube. Los jefes no se regulan.
        public static void RegulatePressure(int wave, double damageFraction) {
            if (IsBossWave(wave)) return;
            int k = (int)WaveSpawner.KindFor(wave);
            // Out-of-range fractions are clamped, so damage above 100% counts as a full loss.
            double damage = Math.Min(1.0, Math.Max(0, damageFraction));
            double gain = damage > PressureTarget ? PressureGainDown : PressureGain;
            // At 20% damage: 1 + 0.5 × 0.3 = 1.15, capped to a 1.10 step. At 90% the firmer gain
            // gives 1 + 0.7 × (−0.4) = 0.72, raised to 0.80. At 60%: 0.93. The product is then
            // held within 0.70 to 1.60.
            double step = Math.Min(PressureStepUp, Math.Max(PressureStepDown, 1.0 + gain * (PressureTarget - damage)));
            pressures[k] = Math.Min(PressureMax, Math.Max(PressureMin, pressures[k] * step));
        }
        // Al caer, la presión de esa fase baja un 15% (nunca por debajo del mínimo).
        public static void RelaxPressure(int wave) {
            if (IsBossWave(wave)) return;
            int k = (int)WaveSpawner.KindFor(wave);
            // A pressure of 0.80 would drop to 0.68 and is held at 0.70.
            pressures[k] = Math.Max(PressureMin, pressures[k] * PressureOnDefeat);
        }
        public static void ResetPressure() {
            for (int i = 0; i < pressures.Length; i++) pressures[i] = 1.0;
        }
        // Persistencia de las presiones.
        public static string PressureToString() {
            // Up to three decimals, invariant culture, '|' between entries in WaveKind order; the
            // rounding means a reload can differ slightly.
            return string.Join("|", Array.ConvertAll(pressures,
                x => x.ToString("0.###", CultureInfo.InvariantCulture)));
        }
        public static void PressureFromString(string text) {
            // Resetting first leaves 1.0 for any kind whose entry is missing or unreadable; extra
            // entries are ignored and parsed values are clamped to the pressure range.
            ResetPressure();
            if (string.IsNullOrEmpty(text)) return;
            string[] parts = text.Split('|');
            for (int i = 0; i < parts.Length && i < pressures.Length; i++)
                if (double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                    pressures[i] = Math.Min(PressureMax, Math.Max(PressureMin, v));
        }

        // Vida base: crece un 6% por oleada y escala con la fuerza de los lados.
        public static BigNumber EnemyHpRaw(int wave, int sides) {
            // Wave 1 triangle: 4 × 3 = 12; wave 11 hexagon: 1.06^10 × 24 ≈ 43.
            return BigNumber.Pow(EnemyHpGrowth, wave - 1) * (4.0 * SideStrength(sides));
        }
        public static double WaveHpBoost(int wave) { return WaveHpBoost(wave, WaveSpawner.KindFor(wave)); }
        public static double WaveHpBoost(int wave, WaveSpawner.WaveKind k) {
            double[] c = BoostCurve;
            if (wave < c[0]) return 1;
            double p = 1;
            if (wave >= c[c.Length - 2]) p = c[c.Length - 1] * System.Math.Pow(EndlessBoostGrowth, wave - c[c.Length - 2]);
            else for (int i = 0; i + 3 < c.Length; i += 2) {
                // Linear interpolation between pairs: wave 7 lies between (5, 3.6) and (10, 3.8),
                // giving 3.6 + 0.2 × 2 / 5 = 3.68. Waves 70 to 71 jump from 3.0 to 4.0.
                if (wave <= c[i + 2]) { p = c[i + 1] + (c[i + 3] - c[i + 1]) * (wave - c[i]) / (c[i + 2] - c[i]); break; }
            }
            // Alivio por tipo de fase: el primer jefe recibe el 70% del refuerzo;
            // Enjambre, el 120%; Blindado, Francotiradores y Saboteadores, el 20%,
            // el 30% y el 40%; el resto, el refuerzo completo.
            double kindShare = 1;
            // The first-boss check runs before the kind checks; only the wave 10 boss matches it,
            // turning 3.8 into 1 + 2.8 × 0.7 = 2.96. A Swarm wave 7 gets 1 + 2.68 × 1.2 ≈ 4.22.
            if (IsBossWave(wave) && wave <= 10) kindShare = 0.7;
            else if (k == WaveSpawner.WaveKind.Swarm) kindShare = 1.2;
            else if (k == WaveSpawner.WaveKind.Heavy) kindShare = 0.2;
            else if (k == WaveSpawner.WaveKind.Snipers) kindShare = 0.3;
            else if (k == WaveSpawner.WaveKind.Saboteurs) kindShare = 0.4;
            // HpBoostScale: escala global del refuerzo.
            return 1 + (p - 1) * kindShare * HpBoostScale;
        }
        // La recompensa crece con la fuerza de los lados y un 6% por oleada.
        public static BigNumber EnemyReward(int wave, int sides) {
            // A wave 1 triangle pays 3, a wave 1 octagon 9.92.
            return BigNumber.Pow(RewardGrowth, wave - 1) * SideStrength(sides);
        }
        public static BigNumber EnemyContactDamage(int wave, int sides) {
            // Ignores the wave: with BaseHp at 100 the damage equals the side count capped at 10,
            // so a square deals 4.
            return BaseHp * (0.01 * System.Math.Min(sides, 10));
        }
        public static BigNumber BaseHp { get { return CampaignLastWave; } }
        // Cada diez oleadas hay un jefe.
        public static bool IsBossWave(int wave) { return wave >= BossEvery && wave % BossEvery == 0; }
        public static int WaveEnemyCount(int wave) {
            // Wave 1 sends 10 enemies, wave 10 sends 28 before the boss-wave share.
            int n = 8 + 2 * wave;
            return IsBossWave(wave) ? Mathf.CeilToInt(n * BossEscortShare) : n;
        }
        /// <summary>
        /// Bosses 10 to 50 read FixedBossHp at wave / 10 − 1 (10 → 500, 50 → 120,000), scaled only
        /// by DefeatRelief. At wave 60 the computed branch gives about 747 (hexagon) × 1.82
        /// (LatePower) × 25 × 6 × 1.6 (orbitador) ≈ 327,000.
        /// </summary>
        public static BigNumber BossHp(int wave) {
            // Los cinco primeros jefes tienen vida fija.
            if (wave >= BossEvery && wave <= 50 && wave % BossEvery == 0) return new BigNumber(FixedBossHp[wave / BossEvery - 1] * DefeatRelief);
            // A partir de ahí: vida de hexágono por la potencia tardía, el
            // multiplicador de jefe, la decena y el perfil.
            BigNumber raw = EnemyHpRaw(wave, 6) * (DefeatRelief * LatePower(wave) * BossHpMult * Mathf.Max(1, wave / 10)
                * BossProfileFor(wave).HpMult);
            // Ningún jefe vale menos que el círculo (100.000).
            BigNumber floor = new BigNumber(CircleHp);
            return raw > floor ? raw : floor;
        }

        public static readonly double[] FixedBossHp = { 500, 11000, 13000, 42000, 120000 };

        // Ingreso acumulado de las oleadas normales hasta cada oleada.
        private static void BuildRawIncome() {
            if (rawIncome != null) return;
            var income = new double[52];
            // Each wave adds its enemy count times the average reward over 3 to MaxSidesFor sides,
            // only triangles in waves 1 and 2. Boss waves add just their reduced escort and no
            // boss reward. Wave 1: 10 × 3 = 30; wave 2 adds 12 × 3.18 for 68.16.
            for (int wave = 1; wave < income.Length; wave++) {
                int maxSides = WaveSpawner.MaxSidesFor(wave);
                double sum = 0;
                int count = 0;
                for (int s = 3; s <= (wave < 3 ? 3 : maxSides); s++) {
                    sum += EnemyReward(wave, s).ToDouble();
                    count++;
                }
                // Max(1, count) keeps a wave with no side in range from dividing by zero; such a
                // wave adds nothing.
                income[wave] = income[wave - 1] + WaveEnemyCount(wave) * sum / Mathf.Max(1, count);
            }
            rawIncome = income;
        }
        /// <summary>
        /// The same one-wave average as BuildRawIncome, uncached and using the full 8 + 2 × wave
        /// count even on boss waves; waves below 1 count as wave 1.
        /// </summary>
        public static double NormalWaveIncome(int wave) {
            wave = Mathf.Max(1, wave);
            int maxSides = WaveSpawner.MaxSidesFor(wave);
            double sum = 0;
            int count = 0;
            for (int s = 3; s <= (wave < 3 ? 3 : maxSides); s++) {
                sum += EnemyReward(wave, s).ToDouble();
                count++;
            }
            return (8 + 2 * wave) * sum / Mathf.Max(1, count);
        }
        public static double TreeCostFactor(int wave) {
            // Boosted income at this wave divided by a wave 10's income, never below 1; up to wave
            // 20 the boost is 1, so only base income growth raises it.
            return Math.Max(1.0, NormalWaveIncome(wave) * IncomeBoost(wave) / NormalWaveIncome(BossEvery));
        }
        public static double RawIncomeTo(int wave) {
            BuildRawIncome();
            // Out-of-range waves are clamped: 0 or less returns 0, and anything past 51 returns
            // the wave 51 total.
            return rawIncome[Mathf.Clamp(wave, 0, rawIncome.Length - 1)];
        }
        // Coste de comprar cada módulo, mejorarlo hasta el nivel dado y pagar los lados hasta seis.
        public static double CostSixTo(int level) {
            double total = 0;
            foreach (ModuleType type in Enum.GetValues(typeof(ModuleType))) {
                // ModuleCost reads GameState's cost modifier, so the cached tables keep whatever
                // modifier was active at first use.
                total += ModuleCost(type, 0).ToDouble();
                for (int l = 0; l < level; l++) total += UpgradeCost(type, l).ToDouble();
            }
            // Sides 3, 4 and 5 add 150 + 900 + 5400 = 6450.
            for (int s = 3; s < 6; s++) total += SideCost(s).ToDouble();
            return total;
        }
        public static double CatchUpFactor {
            get {
                if (catchUp >= 0) return catchUp;
                // Shortfall between buying everything at level 50 and all income through wave 49;
                // each boss from 10 to 40 weighs its cumulative income to the power 1.5.
                double missing = CostSixTo(CatchUpTargetLevel) - RawIncomeTo(CatchUpTargetLevel - 1);
                double weights = 0;
                for (int wave = BossEvery; wave < 50; wave += BossEvery)
                    weights += Math.Pow(RawIncomeTo(wave), CatchUpExponent);
                // With no weight, or income already covering the cost, the factor is 0.
                catchUp = weights > 0 ? Math.Max(0, missing / weights) : 0;
                return catchUp;
            }
        }
        public static double TargetWeaponLevel(double wave) {
            // Levels ahead of the wave: 8 up to 20, falling to 1 by 45, 1 until 90, then down to 0
            // at 100. Wave 30: 8 − 7 × 10 / 25 = 5.2, a target of 35.2.
            double extra = wave <= 20 ? 8.0
                : wave <= 45 ? 8.0 - 7.0 * (wave - 20) / 25.0
                : wave <= 90 ? 1.0
                : wave <= 100 ? 1.0 - (wave - 90) / 10.0
                : 0.0;
            return wave + extra;
        }
        private static double CostSixCached(double level) {
            if (costSix == null) {
                costSix = new double[130];
                for (int i = 0; i < costSix.Length; i++) costSix[i] = CostSixTo(i);
            }
            // Held just below 129 so low + 1 stays in the table; level 35.2 takes costSix[35] plus
            // 0.2 of the step to costSix[36].
            level = Math.Max(0, Math.Min(level, costSix.Length - 1.001));
            int low = (int)level;
            double frac = level - low;
            return costSix[low] + (costSix[low + 1] - costSix[low]) * frac;
        }
        public static double LevelUpNeed(int wave) {
            // The need is the cost from the previous wave's target to this wave's. Past level 120
            // the last table step grows by CostGrowth per level: wave 121 needs 1.15 times the 119
            // to 120 step.
            double target = TargetWeaponLevel(wave);
            double previous = TargetWeaponLevel(wave - 1);
            if (target <= 120) return Math.Max(0, CostSixCached(target) - CostSixCached(previous));
            return (CostSixCached(120) - CostSixCached(119)) * Math.Pow(CostGrowth, target - 120);
        }
        public static double IncomeBoost(int wave) {
            if (wave <= IncomeFrom) return 1.0;
            double ratio = LevelUpNeed(wave) / ((wave >= 71 ? IncomeLateRatio : IncomeModelRatio) * NormalWaveIncome(wave));
            // Ramps in over six waves after IncomeFrom: wave 23 applies half the deviation, wave
            // 26 on all of it.
            double blend = Mathf.Clamp01((wave - IncomeFrom) / 6f);
            // Never below 0.5 before IncomeScale; waves up to 20 returned 1 above without
            // IncomeScale.
            return Math.Max(0.5, 1.0 + (ratio - 1.0) * blend) * IncomeScale;
        }
        public static double LatePower(int wave) {
            if (wave < 60) return 1.0;
            // Jumps from 1 at wave 59 to 1.09^6.96 ≈ 1.82 at wave 60.
            return Math.Pow(CannonDamageGrowth, 0.58 * (wave - 48));
        }

        /// <summary>
        /// From IncomeFrom on the payout is two LevelUpNeed steps, and the base reward computed
        /// first is ignored.
        /// </summary>
        public static BigNumber BossReward(int wave) {
            BigNumber reward = EnemyReward(wave, 6) * (BossRewardMult * Mathf.Max(1, wave / 10));
            if (wave >= IncomeFrom) return new BigNumber(BossRewardWaves * LevelUpNeed(wave) * IncomeScale);
            // Waves from 20 on have returned already, so only the wave 10 boss reaches this
            // branch: the larger of CatchUpFactor × RawIncomeTo(10)^1.5 and the base 1.06^9 × 6 ×
            // 40 ≈ 405.
            if (wave >= BossEvery && wave < 50 && wave % BossEvery == 0) {
                BigNumber catchUp = new BigNumber(CatchUpFactor * Math.Pow(RawIncomeTo(wave), CatchUpExponent));
                return catchUp > reward ? catchUp : reward;
            }
            return reward;
        }
        /// <summary>
        /// Hexagon contact of 6 times 3, so 18 on every wave.
        /// </summary>
        public static BigNumber BossContact(int wave) { return EnemyContactDamage(wave, 6) * BossContactMult; }

        public static double ShieldHpMultFor(string bossKey) {
            // Any key other than "centinela", unknown ones included, gets CircleShieldHpMult.
            return bossKey == "centinela" ? 1.3 : CircleShieldHpMult;
        }

        // Perfil de jefe: el círculo en la 50, los perfiles tardíos de la 60 a la
        // 100 y, en el resto, los cuatro básicos en rotación.
        public static BossProfile BossProfileFor(int wave) {
            if (wave == FinalBossWave) return CircleProfile;
            if (wave >= 60 && wave <= CampaignLastWave && wave % BossEvery == 0) return LateProfiles[wave / 10 - 6]; // jefes 60-100
            // Other waves rotate by decade: 10 → centinela, 40 → blindado, 110 → enjambre; waves
            // below 20 map to the first entry.
            return BossProfiles[(Mathf.Max(1, wave / 10) - 1) % BossProfiles.Length];
        }

        // Daño de un proyectil del jefe: el contacto de un hexágono por el
        // multiplicador del perfil.
        public static BigNumber BossShot(int wave, BossProfile p) { return EnemyContactDamage(wave, 6) * p.ShotMult; }

        public static BigNumber CannonDamage(int level) {
            // Level 0 deals 4.5, rising 9% per level; laser and mortar use the same rate from 9.5
            // and 8.
            return 4.5 * BigNumber.Pow(CannonDamageGrowth, level);
        }
        public static BigNumber LaserDps(int level) {
            return LaserBaseDps * BigNumber.Pow(CannonDamageGrowth, level);
        }
        public static BigNumber CollectorIncome(int level) {
            return 0.8 * BigNumber.Pow(CollectorGrowth, level);
        }
        public static float ShieldAbsorption(int level, float synergy, float treeMod) {
            // Level 0 absorbs 70%; with synergy and treeMod at 1, level 3 reaches 88% and level 4
            // hits the 92% cap.
            return Mathf.Min(0.92f, 0.7f + 0.06f * level * synergy * treeMod);
        }
        public static float ShieldRepair(int level) {
            return 0.003f + 0.0005f * level;
        }

        // Escala del daño de los jefes según la oleada.
        public static double BossDamageScaleFor(int wave) {
            // By wave: below 40 BossDamageScale, 40–49 and 51–59 0.9, wave 50 1.1, 60–69 0.8,
            // 70–99 0.75, 100 on 0.8.
            if (wave >= 40) {
                if (wave != FinalBossWave) {
                    if (wave >= 60) {
                        if (wave >= 70) {
                            if (wave >= CampaignLastWave) return 0.8;
                            return 0.75;
                        }
                        return 0.8;
                    }
                    return 0.9;
                }
                return 1.1;
            }
            return BossDamageScale;
        }

        public static BigNumber MortarDamage(int level) {
            return 8 * BigNumber.Pow(CannonDamageGrowth, level);
        }
        public static float MortarBlastRadius(int level, float mult) {
            // The cap of 2 is reached at level 14 and applies before mult, so a mult above 1 goes
            // past it.
            return Mathf.Min(MortarBlastMax, MortarBlastBase + MortarBlastPerLevel * level) * mult;
        }
        public static float SlowReduction(int level, float power) {
            // Level 0 at power 1 slows by 22%; the 70% cap is reached at level 32.
            return Mathf.Min(0.7f, (0.22f + 0.015f * level) * power);
        }

        public static BigNumber ModuleCost(ModuleType type, int owned) {
            // Without a GameState instance the modifier is 1.
            float mult = GameState.Instance != null ? GameState.Instance.Mods.ModuleCostMult : 1f;
            // Rounded up after every multiplier.
            return ((ModuleBase[(int)type] * mult) * BigNumber.Pow(RepeatCostGrowth, owned)).Ceil();
        }
        public static BigNumber UpgradeCost(ModuleType type, int level) {
            // Type 0: level 0 costs 10, level 1 costs ceil(11.5) = 12.
            return ((10.0 * UpgradeMult[(int)type]) * BigNumber.Pow(CostGrowth, level)).Ceil();
        }
        public static BigNumber SideCost(int sides) {
            // Sides 3 to 6 cost 150, 900, 5400 and 32,400.
            return (150 * BigNumber.Pow(6, sides - 3)).Ceil();
        }
        public static BigNumber Refund(BigNumber paid) {
            return (paid * RefundRate).Floor();
        }

        /// <summary>
        /// Immutable boss settings; HpMult reaches BossHp only for bosses after wave 50, and
        /// ShotMult scales BossShot.
        /// </summary>
        public sealed class BossProfile {
            public readonly string Key;
            public readonly int Sides;
            public readonly float MinionEvery;
            public readonly float RelocateEvery;
            public readonly float ShotEvery;
            public readonly float ShotWarn;
            public readonly float ShotHpFrac;
            public readonly float Armor;
            public readonly float ExposedSeconds;
            public readonly int MinionCount;
            public readonly double ShotMult;
            public readonly double HpMult;
            public readonly float Glide;

            /// <summary>
            /// Parameter order differs from field order, with minionCount right after minionEvery
            /// and armor before exposed; the profile tables above are written in this order.
            /// </summary>
            public BossProfile(string key, int sides, float minionEvery, int minionCount, float relocateEvery,
                float shotEvery, float shotWarn, float shotHpFrac, double shotMult, float armor, float exposed,
                double hpMult = 1.0, float glide = 0.6f) {
                Key = key;
                Sides = sides;
                MinionEvery = minionEvery;
                MinionCount = minionCount;
                RelocateEvery = relocateEvery;
                ShotEvery = shotEvery;
                ShotWarn = shotWarn;
                ShotHpFrac = shotHpFrac;
                ShotMult = shotMult;
                Armor = armor;
                ExposedSeconds = exposed;
                HpMult = hpMult;
                Glide = glide;
            }
        }
    }
}
