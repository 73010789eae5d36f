using System;
using System.Collections.Generic;
using UnityEngine;
using Perimetro.Core;

namespace Perimetro.Gameplay
{
    // Guarda la partida en curso: monedas, oleada, nodos del árbol y los módulos
    // colocados. Una partida guardada por modo.
    public static class RunSave
    {
        // JSON en archivo vía SaveStore; la clave de PlayerPrefs se usa solo para
        // trasladar el guardado viejo.
        private const string LegacyKey = "perimetro.run";
        /// <summary>
        /// Parse accepts exactly this version. Raising it also requires changing the check in
        /// Parse, or every save is rejected.
        /// </summary>
        private const int Version = 1;
        public static bool LoadPending;

        /// <summary>Una partida guardada por modo.</summary>
        private static string FileFor(GameMode m) { return m == GameMode.Endless ? "endless" : "run"; }

        /// <summary>
        /// Each query reads and parses the file again.
        /// </summary>
        public static bool Exists(GameMode m) => Load(m) != null;
        public static int SavedWave(GameMode m) { var d = Load(m); return d == null ? 0 : d.wave; }
        public static bool SavedTreeOpen(GameMode m) { var d = Load(m); return d != null && d.treeOpen; }

        public static void Delete() => Delete(GameModes.Current);
        /// <summary>
        /// Deleting the campaign also removes the legacy key, otherwise Load would migrate it back.
        /// </summary>
        public static void Delete(GameMode m) { SaveStore.Delete(FileFor(m)); if (m == GameMode.Campaign) LegacyDelete(); }

        // ---------------------------------------------------------------
        // Lectura / escritura
        // ---------------------------------------------------------------

        private static Data Load(GameMode m)
        {
            string json = SaveStore.Read(FileFor(m));
            // Only the campaign had a save in the old format, so only it migrates.
            if (json == null && m == GameMode.Campaign) json = MigrateLegacy(); // el único guardado que había
            Data d = json == null ? null : Parse(json);
            // An old-format save marked endless is converted into a campaign run whose tree is
            // open from wave 50.
            if (d != null && m == GameMode.Campaign && d.endless) { d.treeOpen = d.wave >= Economy.FinalBossWave; d.endless = false; } // formato viejo
            return d;
        }

        /// <summary>Si SaveStore no tiene aún la campaña pero sí una clave vieja en
        /// PlayerPrefs, la mueve al archivo y borra la clave. El borrado depende de la
        /// comprobación del archivo: si no se puede escribir, la clave se queda donde está.</summary>
        private static string MigrateLegacy()
        {
            try
            {
                if (!PlayerPrefs.HasKey(LegacyKey)) return null;
                string json = PlayerPrefs.GetString(LegacyKey, "");
                // A legacy value that does not parse is left in place and not migrated.
                if (Parse(json) == null) return null;
                // The file is verified by reading it back before the key is deleted.
                if (!SaveStore.Write(FileFor(GameMode.Campaign), json) || SaveStore.Read(FileFor(GameMode.Campaign)) != json)
                    return json; // no se pudo escribir en la carpeta: al menos se usa esta vez
                PlayerPrefs.DeleteKey(LegacyKey); PlayerPrefs.Save();
                Debug.Log("[RunSave] Guardado migrado de PlayerPrefs a archivo.");
                return json;
            }
            catch (Exception) { return null; }
        }

        private static void LegacyDelete()
        {
            try { PlayerPrefs.DeleteKey(LegacyKey); PlayerPrefs.Save(); }
            catch (Exception) { }
        }

        private static Data Parse(string json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            Data d;
            try { d = JsonUtility.FromJson<Data>(json); }
            catch (Exception) { return null; }
            // Rejects null, any version but 1, and waves outside 0..1,000,000.
            if (d == null || d.version < 1 || d.version > 1 || d.wave < 0 || d.wave > 1000000) return null;
            // Sides are clamped first so the slot filter uses the clamped count. A slot index 5 is
            // dropped when sides is 4.
            d.sides = Mathf.Clamp(d.sides, 3, 6);
            var slots = new List<SlotData>();
            if (d.slots != null)
                foreach (SlotData s in d.slots)
                    if (s.slot >= 0 && s.slot < d.sides && s.lvl >= 0 && Enum.IsDefined(typeof(ModuleType), s.type))
                        slots.Add(s);
            d.slots = slots.ToArray();
            // Never null after Parse, so Describe can read Length.
            if (d.owned == null) d.owned = new string[0];
            return d;
        }

        [Serializable]
        private class Data
        {
            /// <summary>
            /// The default makes newly built saves carry the current version.
            /// </summary>
            public int version = Version;
            public bool endless, treeOpen, estimated;
            public int wave, treeSeed, sides, selected;
            public BigNumber coins, hp;
            public string[] owned;
            public SlotData[] slots;
        }

        [Serializable]
        public struct SlotData
        {
            public int slot, type, lvl;
            public BigNumber paid;
        }

        private static Data BuildData()
        {
            GameState gs = GameState.Instance;
            BaseController b = BaseController.Instance;
            if (gs == null || b == null) return null; // sin escena de juego no hay nada que guardar

            var slots = new List<SlotData>();
            for (int i = 0; i < b.Sides; i++)
            {
                SlotModule s = b.ModuleAt(i);
                if (s == null) continue;
                slots.Add(new SlotData { slot = i, type = (int)s.Type, lvl = s.Lvl, paid = s.Paid });
            }

            // En plena oleada se guarda el estado de antes de empezarla (oleada anterior
            // y sin lo ganado en esta), para que Continuar no regale la oleada.
            bool sim = WaveSpawner.Instance != null && !WaveSpawner.Instance.InIntermission;
            BigNumber coins = gs.Coins;
            if (sim)
            {
                // Example: 500 coins with 200 earned this wave saves 300. Spending below that
                // amount clamps to zero.
                coins = gs.Coins - gs.EarnedThisWave;
                if (coins < BigNumber.Zero) coins = BigNumber.Zero;
            }
            // Se guarda en BigNumber, no en double: las monedas pueden superar su rango
            return new Data
            {
                endless = GameModes.Current == GameMode.Endless,
                treeOpen = GameModes.TreeOpen,
                wave = sim ? gs.Wave - 1 : gs.Wave,
                coins = coins,
                treeSeed = gs.TreeSeed,
                sides = b.Sides,
                selected = b.SelectedSlot,
                hp = b.Hp,
                owned = gs.OwnedIds(),
                slots = slots.ToArray()
            };
        }

        public static void Save()
        {
            Data d = BuildData();
            if (d == null) return;
            if (!SaveStore.Write(FileFor(GameModes.Current), JsonUtility.ToJson(d)))
                Debug.LogWarning("[RunSave] No se pudo guardar la partida; sigue la anterior.");
        }

        /// <summary>Restaura la partida guardada del modo actual en la escena de juego.
        /// Devuelve la oleada guardada, o -1 si no hay nada que restaurar.</summary>
        public static int Apply()
        {
            // Cleared even when nothing is restored, so a failed load does not stay pending.
            LoadPending = false;
            GameState gs = GameState.Instance;
            BaseController b = BaseController.Instance;
            if (gs == null || b == null) return -1;
            Data d = Load(GameModes.Current);
            if (d == null) return -1;
            // The tree flag is honoured only in campaign.
            GameModes.TreeOpen = GameModes.Current == GameMode.Campaign && d.treeOpen;
            gs.RestoreRun(d.wave, d.coins, d.treeSeed, d.owned);
            b.RestoreRun(d.sides, d.slots ?? new SlotData[0], d.hp, d.selected);
            return d.wave;
        }

        // ------------------------------------------------------------------
        // Copias de prueba numeradas por nivel
        // ------------------------------------------------------------------
        // Solo en el editor o en builds de depuración, y solo en campaña.
        public static bool TestSlotsActive => (Application.isEditor || Debug.isDebugBuild) && GameModes.Current == GameMode.Campaign && !GameModes.IsEndless;

        public static void SaveTestSlot()
        {
            if (!TestSlotsActive) return;
            Data d = BuildData();
            if (d == null) return;
            // Slots are named by the level about to be played: wave 4 saves to
            // "tests/campana-005".
            int lev = d.wave + 1;
            if (lev < 1 || lev > Economy.CampaignLastWave) return;
            if (!SaveStore.Write(TestSlotName(lev), JsonUtility.ToJson(d)))
                Debug.LogWarning("[RunSave] No se pudo guardar la copia de prueba del nivel " + lev + ".");
        }

        public static string TestSlotName(int level) { return "tests/campana-" + level.ToString("000"); }

        /// <summary>Resumen de una línea de un guardado.</summary>
        public static string Describe(string json)
        {
            Data d = Parse(json);
            if (d == null) return null;
            return (d.estimated ? "ESTIMADO · " : "real · ") + d.slots.Length.ToString() + " módulos · " + d.sides.ToString() + " caras · árbol " + (d.treeOpen ? "abierto" : "cerrado") + " · " + d.owned.Length.ToString() + " nodos";
        }

        public static bool TestSlotExists(int level) { return SaveStore.Read(TestSlotName(level)) != null; }
        public static string ReadTestSlot(int level) { return SaveStore.Read(TestSlotName(level)); }

        /// <summary>Traslada una copia de prueba al guardado principal. Lo que había antes
        /// se conserva aparte.</summary>
        public static bool LoadTestSlot(int level)
        {
            string json = SaveStore.Read(TestSlotName(level));
            if (json == null || Parse(json) == null) return false;
            string prev = SaveStore.Read(FileFor(GameMode.Campaign));
            // Only the most recent previous save is kept; each load overwrites this backup.
            if (prev != null) SaveStore.Write("tests/_antes-de-cargar", prev);
            return SaveStore.Write(FileFor(GameMode.Campaign), json);
        }

        /// <summary>Construye una partida a una oleada concreta y la pone como guardado
        /// principal de campaña. Lo que había antes se conserva aparte.</summary>
        public static bool LoadGenerated(int level, IList<SlotData> slots, int sides, string[] owned, BigNumber coins)
        {
            Data d = MakeGenerated(level, slots, sides, owned, coins);
            if (d == null) return false;
            string prev = SaveStore.Read(FileFor(GameMode.Campaign));
            if (prev != null) SaveStore.Write("tests/_antes-de-cargar", prev);
            return SaveStore.Write(FileFor(GameMode.Campaign), JsonUtility.ToJson(d));
        }

        public static bool SaveGeneratedTestSlot(int level, IList<SlotData> slots, int sides, string[] owned, BigNumber coins)
        {
            Data d = MakeGenerated(level, slots, sides, owned, coins);
            return d != null && SaveStore.Write(TestSlotName(level), JsonUtility.ToJson(d));
        }

        /// <summary>Indica si la copia de prueba de ese nivel fue generada (estimada)
        /// en lugar de jugada.</summary>
        public static bool IsEstimatedTestSlot(int level)
        {
            string raw = SaveStore.Read(TestSlotName(level));
            Data d = raw == null ? null : Parse(raw);
            return d != null && d.estimated;
        }

        private static Data MakeGenerated(int level, IList<SlotData> slots, int sides, string[] owned, BigNumber coins)
        {
            // Same 1..100 range as the numbered test slots.
            if (level < 1 || level > Economy.CampaignLastWave) return null;
            var s = new List<SlotData>();
            if (slots != null) s.AddRange(slots);
            return new Data
            {
                endless = false, estimated = true, treeOpen = level > Economy.FinalBossWave,
                wave = level - 1, coins = coins, treeSeed = level * 7919 + 13,
                sides = Mathf.Clamp(sides, 3, 6), selected = 0, hp = BigNumber.Zero,
                owned = owned ?? new string[0], slots = s.ToArray()
            };
        }
    }
}
