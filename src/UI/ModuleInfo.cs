/*
 * Builds the multi-line info text for a placed module. It starts with a tinted, localised name,
 * the level and a max-level tag. It then adds one localised "label: value" line for each stat of
 * the module's concrete type. Damage and rate figures are the Economy base values scaled by the
 * module's synergy stats and the run's Mods, so the card follows neighbours and tree upgrades.
 * Modules of any other type get only the header.
 */
using System.Globalization;
using System.Text;
using Perimetro.Core;
using Perimetro.Gameplay;
using UnityEngine;

namespace Perimetro.UI
{
    /// <summary>
    /// The shop's info-card text for a placed module: its name and level, then what it does at
    /// that level, neighbour synergies and tree upgrades included.
    /// </summary>
    public static class ModuleInfo
    {
        // Name keys in the order of ModuleType, as in ShopMenu and GameHud.
        private static readonly string[] Names =
        {
            "module.cannon", "module.shield", "module.collector",
            "module.laser", "module.mortar", "module.slower",
        };

        /// <summary>
        /// Used for the formatted stats so that their decimal mark is a point: 2.5 shows as "2.5"
        /// even where the locale would write "2,5".
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static string Text(SlotModule module)
        {
            if (module == null) return "";
            var sb = new StringBuilder();
            // Names is indexed by the enum's integer value, so a ModuleType beyond its six entries
            // would throw here.
            sb.Append(ModuleColors.Tint(module.Type, Loc.T(Names[(int)module.Type])))
              .Append("  ").Append(Loc.T("build.level")).Append(' ').Append(module.Lvl);
            if (module.AtMaxLevel) sb.Append("  (").Append(Loc.T("shop.maxlevel")).Append(')');

            // Without a GameState instance the default Mods are used, so the card still shows
            // figures.
            Mods m = GameState.Instance != null ? GameState.Instance.Mods : Mods.Default;
            SynergyStats syn = module.Syn;
            switch (module)
            {
                case Cannon c:
                    Line(sb, "info.damage", (Economy.CannonDamage(c.Lvl) * (syn.Damage * m.CannonDamage)).ToString());
                    // Shots per second: Cooldown 0.5 with both multipliers at 1 gives 1 / 0.5,
                    // shown as "2.0 /s".
                    Line(sb, "info.rate", (syn.Rate * m.CannonRate / c.Cooldown).ToString("0.0", Inv) + " /s");
                    Line(sb, "info.range", c.EffectiveRange.ToString("0.0", Inv));
                    break;
                case Shield s:
                    // Fractions become percentages: a Reduction of 0.25 shows as "25 %", and a
                    // RepairPerSecond of 0.005 on the next line shows as "0.50 % /s".
                    Line(sb, "info.absorb", Mathf.RoundToInt(s.Reduction * 100f) + " %");
                    Line(sb, "info.repair", (s.RepairPerSecond * 100f).ToString("0.00", Inv) + " % /s");
                    break;
                case Collector col:
                    Line(sb, "info.income", col.IncomePerSecond.ToString() + " /s");
                    break;
                case Laser l:
                    Line(sb, "info.dps", (Economy.LaserDps(l.Lvl) * (syn.Damage * m.LaserDps)).ToString());
                    break;
                case Mortar mo:
                    Line(sb, "info.damage", (Economy.MortarDamage(mo.Lvl) * (syn.Damage * m.MortarDamage)).ToString());
                    Line(sb, "info.radius", mo.BlastRadius.ToString("0.0", Inv));
                    break;
                case Slower sl:
                    Line(sb, "info.slow", Mathf.RoundToInt(sl.Reduction * 100f) + " %");
                    break;
            }
            return sb.ToString();
        }

        private static void Line(StringBuilder sb, string key, string value)
        {
            sb.Append('\n').Append(Loc.T(key)).Append(": ").Append(value);
        }
    }
}
