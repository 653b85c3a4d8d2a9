// Stand-in for Unity's camera and screen (UnityEngine.Camera, Screen, ScreenCapture, QualitySettings, StreamingController, GL): real projection maths, no drawing.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }

    /// <summary>A camera: perspective projection from its transform, vertical field of view and aspect; its picture is its background colour.</summary>
    public partial class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public RenderTexture targetTexture { get; set; }
        public int targetDisplay { get; set; }
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public CameraType cameraType { get; set; } = CameraType.Game;

        /// <summary>The pixel area drawn into: <see cref="rect"/> of the target texture, or of the screen.</summary>
        public Rect pixelRect
        {
            get
            {
                float w = targetTexture != null ? targetTexture.width : Screen.width;
                float h = targetTexture != null ? targetTexture.height : Screen.height;
                var r = rect;
                float x0 = Mathf.Clamp01(r.x), y0 = Mathf.Clamp01(r.y), x1 = Mathf.Clamp01(r.x + r.width), y1 = Mathf.Clamp01(r.y + r.height);
                return new Rect(x0 * w, y0 * h, Math.Max(0f, x1 - x0) * w, Math.Max(0f, y1 - y0) * h);
            }
        }
        public int pixelWidth => (int)Math.Round(pixelRect.width);
        public int pixelHeight => (int)Math.Round(pixelRect.height);
        public float aspect => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f;

        public Matrix4x4 projectionMatrix => Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
        /// <summary>World to camera space (OpenGL convention: the camera looks down -z); the transform's scale is ignored.</summary>
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                var t = transform;
                return Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.Rotate(Quaternion.Inverse(t.rotation)) * Matrix4x4.Translate(-t.position);
            }
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var v = worldToCameraMatrix.MultiplyPoint3x4(position);
            var c = projectionMatrix * new Vector4(v.x, v.y, v.z, 1f);
            return new Vector3((c.x / c.w + 1f) * 0.5f, (c.y / c.w + 1f) * 0.5f, -v.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position) => ViewportToScreenPoint(WorldToViewportPoint(position));

        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            var r = pixelRect;
            return new Vector3((position.x - r.x) / r.width, (position.y - r.y) / r.height, position.z);
        }
        public Vector3 ViewportToScreenPoint(Vector3 position)
        {
            var r = pixelRect;
            return new Vector3(r.x + position.x * r.width, r.y + position.y * r.height, position.z);
        }

        /// <summary>The world point seen at viewport (x, y) at distance z along the view.</summary>
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            // Solve P * (x, y, -z, 1) = w * (nx, ny, ., 1) for the camera-space x and y.
            var p = projectionMatrix;
            float nx = position.x * 2f - 1f, ny = position.y * 2f - 1f, z = -position.z;
            float a = p.m00 - nx * p.m30, b = p.m01 - nx * p.m31, e = nx * (p.m32 * z + p.m33) - p.m02 * z - p.m03;
            float c = p.m10 - ny * p.m30, d = p.m11 - ny * p.m31, f = ny * (p.m32 * z + p.m33) - p.m12 * z - p.m13;
            float det = a * d - b * c;
            var local = det == 0f ? new Vector3(0f, 0f, z) : new Vector3((e * d - b * f) / det, (a * f - e * c) / det, z);
            return transform.position + transform.rotation * new Vector3(local.x, local.y, -local.z);
        }

        /// <summary>A ray from the near plane through viewport point (x, y).</summary>
        public Ray ViewportPointToRay(Vector3 position)
        {
            var from = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
            var to = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane + 1f));
            return new Ray(from, to - from);
        }
        public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(ScreenToViewportPoint(position));

        /// <summary>The camera being rendered (set by the render step).</summary>
        public static Camera current { get; internal set; }
        /// <summary>The first enabled camera tagged "MainCamera".</summary>
        public static Camera main => Enabled().FirstOrDefault(c => c.CompareTag("MainCamera"));
        public static Camera[] allCameras => Enabled().ToArray();
        public static int allCamerasCount => Enabled().Count();
        public static int GetAllCameras(Camera[] cameras)
        {
            int n = 0;
            foreach (var c in Enabled())
            {
                if (n >= cameras.Length) break;
                cameras[n++] = c;
            }
            return n;
        }
        static System.Collections.Generic.IEnumerable<Camera> Enabled() =>
            FindObjectsByType<Camera>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).Where(c => c.isActiveAndEnabled);
    }

    /// <summary>The game window's size in pixels (1920x1080).</summary>
    public static partial class Screen
    {
        public static int width { get; } = 1920;
        public static int height { get; } = 1080;
    }

    /// <summary>Screenshots: the screen's picture as the render step left it (see Texture2D.ScreenSource).</summary>
    public static partial class ScreenCapture
    {
        public static Texture2D CaptureScreenshotAsTexture()
        {
            var texture = new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false);
            texture.ReadPixels(new Rect(0f, 0f, Screen.width, Screen.height), 0, 0);
            texture.Apply();
            return texture;
        }
    }

    public static partial class QualitySettings
    {
        public static bool streamingMipmapsActive { get; set; } = true;
    }

    /// <summary>Per-camera texture streaming settings.</summary>
    public partial class StreamingController : Behaviour
    {
        public float streamingMipmapBias { get; set; }
    }

    public static partial class GL
    {
        /// <summary>The projection as the GPU takes it (D3D-style: depth 0..1, reversed; flipped when rendering into a texture).</summary>
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture)
        {
            // Unity on D3D: z' = 0.5 * (w - z) (reversed-Z), y flipped for render textures.
            var fix = Matrix4x4.identity;
            fix.m22 = -0.5f; fix.m23 = 0.5f;
            if (renderIntoTexture) fix.m11 = -1f;
            return fix * proj;
        }
    }
}
