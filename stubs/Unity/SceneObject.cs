// Stand-in for Unity's object base (UnityEngine.Object: lifetime, Destroy, Instantiate, Find) and small scene enums/attributes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Stubs;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed partial class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed partial class RequireComponent : Attribute { public RequireComponent(Type type) { m_Type0 = type; } public Type m_Type0; }
    [AttributeUsage(AttributeTargets.Class)] public sealed partial class DisallowMultipleComponent : Attribute { }

    public partial class Object
    {
        static int s_nextId;
        int _id = ++s_nextId;
        string _name = "";
        internal bool _destroyed;

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && _destroyed;
        public override int GetHashCode() => _id;

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o._destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        /// <summary>Destroys the object at the end of the frame (run by Stubs.Engine).</summary>
        public static void Destroy(Object obj) { if (!IsNull(obj) && !Engine.PendingDestroy.Contains(obj)) Engine.PendingDestroy.Add(obj); }
        /// <summary>
        /// The delay t is ignored, so the object is queued exactly as by Destroy(obj) and goes at
        /// the end of the current frame, whereas Unity waits t seconds first.
        /// </summary>
        public static void Destroy(Object obj, float t) => Destroy(obj);
        public static void DestroyImmediate(Object obj) { if (!IsNull(obj)) obj.DestroyNow(); }
        /// <summary>
        /// Does nothing in this stub, while Unity moves the root object into a scene that is kept
        /// when another scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal virtual void DestroyNow() { Engine.Call(this, "OnDisable"); Engine.Call(this, "OnDestroy"); _destroyed = true; }

        public static T Instantiate<T>(T original) where T : Object => Clone(original, null, true, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Clone(original, null, true, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => Clone(original, parent, true, (position, rotation));

        static T Clone<T>(T original, Transform parent, bool stays, (Vector3 p, Quaternion r)? pose) where T : Object
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcRoot = original as GameObject ?? (original as Component)?.gameObject;
            if (srcRoot == null)
            {
                // A plain object is copied member by member, so every field is copied, serialized
                // or not, and reference-type fields are shared with the original; Unity's
                // Instantiate copies only serialized fields and gives the clone its own copy of
                // them.
                var plain = (Object)((Object)original).MemberwiseClone();
                plain._id = ++s_nextId;
                plain.name = original.name + "(Clone)";
                return (T)plain;
            }
            var map = new Dictionary<Object, Object>();
            var copy = CopyTree(srcRoot, map);
            copy.name = srcRoot.name + "(Clone)";
            foreach (var c in map.Values.OfType<Component>().Where(c => c is not Transform)) Remap(c, map);
            var t = copy.transform;
            if (pose is { } wp)
            {
                t.SetParentSilently(parent, false);
                t.SetPositionAndRotation(wp.p, wp.r);
            }
            else if (stays)
            {
                var st = srcRoot.transform;
                t.SetPositionAndRotation(st.position, st.rotation);
                t.localScale = st.lossyScale;
                t.SetParentSilently(parent, true);
            }
            else t.SetParentSilently(parent, false);
            foreach (var go in map.Values.OfType<GameObject>()) go.SyncBehaviours(false);
            return (T)map[original];
        }

        static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
            go.SetActiveSilently(src.activeSelf);
            map[src] = go;
            var st = src.transform;
            var t = go.transform;
            t.localPosition = st.localPosition; t.localRotation = st.localRotation; t.localScale = st.localScale;
            map[st] = t;
            foreach (var c in src.ComponentList)
            {
                if (c is Transform || c._destroyed) continue;
                // Components are copied the same shallow way, so a List or array of non-Object
                // elements, or any other reference field, is shared by original and clone, unlike
                // Unity, which duplicates serialized data for the clone.
                var cc = (Component)c.MemberwiseClone();
                cc._id = ++s_nextId;
                cc.ResetForClone(go);
                go.ComponentList.Add(cc);
                if (cc is MonoBehaviour mb) Engine.Register(mb);
                map[c] = cc;
            }
            foreach (Transform child in st) CopyTree(child.gameObject, map).transform.SetParentSilently(t, false);
            return go;
        }

        static readonly Dictionary<Type, FieldInfo[]> s_fields = new();

        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            var type = c.GetType();
            if (!s_fields.TryGetValue(type, out var fields))
            {
                var list = new List<FieldInfo>();
                for (var t = type; t != null && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
                    list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => !f.FieldType.IsValueType));
                s_fields[type] = fields = list.ToArray();
            }
            // Only direct Object fields, arrays of Objects and List<> of Objects are redirected to
            // their copies, so references held inside nested objects still point into the source
            // hierarchy, whereas Unity remaps every serialized reference in the copied hierarchy.
            foreach (var f in fields)
            {
                var v = f.GetValue(c);
                if (v is Object o) { if (map.TryGetValue(o, out var m)) f.SetValue(c, m); }
                else if (v is Array a && typeof(Object).IsAssignableFrom(a.GetType().GetElementType()))
                {
                    var na = (Array)a.Clone();
                    for (int i = 0; i < na.Length; i++)
                        if (na.GetValue(i) is Object e && map.TryGetValue(e, out var m)) na.SetValue(m, i);
                    f.SetValue(c, na);
                }
                else if (v is IList l && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>)
                         && typeof(Object).IsAssignableFrom(v.GetType().GetGenericArguments()[0]))
                {
                    var nl = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var e in l) nl.Add(e is Object eo && map.TryGetValue(eo, out var m) ? m : e);
                    f.SetValue(c, nl);
                }
            }
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Find<T>(false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var found = Find<T>(findObjectsInactive == FindObjectsInactive.Include);
            return (sortMode == FindObjectsSortMode.InstanceID ? found.OrderBy(o => o.GetInstanceID()) : found).ToArray();
        }
        public static T FindAnyObjectByType<T>() where T : Object => Find<T>(false).FirstOrDefault();
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => Find<T>(findObjectsInactive == FindObjectsInactive.Include).FirstOrDefault();
        public static T FindObjectOfType<T>() where T : Object => Find<T>(false).FirstOrDefault();

        static IEnumerable<T> Find<T>(bool includeInactive) where T : Object
        {
            foreach (var go in Engine.Objects.ToArray())
            {
                if (go._destroyed || !includeInactive && !go.activeInHierarchy) continue;
                if (go is T g) yield return g;
                foreach (var c in go.ComponentList.ToArray()) if (c is T tc && !c._destroyed) yield return tc;
            }
        }
    }
}
