using System.Collections.Generic;
using UnityEngine;

namespace Perimetro.Gameplay
{
    // Neighbors are the two adjacent slots on the ring (one step each side),
    // never across the border.

    public struct SynergyStats
    {
        public float Damage;
        public float Rate;
        public float Shield;
        public float Income;
        public float Loot;
        public float Range;

        /// <summary>
        /// The neutral value: every factor is a multiplier, so all start at 1.
        /// </summary>
        public static SynergyStats None => new SynergyStats
        {
            Damage = 1f, Rate = 1f, Shield = 1f, Income = 1f, Loot = 1f, Range = 1f,
        };

        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            void Add(string name, float v)
            {
                // Only factors that differ from 1 are printed.
                if (Mathf.Abs(v - 1f) > 0.001f) sb.Append(name).Append(" x").Append(v.ToString("0.00")).Append("  ");
            }
            Add("daño", Damage);
            Add("cadencia", Rate);
            Add("escudo", Shield);
            Add("ingresos", Income);
            Add("botín", Loot);
            Add("alcance", Range);
            return sb.Length == 0 ? "sin bonificación de vecinos" : sb.ToString().TrimEnd();
        }
    }

    /// Asymmetric neighbor bonuses. Each neighbor contributes independently and
    /// the bonuses stack with both neighbors. A module's own row lists what it
    /// gains from whoever sits beside it, so a pair and its mirror are separate
    /// cells and need not be equal: laser beside cannon gains range, cannon
    /// beside laser gains damage. Raw values, scaled by Strength.
    ///
    /// Cannon
    ///   C+Cañón    +0.10 daño          C+Escudo  +0.25 cadencia
    ///   C+Colector +0.50 botín         C+Laser   +0.10 daño
    ///   C+Ralent   +0.30 daño          C+Mortero +0.10 cadencia
    /// Laser
    ///   L+Laser    +0.20 daño          L+Escudo  +0.20 daño
    ///   L+Colector +0.30 botín         L+Cañón   +0.15 alcance
    ///   L+Ralent   +0.25 daño          L+Mortero +0.15 botín
    /// Escudo
    ///   E+Escudo   +0.25 absorción     E+Cañón/Laser +0.30 abs.
    ///   E+Ralent   +0.20 absorción
    /// Colector
    ///   Co+Col +0.15 ingresos          Co+Escudo +0.10 ingresos
    ///   Co+Cañón/Laser +0.20 ing.      Co+Mortero +0.15 ing.
    ///   Co+Ralent  +0.10 ingresos
    /// Mortero
    ///   M+Mortero  +0.20 daño          M+Ralent  +0.30 daño
    ///   M+Cañón    +0.15 cadencia      M+Laser   +0.20 botín
    ///   M+Colector +0.30 botín
    /// Ralentizador (alcance)
    ///   Ra+Ra   +0.15 alcance          Ra+Cañón   +0.10
    ///   Ra+Laser/Mort +0.10            Ra+Escudo  +0.15
    public static class SynergyRules
    {
        public static void Apply(ModuleType self, ModuleType neighbor, ref SynergyStats s)
        {
            // Only the part ApplyRaw just added is scaled, so totals from earlier neighbours are
            // not scaled again. With Strength 1.5, Cannon beside Slower adds 0.30 → 0.45, giving
            // Damage 1.45. A Cannon on the other side then adds 0.15, giving 1.60.
            var before = s;
            ApplyRaw(self, neighbor, ref s);
            s.Damage = before.Damage + (s.Damage - before.Damage) * Strength;
            s.Rate = before.Rate + (s.Rate - before.Rate) * Strength;
            s.Shield = before.Shield + (s.Shield - before.Shield) * Strength;
            s.Income = before.Income + (s.Income - before.Income) * Strength;
            s.Loot = before.Loot + (s.Loot - before.Loot) * Strength;
            s.Range = before.Range + (s.Range - before.Range) * Strength;
        }

        static void ApplyRaw(ModuleType self, ModuleType neighbor, ref SynergyStats s)
        {
            // The else-if chains give each pair at most one bonus. Pairs that are not listed add
            // nothing: Shield gains nothing from Collector or Mortar, Mortar nothing from Shield,
            // and Slower nothing from Collector.
            switch (self)
            {
                case ModuleType.Cannon:
                    if (neighbor == ModuleType.Cannon) s.Damage += 0.10f;
                    else if (neighbor == ModuleType.Shield) s.Rate += 0.25f;
                    else if (neighbor == ModuleType.Collector) s.Loot += 0.50f;
                    else if (neighbor == ModuleType.Laser) s.Damage += 0.10f;
                    else if (neighbor == ModuleType.Slower) s.Damage += 0.30f;
                    else if (neighbor == ModuleType.Mortar) s.Rate += 0.10f;
                    break;
                case ModuleType.Laser:
                    if (neighbor == ModuleType.Laser) s.Damage += 0.20f;
                    else if (neighbor == ModuleType.Shield) s.Damage += 0.20f;
                    else if (neighbor == ModuleType.Collector) s.Loot += 0.30f;
                    else if (neighbor == ModuleType.Cannon) s.Range += 0.15f;
                    else if (neighbor == ModuleType.Slower) s.Damage += 0.25f;
                    else if (neighbor == ModuleType.Mortar) s.Loot += 0.15f;
                    break;
                case ModuleType.Shield:
                    if (neighbor == ModuleType.Shield) s.Shield += 0.25f;
                    else if (neighbor == ModuleType.Cannon || neighbor == ModuleType.Laser) s.Shield += 0.30f;
                    else if (neighbor == ModuleType.Slower) s.Shield += 0.20f;
                    break;
                case ModuleType.Collector:
                    if (neighbor == ModuleType.Collector) s.Income += 0.15f;
                    else if (neighbor == ModuleType.Shield) s.Income += 0.10f;
                    else if (neighbor == ModuleType.Cannon || neighbor == ModuleType.Laser) s.Income += 0.20f;
                    else if (neighbor == ModuleType.Mortar) s.Income += 0.15f;
                    else if (neighbor == ModuleType.Slower) s.Income += 0.10f;
                    break;
                case ModuleType.Mortar:
                    if (neighbor == ModuleType.Mortar) s.Damage += 0.20f;
                    else if (neighbor == ModuleType.Slower) s.Damage += 0.30f;
                    else if (neighbor == ModuleType.Cannon) s.Rate += 0.15f;
                    else if (neighbor == ModuleType.Laser) s.Loot += 0.20f;
                    else if (neighbor == ModuleType.Collector) s.Loot += 0.30f;
                    break;
                case ModuleType.Slower:
                    if (neighbor == ModuleType.Slower) s.Range += 0.15f;
                    else if (neighbor == ModuleType.Cannon) s.Range += 0.10f;
                    else if (neighbor == ModuleType.Laser || neighbor == ModuleType.Mortar) s.Range += 0.10f;
                    else if (neighbor == ModuleType.Shield) s.Range += 0.15f;
                    break;
            }
        }

        /// Rewards mixing types: each distinct type beyond the first adds
        /// VarietyBonus to damage and income. Cadencia and Escudo are left out
        /// on purpose, they are the lever on dps and on survival and belong to
        /// the pairing chart alone.
        public static void ApplyVariety(int distinctTypes, ref SynergyStats s)
        {
            // Zero or one distinct type gives a factor of 1. Four types give 1 + 0.08 · 3 = 1.24.
            float bonus = 1f + VarietyBonus * Mathf.Max(0, distinctTypes - 1);
            // Multiplies on top of the additive neighbour total. For example, Damage 1.45 with
            // four types becomes 1.798.
            s.Damage *= bonus;
            s.Income *= bonus;
        }

        /// The ONLY way synergies enter gameplay state. Every site where a module
        /// gains or loses a neighbor must call BaseController.RefreshSectors(),
        /// which is the single caller of this.
        public static SynergyStats For(SlotModule m, IList<SlotModule> neighbors, int distinctTypes = 1)
        {
            var stats = SynergyStats.None;
            // Null entries are skipped, so a missing neighbour contributes nothing.
            foreach (var n in neighbors)
                if (n != null) Apply(m.Type, n.Type, ref stats);
            // "Lectura de combo" multiplies the neighbor bonus exclusively; the
            // own level, the base and every other attribute are unchanged.
            float scale = GameState.Instance != null ? GameState.Instance.Mods.SynergyScale : 1f;
            if (Mathf.Abs(scale - 1f) > 0.001f)
            {
                // Only the bonus above 1 is scaled. Damage 1.45 with a scale of 2 becomes 1.9.
                stats.Damage = 1f + (stats.Damage - 1f) * scale;
                stats.Rate = 1f + (stats.Rate - 1f) * scale;
                stats.Shield = 1f + (stats.Shield - 1f) * scale;
                stats.Income = 1f + (stats.Income - 1f) * scale;
                stats.Loot = 1f + (stats.Loot - 1f) * scale;
                stats.Range = 1f + (stats.Range - 1f) * scale;
            }
            // Applied after SynergyScale, so that modifier never scales the variety bonus.
            ApplyVariety(distinctTypes, ref stats);
            return stats;
        }

        // Scales every raw neighbor bonus from ApplyRaw.
        public static float Strength = 1.5f;

        // Per distinct module type beyond the first, on damage and income.
        public static float VarietyBonus = 0.08f;
    }
}
