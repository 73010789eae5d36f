using System;
using System.Collections.Generic;
using System.Linq;
using Perimetro.Core;

namespace Perimetro.Gameplay
{
    /// What an upgrade changes. One function per upgrade over every factor at
    /// once: a new upgrade writes exactly what it means. Mods is a struct, so a
    /// tree under construction cannot leak into the real modifiers until it is
    /// accepted.
    public delegate void UpgradeEffect(ref Mods m);

    /// <summary>
    /// One node of a specialization. The id is stored in saves, and the texts
    /// are looked up as "up.{id}.name" / "up.{id}.desc".
    /// </summary>
    public sealed class UpgradeNode
    {
        public readonly Branch Branch;
        public readonly string Id;
        public readonly string NameKey;
        public readonly string DescKey;
        public readonly string Requires;
        public readonly double Cost;
        public readonly int Tier;
        public readonly int Side;

        /// An id this one cannot be taken alongside.
        public readonly string Excludes;

        /// Unlocks from ANY of these being held, not from all of them.
        /// Null on an ordinary node, which is reached through Requires alone.
        public readonly string[] RequiresAny;

        /// What this upgrade actually changes.
        readonly UpgradeEffect effect;

        /// What this node costs at a given wave: the authored cost scaled by the
        /// wave's tree cost factor and tripled, then cut back to two significant
        /// figures from 100 up so the number read off the node is the number
        /// you pay.
        public double CostAt(int wave)
        {
            // For example, a cost of 10 with a factor of 2 gives 10 · 2 · 3 = 60. Under 100 this
            // is simply rounded to 60.
            double raw = Cost * Economy.TreeCostFactor(wave) * Economy.TreeCostMult;
            if (raw < 100) return global::System.Math.Round(raw);
            // The scale is 10^(digits - 2). A raw 1234 gives 100, so the result is 12 · 100 =
            // 1200. A raw 456.7 gives 10, so the result is 460. Math.Round sends exact midpoints
            // to the even neighbour.
            double scale = global::System.Math.Pow(10, global::System.Math.Floor(global::System.Math.Log10(raw)) - 1);
            return global::System.Math.Round(raw / scale) * scale;
        }


        public UpgradeNode(Branch branch, string id, double cost, int tier, int side, string requires, string excludes, string[] requiresAny, UpgradeEffect effect)
        {
            Branch = branch;
            Id = id;
            // Both text keys are built once from the id, so renaming an id changes its text keys
            // and its saved identity together.
            NameKey = "up." + id + ".name";
            DescKey = "up." + id + ".desc";
            Cost = cost;
            Tier = tier;
            Side = side;
            Requires = requires;
            Excludes = excludes;
            RequiresAny = requiresAny;
            // The effect is called directly by Apply, so it must not be null.
            this.effect = effect;
        }

        /// Applies this node's effect to the modifiers being built.
        public void Apply(ref Mods m) => effect(ref m);

        /// What must exist before this node can be bought: one prerequisite,
        /// or any of several.
        public System.Collections.Generic.IEnumerable<string> Parents()
        {
            // Requires comes first, then each RequiresAny entry. A node with neither yields
            // nothing.
            if (Requires != null) yield return Requires;
            if (RequiresAny != null) foreach (string anyOf in RequiresAny) yield return anyOf;
        }
    }
}
