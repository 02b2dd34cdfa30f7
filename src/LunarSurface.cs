/*
 * Loads up to three gzip-compressed lunar maps from one folder and answers point queries on them
 * by longitude and latitude. Load reads each file through ReadPayload, which checks a
 * four-character tag, a width and a height, and the exact payload length. Only the albedo map is
 * required; the elevation and Hapke maps stay null when their files are absent. Callers turn a
 * unit direction into (lon, lat) with ToLonLat and then sample albedo, Hapke parameters, elevation
 * or slope. Every sampler puts texel centres at half-pixel offsets, wraps in longitude, clamps in
 * latitude and interpolates bilinearly.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace MoonPhases
{
    /// <summary>
    /// Lunar surface maps loaded from gzip files: a single-scattering albedo map, an optional
    /// Hapke parameter map and an optional relative elevation map.
    /// </summary>
    internal sealed class LunarSurface
    {
        /// <summary>
        /// Each name is joined with the folder in Load. A missing albedo file makes Load fail; the
        /// other two files are optional.
        /// </summary>
        public const string AlbedoFile = "moon_albedo.bin.gz";
        public const string HeightFile = "moon_height.bin.gz";
        public const string HapkeFile = "moon_hapke.bin.gz";

        /// <summary>Mean lunar radius, metres.</summary>
        public const double MoonRadiusM = LunarModel.MoonRadiusKm * 1000.0;

        /// <summary>Scale from the stored albedo to the renderer's Lambert-equivalent albedo.</summary>
        private const float AlbedoScale = 0.8f;

        /// <summary>
        /// Row-major bytes, with row 0 at latitude +90 and column 0 at longitude -180. Each byte
        /// indexes albedoLut, so no sampler reads it as a number directly.
        /// </summary>
        private readonly byte[] albedo;
        private readonly int albedoWidth, albedoHeight;
        /// <summary>
        /// Elevations in whole metres, in the same row-major north-to-south layout as the albedo
        /// map.
        /// </summary>
        private readonly short[] height;
        private readonly int heightWidth, heightHeight;
        /// <summary>
        /// Four consecutive planes of width x height floats, in the order B, C, Bs0, Hs. Row 0 lies
        /// at latitude +70 and the last row near -70.
        /// </summary>
        private readonly float[] hapke;
        private readonly int hapkeWidth, hapkeHeight;
        /// <summary>
        /// Filled in the constructor as 0.8 x (i/255)^2. For example, byte 255 gives 0.8 and byte
        /// 128 gives about 0.2016.
        /// </summary>
        private readonly float[] albedoLut = new float[256];

        public bool HasAlbedo => albedo != null;
        public float MaxHeightM { get; }
        public bool HasHeight => height != null;
        public bool HasHapke => hapke != null;
        /// <summary>Pixel size of the elevation map, in metres on the lunar limb.</summary>
        public double HeightPixelM => height != null ? (2 * Math.PI * MoonRadiusM) / heightWidth : 0;
        public string Description { get; }

        private LunarSurface(byte[] albedo, int aw, int ah, short[] height, int hw, int hh,
                             float[] hapke, int pw, int ph, string description)
        {
            this.albedo = albedo; albedoWidth = aw; albedoHeight = ah;
            this.height = height; heightWidth = hw; heightHeight = hh;
            this.hapke = hapke; hapkeWidth = pw; hapkeHeight = ph;
            Description = description;

            // The scan starts at 0, so MaxHeightM is never negative: a map lying wholly below the
            // mean radius reports 0.
            float max = 0;
            if (height != null)
                foreach (short v in height) if (v > max) max = v;
            MaxHeightM = max;

            // Squared: the albedo image stores the square root of the albedo.
            for (int i = 0; i < 256; i++) { float x = i / 255f; albedoLut[i] = AlbedoScale * x * x; }
        }

        /// <summary>Loads the maps from the mod folder; null, with a note, on any failure.</summary>
        public static LunarSurface Load(string folder, out string note)
        {
            // Stays null on success. Callers only need it when the result is null.
            note = null;
            try
            {
                // A missing albedo file gives null with a "not found" note. A damaged file throws
                // instead, and the catch below turns the exception message into the note.
                byte[] alb = ReadPayload(Path.Combine(folder, AlbedoFile), "ALB1", out int aw, out int ah);
                if (alb == null) { note = AlbedoFile + " not found"; return null; }

                int hw = 0, hh = 0;
                short[] height = null;
                // The payload holds 2 bytes per cell. BlockCopy reinterprets those bytes as shorts
                // in the platform's byte order.
                byte[] hgt = ReadPayload(Path.Combine(folder, HeightFile), "HGT1", out hw, out hh);
                if (hgt != null)
                {
                    height = new short[hw * hh];
                    Buffer.BlockCopy(hgt, 0, height, 0, height.Length * 2);
                }

                float[] hapke = null;
                int pw = 0, ph = 0;
                // A damaged or non-finite Hapke file fails the whole Load, even when the albedo
                // map is fine, because the throw reaches the same catch.
                byte[] hap = ReadPayload(Path.Combine(folder, HapkeFile), "HPK1", out pw, out ph);
                if (hap != null)
                {
                    // Layout: B, C, Bs0, Hs; each width x height floats, little-endian.
                    hapke = new float[pw * ph * 4];
                    Buffer.BlockCopy(hap, 0, hapke, 0, hapke.Length * 4);
                    for (int i = 0; i < hapke.Length; i++)
                        if (float.IsNaN(hapke[i]) || float.IsInfinity(hapke[i]))
                            throw new InvalidDataException(HapkeFile + " holds a non-finite parameter");
                }

                // Produces text such as "albedo 2048x1024, no elevation, global Hapke parameters".
                string description = string.Format("albedo {0}x{1}", aw, ah)
                    + (height != null ? string.Format(", elevation {0}x{1}", hw, hh) : ", no elevation")
                    + (hapke != null ? ", Hapke maps" : ", global Hapke parameters");
                return new LunarSurface(alb, aw, ah, height, hw, hh, hapke, pw, ph, description);
            }
            catch (Exception e) { note = e.Message; return null; }
        }

        private static byte[] ReadPayload(string path, string magic, out int width, out int height)
        {
            // The outs are zeroed first so they are defined on the missing-file path, which
            // returns before the header is read.
            width = height = 0;
            // Absence is not an error here. That is what lets the optional maps simply stay null
            // in Load.
            if (!File.Exists(path)) return null;

            byte[] raw;
            using (FileStream file = File.OpenRead(path))
            using (GZipStream gz = new GZipStream(file, CompressionMode.Decompress))
            using (MemoryStream mem = new MemoryStream())
            {
                // The whole decompressed file is held in memory before the header is checked.
                gz.CopyTo(mem);
                raw = mem.ToArray();
            }
            // Header layout: a 4-byte ASCII tag, an int32 width at offset 4 and an int32 height at
            // offset 8. The cells start at offset 12.
            if (raw.Length < 12 || Encoding.ASCII.GetString(raw, 0, 4) != magic)
                throw new InvalidDataException(Path.GetFileName(path) + " has an unexpected header");

            width = BitConverter.ToInt32(raw, 4);
            height = BitConverter.ToInt32(raw, 8);
            // Bytes per cell: 1 for ALB1, 2 for HGT1, and 16 (four floats) for any other tag,
            // which here is HPK1.
            long perCell = magic == "ALB1" ? 1 : magic == "HGT1" ? 2 : 4 * 4;
            // The product is formed in long because 65536 x 65536 x 16 overflows int. For example,
            // a 4x2 HGT1 file must decompress to exactly 12 + 16 = 28 bytes.
            if (width <= 0 || height <= 0 || width > 65536 || height > 65536
                || raw.Length - 12 != (long)width * height * perCell)
                throw new InvalidDataException(string.Format(
                    "{0}: size {1}x{2} does not match its data", Path.GetFileName(path), width, height));

            byte[] payload = new byte[raw.Length - 12];
            Buffer.BlockCopy(raw, 12, payload, 0, payload.Length);
            return payload;
        }

        /// <summary>
        /// (lon, lat) of a unit direction: longitude from atan2(x, z) plus the offset, wrapped
        /// to -180..180, latitude from y.
        /// </summary>
        public static void ToLonLat(double x, double y, double z, double longitudeOffsetDeg,
                                    out double lonDeg, out double latDeg)
        {
            // Longitude is measured from +z towards +x. For example, (0,0,1) gives 0 and (1,0,0)
            // gives 90, before the offset is added.
            lonDeg = Math.Atan2(x, z) * (180.0 / Math.PI) + longitudeOffsetDeg;
            // Wraps into [-180, 180). For example, 190 becomes 190 - 360 x floor(370/360) = -170,
            // and 180 becomes -180.
            lonDeg -= 360 * Math.Floor((lonDeg + 180) / 360);
            // The clamp keeps Asin defined when rounding pushes y slightly past ±1.
            latDeg = Math.Asin(Math.Max(-1.0, Math.Min(1.0, y))) * (180.0 / Math.PI);
        }

        /// <summary>Single-scattering albedo (Lambert-equivalent, normal incidence), bilinear.</summary>
        public float SingleScatteringAlbedo(double lonDeg, double latDeg)
        {
            // Longitude -180 maps to fx = -0.5, so texel centres sit half a pixel inside each
            // edge. With a width of 360, lon 0 gives fx = 179.5, which blends columns 179 and 180
            // equally.
            double fx = (lonDeg + 180) / 360 * albedoWidth - 0.5;
            double fy = (90 - latDeg) / 180 * albedoHeight - 0.5;
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            double tx = fx - x0, ty = fy - y0;
            // Longitude wraps around the seam, while latitude clamps so that the poles reuse the
            // edge rows.
            int xa = Wrap(x0, albedoWidth), xb = Wrap(x0 + 1, albedoWidth);
            int ya = Clamp(y0, albedoHeight), yb = Clamp(y0 + 1, albedoHeight);
            // The lookup table is applied before blending, so the interpolation happens in squared
            // albedo, not in the stored root.
            double a = albedoLut[albedo[ya * albedoWidth + xa]] * (1 - tx) + albedoLut[albedo[ya * albedoWidth + xb]] * tx;
            double b = albedoLut[albedo[yb * albedoWidth + xa]] * (1 - tx) + albedoLut[albedo[yb * albedoWidth + xb]] * tx;
            return (float)(a * (1 - ty) + b * ty);
        }

        /// <summary>
        /// Per-region Hapke parameters (B, C, Bs0, Hs), bilinear over the map.
        /// Leaves the caller's global values alone when the map is absent.
        /// </summary>
        public void Parameters(double lonDeg, double latDeg, ref HapkeParameters p)
        {
            // Returns with p untouched, so the caller's global values stand.
            if (hapke == null) return;
            double fx = (lonDeg + 180) / 360 * hapkeWidth - 0.5;
            // Latitudes outside ±70 fall off the map. The row clamp below then makes both rows the
            // edge row, so those latitudes take its values.
            double fy = (70 - latDeg) / 140 * hapkeHeight - 0.5;   // map: +-70 deg
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            double tx = fx - x0, ty = Math.Max(0, Math.Min(1, fy - y0));
            int xa = Wrap(x0, hapkeWidth), xb = Wrap(x0 + 1, hapkeWidth);
            int ya = Clamp(y0, hapkeHeight), yb = Clamp(y0 + 1, hapkeHeight);
            // Parameter k starts at offset k x plane, matching the B, C, Bs0, Hs order that Load
            // copied in.
            int plane = hapkeWidth * hapkeHeight;
            double Sample(int k)
            {
                int o = k * plane;
                double top = hapke[o + ya * hapkeWidth + xa] * (1 - tx) + hapke[o + ya * hapkeWidth + xb] * tx;
                double bot = hapke[o + yb * hapkeWidth + xa] * (1 - tx) + hapke[o + yb * hapkeWidth + xb] * tx;
                return top * (1 - ty) + bot * ty;
            }
            p.B = Sample(0);
            p.C = Sample(1);
            p.Bs0 = Sample(2);
            p.Hs = Sample(3);
        }

        /// <summary>Elevation above the mean radius, metres, bilinear.</summary>
        public float Height(double lonDeg, double latDeg)
        {
            // Without a map the surface is flat at the mean radius.
            if (height == null) return 0;
            double fx = (lonDeg + 180) / 360 * heightWidth - 0.5;
            double fy = (90 - latDeg) / 180 * heightHeight - 0.5;
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            double tx = fx - x0, ty = fy - y0;
            int xa = Wrap(x0, heightWidth), xb = Wrap(x0 + 1, heightWidth);
            int ya = Clamp(y0, heightHeight), yb = Clamp(y0 + 1, heightHeight);
            double a = height[ya * heightWidth + xa] * (1 - tx) + height[ya * heightWidth + xb] * tx;
            double b = height[yb * heightWidth + xa] * (1 - tx) + height[yb * heightWidth + xb] * tx;
            return (float)(a * (1 - ty) + b * ty);
        }

        /// <summary>
        /// Slopes of the surface in the local tangent plane (d height / d position), east and north.
        /// </summary>
        public void Slope(double lonDeg, double latDeg, out double east, out double north)
        {
            // Both slopes stay 0 without an elevation map.
            east = north = 0;
            if (height == null) return;
            // The map's longitude spacing.
            double lonStepDeg = 360.0 / heightWidth;
            // The pole is a singularity; stop level strips a few hundred km from it.
            double cosLat = Math.Max(0.05, Math.Cos(latDeg * Math.PI / 180));
            // Widening the longitude step by 1/cos(lat) keeps the two samples 2 x lonStepDeg of
            // arc apart on the ground, which matches the denominator. At lat 60 the step doubles.
            // The 0.05 floor caps the widening at 20x, beyond about 87.1 degrees.
            double eastRange = lonStepDeg / cosLat;
            east = (Height(lonDeg + eastRange, latDeg) - Height(lonDeg - eastRange, latDeg))
                   / (2 * lonStepDeg * (Math.PI / 180) * MoonRadiusM);
            // North uses the same angular step in latitude. Near the poles, Height's row clamp
            // flattens the samples that fall past ±90.
            north = (Height(lonDeg, latDeg + lonStepDeg) - Height(lonDeg, latDeg - lonStepDeg))
                    / (2 * lonStepDeg * (Math.PI / 180) * MoonRadiusM);
        }

        // Read-only access to the raw maps.
        public int AlbedoWidth => albedoWidth;
        public int AlbedoHeight => albedoHeight;
        public int HeightWidth => heightWidth;
        public int HeightHeight => heightHeight;
        public int HapkeWidth => hapkeWidth;
        public int HapkeHeight => hapkeHeight;
        /// <summary>
        /// Returns the table value, not the raw byte. HapkeAt's plane follows the B, C, Bs0, Hs
        /// order.
        /// </summary>
        public float AlbedoAt(int i) => albedoLut[albedo[i]];
        public short HeightAt(int i) => height[i];
        public float HapkeAt(int plane, int i) => hapke[plane * hapkeWidth * hapkeHeight + i];
        /// <summary>
        /// The extra + n and % n fix C#'s negative remainders. For example, Wrap(-1, 360) = 359.
        /// </summary>
        private static int Wrap(int i, int n) => ((i % n) + n) % n;
        /// <summary>
        /// Clamps into 0..n-1.
        /// </summary>
        private static int Clamp(int i, int n) => i < 0 ? 0 : (i >= n ? n - 1 : i);
    }
}
