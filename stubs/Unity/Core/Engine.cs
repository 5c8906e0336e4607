// Stand-in for the Unity engine's player loop: Time, the frame step (Start, Update, coroutines, LateUpdate,
// destroys), component lifecycle (Awake, OnEnable, OnDisable, OnDestroy) and scene loads.
// Engine.Frame / Engine.Run / Engine.LoadScene are stand-in-only entries for the host and the tests.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
    }

    public static class Engine
    {
        static double clock;

        // Behaviours waiting for Start, and those with Update / LateUpdate, in creation order.
        static readonly List<MonoBehaviour> pendingStart = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> updaters = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> lateUpdaters = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<(Object obj, double at)> destroyQueue = new List<(Object, double)>();

        // ---- stand-in-only entries ----

        // One frame: Time moves on by dt; pending Starts, Updates, coroutines, LateUpdates, then the
        // destroys asked for.
        public static void Frame(float dt = 1f / 60f)
        {
            Time.frameCount++;
            clock += dt;
            Time.time = (float)clock;
            Time.deltaTime = dt;
            // realtimeSinceStartup follows the simulated clock here and moves only when Frame
            // runs, whereas in Unity it is real elapsed time, independent of frames and of dt.
            Time.realtimeSinceStartup = (float)clock;

            var buffer = pendingStart.ToArray();
            for (int i = 0; i < buffer.Length; i++)
            {
                MonoBehaviour mb = buffer[i];
                if (mb.destroyed || mb.started || !mb.isOn) continue;
                mb.started = true;
                pendingStart.Remove(mb);
                MethodInfo start = Life.Of(mb.GetType()).Start;
                if (start == null) continue;
                object r = Call(start, mb);
                if (r is IEnumerator e && !mb.destroyed) StartCoroutine(mb, e, null);
            }

            buffer = updaters.ToArray();
            for (int i = 0; i < buffer.Length; i++)
            {
                MonoBehaviour mb = buffer[i];
                if (!mb.destroyed && mb.started && mb.isOn) Call(Life.Of(mb.GetType()).Update, mb);
            }

            StepCoroutines();

            buffer = lateUpdaters.ToArray();
            for (int i = 0; i < buffer.Length; i++)
            {
                MonoBehaviour mb = buffer[i];
                if (!mb.destroyed && mb.started && mb.isOn) Call(Life.Of(mb.GetType()).LateUpdate, mb);
            }

            if (destroyQueue.Count > 0)
            {
                var due = new List<Object>();
                for (int i = 0; i < destroyQueue.Count; i++)
                {
                    if (destroyQueue[i].at > clock) continue;
                    due.Add(destroyQueue[i].obj);
                    destroyQueue.RemoveAt(i--);
                }
                foreach (Object o in due)
                    if (!o.destroyed) DestroyNow(o);
            }
        }

        // Frames for the given time.
        public static void Run(float seconds, float dt = 1f / 60f)
        {
            int frames = Math.Max(1, (int)Math.Round(seconds / dt));
            for (int i = 0; i < frames; i++) Frame(dt);
        }

        // Like loading a scene: every root object not kept by DontDestroyOnLoad (or hidden, DontSave) goes.
        public static void LoadScene()
        {
            foreach (Object o in Registry.Of(typeof(GameObject)))
            {
                var go = (GameObject)o;
                if (go.destroyed || go.transform.parentT != null) continue;
                if (go.dontDestroyOnLoad || (go.hideFlags & HideFlags.DontSave) != 0) continue;
                DestroyNow(go);
            }
        }

        // ---- creation and lifecycle ----

        internal static Object Create(Type type)
        {
            try { return (Object)Activator.CreateInstance(type, true); }
            catch (TargetInvocationException e) { throw e.InnerException ?? e; }
        }

        internal static void Attach(GameObject go, Component c)
        {
            c.gameObject = go;
            go.components.Add(c);
            if (c is MonoBehaviour mb)
            {
                Life life = Life.Of(mb.GetType());
                pendingStart.Add(mb);
                if (life.Update != null) updaters.Add(mb);
                if (life.LateUpdate != null) lateUpdaters.Add(mb);
            }
        }

        // After an object's active state (or parent) changed: Awake / OnEnable / OnDisable through its tree.
        internal static void Refresh(GameObject go)
        {
            if (go is null || go.destroyed) return;
            bool active = go.activeInHierarchy;
            if (go.components.Count > 1)
                foreach (Component c in go.components.ToArray())
                    if (c is MonoBehaviour mb) RefreshBehaviour(mb, active);
            foreach (Transform child in go.transform.children.ToArray())
                Refresh(child.gameObject);
        }

        internal static void RefreshBehaviour(MonoBehaviour mb, bool goActive)
        {
            if (mb.destroyed) return;
            Life life = Life.Of(mb.GetType());
            if (goActive && !mb.awoken)
            {
                mb.awoken = true;
                Call(life.Awake, mb);
                if (mb.destroyed) return;
                goActive = mb.gameObject.activeInHierarchy;
            }
            bool want = goActive && mb.enabledFlag && mb.awoken;
            if (want && !mb.isOn)
            {
                mb.isOn = true;
                Call(life.OnEnable, mb);
            }
            else if (!want && mb.isOn)
            {
                mb.isOn = false;
                Call(life.OnDisable, mb);
            }
            // A deactivated object loses its coroutines; a merely disabled behaviour keeps them.
            if (!goActive && mb.coroutines.Count > 0) mb.StopAllCoroutines();
        }

        // Awake and OnEnable of a new ScriptableObject.
        internal static void CallAwake(Object o)
        {
            Life life = Life.Of(o.GetType());
            Call(life.Awake, o);
            Call(life.OnEnable, o);
        }

        static object Call(MethodInfo m, object target)
        {
            if (m == null) return null;
            try { return m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
            return null;
        }

        // ---- destroy ----

        internal static void QueueDestroy(Object o, float delay)
        {
            destroyQueue.Add((o, clock + Math.Max(0f, delay)));
        }

        internal static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            switch (o)
            {
                case GameObject go: DestroyGameObject(go); break;
                case Transform t: Debug.LogError("Can't destroy Transform component of '" + t.name + "'."); break;
                case Component c: DestroyComponent(c, true); break;
                default:
                    o.destroyed = true;
                    Registry.Remove(o);
                    // A destroyed ScriptableObject gets only OnDestroy here, whereas Unity calls
                    // OnDisable on it before OnDestroy.
                    if (o is ScriptableObject) Call(Life.Of(o.GetType()).OnDestroy, o);
                    break;
            }
        }

        static void DestroyGameObject(GameObject go)
        {
            // Children first go with it; the object leaves its parent.
            foreach (Transform child in go.transform.children.ToArray())
                if (!child.destroyed) DestroyGameObject(child.gameObject);
            foreach (Component c in go.components.ToArray())
                if (c is MonoBehaviour mb && mb.isOn) { mb.isOn = false; Call(Life.Of(mb.GetType()).OnDisable, mb); }
            foreach (Component c in go.components.ToArray())
                if (!(c is Transform)) DestroyComponent(c, false);
            Transform tr = go.transform;
            tr.parentT?.children.Remove(tr);
            tr.parentT = null;
            tr.destroyed = true;
            Registry.Remove(tr);
            go.destroyed = true;
            Registry.Remove(go);
        }

        static void DestroyComponent(Component c, bool detach)
        {
            if (c.destroyed) return;
            if (c is MonoBehaviour mb)
            {
                if (mb.isOn) { mb.isOn = false; Call(Life.Of(mb.GetType()).OnDisable, mb); }
                mb.StopAllCoroutines();
                if (mb.awoken) Call(Life.Of(mb.GetType()).OnDestroy, mb);
                pendingStart.Remove(mb);
                updaters.Remove(mb);
                lateUpdaters.Remove(mb);
            }
            c.destroyed = true;
            Registry.Remove(c);
            c.gameObject.components.Remove(c);
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            if (routine == null) return null;
            if (owner.destroyed || !owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(owner, routine, methodName);
            owner.coroutines.Add(co);
            coroutines.Add(co);
            co.Step();
            return co;
        }

        static void StepCoroutines()
        {
            if (coroutines.Count == 0) return;
            foreach (Coroutine co in coroutines.ToArray())
                if (!co.done && co.Ready()) co.Step();
            coroutines.RemoveAll(c => c.done);
        }

        internal static double Clock => clock;
    }

    // The lifecycle methods of a type, found by name like the engine does (private ones too).
    internal sealed class Life
    {
        static readonly Dictionary<Type, Life> cache = new Dictionary<Type, Life>();
        internal MethodInfo Awake, Start, Update, LateUpdate, OnEnable, OnDisable, OnDestroy;

        internal static Life Of(Type type)
        {
            if (cache.TryGetValue(type, out Life life)) return life;
            life = new Life
            {
                Awake = Find(type, "Awake"),
                Start = Find(type, "Start"),
                Update = Find(type, "Update"),
                LateUpdate = Find(type, "LateUpdate"),
                OnEnable = Find(type, "OnEnable"),
                OnDisable = Find(type, "OnDisable"),
                OnDestroy = Find(type, "OnDestroy")
            };
            cache[type] = life;
            return life;
        }

        static MethodInfo Find(Type type, string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, flags, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }
    }
}
