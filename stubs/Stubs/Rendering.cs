// Stand-in for the game's render loop (URP with Redux's camera hooks): the render step of each frame and the screen's picture.
using System.Collections.Generic;
using System.Linq;
using KSP.Game;
using Redux.Rendering;
using Redux.VFX.Plume.Volumetric;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace Stubs
{
    public static class Rendering
    {
        static Camera s_camera;
        static List<(string Name, int Draws)> s_passes = new List<(string, int)>();

        /// <summary>The render-graph passes run in the last frame, in order, with their draw calls.</summary>
        public static IReadOnlyList<(string Name, int Draws)> LastPasses => s_passes;

        /// <summary>Subscribes the render step, starts with no hooks but Redux's plume renderer, and makes the screen show the camera's picture.</summary>
        public static void Install()
        {
            Engine.RenderStep -= RenderFrame;
            Engine.RenderStep += RenderFrame;
            CameraRenderHooks.Clear();
            s_camera = null;
            s_passes = new List<(string, int)>();
            // Redux's volumetric plumes are part of the game, with their own hook (one renderer).
            foreach (var old in Object.FindObjectsByType<VolumetricPlumeRenderer>(FindObjectsInactive.Include, FindObjectsSortMode.None)) Object.DestroyImmediate(old.gameObject);
            new GameObject("Redux volumetric plumes").AddComponent<VolumetricPlumeRenderer>();
            Texture2D.ScreenSource = ScreenPixel;
        }

        /// <summary>The game's camera: GraphicsManager's current one, or Camera.main without a game.</summary>
        public static Camera GameCamera()
        {
            var game = GameManager.Instance?.Game;
            return game != null ? game.GraphicsManager?.GetCurrentUnityCamera() : Camera.main;
        }

        /// <summary>Renders the game camera: each registered hook by event (ties in registration order) that
        /// ShouldRender records its passes, then the passes run with a command buffer that draws nothing.</summary>
        public static void RenderFrame()
        {
            var camera = GameCamera();
            s_camera = camera;
            s_passes = new List<(string, int)>();
            if (camera == null || !camera.isActiveAndEnabled) return;

            Camera.current = camera;
            var frame = new ContextContainer();
            try
            {
                var graph = new RenderGraph();
                int w = System.Math.Max(1, camera.pixelWidth), h = System.Math.Max(1, camera.pixelHeight);
                TextureHandle Make(string name, GraphicsFormat format, DepthBits depth = DepthBits.None)
                {
                    var desc = new TextureDesc(w, h) { name = name, format = format };
                    if (depth != DepthBits.None) desc.depthBufferBits = depth;
                    return graph.CreateTexture(desc);
                }
                var resources = frame.Create<UniversalResourceData>();
                resources.activeColorTexture = Make("_CameraTargetAttachment", GraphicsFormat.R16G16B16A16_SFloat);
                resources.activeDepthTexture = Make("_CameraDepthAttachment", GraphicsFormat.None, DepthBits.Depth32);
                resources.cameraDepthTexture = Make("_CameraDepthTexture", GraphicsFormat.R32_SFloat);
                resources.cameraNormalsTexture = Make("_CameraNormalsTexture", GraphicsFormat.R8G8B8A8_UNorm);
                // Deferred: albedo, specular, normals, then the lighting buffer, which is the colour target.
                resources.gBuffer = new[]
                {
                    Make("_GBuffer0", GraphicsFormat.R8G8B8A8_UNorm), Make("_GBuffer1", GraphicsFormat.R8G8B8A8_UNorm),
                    Make("_GBuffer2", GraphicsFormat.R8G8B8A8_UNorm), resources.activeColorTexture,
                };

                var hooks = CameraRenderHooks.Hooks.Select((hook, i) => (hook, i)).OrderBy(x => (int)x.hook.Event).ThenBy(x => x.i).Select(x => x.hook).ToArray();
                foreach (var hook in hooks)
                    if (hook.ShouldRender(camera)) hook.RecordRenderGraph(graph, frame);
                s_passes = graph.Execute();
            }
            finally
            {
                frame.Dispose();
                Camera.current = null;
            }
        }

        /// <summary>What the screen shows at pixel (x, y), bottom-left origin: the camera's background colour inside its viewport, black elsewhere.</summary>
        static Color ScreenPixel(int x, int y)
        {
            var camera = s_camera != null ? s_camera : GameCamera();
            if (camera == null || !camera.pixelRect.Contains(new Vector2(x + 0.5f, y + 0.5f))) return Color.black;
            var c = camera.backgroundColor;
            return new Color(c.r, c.g, c.b, 1f);
        }
    }
}
