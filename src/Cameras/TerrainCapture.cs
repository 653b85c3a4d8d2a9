/*
 * Copies the material colours into ink.BeforeTerrain at event 220, ahead of SceneCapture at 240.
 * SceneCapture compares this copy with its later one to find the terrain's change. Without albedo,
 * nothing is stored and that comparison is skipped.
 */
using Redux.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace MunShot.Cameras
{
	/// <summary>
	/// The ink pipeline's capture of the material colours before the terrain draws.
	/// </summary>
	internal sealed class TerrainCapture : InkCapture
	{
		public TerrainCapture(UnityEngine.Shader shader)
			: base(shader)
		{
		}

		public override RenderPassEvent Event => (RenderPassEvent)220;

		protected override void Capture(RenderGraph renderGraph, InkFrame ink, UniversalResourceData resources, TextureHandle color, TextureHandle depth)
		{
			var albedo = AlbedoOf(resources);
			if (!albedo.IsValid())
			{
				return;
			}

			ink.BeforeTerrain = FilterPasses.CopyOf(renderGraph, albedo, "MunShot Ink Before Terrain");
		}
	}
}
