// Stand-in for the Unity player (the host program): registers the game's two scenes, runs frames
// of 1/60 s and takes typed commands in place of a keyboard, a pad, a mouse and a screen.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Player
{
    /// <summary>
    /// The console player. Run() reads commands to the end of the input; tests can also call
    /// Start(), Execute() and ScreenText() themselves.
    /// </summary>
    public sealed class ConsolePlayer
    {
        /// <summary>Frames run after each input command, so its effect shows.</summary>
        public const int FramesAfterInput = 2;

        private static readonly string[] PadControls =
        {
            "buttonSouth", "buttonEast", "buttonWest", "buttonNorth", "start", "select", "leftShoulder", "rightShoulder",
            "leftTrigger", "rightTrigger", "rightStickPress", "dpad/up", "dpad/down", "dpad/left", "dpad/right",
        };

        private TextWriter output = TextWriter.Null;
        private bool stopped;

        /// <summary>The folder given by --data (persistentDataPath).</summary>
        public string DataPath { get; private set; }
        /// <summary>True with --development (Debug.isDebugBuild).</summary>
        public bool Development { get; private set; }
        /// <summary>True once `quit`, the game's Application.Quit or the end of input stopped the player.</summary>
        public bool Stopped { get { return stopped || Engine.QuitRequested; } }

        /// <summary>Starts the player, runs the commands of the input to its end, and returns the exit code.</summary>
        public int Run(TextReader input, TextWriter output, string[] args)
        {
            Start(output, args);
            string line;
            while (!Stopped && (line = input.ReadLine()) != null) Execute(line);
            Stop();
            return 0;
        }

        /// <summary>Boots the engine, loads "MainMenu", runs its first frames and prints the screen.</summary>
        public void Start(TextWriter output, string[] args)
        {
            this.output = output ?? TextWriter.Null;
            stopped = false;
            DataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".perimetro");
            Development = false;
            for (int i = 0; args != null && i < args.Length; i++)
            {
                if (args[i] == "--data" && i + 1 < args.Length) DataPath = args[++i];
                else if (args[i] == "--development") Development = true;
                else Error("unknown option " + args[i]);
            }
            DataPath = Path.GetFullPath(DataPath);
            try { Directory.CreateDirectory(DataPath); }
            catch (Exception e) { Error("cannot create " + DataPath + ": " + e.Message); }

            Engine.Output = this.output;
            Engine.Boot(DataPath, Development);
            Engine.RegisterScene("MainMenu", () =>
            {
                MainCamera();
                new GameObject("MainMenu").AddComponent<Perimetro.UI.MainMenu>();
            });
            Engine.RegisterScene("Main", () =>
            {
                MainCamera();
                new GameObject("GameBootstrap").AddComponent<Perimetro.Gameplay.GameBootstrap>();
            });
            Engine.RunRuntimeInitializers(typeof(Perimetro.UI.MainMenu).Assembly);
            Engine.LoadSceneNow("MainMenu");
            Frames(FramesAfterInput);
            PrintScreen();
        }

        // The camera each scene starts with, as the scene files would hold it.
        private static void MainCamera()
        {
            new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
        }

        /// <summary>Saves the settings, as a player does on exit.</summary>
        public void Stop()
        {
            stopped = true;
            PlayerPrefs.Save();
            output.Flush();
        }

        /// <summary>Runs frames; stops early when the game quits.</summary>
        public void Frames(int count)
        {
            for (int i = 0; i < count && !Engine.QuitRequested; i++) Engine.Frame();
        }

        /// <summary>Carries out one command line. Returns false once the player should stop.</summary>
        public bool Execute(string line)
        {
            line = (line ?? "").Trim();
            if (line.Length == 0 || line.StartsWith("#")) return !Stopped;
            string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            string verb = words[0].ToLowerInvariant();
            try
            {
                switch (verb)
                {
                    case "press": Keys(words, InputHost.Press); break;
                    case "hold": Keys(words, InputHost.Hold); break;
                    case "release": Keys(words, InputHost.Release); break;
                    case "pad": PadCommand(words); break;
                    case "click": PointerCommand(words, 2, go => PointerHost.Click(go)); break;
                    case "drag":
                        float dx = 0f, dy = 0f;
                        if (words.Length != 4 || !Number(words[2], out dx) || !Number(words[3], out dy)) { Error("usage: drag NAME DX DY"); break; }
                        PointerCommand(words, 4, go => PointerHost.Drag(go, dx, dy));
                        break;
                    case "scroll":
                        float s;
                        if (words.Length != 2 || !Number(words[1], out s)) { Error("usage: scroll DY"); break; }
                        InputHost.Scroll(s);
                        Frames(FramesAfterInput);
                        break;
                    case "wait":
                        float seconds;
                        if (words.Length != 2 || !Number(words[1], out seconds) || seconds < 0f) { Error("usage: wait SECONDS"); break; }
                        Frames(Math.Max(1, (int)Math.Round(seconds * 60f)));
                        break;
                    case "screen": PrintScreen(); break;
                    case "quit": stopped = true; break;
                    default: Error("unknown command: " + words[0]); break;
                }
            }
            catch (Exception e)
            {
                Engine.LogException(e, line);
            }
            output.Flush();
            return !Stopped;
        }

        private void Keys(string[] words, Action<Key> act)
        {
            if (words.Length < 2) { Error("usage: " + words[0] + " KEY..."); return; }
            var keys = new List<Key>();
            for (int i = 1; i < words.Length; i++)
            {
                Key k;
                if (!Enum.TryParse(words[i], true, out k) || k == Key.None || int.TryParse(words[i], out _)) { Error("unknown key: " + words[i]); return; }
                keys.Add(k);
            }
            foreach (Key k in keys) act(k);
            Frames(FramesAfterInput);
        }

        private void PadCommand(string[] words)
        {
            if (words.Length != 2) { Error("usage: pad CONTROL"); return; }
            string control = null;
            foreach (string c in PadControls)
                if (string.Equals(c, words[1], StringComparison.OrdinalIgnoreCase)) control = c;
            if (control == null) { Error("unknown pad control: " + words[1] + " (one of " + string.Join(", ", PadControls) + ")"); return; }
            InputHost.Pad(control);
            Frames(FramesAfterInput);
        }

        private void PointerCommand(string[] words, int count, Action<GameObject> act)
        {
            if (words.Length != count) { Error("usage: " + words[0] + (count == 2 ? " NAME" : " NAME DX DY")); return; }
            GameObject go = FindObject(words[1]);
            if (go == null) { Error("no active object named " + words[1]); return; }
            act(go);
            Frames(FramesAfterInput);
        }

        private static bool Number(string s, out float f)
        {
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out f);
        }

        private void Error(string message)
        {
            output.WriteLine("error: " + message);
        }

        // --- finding objects ---

        /// <summary>
        /// The active object with that name, or whose path ends with that "a/b" path; objects
        /// with a RectTransform (UI) first, then hierarchy order.
        /// </summary>
        public static GameObject FindObject(string name)
        {
            GameObject other = null;
            foreach (GameObject root in Engine.Roots())
            {
                foreach (GameObject go in Engine.Walk(root))
                {
                    if (!go.activeInHierarchy) continue;
                    string path = PathOf(go);
                    bool match = name.Contains("/") ? path == name || path.EndsWith("/" + name, StringComparison.Ordinal) : go.name == name;
                    if (!match) continue;
                    if (go.transform is RectTransform) return go;
                    if (other == null) other = go;
                }
            }
            return other;
        }

        /// <summary>Names from the root down, joined by '/'.</summary>
        public static string PathOf(GameObject go)
        {
            var parts = new List<string>();
            for (Transform t = go.transform; t != null; t = t.parent) parts.Insert(0, t.gameObject.name);
            return string.Join("/", parts);
        }

        // --- the screen ---

        public void PrintScreen()
        {
            output.Write(ScreenText());
            output.Flush();
        }

        /// <summary>
        /// What a person would see: the texts of active Text and TextMesh objects in hierarchy
        /// order (the selected object's marked with '>'; under a RectMask2D only the lines inside it),
        /// what OnGUI drew, the window mode and glow, and the audio playing.
        /// </summary>
        public string ScreenText()
        {
            var sb = new StringBuilder();
            sb.Append("--- screen: ").Append(Engine.SceneName).Append(", frame ").Append(Time.frameCount)
              .Append(", time ").Append(Time.unscaledTime.ToString("0.00", CultureInfo.InvariantCulture)).Append(" ---\n");

            EventSystem es = EventSystem.current;
            GameObject selected = es != null ? es.currentSelectedGameObject : null;
            if (selected != null) sb.Append("selected: ").Append(PathOf(selected)).Append('\n');

            var audio = new List<string>();
            string lastKey = null;
            // The window mode and the glow of the post-processing volumes.
            string display = "display: " + Screen.fullScreenMode;
            foreach (GameObject root in Engine.Roots())
            {
                foreach (GameObject go in Engine.Walk(root))
                {
                    if (!go.activeInHierarchy) continue;
                    string mark = selected != null && IsUnder(go, selected) ? "> " : "";
                    string text = TextOf(go);
                    if (text != null)
                    {
                        // UI texts side by side under one path (the words of a flowing line) read as one line;
                        // world labels (floaters, enemy counters) stay apart.
                        string key = mark + PathOf(go);
                        if (key == lastKey) sb.Length--;
                        else sb.Append(key).Append(':');
                        sb.Append(' ').Append(Clean(text)).Append('\n');
                        lastKey = go.GetComponent<TextMesh>() == null ? key : null;
                    }
                    foreach (Component c in go.components.ToArray())
                    {
                        string d = c is AudioSource src && !src.destroyed ? src.Describe() : null;
                        if (d != null) audio.Add("audio " + PathOf(go) + ": " + d);
                        if (c is Volume v && !v.destroyed && v.enabled && v.sharedProfile != null)
                            foreach (VolumeComponent vc in v.sharedProfile.components)
                                if (vc is Bloom b) display += ", bloom " + b.intensity.value.ToString("0.00", CultureInfo.InvariantCulture);
                    }
                }
            }
            foreach (string g in Engine.CollectGui()) sb.Append("gui: ").Append(Clean(g)).Append('\n');
            sb.Append(display).Append('\n');
            foreach (string a in audio) sb.Append(a).Append('\n');
            return sb.ToString();
        }

        private static bool IsUnder(GameObject go, GameObject ancestor)
        {
            for (Transform t = go.transform; t != null; t = t.parent)
                if (t.gameObject == ancestor) return true;
            return false;
        }

        // The visible text on the object: an enabled uGUI Text, or a TextMesh whose renderer is on.
        private static string TextOf(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
            {
                var t = c as UnityEngine.UI.Text;
                if (t == null || t.destroyed || !t.enabled || string.IsNullOrEmpty(t.text) || t.color.a <= 0f) continue;
                return Masked(t);
            }
            TextMesh tm = go.GetComponent<TextMesh>();
            if (tm != null && !string.IsNullOrEmpty(tm.text))
            {
                MeshRenderer r = go.GetComponent<MeshRenderer>();
                // A copy of its parent's text drawn behind it is that label's outline, not a second text.
                TextMesh over = go.transform.parent != null ? go.transform.parent.GetComponent<TextMesh>() : null;
                if (over != null && over.text == tm.text) return null;
                if (r == null || r.enabled) return tm.text;
            }
            return null;
        }

        // Under a RectMask2D only the lines whose middle lies inside the mask's rect are seen. The
        // lines run down from the top of the text's rect, TextGenerator.LineHeight x fontSize each.
        private static string Masked(UnityEngine.UI.Text t)
        {
            RectTransform mask = null;
            for (Transform p = t.transform.parent; p != null && mask == null; p = p.parent)
            {
                var m = p.GetComponent<UnityEngine.UI.RectMask2D>();
                if (m != null && m.enabled) mask = p as RectTransform;
            }
            if (mask == null || t.rectTransform == null) return t.text;
            var box = new Vector3[4];
            var view = new Vector3[4];
            t.rectTransform.GetWorldCorners(box);
            mask.GetWorldCorners(view);
            float line = TextGenerator.LineHeight * t.fontSize * t.rectTransform.lossyScale.y;
            List<string> lines = t.cachedTextGenerator.Layout(t.text, t.GetGenerationSettings(new Vector2(t.GetPixelAdjustedRect().width, 0f)));
            var shown = new List<string>();
            for (int i = 0; i < lines.Count; i++)
            {
                float mid = box[1].y - (i + 0.5f) * line;
                if (mid <= view[1].y && mid >= view[0].y) shown.Add(lines[i]);
            }
            return shown.Count > 0 ? string.Join("\n", shown) : null;
        }

        private static readonly Regex RichTag = new Regex(@"</?(b|i|color|size|material|quad)(=[^>]*)?>", RegexOptions.IgnoreCase);

        /// <summary>Rich-text tags removed, line breaks shown as " | ".</summary>
        public static string Clean(string text)
        {
            text = RichTag.Replace(text, "");
            return text.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", " | ");
        }
    }
}
