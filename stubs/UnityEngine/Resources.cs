// Stand-in for the Unity engine (not Unity's code): assets loaded by path from the Resources
// folder next to the running program (TextAsset from .txt, Material from .mat), and the
// engine's built-in font.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static class Resources
    {
        private static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();
        private static Font builtinFont;

        /// <summary>Folder the assets are read from.</summary>
        internal static string Folder
        {
            get { return Path.Combine(AppContext.BaseDirectory, "Resources"); }
        }

        public static T Load<T>(string path) where T : Object
        {
            if (path == null) return null;
            string key = typeof(T).Name + ":" + path;
            Object found;
            if (cache.TryGetValue(key, out found) && found != null) return (T)found;
            Object loaded = null;
            if (typeof(T).IsAssignableFrom(typeof(TextAsset)))
            {
                string file = Path.Combine(Folder, path + ".txt");
                if (File.Exists(file)) loaded = new TextAsset(File.ReadAllText(file)) { name = Path.GetFileName(path) };
            }
            if (loaded == null && typeof(T).IsAssignableFrom(typeof(Material)))
            {
                string file = Path.Combine(Folder, path + ".mat");
                if (File.Exists(file)) loaded = Material.FromFile(file, Path.GetFileName(path));
            }
            if (loaded == null) return null;
            cache[key] = loaded;
            return (T)loaded;
        }

        /// <summary>The engine's own assets; here only the UI font "LegacyRuntime.ttf".</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (typeof(T) != typeof(Font) && typeof(T) != typeof(Object)) return null;
            // Every path gives the same font, named after the path of the first call; Unity looks
            // the path up among its built-in assets.
            if (builtinFont == null) builtinFont = new Font { name = Path.GetFileNameWithoutExtension(path ?? "LegacyRuntime") };
            return builtinFont as T;
        }

        internal static void ClearCache()
        {
            cache.Clear();
        }
    }

    public class TextAsset : Object
    {
        private readonly string content;

        internal TextAsset(string text)
        {
            content = text ?? "";
        }

        public string text
        {
            get { return content; }
        }
    }

    public class ScriptableObject : Object
    {
        internal ScriptableObject()
        {
        }

        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var o = (T)Activator.CreateInstance(typeof(T), true);
            o.name = "";
            return o;
        }
    }
}
