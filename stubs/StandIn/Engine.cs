// Stand-in driver for the engine (not part of Unity or BepInEx): Frames runs the frame loop of the UnityEngine
// stand-ins (Awake/Start/Update/LateUpdate/OnGUI/OnDestroy, coroutines, Invoke), Keys presses keys, Gui records
// and answers the immediate-mode GUI, Log collects log lines, Plugins loads a plug-in as the chainloader would,
// Sync sets this process's ServerSync role.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static partial class Frames
    {
        private sealed class Routine
        {
            public MonoBehaviour Owner;
            public readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
            public Coroutine Handle;
            public IEnumerator Root;
            public float ResumeAt;
            public bool EndOfFrame;
            public Routine WaitingOn;
            public CustomYieldInstruction WaitingFor;
            public bool Done;
        }

        private sealed class Scheduled
        {
            public MonoBehaviour Owner;
            public string Method;
            public float Due, Repeat;
        }

        internal static readonly List<GameObject> LiveObjects = new List<GameObject>();
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly List<Routine> s_routines = new List<Routine>();
        private static readonly List<Scheduled> s_scheduled = new List<Scheduled>();
        private static readonly List<(Object obj, float at)> s_pendingDestroy = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>One frame: time advances by dt, then Start, Update, coroutines, Invoke, LateUpdate, OnGUI, end of frame.</summary>
        public static void Step(float dt = 0.02f)
        {
            try
            {
                Time.deltaTime = dt;
                Time.time += dt;
                // Time here advances by the stepped dt, not by the wall clock as Unity's
                // realtimeSinceStartup does, so Advance(1f) moves it by exactly 1 second however
                // long the run takes.
                Time.realtimeSinceStartup += dt;
                Time.frameCount++;
                Input.s_down.Clear();
                Input.s_down.UnionWith(Keys.s_pending);
                Keys.s_pending.Clear();

                foreach (MonoBehaviour mb in s_behaviours.ToList())
                    if (!mb.m_started && mb.isActiveAndEnabled) { mb.m_started = true; Call(mb, "Start"); }
                ForEachRunning("Update");
                foreach (Routine r in s_routines.ToList()) if (!r.EndOfFrame && Ready(r)) Resume(r);
                RunScheduled();
                ForEachRunning("LateUpdate");
                // OnGUI runs once per frame with a single event, while Unity calls it at least
                // twice a frame (a Layout pass, then Repaint) and again for each input event.
                Gui.Frame(() => ForEachRunning("OnGUI"));
                foreach (Routine r in s_routines.ToList()) if (r.EndOfFrame && !r.Done && Alive(r)) { r.EndOfFrame = false; Resume(r); }
            }
            finally
            {
                Input.s_down.Clear();
                FlushDestroys();
            }
        }

        /// <summary>Steps frames of at most `step` seconds until `seconds` have passed.</summary>
        public static void Advance(float seconds, float step = 0.1f)
        {
            for (float left = seconds; left > 1e-6f; left -= step) Step(Math.Min(step, left));
        }

        /// <summary>Leaving a world for the menu: destroys every object not kept by DontDestroyOnLoad.</summary>
        public static void LoadScene()
        {
            // This destroys the objects at once, during this call, while Unity's
            // SceneManager.LoadScene replaces the scene only in the next frame.
            foreach (GameObject go in LiveObjects.ToList())
                if (!go.m_dontDestroyOnLoad && go.transform.parent == null) DestroyNow(go);
        }

        private static void ForEachRunning(string method)
        {
            foreach (MonoBehaviour mb in s_behaviours.ToList())
                if (mb.m_started && mb.isActiveAndEnabled) Call(mb, method);
        }

        /// <summary>Calls a parameterless method by name (any visibility) if the type has it; exceptions are logged.</summary>
        internal static object Call(MonoBehaviour mb, string method)
        {
            Type type = mb.GetType();
            if (!s_methods.TryGetValue((type, method), out MethodInfo mi))
            {
                for (Type t = type; t != null && mi == null; t = t.BaseType)
                    mi = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                s_methods[(type, method)] = mi;
            }
            if (mi == null) return null;
            try { return mi.Invoke(mb, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
        }

        // ---- lifecycle hooks called by the UnityEngine stand-ins ----

        internal static void Added(Component c)
        {
            if (c is MonoBehaviour mb) s_behaviours.Add(mb);
            if (c.gameObject.activeInHierarchy) Wake(c);
        }

        private static void Wake(Component c)
        {
            if (!(c is MonoBehaviour mb) || mb.m_destroyed) return;
            if (!mb.m_awoken) { mb.m_awoken = true; Call(mb, "Awake"); }
            if (mb.m_enabled && !mb.m_destroyed) Call(mb, "OnEnable");
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (!(b is MonoBehaviour mb) || !mb.m_awoken || !b.gameObject.activeInHierarchy) return;
            Call(mb, b.m_enabled ? "OnEnable" : "OnDisable");
        }

        internal static void ActiveChanged(GameObject go, bool wasActive)
        {
            bool now = go.activeInHierarchy;
            if (now == wasActive) return;
            foreach (Component c in Hierarchy(go).SelectMany(g => g.m_components).ToList())
            {
                if (!(c is MonoBehaviour mb)) continue;
                if (now) Wake(mb);
                else
                {
                    if (mb.m_enabled && mb.m_awoken) Call(mb, "OnDisable");
                    s_routines.RemoveAll(r => r.Owner == mb);
                }
            }
        }

        private static IEnumerable<GameObject> Hierarchy(GameObject go)
            => new[] { go }.Concat(go.transform.m_children.ToList().SelectMany(t => Hierarchy(t.gameObject)));

        internal static void Destroy(Object obj, float t)
        {
            // As in Unity, the object goes at the end of the (next) frame, so the caller still sees it alive.
            if (!Object.IsNull(obj)) s_pendingDestroy.Add((obj, Time.time + t));
        }

        private static void FlushDestroys()
        {
            foreach (var d in s_pendingDestroy.ToList())
                if (d.at <= Time.time) { s_pendingDestroy.Remove(d); DestroyNow(d.obj); }
        }

        internal static void DestroyNow(Object obj)
        {
            if (Object.IsNull(obj)) return;
            if (obj is Transform) throw new InvalidOperationException("Destroying the transform component is not permitted.");
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.m_children.ToList()) DestroyNow(child.gameObject);
                foreach (Component c in go.m_components.ToList()) if (!(c is Transform)) DestroyNow(c);
                go.transform.m_parent?.m_children.Remove(go.transform);
                go.transform.m_destroyed = true;
                go.m_destroyed = true;
                LiveObjects.Remove(go);
                return;
            }
            if (obj is MonoBehaviour mb)
            {
                bool active = mb.m_awoken && mb.gameObject.activeInHierarchy;
                if (active && mb.m_enabled) Call(mb, "OnDisable");
                if (active) Call(mb, "OnDestroy");
                s_behaviours.Remove(mb);
                s_routines.RemoveAll(r => r.Owner == mb);
                s_scheduled.RemoveAll(s => s.Owner == mb);
            }
            if (obj is Component comp) comp.gameObject?.m_components.Remove(comp);
            obj.m_destroyed = true;
        }

        // ---- Instantiate ----

        /// <summary>
        /// Copies a GameObject hierarchy as Unity does: engine components copy all their state, scripts their public and
        /// [SerializeField] fields; lists, arrays and [Serializable] classes are copied deeply; references into the copied
        /// hierarchy point at the copies. Awake/OnEnable run once the whole copy exists.
        /// </summary>
        internal static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (Object.IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) return original.CloneAsset();

            var map = new Dictionary<object, object>(new SameObject());
            var made = new List<(Component from, Component to)>();
            GameObject copy = CopyTree(source, map, made);
            copy.name = source.name + "(Clone)";
            foreach (var (from, to) in made) CopyFields(from, to, map);

            copy.transform.localScale = source.transform.localScale;
            if (parent != null) copy.transform.SetParent(parent, false);
            if (position.HasValue) { copy.transform.position = position.Value; copy.transform.rotation = rotation ?? Quaternion.identity; }
            else if (parent != null && worldSpace) { copy.transform.position = source.transform.position; copy.transform.rotation = source.transform.rotation; }
            else { copy.transform.localPosition = source.transform.localPosition; copy.transform.localRotation = source.transform.localRotation; }

            foreach (var (_, to) in made)
            {
                if (to is MonoBehaviour mb) s_behaviours.Add(mb);
                if (!to.m_destroyed && to.gameObject.activeInHierarchy) Wake(to);
            }
            return original is GameObject ? copy : (Object)map[original];
        }

        private static GameObject CopyTree(GameObject src, Dictionary<object, object> map, List<(Component, Component)> made)
        {
            var go = new GameObject(src.name) { layer = src.layer, tag = src.tag };
            go.m_active = src.m_active;
            map[src] = go;
            map[src.transform] = go.transform;
            foreach (Component c in src.m_components)
            {
                if (c is Transform || Object.IsNull(c)) continue;
                var to = (Component)Activator.CreateInstance(c.GetType(), true);
                to.m_gameObject = go;
                go.m_components.Add(to);
                map[c] = to;
                made.Add((c, to));
            }
            foreach (Transform child in src.transform.m_children)
            {
                GameObject cc = CopyTree(child.gameObject, map, made);
                cc.transform.m_parent = go.transform;
                go.transform.m_children.Add(cc.transform);
                cc.transform.localPosition = child.localPosition;
                cc.transform.localRotation = child.localRotation;
                cc.transform.localScale = child.localScale;
            }
            return go;
        }

        private static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                bool engine = t.Namespace != null && t.Namespace.StartsWith("UnityEngine");
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly && !engine || f.IsNotSerialized || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    if (f.Name == "m_gameObject" || f.Name == "m_components" || f.Name == "m_children" || f.Name == "m_parent") continue;
                    if (!engine && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    if (!engine && !Serializable(f.FieldType)) continue;
                    f.SetValue(to, CopyValue(f.GetValue(from), map));
                }
            }
        }

        private static bool Serializable(Type t)
            => t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsValueType || typeof(Object).IsAssignableFrom(t)
               || (t.IsArray && Serializable(t.GetElementType()))
               || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) && Serializable(t.GetGenericArguments()[0]))
               || (t.IsClass && t.IsSerializable && !t.IsGenericType);

        private static object CopyValue(object value, Dictionary<object, object> map)
        {
            switch (value)
            {
                // A null field stays null in the copy; Unity's serializer keeps no null for
                // strings, arrays, lists or [Serializable] class fields and gives the copy an
                // empty string, an empty collection or a new instance instead.
                case null: return null;
                case string _: return value;
                case Object o: return map.TryGetValue(o, out object mapped) ? mapped : o;
                case Array a:
                    Array arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) arr.SetValue(CopyValue(a.GetValue(i), map), i);
                    return arr;
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var copy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) copy.Add(CopyValue(item, map));
                    return copy;
            }
            Type t = value.GetType();
            if (t.IsPrimitive || t.IsEnum || !t.IsSerializable || t.Namespace?.StartsWith("System") == true) return value;
            // Through map, an instance shared by two fields stays shared in the copy; Unity's
            // serializer (without SerializeReference) gives each field a separate copy.
            if (map.TryGetValue(value, out object done)) return done;
            object clone = t.IsValueType ? value : Activator.CreateInstance(t, true);
            if (!t.IsValueType) map[value] = clone;
            CopyFields(value, clone, map);
            return clone;
        }

        private sealed class SameObject : IEqualityComparer<object>
        {
            public new bool Equals(object x, object y) => ReferenceEquals(x, y);
            public int GetHashCode(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var r = new Routine { Owner = owner, Handle = new Coroutine(), Root = routine };
            r.Stack.Push(routine);
            s_routines.Add(r);
            Resume(r);
            return r.Handle;
        }

        internal static void StopCoroutine(MonoBehaviour owner, Coroutine handle, IEnumerator routine)
        {
            foreach (Routine r in s_routines.Where(r => r.Owner == owner && (handle == null && routine == null || r.Handle == handle || r.Root == routine)).ToList())
            {
                r.Done = true;
                s_routines.Remove(r);
            }
        }

        private static bool Alive(Routine r) => !r.Done && !Object.IsNull(r.Owner) && r.Owner.gameObject.activeInHierarchy;

        private static bool Ready(Routine r)
        {
            if (!Alive(r)) return false;
            if (r.WaitingOn != null) { if (!r.WaitingOn.Done) return false; r.WaitingOn = null; }
            if (r.WaitingFor != null) { if (r.WaitingFor.keepWaiting) return false; r.WaitingFor = null; }
            return Time.time >= r.ResumeAt;
        }

        /// <summary>Runs the routine to its next yield and records what it waits for.</summary>
        private static void Resume(Routine r)
        {
            while (r.Stack.Count > 0)
            {
                IEnumerator top = r.Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); more = false; r.Stack.Clear(); }
                if (r.Done) return;
                if (!more) { if (r.Stack.Count > 0) r.Stack.Pop(); continue; }
                switch (top.Current)
                {
                    case WaitForSeconds w: r.ResumeAt = Time.time + w.m_Seconds; return;
                    case WaitForEndOfFrame _: r.EndOfFrame = true; return;
                    case Coroutine c:
                        r.WaitingOn = s_routines.FirstOrDefault(x => x.Handle == c);
                        if (r.WaitingOn != null && !r.WaitingOn.Done) return;
                        r.WaitingOn = null;
                        continue;
                    case CustomYieldInstruction y: r.WaitingFor = y; return;
                    case IEnumerator nested: r.Stack.Push(nested); continue;
                    default: r.ResumeAt = Time.time + 1e-6f; return;
                }
            }
            r.Done = true;
            s_routines.Remove(r);
        }

        // ---- Invoke / InvokeRepeating ----

        internal static void Schedule(MonoBehaviour owner, string method, float time, float repeat)
            => s_scheduled.Add(new Scheduled { Owner = owner, Method = method, Due = Time.time + Math.Max(time, 0f), Repeat = repeat });

        private static void RunScheduled()
        {
            foreach (Scheduled s in s_scheduled.OrderBy(x => x.Due).ToList())
            {
                if (s.Due > Time.time || !s_scheduled.Contains(s)) continue;
                if (Object.IsNull(s.Owner)) { s_scheduled.Remove(s); continue; }
                if (s.Repeat > 0f) s.Due += s.Repeat; else s_scheduled.Remove(s);
                if (s.Owner.isActiveAndEnabled) Call(s.Owner, s.Method);
            }
        }
    }

    public static partial class Keys
    {
        internal static readonly HashSet<KeyCode> s_pending = new HashSet<KeyCode>();
        /// <summary>Input.GetKeyDown(key) is true during the next frame.</summary>
        public static void Press(KeyCode key) => s_pending.Add(key);
    }

    public static partial class Log
    {
        public static List<string> Lines { get; } = new List<string>();
        /// <summary>When true, lines are only collected, not printed.</summary>
        public static bool Quiet { get; set; }

        internal static void Write(string level, string source, object data)
        {
            string line = "[" + level.PadRight(7) + ":" + source.PadLeft(10) + "] " + data;
            Lines.Add(line);
            if (!Quiet) System.Console.WriteLine(line);
        }
    }

    public static partial class Plugins
    {
        /// <summary>As the chainloader: a GameObject that is kept across scenes, the plug-in added to it (Awake runs).</summary>
        public static T Load<T>() where T : BaseUnityPlugin
        {
            Directory.CreateDirectory(Paths.ConfigPath);
            var holder = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(holder);
            return holder.AddComponent<T>();
        }

        /// <summary>As the chainloader finding another plug-in: listed under its GUID with no object of its own here.</summary>
        public static PluginInfo Register(string guid, string name, string version = "1.0.0")
        {
            var info = new PluginInfo { Metadata = new BepInPlugin(guid, name, version) };
            BepInEx.Bootstrap.Chainloader.PluginInfos[guid] = info;
            return info;
        }

        /// <summary>As the chainloader no longer having that plug-in.</summary>
        public static void Unregister(string guid) { BepInEx.Bootstrap.Chainloader.PluginInfos.Remove(guid); }
    }

    public static partial class Sync
    {
        private static bool s_sourceOfTruth = true;
        /// <summary>Whether this player counts as an admin for ServerSync (host default: yes).</summary>
        public static bool IsAdmin { get; set; } = true;
        /// <summary>Whether this process is the server; set false to act as a client that receives the server's values.</summary>
        public static bool IsSourceOfTruth
        {
            get => s_sourceOfTruth;
            set
            {
                if (s_sourceOfTruth == value) return;
                s_sourceOfTruth = value;
                foreach (ServerSync.ConfigSync cs in ServerSync.ConfigSync.configSyncs) cs.SourceOfTruthSwitched(value);
            }
        }
    }

    public sealed partial class GuiItem
    {
        public string Kind;
        public string Text;
        public int Window;
        public string Value;
        public Rect Rect;
        public override string ToString() => Kind == "window"
            ? "window " + Value + ": " + Text + " at (" + Rect.x.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + ", "
              + Rect.y.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + ")"
            : (Window >= 0 ? "[w" + Window + "] " : "") + Kind + ": " + Text + (Value != null ? " = " + Value : "");
    }

    /// <summary>What the last OnGUI pass drew, and queued clicks / typing for the next one.</summary>
    public static partial class Gui
    {
        public static List<GuiItem> Items { get; private set; } = new List<GuiItem>();
        private static List<GuiItem> s_drawing = new List<GuiItem>();
        private static readonly List<string> s_clicks = new List<string>();
        private static readonly Dictionary<string, string> s_typed = new Dictionary<string, string>();
        private static readonly Dictionary<string, Vector2> s_drags = new Dictionary<string, Vector2>();
        private static int s_window = -1;
        private static string s_windowTitle;
        private static Vector2? s_dragged;
        private static string s_lastLabel;
        internal static string NextControlName;

        /// <summary>The next OnGUI's button (GUILayout) with this text returns true once.</summary>
        public static void Click(string text) => s_clicks.Add(text);

        /// <summary>
        /// Sets the next OnGUI's text field named `field`: by its control name, the label drawn just before it,
        /// or its current text.
        /// </summary>
        public static void Type(string field, string text) => s_typed[field] = text;

        /// <summary>The next OnGUI's window with this title (or id) that calls GUI.DragWindow is moved to x, y.</summary>
        public static void Drag(string window, float x, float y) => s_drags[window] = new Vector2(x, y);

        public static string Dump() => Items.Count == 0 ? "(nothing drawn)" : string.Join(Environment.NewLine, Items);

        internal static void Frame(Action onGui)
        {
            s_drawing = new List<GuiItem>();
            s_window = -1;
            // Only one of the frame's keys becomes a KeyDown event, taken from a set, so which one
            // wins is not fixed when several are down; Unity sends one KeyDown event per key.
            KeyCode key = Input.s_down.FirstOrDefault();
            Event.current = new Event { type = key != KeyCode.None ? EventType.KeyDown : EventType.Repaint, keyCode = key };
            try { onGui(); }
            finally
            {
                Event.current = null;
                Items = s_drawing;
                s_clicks.Clear();
                s_typed.Clear();
                s_drags.Clear();
            }
        }

        private static GuiItem Add(string kind, string text, Rect rect, string value = null)
        {
            var item = new GuiItem { Kind = kind, Text = text ?? "", Window = s_window, Rect = rect, Value = value };
            s_drawing.Add(item);
            if (kind == "label") s_lastLabel = text;
            NextControlName = null;
            return item;
        }

        internal static void Label(string text, Rect rect) => Add("label", text, rect);

        internal static Rect Window(int id, Rect rect, GUI.WindowFunction func, string title)
        {
            GuiItem item = Add("window", title, rect, id.ToString());
            int outer = s_window;
            string outerTitle = s_windowTitle;
            s_window = id;
            s_windowTitle = title;
            s_dragged = null;
            try { func?.Invoke(id); }
            catch (Exception e) { Debug.LogException(e); }
            finally { s_window = outer; s_windowTitle = outerTitle; }
            if (s_dragged.HasValue) { rect.x = s_dragged.Value.x; rect.y = s_dragged.Value.y; item.Rect = rect; s_dragged = null; }
            return rect;
        }

        /// <summary>A drag queued for the current window (by title or id) takes effect when the window returns.</summary>
        internal static void DragWindow()
        {
            string key = s_drags.ContainsKey(s_windowTitle ?? "") ? s_windowTitle : s_window.ToString();
            if (key == null || !s_drags.TryGetValue(key, out Vector2 to)) return;
            s_drags.Remove(key);
            s_dragged = to;
            GUI.changed = true;
        }

        internal static bool Button(string text, Rect rect)
        {
            Add("button", text, rect);
            int i = s_clicks.IndexOf(text ?? "");
            if (i < 0) return false;
            s_clicks.RemoveAt(i);
            GUI.changed = true;
            return true;
        }

        internal static string TextField(string text, Rect rect, int maxLength = -1)
        {
            string name = NextControlName, label = s_lastLabel;
            string key = new[] { name, label, text }.FirstOrDefault(k => k != null && s_typed.ContainsKey(k));
            if (key != null)
            {
                text = s_typed[key];
                s_typed.Remove(key);
                if (maxLength >= 0 && text.Length > maxLength) text = text.Substring(0, maxLength);
                GUI.changed = true;
            }
            Add("field", name ?? label, rect, text ?? "");
            return text;
        }

        /// <summary>Typing a number for the label drawn before a slider sets it (clamped).</summary>
        internal static float Slider(float value, float lo, float hi, Rect rect)
        {
            string label = s_lastLabel;
            if (label != null && s_typed.TryGetValue(label, out string typed) && float.TryParse(typed, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float v))
            {
                s_typed.Remove(label);
                value = Math.Max(lo, Math.Min(hi, v));
                GUI.changed = true;
            }
            Add("slider", label, rect, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            return value;
        }

        internal static int Choice(int selected, string[] texts)
        {
            for (int i = 0; i < texts.Length; i++)
                if (s_clicks.Remove(texts[i])) { selected = i; GUI.changed = true; }
            for (int i = 0; i < texts.Length; i++) Add("choice", texts[i], default, i == selected ? "selected" : null);
            return selected;
        }
    }
}
