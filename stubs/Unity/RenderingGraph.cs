// Stand-in for Unity's render graph (UnityEngine.Rendering.RenderGraphModule and .Util): records textures and raster passes, runs their functions with a command buffer that draws nothing.
using System;
using System.Collections.Generic;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering.RenderGraphModule;

namespace UnityEngine.Rendering.RenderGraphModule
{
    [Flags] public enum AccessFlags { None = 0, Read = 1, Write = 2, Discard = 4, ReadWrite = Read | Write, WriteAll = Write | Discard }

    public delegate void BaseRenderFunc<PassData, ContextType>(PassData data, ContextType renderGraphContext) where PassData : class, new();

    /// <summary>A texture of one render graph; only valid for the frame it was made in.</summary>
    public partial struct TextureHandle
    {
        internal readonly RenderGraph Graph;
        internal readonly int Index;
        internal TextureHandle(RenderGraph graph, int index) { Graph = graph; Index = index; }

        public static TextureHandle nullHandle => default;
        public bool IsValid() => Graph != null && Index > 0;
        /// <summary>The texture behind the handle (a render texture of its size), as passes bind it.</summary>
        public static implicit operator Texture(TextureHandle handle) => handle.IsValid() ? handle.Graph.TextureOf(handle.Index) : null;
    }

    public partial struct TextureDesc
    {
        public int width, height;
        public string name;
        public GraphicsFormat format;
        public bool clearBuffer;
        public Color clearColor;
        public MSAASamples msaaSamples;

        public TextureDesc(int width, int height) : this()
        {
            this.width = width; this.height = height; msaaSamples = MSAASamples.None; clearColor = Color.black;
        }
        public TextureDesc(TextureDesc input) => this = input;

        /// <summary>Depth bits of the format; setting them picks a depth format (None clears a depth format), as in Unity 6.</summary>
        public DepthBits depthBufferBits
        {
            get => format switch
            {
                GraphicsFormat.D16_UNorm => DepthBits.Depth16,
                GraphicsFormat.D24_UNorm_S8_UInt => DepthBits.Depth24,
                GraphicsFormat.D32_SFloat => DepthBits.Depth32,
                _ => DepthBits.None,
            };
            set
            {
                if (value == DepthBits.None) { if (depthBufferBits != DepthBits.None) format = GraphicsFormat.None; }
                else format = value <= DepthBits.Depth16 ? GraphicsFormat.D16_UNorm : value == DepthBits.Depth24 ? GraphicsFormat.D24_UNorm_S8_UInt : GraphicsFormat.D32_SFloat;
            }
        }
    }

    public partial struct RenderTargetInfo
    {
        public int width, height;
    }

    public partial class RenderGraphObjectPool
    {
        /// <summary>
        /// Returns a new block on every call, where Unity hands out pooled blocks that are cleared
        /// and reused after the pass.
        /// </summary>
        public MaterialPropertyBlock GetTempMaterialPropertyBlock() => new MaterialPropertyBlock();
    }

    /// <summary>Draw commands of a raster pass; nothing is drawn, the calls are counted.</summary>
    public partial class RasterCommandBuffer
    {
        internal int Draws;
        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount, int instanceCount = 1, MaterialPropertyBlock properties = null) => Draws++;
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex = 0, int shaderPass = -1) => Draws++;
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1, MaterialPropertyBlock properties = null) => Draws++;
    }

    public partial struct RasterGraphContext
    {
        internal RasterGraphContext(RasterCommandBuffer cmd, RenderGraphObjectPool pool) { this.cmd = cmd; renderGraphPool = pool; }
        public RasterCommandBuffer cmd { get; }
        public RenderGraphObjectPool renderGraphPool { get; }
    }

    public partial interface IRasterRenderGraphBuilder : IDisposable
    {
        void UseTexture(in TextureHandle input, AccessFlags flags = AccessFlags.Read);
        void SetRenderAttachment(TextureHandle tex, int index, AccessFlags flags = AccessFlags.Write);
        void SetRenderAttachmentDepth(TextureHandle tex, AccessFlags flags = AccessFlags.Write);
        void UseAllGlobalTextures(bool enable);
        void SetRenderFunc<PassData>(BaseRenderFunc<PassData, RasterGraphContext> renderFunc) where PassData : class, new();
    }

    /// <summary>One frame's graph: textures made and passes recorded; <see cref="Execute"/> runs the passes in order.</summary>
    public partial class RenderGraph
    {
        readonly List<TextureDesc> _textures = new List<TextureDesc> { default };
        readonly Dictionary<int, RenderTexture> _bound = new Dictionary<int, RenderTexture>();
        readonly List<RasterPass> _passes = new List<RasterPass>();

        public TextureHandle CreateTexture(in TextureDesc desc)
        {
            _textures.Add(desc);
            return new TextureHandle(this, _textures.Count - 1);
        }
        public TextureDesc GetTextureDesc(in TextureHandle texture) => _textures[Check(texture)];
        public RenderTargetInfo GetRenderTargetInfo(TextureHandle texture)
        {
            var d = _textures[Check(texture)];
            return new RenderTargetInfo { width = d.width, height = d.height };
        }
        public IRasterRenderGraphBuilder AddRasterRenderPass<PassData>(string passName, out PassData passData) where PassData : class, new()
        {
            passData = new PassData();
            var pass = new RasterPass(this, passName, passData);
            _passes.Add(pass);
            return pass;
        }

        internal int Check(TextureHandle texture) =>
            texture.Graph == this && texture.Index > 0 && texture.Index < _textures.Count ? texture.Index
                : throw new ArgumentException("Trying to use an invalid resource (the handle is null or from another frame).");

        internal Texture TextureOf(int index)
        {
            if (!_bound.TryGetValue(index, out var texture))
            {
                var d = _textures[index];
                _bound[index] = texture = new RenderTexture(d.width, d.height, (int)d.depthBufferBits) { name = d.name };
            }
            return texture;
        }

        /// <summary>Runs every recorded pass in order; returns (pass name, draws) of each pass that ran.</summary>
        internal List<(string Name, int Draws)> Execute()
        {
            var pool = new RenderGraphObjectPool();
            var ran = new List<(string, int)>();
            // Every recorded pass runs, in the order it was added, because no reads or writes are
            // tracked; Unity's render graph culls passes whose outputs nothing uses.
            foreach (var pass in _passes)
            {
                if (pass.Run == null) throw new InvalidOperationException($"RenderPass {pass.Name} was not provided with an execute function.");
                var cmd = new RasterCommandBuffer();
                pass.Run(new RasterGraphContext(cmd, pool));
                ran.Add((pass.Name, cmd.Draws));
            }
            _passes.Clear();
            return ran;
        }

        sealed class RasterPass : IRasterRenderGraphBuilder
        {
            readonly RenderGraph _graph;
            readonly object _data;
            bool _closed;
            internal readonly string Name;
            internal Action<RasterGraphContext> Run;
            internal RasterPass(RenderGraph graph, string name, object data) { _graph = graph; Name = name; _data = data; }

            void Open() { if (_closed) throw new InvalidOperationException($"RenderPass {Name}: the builder was already disposed."); }
            /// <summary>
            /// The access flags are ignored and only the handle is checked, so passes gain no
            /// dependencies on each other as they do in Unity.
            /// </summary>
            public void UseTexture(in TextureHandle input, AccessFlags flags = AccessFlags.Read) { Open(); _graph.Check(input); }
            public void SetRenderAttachment(TextureHandle tex, int index, AccessFlags flags = AccessFlags.Write) { Open(); _graph.Check(tex); }
            public void SetRenderAttachmentDepth(TextureHandle tex, AccessFlags flags = AccessFlags.Write) { Open(); _graph.Check(tex); }
            /// <summary>
            /// The argument is ignored.
            /// </summary>
            public void UseAllGlobalTextures(bool enable) => Open();
            public void SetRenderFunc<PassData>(BaseRenderFunc<PassData, RasterGraphContext> renderFunc) where PassData : class, new()
            {
                Open();
                var data = (PassData)_data;
                Run = context => renderFunc(data, context);
            }
            public void Dispose() => _closed = true;
        }
    }
}

namespace UnityEngine.Rendering.RenderGraphModule.Util
{
    public static partial class RenderGraphUtils
    {
        public enum BlitFilterMode { ClampNearest, ClampBilinear }

        /// <summary>Records a pass copying <paramref name="source"/> into <paramref name="destination"/>.</summary>
        public static void AddBlitPass(RenderGraph graph, TextureHandle source, TextureHandle destination, Vector2 scale, Vector2 offset,
            int sourceSlice = 0, int destinationSlice = 0, int numSlices = -1, int sourceMip = 0, int destinationMip = 0, int numMips = 1,
            BlitFilterMode filterMode = BlitFilterMode.ClampBilinear, string passName = "Blit Pass Utility")
        {
            using var builder = graph.AddRasterRenderPass<BlitData>(passName, out var data);
            builder.UseTexture(source);
            builder.SetRenderAttachment(destination, 0);
            // Scale, offset, slices, mips and filter mode are ignored, and no material is bound:
            // the pass only counts one draw and copies nothing, where Unity's blit samples the
            // source into the destination.
            builder.SetRenderFunc<BlitData>(static (d, context) => context.cmd.DrawProcedural(Matrix4x4.identity, null, 0, MeshTopology.Triangles, 3));
        }

        sealed class BlitData { }
    }
}
