using System;
using Redux.Rendering;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace MunShot.Cameras;

/// <summary>
/// Renders the picture flat. The pass takes each surface's albedo and normal from the camera's
/// G-buffer and shades it against an up direction. The side turned away from up is darkened by
/// <see cref="Shade"/>.
/// </summary>
/// <remarks>
/// Reads the camera's G-buffer albedo and normals, so it only draws while the camera renders
/// deferred.
/// </remarks>
internal sealed class CelShading : IFilterHook, ICameraRenderHook
{
    private const int AlbedoSlot = 0;
    private const int NormalSlot = 2;
    private readonly Material _material;
    private readonly int _flatPass;
    private readonly Action<string> _logInfo;
    /// <summary>
    /// Null until the first recorded frame, so the first frame always logs, whichever case it is
    /// in.
    /// </summary>
    private bool? _hadGBuffer;

    public CelShading(Shader shader, Action<string> logInfo)
    {
        // Fails before the material is created, so a bad argument creates nothing.
        _logInfo = logInfo ?? throw new ArgumentNullException(nameof(logInfo));
        _material = CoreUtils.CreateEngineMaterial(shader);
        _flatPass = FilterPasses.Find(_material, "Flat");
    }

    public Camera Camera { get; set; }

    public bool IsOn { get; set; }

    /// <summary>Which way is up, for the shading: where a drawn face is turned.</summary>
    public Vector3 Up { get; set; } = Vector3.up;

    /// <summary>How dark the shadow side of a lit thing is drawn.</summary>
    public float Shade { get; set; } = 0.5f;
    /// <summary>
    /// At this point the G-buffer still exists and the deferred lights are already in the picture.
    /// </summary>
    public RenderPassEvent Event => RenderPassEvent.AfterRenderingDeferredLights;
    /// <summary>
    /// Reads the G-buffer and the active depth directly, so no extra copied input is requested.
    /// </summary>
    public ScriptableRenderPassInput Inputs => ScriptableRenderPassInput.None;

    public bool ShouldRender(Camera camera)
    {
        return IsOn
            && camera != null
            && camera == Camera
            && _material != null;
    }

    public void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
    {
        var resources = frameData.Get<UniversalResourceData>();
        var color = resources.activeColorTexture;
        var depth = resources.activeDepthTexture;
        var gBuffer = resources.gBuffer;

        // The albedo and normal slots have to be there: without them there is nothing to draw
        // from.
        var hasGBuffer = gBuffer is { Length: > 2 }
            && gBuffer[AlbedoSlot].IsValid()
            && gBuffer[NormalSlot].IsValid();

        // Said once, and again only when the case changes, so the log says which one a take is
        // in. Without this, a camera that never renders deferred is still one that draws nothing,
        // silently, for the whole length of that camera.
        if (_hadGBuffer != hasGBuffer)
        {
            _hadGBuffer = hasGBuffer;
            _logInfo(hasGBuffer
                ? "Photo mode: Cel shaded draws from the camera's G-buffer."
                : "Photo mode: Cel shaded can't draw: the camera has no G-buffer (it isn't rendering deferred).");
        }

        // The log above comes first, so a frame that has a G-buffer but no color or depth is
        // logged as drawing, yet records nothing.
        if (!hasGBuffer || !color.IsValid() || !depth.IsValid())
        {
            return;
        }

        using var builder = renderGraph.AddRasterRenderPass<PassData>(
            "MunShot Cel Shading Flat",
            out var data);
        data.Albedo = gBuffer[AlbedoSlot];
        data.Normals = gBuffer[NormalSlot];
        data.Depth = depth;
        data.Material = _material;
        data.Pixel = FilterPasses.PixelOf(renderGraph, color);
        // Widened to a Vector4 with w = 0. It is passed as set and is not normalized here.
        data.Up = Up;
        data.Shade = Shade;
        data.Pass = _flatPass;

        builder.UseTexture(ref data.Albedo, AccessFlags.Read);
        builder.UseTexture(ref data.Normals, AccessFlags.Read);
        builder.UseTexture(ref depth, AccessFlags.Read);
        // The shader also reads the game's global textures, so all of them are declared.
        builder.UseAllGlobalTextures(true);
        // Write rather than WriteAll, so the lit picture already in color is kept loaded. No copy
        // is made; the pass draws straight onto it.
        builder.SetRenderAttachment(color, 0, AccessFlags.Write);
        builder.SetRenderFunc<PassData>(ApplyPasses);
    }

    public void Destroy()
    {
        CoreUtils.Destroy(_material);
    }

    private static readonly int AlbedoId = Shader.PropertyToID("_MunShotAlbedo");
    private static readonly int NormalsId = Shader.PropertyToID("_MunShotNormals");
    private static readonly int DepthId = Shader.PropertyToID("_MunShotDepth");
    private static readonly int PixelId = Shader.PropertyToID("_MunShotPixel");
    private static readonly int UpId = Shader.PropertyToID("_MunShotUp");
    private static readonly int ShadeId = Shader.PropertyToID("_MunShotShade");

    private sealed class PassData
    {
        public TextureHandle Albedo;
        public TextureHandle Normals;
        public TextureHandle Depth;
        public Material Material;
        public Vector4 Pixel;
        public Vector4 Up;
        public float Shade;
        public int Pass;
    }

    /// <summary>
    /// Static and fed only from PassData, because it runs when the graph executes.
    /// </summary>
    private static void ApplyPasses(PassData data, RasterGraphContext context)
    {
        var properties = context.renderGraphPool.GetTempMaterialPropertyBlock();
        properties.SetTexture(AlbedoId, data.Albedo);
        properties.SetTexture(NormalsId, data.Normals);
        properties.SetTexture(DepthId, data.Depth);
        properties.SetVector(PixelId, data.Pixel);
        properties.SetVector(UpId, data.Up);
        properties.SetFloat(ShadeId, data.Shade);
        properties.SetVector(FilterPasses.BlitScaleBiasId, FilterPasses.WholePicture);

        context.cmd.DrawProcedural(
            Matrix4x4.identity,
            data.Material,
            data.Pass,
            MeshTopology.Triangles,
            3,
            1,
            properties);
    }
}
