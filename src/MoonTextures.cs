/*
 * Builds and owns the moon's drawing textures: the phase-lit disc with its white alpha mask, a
 * radial halo, a sun occluder and a noise-based corona. The lit disc is baked off the main thread.
 * Request records the newest libration and lighting under a lock and starts one thread-pool worker
 * if none is running. Work drains those requests, rebuilding the disc surface when needed, baking
 * into a private buffer and copying each result into a shared buffer. Upload, on the main thread,
 * moves that buffer into Lit and LitMask. The halo, occluder and corona are generated directly on
 * the main thread into reusable Color32 buffers.
 */
using System;
using System.Diagnostics;
using System.Threading;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MoonPhases
{
    /// <summary>Cache key for the lit disc image.</summary>
    internal struct LitDiscKey : IEquatable<LitDiscKey>
    {
        /// <summary>
        /// Equals compares every field, but ShadowX and ShadowY only while Eclipse is set.
        /// </summary>
        public int PhaseAngle, SunPositionAngle, ShadowX, ShadowY, DarkSide, Earthshine;
        public int LibrationLon, LibrationLat;
        public bool Eclipse;

        /// <summary>
        /// Outside an eclipse the shadow position is ignored, so two keys that differ only in
        /// ShadowX or ShadowY are equal.
        /// </summary>
        public bool Equals(LitDiscKey other)
            => PhaseAngle == other.PhaseAngle
            && SunPositionAngle == other.SunPositionAngle
            && DarkSide == other.DarkSide
            && Earthshine == other.Earthshine
            && LibrationLon == other.LibrationLon
            && LibrationLat == other.LibrationLat
            && Eclipse == other.Eclipse
            && (!Eclipse || (ShadowX == other.ShadowX && ShadowY == other.ShadowY));

        public override bool Equals(object obj) => obj is LitDiscKey k && Equals(k);

        /// <summary>
        /// Hashes three fields that Equals always compares, so equal keys always hash alike. Keys
        /// that differ only in the other fields share a bucket.
        /// </summary>
        public override int GetHashCode()
            => unchecked(PhaseAngle * 397) ^ SunPositionAngle ^ unchecked(DarkSide * 31);
    }

    /// <summary>
    /// All the moon's drawing assets: the lit disc of the current phase (baked on a worker
    /// thread, uploaded from the main thread), the halo around it, the sun occluder and the corona.
    /// </summary>
    internal sealed class MoonTextures : IDisposable
    {
        /// <summary>
        /// Created with linear = false, unlike the mask, halo, occluder and corona textures.
        /// </summary>
        public Texture2D Lit { get; private set; }
        /// <summary>White, with the lit image's alpha.</summary>
        public Texture2D LitMask { get; private set; }
        public Texture2D Halo { get; private set; }
        public Texture2D SunOccluder { get; private set; }
        public Texture2D Corona { get; private set; }
        /// <summary>Adaptation of the last uploaded bake.</summary>
        public double Adaptation { get; private set; } = 1;
        public MoonSurfaceMode Mode { get; }
        public string WorkerError => workerError;
        public long LastBakeMilliseconds { get; private set; }
        public int BakeCount { get; private set; }

        /// <summary>
        /// Guards every pending and requested field, busy, resultReady, readyAdaptation and the
        /// ready buffer, between Request, Work and Upload.
        /// </summary>
        private readonly object gate = new object();
        private DiscLighting pendingLight;
        private bool surfacePending;
        /// <summary>
        /// NaN until the first Request. Work substitutes 0 for NaN when it builds the surface.
        /// </summary>
        private double pendingLon = double.NaN, pendingLat = double.NaN;
        /// <summary>
        /// The libration of the last rebuild request, which the 0.5-degree threshold in Request is
        /// measured against.
        /// </summary>
        private double requestedLon = double.NaN, requestedLat = double.NaN;
        /// <summary>
        /// True from queueing a worker until that worker exits, so at most one worker runs at a
        /// time.
        /// </summary>
        private bool busy;
        private bool resultReady;
        private double readyAdaptation = 1;
        /// <summary>
        /// Written by the worker and read from the main thread without the lock, hence volatile.
        /// </summary>
        private volatile string workerError;

        private readonly byte[] ready, mask;                 // worker's bake and latest upload
        private readonly MoonDisc disc;

        /// <summary>Radius of an edge-on orthographic disc, as a fraction of the texture side.</summary>
        public const float DiscRadiusUv = MoonDisc.DiscRadiusUv;

        private readonly int size;
        /// <summary>
        /// Touched only by the worker. Baking here outside the lock means a half-finished image
        /// never reaches ready.
        /// </summary>
        private readonly byte[] work;
        public int Size => size;

        public MoonTextures(int size, int occluderSize, LunarSurface maps, MoonSurfaceMode mode,
                            double longitudeOffset, double relief)
        {
            this.size = size;
            this.occluderSize = occluderSize;
            // The real maps only when asked for and loaded; otherwise the procedural surface.
            Mode = mode == MoonSurfaceMode.Realistic && maps != null && maps.HasAlbedo
                ? MoonSurfaceMode.Realistic : MoonSurfaceMode.Procedural;
            // The disc receives the maps only in Realistic mode. ProceduralAlbedo is passed to it
            // in both modes.
            disc = new MoonDisc(size, Mode == MoonSurfaceMode.Realistic ? maps : null,
                                longitudeOffset, relief, ProceduralAlbedo);
            // RGBA32 takes 4 bytes per pixel. The zeroed buffers make the first Lit and LitMask
            // upload fully transparent.
            work = new byte[size * size * 4];
            ready = new byte[size * size * 4];
            mask = new byte[size * size * 4];
            Lit = CreateTexture("MoonPhases_Lit", size, false);
            LitMask = CreateTexture("MoonPhases_LitMask", size, true);
            Lit.SetPixelData(ready, 0);
            Lit.Apply(updateMipmaps: true);
            LitMask.SetPixelData(mask, 0);
            LitMask.Apply(updateMipmaps: true);

            // The halo and the corona share this size and smallBuffer. BuildCorona uploads its
            // pixels before any halo rebuild overwrites the buffer.
            smallSize = 256;
            smallBuffer = new Color32[smallSize * smallSize];
            Halo = CreateTexture("MoonPhases_Halo", smallSize, true);
            SunOccluder = CreateTexture("MoonPhases_SunOccluder", occluderSize, true);
            Corona = CreateTexture("MoonPhases_Corona", smallSize, true);
            BuildCorona();

            // The occluder stays fully transparent until the first UpdateSunOccluder call.
            occluderBuffer = new Color32[occluderSize * occluderSize];
            UploadFrom(SunOccluder, occluderBuffer);
        }

        /// <summary>Hands the worker the light at which the next apparition must be baked.</summary>
        public void Request(double librationLonDeg, double librationLatDeg, DiscLighting light)
        {
            // Example: after a rebuild at 10.0, a request at 10.4 keeps the surface, while 10.6
            // triggers a rebuild and moves the reference to 10.6.
            lock (gate)
            {
                // The surface is rebuilt only when the libration has moved by more than half a degree.
                if (double.IsNaN(requestedLon)
                    || Math.Abs(librationLonDeg - requestedLon) > 0.5
                    || Math.Abs(librationLatDeg - requestedLat) > 0.5)
                {
                    requestedLon = pendingLon = librationLonDeg;
                    requestedLat = pendingLat = librationLatDeg;
                    surfacePending = true;
                }
                // A newer light replaces an older one that has not been baked yet, so only the
                // latest apparition is baked.
                pendingLight = light;
                // When a worker is already running, its loop picks up this request on its next
                // pass.
                if (!busy)
                {
                    busy = true;
                    ThreadPool.QueueUserWorkItem(_ => Work());
                }
            }
        }

        /// <summary>
        /// The emptiness check and busy = false happen under the same lock. A Request arriving just
        /// after that therefore sees busy cleared and queues a fresh worker, so no request is
        /// stranded.
        /// </summary>
        private void Work()
        {
            while (true)
            {
                DiscLighting light;
                bool rebuild;
                double lon, lat;
                lock (gate)
                {
                    // Takes and clears the pending work in one step, so each request is consumed
                    // once.
                    light = pendingLight; pendingLight = null;
                    rebuild = surfacePending; surfacePending = false;
                    lon = pendingLon; lat = pendingLat;
                    if (light == null && !rebuild) { busy = false; break; }
                }
                try
                {
                    // The surface is also built before the first bake when no rebuild was flagged.
                    if (rebuild || !disc.HasSurface)
                        disc.BuildSurface(double.IsNaN(lon) ? 0 : lon, double.IsNaN(lat) ? 0 : lat);
                    if (light != null)
                    {
                        Stopwatch sw = Stopwatch.StartNew();
                        // The long bake runs outside the lock, so Request and Upload never wait on
                        // it.
                        disc.Bake(light, work);
                        LastBakeMilliseconds = sw.ElapsedMilliseconds;
                        BakeCount++;
                        lock (gate)
                        {
                            // The copy happens under the lock, so Upload never sees a partial
                            // image. A newer bake overwrites one that has not been uploaded yet.
                            Buffer.BlockCopy(work, 0, ready, 0, work.Length);
                            readyAdaptation = disc.LastAdaptation;
                            resultReady = true;
                        }
                    }
                }
                catch (Exception e)
                {
                    // A failed bake must be visible, not a stuck worker flag: report it and stop.
                    workerError = e.ToString();
                    // Clearing busy lets a later Request queue a new worker. workerError keeps the
                    // message in the meantime.
                    lock (gate) { busy = false; }
                    break;
                }
            }
        }

        /// <summary>Uploads a finished bake to the disc and the occlusion mask. Main thread.</summary>
        public bool Upload()
        {
            // Returns false, changing nothing, when no new bake has finished since the last
            // Upload.
            lock (gate)
            {
                if (!resultReady) return false;
                resultReady = false;
                Adaptation = readyAdaptation;
                // The mask is white in RGB and copies the lit image's alpha.
                for (int i = 0; i < ready.Length; i += 4)
                {
                    mask[i] = mask[i + 1] = mask[i + 2] = 255;
                    mask[i + 3] = ready[i + 3];
                }
                // ready is read only while the lock is held. The GPU uploads by Apply follow
                // outside it.
                Lit.SetPixelData(ready, 0);
            }
            Lit.Apply(updateMipmaps: true);
            LitMask.SetPixelData(mask, 0);
            LitMask.Apply(updateMipmaps: true);
            return true;
        }

        // ----- halo (main thread) -----

        private int haloKey = int.MinValue;

        /// <summary>
        /// int.MinValue makes the next UpdateHalo rebuild whatever its inputs are.
        /// </summary>
        public void InvalidateHalo() => haloKey = int.MinValue;

        public void UpdateHalo(double altitudeDeg, double aerosolFactor, double relativeFlux,
                               double adaptation, double k, double trueMoonRadiusRad,
                               float extentRadii)
        {
            // Rebuild only when one of the quantised inputs changes.
            int key = (int)(Math.Max(0, altitudeDeg) * 2) * 7919
                      ^ (int)(Math.Log(Math.Max(1e-6, aerosolFactor)) * 20) * 104729
                      ^ (int)(Math.Log(Math.Max(1e-9, relativeFlux)) * 20) * 31
                      ^ (int)(Math.Log(Math.Max(1e-9, adaptation)) * 20)
                      ^ (int)(k * 1000) * 15485863 ^ (int)(trueMoonRadiusRad * 1e6) * 32452843;
            // The key quantises altitude to half degrees (clamped at 0), and the aerosol factor,
            // flux and adaptation to 1/20 steps of their natural logs. It quantises k to
            // thousandths and the radius to microradians before mixing them.
            if (key == haloKey) return;
            haloKey = key;

            // The moon's solid angle, from its angular radius in radians.
            double area = Math.PI * trueMoonRadiusRad * trueMoonRadiusRad;
            // Sample only along the half row: the radial halo is azimuthally symmetric over the texture disc.
            const int radialSamples = 96;
            float[] profile = new float[radialSamples];
            for (int i = 0; i < radialSamples; i++)
            {
                // The samples run from 1 to extentRadii moon radii. With extentRadii 3, i = 0 lies
                // at the limb and i = 95 at three radii.
                double r = (1 + (extentRadii - 1) * i / (double)(radialSamples - 1)) * trueMoonRadiusRad;
                Rgb level = Atmosphere.Aureole(r, altitudeDeg, aerosolFactor);
                // The aureole level times the disc solid angle times the relative flux, as a grey
                // light.
                double flux = level.Luminance * area * relativeFlux;
                // Takes the green channel of the tone-mapped grey.
                profile[i] = (float)ToneMap.ApplyLocal(new Rgb(flux, flux, flux), adaptation, k).G;
            }
            float outer = profile[radialSamples - 1];
            for (int i = 0; i < radialSamples; i++) profile[i] = Mathf.Max(0, profile[i] - outer);   // zero outer edge
            // After the edge subtraction, dividing by the inner value makes the limb reach alpha
            // 255. The 1e-6 floor avoids dividing by zero when the profile is flat.
            float centre = Mathf.Max(1e-6f, profile[0]);

            int n = smallSize;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // The texture spans ±extentRadii moon radii across its side, with pixel
                    // centres at half-pixel offsets.
                    float ux = ((x + 0.5f) / n - 0.5f) * 2 * extentRadii;   // in moon radii
                    float uy = ((y + 0.5f) / n - 0.5f) * 2 * extentRadii;
                    float r = Mathf.Sqrt(ux * ux + uy * uy);
                    // Inside the disc r < 1 clamps to 0, which gives full limb brightness. With
                    // extentRadii 3 and r = 2, p = 47.5, which blends samples 47 and 48 equally.
                    float p = Mathf.Clamp((r - 1) / (extentRadii - 1), 0, 1) * (radialSamples - 1);
                    // Capping at radialSamples - 2 keeps i0 + 1 inside the profile when p reaches
                    // the last sample.
                    int i0 = Mathf.Min(radialSamples - 2, (int)p);
                    float bright = r > extentRadii ? 0 : Mathf.Lerp(profile[i0], profile[i0 + 1], p - i0) / centre;
                    smallBuffer[y * n + x] = new Color32(255, 255, 255,
                        (byte)Mathf.Clamp(Mathf.RoundToInt(bright * 255), 0, 255));
                }
            UploadFrom(Halo, smallBuffer);
            // The limb level after the outer edge was subtracted, before normalisation.
            HaloPeak = profile[0];
            HaloAerosol = aerosolFactor;
        }
        public float HaloPeak { get; private set; }
        public double HaloAerosol { get; private set; }

        // ----- sun occluder (main thread) -----

        // The soft edges are measured in pixels of the occluder, not in UV.
        public void UpdateSunOccluder(Vector2 sunCenter, float sunRadius)
        {
            int n = occluderSize;
            // One occluder pixel, expressed in disc radii, so the edge ramps below keep a constant
            // width in pixels.
            float pixelUv = 1f / (n * DiscRadiusUv);
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    int i = y * n + x;
                    float px = (x + 0.5f) / n, py = (y + 0.5f) / n;
                    float dx = (px - 0.5f) / DiscRadiusUv, dy = (py - 0.5f) / DiscRadiusUv;
                    float moonR = Mathf.Sqrt(dx * dx + dy * dy);
                    // A ramp about 1.2 pixels wide centred on the moon's rim, which gives 0.5
                    // exactly at the rim.
                    float moon = Mathf.Clamp01((1f - moonR) / (1.2f * pixelUv) + 0.5f);   // outside the disc: no blend
                    if (moon <= 0f) { occluderBuffer[i] = new Color32(0, 0, 0, 0); continue; }
                    // Disc-relative coordinates, in disc radii.
                    float sx = dx - sunCenter.x, sy = dy - sunCenter.y;
                    float sunR = Mathf.Sqrt(sx * sx + sy * sy);
                    // The same kind of ramp at the sun's edge, 1.5 pixels wide.
                    float coverage = Mathf.Clamp01((sunRadius - sunR) / (1.5f * pixelUv) + 0.5f);
                    // The rim is 1 at the sun's edge and falls to 0 at twice its radius. The max
                    // keeps coverage from dropping below it.
                    float rim = 1f - SmoothStep(sunRadius, sunRadius * 2f, sunR);
                    rim *= rim;                                         // slower outside-the-sun falloff
                    coverage = Mathf.Max(coverage, rim);
                    // A near-black colour, with alpha set to the sun coverage limited to the
                    // moon's disc.
                    occluderBuffer[i] = new Color32(6, 7, 10, ToByte(coverage * moon));
                }
            UploadFrom(SunOccluder, occluderBuffer);
        }

        // ----- corona (built once) -----

        private void BuildCorona()
        {
            // The texture spans ±4 solar radii across its side.
            int n = smallSize;
            // Normalising by the value at r = 1 makes the glow 1 at the limb. At r = 2 the ratio
            // is about 0.0206/4.043 ≈ 0.0051, whose square root is about 0.071.
            double baumbachNorm = Baumbach(1.0);
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float ux = ((x + 0.5f) / n - 0.5f) * 8f, uy = ((y + 0.5f) / n - 0.5f) * 8f;
                    float r = Mathf.Sqrt(ux * ux + uy * uy);
                    float a = Mathf.Atan2(uy, ux);
                    // The noise is sampled on circles of radius 3 and 9, so the streaks depend
                    // only on angle and join seamlessly at ±π. The result ranges over 0.55..1.25.
                    float streamers = 0.55f + 0.45f * Noise(Mathf.Cos(a) * 3f + 7f, Mathf.Sin(a) * 3f + 7f, 5)
                                            + 0.25f * Noise(Mathf.Cos(a) * 9f + 3f, Mathf.Sin(a) * 9f + 3f, 6);
                    // The disc itself is fully bright. The streamers fade in between 1 and 1.5
                    // radii.
                    float glow = (float)(r < 1 ? 1 : Math.Sqrt(Baumbach(r) / baumbachNorm))
                                 * (r < 1 ? 1f : Mathf.Lerp(1f, streamers, Mathf.Clamp01((r - 1f) * 2f)));
                    // Equal to 1 out to 2.5 radii, then falling linearly to 0 at 4 radii, inside
                    // the texture edge.
                    float falloff = Mathf.Clamp01((4f - r) / 1.5f);
                    smallBuffer[y * n + x] = new Color32(242, 246, 255, ToByte(Mathf.Clamp01(glow * falloff)));
                }
            UploadFrom(Corona, smallBuffer);
        }

        // Coronal brightness at r solar radii (Baumbach's law).
        private static double Baumbach(double r)
            => 0.0532 * Math.Pow(r, -2.5) + 1.425 * Math.Pow(r, -7) + 2.565 * Math.Pow(r, -17);

        // ----- textures -----

        private static double ProceduralAlbedo(double x, double y, double z)
            => SurfaceAlbedo((float)x, (float)y, (float)z) / 0.85;

        // Relative brightness of the procedural surface, clamped to 0.3..1.
        private static float SurfaceAlbedo(float x, float y, float z)
        {
            // Maria as dark blobs.
            float mare = 0f;
            // Each Blob returns 0..1. Taking the max keeps overlapping maria from adding up.
            mare = Mathf.Max(mare, Blob(x, y, -0.33f, 0.47f, 0.27f, 0.23f));   // Mare Imbrium
            mare = Mathf.Max(mare, Blob(x, y, -0.60f, 0.10f, 0.26f, 0.42f));   // Oceanus Procellarum + Mare Nubium
            mare = Mathf.Max(mare, Blob(x, y, 0.22f, 0.43f, 0.17f, 0.15f));    // Mare Serenitatis
            mare = Mathf.Max(mare, Blob(x, y, 0.40f, 0.14f, 0.21f, 0.16f));    // Mare Tranquillitatis
            mare = Mathf.Max(mare, Blob(x, y, 0.77f, 0.30f, 0.09f, 0.11f));    // Mare Crisium
            mare = Mathf.Max(mare, Blob(x, y, 0.62f, -0.13f, 0.12f, 0.17f));   // Mare Fecunditatis
            mare = Mathf.Max(mare, Blob(x, y, 0.40f, -0.27f, 0.09f, 0.09f));   // Mare Nectaris
            mare = Mathf.Max(mare, Blob(x, y, -0.18f, -0.36f, 0.16f, 0.12f));  // Mare Humorum
            mare = Mathf.Max(mare, Blob(x, y, -0.47f, -0.42f, 0.09f, 0.09f));  // Mare Nubium
            mare = Mathf.Max(mare, Blob(x, y, 0.02f, 0.70f, 0.36f, 0.07f) * 0.45f);    // Mare Frigoris (north limb, half seen)
            mare = Mathf.Max(mare, Blob(x, y, 0.05f, 0.18f, 0.10f, 0.08f) * 0.7f);     // Sinus Iridum
            // Noise scales the mare strength by 0.75..1.25.
            mare *= 0.75f + 0.5f * Noise(x * 6f, y * 6f, 3);
            mare *= SmoothStep(-0.05f, 0.2f, z);   // the far limb shows mostly highlands

            // Highlands: brightness varies smoothly.
            float broad = 0.5f * (Noise(x * 9f, y * 9f, 7) - 0.5f);
            // The three highland terms add at most about ±0.055 after the 0.1 weight.
            float fine  = 0.35f * (Noise(x * 22f, y * 22f, 1) - 0.5f);
            float micro = 0.25f * (Noise(x * 55f, y * 55f, 2) - 0.5f);
            // Maria are 38 % darker than the highlands.
            float lambert = 1f - 0.38f * Mathf.Clamp01(mare) + 0.1f * (broad + fine + micro);
            // Two narrow Gaussian spots add up to 0.25 and 0.15 at their centres.
            float bowl = Mathf.Exp(-((x + 0.15f) * (x + 0.15f) + (y + 0.72f) * (y + 0.72f)) / 0.0006f);
            float tycho = Mathf.Exp(-((x + 0.33f) * (x + 0.33f) + (y - 0.18f) * (y - 0.18f)) / 0.0005f);
            lambert = lambert + (0.25f * bowl + 0.15f * tycho);

            // The 0.92 scale is applied before the clamp, so only values above about 1.087 reach
            // the cap of 1.
            return Mathf.Clamp(lambert * 0.92f, 0.3f, 1f);
        }

        /// <summary>
        /// The sample point is shifted by noise of up to ±0.03 and the squared radius by up to
        /// ±0.25, which roughens the edges. The result is 1 while the perturbed r² is at most 0.35
        /// and 0 from 1.5 on.
        /// </summary>
        private static float Blob(float x, float y, float cx, float cy, float rx, float ry)
        {
            float wx = x + 0.06f * (Noise(x * 5f + cx * 7f, y * 5f, 21) - 0.5f);
            float wy = y + 0.06f * (Noise(x * 5f, y * 5f + cy * 7f, 22) - 0.5f);
            float nx = (wx - cx) / rx, ny = (wy - cy) / ry;
            float r2 = nx * nx + ny * ny;
            return 1f - SmoothStep(0.35f, 1.5f, r2 + 0.5f * (Noise(x * 11f + cx * 13f, y * 11f + cy * 13f, 4) - 0.5f));
        }

        // Small value noise with smoothstep interpolation: deterministic, no garbage.
        private static float Noise(float x, float y, int seed)
        {
            // Value noise on the integer grid with smoothstep weights. The result stays within
            // 0..1 because every corner value does.
            int ix = Mathf.FloorToInt(x), iy = Mathf.FloorToInt(y);
            float fx = x - ix, fy = y - iy;
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);
            float a = Hash(ix, iy, seed), b = Hash(ix + 1, iy, seed);
            float c = Hash(ix, iy + 1, seed), d = Hash(ix + 1, iy + 1, seed);
            return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fy);
        }

        /// <summary>
        /// The multiplications are allowed to wrap. The low 24 bits divided by 2^24 - 1 give a
        /// value in 0..1 inclusive.
        /// </summary>
        private static float Hash(int x, int y, int seed)
        {
            unchecked
            {
                uint h = (uint)(x * 374761393 + y * 668265263 + seed * 144665);
                h = (h ^ (h >> 13)) * 1274126177u;
                return ((h ^ (h >> 16)) & 16777215u) / 16777215f;
            }
        }

        /// <summary>
        /// A cubic Hermite step: 0 at edge0, 1 at edge1, with a flat slope at both ends.
        /// </summary>
        private static float SmoothStep(float edge0, float edge1, float x)
        {
            float t = Mathf.Clamp01((x - edge0) / (edge1 - edge0));
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Rounds to the nearest step and clamps, so values outside 0..1 saturate instead of
        /// wrapping.
        /// </summary>
        private static byte ToByte(float value) => (byte)Mathf.Clamp(Mathf.RoundToInt(value * 255f), 0, 255);

        // ----- Unity assets -----

        private static Texture2D CreateTexture(string name, int textureSize, bool linear)
        {
            // Every texture gets mipmaps and trilinear filtering. Clamp wrapping keeps the disc
            // edges from bleeding across the texture border.
            Texture2D t = new Texture2D(textureSize, textureSize, TextureFormat.RGBA32, true, linear)
            {
                name = name,
                filterMode = FilterMode.Trilinear,
                wrapMode = TextureWrapMode.Clamp,
                anisoLevel = 1,
                hideFlags = HideFlags.HideAndDontSave
            };
            return t;
        }

        /// <summary>
        /// pixels must hold exactly side x side entries. The mipmaps are regenerated on every
        /// upload.
        /// </summary>
        private static void UploadFrom(Texture2D texture, Color32[] pixels)
        {
            texture.SetPixels32(pixels);
            texture.Apply(updateMipmaps: true);
        }

        /// <summary>
        /// Object.Destroy has to run on the Unity main thread. The properties are nulled afterwards
        /// so later callers see the textures as absent.
        /// </summary>
        public void Dispose()
        {
            DestroyTexture(Lit); DestroyTexture(LitMask);
            DestroyTexture(Halo); DestroyTexture(SunOccluder); DestroyTexture(Corona);
            Lit = null; LitMask = null;
            Halo = null; SunOccluder = null;
            Corona = null;
        }

        private static void DestroyTexture(Texture2D texture)
        {
            if (texture != null) Object.Destroy(texture);
        }
        private readonly Color32[] smallBuffer;
        private readonly int smallSize;
        private readonly Color32[] occluderBuffer;
        private readonly int occluderSize;
    }

    /// <summary>Linear RGB triple.</summary>
    internal struct Rgb
    {
        public double R, G, B;
        public Rgb(double r, double g, double b) { R = r; G = g; B = b; }
        public static Rgb operator *(Rgb a, double k) => new Rgb(a.R * k, a.G * k, a.B * k);
        public static Rgb operator *(Rgb a, Rgb b) => new Rgb(a.R * b.R, a.G * b.G, a.B * b.B);
        public static Rgb operator +(Rgb a, Rgb b) => new Rgb(a.R + b.R, a.G + b.G, a.B + b.B);
        /// <summary>
        /// Weighted sum of linear RGB with the standard luminance coefficients.
        /// </summary>
        public double Luminance => 0.2126 * R + 0.7152 * G + 0.0722 * B;
        /// <summary>
        /// Applies the exponential to each channel separately.
        /// </summary>
        public static Rgb Exp(Rgb a) => new Rgb(Math.Exp(a.R), Math.Exp(a.G), Math.Exp(a.B));
        public static Rgb Lerp(Rgb a, Rgb b, double t)
            => new Rgb(a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t);
        public override string ToString() => string.Format("({0:0.####}, {1:0.####}, {2:0.####})", R, G, B);
    }
}
