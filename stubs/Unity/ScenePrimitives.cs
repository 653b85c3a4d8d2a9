// Stand-in for Unity's built-in primitives (GameObject.CreatePrimitive): a mesh with the primitive's extent, a renderer and its collider.
namespace UnityEngine
{
    public partial class GameObject
    {
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var size = type switch
            {
                PrimitiveType.Capsule => new Vector3(1f, 2f, 1f),
                PrimitiveType.Cylinder => new Vector3(1f, 2f, 1f),
                PrimitiveType.Plane => new Vector3(10f, 0f, 10f),
                PrimitiveType.Quad => new Vector3(1f, 1f, 0f),
                _ => Vector3.one,
            };
            // The mesh keeps the primitive's box corners: its vertex count is not Unity's, its bounds are.
            var e = size * 0.5f;
            var corners = new Vector3[8];
            for (int i = 0; i < 8; i++)
                corners[i] = new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
            var mesh = new Mesh { name = type.ToString(), vertices = corners, bounds = new Bounds(Vector3.zero, size) };
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
            return go;
        }
    }
}
