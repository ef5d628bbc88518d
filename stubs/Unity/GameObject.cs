// Stand-in for the Unity engine (UnityEngine): GameObject, its components and transforms,
// and the life cycle (Awake, Start, Update) that Engine.Frame drives.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool _active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(new Transform(), false);
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform { get { return (Transform)components[0]; } }
        /// <summary>
        /// Any number is kept in this stub, while Unity accepts only layers 0 to 31 and logs an
        /// error for other values.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any text is taken as a tag in this stub, unlike Unity, which throws when the tag is not
        /// defined in the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf { get { return _active; } }
        public bool activeInHierarchy
        {
            get { return _active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        /// <summary>
        /// Here this only sets the flag and wakes behaviours that have not been awoken yet; Unity
        /// also sends OnEnable and OnDisable, which this stub never calls.
        /// </summary>
        public void SetActive(bool value)
        {
            _active = value;
            if (value) AwakeTree();
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent need in type.GetCustomAttributes<RequireComponent>(true))
                if (GetComponent(need.m_Type0) == null) AddComponent(need.m_Type0);
            if (type == typeof(Transform)) return transform;
            return Attach((Component)Activator.CreateInstance(type, true), activeInHierarchy);
        }

        internal Component Attach(Component c, bool awake)
        {
            c.gameObject = this;
            components.Add(c);
            if (c is ParticleSystem ps) Engine.particles.Add(ps);
            if (c is MonoBehaviour mb) { Engine.live.Add(mb); if (awake) mb.RunAwake(); }
            return c;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public Component GetComponent(Type type)
        {
            foreach (Component c in components) if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }

        // Depth first, this object before its children.
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in components) if (c is T t) found.Add(t);
            foreach (Transform child in transform.children) child.gameObject.Collect(found, includeInactive);
        }

        internal override void OnDestroyed()
        {
            if (transform.parent != null) transform.parent.children.Remove(transform);
            foreach (Transform child in new List<Transform>(transform.children)) child.gameObject.OnDestroyed();
            foreach (Component c in components) c.destroyed = true;
            base.OnDestroyed();
        }

        // A copy of this object and its children, components made but their fields not yet set.
        internal GameObject CloneTree(Dictionary<object, object> map)
        {
            var copy = new GameObject(name) { layer = layer, tag = tag, _active = _active };
            map[this] = copy;
            map[transform] = copy.transform;
            foreach (Component c in components)
                if (!(c is Transform)) map[c] = copy.Attach((Component)Activator.CreateInstance(c.GetType(), true), false);
            foreach (Transform child in transform.children)
            {
                GameObject childCopy = child.gameObject.CloneTree(map);
                childCopy.transform.SetParentRaw(copy.transform);
                copy.transform.children.Add(childCopy.transform);
            }
            return copy;
        }

        // Awakes every behaviour of the tree that is active and has not been awoken.
        internal void AwakeTree()
        {
            if (!activeInHierarchy) return;
            foreach (MonoBehaviour mb in GetComponentsInChildren<MonoBehaviour>()) mb.RunAwake();
        }
    }

    public class Component : Object
    {
        private GameObject _gameObject;

        public GameObject gameObject { get { return _gameObject; } internal set { _gameObject = value; } }
        public Transform transform { get { return _gameObject.transform; } }
        public override string name { get { return _gameObject.name; } set { _gameObject.name = value; } }

        public T GetComponent<T>() { return _gameObject.GetComponent<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return _gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return _gameObject.GetComponentsInChildren<T>(includeInactive); }

        internal override void OnDestroyed()
        {
            _gameObject.components.Remove(this);
            base.OnDestroyed();
        }
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool _enabled = true;
        public bool enabled { get { return _enabled; } set { _enabled = value; } }
        public bool isActiveAndEnabled { get { return _enabled && gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;

        internal void RunAwake()
        {
            if (awoken) return;
            awoken = true;
            Engine.Call(this, "Awake");
        }
    }

    public sealed class Transform : Component
    {
        [SerializeField] private Vector3 _localPosition;
        [SerializeField] private Quaternion _localRotation = Quaternion.identity;
        [SerializeField] private Vector3 _localScale = Vector3.one;
        private Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get { return _localPosition; } set { _localPosition = value; } }
        public Quaternion localRotation { get { return _localRotation; } set { _localRotation = value; } }
        public Vector3 localScale { get { return _localScale; } set { _localScale = value; } }
        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index) { return children[index]; }

        public Transform parent { get { return _parent; } }

        internal void SetParentRaw(Transform p) { _parent = p; }

        // worldPositionStays keeps the world place, turn and size; otherwise the local values stay.
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            if (_parent != null) _parent.children.Remove(this);
            _parent = p;
            if (p != null) p.children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            Vector3 ps = p != null ? p.lossyScale : Vector3.one;
            _localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
        }

        public Vector3 position
        {
            get { return _parent == null ? _localPosition : _parent.TransformPoint(_localPosition); }
            set { _localPosition = _parent == null ? value : _parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return _parent == null ? _localRotation : _parent.rotation * _localRotation; }
            set { _localRotation = _parent == null ? value : Inverse(_parent.rotation) * value; }
        }

        public Vector3 lossyScale
        {
            get
            {
                Vector3 s = _parent == null ? Vector3.one : _parent.lossyScale;
                return new Vector3(s.x * _localScale.x, s.y * _localScale.y, s.z * _localScale.z);
            }
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = _localPosition + _localRotation * new Vector3(p.x * _localScale.x, p.y * _localScale.y, p.z * _localScale.z);
            return _parent == null ? local : _parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (_parent != null) p = _parent.InverseTransformPoint(p);
            Vector3 d = Inverse(_localRotation) * (p - _localPosition);
            return new Vector3(d.x / _localScale.x, d.y / _localScale.y, d.z / _localScale.z);
        }

        private static Quaternion Inverse(Quaternion q) { return new Quaternion(-q.x, -q.y, -q.z, q.w); }

        // A direct child by name, or a path of names separated by '/'.
        public Transform Find(string path)
        {
            Transform at = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in at.children) if (child.name == part) { next = child; break; }
                if (next == null) return null;
                at = next;
            }
            return at;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    // The host's side of the engine loop: one call runs one frame.
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        internal static readonly List<ParticleSystem> particles = new List<ParticleSystem>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        // Advances the clock by deltaTime, then calls Start once and Update on each enabled
        // behaviour whose object is active, and steps the particle systems.
        public static void Frame(float deltaTime)
        {
            // Only Awake, Start and Update are ever called in this stub; Unity's FixedUpdate,
            // LateUpdate, OnEnable, OnDisable and OnDestroy never run.
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            live.RemoveAll(mb => mb.destroyed);
            foreach (MonoBehaviour mb in live.ToArray())
            {
                if (mb.destroyed || !mb.isActiveAndEnabled) continue;
                mb.RunAwake();
                if (!mb.started) { mb.started = true; Call(mb, "Start"); }
                if (!mb.destroyed && mb.isActiveAndEnabled) Call(mb, "Update");
            }
            particles.RemoveAll(p => p.destroyed);
            foreach (ParticleSystem p in particles.ToArray())
                if (p.gameObject.activeInHierarchy) p.Step(deltaTime);
        }

        internal static void Call(MonoBehaviour mb, string method)
        {
            Type type = mb.GetType();
            if (!Methods.TryGetValue((type, method), out MethodInfo m))
            {
                for (Type t = type; m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[(type, method)] = m;
            }
            if (m == null) return;
            // An exception thrown by a behaviour is rethrown with its own stack trace and ends the
            // frame, so later behaviours and particle systems do not run; Unity instead logs the
            // exception and goes on with the other behaviours.
            try { m.Invoke(mb, null); }
            catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }
    }
}
