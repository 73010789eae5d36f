/*
 * Holds the global modifiers as a value type: an upgrade effect edits one by reference, and
 * gameplay code reads GameState.Instance.Mods, using neutral values when no game state exists.
 */
namespace Perimetro.Gameplay
{
    // The global modifiers built from the owned upgrades. Multipliers start at 1,
    // flat bonuses at 0.
    public struct Mods
    {
        public float CannonDamage;
        public float CannonRate;
        public float CannonRange;
        public float LaserDps;
        public float LaserLength;
        public float LaserWidth;
        public float ShieldAbsorb;
        public float ShieldNeighbor;
        public float GuardCannon;
        public float GuardLaser;
        public float GuardMortar;
        public float GuardSlower;
        public float MortarDamage;
        public float MortarRadius;
        public float MortarRate;
        public float SlowPower;
        /// <summary>
        /// Multiplies Slower.BaseArcHalf of 90 degrees, and the result is capped at 180, so any
        /// value above 2 widens the fan no further.
        /// </summary>
        public float SlowArc;
        public float BaseRegen;
        public float KillCoins;
        public float Income;
        /// <summary>
        /// Scales only each neighbor bonus's distance from 1: damage 1.3 at scale 2 becomes 1.6,
        /// and the variety bonus is applied after it, unscaled.
        /// </summary>
        public float SynergyScale;
        public float ModuleCostMult;
        public float BaseHpMult;
        public float WaveBonus;
        public bool Radar;

        /// <summary>
        /// new Mods() would zero every multiplier, so this is the neutral start.
        /// </summary>
        public static Mods Default => new Mods
        {
            CannonDamage = 1f, CannonRate = 1f, CannonRange = 1f,
            LaserDps = 1f, LaserLength = 1f, LaserWidth = 1f,
            ShieldAbsorb = 1f, ShieldNeighbor = 0.65f,
            GuardCannon = 0f, GuardLaser = 0f, GuardMortar = 0f, GuardSlower = 0f,
            MortarDamage = 1f, MortarRadius = 1f, MortarRate = 1f,
            SlowPower = 1f, SlowArc = 1f,
            BaseRegen = 0f, KillCoins = 1f, Income = 1f,
            SynergyScale = 1f, ModuleCostMult = 1f, BaseHpMult = 1f, WaveBonus = 0f,
        };
    }
}
