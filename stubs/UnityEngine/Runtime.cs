// Stand-in for the host engine (UnityEngine): the frame loop, engine messages, coroutines, yield instructions and Time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    // Host entry: drives the simulated engine one frame at a time.
    public static class HostLoop
    {
        internal static float FrameStep { get; set; } = 1f / 60f;
        internal static bool InFrame { get; private set; }

        public static void Frame()
        {
            InFrame = true;
            try
            {
                Input.BeginFrame();
                Time.Advance(FrameStep);
                Engine.RunStarts();
                while (Time.s_fixedTime + Time.s_fixedDeltaTime <= Time.s_time + 1e-9)
                {
                    Time.s_fixedTime += Time.s_fixedDeltaTime;
                    Time.s_inFixed = true;
                    Engine.Broadcast("FixedUpdate");
                    if (Physics.autoSimulation) Physics.Simulate(Time.s_fixedDeltaTime);
                    Coroutines.s_fixedSteps++;
                    Coroutines.Resume(Coroutines.Wait.Fixed);
                    Time.s_inFixed = false;
                }
                Engine.RunStarts();
                Engine.Broadcast("Update");
                Coroutines.s_updatePasses++;
                Coroutines.Resume(Coroutines.Wait.Frame);
                Engine.RunStarts();
                Engine.Broadcast("LateUpdate");
                Camera.RenderAll();
                Engine.Broadcast("OnGUI");
                Coroutines.s_endPasses++;
                Coroutines.Resume(Coroutines.Wait.EndOfFrame);
                // Destroy calls that are due are carried out here, after rendering, OnGUI and
                // end-of-frame coroutines. Unity documents that delayed destruction happens after
                // the current Update loop but always before rendering.
                Engine.ProcessDestroys();
            }
            finally
            {
                Time.s_inFixed = false;
                InFrame = false;
            }
        }
        public static void RunFrames(int count)
        {
            for (int i = 0; i < count; i++) Frame();
        }
        public static void RunSeconds(float seconds) => RunFrames(Math.Max(1, (int)Math.Ceiling(seconds / FrameStep - 1e-6)));
        public static bool RunUntil(Func<bool> condition, int maxFrames)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (condition()) return true;
                Frame();
            }
            return condition();
        }
        // The application quits: OnApplicationQuit on every live behaviour.
        public static void Quit()
        {
            // This only sends OnApplicationQuit and destroys nothing. When a Unity application
            // quits, its objects are then also destroyed with OnDisable and OnDestroy; here that
            // takes a separate call to Reset.
            foreach (MonoBehaviour mb in Engine.Sorted()) if (Object.IsAlive(mb)) Engine.Call(mb, "OnApplicationQuit");
        }
        // Destroys every object (with OnDisable/OnDestroy) and resets time and input.
        public static void Reset()
        {
            foreach (GameObject go in Engine.s_gameObjects.ToArray())
                if (!go.m_destroyed && go.m_transform.m_parent == null) Engine.DestroyNow(go);
            foreach (Object o in Engine.s_assets.ToArray()) o.m_destroyed = true;
            Engine.s_assets.Clear();
            Engine.s_pending.Clear();
            Coroutines.s_running.Clear();
            Time.ResetClock();
            Input.ResetState();
        }
    }

    internal static class Engine
    {
        internal static readonly List<GameObject> s_gameObjects = new List<GameObject>();
        internal static readonly List<Component> s_components = new List<Component>();
        internal static readonly List<Object> s_assets = new List<Object>();
        internal static readonly List<KeyValuePair<Object, double>> s_pending = new List<KeyValuePair<Object, double>>();
        static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        static bool s_dirty;
        static long s_seq;
        static readonly Dictionary<Type, int> s_order = new Dictionary<Type, int>();
        static readonly Dictionary<Type, Dictionary<string, MethodInfo>> s_methods = new Dictionary<Type, Dictionary<string, MethodInfo>>();
        static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();

        internal static void Register(MonoBehaviour mb)
        {
            mb.m_seq = ++s_seq;
            s_behaviours.Add(mb);
            s_dirty = true;
        }
        internal static void RegisterAsset(Object o) => s_assets.Add(o);

        static int Order(Type t)
        {
            if (!s_order.TryGetValue(t, out int o))
            {
                var a = (DefaultExecutionOrder)Attribute.GetCustomAttribute(t, typeof(DefaultExecutionOrder), true);
                s_order[t] = o = a != null ? a.order : 0;
            }
            return o;
        }
        internal static MonoBehaviour[] Sorted()
        {
            if (s_dirty)
            {
                s_behaviours.RemoveAll(b => b.m_destroyed);
                s_behaviours.Sort((a, b) =>
                {
                    int c = Order(a.GetType()).CompareTo(Order(b.GetType()));
                    return c != 0 ? c : a.m_seq.CompareTo(b.m_seq);
                });
                s_dirty = false;
            }
            return s_behaviours.ToArray();
        }

        internal static MethodInfo FindMethod(Type type, string name)
        {
            if (!s_methods.TryGetValue(type, out var map)) s_methods[type] = map = new Dictionary<string, MethodInfo>();
            if (map.TryGetValue(name, out MethodInfo m)) return m;
            for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return map[name] = m;
        }
        internal static object Call(Object target, string message)
        {
            MethodInfo m = FindMethod(target.GetType(), message);
            if (m == null) return null;
            try { return m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
            return null;
        }
        static bool Runs(MonoBehaviour mb) => !mb.m_destroyed && mb.m_enabled && mb.m_enabledState && mb.m_go.activeInHierarchy;

        internal static void RunStarts()
        {
            foreach (MonoBehaviour mb in Sorted())
            {
                if (mb.m_started || !Runs(mb)) continue;
                mb.m_started = true;
                if (Call(mb, "Start") is IEnumerator e && Runs(mb)) mb.StartCoroutine(e);
            }
        }
        internal static void Broadcast(string message)
        {
            foreach (MonoBehaviour mb in Sorted())
                if (mb.m_started && Runs(mb) && FindMethod(mb.GetType(), message) != null) Call(mb, message);
        }

        // Brings the enabled state of every behaviour under go in line with its activeInHierarchy.
        internal static void Refresh(GameObject go)
        {
            if (go.m_destroyed) return;
            bool active = go.activeInHierarchy;
            foreach (Component c in go.m_components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.m_destroyed) continue;
                if (active) { if (go.activeInHierarchy) mb.Wake(); }
                else mb.Sleep();
            }
            foreach (Transform ch in go.m_transform.m_children.ToArray()) Refresh(ch.m_go);
        }

        internal static List<Object> FindAll(Type type, bool includeInactive)
        {
            var list = new List<Object>();
            if (typeof(Component).IsAssignableFrom(type) || type.IsAssignableFrom(typeof(Component)))
                foreach (Component c in s_components)
                    if (!c.m_destroyed && type.IsInstanceOfType(c) && (includeInactive || c.m_go.activeInHierarchy)) list.Add(c);
            if (type.IsAssignableFrom(typeof(GameObject)))
                foreach (GameObject g in s_gameObjects)
                    if (!g.m_destroyed && (includeInactive || g.activeInHierarchy)) list.Add(g);
            foreach (Object o in s_assets) if (!o.m_destroyed && type.IsInstanceOfType(o)) list.Add(o);
            return list;
        }

        internal static void QueueDestroy(Object obj, float delay)
        {
            double due = delay > 0f ? Time.s_time + delay : double.NegativeInfinity;
            s_pending.Add(new KeyValuePair<Object, double>(obj, due));
        }
        internal static void ProcessDestroys()
        {
            for (int guard = 0; guard < 16; guard++)
            {
                var due = s_pending.FindAll(p => p.Value <= Time.s_time);
                if (due.Count == 0) return;
                s_pending.RemoveAll(p => p.Value <= Time.s_time);
                foreach (var p in due) if (Object.IsAlive(p.Key)) DestroyNow(p.Key);
            }
        }

        static readonly HashSet<Object> s_dying = new HashSet<Object>();
        internal static void DestroyNow(Object obj)
        {
            if (obj.m_destroyed || !s_dying.Add(obj)) return;
            try { DestroyCore(obj); }
            finally { s_dying.Remove(obj); }
        }
        static void DestroyCore(Object obj)
        {
            if (obj is GameObject go)
            {
                DisableTree(go);
                DestroyMessages(go);
                go.m_transform.SetParentRaw(null);
                MarkTree(go);
            }
            else if (obj is Transform t)
            {
                Debug.LogError("Can't destroy Transform component of '" + t.m_go.m_name + "'. If you want to destroy the game object, please call 'Destroy' on the game object instead.");
            }
            else if (obj is Component c)
            {
                if (c is MonoBehaviour mb)
                {
                    mb.Sleep();
                    if (mb.m_awoken) Call(mb, "OnDestroy");
                }
                c.m_go.m_components.Remove(c);
                Unregister(c);
            }
            else
            {
                if (obj is ScriptableObject) { Call(obj, "OnDisable"); Call(obj, "OnDestroy"); }
                obj.m_destroyed = true;
                s_assets.Remove(obj);
            }
        }
        static void DisableTree(GameObject go)
        {
            foreach (Component c in go.m_components.ToArray()) if (c is MonoBehaviour mb) mb.Sleep();
            foreach (Transform ch in go.m_transform.m_children.ToArray()) DisableTree(ch.m_go);
        }
        static void DestroyMessages(GameObject go)
        {
            foreach (Component c in go.m_components.ToArray()) if (c is MonoBehaviour mb && mb.m_awoken && !mb.m_destroyed) Call(mb, "OnDestroy");
            foreach (Transform ch in go.m_transform.m_children.ToArray()) DestroyMessages(ch.m_go);
        }
        static void MarkTree(GameObject go)
        {
            go.m_destroyed = true;
            s_gameObjects.Remove(go);
            foreach (Component c in go.m_components) Unregister(c);
            foreach (Transform ch in go.m_transform.m_children) MarkTree(ch.m_go);
        }
        static void Unregister(Component c)
        {
            c.m_destroyed = true;
            s_components.Remove(c);
            if (c is MonoBehaviour mb) { Coroutines.StopAll(mb); s_dirty = true; }
        }

        // Instance fields below the engine base types, except readonly and [NonSerialized] ones (the clone keeps its own).
        internal static FieldInfo[] CopyableFields(Type type)
        {
            if (s_fields.TryGetValue(type, out FieldInfo[] fs)) return fs;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour)
                && t != typeof(MonoBehaviour) && t != typeof(Transform) && t != typeof(ScriptableObject); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && (f.Attributes & FieldAttributes.NotSerialized) == 0) list.Add(f);
            return s_fields[type] = list.ToArray();
        }
        // Copies the component's fields into its clone; references into the cloned tree point to the clones.
        internal static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in CopyableFields(src.GetType()))
                f.SetValue(dst, Remap(f.GetValue(src), map, 0));
        }
        // Arrays and lists are copied (elements remapped), structs have their Object fields remapped.
        internal static object Remap(object v, Dictionary<Object, Object> map, int depth)
        {
            if (v == null || depth > 8) return v;
            if (v is Object o) return map.TryGetValue(o, out Object n) ? n : o;
            Type vt = v.GetType();
            if (v is Array a)
            {
                var r = (Array)a.Clone();
                Type et = vt.GetElementType();
                if (!et.IsPrimitive && et != typeof(string) && !et.IsEnum)
                    for (int i = 0; i < r.Length; i++) r.SetValue(Remap(r.GetValue(i), map, depth + 1), i);
                return r;
            }
            if (vt.IsGenericType && vt.GetGenericTypeDefinition() == typeof(List<>))
            {
                var r = (IList)Activator.CreateInstance(vt);
                foreach (object e in (IList)v) r.Add(Remap(e, map, depth + 1));
                return r;
            }
            if (vt.IsValueType && !vt.IsPrimitive && !vt.IsEnum && vt.Namespace != "UnityEngine" && vt.Namespace != "System")
            {
                foreach (FieldInfo f in vt.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (!f.FieldType.IsPrimitive) f.SetValue(v, Remap(f.GetValue(v), map, depth + 1));
            }
            return v;
        }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
        internal IEnumerator m_routine;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal readonly List<Coroutine> m_waiters = new List<Coroutine>();
        internal Coroutines.Wait m_wait;
        internal long m_mark;
        internal double m_until;
        internal bool m_done;
        internal Coroutine() { }
    }

    internal static class Coroutines
    {
        internal enum Wait { Frame, Fixed, EndOfFrame, Child }
        internal static readonly List<Coroutine> s_running = new List<Coroutine>();
        internal static long s_updatePasses, s_fixedSteps, s_endPasses;

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { m_owner = owner, m_routine = routine };
            co.m_stack.Push(routine);
            s_running.Add(co);
            Step(co);
            return co;
        }
        internal static void Stop(MonoBehaviour owner, Coroutine co, IEnumerator routine)
        {
            foreach (Coroutine c in s_running.ToArray())
                if (c.m_owner == owner && (c == co || routine != null && c.m_routine == routine)) Kill(c);
        }
        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine c in s_running.ToArray()) if (ReferenceEquals(c.m_owner, owner)) Kill(c);
        }
        static void Kill(Coroutine co)
        {
            co.m_done = true;
            s_running.Remove(co);
        }

        internal static void Resume(Wait kind)
        {
            foreach (Coroutine co in s_running.ToArray())
            {
                if (co.m_done || co.m_wait != kind) continue;
                if (co.m_owner.m_destroyed || !co.m_owner.m_go.activeInHierarchy) { Kill(co); continue; }
                bool ready = kind == Wait.Frame ? s_updatePasses > co.m_mark && Time.s_time >= co.m_until
                    : kind == Wait.Fixed ? s_fixedSteps > co.m_mark
                    : s_endPasses > co.m_mark;
                if (ready) Step(co);
            }
        }

        static void Step(Coroutine co)
        {
            while (!co.m_done)
            {
                if (co.m_stack.Count == 0) { Finish(co); return; }
                IEnumerator e = co.m_stack.Peek();
                bool more;
                try { more = e.MoveNext(); }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                    Finish(co);
                    return;
                }
                if (co.m_done) return;
                if (!more) { co.m_stack.Pop(); continue; }
                object y = e.Current;
                if (y is IEnumerator nested) { co.m_stack.Push(nested); continue; }
                if (y is Coroutine child)
                {
                    if (child.m_done) continue;
                    co.m_wait = Wait.Child;
                    child.m_waiters.Add(co);
                    return;
                }
                co.m_until = double.NegativeInfinity;
                if (y is WaitForFixedUpdate) { co.m_wait = Wait.Fixed; co.m_mark = s_fixedSteps; }
                else if (y is WaitForEndOfFrame) { co.m_wait = Wait.EndOfFrame; co.m_mark = s_endPasses; }
                else
                {
                    co.m_wait = Wait.Frame;
                    co.m_mark = s_updatePasses;
                    if (y is WaitForSeconds w) co.m_until = Time.s_time + w.m_Seconds;
                }
                return;
            }
        }
        static void Finish(Coroutine co)
        {
            Kill(co);
            foreach (Coroutine w in co.m_waiters.ToArray())
                if (!w.m_done && w.m_wait == Wait.Child) Step(w);
            co.m_waiters.Clear();
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double m_until = -1;
        internal float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_until < 0) m_until = Time.s_unscaledTime + waitTime;
                bool wait = Time.s_unscaledTime < m_until;
                if (!wait) m_until = -1;
                return wait;
            }
        }
        public override void Reset() => m_until = -1;
    }

    public static class Time
    {
        internal static double s_time, s_fixedTime, s_unscaledTime, s_timeAtLevelLoad;
        internal static float s_deltaTime, s_unscaledDeltaTime, s_timeScale = 1f, s_fixedDeltaTime = 0.02f;
        internal static bool s_inFixed;
        internal static int s_frameCount;

        internal static void Advance(float step)
        {
            s_frameCount++;
            // Unscaled time moves by exactly the simulated frame step. In Unity, unscaled time and
            // unscaled delta follow the real clock.
            s_unscaledDeltaTime = step;
            s_unscaledTime += step;
            s_deltaTime = Math.Min(step, maximumDeltaTime) * s_timeScale;
            s_time += s_deltaTime;
        }
        internal static void ResetClock()
        {
            s_time = s_fixedTime = s_unscaledTime = s_timeAtLevelLoad = 0;
            s_deltaTime = s_unscaledDeltaTime = 0f;
            s_timeScale = 1f;
            s_fixedDeltaTime = 0.02f;
            s_frameCount = 0;
        }

        public static float time => (float)(s_inFixed ? s_fixedTime : s_time);
        public static double timeAsDouble => s_inFixed ? s_fixedTime : s_time;
        public static float deltaTime => s_inFixed ? s_fixedDeltaTime : s_deltaTime;
        public static float fixedTime => (float)s_fixedTime;
        public static float fixedDeltaTime { get => s_fixedDeltaTime; set => s_fixedDeltaTime = Math.Max(0.0001f, value); }
        public static float unscaledTime => (float)s_unscaledTime;
        public static float unscaledDeltaTime => s_unscaledDeltaTime;
        /// <summary>
        /// This is the same simulated unscaled clock. Unity's realtimeSinceStartup reads real
        /// elapsed time, even during a frame and while the game is paused.
        /// </summary>
        public static float realtimeSinceStartup => (float)s_unscaledTime;
        public static int frameCount => s_frameCount;
        /// <summary>
        /// This is internal here, but public and settable in Unity. Its default of one third of a
        /// second matches Unity's.
        /// </summary>
        internal static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static float timeScale
        {
            get => s_timeScale;
            set
            {
                if (value < 0f || value > 100f || float.IsNaN(value)) { Debug.LogError("Time.timeScale is out of range. The value must be between 0.0 and 100."); return; }
                s_timeScale = value;
            }
        }
    }
}
