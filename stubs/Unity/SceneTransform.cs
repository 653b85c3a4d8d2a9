// Stand-in for Unity's Transform: a real hierarchy with local and world position, rotation and scale.
using System.Collections;
using System.Collections.Generic;
using Stubs;

namespace UnityEngine
{
    public partial class Transform : Component, IEnumerable
    {
        Vector3 _localPosition;
        Quaternion _localRotation = Quaternion.identity;
        Vector3 _localScale = Vector3.one;
        Transform _parent;
        readonly List<Transform> _children = new();

        internal Transform() { }

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }
        public Vector3 localEulerAngles { get => _localRotation.eulerAngles; set => _localRotation = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => _localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        /// <summary>Scale along this transform's own axes, as Unity derives it from the world matrix.</summary>
        public Vector3 lossyScale
        {
            get
            {
                if (_parent == null) return _localScale;
                var inv = Quaternion.Inverse(rotation);
                return new Vector3((inv * TransformVector(Vector3.right)).x, (inv * TransformVector(Vector3.up)).y,
                    (inv * TransformVector(Vector3.forward)).z);
            }
        }

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.rotation = rotation; this.position = position; }
        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            var d = worldPosition - position;
            if (d.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(d, worldUp);
        }

        static Vector3 Mul(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        static float Div(float a, float b) => b == 0f ? 0f : a / b;
        static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(Div(a.x, b.x), Div(a.y, b.y), Div(a.z, b.z));

        public Vector3 TransformPoint(Vector3 p)
        {
            var w = _localPosition + _localRotation * Mul(_localScale, p);
            return _parent == null ? w : _parent.TransformPoint(w);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var l = _parent == null ? p : _parent.InverseTransformPoint(p);
            return Div(Quaternion.Inverse(_localRotation) * (l - _localPosition), _localScale);
        }
        public Vector3 TransformVector(Vector3 v)
        {
            var w = _localRotation * Mul(_localScale, v);
            return _parent == null ? w : _parent.TransformVector(w);
        }
        public Vector3 InverseTransformVector(Vector3 v)
        {
            var l = _parent == null ? v : _parent.InverseTransformVector(v);
            return Div(Quaternion.Inverse(_localRotation) * l, _localScale);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var m = Matrix4x4.TRS(_localPosition, _localRotation, _localScale);
                return _parent == null ? m : _parent.localToWorldMatrix * m;
            }
        }

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => _children.Count;
        /// <summary>
        /// An out-of-range index throws List's ArgumentOutOfRangeException here, where Unity throws
        /// a UnityException instead.
        /// </summary>
        public Transform GetChild(int index) => _children[index];
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, _parent)) return;
            SetParentSilently(p, worldPositionStays);
            // Only activation messages follow a re-parent here, while Unity also sends
            // OnTransformParentChanged and OnTransformChildrenChanged, which this method does not
            // send.
            gameObject.SyncBehaviours(true);
        }

        /// <summary>Re-parents without running behaviour messages (used while cloning).</summary>
        internal void SetParentSilently(Transform p, bool worldPositionStays)
        {
            if (p != null && p.IsChildOf(this)) return;
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            if (!worldPositionStays) return;
            rotation = wr;
            position = wp;
            _localScale = p == null ? ws : Div(ws, p.lossyScale);
        }

        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t._parent) if (ReferenceEquals(t, p)) return true;
            return false;
        }

        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                t = t._children.Find(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        List<Transform> Siblings()
        {
            if (_parent != null) return _parent._children;
            var roots = new List<Transform>();
            foreach (var go in Engine.Objects) if (go.transform._parent == null) roots.Add(go.transform);
            return roots;
        }
        public int GetSiblingIndex() => Siblings().IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            // Root transforms are left where they are in this stub, while Unity reorders root
            // objects within their scene.
            if (_parent == null) return;
            _parent._children.Remove(this);
            _parent._children.Insert(Mathf.Clamp(index, 0, _parent._children.Count), this);
        }

        public IEnumerator GetEnumerator()
        {
            for (int i = 0; i < _children.Count; i++) yield return _children[i];
        }
    }
}
