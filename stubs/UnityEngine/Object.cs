// Stand-in for the engine (UnityEngine): the object base (null rule, end-of-frame Destroy, instance ids),
// game objects and components, behaviours and coroutine yield values.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HideFlags
    {
        HideAndDontSave = 61
    }

    public enum PrimitiveType
    {
        Sphere = 0,
        Cylinder = 2,
        Cube = 3,
        Quad = 5
    }

    public class Object
    {
        static int _nextId;
        int _id = ++_nextId;
        string _name = "";
        internal bool Dead;

        public Object() => EngineDriver.Register(this);

        public HideFlags hideFlags { get; set; }

        public string name
        {
            get => this is Component c && c.gameObject is object ? c.gameObject.name : _name;
            set
            {
                if (this is Component c && c.gameObject is object) c.gameObject.name = value;
                else _name = value;
            }
        }

        public int GetInstanceID() => _id;

        public static bool operator ==(Object x, Object y)
        {
            if (x is null) return y is null || y.Dead;
            if (y is null) return x.Dead;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => exists is object && !exists.Dead;
        /// <summary>
        /// Equals here is plain reference equality, so a destroyed object's Equals(null) is false;
        /// Unity's Equals treats a destroyed object as equal to null, the same way its == does.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => _id;

        public static void Destroy(Object obj)
        {
            if (obj is object && !obj.Dead) EngineDriver.QueueDestroy(obj);
        }

        /// <summary>
        /// Given a child object, this stub marks that object's root to be kept; Unity keeps only
        /// root objects across loads and gives a warning when passed a child.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go is object) go.transform.root.gameObject.KeepOnLoad = true;
        }

        /// <summary>
        /// Only plain objects can be copied here; Unity's Instantiate also clones a game object or
        /// component together with its whole hierarchy.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject || original is Component)
                throw new NotSupportedException("Stand-in: Instantiate copies plain objects only.");
            var copy = (T)original.MemberwiseClone();
            copy._id = ++_nextId;
            copy._name = original._name + "(Clone)";
            copy.Dead = false;
            EngineDriver.Register(copy);
            return copy;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => EngineDriver.FindLive<T>();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        internal bool KeepOnLoad;
        bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddInternal<Transform>();
        }

        public Transform transform { get; }
        /// <summary>
        /// Any integer is stored here, while Unity accepts only layers 0 to 31.
        /// </summary>
        public int layer { get; set; }
        internal bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Every primitive here gets a bare Collider and no MeshFilter, whereas Unity adds a mesh
        /// filter and a collider that fits the shape, such as a BoxCollider or SphereCollider.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = new Material(Shader.Find("Standard"));
            float h = type == PrimitiveType.Cylinder ? 1f : 0.5f, d = type == PrimitiveType.Quad ? 0f : 0.5f;
            r.LocalBox = new Bounds(new Vector3(-0.5f, -h, -d), new Vector3(0.5f, h, d));
            go.AddComponent<Collider>();
            return go;
        }

        public void SetActive(bool value)
        {
            if (_active == value) return;
            _active = value;
            if (value && activeInHierarchy) EngineDriver.AwakeTree(this);
        }

        public T AddComponent<T>() where T : Component
        {
            T c = AddInternal<T>();
            c.EngineAdded();
            if (activeInHierarchy) EngineDriver.AwakeOne(c);
            return c;
        }

        T AddInternal<T>() where T : Component
        {
            Component.Owner = this;
            try
            {
                var c = (T)Activator.CreateInstance(typeof(T), true);
                c.gameObject = this;
                Components.Add(c);
                return c;
            }
            finally { Component.Owner = null; }
        }

        public T GetComponent<T>()
        {
            foreach (Component c in Components)
                if (!c.Dead && c is T t) return t;
            return default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(transform, includeInactive, list);
            return list.ToArray();
        }

        static void Collect<T>(Transform t, bool includeInactive, List<T> list)
        {
            if (t.Dead || !includeInactive && !t.gameObject.activeInHierarchy) return;
            foreach (Component c in t.gameObject.Components)
                if (!c.Dead && c is T x) list.Add(x);
            foreach (Transform child in t.Children) Collect(child, includeInactive, list);
        }
    }

    public class Component : Object
    {
        [ThreadStatic] internal static GameObject Owner;
        internal bool Awoken;

        public Component() => gameObject = Owner;

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t is object; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found is object) return found;
            }
            return default;
        }

        // Engine: right after AddComponent created the component (before Awake).
        internal virtual void EngineAdded() { }

        // Engine: once per frame on every live component (stage 3, after Update).
        internal virtual void EngineTick() { }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Started;
        internal Action[] Messages;

        public Coroutine StartCoroutine(IEnumerator routine) => EngineDriver.StartRoutine(this, routine);

        public void StopCoroutine(Coroutine routine)
        {
            if (routine is object) routine.Stopped = true;
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal bool Stopped, Done;
        internal double ResumeAt = double.NegativeInfinity;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { Owner = owner; Stack.Push(routine); }
    }

    public class AsyncOperation
    {
        internal virtual bool isDone => true;

        // Engine: a coroutine that yields this operation blocks here, then resumes on the next frame.
        internal virtual void Wait() { }
    }

    public class WaitForSecondsRealtime
    {
        internal readonly float Seconds;

        public WaitForSecondsRealtime(float time) => Seconds = time;
    }
}
