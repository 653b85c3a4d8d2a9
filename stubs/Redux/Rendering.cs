// Stand-in for the loader's rendering extensions (Redux.Rendering camera render hooks, Redux.Rendering.PostProcessing, Redux.VFX plumes): hooks kept in order, effects store what they are given.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace Redux.Rendering
{
    /// <summary>A pass injected into each camera's frame at <see cref="Event"/> (ties in registration order).</summary>
    public partial interface ICameraRenderHook
    {
        RenderPassEvent Event { get; }
        ScriptableRenderPassInput Inputs { get; }
        bool ShouldRender(Camera camera);
        void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData);
    }

    /// <summary>The registered hooks, in registration order.</summary>
    public static partial class CameraRenderHooks
    {
        static readonly List<ICameraRenderHook> s_hooks = new List<ICameraRenderHook>();

        public static IReadOnlyList<ICameraRenderHook> Hooks => s_hooks;
        /// <summary>Appends the hook at the end (a hook already registered keeps its place).</summary>
        public static void Register(ICameraRenderHook hook)
        {
            if (hook != null && !s_hooks.Contains(hook)) s_hooks.Add(hook);
        }
        public static void Unregister(ICameraRenderHook hook) => s_hooks.Remove(hook);
        internal static void Clear() => s_hooks.Clear();
    }

    /// <summary>Makes legacy light culling masks hold for the renderers of a hierarchy.</summary>
    public static partial class LegacyLightCullingMask
    {
        /// <summary>Nothing to sync here: lights don't draw in the stand-in.</summary>
        public static void SyncHierarchy(GameObject root) { }
    }
}

namespace Redux.Rendering.PostProcessing
{
    public enum BokehKernelSize { Small, Medium, Large, VeryLarge }

    public partial class ReduxDepthOfField : VolumeComponent
    {
        public BoolParameter Enabled = new BoolParameter(false);
        public FloatParameter FocusDistance = new FloatParameter(10f);
        public FloatParameter Aperture = new FloatParameter(5.6f);
        public FloatParameter FocalLength = new FloatParameter(50f);
        public VolumeParameter<BokehKernelSize> KernelSize = new VolumeParameter<BokehKernelSize>(BokehKernelSize.Medium);
    }

    public partial class ReduxAmbientOcclusion : VolumeComponent
    {
        public BoolParameter Enabled = new BoolParameter(true);
    }
}

namespace Redux.VFX.Plume.Volumetric
{
    /// <summary>Draws engine plumes through its own camera render hook (a type nested in this one), registered while enabled.</summary>
    public partial class VolumetricPlumeRenderer : MonoBehaviour
    {
        readonly PlumeHook _hook = new PlumeHook();

        void OnEnable() => Redux.Rendering.CameraRenderHooks.Register(_hook);
        void OnDisable() => Redux.Rendering.CameraRenderHooks.Unregister(_hook);

        sealed class PlumeHook : Redux.Rendering.ICameraRenderHook
        {
            public RenderPassEvent Event => RenderPassEvent.AfterRenderingTransparents;
            public ScriptableRenderPassInput Inputs => ScriptableRenderPassInput.Depth;
            public bool ShouldRender(Camera camera) => camera != null && camera.cameraType == CameraType.Game;
            public void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
            {
                var resources = frameData.Get<UniversalResourceData>();
                using var builder = renderGraph.AddRasterRenderPass<PassData>("Redux Volumetric Plumes", out _);
                builder.UseTexture(resources.cameraDepthTexture);
                builder.SetRenderAttachment(resources.activeColorTexture, 0, AccessFlags.ReadWrite);
                builder.SetRenderFunc<PassData>(static (data, context) => { });
            }
            sealed class PassData { }
        }
    }
}
