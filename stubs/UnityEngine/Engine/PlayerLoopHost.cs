// Stands in for the Unity engine: the player loop the host program drives, frame by frame, and the scene's object list.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class PlayerLoopHost
    {
        // Folder under which the player keeps its data (persistentDataPath, temporaryCachePath).
        public static string DataFolder = Environment.GetEnvironmentVariable("HH_DATA") ?? Path.Combine(Environment.CurrentDirectory, "player-data");
        public static bool LogToConsole = true;
        public static bool QuitRequested;
        public static readonly List<string> OpenedUrls = new List<string>();
        // Builds the scene's objects; run again by SceneManager.LoadScene after the old scene is gone.
        public static Action SceneBuilder;
        // Engine parts that need a turn each frame before the scripts (input devices, finished web requests).
        internal static event Action EarlyUpdate;

        internal static readonly List<GameObject> all = new List<GameObject>();
        internal static readonly List<Behaviour> behaviours = new List<Behaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Invocation> invokes = new List<Invocation>();
        internal static readonly List<(Object obj, float at)> destroyQueue = new List<(Object, float)>();
        internal static bool sceneLoadPending;
        static List<Behaviour> updaters = new List<Behaviour>(), lateUpdaters = new List<Behaviour>();
        static bool orderDirty;
        static int seq;

        internal class Invocation { public MonoBehaviour target; public string method; public float at, every; }

        // Live GameObjects in creation order.
        public static IReadOnlyList<GameObject> Objects => all;

        public static void LoadScene() => SceneBuilder?.Invoke();

        public static void Frame(float dt)
        {
            Time.Advance(dt);
            Physics.stamp++;
            EarlyUpdate?.Invoke();
            for (int pass = 0; pass < 8; pass++)
            {
                bool any = false;
                foreach (var b in behaviours.ToArray())
                    if (b.live && !b.started && !b.destroyed && b is MonoBehaviour) { b.started = true; any = true; Call(b, "Start"); }
                if (!any) break;
            }
            if (orderDirty) SortUpdaters();
            foreach (var b in updaters.ToArray()) if (b.live && b.started && !b.destroyed) Call(b, "Update");
            foreach (var i in invokes.ToArray())
            {
                if (!Object.Alive(i.target)) { invokes.Remove(i); continue; }
                if (Time.time < i.at) continue;
                if (i.every > 0f) i.at += i.every; else invokes.Remove(i);
                Call(i.target, i.method);
            }
            foreach (var c in coroutines.ToArray()) if (c.Ready(false)) c.Step();
            if (orderDirty) SortUpdaters();
            foreach (var b in lateUpdaters.ToArray()) if (b.live && b.started && !b.destroyed) Call(b, "LateUpdate");
            RenderPipelineManager.RenderCameras();
            foreach (var b in behaviours.ToArray()) if (b is AudioSource s && b.live) s.Filter(dt);
            foreach (var c in coroutines.ToArray()) if (c.Ready(true)) c.Step();
            // Delayed destroys run here, after the cameras have rendered, while Unity carries them
            // out before rendering.
            var due = destroyQueue.FindAll(d => d.at <= Time.time);
            destroyQueue.RemoveAll(d => d.at <= Time.time);
            foreach (var d in due) DestroyNow(d.obj);
            if (sceneLoadPending)
            {
                sceneLoadPending = false;
                foreach (var go in all.ToArray()) if (go.transform.parent == null && !go.keepOnLoad) DestroyNow(go);
                LoadScene();
            }
            all.RemoveAll(g => g.destroyed);
            behaviours.RemoveAll(b => b.destroyed);
            updaters.RemoveAll(b => b.destroyed);
            lateUpdaters.RemoveAll(b => b.destroyed);
            coroutines.RemoveAll(c => c.done || !Object.Alive(c.owner));
        }

        // Application end: OnApplicationQuit to every behaviour, then the whole scene goes.
        public static void Quit()
        {
            Broadcast("OnApplicationQuit", null);
            foreach (var go in all.ToArray()) if (go.transform.parent == null) DestroyNow(go);
            Application.RaiseQuitting();
        }

        // Sends a message to every live behaviour (OnApplicationFocus, OnApplicationQuit ...).
        public static void Broadcast(string method, object arg)
        {
            foreach (var b in behaviours.ToArray()) if (!b.destroyed && b is MonoBehaviour) Call(b, method, arg, arg != null);
        }

        internal static void Register(Behaviour b)
        {
            b.seq = ++seq;
            behaviours.Add(b);
            orderDirty = true;
        }

        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();
        static int Order(Type t)
        {
            if (!orders.TryGetValue(t, out var o)) orders[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return o;
        }
        static void SortUpdaters()
        {
            orderDirty = false;
            Comparison<Behaviour> cmp = (a, b) => Order(a.GetType()) != Order(b.GetType()) ? Order(a.GetType()).CompareTo(Order(b.GetType())) : a.seq.CompareTo(b.seq);
            updaters = behaviours.FindAll(b => !b.destroyed && Method(b.GetType(), "Update", false) != null);
            lateUpdaters = behaviours.FindAll(b => !b.destroyed && Method(b.GetType(), "LateUpdate", false) != null);
            updaters.Sort(cmp);
            lateUpdaters.Sort(cmp);
        }

        static readonly Dictionary<(Type, string, bool), MethodInfo> methods = new Dictionary<(Type, string, bool), MethodInfo>();
        static MethodInfo Method(Type t, string name, bool oneArg)
        {
            if (methods.TryGetValue((t, name, oneArg), out var m)) return m;
            for (var k = t; k != null && m == null && k != typeof(Behaviour); k = k.BaseType)
                foreach (var mi in k.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (mi.Name == name && !mi.IsGenericMethod && mi.GetParameters().Length == (oneArg ? 1 : 0)) { m = mi; break; }
            return methods[(t, name, oneArg)] = m;
        }

        // Calls a message by name, as the engine does; an IEnumerator it returns runs as a coroutine.
        internal static bool Call(Behaviour b, string name, object arg = null, bool withArg = false)
        {
            var m = (withArg ? Method(b.GetType(), name, true) : null) ?? Method(b.GetType(), name, false);
            if (m == null) return false;
            try
            {
                var r = m.Invoke(b, m.GetParameters().Length == 1 ? new[] { arg } : null);
                // Any message that returns an IEnumerator becomes a coroutine here, whereas Unity
                // allows this only for Start and some event messages and rejects it for Awake,
                // Update and the like.
                if (r is IEnumerator e && b is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            return true;
        }

        // Awake once the object is active, then OnEnable/OnDisable as enabled and activeInHierarchy change.
        internal static void Refresh(Behaviour b)
        {
            if (b.destroyed) return;
            bool active = b.go.activeInHierarchy;
            if (active && !b.awoken) { b.awoken = true; Call(b, "Awake"); if (b.destroyed) return; }
            bool want = b._enabled && b.go.activeInHierarchy;
            if (want == b.live) return;
            b.live = want;
            Call(b, want ? "OnEnable" : "OnDisable");
        }

        internal static void RefreshTree(Transform t)
        {
            foreach (var c in t.go.components.ToArray()) if (c is Behaviour b) Refresh(b);
            foreach (var ch in t.children.ToArray()) RefreshTree(ch);
            if (!t.go.activeInHierarchy) foreach (var c in coroutines) if (c.owner.go == t.go) c.done = true;
        }

        internal static void DestroyNow(Object o)
        {
            if (!Object.Alive(o)) return;
            switch (o)
            {
                case Transform _: Debug.LogError("Destroying the transform component is not permitted."); return;
                case GameObject go:
                    var tree = new List<Component>();
                    Gather(go.transform, tree);
                    foreach (var c in tree) if (c is Behaviour x && x.live) { x.live = false; Call(x, "OnDisable"); }
                    foreach (var c in tree) if (c is Behaviour x && x.awoken) Call(x, "OnDestroy");
                    foreach (var c in tree) { c.destroyed = true; c.go.destroyed = true; }
                    go.transform._parent?.children.Remove(go.transform);
                    break;
                case Component one:
                    if (one is Behaviour b && b.live) { b.live = false; Call(b, "OnDisable"); }
                    if (one is Behaviour d && d.awoken) Call(d, "OnDestroy");
                    one.destroyed = true;
                    one.go.components.Remove(one);
                    break;
                default: o.destroyed = true; break;
            }
        }
        static void Gather(Transform t, List<Component> into)
        {
            into.AddRange(t.go.components);
            foreach (var ch in t.children) Gather(ch, into);
        }
    }
}
