using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.RenderGraphModule.Util;

namespace MunShot.Cameras;

/// <summary>
/// The shared pieces of the passes that filter one picture into another.
/// </summary>
internal static class FilterPasses
{
    /// <summary>
    /// The screen height that pixel sizes are measured against; above it a pixel grows with the
    /// picture.
    /// </summary>
    private const float ReferenceHeight = 1080f;

    /// <summary>A named pass in <paramref name="material"/>, throwing if the shader has no such pass.</summary>
    public static int Find(Material material, string name)
    {
        // FindPass returns -1 for an unknown name. Throwing here makes a wrong shader fail when
        // the capture is built, not when it draws.
        var pass = material.FindPass(name);

        if (pass < 0)
        {
            throw new System.InvalidOperationException(
                $"MunShot's {material.shader.name} shader has no \"{name}\" pass.");
        }

        return pass;
    }

    /// <summary>
    /// A pixel of <paramref name="texture"/> in uvs, scaled up for pictures taller than
    /// <see cref="ReferenceHeight"/>. Its z and w are zero.
    /// </summary>
    public static Vector4 PixelOf(RenderGraph renderGraph, TextureHandle texture)
    {
        var info = renderGraph.GetRenderTargetInfo(texture);
        // A picture 3840 by 2160 gives scale 2 and a pixel of (2/3840, 2/2160). Pictures 1080 or
        // less tall keep scale 1.
        var scale = Mathf.Max(1f, info.height / ReferenceHeight);
        // Max(1, …) avoids dividing by zero for a zero-sized target.
        return new Vector4(scale / Mathf.Max(1, info.width), scale / Mathf.Max(1, info.height), 0f, 0f);
    }

    public static readonly int BlitScaleBiasId = Shader.PropertyToID("_BlitScaleBias");
    public static readonly Vector4 WholePicture = new(1f, 1f, 0f, 0f);

    /// <summary>
    /// A like-sized copy of <paramref name="source"/>, without depth.
    /// </summary>
    public static TextureHandle CopyOf(RenderGraph renderGraph, TextureHandle source, string name)
    {
        var desc = renderGraph.GetTextureDesc(source);
        desc.name = name;
        // The blit overwrites every pixel, so a clear would be wasted.
        desc.clearBuffer = false;
        desc.depthBufferBits = DepthBits.None;
        var copy = renderGraph.CreateTexture(desc);

        // Copies all slices, from mip 0 into mip 0, one mip, at unit scale and zero offset.
        RenderGraphUtils.AddBlitPass(renderGraph, source, copy, Vector2.one, Vector2.zero,
            0, 0, -1, 0, 0, 1, RenderGraphUtils.BlitFilterMode.ClampBilinear, name);
        return copy;
    }
}
