// Stand-in for the Unity engine (not Unity's code): the object registry, the message calls and
// the frame loop the console player drives. Internal: only the player and the tests use it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    internal static class Engine
    {
        /// <summary>The object a component being constructed belongs to (read by Component's constructor).</summary>
        internal static GameObject constructingOwner;
        /// <summary>Root transforms in hierarchy order.</summary>
        internal static readonly List<Transform> roots = new List<Transform>();
        /// <summary>Set by Application.Quit.</summary>
        internal static bool QuitRequested;
        /// <summary>Where log lines and errors go.</summary>
        internal static TextWriter Output = Console.Out;

        private static readonly List<MonoBehaviour> scripts = new List<MonoBehaviour>();
        private static bool scriptsUnsorted, scriptsHaveDead;
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<Timer> invokes = new List<Timer>();
        private static readonly List<Timer> destroyTimers = new List<Timer>();
        private static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        private static readonly Dictionary<Type, MessageMethods> methodCache = new Dictionary<Type, MessageMethods>();
        private static readonly List<string> guiLines = new List<string>();
        private static bool inGui;
        private static string pendingScene;
        /// <summary>The last scene loaded.</summary>
        internal static string SceneName = "";

        private sealed class Timer
        {
            internal double due;
            internal Object target;
            internal MethodInfo method;
        }

        // --- boot and scenes ---

        /// <summary>Resets all engine state: destroys every object, restarts time, loads the prefs of the folder.</summary>
        internal static void Boot(string persistentDataPath, bool development)
        {
            foreach (Transform t in roots.ToArray()) DestroyNow(t.gameObject);
            roots.Clear();
            scripts.Clear();
            coroutines.Clear();
            invokes.Clear();
            destroyTimers.Clear();
            scenes.Clear();
            guiLines.Clear();
            inGui = false;
            pendingScene = null;
            SceneName = "";
            scriptsUnsorted = scriptsHaveDead = false;
            QuitRequested = false;
            Time.Reset();
            // The random seed is reset to 0 on every boot, so runs repeat, whereas Unity starts
            // from a varying seed.
            Random.Seed(0);
            Debug.development = development;
            Application.persistentPath = persistentDataPath;
            Screen.Reset();
            QualitySettings.vSyncCount = 1;
            Resources.ClearCache();
            PlayerPrefs.Load(persistentDataPath);
            Guard(UnityEngine.InputSystem.InputHost.Reset, "InputHost.Reset");
        }

        internal static void RegisterScene(string name, Action build)
        {
            scenes[name] = build;
        }

        internal static void RequestScene(string name)
        {
            pendingScene = name;
        }

        /// <summary>Destroys every object not kept by DontDestroyOnLoad, then builds the scene.</summary>
        internal static void LoadSceneNow(string name)
        {
            Action build;
            if (name == null || !scenes.TryGetValue(name, out build))
            {
                Log("error: Scene '" + name + "' couldn't be loaded because it has not been added to the build settings");
                return;
            }
            foreach (Transform t in roots.ToArray())
            {
                GameObject go = t.gameObject;
                if (!go.keepOnLoad && (go.hideFlags & HideFlags.DontSave) == 0) DestroyNow(go);
            }
            Time.levelLoadTime = Time.timeValue;
            SceneName = name;
            try { build(); }
            catch (Exception e) { LogException(e, "scene " + name); }
        }

        /// <summary>Calls the [RuntimeInitializeOnLoadMethod] statics of the assembly, BeforeSceneLoad first.</summary>
        internal static void RunRuntimeInitializers(Assembly asm)
        {
            var before = new List<MethodInfo>();
            var after = new List<MethodInfo>();
            Type[] types;
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types; }
            foreach (Type t in types)
            {
                if (t == null) continue;
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (a == null || m.GetParameters().Length != 0) continue;
                    (a.loadType == RuntimeInitializeLoadType.BeforeSceneLoad ? before : after).Add(m);
                }
            }
            // Any method not marked BeforeSceneLoad runs straight after those, with no scene
            // loaded in between, unlike Unity, which runs AfterSceneLoad methods only once the
            // first scene has loaded.
            before.AddRange(after);
            foreach (MethodInfo m in before)
            {
                try { m.Invoke(null, null); }
                catch (Exception e) { LogException(e, m.DeclaringType.FullName + "." + m.Name); }
            }
        }

        /// <summary>Root objects in hierarchy order (hidden ones left out).</summary>
        internal static IEnumerable<GameObject> Roots()
        {
            foreach (Transform t in roots.ToArray())
                if (!t.destroyed && (t.gameObject.hideFlags & HideFlags.HideInHierarchy) == 0) yield return t.gameObject;
        }

        /// <summary>The object and all below it, parents before children, in sibling order.</summary>
        internal static IEnumerable<GameObject> Walk(GameObject go)
        {
            if (go == null) yield break;
            yield return go;
            foreach (Transform c in go.transform.children.ToArray())
                foreach (GameObject d in Walk(c.gameObject)) yield return d;
        }

        /// <summary>Components (or GameObjects) of a type on objects active in the hierarchy, in hierarchy order.</summary>
        internal static IEnumerable<Object> FindActive(Type type)
        {
            foreach (Transform r in roots.ToArray())
            {
                foreach (GameObject go in Walk(r.gameObject))
                {
                    if (go.destroyed || !go.activeInHierarchy) continue;
                    if (type.IsInstanceOfType(go)) { yield return go; continue; }
                    foreach (Component c in go.components.ToArray())
                        if (!c.destroyed && type.IsInstanceOfType(c)) yield return c;
                }
            }
        }

        internal static void AddRoot(GameObject go)
        {
            roots.Add(go.transform);
        }

        // --- the frame ---

        /// <summary>Runs one frame of 1/60 s.</summary>
        internal static void Frame()
        {
            Guard(UnityEngine.InputSystem.InputHost.BeginFrame, "InputHost.BeginFrame");
            Time.Advance();

            TidyScripts();
            foreach (MonoBehaviour mb in scripts.ToArray())
            {
                if (mb.started || !mb.ActiveAndEnabled) continue;
                mb.started = true;
                CallStart(mb);
            }
            foreach (MonoBehaviour mb in scripts.ToArray())
                if (mb.started && mb.ActiveAndEnabled) Call(mb.messages.update, mb, "Update");
            ResumeCoroutines();
            RunInvokes();
            foreach (MonoBehaviour mb in scripts.ToArray())
                if (mb.started && mb.ActiveAndEnabled) Call(mb.messages.lateUpdate, mb, "LateUpdate");

            foreach (Timer t in destroyTimers.ToArray())
            {
                if (t.due > Time.timeValue) continue;
                destroyTimers.Remove(t);
                DestroyNow(t.target);
            }

            Guard(UnityEngine.UI.Graphic.RebuildDirty, "Graphic.RebuildDirty");
            Guard(() => AudioSource.AdvanceAll(Time.unscaledDeltaTime), "AudioSource.AdvanceAll");

            if (pendingScene != null)
            {
                string name = pendingScene;
                pendingScene = null;
                LoadSceneNow(name);
            }
            PlayerPrefs.SaveIfChanged();
        }

        private static void TidyScripts()
        {
            if (scriptsHaveDead)
            {
                scripts.RemoveAll(s => s.destroyed);
                scriptsHaveDead = false;
            }
            if (scriptsUnsorted)
            {
                // Scripts with the same execution order run in creation order (id), a fixed order
                // that Unity does not promise.
                scripts.Sort((a, b) => a.messages.order != b.messages.order ? a.messages.order.CompareTo(b.messages.order) : a.id.CompareTo(b.id));
                scriptsUnsorted = false;
            }
        }

        /// <summary>Clears the GUI buffer, calls OnGUI on active scripts and returns what GUI.Label drew.</summary>
        internal static List<string> CollectGui()
        {
            // OnGUI runs once per call here, only to gather GUI.Label text, whereas Unity calls it
            // several times a frame, once per GUI event such as Layout and Repaint.
            guiLines.Clear();
            TidyScripts();
            inGui = true;
            try
            {
                foreach (MonoBehaviour mb in scripts.ToArray())
                    if (mb.messages.onGui != null && mb.ActiveAndEnabled) Call(mb.messages.onGui, mb, "OnGUI");
            }
            finally { inGui = false; }
            return new List<string>(guiLines);
        }

        internal static void GuiLabel(string text)
        {
            if (inGui && !string.IsNullOrEmpty(text)) guiLines.Add(text);
        }

        // --- components ---

        internal static Component Construct(Type type, GameObject owner)
        {
            GameObject previous = constructingOwner;
            constructingOwner = owner;
            try
            {
                Component c = (Component)Activator.CreateInstance(type, true);
                return c;
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                throw e.InnerException;
            }
            finally { constructingOwner = previous; }
        }

        internal static Component AddComponent(GameObject go, Type type)
        {
            if (go == null || type == null) return null;
            if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
            {
                Log("error: AddComponent asking for invalid type " + type.FullName);
                return null;
            }
            if (type == typeof(Transform)) return go.transform;
            if (type == typeof(RectTransform) || (NeedsRect(type) && !(go.transform is RectTransform)))
            {
                RectTransform rt = ToRect(go);
                if (type == typeof(RectTransform)) return rt;
            }
            if (type == typeof(TextMesh) && go.GetComponent<MeshRenderer>() == null) AddComponent(go, typeof(MeshRenderer));

            Component c = Construct(type, go);
            go.components.Add(c);
            if (c is MonoBehaviour mb)
            {
                mb.messages = MessagesFor(mb);
                scripts.Add(mb);
                scriptsUnsorted = true;
                if (go.activeInHierarchy)
                {
                    Awake(mb);
                    if (mb.enabled && go.activeInHierarchy && !mb.destroyed) Enable(mb);
                }
            }
            return c;
        }

        // uGUI parts need a RectTransform, as Unity's RequireComponent makes them.
        private static readonly string[] rectTypes =
        {
            "UnityEngine.Canvas", "UnityEngine.UI.Graphic", "UnityEngine.UI.Selectable", "UnityEngine.UI.LayoutGroup",
            "UnityEngine.UI.CanvasScaler", "UnityEngine.UI.LayoutElement", "UnityEngine.UI.ContentSizeFitter",
            "UnityEngine.UI.RectMask2D", "UnityEngine.UI.GraphicRaycaster",
        };

        private static bool NeedsRect(Type type)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                if (Array.IndexOf(rectTypes, t.FullName) >= 0) return true;
            return false;
        }

        // Swaps the object's plain Transform for a RectTransform in the same place.
        private static RectTransform ToRect(GameObject go)
        {
            if (go.transform is RectTransform existing) return existing;
            Transform old = go.transform;
            var rt = (RectTransform)Construct(typeof(RectTransform), go);
            List<Transform> siblings = old.Siblings;
            int index = siblings.IndexOf(old);
            rt.parentField = old.parentField;
            if (index >= 0) siblings[index] = rt;
            foreach (Transform child in old.children)
            {
                child.parentField = rt;
                rt.children.Add(child);
            }
            old.children.Clear();
            rt.localPositionField = old.localPositionField;
            rt.localRotationField = old.localRotationField;
            rt.localScaleField = old.localScaleField;
            go.transformField = rt;
            go.components[go.components.IndexOf(old)] = rt;
            old.destroyed = true;
            return rt;
        }

        // --- messages ---

        internal sealed class Messages
        {
            /// <summary>
            /// Only these messages are looked up and bound, so the frame loop never calls a
            /// script's FixedUpdate, unlike Unity, which calls it on its fixed timestep.
            /// </summary>
            internal Action awake, onEnable, start, update, lateUpdate, onDisable, onDestroy, onGui;
            internal Func<IEnumerator> startRoutine;
            internal int order;
        }

        private sealed class MessageMethods
        {
            internal MethodInfo awake, onEnable, start, update, lateUpdate, onDisable, onDestroy, onGui;
            internal int order;
        }

        private static MessageMethods MethodsFor(Type type)
        {
            MessageMethods m;
            if (methodCache.TryGetValue(type, out m)) return m;
            m = new MessageMethods
            {
                awake = FindMethod(type, "Awake"),
                onEnable = FindMethod(type, "OnEnable"),
                start = FindMethod(type, "Start"),
                update = FindMethod(type, "Update"),
                lateUpdate = FindMethod(type, "LateUpdate"),
                onDisable = FindMethod(type, "OnDisable"),
                onDestroy = FindMethod(type, "OnDestroy"),
                onGui = FindMethod(type, "OnGUI"),
            };
            var order = type.GetCustomAttribute<DefaultExecutionOrder>(true);
            m.order = order == null ? 0 : order.order;
            methodCache[type] = m;
            return m;
        }

        // The most derived parameterless instance method of that name, below MonoBehaviour.
        internal static MethodInfo FindMethod(Type type, string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, flags, null, Type.EmptyTypes, null);
                if (m != null && !m.ContainsGenericParameters) return m;
            }
            return null;
        }

        private static Messages MessagesFor(MonoBehaviour mb)
        {
            MessageMethods m = MethodsFor(mb.GetType());
            var msg = new Messages
            {
                awake = Bind(m.awake, mb),
                onEnable = Bind(m.onEnable, mb),
                update = Bind(m.update, mb),
                lateUpdate = Bind(m.lateUpdate, mb),
                onDisable = Bind(m.onDisable, mb),
                onDestroy = Bind(m.onDestroy, mb),
                onGui = Bind(m.onGui, mb),
                order = m.order,
            };
            if (m.start != null)
            {
                if (typeof(IEnumerator).IsAssignableFrom(m.start.ReturnType))
                    msg.startRoutine = (Func<IEnumerator>)m.start.CreateDelegate(typeof(Func<IEnumerator>), mb);
                else msg.start = Bind(m.start, mb);
            }
            return msg;
        }

        private static Action Bind(MethodInfo m, object target)
        {
            if (m == null) return null;
            if (m.ReturnType == typeof(void)) return (Action)m.CreateDelegate(typeof(Action), target);
            return () => m.Invoke(target, null);
        }

        private static void Awake(MonoBehaviour mb)
        {
            if (mb.awoken) return;
            mb.awoken = true;
            Call(mb.messages.awake, mb, "Awake");
        }

        private static void Enable(MonoBehaviour mb)
        {
            if (mb.enableSent) return;
            mb.enableSent = true;
            Call(mb.messages.onEnable, mb, "OnEnable");
        }

        private static void Disable(MonoBehaviour mb)
        {
            if (!mb.enableSent) return;
            mb.enableSent = false;
            Call(mb.messages.onDisable, mb, "OnDisable");
        }

        private static void CallStart(MonoBehaviour mb)
        {
            if (mb.messages.startRoutine != null)
            {
                IEnumerator routine = null;
                try { routine = mb.messages.startRoutine(); }
                catch (Exception e) { LogException(e, mb.GetType().FullName + ".Start"); }
                if (routine != null) StartCoroutine(mb, routine);
            }
            else Call(mb.messages.start, mb, "Start");
        }

        /// <summary>Calls a message, logging what it throws instead of passing it on.</summary>
        internal static void Call(Action message, Object target, string method)
        {
            if (message == null) return;
            try { message(); }
            catch (Exception e) { LogException(e, target.GetType().FullName + "." + method); }
        }

        private static void Guard(Action action, string what)
        {
            try { action(); }
            catch (Exception e) { LogException(e, what); }
        }

        internal static void EnabledChanged(Behaviour b)
        {
            MonoBehaviour mb = b as MonoBehaviour;
            if (mb == null || mb.destroyed || mb.messages == null || !mb.gameObject.activeInHierarchy) return;
            if (mb.enabled) { Awake(mb); Enable(mb); }
            else Disable(mb);
        }

        /// <summary>Sends OnEnable (after Awake) or OnDisable through the object and its children.</summary>
        internal static void ActiveChanged(GameObject go, bool active)
        {
            foreach (GameObject o in Walk(go))
            {
                // OnDisable is sent once at most (enableSent), so the inactive parts below need no skipping.
                if (active && !o.activeInHierarchy) continue;
                foreach (Component c in o.components.ToArray())
                {
                    MonoBehaviour mb = c as MonoBehaviour;
                    if (mb == null || mb.destroyed || mb.messages == null) continue;
                    if (active)
                    {
                        if (!o.activeInHierarchy) break;
                        Awake(mb);
                        if (mb.enabled && o.activeInHierarchy && !mb.destroyed) Enable(mb);
                    }
                    else Disable(mb);
                }
            }
            // A deactivated object's coroutines stop, as in Unity.
            if (!active)
                foreach (Coroutine co in coroutines)
                    if (!co.owner.gameObject.activeInHierarchy) co.done = true;
        }

        // --- destroy ---

        internal static void DestroyLater(Object obj, float t)
        {
            destroyTimers.Add(new Timer { due = Time.timeValue + t, target = obj });
        }

        internal static void DestroyNow(Object obj)
        {
            if ((object)obj == null || obj.destroyed) return;
            if (obj is GameObject go) { DestroyObject(go); return; }
            if (obj is Transform) { Log("error: Destroying the transform component is not allowed."); return; }
            if (obj is Component c)
            {
                if (c is MonoBehaviour mb && mb.messages != null)
                {
                    Disable(mb);
                    if (mb.awoken) Call(mb.messages.onDestroy, mb, "OnDestroy");
                    scriptsHaveDead = true;
                }
                c.destroyed = true;
                if (c.gameObject != null) c.gameObject.components.Remove(c);
                return;
            }
            obj.destroyed = true;
        }

        private static void DestroyObject(GameObject go)
        {
            if (go.dying) return;
            var all = new List<GameObject>(Walk(go));
            foreach (GameObject o in all) o.dying = true;
            foreach (GameObject o in all)
                foreach (Component c in o.components.ToArray())
                    if (c is MonoBehaviour mb && mb.messages != null) Disable(mb);
            foreach (GameObject o in all)
                foreach (Component c in o.components.ToArray())
                    if (c is MonoBehaviour mb && mb.messages != null && mb.awoken) Call(mb.messages.onDestroy, mb, "OnDestroy");
            foreach (GameObject o in Walk(go))
            {
                o.destroyed = true;
                foreach (Component c in o.components) c.destroyed = true;
            }
            go.transform.Siblings.Remove(go.transform);
            scriptsHaveDead = true;
        }

        // --- coroutines and Invoke ---

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) return null;
            if (owner == null || !owner.gameObject.activeInHierarchy)
            {
                Log("error: Coroutine couldn't be started because the game object is inactive");
                return null;
            }
            var co = new Coroutine { owner = owner, startFrame = Time.frames };
            co.stack.Push(routine);
            Step(co);
            if (!co.done) coroutines.Add(co);
            return co;
        }

        // Runs the coroutine to its next yield.
        private static void Step(Coroutine co)
        {
            while (co.stack.Count > 0)
            {
                IEnumerator top = co.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    LogException(e, co.owner.GetType().FullName + " coroutine");
                    co.done = true;
                    return;
                }
                if (!moved) { co.stack.Pop(); continue; }
                object current = top.Current;
                if (current is IEnumerator nested) { co.stack.Push(nested); continue; }
                // Any yielded value that is neither an IEnumerator nor a Coroutine resumes on the
                // next frame, whatever its type, whereas Unity gives yield instructions such as
                // WaitForEndOfFrame or WaitForFixedUpdate their own timing.
                co.waitFor = current as Coroutine;
                return;
            }
            co.done = true;
        }

        private static void ResumeCoroutines()
        {
            foreach (Coroutine co in coroutines.ToArray())
            {
                if (co.done || co.startFrame == Time.frames) continue;
                if (co.owner.destroyed || !co.owner.gameObject.activeInHierarchy) { co.done = true; continue; }
                if (co.waitFor != null && !co.waitFor.done) continue;
                co.waitFor = null;
                Step(co);
            }
            coroutines.RemoveAll(c => c.done);
        }

        internal static void Invoke(MonoBehaviour owner, string methodName, float time)
        {
            MethodInfo m = methodName == null ? null : FindMethod(owner.GetType(), methodName);
            if (m == null)
            {
                Log("error: Trying to Invoke method: " + owner.GetType().Name + "." + methodName + " couldn't be called.");
                return;
            }
            invokes.Add(new Timer { due = Time.timeValue + time, target = owner, method = m });
        }

        private static void RunInvokes()
        {
            foreach (Timer t in invokes.ToArray())
            {
                if (t.due > Time.timeValue) continue;
                invokes.Remove(t);
                if (t.target.destroyed) continue;
                MethodInfo m = t.method;
                Object target = t.target;
                Call(() =>
                {
                    try { m.Invoke(target, null); }
                    catch (TargetInvocationException e) when (e.InnerException != null) { throw e.InnerException; }
                }, target, m.Name);
            }
        }

        // --- log ---

        internal static void Log(string line)
        {
            Output.WriteLine(line);
        }

        /// <summary>Prints an exception as Unity's console would: type, message, where, and the first stack lines.</summary>
        internal static void LogException(Exception e, string where)
        {
            if (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
            Log("error: " + e.GetType().Name + ": " + e.Message + " (in " + where + ")");
            if (e.StackTrace == null) return;
            // At most three stack lines are printed, with engine and reflection frames dropped,
            // while Unity's console shows the whole trace.
            int n = 0;
            foreach (string line in e.StackTrace.Split('\n'))
            {
                string l = line.Trim();
                if (l.Length == 0 || l.Contains("UnityEngine.Engine.") || l.Contains(" System.Reflection.") || l.Contains(" System.RuntimeMethodHandle.")) continue;
                Log("  " + l);
                if (++n == 3) break;
            }
        }
    }
}
