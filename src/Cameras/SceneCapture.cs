/*
 * Builds the ink filter's scene inputs for one camera frame and leaves them on the shared
 * InkFrame. Capture first copies the material colours (albedo) and keeps the depth. If the far
 * camera reported bodies, it then draws them into a mask. If TerrainCapture already stored an
 * earlier albedo copy, it also draws the terrain's change against the new copy. The two body
 * materials are made on first use and freed in Destroy.
 */
using System.Collections.Generic;
using Redux.Rendering;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace MunShot.Cameras
{
	/// <summary>
	/// The ink pipeline's scene captures: this frame's material colours, its depth, the bodies the far camera drew, and the terrain's change.
	/// </summary>
	internal sealed class SceneCapture : InkCapture
	{
		/// <summary>
		/// Set to 1 on the shown-body material and 0 on the orbited one; the two materials differ
		/// in nothing else.
		/// </summary>
		private static readonly int FarViewProjectionId = Shader.PropertyToID("_MunShotFarViewProjection");
		private static readonly int BodyShownId = Shader.PropertyToID("_MunShotBodyShown");

		private readonly int _keepDepthPass;
		private readonly int _changePass;
		private readonly int _bodiesPass;
		private Material _bodyMaterial;
		private Material _orbitedMaterial;

		/// <summary>The matrix the far camera renders by, for the bodies' clip depths.</summary>
		public Matrix4x4 FarViewProjection { get; set; } = Matrix4x4.identity;

		public SceneCapture(Shader shader)
			: base(shader)
		{
			// Pass indices are looked up by name once and reused every frame.
			_keepDepthPass = FilterPasses.Find(Material, "KeepDepth");
			_changePass = FilterPasses.Find(Material, "Effects");
			_bodiesPass = FilterPasses.Find(Material, "Bodies");
		}

		/// <summary>The bodies the far camera drew, with whether the orbit's stroke goes over each.</summary>
		/// <remarks>
		/// The renderers are the far camera's own: never ours to dispose.
		/// </remarks>
		public IReadOnlyList<(Renderer Renderer, bool OrbitsHere)> FarBodies { get; set; }

		public override RenderPassEvent Event => (RenderPassEvent)240;

		protected override void Capture(RenderGraph renderGraph, InkFrame ink, UniversalResourceData resources, TextureHandle color, TextureHandle depth)
		{
			var albedo = AlbedoOf(resources);
			// Returning here leaves all four InkFrame fields unset for this frame.
			if (!albedo.IsValid())
			{
				return; // No material colours to read: nothing below can be built.
			}

			ink.Albedo = FilterPasses.CopyOf(renderGraph, albedo, "MunShot Ink Albedo");
			ink.SceneDepth = KeepDepth(renderGraph, color, depth, _keepDepthPass, "MunShot Ink Scene Depth");

			// A null or empty list skips the pass, leaving ink.Bodies unset.
			if (FarBodies is { Count: > 0 })
			{
				ink.Bodies = DrawBodies(renderGraph, color);
			}

			// Valid only when TerrainCapture, at the lower event value 220, ran first and found
			// albedo.
			if (ink.BeforeTerrain.IsValid())
			{
				ink.Terrain = DrawChange(renderGraph, color, ink.BeforeTerrain, ink.Albedo, _changePass, "MunShot Ink Terrain",
					GraphicsFormat.R8_UNorm, 0f);
			}
		}

		private TextureHandle DrawBodies(RenderGraph renderGraph, TextureHandle color)
		{
			// Both materials are created together, so testing one covers both.
			if (_bodyMaterial == null)
			{
				_bodyMaterial = CoreUtils.CreateEngineMaterial(Shader);
				_bodyMaterial.SetFloat(BodyShownId, 1f);
				_orbitedMaterial = CoreUtils.CreateEngineMaterial(Shader);
				_orbitedMaterial.SetFloat(BodyShownId, 0f);
			}

			// Set every frame because FarViewProjection can change between frames.
			_bodyMaterial.SetMatrix(FarViewProjectionId, FarViewProjection);
			_orbitedMaterial.SetMatrix(FarViewProjectionId, FarViewProjection);

			var mask = ClearedMask(renderGraph, color, "MunShot Ink Bodies");
			var depthDesc = Like(renderGraph, color, "MunShot Ink Bodies Depth", GraphicsFormat.None);
			// A fresh, cleared depth buffer: bodies are depth-tested only against each other, not
			// the scene.
			depthDesc.depthBufferBits = DepthBits.Depth32;
			depthDesc.clearBuffer = true;
			var depth = renderGraph.CreateTexture(in depthDesc);

			using var builder = renderGraph.AddRasterRenderPass<BodiesData>("MunShot Ink Bodies", out var data);
			data.Bodies = FarBodies;
			data.Shown = _bodyMaterial;
			data.Orbited = _orbitedMaterial;
			data.Pass = _bodiesPass;

			builder.SetRenderAttachment(mask, 0);
			builder.SetRenderAttachmentDepth(depth);
			builder.SetRenderFunc((BodiesData data, RasterGraphContext context) =>
			{
				foreach (var (renderer, orbitsHere) in data.Bodies)
				{
					// The render function runs after recording, so a renderer may by then be
					// destroyed, disabled or inactive; those are skipped. Only submesh 0 is drawn.
					if (renderer != null && renderer.enabled && renderer.gameObject.activeInHierarchy)
					{
						context.cmd.DrawRenderer(renderer, orbitsHere ? data.Orbited : data.Shown, 0, data.Pass);
					}
				}
			});
			return mask;
		}

		public override void Destroy()
		{
			base.Destroy();
			CoreUtils.Destroy(_bodyMaterial);
			CoreUtils.Destroy(_orbitedMaterial);
			// Nulling lets a later DrawBodies recreate the materials.
			_bodyMaterial = null;
			_orbitedMaterial = null;
		}

		private sealed class BodiesData
		{
			public IReadOnlyList<(Renderer Renderer, bool OrbitsHere)> Bodies;
			public Material Shown;
			public Material Orbited;
			public int Pass;
		}
	}
}
