// Stand-in for the game engine (UnityEngine): textures that store their pixels, render
// textures filled only by GL.Clear (drawing is inert), and a real PNG encoder.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine {
    /// <summary>
    /// Texture2D keeps one managed array per mip level, and RenderTexture.active links GL.Clear,
    /// which writes a render texture, to ReadPixels, which copies from it. ImageConversion turns
    /// level 0 into PNG bytes with its own zlib and CRC framing.
    /// </summary>
    public enum TextureFormat { RGBA32, RGBAFloat, RFloat, R16 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGBFloat }
    public enum RenderTextureReadWrite { Linear }

    public class Texture : Object {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public int anisoLevel { get; set; } = 1;

        public TextureWrapMode wrapMode {
            get => wrapModeU;
            set => wrapModeU = wrapModeV = value;
        }
    }

    public sealed class Texture2D : Texture {
        private readonly TextureFormat format;
        private readonly Array[] levels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) {
            this.width = width;
            this.height = height;
            format = textureFormat;
            int count = 1;
            for (int size = Math.Max(width, height); mipChain && size > 1; size /= 2) count++;
            levels = new Array[count];
        }

        public int mipmapCount => levels.Length;

        // Keeps a copy of the data for the level.
        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) {
            var copy = new T[data.Length - sourceDataStartIndex];
            Array.Copy(data, sourceDataStartIndex, copy, 0, copy.Length);
            levels[mipLevel] = copy;
        }

        public void SetPixels32(Color32[] colors) => levels[0] = (Color32[])colors.Clone();
        public void SetPixels(Color[] colors) => levels[0] = (Color[])colors.Clone();
        public void SetPixel(int x, int y, Color color) => Pixels()[y * width + x] = color;
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        // Level 0 decoded to colours; RGBA32 bytes and RGBAFloat floats are four values a pixel.
        public Color[] GetPixels() {
            switch (levels[0]) {
                case null: return new Color[width * height];
                case Color[] c: return (Color[])c.Clone();
                case Color32[] c: return Array.ConvertAll(c, p => new Color(p.r / 255f, p.g / 255f, p.b / 255f, p.a / 255f));
                case byte[] b when format == TextureFormat.RGBA32:
                    return Decode(b.Length / 4, i => new Color(b[i * 4] / 255f, b[i * 4 + 1] / 255f, b[i * 4 + 2] / 255f, b[i * 4 + 3] / 255f));
                case float[] f when format == TextureFormat.RGBAFloat:
                    return Decode(f.Length / 4, i => new Color(f[i * 4], f[i * 4 + 1], f[i * 4 + 2], f[i * 4 + 3]));
                // Unity's GetPixels decodes many more formats; here any other format, or data
                // whose type does not match its format, throws.
                default: throw new NotSupportedException($"GetPixels of {format} data is not supported by the stand-in");
            }
        }

        private static Color[] Decode(int count, Func<int, Color> pixel) {
            var colors = new Color[count];
            for (int i = 0; i < count; i++) colors[i] = pixel(i);
            return colors;
        }

        private Color[] Pixels() => levels[0] as Color[] ?? (Color[])(levels[0] = GetPixels());

        // Copies from RenderTexture.active; both have their origin at the bottom left.
        public void ReadPixels(Rect source, int destX, int destY) {
            RenderTexture rt = RenderTexture.active;
            // Unity reads from the screen when no render texture is active; here the texture is
            // then left unchanged.
            if (rt == null) return;
            Color[] dst = Pixels();
            for (int y = 0; y < (int)source.height; y++) {
                for (int x = 0; x < (int)source.width; x++) {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < rt.width && sy < rt.height && dx < width && dy < height) {
                        dst[dy * width + dx] = rt.pixels[sy * rt.width + sx];
                    }
                }
            }
        }
    }

    public sealed class RenderTexture : Texture {
        internal readonly Color[] pixels;

        private RenderTexture(int width, int height) {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public static RenderTexture active { get; set; }

        /// <summary>
        /// Unity pools temporaries and uses the depth, format and read/write arguments; here each
        /// call makes a new texture and ignores them.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format,
            RenderTextureReadWrite readWrite) => new RenderTexture(width, height);

        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public static class GL {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) {
            if (clearColor && RenderTexture.active != null) {
                for (int i = 0; i < RenderTexture.active.pixels.Length; i++) RenderTexture.active.pixels[i] = backgroundColor;
            }
        }
    }

    public static class Graphics {
        /// <summary>
        /// Does nothing here, unlike Unity, which draws the source through the material into dest.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat) { }
    }

    public static class ImageConversion {
        private static readonly uint[] CrcTable = new uint[256];

        static ImageConversion() {
            for (uint n = 0; n < 256; n++) {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                CrcTable[n] = c;
            }
        }

        // 8-bit RGBA, top row first (the texture's last row).
        public static byte[] EncodeToPNG(Texture2D tex) {
            int w = tex.width, h = tex.height;
            Color[] pixels = tex.GetPixels();
            var raw = new byte[h * (w * 4 + 1)];
            for (int y = 0; y < h; y++) {
                int row = y * (w * 4 + 1);
                for (int x = 0; x < w; x++) {
                    Color c = pixels[(h - 1 - y) * w + x];
                    int o = row + 1 + x * 4;
                    raw[o] = ToByte(c.r); raw[o + 1] = ToByte(c.g); raw[o + 2] = ToByte(c.b); raw[o + 3] = ToByte(c.a);
                }
            }

            var zlib = new MemoryStream();
            zlib.WriteByte(0x78);
            zlib.WriteByte(0x9C);
            using (var deflate = new DeflateStream(zlib, CompressionLevel.Optimal, true)) deflate.Write(raw, 0, raw.Length);
            uint s1 = 1, s2 = 0;
            foreach (byte b in raw) {
                s1 = (s1 + b) % 65521;
                s2 = (s2 + s1) % 65521;
            }
            WriteUInt(zlib, (s2 << 16) | s1);

            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
            var header = new MemoryStream();
            WriteUInt(header, (uint)w);
            WriteUInt(header, (uint)h);
            header.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5);
            WriteChunk(png, "IHDR", header.ToArray());
            WriteChunk(png, "IDAT", zlib.ToArray());
            WriteChunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static byte ToByte(float v) => (byte)Math.Round(Mathf.Clamp01(v) * 255f);

        private static void WriteUInt(Stream s, uint v) {
            s.WriteByte((byte)(v >> 24));
            s.WriteByte((byte)(v >> 16));
            s.WriteByte((byte)(v >> 8));
            s.WriteByte((byte)v);
        }

        private static void WriteChunk(Stream s, string type, byte[] data) {
            WriteUInt(s, (uint)data.Length);
            var body = new byte[4 + data.Length];
            for (int i = 0; i < 4; i++) body[i] = (byte)type[i];
            Array.Copy(data, 0, body, 4, data.Length);
            s.Write(body, 0, body.Length);
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in body) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            WriteUInt(s, crc ^ 0xFFFFFFFFu);
        }
    }
}
