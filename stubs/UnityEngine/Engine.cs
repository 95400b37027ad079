// Stand-in for the Unity engine (no Unity on these machines): the frame loop (Awake, OnEnable, Start,
// Update, LateUpdate, OnDisable, OnDestroy, coroutines, Invoke), Time and the script attributes.
// The start program (scene/) builds the scene between BeginLoad and EndLoad and calls Step each frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly HashSet<MonoBehaviour> awoken = new HashSet<MonoBehaviour>(), started = new HashSet<MonoBehaviour>();
        static readonly List<Object> toDestroy = new List<Object>();
        static readonly List<(MonoBehaviour mb, string method, float at)> invokes = new List<(MonoBehaviour, string, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static bool loading;

        // While loading, components get their fields set first; Awake and OnEnable follow in EndLoad,
        // as when the engine opens a scene file.
        public static void BeginLoad() => loading = true;
        public static void EndLoad()
        {
            loading = false;
            foreach (MonoBehaviour mb in Ordered(behaviours.ToList()))
                if (!mb.destroyed && mb.gameObject.activeInHierarchy) Wake(mb);
        }

        // Destroys every object of the scene (a scene reload, or the end of a test).
        public static void Unload()
        {
            foreach (GameObject go in objects.ToArray()) if (go.transform.parent == null) DestroyNow(go);
            objects.Clear(); behaviours.Clear(); awoken.Clear(); started.Clear(); toDestroy.Clear(); invokes.Clear();
        }

        static IEnumerable<MonoBehaviour> Ordered(List<MonoBehaviour> list) =>
            list.Select((mb, i) => (mb, i)).OrderBy(p => Order(p.mb.GetType())).ThenBy(p => p.i).Select(p => p.mb);
        static int Order(Type t) => t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;

        static MethodInfo Method(Type t, string name)
        {
            if (methods.TryGetValue((t, name), out MethodInfo m)) return m;
            for (Type k = t; k != null && m == null; k = k.BaseType)
                m = k.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return methods[(t, name)] = m;
        }
        internal static void Call(MonoBehaviour mb, string name)
        {
            MethodInfo m = Method(mb.GetType(), name);
            if (m == null) return;
            try
            {
                object r = m.Invoke(mb, null);
                if (r is IEnumerator e) StartCoroutine(mb, e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static void Added(Component c)
        {
            if (!(c is MonoBehaviour mb)) return;
            behaviours.Add(mb);
            if (!loading && mb.gameObject.activeInHierarchy) Wake(mb);
        }

        static void Wake(MonoBehaviour mb)
        {
            if (awoken.Add(mb)) Call(mb, "Awake");
            if (mb.enabled && !mb.destroyed && mb.gameObject.activeInHierarchy) Call(mb, "OnEnable");
        }

        internal static void ActivationChanged(GameObject go, bool nowActive)
        {
            if (loading) return;
            var list = new List<MonoBehaviour>();
            Collect(go.transform, list);
            foreach (MonoBehaviour mb in list)
            {
                if (nowActive) { if (mb.gameObject.activeInHierarchy) Wake(mb); }
                else
                {
                    foreach (Coroutine c in mb.coroutines) c.done = true;
                    if (mb.enabled && awoken.Contains(mb)) Call(mb, "OnDisable");
                }
            }
        }
        static void Collect(Transform t, List<MonoBehaviour> list)
        {
            if (t.gameObject != null && !t.gameObject.activeSelf) return;
            list.AddRange(t.gameObject.GetComponents<MonoBehaviour>());
            foreach (Transform c in t.children.ToArray()) Collect(c, list);
        }

        internal static void EnabledChanged(Behaviour b, bool value)
        {
            if (loading || !(b is MonoBehaviour mb)) return;
            if (value) Wake(mb);
            else if (awoken.Contains(mb)) Call(mb, "OnDisable");
        }

        internal static void DestroyLater(Object obj) { if (obj is object && !toDestroy.Contains(obj)) toDestroy.Add(obj); }
        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            if (obj is GameObject go)
            {
                if (go.activeInHierarchy) ActivationChanged(go, false);
                foreach (Component c in go.components.ToArray()) DestroyComponent(c, false);
                go.destroyed = true;
                go.transform.OnDestroyed();
                go.transform.destroyed = true;
                objects.Remove(go);
            }
            else if (obj is Component c)
            {
                if (c is Transform) DestroyNow(c.gameObject);
                else { DestroyComponent(c, c.gameObject.activeInHierarchy); c.gameObject.components.Remove(c); }
            }
            else { obj.OnDestroyed(); obj.destroyed = true; }
        }
        static void DestroyComponent(Component c, bool disable)
        {
            if (c is Transform || c.destroyed) return;
            if (c is MonoBehaviour mb)
            {
                foreach (Coroutine co in mb.coroutines) co.done = true;
                if (disable && mb.enabled && awoken.Contains(mb)) Call(mb, "OnDisable");
                if (awoken.Contains(mb)) Call(mb, "OnDestroy");
                behaviours.Remove(mb);
            }
            c.OnDestroyed();
            c.destroyed = true;
        }

        /// <summary>
        /// A coroutine started on a script whose game object is inactive still runs here, while
        /// Unity refuses to start it and logs an error.
        /// </summary>
        internal static Coroutine StartCoroutine(MonoBehaviour mb, IEnumerator routine)
        {
            var co = new Coroutine { owner = mb, routine = routine };
            mb.coroutines.Add(co);
            co.stack.Push(routine);
            Advance(co);
            return co;
        }

        // Runs a coroutine until it yields something to wait for.
        static void Advance(Coroutine co)
        {
            while (!co.done)
            {
                if (co.wait != null && !co.wait()) return;
                co.wait = null;
                IEnumerator top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co.done = true; break; }
                if (!more)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) co.done = true;
                    continue;
                }
                switch (top.Current)
                {
                    case IEnumerator inner when !(inner is CustomYieldInstruction): co.stack.Push(inner); continue;
                    case CustomYieldInstruction y: co.wait = () => !y.keepWaiting; break;
                    case WaitForSeconds w: { float until = Time.time + w.seconds; co.wait = () => Time.time >= until; break; }
                    case Coroutine other: co.wait = () => other.done; break;
                    default: { int frame = Time.frameCount; co.wait = () => Time.frameCount > frame; break; }
                }
                if (!co.wait()) return;
            }
            co.owner.coroutines.Remove(co);
        }

        /// <summary>
        /// Call skips a name it cannot match to a parameterless method, so such an Invoke does
        /// nothing here, where Unity logs an error.
        /// </summary>
        internal static void Invoke(MonoBehaviour mb, string method, float delay) => invokes.Add((mb, method, Time.time + delay));

        // One frame: Start for the new, Update, coroutines and Invokes, LateUpdate, then the destroys.
        public static void Step(float dt)
        {
            Time.Advance(dt);
            List<MonoBehaviour> live;
            while ((live = Ordered(behaviours.Where(b => b.isActiveAndEnabled && !started.Contains(b)).ToList()).ToList()).Count > 0)
                foreach (MonoBehaviour mb in live) if (mb.isActiveAndEnabled && started.Add(mb)) Call(mb, "Start");
            live = Ordered(behaviours.Where(b => started.Contains(b)).ToList()).ToList();
            foreach (MonoBehaviour mb in live) if (mb.isActiveAndEnabled) Call(mb, "Update");
            foreach (var i in invokes.Where(i => i.at <= Time.time).ToList())
            {
                invokes.Remove(i);
                if (i.mb != null && i.mb.isActiveAndEnabled) Call(i.mb, i.method);
            }
            foreach (MonoBehaviour mb in behaviours.ToList())
                foreach (Coroutine co in mb.coroutines.ToList()) Advance(co);
            foreach (MonoBehaviour mb in live) if (mb.isActiveAndEnabled) Call(mb, "LateUpdate");
            EndOfFrame();
            if (SceneManagement.SceneManager.reloadPending) SceneManagement.SceneManager.Reload();
        }

        internal static void EndOfFrame()
        {
            while (toDestroy.Count > 0)
            {
                Object o = toDestroy[0]; toDestroy.RemoveAt(0);
                DestroyNow(o);
            }
        }

        // The window closes: OnApplicationQuit on every live script.
        public static void Quit()
        {
            // Only OnApplicationQuit runs here; Unity then tears the scene down with OnDisable and
            // OnDestroy, which in this stub happen only through Unload.
            foreach (MonoBehaviour mb in behaviours.ToList()) if (!mb.destroyed) Call(mb, "OnApplicationQuit");
        }
    }

    public static class Time
    {
        public static float timeScale = 1f;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static int frameCount { get; private set; }
        internal static void Advance(float dt)
        {
            // deltaTime is dt times timeScale with no upper limit, unlike Unity, which caps it at
            // Time.maximumDeltaTime.
            unscaledDeltaTime = dt; deltaTime = dt * timeScale;
            unscaledTime += dt; time += deltaTime; frameCount++;
        }
        public static void Reset() { time = unscaledTime = deltaTime = unscaledDeltaTime = 0; frameCount = 0; timeScale = 1f; }
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal Func<bool> wait;
        internal bool done;
    }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) => this.seconds = seconds; }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) => this.predicate = predicate;
        public override bool keepWaiting => !predicate();
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute { public readonly int order; public DefaultExecutionOrder(int order) => this.order = order; }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type[] types;
        public RequireComponent(Type a) => types = new[] { a };
        public RequireComponent(Type a, Type b) => types = new[] { a, b };
        public RequireComponent(Type a, Type b, Type c) => types = new[] { a, b, c };
    }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteAlways : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class SelectionBaseAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute { public string menuName { get; set; } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    /// <summary>
    /// These four attributes drop their arguments, where Unity keeps them in public fields
    /// (tooltip, header, min and max, minLines and maxLines).
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TextAreaAttribute : Attribute { public TextAreaAttribute() { } public TextAreaAttribute(int minLines, int maxLines) { } }
}
