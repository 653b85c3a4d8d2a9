// Stand-in for Unity's textures (UnityEngine.Texture, Texture2D, ImageConversion, RenderTexture, TextureFormat, TextureWrapMode): real pixel arrays, real PNG/JPEG sizes, real PNG output.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, R8 = 63, RGBAHalf = 17, RGBAFloat = 20 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public partial class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public partial class Texture2D : Texture
    {
        Color[] _pixels;
        int _pixelsOwner;

        /// <summary>What the screen shows at a pixel (bottom-left origin); the render step sets it. Null: background grey.</summary>
        public static Func<int, int, Color> ScreenSource;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// The mipChain argument is ignored: only the full-size pixel array is kept, with no mip
        /// levels, whereas Unity builds a mip chain when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            Resize(width, height);
        }

        public TextureFormat format { get; private set; }

        public static Texture2D blackTexture => Filled(ref s_black, "UnityBlack", new Color(0f, 0f, 0f, 0f));
        public static Texture2D normalTexture => Filled(ref s_normal, "UnityNormalMap", new Color(0.5f, 0.5f, 1f, 1f));
        static Texture2D s_black, s_normal;
        static Texture2D Filled(ref Texture2D cached, string name, Color color)
        {
            if (cached == null)
            {
                cached = new Texture2D(4, 4) { name = name };
                Array.Fill(cached._pixels, color);
            }
            return cached;
        }

        /// <summary>The pixels, copied first in a shallow clone (Object.Instantiate) so the source keeps its own.</summary>
        Color[] Pixels
        {
            get
            {
                if (_pixelsOwner != GetInstanceID()) { _pixels = (Color[])_pixels.Clone(); _pixelsOwner = GetInstanceID(); }
                return _pixels;
            }
        }

        void Resize(int width, int height)
        {
            this.width = Math.Max(0, width);
            this.height = Math.Max(0, height);
            _pixels = new Color[this.width * this.height];
            _pixelsOwner = GetInstanceID();
        }

        public Color[] GetPixels() => (Color[])Pixels.Clone();
        public void SetPixels(Color[] colors)
        {
            if (colors.Length < Pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, _pixels, _pixels.Length);
        }
        /// <summary>Uploads to the GPU in Unity; the pixels here are already where they are read.</summary>
        public void Apply() { }

        /// <summary>Copies the screen's pixels in <paramref name="source"/> into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            int x0 = (int)source.x, y0 = (int)source.y, w = (int)source.width, h = (int)source.height;
            var p = Pixels;
            var screen = ScreenSource;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int tx = destX + x, ty = destY + y;
                    // Screen pixels that would land outside this texture are skipped without any
                    // message; Unity reports an error when ReadPixels tries to read or write out
                    // of bounds.
                    if (tx < 0 || ty < 0 || tx >= width || ty >= height) continue;
                    p[ty * width + tx] = screen != null ? screen(x0 + x, y0 + y) : new Color(0.5f, 0.5f, 0.5f, 1f);
                }
        }

        internal static Color32 To32(Color c) => new Color32(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a));
        static byte Byte(float v) => (byte)Math.Round(Math.Clamp(v, 0f, 1f) * 255f);

        /// <summary>Reads the size of a PNG (IHDR) or JPEG (SOF0-SOF3) image; false for anything else.</summary>
        internal bool Load(byte[] data)
        {
            // Only the image's size and the texture format are taken from the file; the pixels are
            // never decoded and stay transparent black from Resize, unlike Unity's LoadImage,
            // which fills the texture with the decoded image.
            if (!ImageSize(data, out int w, out int h, out bool png)) return false;
            Resize(w, h);
            format = png ? TextureFormat.RGBA32 : TextureFormat.RGB24;
            return true;
        }

        static bool ImageSize(byte[] d, out int w, out int h, out bool png)
        {
            w = h = 0;
            png = d != null && d.Length >= 24 && d[0] == 0x89 && d[1] == (byte)'P' && d[2] == (byte)'N' && d[3] == (byte)'G'
                  && d[12] == (byte)'I' && d[13] == (byte)'H' && d[14] == (byte)'D' && d[15] == (byte)'R';
            if (png)
            {
                w = BigEndian(d, 16, 4);
                h = BigEndian(d, 20, 4);
                return w > 0 && h > 0;
            }
            if (d == null || d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8) return false;
            for (int i = 2; i + 9 < d.Length;)
            {
                if (d[i] != 0xFF) return false;
                byte marker = d[i + 1];
                if (marker == 0xFF) { i++; continue; }
                if (marker == 0xD8 || marker >= 0xD0 && marker <= 0xD7 || marker == 0x01) { i += 2; continue; }
                if (marker == 0xD9 || marker == 0xDA) return false;
                if (marker >= 0xC0 && marker <= 0xC3)
                {
                    h = BigEndian(d, i + 5, 2);
                    w = BigEndian(d, i + 7, 2);
                    return w > 0 && h > 0;
                }
                i += 2 + BigEndian(d, i + 2, 2);
            }
            return false;
        }

        static int BigEndian(byte[] d, int at, int count)
        {
            int v = 0;
            for (int i = 0; i < count; i++) v = v << 8 | d[at + i];
            return v;
        }

        /// <summary>A PNG file (8-bit RGBA, top row first) of the pixels.</summary>
        internal byte[] Png()
        {
            var p = Pixels;
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Fastest, true))
            {
                var row = new byte[1 + width * 4];
                for (int y = height - 1; y >= 0; y--)
                {
                    for (int x = 0; x < width; x++)
                    {
                        var c = To32(p[y * width + x]);
                        row[1 + x * 4] = c.r; row[2 + x * 4] = c.g; row[3 + x * 4] = c.b; row[4 + x * 4] = c.a;
                    }
                    z.Write(row, 0, row.Length);
                }
            }
            var file = new MemoryStream();
            file.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            var header = new byte[13];
            Put(header, 0, width); Put(header, 4, height);
            header[8] = 8; header[9] = 6;
            Chunk(file, "IHDR", header);
            Chunk(file, "IDAT", raw.ToArray());
            Chunk(file, "IEND", new byte[0]);
            return file.ToArray();
        }

        static void Put(byte[] b, int at, int v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            Put(head, 0, data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head, 0, 8);
            s.Write(data, 0, data.Length);
            uint crc = Crc(0xFFFFFFFFu, head, 4, 4);
            crc = Crc(crc, data, 0, data.Length) ^ 0xFFFFFFFFu;
            var tail = new byte[4];
            Put(tail, 0, (int)crc);
            s.Write(tail, 0, 4);
        }

        static uint[] s_crcTable;
        static uint Crc(uint crc, byte[] data, int start, int count)
        {
            if (s_crcTable == null)
            {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    t[n] = c;
                }
                s_crcTable = t;
            }
            for (int i = start; i < start + count; i++) crc = s_crcTable[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            return crc;
        }
    }

    public static partial class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => tex.Load(data);
        public static byte[] EncodeToPNG(this Texture2D tex) => tex.Png();
    }

    public partial class RenderTexture : Texture
    {
        /// <summary>
        /// The depth argument is dropped and nothing is allocated; Unity keeps it as the bit depth
        /// of the texture's depth buffer.
        /// </summary>
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
    }
}
