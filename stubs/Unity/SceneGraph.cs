// Stand-in for Unity's scene graph (UnityEngine.GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject): plain, enough for the mod to run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Stubs;

namespace UnityEngine
{
    public partial class GameObject : Object
    {
        internal readonly List<Component> ComponentList = new();
        bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            ComponentList.Add(transform);
            Engine.Objects.Add(this);
        }
        public GameObject(string name, params Type[] components) : this(name) { foreach (var c in components) AddComponent(c); }

        public Transform transform { get; }
        public GameObject gameObject => this;
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag here, whereas Unity throws when the tag is not defined
        /// in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !_destroyed && _activeSelf && (transform.parent is not { } p || p.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            SyncBehaviours(true);
        }
        internal void SetActiveSilently(bool value) => _activeSelf = value;

        /// <summary>Runs Awake/OnEnable/OnDisable of behaviours whose active state changed (children too if asked).</summary>
        internal void SyncBehaviours(bool recursive)
        {
            foreach (var c in ComponentList.ToArray()) (c as MonoBehaviour)?.Sync();
            if (!recursive) return;
            for (int i = 0; i < transform.childCount; i++) transform.GetChild(i).gameObject.SyncBehaviours(true);
        }

        public bool CompareTag(string tag) => this.tag == tag;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return transform;
            // Only m_Type0 is read, because this stub's RequireComponent holds a single type,
            // while Unity's attribute can name up to three types, each of which is added first
            // when missing.
            foreach (var req in type.GetCustomAttributes<RequireComponent>(true))
                if (req.m_Type0 != null && GetComponent(req.m_Type0) == null) AddComponent(req.m_Type0);
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            ComponentList.Add(c);
            if (c is MonoBehaviour mb) { Engine.Register(mb); mb.Sync(); }
            return c;
        }

        public T GetComponent<T>() => Components<T>().FirstOrDefault();
        public Component GetComponent(Type type) => ComponentList.FirstOrDefault(c => !c._destroyed && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => Components<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(Components<T>()); }
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => InChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => InChildren<T>(includeInactive).ToArray();
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(InChildren<T>(includeInactive)); }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => InParent<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => InParent<T>(includeInactive).ToArray();

        IEnumerable<T> Components<T>()
        {
            foreach (var c in ComponentList.ToArray()) if (c is T t && !c._destroyed) yield return t;
        }
        internal IEnumerable<T> InChildren<T>(bool includeInactive)
        {
            if (_destroyed || !includeInactive && !activeInHierarchy) yield break;
            foreach (var c in Components<T>()) yield return c;
            for (int i = 0; i < transform.childCount; i++)
                foreach (var c in transform.GetChild(i).gameObject.InChildren<T>(includeInactive)) yield return c;
        }
        IEnumerable<T> InParent<T>(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (var c in t.gameObject.Components<T>()) yield return c;
        }

        internal override void DestroyNow()
        {
            var all = InChildren<Transform>(true).Select(t => t.gameObject).ToList();
            var behaviours = all.SelectMany(g => g.ComponentList.OfType<MonoBehaviour>()).ToList();
            foreach (var mb in behaviours) if (mb._enabledCalled) { mb._enabledCalled = false; Engine.Call(mb, "OnDisable"); }
            foreach (var mb in behaviours) if (mb._awoken && !mb._destroyed) Engine.Call(mb, "OnDestroy");
            transform.SetParentSilently(null, false);
            foreach (var g in all)
            {
                Engine.Objects.Remove(g);
                foreach (var c in g.ComponentList) c._destroyed = true;
                g._destroyed = true;
            }
        }
    }

    public partial class Component : Object
    {
        GameObject _gameObject;
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        public override string name { get => _gameObject?.name; set { if (_gameObject != null) _gameObject.name = value; } }
        public string tag { get => _gameObject?.tag; set => _gameObject.tag = value; }
        public bool CompareTag(string tag) => _gameObject.tag == tag;

        internal void Attach(GameObject go) => _gameObject = go;
        internal virtual void ResetForClone(GameObject go) { _gameObject = go; _destroyed = false; }

        internal override void DestroyNow()
        {
            // Destroying a Transform is silently ignored here, while Unity also refuses but logs
            // an error saying to destroy the GameObject instead.
            if (this is Transform) return;
            _gameObject?.ComponentList.Remove(this);
            _destroyed = true;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => gameObject.GetComponents(results);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => gameObject.GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => gameObject.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => gameObject.GetComponentsInParent<T>(includeInactive);
    }

    public partial class Behaviour : Component
    {
        bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set { if (_enabled == value) return; _enabled = value; (this as MonoBehaviour)?.Sync(); }
        }
        public bool isActiveAndEnabled => _enabled && !_destroyed && gameObject != null && gameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool _awoken, _enabledCalled, _started;
        internal long _seq;

        /// <summary>Calls Awake once the object is active, and OnEnable/OnDisable when active-and-enabled changes.</summary>
        internal void Sync()
        {
            if (_destroyed || gameObject == null) return;
            bool active = gameObject.activeInHierarchy;
            if (active && !_awoken)
            {
                _awoken = true;
                Engine.Call(this, "Awake");
                if (_destroyed) return;
            }
            bool want = active && enabled;
            if (want == _enabledCalled) return;
            _enabledCalled = want;
            Engine.Call(this, want ? "OnEnable" : "OnDisable");
        }

        internal override void ResetForClone(GameObject go)
        {
            base.ResetForClone(go);
            _awoken = _enabledCalled = _started = false;
        }

        internal override void DestroyNow()
        {
            if (_enabledCalled) { _enabledCalled = false; Engine.Call(this, "OnDisable"); }
            if (_awoken) Engine.Call(this, "OnDestroy");
            base.DestroyNow();
        }
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Engine.Call(so, "Awake");
            Engine.Call(so, "OnEnable");
            return so;
        }
    }
}
