using UnityEngine;
using System;
using System.Collections.Generic;
using Perimetro.Core;

namespace Perimetro.Gameplay
{
    /// <summary>Modo infinito estilo NGU: al llegar a la oleada 5 puedes "ascender"
    /// a cambio de Núcleos, que se gastan en mejoras permanentes
    /// (herencia). Cada mejora cuesta más según su nivel (nivel+1 núcleos).</summary>
    public sealed class Mutator
    {
        /// <summary>
        /// Localisation keys are built from the id, so "swift" reads "mut.swift.name" and
        /// "mut.swift.desc". Renaming an id also renames its text keys and no longer matches saved
        /// pending ids.
        /// </summary>
        public readonly string Id;
        public readonly string NameKey;
        public readonly string DescKey;
        public readonly float CoreBonus;

        public Mutator(string id, float coreBonus)
        {
            Id = id;
            CoreBonus = coreBonus;
            NameKey = "mut." + id + ".name";
            DescKey = "mut." + id + ".desc";
        }
    }

    /// <summary>
    /// A permanent upgrade bought with cores. Its keys follow the same "her.&lt;id&gt;" pattern as
    /// mutators.
    /// </summary>
    public sealed class HeritageNode
    {
        public readonly string Id;
        public readonly string NameKey;
        public readonly string DescKey;
        public readonly int MaxLevel;

        public HeritageNode(string id, int maxLevel)
        {
            Id = id;
            MaxLevel = maxLevel;
            NameKey = "her." + id + ".name";
            DescKey = "her." + id + ".desc";
        }

        /// <summary>
        /// The price of the next level is level+1. Level 0 costs 1 core, level 9 costs 10, and a
        /// node at MaxLevel 10 costs 55 cores in total.
        /// </summary>
        public int Cost(int level) { return level + 1; }
    }

    public static class Prestige
    {
        /// <summary>
        /// Ids are stored in the save's pending list, which is split on ';' and ','. An id
        /// containing either character would not load back.
        /// </summary>
        public static readonly Mutator[] Mutators = {
            new Mutator("swift", 0.25f), new Mutator("armored", 0.35f),
            new Mutator("fragile", 0.3f), new Mutator("lean", 0.25f)
        };

        /// <summary>
        /// The position in this array is the save format: Save writes one level per index and Load
        /// reads them back by index. Reordering or inserting nodes shifts saved levels onto other
        /// nodes.
        /// </summary>
        public static readonly HeritageNode[] Heritage = {
            new HeritageNode("seed", 10),
            new HeritageNode("bulwark", 10), new HeritageNode("bargain", 10),
            new HeritageNode("momentum", 10),
            new HeritageNode("edge", 10), new HeritageNode("reach", 10)
        };

        /// <summary>
        /// Parallel to Heritage by index.
        /// </summary>
        private static readonly int[] levels = new int[Heritage.Length];
        /// <summary>
        /// Active mutators shape the current run. Pending ones are the player's choice for the next
        /// ascension and only become active in Ascend or Load.
        /// </summary>
        private static readonly HashSet<string> active = new HashSet<string>();
        private static readonly HashSet<string> pending = new HashSet<string>();

        public static int Cores, Ascensions, BestWave;

        private const string Key = "prestigio_guardado";
        private const string TreeKey = "arbol_infinito";

        public static int Level(string id)
        {
            for (int i = 0; i < Heritage.Length; i++)
                if (Heritage[i].Id == id) return levels[i];
            return 0;
        }

        public static bool IsActive(string id) { return active.Contains(id); }
        public static bool IsPending(string id) { return pending.Contains(id); }

        public static void TogglePending(string id)
        {
            // Remove returns false when the id was absent, so one call flips membership.
            if (!pending.Remove(id)) pending.Add(id);
        }

        /// <summary>Multiplicador de núcleos con los mutadores pendientes.</summary>
        public static float PendingBonus()
        {
            // The bonuses add rather than multiply: "swift" plus "armored" gives 1 + 0.25 + 0.35 =
            // 1.6.
            float bonus = 1f;
            foreach (var m in Mutators)
                if (pending.Contains(m.Id)) bonus += m.CoreBonus;
            return bonus;
        }

        /// <summary>Núcleos que daría ascender en esa oleada (se escala con la bonificación).</summary>
        public static int CoresFor(int wave)
        {
            // Ascending before wave 5 yields nothing.
            if (wave < 5) return 0;
            // The reward uses the active mutators, the ones the run was played with, not the
            // pending ones.
            float bonus = 1f;
            foreach (Mutator m in Mutators)
                if (active.Contains(m.Id)) bonus += m.CoreBonus;
            // 1.5·√(wave−1)·bonus, rounded down. Wave 5 with no mutators gives 1.5·2 = 3, wave 10
            // gives 4.5 → 4, and wave 5 at bonus 1.6 gives 4.8 → 4.
            return Mathf.Max(1, Mathf.FloorToInt(1.5f * Mathf.Sqrt(wave - 1) * bonus));
        }

        /// <summary>Factor de los mutadores en modo infinito:
        /// enemigos blindados +50 % vida y "ágiles" +30 % velocidad.</summary>
        public static float EnemyHpMult { get { return GameModes.IsEndless && active.Contains("armored") ? 1.5f : 1f; } }
        public static float EnemySpeedMult { get { return GameModes.IsEndless && active.Contains("swift") ? 1.3f : 1f; } }

        /// <summary>Monedas iniciales: 200, más 100 por nivel de "seed" en el modo infinito.</summary>
        public static double StartCoins { get { return 200d + (GameModes.IsEndless ? 100d * Level("seed") : 0d); } }

        /// <summary>Aplica la herencia y los mutadores activos al iniciar una partida nueva.</summary>
        public static void ApplyTo(ref Mods m)
        {
            if (!GameModes.IsEndless) return; // la herencia solo aplica al modo infinito
            // Compounding: 1.12^10 ≈ 3.11× base HP at level 10.
            m.BaseHpMult *= Mathf.Pow(1.12f, Level("bulwark"));
            // Linear discount with a 0.30 floor. Level 5 gives 0.70 and level 10 gives 0.40.
            m.ModuleCostMult *= Mathf.Max(0.30f, 1f - 0.06f * Level("bargain"));
            m.Income *= Mathf.Pow(1.10f, Level("momentum"));
            // One factor is shared by cannon damage and laser DPS, so "edge" scales both.
            float dmg = Mathf.Pow(1.12f, Level("edge"));
            m.CannonDamage *= dmg;
            // 1.04^10 ≈ 1.48× range at level 10.
            m.CannonRange *= Mathf.Pow(1.04f, Level("reach"));
            m.LaserDps *= dmg;
            // Penalties apply after the heritage bonuses. "fragile" halves whatever bulwark
            // produced.
            if (active.Contains("fragile")) m.BaseHpMult *= 0.5f;
            if (active.Contains("lean")) { m.Income *= 0.6f; m.KillCoins *= 0.6f; }
        }

        /// <summary>Ascender desde una oleada: gana Núcleos y activa los mutadores pendientes.</summary>
        public static int Ascend(int wave)
        {
            // This must run before active is replaced below, or the reward would use the next
            // run's mutators.
            int runCores = CoresFor(wave);
            Cores += runCores;
            Ascensions++;
            BestWave = Mathf.Max(BestWave, wave);
            // Pending is copied, not moved, so the same mutators stay selected for the following
            // ascension.
            active.Clear();
            foreach (string id in pending) active.Add(id);
            Save();
            return runCores;
        }

        public static bool CanBuy(HeritageNode n)
        {
            int i = Array.IndexOf(Heritage, n);
            return i >= 0 && levels[i] < n.MaxLevel && Cores >= n.Cost(levels[i]);
        }

        public static bool Buy(HeritageNode n)
        {
            if (!CanBuy(n)) return false;
            int i = Array.IndexOf(Heritage, n);
            Cores -= n.Cost(levels[i]);
            levels[i]++;
            Save();
            return true;
        }

        public static void Save()
        {
            var sb = new System.Text.StringBuilder();
            // Format "cores;ascensions;bestWave;l0,l1,…;pendingIds". There are always five fields,
            // which is what Load checks for.
            sb.Append(Cores).Append(';').Append(Ascensions).Append(';').Append(BestWave).Append(';');
            for (int i = 0; i < levels.Length; i++)
                sb.Append(levels[i]).Append(i < levels.Length - 1 ? "," : "");
            sb.Append(';').Append(string.Join(",", pending));
            if (!SaveStore.Write(Key, sb.ToString()))
                Debug.LogWarning("[Prestige] No se pudo guardar la herencia; sigue la anterior.");
        }

        public static void Load()
        {
            // Primero el archivo. Si no hay archivo pero sí una clave vieja en
            // PlayerPrefs, se traslada y SOLO se borra la clave con el archivo ya
            // comprobado.
            string data = SaveStore.Read(Key);
            if (data == null)
            {
                try // una copia vieja en PlayerPrefs se migra
                {
                    string legacy = PlayerPrefs.GetString(Key, "");
                    // The legacy key is deleted only after the file has been written and read back
                    // identical.
                    if (legacy.Split(';').Length >= 5 && SaveStore.Write(Key, legacy) && SaveStore.Read(Key) == legacy)
                    {
                        PlayerPrefs.DeleteKey(Key); PlayerPrefs.Save();
                        data = legacy;
                        Debug.Log("[Prestige] Herencia migrada de PlayerPrefs a archivo.");
                    }
                    else if (legacy.Split(';').Length >= 5) data = legacy; // carpeta bloqueada, al menos no se pierde
                }
                catch (Exception) { } // sin PlayerPrefs que leer
            }
            if (data == null) return;
            string[] parts = data.Split(';');
            if (parts.Length < 5) return;
            // TryParse leaves 0 on failure. Negatives are then clamped to 0 below.
            if (!int.TryParse(parts[0], out Cores)) Cores = 0;
            if (!int.TryParse(parts[1], out Ascensions)) Ascensions = 0;
            if (!int.TryParse(parts[2], out BestWave)) BestWave = 0;
            Cores = Mathf.Max(0, Cores);
            Ascensions = Mathf.Max(0, Ascensions);
            BestWave = Mathf.Max(0, BestWave);

            string[] lv = parts[3].Split(',');
            // Extra entries are ignored. Nodes beyond the saved list keep their current in-memory
            // level, and each value is clamped to 0..MaxLevel.
            for (int i = 0; i < levels.Length && i < lv.Length; i++)
            {
                int.TryParse(lv[i], out levels[i]);
                levels[i] = Mathf.Clamp(levels[i], 0, Heritage[i].MaxLevel);
            }

            pending.Clear();
            foreach (string id in parts[4].Split(','))
                if (id.Length > 0) pending.Add(id);
            // After a load the pending choice counts as active.
            active.Clear();
            foreach (string id in pending) active.Add(id);
        }

        // --- Plano "infinito" del árbol de mejoras (persistencia separada) ---

        /// <summary>Guarda los nodos comprados del plano "infinito" del árbol.</summary>
        public static void SaveTree(IEnumerable<string> ids)
        {
            if (!SaveStore.Write(TreeKey, string.Join(",", ids)))
                Debug.LogWarning("[Prestige] No se pudo guardar el árbol del modo infinito.");
        }

        /// <summary>Lee los nodos comprados del plano "infinito" del árbol.</summary>
        public static string[] LoadTree()
        {
            string data = SaveStore.Read(TreeKey);
            // An empty or missing file yields an empty array, and stray commas produce no empty
            // ids.
            if (!string.IsNullOrEmpty(data)) return data.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            return new string[0];
        }

        /// <summary>Fija directamente los niveles de herencia y los mutadores activos.</summary>
        public static void Configure(int[] heritageLevels, IEnumerable<string> activeMutators)
        {
            // Levels not supplied become 0. Values are not clamped to MaxLevel here, and cores and
            // pending are left untouched.
            Array.Clear(levels, 0, levels.Length);
            for (int i = 0; i < levels.Length && i < heritageLevels.Length; i++)
                levels[i] = heritageLevels[i];
            active.Clear();
            foreach (string id in activeMutators) active.Add(id);
        }

        public static void ResetAll()
        {
            Cores = 0; Ascensions = 0; BestWave = 0;
            Array.Clear(levels, 0, levels.Length);
            active.Clear(); pending.Clear();
            // This wipes the separate endless-tree file as well as the heritage.
            SaveStore.Delete(Key);
            SaveStore.Delete(TreeKey);
            PlayerPrefs.DeleteKey(Key); // por si quedaba la clave vieja en PlayerPrefs
        }
    }
}
