/*
 * Draws ink lines for one chosen camera by recording render-graph passes. When the effect is on
 * and the camera matches, it reads the camera's colour, depth and normals. It can first draw a far
 * body's surface into its own texture, then draws an edges mask and a leaves mask, and finally
 * draws either a paper pass or an outlines pass into the colour target. Per-frame inputs gather in
 * one reused PassData, and each Draw copies its current state into graph-owned data, so a value
 * set later only reaches passes recorded later. Destroy frees the two materials this object
 * creates.
 */
namespace MunShot.Cameras;

using Redux.Rendering;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

using static FilterPasses;

/// <summary>
/// Draws ink lines over one camera's picture. Edge and leaf masks are built from the camera's depth
/// and normals, then laid down either on paper or as cel shading outlines over the picture itself.
/// </summary>
internal sealed class InkLines : IFilterHook, ICameraRenderHook
{
	#region Properties

	/// <summary>
	/// Sent to every ink pass as _MunShotUp; widening it into PassData's Vector4 gives w = 0.
	/// </summary>
	public Vector3 Up { get; set; } = Vector3.up;

	/// <summary>The colour the lines are drawn in.</summary>
	public Color InkColor { get; set; } = Color.black;

	/// <summary>The colour of the paper itself.</summary>
	public Color PaperColor { get; set; } = Color.white;

	/// <summary>
	/// Reaches only the ink passes, as _MunShotFarLook, through the per-pass property block.
	/// </summary>
	public Matrix4x4 FarLook { get; set; } = Matrix4x4.identity;

	/// <summary>
	/// Used only by DrawFarSurface, which sets it on _farMaterial instead of on a property block.
	/// </summary>
	public Matrix4x4 FarViewProjection { get; set; } = Matrix4x4.identity;

	/// <summary>
	/// Passed unchanged to every ink pass as the _MunShotLineDetail float.
	/// </summary>
	public float LineDetail { get; set; } = 1;

	#endregion

	#region Fields and Constructor

	/// <summary>
	/// Ink passes take all their values from a property block, so this material itself is never
	/// changed per frame.
	/// </summary>
	readonly Material _material;
	/// <summary>
	/// Made from the same shader as _material but kept apart, because DrawFarSurface writes
	/// FarBody's maps and matrices onto it every frame.
	/// </summary>
	readonly Material _farMaterial;
	/// <summary>
	/// Chooses both the render pass event and whether the last pass is Paper or Outlines.
	/// </summary>
	readonly bool _onPaper;
	/// <summary>
	/// Also decides attachment access in Draw: only this pass keeps the target's old contents.
	/// </summary>
	readonly int _outlinesPass;
	readonly int _paperPass;
	readonly int _edgesPass;
	readonly int _leavesPass;
	/// <summary>
	/// Found on _material but used with _farMaterial; both come from one shader, so the index
	/// matches.
	/// </summary>
	readonly int _farSurfacePass;
	/// <summary>
	/// Reused every frame; RecordRenderGraph resets each optional handle before filling it again.
	/// </summary>
	readonly PassData _inputs = new();

	public InkLines(Shader shader, bool onPaper)
	{
		_material = CoreUtils.CreateEngineMaterial(shader);
		_farMaterial = CoreUtils.CreateEngineMaterial(shader);
		_onPaper = onPaper;
		_outlinesPass = Find(_material, "Outlines");
		_paperPass = Find(_material, "Paper");
		_edgesPass = Find(_material, "Edges");
		_leavesPass = Find(_material, "Leaves");
		_farSurfacePass = Find(_material, "FarSurface");
	}

	#endregion

	#region RenderGraph

	/// <summary>
	/// Only this camera gets the effect; ShouldRender rejects any other.
	/// </summary>
	public Camera Camera { get; set; }
	public bool IsOn { get; set; }
	public Vector4 Lens { get; set; }
	public Vector4 Planet { get; set; }
	public Vector3 FarEye { get; set; }
	/// <summary>
	/// A w above zero, with FarBody set, is what makes RecordRenderGraph draw the far surface.
	/// </summary>
	public Vector4 FarPlanet { get; set; }
	public float FarMetres { get; set; }
	public Renderer FarBody { get; set; }
	/// <summary>
	/// Reaches the shader as 1 only when a far surface texture was actually drawn.
	/// </summary>
	public bool FarSea { get; set; }

	/// <summary>
	/// On paper the lines go over the post-processed picture; otherwise they are drawn before
	/// post-processing, which then runs over them.
	/// </summary>
	public RenderPassEvent Event => _onPaper ? RenderPassEvent.AfterRenderingPostProcessing : RenderPassEvent.BeforeRenderingPostProcessing;
	/// <summary>
	/// RecordRenderGraph needs both textures and draws nothing if either is missing.
	/// </summary>
	public ScriptableRenderPassInput Inputs =>
		ScriptableRenderPassInput.Depth | ScriptableRenderPassInput.Normal;

	/// <summary>
	/// After Destroy, Unity's equality treats the destroyed material as null, so this returns
	/// false.
	/// </summary>
	public bool ShouldRender(Camera camera) =>
		IsOn && camera != null && camera == Camera && _material != null;

	public void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
	{
		var resources = frameData.Get<UniversalResourceData>();
		TextureHandle color = resources.activeColorTexture;
		TextureHandle depth = resources.cameraDepthTexture;
		TextureHandle normals = resources.cameraNormalsTexture;
		// Any missing input skips the whole effect for this frame.
		if (!color.IsValid() || !depth.IsValid() || !normals.IsValid())
		{
			return;
		}

		var passData = _inputs;
		passData.Depth = depth;
		passData.Normals = normals;
		passData.Material = _material;
		passData.Pixel = PixelOf(renderGraph, color);
		passData.Lens = Lens;
		passData.Up = Up;
		passData.InkColor = InkColor;
		passData.PaperColor = PaperColor;
		passData.Planet = Planet;
		// Taken from the Camera property; ShouldRender only lets a frame through when the
		// rendering camera is that same camera.
		passData.Eye = Camera.transform.position;
		passData.FarLook = FarLook;
		passData.FarEye = FarEye;
		passData.FarPlanet = FarPlanet;
		passData.FarMetres = FarMetres;
		passData.FarSea = FarSea;
		passData.LineDetail = LineDetail;
		// These resets keep handles from an earlier frame's graph out of this frame's passes.
		passData.Taken = false;
		passData.SceneDepth = TextureHandle.nullHandle;
		passData.Albedo = TextureHandle.nullHandle;
		passData.OpaqueDepth = TextureHandle.nullHandle;
		passData.KerbalInk = TextureHandle.nullHandle;
		passData.Edges = TextureHandle.nullHandle;
		passData.Leaves = TextureHandle.nullHandle;
		passData.Picture = TextureHandle.nullHandle;
		// With no far body, or FarPlanet.w of zero or below, the handle stays null and the shader
		// sees HasFarSurface as 0.
		passData.FarSurface = FarBody != null && FarPlanet.w > 0 ? DrawFarSurface(renderGraph, color) : TextureHandle.nullHandle;
		// Without an InkFrame in the frame data, every texture it would supply stays a null
		// handle.
		var frame = frameData.Contains<InkFrame>() ? frameData.Get<InkFrame>() : null;
		passData.Smoke = frame?.Smoke ?? TextureHandle.nullHandle;
		passData.Clouds = frame?.Clouds ?? TextureHandle.nullHandle;
		passData.CloudDistance = frame?.CloudDistance ?? TextureHandle.nullHandle;
		passData.Terrain = frame?.Terrain ?? TextureHandle.nullHandle;
		passData.Bodies = frame?.Bodies ?? TextureHandle.nullHandle;

		// Edges is still null while its own pass is recorded, so that pass never reads its target;
		// the leaves pass, recorded after Edges is set, reads it.
		var edges = Mask(renderGraph, color, "MunShot Ink Edges");
		Draw(renderGraph, "MunShot Ink Edges", _edgesPass, edges, passData);
		passData.Edges = edges;
		var leaves = Mask(renderGraph, color, "MunShot Ink Leaves");
		Draw(renderGraph, "MunShot Ink Leaves", _leavesPass, leaves, passData);
		passData.Leaves = leaves;

		if (_onPaper)
		{
			// Paper needs a complete InkFrame and then uses all four of its textures, KerbalInk
			// included.
			passData.Taken = frame?.IsComplete ?? false;
			if (passData.Taken)
			{
				passData.SceneDepth = frame!.SceneDepth;
				passData.Albedo = frame.Albedo;
				passData.OpaqueDepth = frame.OpaqueDepth;
				passData.KerbalInk = frame.KerbalInk;
			}

			// A pass cannot read colour as a texture while also writing it as an attachment, so
			// the picture reaches the shader through a separate handle.
			passData.Picture = CopyOf(renderGraph, color, "MunShot Ink Picture");
			Draw(renderGraph, "MunShot Ink", _paperPass, color, passData);
		}
		else
		{
			// Cel shading needs only ground from the InkFrame; OpaqueDepth is the camera's own
			// depth and KerbalInk stays null.
			passData.Taken = frame?.HasGround ?? false;
			if (passData.Taken)
			{
				passData.SceneDepth = frame!.SceneDepth;
				passData.Albedo = frame.Albedo;
				passData.OpaqueDepth = depth;
			}

			passData.Picture = CopyOf(renderGraph, color, "MunShot Cel Shading Picture");
			Draw(renderGraph, "MunShot Cel Shading Outlines", _outlinesPass, color, passData);
		}
	}

	/// <summary>
	/// Copies FarBody's packed and normal maps onto _farMaterial, using black and default-normal
	/// textures when they are missing. It then draws FarBody with the FarSurface pass into a new
	/// RGBA8 texture the size of colour. It returns a null handle if the body has no shared
	/// material.
	/// </summary>
	TextureHandle DrawFarSurface(RenderGraph renderGraph, TextureHandle color)
	{
		var original = FarBody.sharedMaterial;
		if (original == null)
		{
			return TextureHandle.nullHandle;
		}

		var packedMap = original.HasTexture(PackedMapId) ? original.GetTexture(PackedMapId) : null;
		_farMaterial.SetTexture(PackedMapId, packedMap != null ? packedMap : Texture2D.blackTexture);
		var normalMap = original.HasTexture(NormalMapId) ? original.GetTexture(NormalMapId) : null;
		_farMaterial.SetTexture(NormalMapId, normalMap != null ? normalMap : Texture2D.normalTexture);
		// When there is no normal map, scale and offset go back to one and zero, so values from an
		// earlier body don't stay on the reused material.
		_farMaterial.SetTextureScale(NormalMapId, normalMap != null ? original.GetTextureScale(NormalMapId) : Vector2.one);
		_farMaterial.SetTextureOffset(NormalMapId, normalMap != null ? original.GetTextureOffset(NormalMapId) : Vector2.zero);
		_farMaterial.SetMatrix(FarViewProjectionId, FarViewProjection);
		_farMaterial.SetVector(FarEyeId, FarEye);

		var description = renderGraph.GetTextureDesc(in color);
		description.name = "MunShot Far Surface";
		description.depthBufferBits = DepthBits.None;
		description.format = GraphicsFormat.R8G8B8A8_UNorm;
		// Cleared to transparent, so pixels the body doesn't cover read as all zero.
		description.clearBuffer = true;
		description.clearColor = Color.clear;
		description.msaaSamples = MSAASamples.None;
		var texture = renderGraph.CreateTexture(in description);
		using var builder = renderGraph.AddRasterRenderPass<FarSurfaceData>("MunShot Far Surface", out var data);
		data.Body = FarBody;
		data.Material = _farMaterial;
		data.Pass = _farSurfacePass;
		builder.SetRenderAttachment(texture, 0, AccessFlags.Write);
		builder.SetRenderFunc((FarSurfaceData data, RasterGraphContext context) =>
		{
			// Draws submesh 0 of the body with the chosen shader pass, not the body's own
			// material.
			context.cmd.DrawRenderer(data.Body, data.Material, 0, data.Pass);
		});
		return texture;
	}

	/// <summary>
	/// Makes a one-channel 8-bit target the size of colour, without MSAA or depth. It isn't cleared
	/// because Draw writes it with WriteAll.
	/// </summary>
	static TextureHandle Mask(RenderGraph renderGraph, TextureHandle color, string name)
	{
		var description = renderGraph.GetTextureDesc(in color);
		description.name = name;
		description.depthBufferBits = DepthBits.None;
		description.format = GraphicsFormat.R8_UNorm;
		description.clearBuffer = false;
		description.msaaSamples = MSAASamples.None;
		return renderGraph.CreateTexture(in description);
	}

	/// <summary>
	/// Copies every PassData field into graph-owned data, so later changes to _inputs during
	/// recording don't reach this pass. It declares each valid texture as read and records one
	/// three-vertex procedural draw.
	/// </summary>
	void Draw(RenderGraph renderGraph, string name, int pass, TextureHandle target, PassData inputs)
	{
		using var builder = renderGraph.AddRasterRenderPass<PassData>(name, out var data);
		data.Depth = inputs.Depth;
		data.Normals = inputs.Normals;
		data.SceneDepth = inputs.SceneDepth;
		data.Albedo = inputs.Albedo;
		data.OpaqueDepth = inputs.OpaqueDepth;
		data.KerbalInk = inputs.KerbalInk;
		data.Edges = inputs.Edges;
		data.Leaves = inputs.Leaves;
		data.Picture = inputs.Picture;
		data.Smoke = inputs.Smoke;
		data.Terrain = inputs.Terrain;
		data.Bodies = inputs.Bodies;
		data.Clouds = inputs.Clouds;
		data.CloudDistance = inputs.CloudDistance;
		data.LineDetail = inputs.LineDetail;
		data.Taken = inputs.Taken;
		data.Material = inputs.Material;
		data.Pass = pass;
		data.Pixel = inputs.Pixel;
		data.Lens = inputs.Lens;
		data.Up = inputs.Up;
		data.InkColor = inputs.InkColor;
		data.PaperColor = inputs.PaperColor;
		data.Planet = inputs.Planet;
		data.Eye = inputs.Eye;
		data.FarLook = inputs.FarLook;
		data.FarEye = inputs.FarEye;
		data.FarPlanet = inputs.FarPlanet;
		data.FarMetres = inputs.FarMetres;
		data.FarSurface = inputs.FarSurface;
		data.FarSea = inputs.FarSea;

		UseIfThere(builder, inputs.Depth);
		UseIfThere(builder, inputs.Normals);
		UseIfThere(builder, inputs.SceneDepth);
		UseIfThere(builder, inputs.Albedo);
		UseIfThere(builder, inputs.OpaqueDepth);
		UseIfThere(builder, inputs.KerbalInk);
		UseIfThere(builder, inputs.Edges);
		UseIfThere(builder, inputs.Leaves);
		UseIfThere(builder, inputs.Picture);
		UseIfThere(builder, inputs.FarSurface);
		UseIfThere(builder, inputs.Smoke);
		UseIfThere(builder, inputs.Terrain);
		UseIfThere(builder, inputs.Bodies);
		UseIfThere(builder, inputs.Clouds);
		UseIfThere(builder, inputs.CloudDistance);
		// Lets the shader read global textures set elsewhere in the frame without declaring each
		// of them.
		builder.UseAllGlobalTextures(true);
		// Outlines draw over the picture already in the target; every other pass replaces its
		// target fully, which is why masks need no clear.
		builder.SetRenderAttachment(target, 0, pass == _outlinesPass ? AccessFlags.ReadWrite : AccessFlags.WriteAll);
		builder.SetRenderFunc((PassData data, RasterGraphContext context) =>
		{
			// The block comes from the render graph's pool, so it is fresh for each execution and
			// needs no freeing here.
			var properties = context.renderGraphPool.GetTempMaterialPropertyBlock();
			properties.SetTexture(DepthId, data.Depth);
			properties.SetTexture(NormalsId, data.Normals);
			properties.SetVector(PixelId, data.Pixel);
			properties.SetVector(LensId, data.Lens);
			properties.SetVector(UpId, data.Up);
			properties.SetVector(InkColorId, data.InkColor);
			properties.SetVector(PaperColorId, data.PaperColor);
			properties.SetVector(PlanetId, data.Planet);
			properties.SetVector(EyeId, data.Eye);
			properties.SetMatrix(FarLookId, data.FarLook);
			properties.SetVector(FarEyeId, data.FarEye);
			properties.SetVector(FarPlanetId, data.FarPlanet);
			properties.SetFloat(FarMetresId, data.FarMetres);
			SetIfThere(properties, FarSurfaceId, data.FarSurface);
			// Flags sent as 0 or 1 tell the shader which optional textures were bound; clouds
			// count only when both cloud textures exist.
			properties.SetFloat(HasFarSurfaceId, data.FarSurface.IsValid() ? 1 : 0);
			properties.SetFloat(FarSeaId, data.FarSurface.IsValid() && data.FarSea ? 1 : 0);
			properties.SetFloat(TakenId, data.Taken ? 1 : 0);
			SetIfThere(properties, SceneDepthId, data.SceneDepth);
			SetIfThere(properties, AlbedoId, data.Albedo);
			SetIfThere(properties, OpaqueDepthId, data.OpaqueDepth);
			SetIfThere(properties, KerbalInkId, data.KerbalInk);
			SetIfThere(properties, EdgesId, data.Edges);
			SetIfThere(properties, LeavesId, data.Leaves);
			SetIfThere(properties, PictureId, data.Picture);
			SetIfThere(properties, SmokeId, data.Smoke);
			properties.SetFloat(HasSmokeId, data.Smoke.IsValid() ? 1 : 0);
			SetIfThere(properties, TerrainId, data.Terrain);
			properties.SetFloat(HasTerrainId, data.Terrain.IsValid() ? 1 : 0);
			SetIfThere(properties, BodiesId, data.Bodies);
			properties.SetFloat(HasBodiesId, data.Bodies.IsValid() ? 1 : 0);
			SetIfThere(properties, CloudsId, data.Clouds);
			SetIfThere(properties, CloudDistanceId, data.CloudDistance);
			properties.SetFloat(HasCloudsId, data.Clouds.IsValid() && data.CloudDistance.IsValid() ? 1 : 0);
			properties.SetFloat(LineDetailId, data.LineDetail);
			properties.SetVector(BlitScaleBiasId, WholePicture);
			// Draws one triangle of three vertices with no mesh and an identity matrix.
			context.cmd.DrawProcedural(Matrix4x4.identity, data.Material, data.Pass, MeshTopology.Triangles, 3, 1, properties);
		});
	}

	/// <summary>
	/// Only valid handles are declared, so a missing optional input adds no dependency to the pass.
	/// </summary>
	static void UseIfThere(IRasterRenderGraphBuilder draw, TextureHandle texture)
	{
		if (texture.IsValid())
		{
			draw.UseTexture(in texture);
		}
	}

	/// <summary>Sets a target's texture, if it was ever made.</summary>
	static void SetIfThere(MaterialPropertyBlock properties, int id, TextureHandle texture)
	{
		if (texture.IsValid())
		{
			properties.SetTexture(id, texture);
		}
	}

	/// <summary>
	/// Must be called by the owner; both materials are engine materials this object created.
	/// </summary>
	public void Destroy()
	{
		CoreUtils.Destroy(_material);
		CoreUtils.Destroy(_farMaterial);
	}

	#endregion

	#region Passes

	/// <summary>
	/// Serves both as the reused staging object and as each pass's graph data; Vector4 fields widen
	/// the Vector3 and Color values they receive.
	/// </summary>
	sealed class PassData
	{
		public TextureHandle Depth;
		public TextureHandle Normals;
		public TextureHandle SceneDepth;
		public TextureHandle Albedo;
		public TextureHandle OpaqueDepth;
		public TextureHandle KerbalInk;
		public TextureHandle Edges;
		public TextureHandle Leaves;
		public TextureHandle Picture;
		public TextureHandle Smoke;
		public TextureHandle Terrain;
		public TextureHandle Bodies;
		public TextureHandle Clouds;
		public TextureHandle CloudDistance;
		public float LineDetail;
		public bool Taken;
		public Material Material;
		public int Pass;
		public Vector4 Pixel;
		public Vector4 Lens;
		public Vector4 Up;
		public Vector4 InkColor;
		public Vector4 PaperColor;
		public Vector4 Planet;
		public Vector4 Eye;
		public Matrix4x4 FarLook;
		public Vector4 FarEye;
		public Vector4 FarPlanet;
		public float FarMetres;
		public TextureHandle FarSurface;
		public bool FarSea;
	}

	/// <summary>
	/// Graph data for the far surface draw: the renderer, the material holding the copied maps and
	/// the shader pass index.
	/// </summary>
	sealed class FarSurfaceData
	{
		public Renderer Body;
		public Material Material;
		public int Pass;
	}

	#endregion

	#region PropertyIds

	/// <summary>
	/// Cached once; each name has to match a property in the shader.
	/// </summary>
	static readonly int PixelId = Shader.PropertyToID("_MunShotPixel");
	static readonly int LensId = Shader.PropertyToID("_MunShotLens");
	static readonly int UpId = Shader.PropertyToID("_MunShotUp");
	static readonly int TakenId = Shader.PropertyToID("_MunShotTaken");
	static readonly int SceneDepthId = Shader.PropertyToID("_MunShotSceneDepth");
	static readonly int AlbedoId = Shader.PropertyToID("_MunShotAlbedo");
	static readonly int OpaqueDepthId = Shader.PropertyToID("_MunShotOpaqueDepth");
	static readonly int KerbalInkId = Shader.PropertyToID("_MunShotKerbalInk");
	static readonly int EdgesId = Shader.PropertyToID("_MunShotEdges");
	static readonly int LeavesId = Shader.PropertyToID("_MunShotLeaves");
	static readonly int InkColorId = Shader.PropertyToID("_MunShotInkColor");
	static readonly int PaperColorId = Shader.PropertyToID("_MunShotPaperColor");
	static readonly int PlanetId = Shader.PropertyToID("_MunShotPlanet");
	static readonly int EyeId = Shader.PropertyToID("_MunShotEye");
	static readonly int FarLookId = Shader.PropertyToID("_MunShotFarLook");
	static readonly int FarEyeId = Shader.PropertyToID("_MunShotFarEye");
	static readonly int FarPlanetId = Shader.PropertyToID("_MunShotFarPlanet");
	static readonly int FarMetresId = Shader.PropertyToID("_MunShotFarMetres");
	static readonly int FarSurfaceId = Shader.PropertyToID("_MunShotFarSurface");
	static readonly int FarSeaId = Shader.PropertyToID("_MunShotFarSea");
	static readonly int FarViewProjectionId = Shader.PropertyToID("_MunShotFarViewProjection");
	static readonly int HasFarSurfaceId = Shader.PropertyToID("_MunShotHasFarSurface");
	/// <summary>
	/// Read from FarBody's material and written to _farMaterial under the same names.
	/// </summary>
	static readonly int PackedMapId = Shader.PropertyToID("_PackedMap");
	static readonly int NormalMapId = Shader.PropertyToID("_NormalMap");
	static readonly int PictureId = Shader.PropertyToID("_MunShotPicture");
	static readonly int SmokeId = Shader.PropertyToID("_MunShotSmoke");
	static readonly int HasSmokeId = Shader.PropertyToID("_MunShotHasSmoke");
	static readonly int TerrainId = Shader.PropertyToID("_MunShotTerrain");
	static readonly int HasTerrainId = Shader.PropertyToID("_MunShotHasTerrain");
	static readonly int BodiesId = Shader.PropertyToID("_MunShotBodies");
	static readonly int HasBodiesId = Shader.PropertyToID("_MunShotHasBodies");
	static readonly int CloudsId = Shader.PropertyToID("_MunShotClouds");
	static readonly int CloudDistanceId = Shader.PropertyToID("_MunShotCloudDistance");
	static readonly int HasCloudsId = Shader.PropertyToID("_MunShotHasClouds");
	static readonly int LineDetailId = Shader.PropertyToID("_MunShotLineDetail");
	/// <summary>
	/// Bound per pass under URP's global camera texture names.
	/// </summary>
	static readonly int DepthId = Shader.PropertyToID("_CameraDepthTexture");
	static readonly int NormalsId = Shader.PropertyToID("_CameraNormalsTexture");

	#endregion
}
