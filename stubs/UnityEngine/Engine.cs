// Stand-in for the Unity engine's player loop (UnityEngine internals): the object registry, the MonoBehaviour
// lifecycle in Unity's order, coroutines, Invoke, the main-thread SynchronizationContext, deferred Destroy and quit.
// The player program (player/) drives it: Boot, RunInitializers, then Frame until Exited.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

[assembly: InternalsVisibleTo("torrinex")]

namespace UnityEngine
{
    internal static class Engine
    {
        internal static GameObject constructing;
        internal static int mainThreadId;
        static readonly List<Object> live = new List<Object>();
        static int deadCount;
        static readonly HashSet<Component> awoken = new HashSet<Component>();
        static readonly HashSet<Component> enabledNow = new HashSet<Component>();
        static readonly HashSet<Component> started = new HashSet<Component>();
        static readonly List<Component> pendingStart = new List<Component>();
        static readonly List<Component> behaviours = new List<Component>();
        static bool behavioursDirty;
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<(MonoBehaviour target, string method, double at, float repeat)> invokes = new List<(MonoBehaviour, string, double, float)>();
        static readonly List<Object> destroyQueue = new List<Object>();
        static readonly List<(Object obj, double at)> destroyLater = new List<(Object, double)>();
        static readonly MainThreadContext context = new MainThreadContext();
        internal static bool quitRequested;
        internal static int exitCode;
        internal static bool Exited { get; private set; }
        internal static int ExitCode => exitCode;

        /// <summary>Raised at the start of each frame, before Start and Update (the input system updates here).</summary>
        internal static event Action EarlyUpdate;
        /// <summary>Raised for each fixed step after FixedUpdate (the physics stand-in steps here).</summary>
        internal static event Action<float> FixedStep;
        /// <summary>Raised after LateUpdate, where Unity renders (canvases rebuild here).</summary>
        internal static event Action BeforeRender;

        internal static void Boot(string[] args)
        {
            mainThreadId = Environment.CurrentManagedThreadId;
            SynchronizationContext.SetSynchronizationContext(context);
            Application.Configure(args);
            Time.Start();
        }

        /// <summary>Runs every [RuntimeInitializeOnLoadMethod] of the given load type in the assembly.</summary>
        internal static void RunInitializers(Assembly assembly, RuntimeInitializeLoadType loadType)
        {
            Type[] types;
            try { types = assembly.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            var methods = types.OrderBy(t => t.FullName, StringComparer.Ordinal)
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(m => m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() is { } a && a.loadType == loadType && m.GetParameters().Length == 0 && !m.ContainsGenericParameters)
                .ToList();
            foreach (var m in methods)
            {
                try { m.Invoke(null, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                context.Pump();
            }
        }

        // ---- registry ----
        internal static void Register(Object o)
        {
            live.Add(o);
            if (!byType.TryGetValue(o.GetType(), out var list)) { byType[o.GetType()] = list = new List<Object>(); matching.Clear(); }
            list.Add(o);
            if (o is MonoBehaviour) { behaviours.Add((Component)o); behavioursDirty = true; }
        }
        static void Unregister(Object o)
        {
            o.destroyed = true;
            deadCount++;
            if (deadCount > 256 && deadCount > live.Count / 2)
            {
                live.RemoveAll(x => x.destroyed); behaviours.RemoveAll(x => x.destroyed); deadCount = 0;
                foreach (var list in byType.Values) list.RemoveAll(x => x.destroyed);
            }
        }
        // Objects by their own type, and for each asked type the types that are it, so a find reads only its own kind.
        static readonly Dictionary<Type, List<Object>> byType = new Dictionary<Type, List<Object>>();
        static readonly Dictionary<Type, List<Object>[]> matching = new Dictionary<Type, List<Object>[]>();
        internal static IEnumerable<Object> Find(Type type, bool includeInactive)
        {
            if (!matching.TryGetValue(type, out var lists))
                matching[type] = lists = byType.Where(p => type.IsAssignableFrom(p.Key)).Select(p => p.Value).ToArray();
            var found = lists.Length == 1 ? lists[0].ToArray() : lists.SelectMany(l => l).OrderBy(o => o.GetInstanceID()).ToArray();
            foreach (var o in found)
            {
                if (o.destroyed) continue;
                if (!includeInactive)
                {
                    if (o is Component c && (c.gameObject == null || !c.gameObject.activeInHierarchy)) continue;
                    if (o is GameObject g && !g.activeInHierarchy) continue;
                }
                yield return o;
            }
        }
        internal static IEnumerable<GameObject> Roots() => Find(typeof(Transform), true).Cast<Transform>().Where(t => !t.destroyed && t.parent == null).Select(t => t.gameObject).ToArray();

        // ---- messages ----
        sealed class Messages
        {
            public readonly Dictionary<string, MethodInfo> methods = new Dictionary<string, MethodInfo>();
            public int order;
        }
        static readonly Dictionary<Type, Messages> messageCache = new Dictionary<Type, Messages>();
        static readonly string[] MessageNames = { "Awake", "OnEnable", "OnDisable", "Start", "Update", "LateUpdate", "FixedUpdate", "OnDestroy", "OnApplicationQuit", "OnApplicationFocus", "OnApplicationPause", "OnGUI", "OnRectTransformDimensionsChange" };
        static Messages MessagesOf(Type type)
        {
            if (messageCache.TryGetValue(type, out var m)) return m;
            m = new Messages { order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0 };
            for (var t = type; t != null && t != typeof(Object); t = t.BaseType)
                foreach (var mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (Array.IndexOf(MessageNames, mi.Name) >= 0 && !m.methods.ContainsKey(mi.Name) && !mi.ContainsGenericParameters
                        && (mi.GetParameters().Length == 0 || (mi.Name is "OnApplicationFocus" or "OnApplicationPause" && mi.GetParameters().Length == 1)))
                        m.methods[mi.Name] = mi;
            messageCache[type] = m;
            return m;
        }
        internal static bool Has(Object o, string message) => MessagesOf(o.GetType()).methods.ContainsKey(message);
        internal static object InvokeMessage(Object o, string message, params object[] args)
        {
            if (!MessagesOf(o.GetType()).methods.TryGetValue(message, out var mi)) return null;
            try { return mi.Invoke(o, mi.GetParameters().Length == 0 ? null : args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return null; }
        }

        // ---- lifecycle ----
        internal static bool Awoken(Component c) => awoken.Contains(c);
        internal static void Awaken(Component c)
        {
            if (!c.gameObject.activeInHierarchy) return;
            if (awoken.Add(c)) InvokeMessage(c, "Awake");
            if (c.destroyed) return;
            if (c is Behaviour b && b.enabledField && c.gameObject.activeInHierarchy && enabledNow.Add(c))
            {
                InvokeMessage(c, "OnEnable");
                if (!started.Contains(c) && c is MonoBehaviour && !pendingStart.Contains(c)) pendingStart.Add(c);
            }
        }
        internal static void EnabledChanged(Behaviour b)
        {
            if (b.destroyed || b.gameObject == null || !b.gameObject.activeInHierarchy || !awoken.Contains(b)) return;
            if (b.enabledField) Awaken(b);
            else if (enabledNow.Remove(b)) InvokeMessage(b, "OnDisable");
        }
        internal static void ActiveChanged(GameObject go, bool nowActive)
        {
            foreach (var c in go.components.ToArray())
            {
                if (c.destroyed || c is Transform) continue;
                if (nowActive) Awaken(c);
                else
                {
                    if (enabledNow.Remove(c)) InvokeMessage(c, "OnDisable");
                    if (c is MonoBehaviour mb) StopCoroutines(mb);
                }
            }
            foreach (var child in go.transform.children.ToArray())
                if (child.gameObject.selfActive) ActiveChanged(child.gameObject, nowActive);
        }

        // ---- destroy ----
        internal static void QueueDestroy(Object o) { if (!destroyQueue.Contains(o)) destroyQueue.Add(o); }
        internal static void DestroyLater(Object o, double at) => destroyLater.Add((o, at));
        internal static void DestroyNow(Object o)
        {
            if (!Object.Alive(o)) return;
            if (o is GameObject go)
            {
                var all = go.transform.Walk(true).Select(t => t.gameObject).ToList();
                foreach (var g in all) foreach (var c in g.components.ToArray())
                    if (enabledNow.Remove(c)) InvokeMessage(c, "OnDisable");
                foreach (var g in all)
                {
                    foreach (var c in g.components.ToArray()) DestroyComponent(c, false);
                    Unregister(g);
                }
                go.transform.SetParentRaw(null);
            }
            else if (o is Transform t) DestroyNow(t.gameObject);
            else if (o is Component c)
            {
                DestroyComponent(c, true);
                c.gameObject?.components.Remove(c);
            }
            else { o.OnDestroyObject(); Unregister(o); }
        }
        static void DestroyComponent(Component c, bool single)
        {
            if (c.destroyed) return;
            if (single && enabledNow.Remove(c)) InvokeMessage(c, "OnDisable");
            enabledNow.Remove(c);
            if (c is MonoBehaviour mb) { StopCoroutines(mb); CancelInvoke(mb, null); }
            if (awoken.Remove(c)) InvokeMessage(c, "OnDestroy");
            c.OnDestroyObject();
            started.Remove(c); pendingStart.Remove(c);
            Unregister(c);
        }

        // ---- coroutines ----
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            coroutines.Add(co);
            Step(co);
            return co;
        }
        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var co in coroutines) if (co.owner == owner && co.routine == routine) co.stopped = true;
        }
        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (var co in coroutines) if (ReferenceEquals(co.owner, owner)) co.stopped = true;
        }
        static void Step(Coroutine co)
        {
            co.waiting = null;
            while (!co.stopped)
            {
                if (co.stack.Count == 0) { co.done = true; return; }
                var top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co.done = true; co.stopped = true; return; }
                if (!more) { co.stack.Pop(); continue; }
                var current = top.Current;
                switch (current)
                {
                    case null: co.waiting = null; return;
                    case WaitForSeconds w: co.waiting = w; co.waitUntil = Time.timeAsDouble + w.seconds; return;
                    case WaitForEndOfFrame _: case WaitForFixedUpdate _: case Coroutine _: case AsyncOperation _:
                        co.waiting = current; return;
                    case IEnumerator nested: co.stack.Push(nested); continue;
                    default: co.waiting = null; return;
                }
            }
        }
        static bool Ready(Coroutine co, bool endOfFrame)
        {
            switch (co.waiting)
            {
                case WaitForEndOfFrame _: return endOfFrame;
                case WaitForSeconds _: return !endOfFrame && Time.timeAsDouble >= co.waitUntil;
                case Coroutine other: return !endOfFrame && (other.done || other.stopped);
                case AsyncOperation op: return !endOfFrame && op.isDone;
                default: return !endOfFrame;
            }
        }
        static void RunCoroutines(bool endOfFrame)
        {
            foreach (var co in coroutines.ToArray())
            {
                if (co.done || co.stopped) continue;
                if (!Object.Alive(co.owner)) { co.stopped = true; continue; }
                if (Ready(co, endOfFrame)) Step(co);
            }
            coroutines.RemoveAll(c => c.done || c.stopped);
        }

        // ---- Invoke ----
        internal static void Invoke(MonoBehaviour target, string method, float delay, float repeat) => invokes.Add((target, method, Time.timeAsDouble + delay, repeat));
        internal static void CancelInvoke(MonoBehaviour target, string method) => invokes.RemoveAll(i => ReferenceEquals(i.target, target) && (method == null || i.method == method));
        internal static bool IsInvoking(MonoBehaviour target, string method) => invokes.Any(i => ReferenceEquals(i.target, target) && i.method == method);
        static void RunInvokes()
        {
            var now = Time.timeAsDouble;
            foreach (var inv in invokes.Where(i => i.at <= now).ToArray())
            {
                invokes.Remove(inv);
                if (!Object.Alive(inv.target)) continue;
                if (inv.repeat > 0) invokes.Add((inv.target, inv.method, inv.at + inv.repeat, inv.repeat));
                MethodInfo mi = null;
                for (var t = inv.target.GetType(); t != null && mi == null; t = t.BaseType)
                    mi = t.GetMethod(inv.method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (mi == null) { Debug.LogError("Trying to Invoke method: " + inv.target.GetType().Name + "." + inv.method + " couldn't be called."); continue; }
                try { mi.Invoke(inv.target, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            }
        }

        // ---- main thread context ----
        internal static void Post(Action action) => context.Post(_ => action(), null);
        internal static bool OnMainThread => Environment.CurrentManagedThreadId == mainThreadId;
        sealed class MainThreadContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback callback, object state)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
            public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (OnMainThread) { d(state); return; }
                using var done = new ManualResetEventSlim();
                Exception error = null;
                queue.Enqueue((s => { try { d(s); } catch (Exception e) { error = e; } finally { done.Set(); } }, state));
                done.Wait();
                if (error != null) throw error;
            }
            public override SynchronizationContext CreateCopy() => this;
            public void Pump()
            {
                int n = queue.Count;
                for (int i = 0; i < n && queue.TryDequeue(out var item); i++)
                {
                    try { item.callback(item.state); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
        }

        // ---- the frame ----
        static void RunStarts()
        {
            while (pendingStart.Count > 0)
            {
                var batch = pendingStart.ToArray();
                pendingStart.Clear();
                foreach (var c in batch)
                {
                    if (c.destroyed || started.Contains(c)) continue;
                    if (!((Behaviour)c).isActiveAndEnabled) { continue; }
                    started.Add(c);
                    var result = InvokeMessage(c, "Start");
                    if (result is IEnumerator e && c is MonoBehaviour mb && Object.Alive(mb)) StartCoroutine(mb, e);
                }
            }
        }
        static Component[] Ordered()
        {
            if (behavioursDirty)
            {
                behaviours.RemoveAll(b => b.destroyed);
                var sorted = behaviours.Select((b, i) => (b, i)).OrderBy(x => MessagesOf(x.b.GetType()).order).ThenBy(x => x.i).Select(x => x.b).ToList();
                behaviours.Clear(); behaviours.AddRange(sorted);
                behavioursDirty = false;
            }
            return behaviours.ToArray();
        }
        static void Broadcast(string message)
        {
            foreach (var c in Ordered())
                if (!c.destroyed && started.Contains(c) && enabledNow.Contains(c) && Has(c, message)) InvokeMessage(c, message);
        }

        internal static void Frame()
        {
            Time.BeginFrame();
            EarlyUpdate?.Invoke();
            RunStarts();
            Time.fixedAccumulator += Time.deltaTime;
            int steps = 0;
            while (Time.fixedAccumulator >= Time.fixedDeltaTime && steps++ < 10)
            {
                Time.inFixedStep = true;
                Time.fixedTimeAsDouble += Time.fixedDeltaTime;
                Broadcast("FixedUpdate");
                FixedStep?.Invoke(Time.fixedDeltaTime);
                Time.inFixedStep = false;
                Time.fixedAccumulator -= Time.fixedDeltaTime;
            }
            if (steps >= 10) Time.fixedAccumulator = 0;
            RunStarts();
            Broadcast("Update");
            RunCoroutines(false);
            RunInvokes();
            context.Pump();
            Broadcast("LateUpdate");
            BeforeRender?.Invoke();
            RunCoroutines(true);
            FlushDestroys();
            if (quitRequested) TryQuit();
        }

        static void FlushDestroys()
        {
            var now = Time.timeAsDouble;
            foreach (var d in destroyLater.Where(d => d.at <= now).ToArray()) { destroyLater.Remove(d); QueueDestroy(d.obj); }
            while (destroyQueue.Count > 0)
            {
                var batch = destroyQueue.ToArray();
                destroyQueue.Clear();
                foreach (var o in batch) DestroyNow(o);
            }
        }

        /// <summary>Sends OnApplicationFocus to every behaviour, as the player does when its window gains or loses focus.</summary>
        internal static void FocusChanged(bool focused)
        {
            Application.SetFocus(focused);
            foreach (var c in Ordered()) if (!c.destroyed && enabledNow.Contains(c)) InvokeMessage(c, "OnApplicationFocus", focused);
        }

        static void TryQuit()
        {
            quitRequested = false;
            if (!Application.AskWantsToQuit()) return;
            Application.RaiseQuitting();
            foreach (var c in Ordered()) if (!c.destroyed && Has(c, "OnApplicationQuit")) InvokeMessage(c, "OnApplicationQuit");
            foreach (var root in Roots().ToArray()) DestroyNow(root);
            context.Pump();
            PlayerPrefs.Save();
            Exited = true;
        }
    }
}
