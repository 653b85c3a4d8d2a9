/*
 * Captures, just after the camera draws its effects, separate pictures of what those effects
 * changed, of smoke, and of the atmosphere's clouds and their distance, and stores them on the
 * frame's ink data. Capture first asks the base class for a change picture comparing the colour
 * with the picture saved before the effects. It then draws the chosen particle emitters into that
 * picture and derives the smoke picture from the result. Cloud pictures are drawn only while
 * CloudsShown is above zero. The pooled particle meshes, the per-texture puff materials and the
 * hidden bake camera persist across frames until Destroy releases them.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.RenderGraphModule.Util;
using UnityEngine.Rendering.Universal;

namespace MunShot.Cameras;

/// <summary>
/// Draws what KSP2 puts in front of the world - exhaust, particles and smoke - and the
/// atmosphere's clouds with their distance into pictures of their own.
/// </summary>
internal sealed class EffectsCapture : InkCapture
{
    /// <summary>
    /// Exhaust must change this much before a pixel counts as changed.
    /// </summary>
    private const float ExhaustMinChange = 0.03f;

    /// <summary>
    /// Indices of the shader's named passes, resolved once in the constructor and used by every
    /// later draw.
    /// </summary>
    private readonly int _changePass;
    private readonly int _particlesPass;
    private readonly int _puffsPass;
    private readonly int _smokePass;
    private readonly int _cloudsPass;
    private readonly int _cloudDistancePass;
    /// <summary>
    /// Created on first need by BakeCameraFor and destroyed in Destroy; null until then.
    /// </summary>
    private Camera? _bakeCamera;

    // One per emitter, rebuilt every frame.
    private readonly List<(Mesh, Matrix4x4, Material, MaterialPropertyBlock)> _particlesDrawn = [];
    /// <summary>
    /// A pool indexed in step with _particlesDrawn that only grows, so a frame with fewer emitters
    /// keeps the extra meshes for later frames.
    /// </summary>
    private readonly List<(Mesh, MaterialPropertyBlock)> _particleMeshes = [];

    // The particles' puffs, drawn with a material of this capture's shader per texture.
    private readonly List<(Mesh, Matrix4x4, Material, MaterialPropertyBlock?)> _puffsDrawn = [];
    /// <summary>
    /// Keyed by the particle's main texture, so emitters sharing a texture share one puff material.
    /// </summary>
    private readonly Dictionary<Texture, Material> _puffMaterials = new();

    private static readonly int PixelId = Shader.PropertyToID("_MunShotPixel");
    private static readonly int EffectsId = Shader.PropertyToID("_MunShotEffects");
    private static readonly int CloudsShownId = Shader.PropertyToID("_MunShotCloudsShown");
    private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
    private static readonly int ParticlesId = Shader.PropertyToID("_MunShotParticles");
    private static readonly int PictureId = Shader.PropertyToID("_MunShotPicture");

    /// <summary>
    /// When the effects are in the camera's picture; the capture runs just after it.
    /// </summary>
    public RenderPassEvent EffectsEvent { get; set; } = RenderPassEvent.AfterRenderingTransparents;

    private sealed class WholeData
    {
        public TextureHandle Effects;
        public Vector4 Pixel;
        public float CloudsShown;
        public Material Material = null!;
        public int Pass;
    }

    private sealed class ParticlesData
    {
        public List<(Mesh, Matrix4x4, Material, MaterialPropertyBlock?)> Parts = null!;
        public int Pass;
    }

    private sealed class ParticleShareData
    {
        public TextureHandle Particles;
        public TextureHandle Picture;
        public Material Material = null!;
        public int Pass;
    }

    public EffectsCapture(Shader shader) : base(shader)
    {
        // FilterPasses.Find throws when a pass is missing, so a shader without any of these six
        // passes fails here rather than at draw time.
        _changePass = FilterPasses.Find(Material, "Effects");
        _particlesPass = FilterPasses.Find(Material, "Particles");
        _puffsPass = FilterPasses.Find(Material, "ParticlePuffs");
        _smokePass = FilterPasses.Find(Material, "Smoke");
        _cloudsPass = FilterPasses.Find(Material, "Clouds");
        _cloudDistancePass = FilterPasses.Find(Material, "CloudDistance");
    }

    /// <summary>
    /// How much of the atmosphere's clouds is shown, 0 to 1. At 0 the clouds are not captured.
    /// </summary>
    public float CloudsShown { get; set; }

    /// <summary>The particle emitters drawn into the effects picture.</summary>
    public IReadOnlyList<ParticleSystemRenderer>? Particles { get; set; }

    /// <summary>
    /// One step later than EffectsEvent in URP's pass ordering, so the colour this capture reads
    /// already contains the effects.
    /// </summary>
    public override RenderPassEvent Event => EffectsEvent + 1;

    protected override void Capture(RenderGraph renderGraph, InkFrame ink,
        UniversalResourceData resources, TextureHandle color, TextureHandle depth)
    {
        // Without the picture from before the effects there is nothing to compare against, so the
        // effects, particles and smoke are all skipped.
        if (ink.BeforeEffects.IsValid())
        {
            // This two-channel change picture is also the target the particle passes write into
            // and the input of the smoke pass.
            var effects = DrawChange(renderGraph, color, ink.BeforeEffects, color, _changePass,
                "MunShot Ink Effects", GraphicsFormat.R8G8_UNorm, ExhaustMinChange);

            if (Particles is { Count: > 0 })
            {
                DrawParticles(renderGraph, color, effects, depth);
            }

            // Render graph orders this pass after the particle passes, because they write the
            // effects texture it reads.
            ink.Smoke= DrawWhole(renderGraph, color, "MunShot Ink Smoke", GraphicsFormat.R8G8_UNorm,
                _smokePass, effects);
        }
        // At zero both cloud pictures are skipped and ink.Clouds and ink.CloudDistance are left as
        // they were.
        if (CloudsShown > 0)
        {
            ink.Clouds = DrawWhole(renderGraph, color, "MunShot Ink Clouds", GraphicsFormat.R16G16B16A16_SFloat,
                _cloudsPass, TextureHandle.nullHandle);

            ink.CloudDistance = DrawWhole(renderGraph, color, "MunShot Ink Cloud Distance", GraphicsFormat.R32_SFloat,
                _cloudDistancePass, TextureHandle.nullHandle);
        }
    }

    public override void Destroy()
    {
        foreach (var (mesh, _) in _particleMeshes)
        {
            CoreUtils.Destroy(mesh);
        }

        // Clearing the pool makes later use start over with fresh meshes rather than destroyed
        // ones.
        _particleMeshes.Clear();

        foreach (var material in _puffMaterials.Values)
        {
            CoreUtils.Destroy(material);
        }

        _puffMaterials.Clear();

        // Unity's null check is also true for a camera object that has already been destroyed.
        if (_bakeCamera != null)
        {
            CoreUtils.Destroy(_bakeCamera.gameObject);
        }

        _bakeCamera = null;
        base.Destroy();
    }

    private TextureHandle DrawWhole(RenderGraph renderGraph, TextureHandle color, string name,
        GraphicsFormat format, int pass, TextureHandle effects)
    {
        // The target matches the picture's size but takes the format each picture needs, such as a
        // single 32-bit float channel for cloud distance.
        var target = renderGraph.CreateTexture(Like(renderGraph, color, name, format));

        using (var builder = renderGraph.AddRasterRenderPass<WholeData>(name, out var data))
        {
            data.Effects = effects;
            // Worked example: at 1920×1080 the scale is 1, giving (1/1920, 1/1080); at 3840×2160
            // the scale is 2, giving 2/3840 and 2/2160, the same uv step.
            data.Pixel = FilterPasses.PixelOf(renderGraph, color);
            data.CloudsShown = CloudsShown;
            data.Material = Material;
            data.Pass = pass;

            // The effects are this pass's input, so their writer has to run first.
            if (effects.IsValid())
            {
                builder.UseTexture(effects);
            }

            // Lets the shader sample global textures without each one being declared on this pass.
            builder.UseAllGlobalTextures(true);

            builder.SetRenderAttachment(target, 0, AccessFlags.WriteAll);
            // Static, and reading only from data, because render graph runs this function later,
            // during execution.
            builder.SetRenderFunc<WholeData>(static (data, context) =>
            {
                var properties = context.renderGraphPool.GetTempMaterialPropertyBlock();

                if (data.Effects.IsValid())
                {
                    properties.SetTexture(EffectsId, data.Effects);
                }

                properties.SetVector(PixelId, data.Pixel);
                properties.SetFloat(CloudsShownId, data.CloudsShown);
                properties.SetVector(FilterPasses.BlitScaleBiasId, FilterPasses.WholePicture);
                // Three vertices with no mesh form one triangle covering the whole target;
                // WholePicture's scale of 1 and bias of 0 leave the blit coordinates unchanged.
                context.cmd.DrawProcedural(Matrix4x4.identity, data.Material, data.Pass,
                    MeshTopology.Triangles, 3, 1, properties);
            });
        }

        return target;
    }

    /// <summary>
    /// Bakes every visible emitter into a mesh of its own and draws those meshes with their own
    /// materials into a target of their own. That target is then laid over the effects with the
    /// picture behind it, and last the puffs of the particles that have a texture are drawn on
    /// top.
    /// </summary>
    private void DrawParticles(RenderGraph renderGraph, TextureHandle color,
        TextureHandle effects, TextureHandle depth)
    {
        // Emptied every frame, so only emitters that pass this frame's checks are drawn.
        _particlesDrawn.Clear();
        var cullingMask = Camera.cullingMask;

        foreach (var renderer in Particles!)
        {
            // Culling example: an emitter on layer 8 is kept only if bit 256 of the camera's
            // culling mask is set.
            if (renderer == null || !renderer.enabled || !renderer.isVisible
                || renderer.sharedMaterial == null
                || (cullingMask & (1 << renderer.gameObject.layer)) == 0)
            {
                continue;
            }

            // Pool example: three visible emitters in the first frame create three meshes; a later
            // frame with two reuses the first two and creates none.
            if (_particleMeshes.Count == _particlesDrawn.Count)
            {
                _particleMeshes.Add((new Mesh { name = "MunShot particles" },
                    new MaterialPropertyBlock()));
            }

            var (mesh, block) = _particleMeshes[_particlesDrawn.Count];
            // A renderer without a ParticleSystem is treated as simulating in world space.
            var inLocal = renderer.TryGetComponent<ParticleSystem>(out var system)
                          && system.main.simulationSpace == ParticleSystemSimulationSpace.Local;

            if (inLocal)
            {
                // Local-space particles are baked from a camera expressed in the emitter's own
                // coordinates, and the emitter's localToWorldMatrix then places the mesh in the
                // world.
                renderer.BakeMesh(mesh, BakeCameraFor(renderer.transform), ParticleSystemBakeMeshOptions.Default);
            }
            else
            {
                // World-space particles are baked from the main camera and drawn with the identity
                // matrix.
                renderer.BakeMesh(mesh, Camera, ParticleSystemBakeMeshOptions.Default);
            }

            // Copies the renderer's per-instance properties, so the draw below looks the way the
            // emitter itself is shown.
            renderer.GetPropertyBlock(block);
            _particlesDrawn.Add((mesh, inLocal ? renderer.transform.localToWorldMatrix : Matrix4x4.identity,
                renderer.sharedMaterial, block));
        }

        // With nothing baked, none of the three particle passes are added.
        if (_particlesDrawn.Count == 0)
        {
            return;
        }

        // A cleared, single-sampled target of the picture's size, without depth.
        var particleTarget = new TextureDesc(renderGraph.GetTextureDesc(color))
        {
            name = "MunShot Ink Particles Alone",
            depthBufferBits = DepthBits.None,
            clearBuffer = true,
            clearColor = Color.clear,
            msaaSamples = MSAASamples.None
        };
        // Drawing alone into a cleared target keeps the particles apart from the picture until the
        // next pass combines them.
        var split = renderGraph.CreateTexture(particleTarget);

        using (var builder = renderGraph.AddRasterRenderPass<ParticlesData>("MunShot Ink Particles Alone", out var data))
        {
            data.Parts = _particlesDrawn;
            builder.SetRenderAttachment(split, 0, AccessFlags.Write);
            // The scene depth is bound read-only, so particles behind scene geometry can be hidden
            // without changing the depth.
            builder.SetRenderAttachmentDepth(depth, AccessFlags.Read);
            builder.UseAllGlobalTextures(true);
            // Each part is drawn with its own material's first pass and the block copied from its
            // renderer; Pass is not set for this pass.
            builder.SetRenderFunc<ParticlesData>(static (data, context) =>
            {
                foreach (var (mesh, matrix, material, block) in data.Parts)
                {
                    context.cmd.DrawMesh(mesh, matrix, material, 0, 0, block!);
                }
            });
        }

        // Combines the particles with the picture behind them into the effects, reading both
        // textures and writing the effects in place.
        using (var builder = renderGraph.AddRasterRenderPass<ParticleShareData>("MunShot Ink Particles", out var data))
        {
            data.Particles = split;
            data.Picture = color;
            data.Material = Material;
            data.Pass = _particlesPass;

            builder.UseTexture(split);
            builder.UseTexture(color);
            // ReadWrite keeps what the change pass already wrote, so the particles are added to it
            // rather than replacing it.
            builder.SetRenderAttachment(effects, 0, AccessFlags.ReadWrite);
            builder.SetRenderFunc<ParticleShareData>(static (data, context) =>
            {
                var properties = context.renderGraphPool.GetTempMaterialPropertyBlock();
                properties.SetTexture(ParticlesId, data.Particles);
                properties.SetTexture(PictureId, data.Picture);
                properties.SetVector(FilterPasses.BlitScaleBiasId, FilterPasses.WholePicture);
                context.cmd.DrawProcedural(Matrix4x4.identity, data.Material, data.Pass,
                    MeshTopology.Triangles, 3, 1, properties);
            });
        }

        // The puffs of the same particles, from the meshes baked above.
        _puffsDrawn.Clear();

        for (var i = 0; i < _particlesDrawn.Count; i++)
        {
            // The meshes baked above are drawn again, so the puffs line up exactly with the
            // particles.
            var (mesh, matrix, sharedMaterial,  _) = _particlesDrawn[i];
            var material = PuffMaterial(sharedMaterial);

            if (material != null)
            {
                _puffsDrawn.Add((mesh, matrix, material, null));
            }
        }

        if (_puffsDrawn.Count == 0)
        {
            return;
        }

        // Puffs are drawn straight into the effects, after the combining pass, and are depth
        // tested like the particles.
        using var puffs = renderGraph.AddRasterRenderPass<ParticlesData>("MunShot Ink Particle Puffs", out var puffData);
        puffData.Parts = _puffsDrawn;
        puffData.Pass = _puffsPass;
        puffs.SetRenderAttachment(effects, 0, AccessFlags.ReadWrite);
        puffs.SetRenderAttachmentDepth(depth, AccessFlags.Read);
        puffs.SetRenderFunc<ParticlesData>(static  (data, context) =>
         {
             foreach (var (mesh, matrix, material, _) in data.Parts)
             {
                 // Every puff uses this capture's puff pass; the particle's texture reaches it
                 // through the cached material.
                 context.cmd.DrawMesh(mesh, matrix, material, 0, data.Pass);
             }

         });
    }

    /// <summary>
    /// A camera at the main camera's position and angle, given in <paramref name="space"/>'s own
    /// coordinates, for baking an emitter that simulates in local space.
    /// </summary>
    private Camera BakeCameraFor(Transform space)
    {
        if (_bakeCamera == null)
        {
            // HideAndDontSave keeps the camera out of the hierarchy and out of saved scenes.
            _bakeCamera = new GameObject("MunShot particle bake camera") { hideFlags = HideFlags.HideAndDontSave }
                .AddComponent<Camera>();
            // Disabled so it never renders on its own; it serves only as a viewpoint for BakeMesh.
            _bakeCamera.enabled = false;
        }

        var main = Camera.transform;
        // The main camera's position and rotation are re-expressed relative to the emitter, so
        // baking from here matches the view the main camera has of the emitter's local space.
        _bakeCamera.transform.SetPositionAndRotation(space.InverseTransformPoint(main.position),
            Quaternion.Inverse(space.rotation) * main.rotation);
        return _bakeCamera;
    }

    /// <summary>
    /// A material of this capture's shader carrying the particle's main texture with its scale
    /// and offset, cached per texture. Null for a particle material without a main texture.
    /// </summary>
    private Material? PuffMaterial(Material particleMaterial)
    {
        var main = particleMaterial.HasTexture(MainTexId) ? particleMaterial.GetTexture(MainTexId) : null;

        if (main == null)
        {
            return null;
        }

        // A cached material that Unity has already destroyed compares equal to null, so it is
        // rebuilt instead of returned.
        if (_puffMaterials.TryGetValue(main, out var material) && material != null)
        {
            return material;
        }

        material = CoreUtils.CreateEngineMaterial(Shader);
        material.SetTexture(MainTexId, main);
        // The scale and offset come from the first particle material seen with this texture; later
        // materials that share the texture reuse that cached material.
        material.SetTextureScale(MainTexId, particleMaterial.GetTextureScale(MainTexId));
        material.SetTextureOffset(MainTexId, particleMaterial.GetTextureOffset(MainTexId));
        _puffMaterials[main] = material;
        return material;
    }
}
