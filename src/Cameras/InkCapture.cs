/*
 * Captures intermediate images for one chosen camera into textures that later render-graph passes
 * can read. RecordRenderGraph fetches the frame's active colour and depth and stops if either is
 * missing. Otherwise it hands them, with the frame's shared InkFrame, to a subclass's Capture.
 * Subclasses create textures shaped like the colour target through Like, fill them with
 * full-screen triangles via KeepDepth or DrawChange, and store the handles on InkFrame. Both
 * helpers draw with the one material built from the shader, which Destroy frees.
 */
using Redux.Rendering;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace MunShot.Cameras;

/// <summary>
/// A render-graph pass that writes into textures of its own and leaves the camera's
/// colour and depth untouched. What it records is kept in the frame's InkFrame, so
/// passes recorded after it can read it.
/// </summary>
internal abstract class InkCapture : IFilterHook, ICameraRenderHook
{
    /// <summary>
    /// These property IDs are looked up once and shared by every instance; the shader passes must
    /// declare these names to receive the values set in the per-draw property blocks.
    /// </summary>
    private static readonly int DepthId = Shader.PropertyToID("_MunShotDepth");
    private static readonly int BeforeEffectsId = Shader.PropertyToID("_MunShotBeforeEffects");
    private static readonly int AfterEffectsId = Shader.PropertyToID("_MunShotAfterEffects");
    private static readonly int MinChangeId = Shader.PropertyToID("_MunShotMinChange");

    /// <summary>
    /// This serves both as the gBuffer index AlbedoOf reads and as the colour attachment index the
    /// passes write to.
    /// </summary>
    private const int AlbedoSlot = 0;  // gBuffer[0]

    /// <summary>
    /// Filled at record time and read by the static render function at execute time, so the lambda
    /// captures no instance state.
    /// </summary>
    private sealed class DepthData
    {
        public TextureHandle Depth;
        public Material Material;
        public int Pass;
    }

    private sealed class ChangeData
    {
        public TextureHandle Before;
        public TextureHandle After;
        public float MinChange;
        public Material Material;
        public int Pass;
    }

    /// <summary>
    /// Each subclass picks where in the frame it runs, which decides what the active colour and
    /// depth hold when it reads them.
    /// </summary>
    public abstract RenderPassEvent Event { get; }

    /// <summary>
    /// ShouldRender refuses to run while this is null.
    /// </summary>
    protected readonly Material Material;
    protected readonly Shader Shader;

    protected InkCapture(Shader shader)
    {
        Shader = shader;
        Material = CoreUtils.CreateEngineMaterial(shader);
    }

    public Camera Camera { get; set; }
    public bool IsOn { get; set; }
    /// <summary>
    /// Requests no extra textures from the pipeline, so the capture relies only on the active
    /// colour and depth.
    /// </summary>
    public ScriptableRenderPassInput Inputs => ScriptableRenderPassInput.None;

    /// <summary>
    /// Runs only for the assigned Camera; a null Camera never matches because null cameras are
    /// rejected first.
    /// </summary>
    public bool ShouldRender(Camera camera)
        => IsOn && camera != null && camera == Camera && Material != null;

    public void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
    {
        UniversalResourceData resources = frameData.Get<UniversalResourceData>();
        TextureHandle color = resources.activeColorTexture;
        TextureHandle depth = resources.activeDepthTexture;
        // An early return leaves InkFrame unchanged for this frame, so readers must check handle
        // validity before use.
        if (!color.IsValid() || !depth.IsValid())
            return;

        // GetOrCreate gives every capture in the frame the same InkFrame, so a later capture sees
        // handles an earlier one stored.
        Capture(renderGraph, frameData.GetOrCreate<InkFrame>(), resources, color, depth);
    }

    protected abstract void Capture(
        RenderGraph renderGraph,
        InkFrame ink,
        UniversalResourceData resources,
        TextureHandle color,
        TextureHandle depth);

    /// <summary>
    /// Must be called by the owner; otherwise the engine material is never released.
    /// </summary>
    public virtual void Destroy() => CoreUtils.Destroy(Material);

    protected static TextureHandle AlbedoOf(UniversalResourceData resources)
    {
        TextureHandle[] gBuffer = resources.gBuffer;
        // Returns the null handle when the frame has no gBuffer or its first entry is invalid, so
        // callers must test validity.
        return gBuffer == null || gBuffer.Length == 0 || !gBuffer[AlbedoSlot].IsValid()
            ? TextureHandle.nullHandle
            : gBuffer[AlbedoSlot];
    }

    /// <summary>
    /// An R32 texture filled by a full-screen triangle drawn with <c>pass</c>, which
    /// reads the given depth texture.
    /// </summary>
    protected TextureHandle KeepDepth(
        RenderGraph renderGraph,
        TextureHandle color,
        TextureHandle depth,
        int pass,
        string name)
    {
        // A 32-bit float channel keeps full-precision depth instead of an 8-bit approximation.
        TextureHandle kept = renderGraph.CreateTexture(Like(renderGraph, color, name, GraphicsFormat.R32_SFloat));

        using IRasterRenderGraphBuilder builder =
            renderGraph.AddRasterRenderPass<DepthData>(name, out DepthData data);

        data.Depth = depth;
        data.Material = Material;
        data.Pass = pass;

        // Declaring the read lets the graph order this pass after the depth writer and keep that
        // texture alive.
        builder.UseTexture(in depth);
        builder.SetRenderAttachment(kept, AlbedoSlot, AccessFlags.WriteAll);
        builder.SetRenderFunc(static (DepthData data, RasterGraphContext context) =>
        {
            MaterialPropertyBlock props = context.renderGraphPool.GetTempMaterialPropertyBlock();
            props.SetTexture(DepthId, data.Depth);
            props.SetVector(FilterPasses.BlitScaleBiasId, FilterPasses.WholePicture);
            // Three vertices with no mesh: the shader builds the full-screen triangle from vertex
            // IDs, and WholePicture maps it over the whole target.
            context.cmd.DrawProcedural(Matrix4x4.identity, data.Material, data.Pass, MeshTopology.Triangles, 3, 1, props);
        });

        return kept;
    }

    /// <summary>
    /// Draws one mask from a before and an after image using pass; minChange reaches the shader as
    /// _MunShotMinChange.
    /// </summary>
    protected TextureHandle DrawChange(
        RenderGraph renderGraph,
        TextureHandle color,
        TextureHandle before,
        TextureHandle after,
        int pass,
        string name,
        GraphicsFormat format,
        float minChange)
    {
        TextureHandle mask = renderGraph.CreateTexture(Like(renderGraph, color, name, format));

        using IRasterRenderGraphBuilder builder =
            renderGraph.AddRasterRenderPass<ChangeData>(name, out ChangeData data);

        data.Before = before;
        data.After = after;
        data.MinChange = minChange;
        data.Material = Material;
        data.Pass = pass;

        // Both reads are declared so the graph schedules this pass after whatever produced either
        // image.
        builder.UseTexture(in before);
        builder.UseTexture(in after);
        builder.SetRenderAttachment(mask, AlbedoSlot, AccessFlags.WriteAll);
        builder.SetRenderFunc(static (ChangeData data, RasterGraphContext context) =>
        {
            MaterialPropertyBlock props = context.renderGraphPool.GetTempMaterialPropertyBlock();
            props.SetTexture(BeforeEffectsId, data.Before);
            props.SetTexture(AfterEffectsId, data.After);
            props.SetFloat(MinChangeId, data.MinChange);
            props.SetVector(FilterPasses.BlitScaleBiasId, FilterPasses.WholePicture);
            context.cmd.DrawProcedural(Matrix4x4.identity, data.Material, data.Pass, MeshTopology.Triangles, 3, 1, props);
        });

        return mask;
    }

    protected static TextureDesc Like(
        RenderGraph renderGraph,
        TextureHandle color,
        string name,
        GraphicsFormat format)
    {
        // Copies size and other settings from the colour target, then strips depth bits and MSAA
        // so the result is a single-sample colour texture.
        TextureDesc desc = renderGraph.GetTextureDesc(in color);
        desc.name = name;
        desc.depthBufferBits = DepthBits.None;
        desc.format = format;
        // No clear is needed here because the full-screen triangle writes every pixel.
        desc.clearBuffer = false;
        desc.msaaSamples = MSAASamples.None;
        return desc;
    }

    protected static TextureHandle ClearedMask(RenderGraph renderGraph, TextureHandle color, string name)
    {
        TextureDesc desc = Like(renderGraph, color, name, GraphicsFormat.R8_UNorm);
        // Color.clear is all zeros, so pixels a subclass pass never draws read as zero.
        desc.clearBuffer = true;
        desc.clearColor = Color.clear;
        return renderGraph.CreateTexture(in desc);
    }
}

/// <summary>
/// What a capture records, made available to the passes after it.
/// </summary>
internal sealed class InkFrame : ContextItem
{
    /// <summary>
    /// Handles are valid only within the frame being recorded and stay null until a capture sets
    /// them.
    /// </summary>
    public TextureHandle SceneDepth;
    public TextureHandle Albedo;

    public TextureHandle OpaqueDepth;
    public TextureHandle KerbalInk;

    public TextureHandle BeforeTerrain;

    public TextureHandle Terrain;
    public TextureHandle Bodies;

    public TextureHandle BeforeEffects;
    public TextureHandle Smoke;
    public TextureHandle Clouds;
    public TextureHandle CloudDistance;

    /// <summary>
    /// HasGround needs only depth and albedo; IsComplete also needs OpaqueDepth and KerbalInk, and
    /// neither checks the remaining handles.
    /// </summary>
    public bool HasGround => SceneDepth.IsValid() && Albedo.IsValid();
    public bool IsComplete => SceneDepth.IsValid() && Albedo.IsValid()
        && OpaqueDepth.IsValid() && KerbalInk.IsValid();

    /// <summary>
    /// Returns every handle to null so a reused InkFrame never exposes a handle from an earlier
    /// frame.
    /// </summary>
    public override void Reset()
    {
        SceneDepth = TextureHandle.nullHandle;
        Albedo = TextureHandle.nullHandle;
        OpaqueDepth = TextureHandle.nullHandle;
        KerbalInk = TextureHandle.nullHandle;
        BeforeTerrain = TextureHandle.nullHandle;
        Terrain = TextureHandle.nullHandle;
        Bodies = TextureHandle.nullHandle;
        BeforeEffects = TextureHandle.nullHandle;
        Smoke = TextureHandle.nullHandle;
        Clouds = TextureHandle.nullHandle;
        CloudDistance = TextureHandle.nullHandle;
    }
}
