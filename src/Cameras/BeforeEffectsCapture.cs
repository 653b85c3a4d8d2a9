using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace MunShot.Cameras;

/// <summary>
/// Copies the picture as it is before the Cel effects draw on it. The effects use this copy
/// together with the ink's smoke.
/// </summary>
internal sealed class BeforeEffectsCapture : InkCapture
{
    /// <summary>
    /// When the copy is made: the gap that the Cel effects follow.
    /// </summary>
    public RenderPassEvent EffectsEvent { get; set; } = RenderPassEvent.AfterRenderingTransparents;

    public BeforeEffectsCapture(Shader shader)
        : base(shader)
    {
    }

    /// <summary>
    /// Same event as the effects' EffectsEvent. The effects run one step later, so the copy is
    /// taken first.
    /// </summary>
    public override RenderPassEvent Event => EffectsEvent;

    protected override void Capture(
        RenderGraph renderGraph,
        InkFrame ink,
        UniversalResourceData resources,
        TextureHandle color,
        TextureHandle depth)
    {
        // A copy, not the handle itself, because the effects then draw over color.
        ink.BeforeEffects = FilterPasses.CopyOf(renderGraph, color, "MunShot Ink Before Effects");
    }
}
