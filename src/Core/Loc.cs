/*
 * Resolves on-screen texts by key from line-based files under Resources/Localization. Init runs
 * once: it parses English into a base table, then picks a language (the saved one, Spanish in
 * editor or debug builds, otherwise the system language) and loads it into a second table. T looks
 * in that table, then in English, then returns "[key]". Set saves and switches the language and
 * raises Changed. Only catalog entries with an existing file count as available.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Perimetro.Core
{
    /// <summary>
    /// Textos de pantalla por clave, en fichero (Resources/Localization), con caída a
    /// inglés y marcador "[clave]" para la clave ausente. En el editor y en las builds
    /// de desarrollo se arranca en castellano si no hay idioma guardado.
    /// </summary>
    public static class Loc
    {
        /// <summary>
        /// Code is both the resource file name under Localization and the value saved under the
        /// "lang" preference. Native is the label shown for it.
        /// </summary>
        public struct Language { public string Code, Native; }

        /// <summary>Catálogo de idiomas que pueden ofrecerse.</summary>
        public static readonly Language[] All =
        {
            new() { Code = "en",    Native = "English" },
            new() { Code = "es",    Native = "Español" },
            new() { Code = "es-419", Native = "Español (Latinoamérica)" },
            new() { Code = "fr",    Native = "Français" },
            new() { Code = "de",    Native = "Deutsch" },
            new() { Code = "it",    Native = "Italiano" },
            new() { Code = "pt",    Native = "Português (Portugal)" },
            new() { Code = "pt-BR", Native = "Português (Brasil)" },
            new() { Code = "nl",    Native = "Nederlands" },
            new() { Code = "sv",    Native = "Svenska" },
            new() { Code = "da",    Native = "Dansk" },
            new() { Code = "no",    Native = "Norsk" },
            new() { Code = "fi",    Native = "Suomi" },
            new() { Code = "pl",    Native = "Polski" },
            new() { Code = "cs",    Native = "Čeština" },
            new() { Code = "hu",    Native = "Magyar" },
            new() { Code = "ro",    Native = "Română" },
            new() { Code = "bg",    Native = "Български" },
            new() { Code = "el",    Native = "Ελληνικά" },
            new() { Code = "tr",    Native = "Türkçe" },
            new() { Code = "ru",    Native = "Русский" },
            new() { Code = "uk",    Native = "Українська" },
        };

        private const string PrefKey = "lang";
        private const string Fallback = "en";

        /// <summary>
        /// This holds only the selected language's entries. It stays empty when English is
        /// selected, so every lookup then falls through to the english table.
        /// </summary>
        private static readonly Dictionary<string, string> current = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> english = new Dictionary<string, string>();

        /// <summary>Código del idioma vigente ("en" si el preferido no está disponible).</summary>
        public static string Code { get; private set; } = Fallback;

        /// <summary>Se dispara al cambiar de idioma: las pantallas se rehacen con el nuevo.</summary>
        public static event Action Changed;

        private static List<Language> available;
        private static bool ready;

        /// <summary>
        /// Los que se ofrecen en el selector: solo los que tienen fichero de traducción.
        /// Se comprueba una vez y se recuerda.
        /// </summary>
        public static IReadOnlyList<Language> Available
        {
            get
            {
                // The file probes happen on the first read only, and the resulting list is reused
                // on every later call.
                if (available == null)
                {
                    available = new List<Language>();
                    foreach (Language l in All)
                        if (Resources.Load<TextAsset>("Localization/" + l.Code) != null)
                            available.Add(l);
                }
                return available;
            }
        }

        public static string NativeName(string code)
        {
            // Searches the full catalog, not just the available entries. An unknown code comes
            // back unchanged, so "xx" returns "xx".
            foreach (Language l in All) if (l.Code == code) return l.Native;
            return code;
        }

        /// <summary>Elige el idioma (el guardado, o el del sistema si no hay y lo soporta).</summary>
        public static void Init()
        {
            if (ready) return;
            // The flag is set before any loading, so the Init calls made from Set and T return at
            // once from then on.
            ready = true;
            // English is always parsed, whatever language is picked, because T falls back to it
            // for keys the chosen file lacks.
            Parse(Fallback, english);
            string saved = PlayerPrefs.GetString(PrefKey, "");
            // A saved code whose file is missing is ignored. For example, saved "" in the editor
            // with an es file picks "es". A player build with nothing saved goes to FromSystem.
            string pick = IsAvailable(saved) ? saved
                        : (Application.isEditor || Debug.isDebugBuild) && IsAvailable("es") ? "es"
                        : FromSystem();
            Load(pick);
        }

        public static void Set(string code)
        {
            Init();
            // An unavailable code, or the code already in use, changes nothing: nothing is saved,
            // nothing is reloaded, and Changed is not raised.
            if (!IsAvailable(code) || code == Code) return;
            PlayerPrefs.SetString(PrefKey, code);
            Load(code);
            Changed?.Invoke();
        }

        public static string T(string key)
        {
            Init();
            if (current.TryGetValue(key, out string v)) return v;
            if (english.TryGetValue(key, out v)) return v;
            return "[" + key + "]";
        }

        /// <summary>Carga el idioma pedido sobre la base inglesa.</summary>
        private static void Load(string code)
        {
            Code = code;
            current.Clear();
            // For "en" the current table is left cleared, not filled with a copy of English.
            if (code != Fallback) Parse(code, current);
        }

        private static bool IsAvailable(string code)
        {
            // This covers the empty default returned by PlayerPrefs when no language has been
            // saved.
            if (string.IsNullOrEmpty(code)) return false;
            foreach (Language l in Available) if (l.Code == code) return true;
            return false;
        }

        /// <summary>
        /// Código del idioma del sistema si tiene traducción; si no, inglés.
        /// </summary>
        private static string FromSystem()
        {
            string pick;
            // Spanish maps to "es" and Portuguese to "pt", so "es-419" and "pt-BR" are reached
            // only through a saved preference or Set.
            switch (Application.systemLanguage)
            {
                case SystemLanguage.Spanish:    pick = "es";    break;
                case SystemLanguage.French:     pick = "fr";    break;
                case SystemLanguage.German:     pick = "de";    break;
                case SystemLanguage.Italian:    pick = "it";    break;
                case SystemLanguage.Portuguese: pick = "pt";    break;
                case SystemLanguage.Dutch:      pick = "nl";    break;
                case SystemLanguage.Swedish:    pick = "sv";    break;
                case SystemLanguage.Danish:     pick = "da";    break;
                case SystemLanguage.Norwegian:  pick = "no";    break;
                case SystemLanguage.Finnish:    pick = "fi";    break;
                case SystemLanguage.Polish:     pick = "pl";    break;
                case SystemLanguage.Czech:      pick = "cs";    break;
                case SystemLanguage.Hungarian:  pick = "hu";    break;
                case SystemLanguage.Romanian:   pick = "ro";    break;
                case SystemLanguage.Bulgarian:  pick = "bg";    break;
                case SystemLanguage.Greek:      pick = "el";    break;
                case SystemLanguage.Turkish:    pick = "tr";    break;
                case SystemLanguage.Russian:    pick = "ru";    break;
                case SystemLanguage.Ukrainian:  pick = "uk";    break;
                default: pick = Fallback; break;
            }
            // For example, a German system with no de file gets "en".
            return IsAvailable(pick) ? pick : Fallback;
        }

        private static void Parse(string code, Dictionary<string, string> into)
        {
            TextAsset asset = Resources.Load<TextAsset>("Localization/" + code);
            // A missing file leaves the target table untouched, without any warning.
            if (asset == null) return;
            foreach (string raw in asset.text.Split('\n'))
            {
                // Dropping the trailing \r lets files with CRLF line endings parse the same as LF
                // ones.
                string line = raw.TrimEnd('\r');
                if (line.Length == 0 || line[0] == '#') continue;
                int eq = line.IndexOf('=');
                // Skips lines with no '=' and lines that start with '=', which would have an empty
                // key.
                if (eq <= 0) continue;
                // The split is at the first '=', so "a = b=c" yields key "a" and value " b=c" (the
                // key is trimmed, the value is not). A literal backslash-n becomes a line break,
                // and a repeated key keeps its last value.
                into[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Replace("\\n", "\n");
            }
        }
    }
}
