/*
 * Defines a fixed table of upgrade nodes and works out each node's status from an ownership test
 * supplied by the caller. In each branch, a tier-0 root has no prerequisites. A tier-1 pair
 * follows, where each side requires the root and excludes the other, and then a tier-2 node that
 * needs either side; Core also has a tier-3 node after its tier-2. Each node holds a delegate that
 * edits a Mods value by reference, with some adding to a field and others overwriting it. Find and
 * OfBranch scan the table in order, and State decides a node's status without looking at its cost.
 */
using System;
using System.Collections.Generic;

namespace Perimetro.Gameplay
{
    /// <summary>
    /// Árvore de UPGRADES. Cada nó pertence a uma ramificação, tem custo e tier, e aplica um buff
    /// aos modificadores. Os nós de tier 1 formam PARES opostos dentro da mesma ramificação
    /// (mutuamente exclusivos); o nó de tier 2 exige qualquer um dos dois lados do par.
    /// </summary>
    public static class UpgradeTree
    {
        /// <summary>
        /// Shorthand that only passes its arguments, in the same order, to the UpgradeNode
        /// constructor so each table row fits on one line; side is -1 or 1 for the two halves of a
        /// pair and 0 otherwise.
        /// </summary>
        private static UpgradeNode N(Branch b, string id, double cost, int tier, int side,
                                     string requires, string excludes, string[] any, UpgradeEffect e)
            => new UpgradeNode(b, id, cost, tier, side, requires, excludes, any, e);

        public static readonly UpgradeNode[] Nodes = new[]
        {
            N(Branch.Core, "hull", 40, 0, 0, null, null, null, (ref Mods m) => m.BaseHpMult += 0.5f),
            N(Branch.Core, "blueprints", 80, 1, -1, "hull", "repair", null, (ref Mods m) => m.ModuleCostMult -= 0.15f),
            N(Branch.Core, "repair", 80, 1, 1, "hull", "blueprints", null, (ref Mods m) => m.BaseRegen += 0.01f),
            N(Branch.Core, "salvage", 120, 2, 0, null, null, new[] { "blueprints", "repair" }, (ref Mods m) => m.WaveBonus += 20f),
            N(Branch.Core, "radar", 160, 3, 0, "salvage", null, null, (ref Mods m) => m.Radar = true),

            N(Branch.Cannon, "rapid", 30, 0, 0, null, null, null, (ref Mods m) => m.CannonRate += 0.20f),
            N(Branch.Cannon, "heavy", 60, 1, -1, "rapid", "turret", null, (ref Mods m) => m.CannonDamage += 0.30f),
            N(Branch.Cannon, "turret", 60, 1, 1, "rapid", "heavy", null, (ref Mods m) => m.GuardCannon = 0.30f),
            N(Branch.Cannon, "scope", 120, 2, 0, null, null, new[] { "heavy", "turret" }, (ref Mods m) => m.CannonRange += 0.25f),

            N(Branch.Laser, "focus", 60, 0, 0, null, null, null, (ref Mods m) => m.LaserDps += 0.25f),
            N(Branch.Laser, "wide", 110, 1, -1, "focus", "prism", null, (ref Mods m) => m.LaserWidth += 0.40f),
            N(Branch.Laser, "prism", 110, 1, 1, "focus", "wide", null, (ref Mods m) => m.GuardLaser = 0.30f),
            N(Branch.Laser, "longbeam", 180, 2, 0, null, null, new[] { "wide", "prism" }, (ref Mods m) => m.LaserLength += 0.25f),

            N(Branch.Shield, "plating", 50, 0, 0, null, null, null, (ref Mods m) => m.ShieldAbsorb += 0.15f),
            N(Branch.Shield, "overlap", 90, 1, -1, "plating", "heavyplate", null, (ref Mods m) => m.ShieldNeighbor = 0.9f),
            N(Branch.Shield, "heavyplate", 90, 1, 1, "plating", "overlap", null, (ref Mods m) => m.ShieldAbsorb += 0.30f),
            N(Branch.Shield, "anchor", 150, 2, 0, null, null, new[] { "overlap", "heavyplate" }, (ref Mods m) => m.BaseRegen += 0.005f),

            N(Branch.Collector, "mining", 40, 0, 0, null, null, null, (ref Mods m) => m.Income += 0.30f),
            N(Branch.Collector, "bounty", 100, 1, -1, "mining", "resonance", null, (ref Mods m) => m.KillCoins += 0.20f),
            N(Branch.Collector, "resonance", 100, 1, 1, "mining", "bounty", null, (ref Mods m) => m.SynergyScale += 0.25f),
            N(Branch.Collector, "deepmine", 200, 2, 0, null, null, new[] { "bounty", "resonance" }, (ref Mods m) => m.Income += 0.30f),

            N(Branch.Mortar, "shells", 70, 0, 0, null, null, null, (ref Mods m) => m.MortarDamage += 0.25f),
            N(Branch.Mortar, "cluster", 120, 1, -1, "shells", "counterfire", null, (ref Mods m) => m.MortarRadius += 0.30f),
            N(Branch.Mortar, "counterfire", 120, 1, 1, "shells", "cluster", null, (ref Mods m) => m.GuardMortar = 0.30f),
            N(Branch.Mortar, "autoloader", 200, 2, 0, null, null, new[] { "cluster", "counterfire" }, (ref Mods m) => m.MortarRate += 0.25f),

            N(Branch.Slower, "chill", 60, 0, 0, null, null, null, (ref Mods m) => m.SlowPower += 0.30f),
            N(Branch.Slower, "widefield", 110, 1, -1, "chill", "bulwark", null, (ref Mods m) => m.SlowArc += 0.50f),
            N(Branch.Slower, "bulwark", 110, 1, 1, "chill", "widefield", null, (ref Mods m) => m.GuardSlower = 0.30f),
            N(Branch.Slower, "stasis", 190, 2, 0, null, null, new[] { "widefield", "bulwark" }, (ref Mods m) => m.SlowPower += 0.40f),
        };

        /// <summary>
        /// Linear scan that returns the first node whose Id matches, or null for an unknown id;
        /// every id in the table is distinct, so the first match is the only one.
        /// </summary>
        public static UpgradeNode Find(string id)
        {
            foreach (var n in Nodes)
                if (n.Id == id) return n;
            return null;
        }

        /// <summary>
        /// Builds a new list on every call and keeps table order, so each branch comes out root
        /// first, then its pair, then the higher tiers.
        /// </summary>
        public static List<UpgradeNode> OfBranch(Branch branch)
        {
            var list = new List<UpgradeNode>();
            foreach (var n in Nodes)
                if (n.Branch == branch) list.Add(n);
            return list;
        }

        public static int State(UpgradeNode n, Func<string, bool> has)
        {
            // Ownership is checked first, so an owned node reports Owned even when its opposite is
            // also owned.
            if (has(n.Id)) return UI.UpgradeStatus.Owned;
            // Excluded takes precedence over Blocked. Only this node's own Excludes is consulted, so
            // a pair is exclusive only if both sides name each other.
            if (n.Excludes != null && has(n.Excludes)) return UI.UpgradeStatus.Excluded;
            // Tier-2 nodes leave Requires null and depend only on RequiresAny; for example, owning
            // hull and blueprints makes salvage Available while repair is Excluded.
            if (n.Requires != null && !has(n.Requires)) return UI.UpgradeStatus.Blocked;
            if (n.RequiresAny != null)
            {
                bool any = false;
                foreach (var r in n.RequiresAny)
                    if (has(r)) { any = true; break; }
                // An empty RequiresAny array also ends here, because any stays false. For example,
                // owning only rapid leaves scope Blocked, since neither heavy nor turret is owned.
                if (!any) return UI.UpgradeStatus.Blocked;
            }
            // Available says nothing about whether the node is affordable, because cost is never
            // examined here.
            return UI.UpgradeStatus.Available;
        }
    }
}
