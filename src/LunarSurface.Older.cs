using System.IO;
using UnityEngine;

namespace MoonPhases
{
    /// <summary>
    /// Both maps are decoded once to small in-memory raster and sampled with
    /// bilinear filtering, so nothing is loaded per frame and no material or
    /// mesh resources are created.
    /// </summary>
    internal sealed class LunarSurface
    {
        public const string AlbedoFile = "moon_albedo.png";
        public const string NormalFile = "moon_normal.png";

        private readonly byte[] albedo;
        private readonly int albedoWidth, albedoHeight;
        private readonly byte[] normal;
        private readonly int normalWidth, normalHeight;

        public bool HasAlbedo { get { return albedo != null; } }
        public bool HasHeight { get { return normal != null; } }

        public string Description { get; private set; }

        private LunarSurface(byte[] albedo, int albedoWidth, int albedoHeight,
            byte[] normal, int normalWidth, int normalHeight, string description)
        {
            this.albedo = albedo;
            this.albedoWidth = albedoWidth;
            this.albedoHeight = albedoHeight;
            this.normal = normal;
            this.normalWidth = normalWidth;
            this.normalHeight = normalHeight;
            Description = description;
        }

        /// <returns>null when the map is absent or unreadable.</returns>
        public static LunarSurface Load(string folder, int maximumWidth)
        {
            int albedoWidth, albedoHeight;
            string note;
            byte[] albedo = ReadGrey(Path.Combine(folder, AlbedoFile),
                maximumWidth, out albedoWidth, out albedoHeight, out note);
            // Without the albedo map the relief map is not read at all, and the surface is left
            // procedural.
            if (albedo == null)
            {
                Plugin.Log.LogInfo("Lunar maps unavailable (" + note +
                    "); using the procedural surface.");
                return null;
            }

            int normalWidth, normalHeight;
            string normalNote;
            byte[] normal = ReadNormal(Path.Combine(folder, NormalFile),
                maximumWidth, out normalWidth, out normalHeight, out normalNote);

            string description = string.Format("albedo {0}x{1}",
                albedoWidth, albedoHeight) +
                (normal != null
                    ? string.Format(", relief {0}x{1}", normalWidth, normalHeight)
                    : ", no relief (" + normalNote + ")");
            return new LunarSurface(albedo, albedoWidth, albedoHeight,
                normal, normalWidth, normalHeight, description);
        }

        /// <summary>Tangent-space (east, north) slope from the normal map.</summary>
        private static byte[] ReadNormal(string path, int maximumWidth,
            out int width, out int height, out string note)
        {
            return Read(path, maximumWidth, false, out width, out height, out note);
        }

        /// <summary>Luminance, one byte per pixel; enough for relief and tone.</summary>
        private static byte[] ReadGrey(string path, int maximumWidth,
            out int width, out int height, out string note)
        {
            return Read(path, maximumWidth, true, out width, out height, out note);
        }

        /// <summary>
        /// Shared decoder. A grey map keeps one byte per pixel (Rec. 601
        /// luma); a normal map keeps two bytes per pixel - (east, north) -
        /// each centred so that 127.5 is a flat surface.
        /// </summary>
        private static byte[] Read(string path, int maximumWidth, bool grey,
            out int width, out int height, out string note)
        {
            width = height = 0;
            note = null;
            if (!File.Exists(path))
            {
                note = Path.GetFileName(path) + " not found";
                return null;
            }

            Texture2D texture = null;
            try
            {
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, false, true)
                {
                    hideFlags = HideFlags.HideAndDontSave
                };
                if (!LoadImage(texture, File.ReadAllBytes(path)))
                {
                    note = Path.GetFileName(path) + " could not be read";
                    return null;
                }

                // Integer downsampling factor, so each stored width is at most maximumWidth.
                // Example: 4000 wide with a limit of 1024 gives step 4 and width 1000.
                int step = Mathf.Max(1, Mathf.CeilToInt(
                    texture.width / (float)maximumWidth));
                // Integer division drops any trailing partial block, and a map narrower than step
                // pixels ends up zero wide.
                width = texture.width / step;
                height = texture.height / step;

                // GetPixels32 returns the top row first; sampling works in a
                // bottom-up space, so the rows are stored flipped.
                Color32[] pixels = texture.GetPixels32();
                int channels = grey ? 1 : 2;
                var data = new byte[width * height * channels];
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        // Box filter over the pixels a bilinear sample will
                        // touch when the map is shown at its full size.
                        int r = 0, g = 0, n = 0;
                        for (int dy = 0; dy < step; dy++)
                        {
                            int sourceY = y * step + dy;
                            // Skips out-of-range source pixels; n counts only the pixels actually
                            // added.
                            if (sourceY >= texture.height) continue;
                            for (int dx = 0; dx < step; dx++)
                            {
                                int sourceX = x * step + dx;
                                if (sourceX >= texture.width) continue;
                                Color32 p = pixels[sourceY * texture.width + sourceX];
                                // Rec. 601 luma from an exact Color32.
                                if (grey) r += (p.r * 77 + p.g * 150 + p.b * 29) >> 8;
                                else { r += p.r; g += p.g; }
                                n++;
                            }
                        }
                        int index = (y * width + x) * channels;
                        data[index] = n > 0 ? (byte)(r / n) : (byte)0;
                        if (!grey) data[index + 1] = n > 0 ? (byte)(g / n) : (byte)0;
                    }
                }
                return data;
            }
            catch (System.Exception e)
            {
                note = Path.GetFileName(path) + ": " + e.Message;
                return null;
            }
            finally
            {
                // Runs on every path, including the early returns, so the temporary texture never
                // outlives the decode.
                if (texture != null) Object.Destroy(texture);
            }
        }

        /// <summary>Tone-weighted albedo, roughly unity over the near side.</summary>
        public float SampleAlbedo(float x, float y, float z, float longitudeOffsetDeg)
        {
            float u, v;
            SphereToUv(x, y, z, longitudeOffsetDeg, out u, out v);
            // Dividing by 128 maps a mid-grey of 128 to an albedo of one.
            return Bilinear(albedo, albedoWidth, albedoHeight, u, v) * (1.0f / 128.0f);
        }

        /// <summary>Tangent-space (east, north) slope from the normal map.</summary>
        public void SampleSlope(float x, float y, float z, float longitudeOffsetDeg,
            float strength, out float east, out float north)
        {
            east = north = 0f;
            if (normal == null) return;
            float u, v;
            SphereToUv(x, y, z, longitudeOffsetDeg, out u, out v);
            // Dividing by 127.5 and subtracting one maps a byte to [-1, 1], with flat at zero,
            // then scales by strength.
            east = (Bilinear(normal, normalWidth, normalHeight, u, v, 2, 0) / 127.5f - 1f) * strength;
            north = (Bilinear(normal, normalWidth, normalHeight, u, v, 2, 1) / 127.5f - 1f) * strength;
        }

        private static bool LoadImage(Texture2D texture, byte[] data)
        {
            // ImageConversion became part of the UnityEngine.ImageConversionModule
            // assembly in 2019.3. Reference it only when the game asks for it.
            System.Reflection.MethodInfo load = typeof(ImageConversion).GetMethod(
                "LoadImage", System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.Static, null,
                new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) }, null);
            // When the method cannot be found, the image is reported as unreadable instead of
            // throwing.
            if (load == null) return false;
            return (bool)load.Invoke(null, new object[] { texture, data, false });
        }

        /// <summary>Equirectangular mapping of a unit sphere centred on the disk.</summary>
        private static void SphereToUv(float x, float y, float z,
            float longitudeOffsetDeg, out float u, out float v)
        {
            float lon = Mathf.Atan2(x, z) * Mathf.Rad2Deg + longitudeOffsetDeg;
            // Wraps the offset longitude into [-180, 180), so u stays in [0, 1).
            lon = Mathf.Repeat(lon + 180f, 360f) - 180f;
            u = (lon + 180f) / 360f;
            // y is clamped because Asin is NaN outside [-1, 1]; v is 0 at the south pole and 1 at
            // the north.
            v = 0.5f + Mathf.Asin(Mathf.Clamp(y, -1f, 1f)) / Mathf.PI;
        }

        /// <summary>
        /// One channel of a byte map as a value in [0, 255]. Longitude wraps;
        /// latitude clamps, since the poles are reached head-on.
        /// </summary>
        private static float Bilinear(byte[] map, int width, int height,
            float u, float v, int stride = 1, int channel = 0)
        {
            u -= Mathf.Floor(u);
            // The half-texel shift puts sample points at texel centres.
            float fx = u * width - 0.5f;
            float fy = Mathf.Clamp(v, 0f, 1f) * height - 0.5f;

            int x0 = Mathf.FloorToInt(fx);
            int y0 = Mathf.Clamp(Mathf.FloorToInt(fy), 0, height - 1);
            int y1 = Mathf.Clamp(y0 + 1, 0, height - 1);
            float tx = fx - x0;
            float ty = Mathf.Clamp01(fy - y0);
            // Adding width before the second modulo wraps x0 = -1 to the last column.
            int ax = ((x0 % width) + width) % width;
            int bx = (ax + 1) % width;

            float row0 = map[(y0 * width + ax) * stride + channel] * (1f - tx) +
                         map[(y0 * width + bx) * stride + channel] * tx;
            float row1 = map[(y1 * width + ax) * stride + channel] * (1f - tx) +
                         map[(y1 * width + bx) * stride + channel] * tx;
            return row0 * (1f - ty) + row1 * ty;
        }
    }
}
