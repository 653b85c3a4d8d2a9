using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace MunShot.Cameras
{
    // The ink base for kerbals: their pupils and hair. Pupils keep their eye texture so they
    // cut out as shapes; hair is a flat fill.
    internal sealed class KerbalCapture : InkCapture
    {
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        private static readonly int SolidId = Shader.PropertyToID("_MunShotSolid");
        private static readonly int OpaqueDepthId = Shader.PropertyToID("_MunShotOpaqueDepth");

        /// <summary>
        /// Pass indices are looked up once by name on the shared material and reused for every
        /// frame's drawers.
        /// </summary>
        private readonly int _keepDepthPass;
        private readonly int _kerbalInkPass;

        private Material _hairMaterial;
        private readonly Dictionary<Texture, Material> _pupilMaterials = new Dictionary<Texture, Material>();
        /// <summary>
        /// Reused every frame. The render pass holds this list itself, not a copy, so it must not
        /// change between recording and the graph running.
        /// </summary>
        private readonly List<(Renderer Renderer, Material Material)> _drawn = new List<(Renderer, Material)>();

        public KerbalCapture(Shader shader) : base(shader)
        {
            _keepDepthPass = FilterPasses.Find(Material, "KeepDepth");
            _kerbalInkPass = FilterPasses.Find(Material, "KerbalInk");
        }

        // Each part being inked, with whether it is hair (a flat fill) or an eye (its pupil
        // texture).
        public IReadOnlyList<(Renderer Renderer, bool Hair)> KerbalParts { get; set; }

        /// <summary>
        /// At this point the opaque depth is complete and no transparents have been drawn yet.
        /// </summary>
        public override RenderPassEvent Event => RenderPassEvent.BeforeRenderingTransparents;

        protected override void Capture(RenderGraph renderGraph, InkFrame ink, UniversalResourceData resources,
            TextureHandle color, TextureHandle depth)
        {
            // First, because the kerbal pass tests against this depth.
            ink.OpaqueDepth = KeepDepth(renderGraph, color, depth, _keepDepthPass, "MunShot Ink Opaque Depth");

            ink.KerbalInk = DrawKerbalInk(renderGraph, color, ink.OpaqueDepth);
        }

        private TextureHandle DrawKerbalInk(RenderGraph renderGraph, TextureHandle color, TextureHandle opaqueDepth)
        {
            TextureHandle mask = ClearedMask(renderGraph, color, "MunShot Ink Kerbals");

            // Renderers captured on earlier frames may have been destroyed since.
            _drawn.Clear();
            // With no parts set, the pass still runs and leaves the mask only cleared.
            if (KerbalParts != null)
            {
                foreach ((Renderer renderer, bool hair) in KerbalParts)
                {
                    // Parts that are hidden in the scene in any of these ways leave no ink.
                    if (renderer == null || !renderer.enabled || renderer.forceRenderingOff
                        || !renderer.gameObject.activeInHierarchy)
                    {
                        continue;
                    }

                    // A null drawer means an eye with no usable texture, and that part is dropped
                    // for this frame.
                    Material drawer = hair ? HairMaterial() : PupilMaterial(renderer.sharedMaterial);
                    if (drawer != null)
                    {
                        _drawn.Add((renderer, drawer));
                    }
                }
            }

            using IRasterRenderGraphBuilder builder =
                renderGraph.AddRasterRenderPass<KerbalInkData>("MunShot Ink Kerbals", out KerbalInkData data);

            data.OpaqueDepth = opaqueDepth;
            data.Parts = _drawn;
            data.Pass = _kerbalInkPass;

            // Declaring the read ties this pass to the depth kept in Capture, so the graph orders
            // it after that pass.
            builder.UseTexture(opaqueDepth, AccessFlags.Read);
            builder.SetRenderAttachment(mask, 0, AccessFlags.Write);

            builder.SetRenderFunc(static (KerbalInkData data, RasterGraphContext context) =>
            {
                // Each part gets its own drawer, carrying its own texture and solidity.
                foreach ((Renderer renderer, Material drawer) in data.Parts)
                {
                    drawer.SetTexture(OpaqueDepthId, data.OpaqueDepth);
                    // Only submesh 0 is drawn, with the ink shader's KerbalInk pass.
                    context.cmd.DrawRenderer(renderer, drawer, 0, data.Pass);
                }
            });

            return mask;
        }

        // A drawer per pupil texture, built on first use and cached.
        private Material PupilMaterial(Material eyeMaterial)
        {
            // This covers eye shaders that have no _MainTex, as well as a missing material.
            if (eyeMaterial == null || !eyeMaterial.HasTexture(MainTexId))
            {
                return null;
            }

            Texture texture = eyeMaterial.GetTexture(MainTexId);
            if (texture == null)
            {
                return null;
            }

            // A cached drawer that has since been destroyed compares equal to null, so it is
            // rebuilt and overwritten below.
            if (_pupilMaterials.TryGetValue(texture, out Material cached) && cached != null)
            {
                return cached;
            }

            // Carry the eye material's own tiling and offset, so the texture lands where it does
            // on the eye.
            Material fresh = CoreUtils.CreateEngineMaterial(Shader);
            // The cache is keyed by texture alone. The first eye material seen with a texture sets
            // the tiling and offset for every eye that shares it.
            fresh.SetTexture(MainTexId, texture);
            fresh.SetTextureScale(MainTexId, eyeMaterial.GetTextureScale(MainTexId));
            fresh.SetTextureOffset(MainTexId, eyeMaterial.GetTextureOffset(MainTexId));
            _pupilMaterials[texture] = fresh;
            return fresh;
        }

        // Hair is a flat fill, with no texture to follow.
        private Material HairMaterial()
        {
            if (_hairMaterial != null)
            {
                return _hairMaterial;
            }

            _hairMaterial = CoreUtils.CreateEngineMaterial(Shader);
            // Only hair sets this. Pupil drawers never touch it and keep the shader's own value.
            _hairMaterial.SetFloat(SolidId, 1f);
            return _hairMaterial;
        }

        public override void Destroy()
        {
            base.Destroy();

            foreach (Material material in _pupilMaterials.Values)
            {
                CoreUtils.Destroy(material);
            }
            // Emptied so no destroyed material is handed out again.
            _pupilMaterials.Clear();

            CoreUtils.Destroy(_hairMaterial);
            _hairMaterial = null;
        }

        private sealed class KerbalInkData
        {
            public TextureHandle OpaqueDepth;
            public List<(Renderer Renderer, Material Material)> Parts;
            public int Pass;
        }
    }
}
