// Stand-in for the Unity engine (not Unity's code): small settings kept by key in a file
// (PlayerPrefs.txt) under persistentDataPath, so they survive a restart.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        private const string FileName = "PlayerPrefs.txt";
        private static readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private static string folder;
        private static bool changed;

        public static bool HasKey(string key) { return key != null && values.ContainsKey(key); }

        public static void DeleteKey(string key)
        {
            if (key != null && values.Remove(key)) changed = true;
        }

        public static int GetInt(string key, int defaultValue)
        {
            object v;
            return key != null && values.TryGetValue(key, out v) && v is int i ? i : defaultValue;
        }

        public static void SetInt(string key, int value) { Set(key, value); }

        public static float GetFloat(string key, float defaultValue)
        {
            object v;
            return key != null && values.TryGetValue(key, out v) && v is float f ? f : defaultValue;
        }

        public static void SetFloat(string key, float value) { Set(key, value); }

        public static string GetString(string key, string defaultValue)
        {
            object v;
            return key != null && values.TryGetValue(key, out v) && v is string s ? s : defaultValue;
        }

        public static void SetString(string key, string value) { Set(key, value ?? ""); }

        /// <summary>Writes the file now (the engine also writes it after any frame that changed a key).</summary>
        public static void Save()
        {
            changed = false;
            // With no folder given to Load, Save writes nothing at all, unlike Unity, which always
            // writes to its platform store; changed is still cleared, so SaveIfChanged will not
            // try again.
            if (string.IsNullOrEmpty(folder)) return;
            var sb = new StringBuilder();
            foreach (KeyValuePair<string, object> kv in values)
            {
                string kind = kv.Value is int ? "i" : kv.Value is float ? "f" : "s";
                string text = kv.Value is float f ? f.ToString("R", CultureInfo.InvariantCulture)
                    : kv.Value is int i ? i.ToString(CultureInfo.InvariantCulture) : (string)kv.Value;
                sb.Append(kind).Append('\t').Append(Escape(kv.Key)).Append('\t').Append(Escape(text)).Append('\n');
            }
            try
            {
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, FileName), sb.ToString());
            }
            catch (Exception e) { Engine.Log("error: PlayerPrefs could not be saved: " + e.Message); }
        }

        private static void Set(string key, object value)
        {
            if (key == null) return;
            values[key] = value;
            changed = true;
        }

        internal static void SaveIfChanged()
        {
            if (changed) Save();
        }

        /// <summary>Forgets every key and reads the file of the folder, if there is one.</summary>
        internal static void Load(string dataFolder)
        {
            folder = dataFolder;
            values.Clear();
            changed = false;
            string path = string.IsNullOrEmpty(folder) ? null : Path.Combine(folder, FileName);
            if (path == null || !File.Exists(path)) return;
            foreach (string line in File.ReadAllLines(path))
            {
                string[] parts = line.Split('\t');
                if (parts.Length != 3) continue;
                string key = Unescape(parts[1]), text = Unescape(parts[2]);
                if (parts[0] == "i" && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) values[key] = i;
                else if (parts[0] == "f" && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) values[key] = f;
                else if (parts[0] == "s") values[key] = text;
            }
        }

        private static string Escape(string s)
        {
            return s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
        }

        private static string Unescape(string s)
        {
            var sb = new StringBuilder();
            for (int k = 0; k < s.Length; k++)
            {
                char c = s[k];
                if (c == '\\' && k + 1 < s.Length)
                {
                    char n = s[++k];
                    sb.Append(n == 't' ? '\t' : n == 'n' ? '\n' : n == 'r' ? '\r' : n);
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
