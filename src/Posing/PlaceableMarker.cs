/*
 * Marks a placeable object with a small unlit sphere under its transform and lets a ray pick it.
 * FindShader caches the first available shader for all markers. The constructor makes one material
 * shared by the sphere and every extra part added through AddPart. TryPick tests the ray against
 * the root's position with a radius that grows with distance.
 */
using System;
using UnityEngine;

namespace MunShot.Posing
{
    public sealed class PlaceableMarker
    {
        public const float Size = 0.12f;
        private static Shader _shader;
        private readonly Transform _root;
        private readonly string _name;
        private readonly Material _material;
        private readonly GameObject _ball;

        /// <summary>
        /// The pick radius is this share of the distance along the ray, floored at 0.06: 0.2 at 10
        /// units, and 0.06 rather than 0.04 at 2 units.
        /// </summary>
        private const float PickShareOfDistance = 0.02f;

        public Color Color
        {
            get => _material.color;
            set => _material.color = value;
        }

        public bool Shown
        {
            get => _ball.activeSelf;
            set => _ball.SetActive(value);
        }

        /// <summary>
        /// Tries the names in order and caches the first found in a static; if none exists it warns
        /// and returns null, and the next call searches again.
        /// </summary>
        public static Shader FindShader(Action<string> logWarning)
        {
            if (_shader != null) return _shader;
            foreach (var name in new[] { "Hidden/Internal-Colored", "Sprites/Default", "Unlit/Color" })
                if ((_shader = Shader.Find(name)) != null) return _shader;
            logWarning("Photo mode: none of the unlit shaders for placing markers is in the game, so nothing that needs one can be added.");
            return null;
        }

        public PlaceableMarker(Transform root, string name, Shader shader, Color color)
        {
            _root = root ?? throw new ArgumentNullException(nameof(root));
            _name = name;
            var shared = new Material(shader ?? throw new ArgumentNullException(nameof(shader)));
            shared.name = name + " marker";
            shared.color = color;
            _material = shared;
            _ball = AddPart(PrimitiveType.Sphere, Vector3.zero, Vector3.one * Size);
        }

        public GameObject AddPart(PrimitiveType shape, Vector3 localPosition, Vector3 localScale)
        {
            var part = GameObject.CreatePrimitive(shape);
            part.name = _name + " marker";
            // The collider is removed, so marker parts take no part in physics queries; picking
            // goes through TryPick instead.
            UnityEngine.Object.Destroy(part.GetComponent<Collider>());
            part.transform.SetParent(_root, false);
            part.transform.localPosition = localPosition;
            part.transform.localScale = localScale;
            var mesh = part.GetComponent<MeshRenderer>();
            mesh.sharedMaterial = _material;
            mesh.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mesh.receiveShadows = false;
            return part;
        }

        public bool TryPick(Ray ray, out Vector3 point)
        {
            point = default;
            // A hidden ball cannot be picked. Unity keeps a ray's direction normalised, so along
            // is the distance to the point on the ray nearest the centre; a centre behind the
            // origin fails.
            if (!_ball.activeInHierarchy) return false;
            var centre = _root.position;
            var along = Vector3.Dot(centre - ray.origin, ray.direction);
            if (along <= 0f) return false;
            point = ray.origin + ray.direction * along;
            var radius = Mathf.Max(0.06f, along * PickShareOfDistance);
            return (point - centre).sqrMagnitude <= radius * radius;
        }

        /// <summary>
        /// Only the shared material is destroyed here; the part objects under the root are left
        /// alone.
        /// </summary>
        public void Destroy()
        {
            UnityEngine.Object.Destroy(_material);
        }
    }
}
