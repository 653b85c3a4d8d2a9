// Stand-in for Unity's renderers and lights (UnityEngine.Renderer, MeshRenderer, SkinnedMeshRenderer, LineRenderer, MeshFilter, Light): they hold what they are given; bounds are real.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Renderer : Component
    {
        Material[] _materials = new Material[0];
        int _instancedBy;
        MaterialPropertyBlock _block;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        /// <summary>
        /// Visibility here depends only on enabled, forceRenderingOff and the object being active;
        /// Unity's isVisible is true only when some camera actually draws the renderer, so an
        /// object off-screen still counts as visible in this stub.
        /// </summary>
        public bool isVisible => enabled && !forceRenderingOff && gameObject.activeInHierarchy;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set { var m = (Material[])_materials.Clone(); if (m.Length == 0) m = new Material[1]; m[0] = value; _materials = m; _instancedBy = 0; }
        }
        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set { _materials = value != null ? (Material[])value.Clone() : new Material[0]; _instancedBy = 0; }
        }

        /// <summary>This renderer's own copies of its materials, made on first use; the first of them.</summary>
        public Material material
        {
            get
            {
                if (_instancedBy != GetInstanceID())
                {
                    var m = (Material[])_materials.Clone();
                    for (int i = 0; i < m.Length; i++)
                        if (m[i] != null) m[i] = new Material(m[i]) { name = m[i].name + " (Instance)" };
                    _materials = m;
                    _instancedBy = GetInstanceID();
                }
                return sharedMaterial;
            }
            set => sharedMaterial = value;
        }

        public bool HasPropertyBlock() => _block != null && !_block.isEmpty;
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { _block = null; return; }
            _block = new MaterialPropertyBlock();
            _block.CopyFrom(properties);
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            if (_block != null) dest.CopyFrom(_block);
        }

        /// <summary>The drawn shape in this renderer's own space.</summary>
        public Bounds localBounds => LocalShape() ?? new Bounds(Vector3.zero, Vector3.zero);

        /// <summary>The world-space box around the drawn shape.</summary>
        public Bounds bounds
        {
            get
            {
                var space = BoundsSpace;
                var local = LocalShape();
                if (local == null) return new Bounds(space.position, Vector3.zero);
                var b = local.Value;
                var world = new Bounds(space.TransformPoint(b.center), Vector3.zero);
                for (int corner = 0; corner < 8; corner++)
                    world.Encapsulate(space.TransformPoint(b.center + Vector3.Scale(b.extents, new Vector3(
                        (corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1))));
                return world;
            }
        }

        internal virtual Transform BoundsSpace => transform;
        internal virtual Bounds? LocalShape() => null;
    }

    public partial class MeshRenderer : Renderer
    {
        internal override Bounds? LocalShape()
        {
            var filter = GetComponent<MeshFilter>();
            return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : null;
        }
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        Transform[] _bones = new Transform[0];

        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Transform[] bones
        {
            get => (Transform[])_bones.Clone();
            set => _bones = value != null ? (Transform[])value.Clone() : new Transform[0];
        }
        internal override Transform BoundsSpace => rootBone != null ? rootBone : transform;
        internal override Bounds? LocalShape() => sharedMesh != null ? sharedMesh.bounds : null;
    }

    public partial class LineRenderer : Renderer
    {
        Vector3[] _positions = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;
        public int positionCount
        {
            get => _positions.Length;
            set { var p = new Vector3[System.Math.Max(0, value)]; System.Array.Copy(_positions, p, System.Math.Min(p.Length, _positions.Length)); _positions = p; }
        }
        public void SetPositions(Vector3[] positions)
        {
            var p = (Vector3[])_positions.Clone();
            System.Array.Copy(positions, p, System.Math.Min(p.Length, positions.Length));
            _positions = p;
        }

        internal override Bounds? LocalShape()
        {
            if (_positions.Length == 0) return null;
            var b = new Bounds(Local(_positions[0]), Vector3.zero);
            foreach (var p in _positions) b.Encapsulate(Local(p));
            return b;
        }
        Vector3 Local(Vector3 p) => useWorldSpace ? transform.InverseTransformPoint(p) : p;
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public enum LightType { Spot, Directional, Point, Rectangle, Disc }
    public enum LightShadows { None, Hard, Soft }

    public partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public int cullingMask { get; set; } = -1;
        public LightShadows shadows { get; set; } = LightShadows.None;
    }
}
