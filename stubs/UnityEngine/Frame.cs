// Stand-in for the engine (UnityEngine): the frame loop and its driver (virtual time, messages, coroutines,
// end-of-frame destroys, scene loads), and the clock, window and settings statics.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static partial class EngineDriver
    {
        static readonly List<GameObject> _objects = new List<GameObject>();
        static readonly List<Component> _components = new List<Component>();
        static readonly List<WeakReference<Object>> _others = new List<WeakReference<Object>>();
        static readonly List<Coroutine> _routines = new List<Coroutine>();
        static readonly List<Object> _doomed = new List<Object>();
        static readonly Dictionary<System.Type, MethodInfo[]> _messageCache = new Dictionary<System.Type, MethodInfo[]>();
        static readonly string[] MessageNames = { "Awake", "Start", "FixedUpdate", "Update", "LateUpdate", "OnGUI", "OnDestroy" };
        const int Awake = 0, Start = 1, FixedUpdate = 2, Update = 3, LateUpdate = 4, OnGUI = 5, OnDestroy = 6;
        static int _othersPruneAt = 1024;

        internal static double Now, Delta = 0.02;

        /// <summary>Driver: seconds per frame (default 0.02).</summary>
        public static float Step { get; set; } = 0.02f;

        /// <summary>Driver: runs at stage 2 of every frame (the networking stand-in delivers its events here).</summary>
        public static event Action BeforeFrame;

        /// <summary>Driver: one frame.</summary>
        public static void Frame()
        {
            Delta = Step;
            Now += Step;
            Input.Latch();
            try { BeforeFrame?.Invoke(); } catch (Exception e) { Log("BeforeFrame", e); }
            MonoBehaviour[] bs = _components.OfType<MonoBehaviour>().ToArray();
            foreach (MonoBehaviour b in bs)
            {
                if (!Runs(b)) continue;
                if (!b.Started) { b.Started = true; Send(b, Start); }
                // FixedUpdate runs exactly once per frame here, right after Start; Unity runs it
                // zero or more times per frame, as its fixed timestep requires.
                if (Runs(b)) Send(b, FixedUpdate);
            }
            foreach (MonoBehaviour b in bs) if (Runs(b) && b.Started) Send(b, Update);
            foreach (Component c in _components.ToArray())
            {
                if (c.Dead) continue;
                try { c.EngineTick(); } catch (Exception e) { Log(c.GetType().Name + ".EngineTick", e); }
            }
            StepRoutines();
            foreach (MonoBehaviour b in bs) if (Runs(b) && b.Started) Send(b, LateUpdate);
            GUI.BeginPass();
            // OnGUI is sent once per frame here; Unity calls it several times per frame, once for
            // each GUI event such as layout and repaint.
            try { foreach (MonoBehaviour b in bs) if (Runs(b) && b.Started) Send(b, OnGUI); }
            finally { GUI.EndPass(); }
            DestroyQueued();
            Input.EndFrame();
        }

        /// <summary>Driver: n frames.</summary>
        public static void Frames(int n)
        {
            for (int i = 0; i < n; i++) Frame();
        }

        /// <summary>Driver: frames until s virtual seconds have passed.</summary>
        public static void Seconds(float s)
        {
            double end = Now + s - 1e-6;
            while (Now < end) Frame();
        }

        /// <summary>Driver: frames until cond is true (checked before each frame, 1 ms real sleep between frames); false on timeout.</summary>
        public static bool Until(Func<bool> cond, float maxSeconds)
        {
            double end = Now + maxSeconds - 1e-6;
            while (true)
            {
                if (cond()) return true;
                if (Now >= end) return false;
                Frame();
                Thread.Sleep(1);
            }
        }

        /// <summary>Driver: loads a scene: every root object not kept by DontDestroyOnLoad is destroyed, then sceneLoaded fires.</summary>
        public static void LoadScene(string name)
        {
            // Loading only destroys the old root objects and fires sceneLoaded; no objects of the
            // new scene are made, unlike Unity's scene loading.
            foreach (GameObject go in _objects.ToArray())
                if (!go.Dead && go.transform.parent is null && !go.KeepOnLoad) DestroyNow(go);
            DestroyQueued();
            SceneManager.Fire(new Scene(name), LoadSceneMode.Single);
        }

        /// <summary>Driver: destroys every object and puts the engine back to its start state.</summary>
        public static void Reset()
        {
            foreach (GameObject go in _objects.ToArray())
                if (!go.Dead && go.transform.parent is null) DestroyNow(go);
            DestroyQueued();
            foreach (GameObject go in _objects) go.Dead = true;
            foreach (Component c in _components) c.Dead = true;
            foreach (WeakReference<Object> w in _others)
                if (w.TryGetTarget(out Object o)) o.Dead = true;
            _objects.Clear();
            _components.Clear();
            _others.Clear();
            _routines.Clear();
            _doomed.Clear();
            Input.Clear();
            GUI.ResetDriver();
            Now = 0;
            Delta = Step;
            Screen.width = 1920;
            Screen.height = 1080;
            Application.isFocused = true;
            Application.targetFrameRate = -1;
            QualitySettings.vSyncCount = 1;
            QualitySettings.shadowDistance = 150f;
            RenderSettings.Defaults();
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            Camera.onPreCull = null;
            Camera.onPostRender = null;
            SceneManager.Clear();
            Random.Reseed();
        }

        /// <summary>Driver: sets the window size (Screen.width, Screen.height).</summary>
        public static void SetScreen(int w, int h)
        {
            Screen.width = w;
            Screen.height = h;
        }

        /// <summary>Driver: whether the game window has the focus (Application.isFocused).</summary>
        public static void Focus(bool focused) => Application.isFocused = focused;

        /// <summary>Driver: key k is down in the next frame (GetKeyDown and GetKey true for that frame).</summary>
        public static void Press(KeyCode k) => Input.Press(k);

        /// <summary>Driver: key k is held from the next frame until released.</summary>
        public static void Hold(KeyCode k, bool down) => Input.Hold(k, down);

        /// <summary>Driver: mouse button goes down in the next frame.</summary>
        public static void Click(int button) => Input.Click(button);

        /// <summary>Driver: mouse button is held from the next frame until released.</summary>
        public static void HoldMouse(int button, bool down) => Input.HoldMouse(button, down);

        /// <summary>Driver: Input.mouseScrollDelta.y for the next frame.</summary>
        public static void Scroll(float y) => Input.Scroll(y);

        /// <summary>Driver: Input.GetAxisRaw(name) returns value until changed.</summary>
        public static void Axis(string name, float value) => Input.SetAxis(name, value);

        // ---- engine internals ----

        internal static void Register(Object o)
        {
            if (o is GameObject go) _objects.Add(go);
            else if (o is Component c) _components.Add(c);
            else
            {
                if (_others.Count >= _othersPruneAt)
                {
                    _others.RemoveAll(w => !w.TryGetTarget(out Object x) || x.Dead);
                    _othersPruneAt = Math.Max(1024, _others.Count * 2);
                }
                _others.Add(new WeakReference<Object>(o));
            }
        }

        internal static T[] FindLive<T>() where T : Object
        {
            var list = new List<T>();
            if (typeof(Component).IsAssignableFrom(typeof(T)) || typeof(T).IsAssignableFrom(typeof(Component)))
                foreach (Component c in _components)
                    if (!c.Dead && c is T t && c.gameObject is object && c.gameObject.activeInHierarchy) list.Add(t);
            if (typeof(T).IsAssignableFrom(typeof(GameObject)))
                foreach (GameObject go in _objects)
                    if (!go.Dead && go.activeInHierarchy && go is T t) list.Add(t);
            if (!typeof(Component).IsAssignableFrom(typeof(T)) && typeof(T) != typeof(GameObject))
                foreach (WeakReference<Object> w in _others)
                    if (w.TryGetTarget(out Object o) && !o.Dead && o is T t) list.Add(t);
            return list.ToArray();
        }

        static bool Runs(MonoBehaviour b) =>
            !b.Dead && b.Awoken && b.enabled && b.gameObject is object && b.gameObject.activeInHierarchy;

        static void Log(string where, Exception e)
        {
            if (e is TargetInvocationException && e.InnerException is object) e = e.InnerException;
            Console.Error.WriteLine($"[Engine] Exception in {where}: {e}");
        }

        static void Send(MonoBehaviour b, int message)
        {
            if (b.Messages is null)
            {
                System.Type type = b.GetType();
                if (!_messageCache.TryGetValue(type, out MethodInfo[] methods))
                {
                    methods = new MethodInfo[MessageNames.Length];
                    for (int i = 0; i < methods.Length; i++) methods[i] = FindMessage(type, MessageNames[i]);
                    _messageCache[type] = methods;
                }
                b.Messages = methods.Select(m => m is null ? null : (Action)Delegate.CreateDelegate(typeof(Action), b, m)).ToArray();
            }
            Action a = b.Messages[message];
            if (a is null) return;
            try { a(); } catch (Exception e) { Log(b.GetType().Name + "." + MessageNames[message], e); }
        }

        static MethodInfo FindMessage(System.Type type, string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (System.Type t = type; t is object && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, flags, null, System.Type.EmptyTypes, null);
                // A message method that returns a value is never called here, so an IEnumerator
                // Start is not run; Unity runs such a Start as a coroutine.
                if (m is object) return m.ReturnType == typeof(void) ? m : null;
            }
            return null;
        }

        // Awake for a component added to (or already on) an active object.
        internal static void AwakeOne(Component c)
        {
            if (c.Awoken || c.Dead) return;
            c.Awoken = true;
            if (c is MonoBehaviour b) Send(b, Awake);
        }

        // Awake for every not yet awoken component under an object that just became active.
        internal static void AwakeTree(GameObject go)
        {
            if (go.Dead || !go.activeInHierarchy) return;
            foreach (Component c in go.Components.ToArray()) AwakeOne(c);
            foreach (Transform child in go.transform.Children.ToArray()) AwakeTree(child.gameObject);
        }

        internal static void QueueDestroy(Object o)
        {
            if (!_doomed.Contains(o)) _doomed.Add(o);
        }

        static void DestroyQueued()
        {
            while (_doomed.Count > 0)
            {
                Object o = _doomed[0];
                _doomed.RemoveAt(0);
                DestroyNow(o);
            }
        }

        static void DestroyNow(Object o)
        {
            if (o.Dead) return;
            if (o is GameObject go)
            {
                var tree = new List<GameObject>();
                Gather(go, tree);
                foreach (GameObject g in tree)
                    foreach (Component c in g.Components.ToArray())
                        if (c is MonoBehaviour b && b.Awoken && !b.Dead) Send(b, OnDestroy);
                go.transform.Detach();
                foreach (GameObject g in tree)
                {
                    foreach (Component c in g.Components) c.Dead = true;
                    g.Components.Clear();
                    g.Dead = true;
                }
                _objects.RemoveAll(x => x.Dead);
                _components.RemoveAll(x => x.Dead);
            }
            else if (o is Component c)
            {
                // Destroying a Transform is silently ignored here; Unity refuses it too, but logs
                // an error.
                if (c is Transform) return;
                if (c is MonoBehaviour b && b.Awoken) Send(b, OnDestroy);
                c.Dead = true;
                c.gameObject?.Components.Remove(c);
                _components.Remove(c);
            }
            else o.Dead = true;
        }

        static void Gather(GameObject go, List<GameObject> tree)
        {
            tree.Add(go);
            foreach (Transform child in go.transform.Children) Gather(child.gameObject, tree);
        }

        internal static Coroutine StartRoutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine is null) throw new ArgumentNullException(nameof(routine));
            var co = new Coroutine(owner, routine);
            Advance(co);
            if (!co.Done) _routines.Add(co);
            return co;
        }

        static void StepRoutines()
        {
            foreach (Coroutine co in _routines.ToArray())
            {
                if (co.Stopped || co.Owner.Dead) { co.Done = true; continue; }
                if (Now + 1e-6 >= co.ResumeAt) Advance(co);
            }
            _routines.RemoveAll(co => co.Done);
        }

        // Runs the routine to its next yield: nested enumerators run first, a finished one resumes its parent at once.
        static void Advance(Coroutine co)
        {
            co.ResumeAt = double.NegativeInfinity;
            while (true)
            {
                if (co.Stopped || co.Owner.Dead) { co.Done = true; return; }
                IEnumerator top = co.Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    Log(co.Owner.GetType().Name + " coroutine", e);
                    co.Done = true;
                    return;
                }
                if (co.Stopped) { co.Done = true; return; }
                if (!moved)
                {
                    co.Stack.Pop();
                    if (co.Stack.Count == 0) { co.Done = true; return; }
                    continue;
                }
                switch (top.Current)
                {
                    case IEnumerator nested:
                        co.Stack.Push(nested);
                        continue;
                    case WaitForSecondsRealtime w:
                        co.ResumeAt = Now + w.Seconds;
                        return;
                    case AsyncOperation op:
                        // The operation is waited for synchronously, which blocks the frame, and
                        // the routine resumes on the next frame; Unity resumes it when the
                        // operation finishes, without blocking.
                        try { op.Wait(); } catch (Exception e) { Log("AsyncOperation", e); }
                        return;
                    // Any other yielded value, null included, resumes the routine at the next
                    // frame's coroutine step, after Update; in Unity a WaitForSeconds resumes only
                    // after its time, and WaitForEndOfFrame or WaitForFixedUpdate resume at other
                    // points in the frame.
                    default:
                        return;
                }
            }
        }
    }

    public static class Time
    {
        public static float time => (float)EngineDriver.Now;
        public static float unscaledTime => (float)EngineDriver.Now;
        /// <summary>
        /// realtimeSinceStartup is the virtual time here, not Unity's wall-clock time, and time and
        /// unscaledTime are always equal.
        /// </summary>
        public static float realtimeSinceStartup => (float)EngineDriver.Now;
        public static float deltaTime => (float)EngineDriver.Delta;
        public static float unscaledDeltaTime => (float)EngineDriver.Delta;
        /// <summary>
        /// fixedDeltaTime is the frame step here, not a separate fixed timestep as in Unity.
        /// </summary>
        public static float fixedDeltaTime => (float)EngineDriver.Delta;
    }

    public static class Application
    {
        public static bool isFocused { get; internal set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        public static string unityVersion => "2022.3.21f1";
        public static string version => "1.0";
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    public enum CursorLockMode
    {
        None = 0,
        Locked = 1
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static float shadowDistance { get; set; } = 150f;
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Rendering.AmbientMode ambientMode { get; set; }
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f);
        public static float ambientIntensity { get; set; } = 1f;

        internal static void Defaults()
        {
            fog = false;
            ambientMode = default;
            ambientLight = new Color(0.212f, 0.227f, 0.259f);
            ambientIntensity = 1f;
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0
    }

    public struct Scene
    {
        internal readonly string Name;

        internal Scene(string name) => Name = name;
    }

    public static class SceneManager
    {
        public static event Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;

        internal static void Fire(Scene scene, LoadSceneMode mode)
        {
            if (sceneLoaded is null) return;
            foreach (Events.UnityAction<Scene, LoadSceneMode> a in sceneLoaded.GetInvocationList())
            {
                try { a(scene, mode); }
                catch (Exception e) { Console.Error.WriteLine("[Engine] Exception in sceneLoaded: " + e); }
            }
        }

        internal static void Clear() => sceneLoaded = null;
    }
}
