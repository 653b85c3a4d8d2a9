using System;
using System.Collections.Generic;
using UnityEngine;

namespace MunShot.Posing
{
    /// <summary>An eye image and how it sits over the eyeball: <see cref="Size"/> is the
    /// image's diameter as a fraction of the eyeball, <see cref="Depth"/> how far along the
    /// gaze its centre sits.</summary>
    public sealed class EyeStyle
    {
        /// <summary>The image's name, e.g. "default_close".</summary>
        public string Image { get; }
        /// <summary>That image, ready for a material's mainTexture.</summary>
        public Texture2D Texture { get; }
        /// <summary>Diameter over the eyeball it covers, from 0.1 to 0.95.</summary>
        public float Size { get; }
        /// <summary>How far the image's centre sits from the eyeball's middle towards its
        /// front, as a fraction of the eyeball's extent along the gaze, 1 at its front.
        /// Between 0.5 and 1.5.</summary>
        public float Depth { get; }

        /// <summary>
        /// Each range is checked here, so an EyeStyle that exists always holds a named image, a
        /// texture, and a size and depth within range.
        /// </summary>
        public EyeStyle(string image, Texture2D texture, float size, float depth = 1)
        {
            if (string.IsNullOrWhiteSpace(image)) throw new ArgumentException("An eye style needs an image name.", nameof(image));
            if (size < 0.1f || size > 0.95f) throw new ArgumentOutOfRangeException(nameof(size), size, "An eye style's size must be from 0.1 to 0.95 of the eyeball.");
            if (depth < 0.5f || depth > 1.5f) throw new ArgumentOutOfRangeException(nameof(depth), depth, "An eye style's depth must be from 0.5 to 1.5.");
            Image = image;
            Texture = texture != null ? texture : throw new ArgumentNullException(nameof(texture));
            Size = size;
            Depth = depth;
        }

        public override string ToString()
            => string.Format("eyes '{0}' at {1:0.##} (depth {2:0.##})", Image, Size, Depth);
    }

    /// <summary>
    /// The kerbal's eyes as something a portrait's author can pick: a dome carrying the
    /// image, stood just proud of each eyeball and parented to its eye bone.
    /// </summary>
    internal sealed class EyeOverlay
    {
        /// <summary>How far the dome stands off the eyeball, as a factor of its radius.</summary>
        private const float Lift = 1.01f;

        /// <summary>The dome's rings, from its pole to its edge.</summary>
        private const int Rings = 8;

        /// <summary>The vertices around each ring.</summary>
        private const int Segments = 32;

        /// <summary>
        /// Everything this overlay owns: the shared material, each eye's dome mesh and its game
        /// object. Destroy frees exactly this list.
        /// </summary>
        private readonly List<UnityEngine.Object> _made = new();

        /// <summary>
        /// Overlays are only made through Create.
        /// </summary>
        private EyeOverlay() { }

        /// <summary>Put one image over each eyeball of the kerbal; logs what each eyeball
        /// turned out to be, and logs as an error what it can't find.</summary>
        public static EyeOverlay Create(UnityEngine.Transform kerbal, EyeStyle style,
            Action<string> logInfo, Action<string> logError)
        {
            var overlay = new EyeOverlay();
            UnityEngine.Shader shader = null;
            // The first of these shaders that the game has is used.
            foreach (var name in ShaderNames)
            {
                shader = UnityEngine.Shader.Find(name);
                if (shader != null) break;
            }
            if (shader == null)
            {
                logError($"Eye overlay {style}: none of the shaders {string.Join(", ", ShaderNames)} is in the game; eyes left as they are.");
                // The overlay comes back empty rather than null, so its Destroy can still be
                // called.
                return overlay;
            }
            var material = new UnityEngine.Material(shader)
            {
                name = "MunShot eyes (" + style.Image + ")",
                mainTexture = style.Texture,
            };
            // One material serves both eyes, so it goes on the list once, here, and not once for
            // each eye.
            overlay._made.Add(material);
            foreach (var side in new[] { "l", "r" })
            {
                overlay.AddEye(kerbal, side, style, material, logInfo, logError);
            }
            return overlay;
        }

        /// <summary>Take the images off and destroy everything made for them.</summary>
        public void Destroy()
        {
            foreach (var made in _made)
            {
                if (made != null) UnityEngine.Object.Destroy(made);
            }
            _made.Clear();
        }

        private void AddEye(UnityEngine.Transform kerbal, string side, EyeStyle style,
            UnityEngine.Material material, Action<string> logInfo, Action<string> logError)
        {
            var boneName = "bone_kerbal_" + side + "_eye";
            var bone = Find(kerbal, boneName);
            // An eyeball is only looked for when the bone itself exists.
            var eye = bone != null ? Eyeball(bone) : null;
            if (eye == null)
            {
                logError($"Eye overlay {style}: '{kerbal.name}' has no {(bone == null ? "bone '" + boneName + "'" : "eyeball under '" + boneName + "'")}; that eye is left as it is.");
                return;
            }
            // The mesh's own bounds, and from them the eyeball's extent along the gaze and
            // its radius across it.
            var mesh = eye.GetComponent<UnityEngine.MeshFilter>()?.sharedMesh;
            // The mesh's bounds and the renderer's localBounds are both in the eyeball's own
            // frame. That is the frame the gaze is turned into below.
            var bounds = mesh != null ? mesh.bounds : eye.localBounds;
            var eyeTransform = eye.transform;
            // The gaze is fixed in the bone's frame. Turning it into the eyeball's frame lets it
            // be measured against the eyeball's bounds.
            var gaze = eyeTransform.InverseTransformDirection(bone.TransformDirection(Gaze)).normalized;
            var e = bounds.extents;
            // This is the box's half-length along the gaze. With gaze (0,1,0) and extents (0.012,
            // 0.02, 0.010) it comes to 0.02.
            var front = MathF.Abs(gaze.x) * e.x + MathF.Abs(gaze.y) * e.y + MathF.Abs(gaze.z) * e.z;
            // This is the root mean square of the extents across the gaze. With the same numbers,
            // sqrt((0.012² + 0.010²) / 2) ≈ 0.011.
            var rearRadius = MathF.Sqrt((e.x * e.x * (1 - gaze.x * gaze.x) + e.y * e.y * (1 - gaze.y * gaze.y) + e.z * e.z * (1 - gaze.z * gaze.z)) / 2);
            // The image's centre, along the gaze from the eyeball's middle by the style's depth.
            var centre = bone.InverseTransformPoint(eyeTransform.TransformPoint(bounds.center + gaze * front * style.Depth));
            // This turns eyeball-frame lengths into bone-frame lengths using the x scale alone.
            // The floor on the divisor keeps a zero-scaled bone from dividing by zero.
            var boneScale = eyeTransform.lossyScale.x / MathF.Max(bone.lossyScale.x, 1e-6f);
            var rear = rearRadius * boneScale;
            logInfo($"Eye overlay {style} on '{kerbal.name}' {side}: eyeball '{eye.name}', front {front * boneScale:0.000} m " +
                $"from its middle, {rear:0.000} m across; image placed {centre.magnitude:0.000} m from the eye bone.");

            var overlay = new UnityEngine.GameObject("MunShot eye overlay (" + side + ")")
            {
                layer = eye.gameObject.layer,
            };
            overlay.transform.SetParent(bone, false);
            // The cap's pole sits at Gaze × radius in its own frame, and its radius is rear ×
            // Lift. Stepping back by that much puts the pole exactly on the image's centre.
            overlay.transform.localPosition = centre - Gaze * rear * Lift;
            // The cap spans asin(size) from the gaze. A size of 0.5 gives 30°.
            var dome = Cap(rear * Lift, style.Size);
            overlay.AddComponent<UnityEngine.MeshFilter>().sharedMesh = dome;
            var renderer = overlay.AddComponent<UnityEngine.MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // Each eye's mesh and object are recorded so that Destroy removes them. An eye that
            // was skipped adds nothing.
            _made.Add(dome);
            _made.Add(overlay);
        }

        /// <summary>The eyeball under a bone: a shown renderer whose name holds "ball";
        /// failing that any renderer named so, then the first shown renderer, then any
        /// renderer, never one of our own overlays.</summary>
        private static UnityEngine.Renderer Eyeball(UnityEngine.Transform bone)
        {
            UnityEngine.Renderer anyBall = null, visible = null, any = null;
            foreach (var r in bone.GetComponentsInChildren<UnityEngine.Renderer>(true))
            {
                // Skipping objects named "MunShot…" keeps a second overlay from taking the first
                // one's dome for the eyeball.
                if (r.gameObject.name.StartsWith("MunShot", StringComparison.Ordinal)) continue; // our own overlays
                var ball = r.gameObject.name.IndexOf("ball", StringComparison.OrdinalIgnoreCase) >= 0;
                if (ball && r.enabled && r.gameObject.activeInHierarchy) return r;
                if (ball && anyBall == null) anyBall = r;
                if (r.enabled && r.gameObject.activeInHierarchy && visible == null) visible = r;
                any ??= r;
            }
            // If no shown "ball" renderer exists, any "ball" renderer comes next, then a shown
            // renderer, then the first renderer found. Null means the bone has no renderers other
            // than ours.
            return anyBall ?? visible ?? any;
        }

        private static UnityEngine.Transform Find(UnityEngine.Transform root, string name)
        {
            // This includes inactive objects and the root itself. The first match in hierarchy
            // order wins.
            foreach (UnityEngine.Transform child in root.GetComponentsInChildren<UnityEngine.Transform>(true))
            {
                if (child.name == name) return child;
            }
            return null;
        }

        /// <summary>A spherical cap of <paramref name="radius"/> around <see cref="Gaze"/>,
        /// reaching out to the angle whose sine is <paramref name="size"/>, with the image
        /// mapped across the whole cap.</summary>
        private static UnityEngine.Mesh Cap(float radius, float size)
        {
            // Vertex 0 is the pole, at the centre of the image.
            var vertices = new List<UnityEngine.Vector3> { Gaze * radius };
            var uv = new List<UnityEngine.Vector2> { new(0.5f, 0.5f) };
            var total = UnityEngine.Mathf.Asin(size);
            for (var ring = 1; ring <= Rings; ring++)
            {
                var angle = total * ring / Rings;
                // At the outer ring sin(asin(size)) / size is 1, so the image reaches exactly to
                // the cap's edge. With size 0.5, ring 4 of 8 is at 15° and sin 15° / 0.5 ≈ 0.518
                // of the image's radius.
                var reach = UnityEngine.Mathf.Sin(angle) / size;
                for (var segment = 0; segment < Segments; segment++)
                {
                    var around = 2 * MathF.PI * segment / Segments;
                    var tangent = ViewerRight * MathF.Cos(around) + Up * MathF.Sin(around);
                    vertices.Add((Gaze * MathF.Cos(angle) + tangent * MathF.Sin(angle)) * radius);
                    uv.Add(new(0.5f + 0.5f * reach * UnityEngine.Mathf.Cos(around), 0.5f + 0.5f * reach * UnityEngine.Mathf.Sin(around)));
                }
            }
            var triangles = new List<int>();
            for (var segment = 0; segment < Segments; segment++)
            {
                // These are the fan triangles from the pole to ring 1. The modulo joins the last
                // segment back to the first.
                triangles.AddRange(new[] { 0, 1 + segment, 1 + (segment + 1) % Segments });
            }
            for (var ring = 1; ring < Rings; ring++)
            {
                // Ring r starts at vertex 1 + (r−1) × Segments. Ring 1 is 1 to 32, ring 2 is 33 to
                // 64, out to vertex 256.
                int inner = 1 + (ring - 1) * Segments, outer = 1 + ring * Segments;
                for (var segment = 0; segment < Segments; segment++)
                {
                    var next = (segment + 1) % Segments;
                    triangles.AddRange(new[] { inner + segment, outer + segment, outer + next,
                        inner + segment, outer + next, inner + next });
                }
            }
            var mesh = new UnityEngine.Mesh
            {
                name = "MunShot eye overlay",
            };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>The direction the eye looks, in the eye bone's own frame.</summary>
        private static readonly UnityEngine.Vector3 Gaze = UnityEngine.Vector3.down;

        /// <summary>Across the gaze: where each ring's quarter turn lies.</summary>
        private static readonly UnityEngine.Vector3 Up = UnityEngine.Vector3.forward;

        /// <summary>Across the gaze: where each ring starts.</summary>
        private static readonly UnityEngine.Vector3 ViewerRight = UnityEngine.Vector3.left;

        /// <summary>The shaders the eyes are drawn with, tried in order.</summary>
        private static readonly string[] ShaderNames = { "Sprites/Default", "Unlit/Transparent", "UI/Default" };
    }
}
