// Stand-in for the Unity engine's player loop. Not part of the engine's API: the host or a test drives it.
// Engine.Frame() runs one frame: Start on new behaviours, the bodies' physics step, Update, coroutines and timed
// invokes, LateUpdate, OnGUI, then advances Time. Engine.Reset() empties the world for a fresh test.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly List<GameObject> all = new List<GameObject>();
        private static readonly List<Timed> timed = new List<Timed>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>Seconds each frame advances the clocks.</summary>
        public static float FrameSeconds = 1f / 60f;

        /// <summary>Every GameObject not yet destroyed.</summary>
        public static IReadOnlyList<GameObject> Objects => all;

        /// <summary>
        /// Destroys every object but those kept with DontDestroyOnLoad (the loader's and its plug-ins'), and resets
        /// input, as loading a new scene does; the next test starts on an empty world.
        /// </summary>
        public static void Reset()
        {
            foreach (GameObject go in all.ToArray()) if (go.transform.parent == null && !go.kept) DestroyNow(go);
            timed.RemoveAll(t => !Object.Alive(t.Target));
            Time.Reset();
            Input.Reset();
        }

        /// <summary>Runs <paramref name="count"/> frames.</summary>
        public static void Frames(int count) { for (int i = 0; i < count; i++) Frame(); }

        /// <summary>Runs frames until <paramref name="seconds"/> of game time have passed.</summary>
        public static void Seconds(float seconds)
        {
            float end = Time.time + seconds;
            while (Time.time < end) Frame();
        }

        /// <summary>One frame of the player loop.</summary>
        public static void Frame()
        {
            Input.BeginFrame();
            foreach (MonoBehaviour b in Live()) if (!b.started && Live(b)) { b.started = true; Call(b, "Start"); }
            // One physics step per frame over the frame's scaled time, unlike Unity, which steps
            // physics in fixedDeltaTime steps, zero or more of them per frame.
            Physics.Step(Time.deltaTime);
            foreach (MonoBehaviour b in Live()) if (Live(b)) Call(b, "Update");
            foreach (MonoBehaviour b in Live()) if (Live(b)) StepRoutines(b);
            foreach (Timed t in timed.ToArray())
            {
                if (t.At > Time.time) continue;
                if (!Object.Alive(t.Target)) { timed.Remove(t); continue; }
                if (t.Repeat < 0) timed.Remove(t); else t.At += Math.Max(t.Repeat, 1e-4f);
                if (Live(t.Target)) Call(t.Target, t.Method);
            }
            foreach (MonoBehaviour b in Live()) if (Live(b)) Call(b, "LateUpdate");
            // As in the engine, a layout pass comes before the pass of the frame's event.
            IMGUI.BeginLayout();
            foreach (MonoBehaviour b in Live()) if (Live(b)) Call(b, "OnGUI");
            IMGUI.Begin();
            foreach (MonoBehaviour b in Live()) if (Live(b)) Call(b, "OnGUI");
            IMGUI.End();
            Time.Advance(FrameSeconds);
        }

        private static bool Live(MonoBehaviour b) => Object.Alive(b) && b.isActiveAndEnabled;
        private static List<MonoBehaviour> Live() => all.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>()).Where(Live).ToList();

        internal static void Register(GameObject go) => all.Add(go);

        internal static void Attach(GameObject go, Component c)
        {
            c.owner = go;
            go.components.Add(c);
            if (!(c is MonoBehaviour) || !go.activeInHierarchy) return;
            Call(c, "Awake");
            if (Object.Alive(c) && ((Behaviour)c).enabled) Call(c, "OnEnable");
        }

        internal static void ActiveChanged(GameObject go, bool wasActive) => HierarchyActiveChanged(go, wasActive);

        internal static void HierarchyActiveChanged(GameObject go, bool wasActive)
        {
            bool now = go.activeInHierarchy;
            if (now == wasActive) return;
            foreach (Transform t in Walk(go.transform))
            {
                if (!t.gameObject.activeSelf) continue;
                foreach (Component c in t.gameObject.components.ToArray())
                {
                    if (!(c is MonoBehaviour b) || !b.enabled) continue;
                    if (now && !b.awoken) Call(b, "Awake");
                    Call(b, now ? "OnEnable" : "OnDisable");
                }
            }
        }

        private static IEnumerable<Transform> Walk(Transform t)
        {
            yield return t;
            foreach (Transform child in t.children.ToArray()) foreach (Transform d in Walk(child)) yield return d;
        }

        internal static void DestroyNow(Object obj)
        {
            if (!Object.Alive(obj)) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component c in go.components.ToArray()) DestroyComponent(c, go.activeInHierarchy);
                go.transform.parent?.children.Remove(go.transform);
                go.destroyed = true;
                all.Remove(go);
            }
            else if (obj is Transform t) DestroyNow(t.gameObject);
            else if (obj is Component c)
            {
                DestroyComponent(c, c.gameObject != null && c.gameObject.activeInHierarchy);
                c.gameObject?.components.Remove(c);
            }
            else obj.destroyed = true;
        }

        private static void DestroyComponent(Component c, bool active)
        {
            if (c is MonoBehaviour b)
            {
                if (active && b.enabled) Call(b, "OnDisable");
                if (b.awoken) Call(b, "OnDestroy");
                b.routines.Clear();
            }
            c.destroyed = true;
        }

        /// <summary>A copy of the object, placed (when a place is given) before it wakes, as the engine does.</summary>
        internal static Object Clone(Object original, Transform parent, Vector3? position = null, Quaternion? rotation = null)
        {
            if (original is Component c)
            {
                GameObject copy = (GameObject)Clone(c.gameObject, parent, position, rotation);
                int index = c.gameObject.components.IndexOf(c);
                return copy.components[index];
            }
            if (!(original is GameObject go)) return (Object)CloneObject(original);
            GameObject made = new GameObject(go.name + "(Clone)");
            made.layer = go.layer;
            made.tag = go.tag;
            made.SetActive(false);
            CopyInto(go, made);
            if (parent != null) made.transform.SetParent(parent, false);
            // A UI copy keeps its place from its anchors in its new parent, as the original had it in its own.
            if (made.transform is RectTransform madeRect && go.transform is RectTransform originalRect) madeRect.anchoredPosition = originalRect.anchoredPosition;
            if (position.HasValue) made.transform.position = position.Value;
            if (rotation.HasValue) made.transform.rotation = rotation.Value;
            made.SetActive(go.activeSelf);
            return made;
        }

        private static void CopyInto(GameObject from, GameObject to)
        {
            Transform ft = from.transform;
            if (ft is RectTransform && !(to.transform is RectTransform))
            {
                to.components[0] = new RectTransform { owner = to };
            }
            Transform tt = to.transform;
            tt.localPosition = ft.localPosition;
            tt.localRotation = ft.localRotation;
            tt.localScale = ft.localScale;
            if (ft is RectTransform fr && tt is RectTransform tr)
            {
                tr.anchorMin = fr.anchorMin; tr.anchorMax = fr.anchorMax; tr.anchoredPosition = fr.anchoredPosition;
                tr.sizeDelta = fr.sizeDelta; tr.pivot = fr.pivot;
            }
            foreach (Component c in from.components.Skip(1))
            {
                Component copy = (Component)CloneObject(c);
                copy.owner = null;
                if (copy is MonoBehaviour b) { b.started = false; b.awoken = false; b.routines.Clear(); }
                Attach(to, copy);
            }
            foreach (Transform child in ft.children)
            {
                GameObject made = child is RectTransform ? new GameObject(child.name, typeof(RectTransform)) : new GameObject(child.name);
                made.layer = child.gameObject.layer;
                made.tag = child.gameObject.tag;
                made.SetActive(child.gameObject.activeSelf);
                made.transform.SetParent(tt, false);
                CopyInto(child.gameObject, made);
            }
        }

        private static readonly MethodInfo Memberwise = typeof(object).GetMethod("MemberwiseClone", Any);
        private static object CloneObject(object o)
        {
            object copy = Memberwise.Invoke(o, null);
            if (copy is Object u) typeof(Object).GetField("id", Any).SetValue(u, NewId());
            if (copy is Component) CopySerialized(copy);
            return copy;
        }

        /// <summary>
        /// As the engine does, a copied component gets its own copy of each serializable class it holds (and of
        /// arrays of them), rather than sharing the original's; engine objects stay shared references.
        /// </summary>
        private static void CopySerialized(object holder)
        {
            for (Type t = holder.GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(Any | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(holder);
                    if (value is Array array && array.Rank == 1 && OwnSerializable(array.GetType().GetElementType()))
                    {
                        Array copied = (Array)array.Clone();
                        for (int i = 0; i < copied.Length; i++) if (copied.GetValue(i) != null) copied.SetValue(CopyOf(copied.GetValue(i)), i);
                        field.SetValue(holder, copied);
                    }
                    else if (value != null && OwnSerializable(value.GetType())) field.SetValue(holder, CopyOf(value));
                }
            }
        }

        private static object CopyOf(object value)
        {
            object copy = Memberwise.Invoke(value, null);
            CopySerialized(copy);
            return copy;
        }

        /// <summary>A class of the game's or a mod's own marked serializable: not the engine's objects, the runtime's types or delegates.</summary>
        private static bool OwnSerializable(Type type)
            => type.IsClass && Attribute.IsDefined(type, typeof(SerializableAttribute), false) && !typeof(Object).IsAssignableFrom(type) && !typeof(Delegate).IsAssignableFrom(type)
               && type.Assembly != typeof(object).Assembly && type.Assembly != typeof(Engine).Assembly;
        private static int ids = 1 << 20;
        private static int NewId() => ++ids;

        internal static IEnumerable<Object> Find(Type type, bool includeInactive)
        {
            foreach (GameObject go in all.ToArray())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) { yield return go; continue; }
                foreach (Component c in go.components.ToArray()) if (type.IsInstanceOfType(c) && Object.Alive(c)) yield return c;
            }
        }

        /// <summary>Calls a message method (Awake, Update, OnGUI, ...) that a behaviour declares, at any access level.</summary>
        internal static void Call(Component c, string method, object arg = null)
        {
            if (method == "Awake" && c is MonoBehaviour b) { if (b.awoken) return; b.awoken = true; }
            MethodInfo m = MessageOf(c.GetType(), method);
            if (m == null) return;
            object result = m.Invoke(c, m.GetParameters().Length == 0 ? null : new[] { arg });
            if (result is IEnumerator routine && c is MonoBehaviour mb) mb.StartCoroutine(routine);
        }

        internal static void Send(GameObject go, string method, object arg)
        {
            foreach (Component c in go.components.ToArray()) if (c is MonoBehaviour) Call(c, method, arg);
        }

        private static MethodInfo MessageOf(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethods(Any | BindingFlags.DeclaredOnly).FirstOrDefault(m => m.Name == name && m.GetParameters().Length <= 1);
                if (found != null) break;
            }
            messages[(type, name)] = found;
            return found;
        }

        internal static void Later(MonoBehaviour b, string method, float delay, float repeat)
            => timed.Add(new Timed { Target = b, Method = method, At = Time.time + delay, Repeat = repeat });
        internal static void CancelLater(MonoBehaviour b, string method) => timed.RemoveAll(t => t.Target == b && (method == null || t.Method == method));
        internal static bool IsLater(MonoBehaviour b, string method) => timed.Any(t => t.Target == b && t.Method == method);

        private static void StepRoutines(MonoBehaviour b)
        {
            foreach (Routine r in b.routines.ToArray())
            {
                if (!b.routines.Contains(r)) continue;
                if (!r.Step()) b.routines.Remove(r);
            }
        }

        private sealed class Timed
        {
            internal MonoBehaviour Target;
            internal string Method;
            internal float At;
            internal float Repeat;
        }

        internal sealed class Routine
        {
            internal readonly IEnumerator Body;
            internal readonly Coroutine Handle = new Coroutine();
            private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
            private object waiting;
            private float until;

            internal Routine(IEnumerator body) { Body = body; stack.Push(body); }

            /// <summary>Runs the routine on to its next wait; false once it has ended.</summary>
            internal bool Step()
            {
                if (waiting is WaitForSeconds ws && Time.time < until) return true;
                if (waiting is WaitForSecondsRealtime wr && Time.realtimeSinceStartup < until) return true;
                if (waiting is WaitUntil wu && !wu.until()) return true;
                if (waiting is WaitWhile ww && ww.whileTrue()) return true;
                waiting = null;
                while (stack.Count > 0)
                {
                    IEnumerator top = stack.Peek();
                    if (!top.MoveNext()) { stack.Pop(); continue; }
                    object current = top.Current;
                    if (current is IEnumerator nested) { stack.Push(nested); continue; }
                    // Any other yielded value, WaitForEndOfFrame included, resumes on the next
                    // frame's coroutine pass, whereas Unity resumes WaitForEndOfFrame at the end
                    // of the same frame.
                    waiting = current;
                    if (current is WaitForSeconds s) until = Time.time + s.seconds;
                    if (current is WaitForSecondsRealtime r) until = Time.realtimeSinceStartup + r.seconds;
                    return true;
                }
                return false;
            }
        }
    }

    public static class Time
    {
        private static double now;
        private static double scaled;
        public static float time => (float)scaled;
        public static double timeAsDouble => scaled;
        public static float unscaledTime => (float)now;
        public static double unscaledTimeAsDouble => now;
        /// <summary>
        /// Counts frames times FrameSeconds, not the wall clock as in Unity, so a test that runs no
        /// frames sees it stand still.
        /// </summary>
        public static float realtimeSinceStartup => (float)now;
        public static double realtimeSinceStartupAsDouble => now;
        /// <summary>
        /// Each frame lasts exactly FrameSeconds here, whereas Unity measures the real time the
        /// last frame took.
        /// </summary>
        public static float deltaTime => Engine.FrameSeconds * timeScale;
        public static float unscaledDeltaTime => Engine.FrameSeconds;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        /// <summary>
        /// Same as time, unlike Unity, where it is the time the latest FixedUpdate began.
        /// </summary>
        public static float fixedTime => (float)scaled;
        public static float timeScale { get; set; } = 1f;
        /// <summary>
        /// Always false, unlike Unity, where it is true while FixedUpdate runs.
        /// </summary>
        public static bool inFixedTimeStep => false;
        public static int frameCount { get; private set; }
        /// <summary>
        /// Never restarts on LoadScene, unlike Unity, where it counts from the last scene load.
        /// </summary>
        public static float timeSinceLevelLoad => (float)scaled;
        internal static void Advance(float seconds) { now += seconds; scaled += seconds * timeScale; frameCount++; }
        internal static void Reset() { timeScale = 1f; }
    }
}
