/*
 * Records one full-screen Cel effects pass for the assigned camera in URP's render graph. Each
 * frame it copies the active color into a picture texture. It then draws back over the color
 * target while reading that copy, the camera depth and whatever ink textures the frame carries.
 * The smoke is passed only when the frame also holds the copy that BeforeEffectsCapture makes;
 * otherwise the picture copy stands in as the before image. The values recorded travel in PassData
 * to the static ApplyPasses, which binds them with flags telling the shader which optional inputs
 * are present, then draws.
 */
using Redux.Rendering;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace MunShot.Cameras;

/// <summary>
/// The Cel effects, drawn in one pass over a copy of the picture. The pass reads the camera's
/// depth. When the camera is inking, it also reads the ink's smoke, clouds and bodies, and it
/// draws the sky in bands.
/// </summary>
internal sealed class CelEffects : IFilterHook, ICameraRenderHook
{
    /// <summary>
    /// Owned here: made in the constructor and released by Destroy. _pass is the index of its
    /// CelEffects pass, used by every draw.
    /// </summary>
    private readonly Material _material;
    private readonly int _pass;

    public CelEffects(Shader shader)
    {
        _material = CoreUtils.CreateEngineMaterial(shader);
        _pass = FilterPasses.Find(_material, "CelEffects");
    }

    public Camera Camera { get; set; }

    public bool IsOn { get; set; }

    /// <summary>The number of bands the sky is drawn in.</summary>
    public float SkyBands { get; set; }

    /// <summary>Runs right after <see cref="EffectsEvent"/>.</summary>
    public RenderPassEvent Event => EffectsEvent + 1;
    /// <summary>
    /// When this holds the same value as BeforeEffectsCapture.EffectsEvent, that capture runs one
    /// event earlier, so ink.BeforeEffects is already set when this pass checks it.
    /// </summary>
    public RenderPassEvent EffectsEvent { get; set; } = RenderPassEvent.AfterRenderingTransparents;
    /// <summary>
    /// Asks the renderer for the depth texture that the pass reads as cameraDepthTexture; if that
    /// is not valid, nothing is recorded.
    /// </summary>
    public ScriptableRenderPassInput Inputs => ScriptableRenderPassInput.Depth;

    /// <summary>
    /// A null Camera matches no camera. After Destroy, the destroyed material compares equal to
    /// null under Unity's object equality, so the pass stops.
    /// </summary>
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
        var depth = resources.cameraDepthTexture;
        // Without a color target or a depth texture, the frame is left as it is instead of being
        // drawn with missing inputs.
        if (!color.IsValid() || !depth.IsValid())
        {
            return;
        }

        // The ink, if the camera is inking. Its smoke is only used together with the picture as
        // it was before the effects.
        var ink = frameData.Contains<InkFrame>() ? frameData.Get<InkFrame>() : null;
        var smoke = ink is not null ? ink.Smoke : TextureHandle.nullHandle;
        var clouds = ink is not null ? ink.Clouds : TextureHandle.nullHandle;
        var cloudDistance = ink is not null ? ink.CloudDistance : TextureHandle.nullHandle;
        var bodies = ink is not null ? ink.Bodies : TextureHandle.nullHandle;

        // Read first, then drawn on, as every pass here has to be: one texture cannot be both.
        var picture = FilterPasses.CopyOf(renderGraph, color, "MunShot Cel Effects Picture");
        // Example: the camera is inking and its smoke is valid, but no BeforeEffects copy was made
        // this frame. Then before is the picture copy, Smoke is set to nullHandle, and the shader
        // gets HasSmoke 0.
        var hasBefore = ink is not null && smoke.IsValid() && ink.BeforeEffects.IsValid();
        var before = hasBefore
            ? ink.BeforeEffects
            : picture;

        using var builder = renderGraph.AddRasterRenderPass<PassData>(
            "MunShot Cel Effects",
            out var data);
        data.Before = before;
        data.Picture = picture;
        data.Smoke = hasBefore ? smoke : TextureHandle.nullHandle;
        data.Clouds = clouds;
        data.CloudDistance = cloudDistance;
        data.Depth = depth;
        data.Bodies = bodies;
        data.SkyBands = SkyBands;
        data.Material = _material;
        data.Pixel = FilterPasses.PixelOf(renderGraph, color);
        data.Pass = _pass;

        builder.UseTexture(ref picture, AccessFlags.Read);
        if (hasBefore)
        {
            builder.UseTexture(ref data.Before, AccessFlags.Read);
            builder.UseTexture(ref data.Smoke, AccessFlags.Read);
        }
        if (clouds.IsValid())
        {
            builder.UseTexture(ref clouds, AccessFlags.Read);
        }
        if (cloudDistance.IsValid())
        {
            builder.UseTexture(ref cloudDistance, AccessFlags.Read);
        }
        builder.UseTexture(ref depth, AccessFlags.Read);
        if (bodies.IsValid())
        {
            builder.UseTexture(ref bodies, AccessFlags.Read);
        }
        // WriteAll lets the graph discard the target's old contents; the shader gets them from the
        // picture copy instead.
        builder.SetRenderAttachment(color, 0, AccessFlags.WriteAll);
        builder.SetRenderFunc<PassData>(ApplyPasses);
    }

    public void Destroy()
    {
        CoreUtils.Destroy(_material);
    }

    private static readonly int PixelId = Shader.PropertyToID("_MunShotPixel");
    private static readonly int BeforeEffectsId = Shader.PropertyToID("_MunShotBeforeEffects");
    private static readonly int PictureId = Shader.PropertyToID("_MunShotPicture");
    private static readonly int SmokeId = Shader.PropertyToID("_MunShotSmoke");
    private static readonly int HasSmokeId = Shader.PropertyToID("_MunShotHasSmoke");
    private static readonly int CloudsId = Shader.PropertyToID("_MunShotClouds");
    private static readonly int CloudDistanceId = Shader.PropertyToID("_MunShotCloudDistance");
    private static readonly int HasCloudsId = Shader.PropertyToID("_MunShotHasClouds");
    private static readonly int BodiesId = Shader.PropertyToID("_MunShotBodies");
    private static readonly int HasBodiesId = Shader.PropertyToID("_MunShotHasBodies");
    private static readonly int SkyBandsId = Shader.PropertyToID("_MunShotSkyBands");
    /// <summary>
    /// Depth is bound under URP's global depth name, not a _MunShot one.
    /// </summary>
    private static readonly int DepthId = Shader.PropertyToID("_CameraDepthTexture");

    /// <summary>
    /// Carries everything captured at record time into the render function. The render function is
    /// static and cannot read the instance, so a later change to SkyBands only shows in the next
    /// recorded frame.
    /// </summary>
    private sealed class PassData
    {
        public TextureHandle Before;
        public TextureHandle Picture;
        public TextureHandle Smoke;
        public TextureHandle Clouds;
        public TextureHandle CloudDistance;
        public TextureHandle Depth;
        public TextureHandle Bodies;
        public float SkyBands;
        public Material Material;
        public int Pass;
        public Vector4 Pixel;
    }

    /// <summary>
    /// Optional textures are bound only when valid, and each is paired with a 0 or 1 flag. A shader
    /// reading an unbound slot would get whatever was left there.
    /// </summary>
    private static void ApplyPasses(PassData data, RasterGraphContext context)
    {
        var properties = context.renderGraphPool.GetTempMaterialPropertyBlock();
        properties.SetTexture(BeforeEffectsId, data.Before);
        properties.SetTexture(PictureId, data.Picture);
        if (data.Smoke.IsValid())
        {
            properties.SetTexture(SmokeId, data.Smoke);
        }
        if (data.Clouds.IsValid())
        {
            properties.SetTexture(CloudsId, data.Clouds);
        }
        if (data.CloudDistance.IsValid())
        {
            properties.SetTexture(CloudDistanceId, data.CloudDistance);
        }
        // Clouds count only as a pair. Example: Clouds valid with CloudDistance null binds the
        // clouds texture, yet HasClouds is 0.
        properties.SetFloat(HasCloudsId,
            data.Clouds.IsValid() && data.CloudDistance.IsValid() ? 1 : 0);
        properties.SetTexture(DepthId, data.Depth);
        if (data.Bodies.IsValid())
        {
            properties.SetTexture(BodiesId, data.Bodies);
        }
        properties.SetFloat(HasBodiesId, data.Bodies.IsValid() ? 1 : 0);
        properties.SetFloat(SkyBandsId, data.SkyBands);
        // Smoke is valid here only when hasBefore was true, so this flag also says that the before
        // image is the real pre-effects copy.
        properties.SetFloat(HasSmokeId, data.Smoke.IsValid() ? 1 : 0);
        properties.SetVector(PixelId, data.Pixel);
        properties.SetVector(FilterPasses.BlitScaleBiasId, FilterPasses.WholePicture);

        // A single three-vertex triangle with no mesh, drawn once. With WholePicture as the scale
        // and bias, it covers the whole target.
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
