/*
 * Builds the pixel images for a rendered moon on the CPU and uploads them into six Unity textures.
 * The constructor computes each pixel's view-space normal, disc coverage and terminator roughness
 * once. It then fills the albedo, disc and corona textures and blank lit, mask and occluder
 * textures. SetSurface picks the albedo source. UpdateLibration recomputes the albedo and any
 * relief normals on a thread-pool worker and swaps the result in on a later call. UpdateLit and
 * UpdateSunOccluder redraw their textures from the current albedo and normals on every call. All
 * uploads share one scratch buffer, and only the queued ComputeAlbedo runs off the calling thread.
 */
using System;
using System.Threading;
using UnityEngine;

namespace MoonPhases
{
    /// <summary>
    /// Holds the moon's surface textures:
    ///  - <see cref="Albedo"/>: the maria / highland map, with the disc edge in alpha.
    ///  - <see cref="Lit"/>: that albedo shaded by a phase Lambert terminator, terminator
    ///    roughness and limb shading, with the lit area in alpha.
    /// </summary>
    internal sealed class MoonTextures : IDisposable
    {
        /// <summary>
        /// Radius of the moon's disc in texture UV units.
        /// </summary>
        public const float DiscRadiusUv = 0.47f;

        /// <summary>
        /// The constructor creates all six textures through CreateTexture, and Dispose sets them to
        /// null. Disc is white with disc coverage in alpha, and LitMask is white with Lit's alpha.
        /// BuildCorona draws Corona and UpdateSunOccluder draws SunOccluder.
        /// </summary>
        public Texture2D Albedo { get; private set; }
        public Texture2D Disc { get; private set; }
        public Texture2D Lit { get; private set; }
        public Texture2D LitMask { get; private set; }
        public Texture2D SunOccluder { get; private set; }
        public Texture2D Corona { get; private set; }
        public int Size => size;

        /// <summary>
        /// This is the mode left after SetSurface's fallback, so it can read Procedural even when
        /// another mode was requested.
        /// </summary>
        public MoonSurfaceMode Mode => mode;

        /// <summary>
        /// Edge length in pixels. Every per-pixel array below has size * size entries in row-major
        /// order, with index = y * size + x.
        /// </summary>
        readonly int size;
        /// <summary>
        /// Each pixel's view-space unit normal on a sphere facing the viewer (nz points toward the
        /// viewer), plus disc coverage in 0..1. Pixels beyond the rim get the rim normal, so their
        /// nz is 0.
        /// </summary>
        readonly float[] nx, ny, nz, edge;
        /// <summary>
        /// This is the albedo UpdateLit draws. It is replaced whole when a worker result is picked
        /// up and is never edited in place.
        /// </summary>
        float[] albedo;
        /// <summary>
        /// Hand-off slot. The worker fills it with Interlocked.Exchange and UpdateLibration empties
        /// it the same way, so a non-null value means a finished result is waiting.
        /// </summary>
        float[] pendingAlbedo;

        // Relief-perturbed surface normals, refreshed alongside the albedo off the main thread.
        float[] normalX, normalY, normalZ;
        /// <summary>
        /// ComputeAlbedo sets these before it returns, so they are in place before the worker
        /// publishes pendingAlbedo. They are null when no relief normals were wanted, which sends
        /// UpdateLit back to the analytic normals.
        /// </summary>
        float[] pendingNormalX, pendingNormalY, pendingNormalZ;

        LunarSurface surface;
        MoonSurfaceMode mode;
        /// <summary>
        /// Holds the mode as it was when a job was queued, and ComputeAlbedo reads this field
        /// rather than mode. Before any job is queued it holds the enum's default value.
        /// </summary>
        MoonSurfaceMode pendingMode;
        float surfaceLongitudeOffset;
        /// <summary>
        /// True from the moment a job is queued until its result is picked up, so at most one
        /// worker runs at a time.
        /// </summary>
        bool librationJobRunning;
        /// <summary>
        /// The libration the current albedo was built for. NaN forces a recompute on the next
        /// UpdateLibration.
        /// </summary>
        float appliedLibrationLon;
        float appliedLibrationLat;
        /// <summary>
        /// The libration of the queued job, copied to the applied pair when its result is taken.
        /// </summary>
        float pendingLibrationLon;
        float pendingLibrationLat;

        // Per-pixel roughness added to the terminator term so the terminator is ragged.
        readonly float[] roughness;
        /// <summary>
        /// Shared scratch image for every Upload. Each writer fills all of it before uploading, so
        /// nothing carries over from one texture to another.
        /// </summary>
        readonly Color32[] buffer;
        /// <summary>
        /// Backing pixels for LitMask. They are kept apart from buffer because UpdateLit fills both
        /// in the same pass.
        /// </summary>
        readonly Color32[] maskBuffer;

        /// <summary>
        /// Knee leaves values up to 0.22 untouched and squeezes everything above into at most 0.22
        /// + 0.12 = 0.34.
        /// </summary>
        const float KneeStart = 0.22f;
        const float KneeRange = 0.12f;

        /// <summary>
        /// Strength passed to SampleSlope. A value at or below 0.001 turns relief normals off.
        /// </summary>
        float reliefStrength = 1f;

        public MoonTextures(int size)
        {
            this.size = size;
            int count = size * size;
            nx = new float[count];
            ny = new float[count];
            nz = new float[count];
            edge = new float[count];
            albedo = new float[count];
            roughness = new float[count];
            buffer = new Color32[count];

            // One pixel measured in disc-radius units, which keeps the rim antialiasing about one
            // pixel wide at any size. Example: size 256 gives 1 / 120.32 ≈ 0.0083.
            float scale = 1f / (size * DiscRadiusUv);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    int index = y * size + x;
                    // Pixel centre in texture space, from -0.5 to 0.5 around the middle. Dividing
                    // by DiscRadiusUv then puts r = 1 exactly on the rim.
                    float fx = (x + 0.5f) / size - 0.5f;
                    float fy = (y + 0.5f) / size - 0.5f;

                    float rx = fx / DiscRadiusUv;
                    float ry = fy / DiscRadiusUv;
                    float r = Mathf.Sqrt(rx * rx + ry * ry);

                    // Coverage ramps linearly over 1.2 pixels centred on the rim: 0.5 at r = 1, 1
                    // inside and 0 outside. With size 256, r = 0.995 gives about 1 and r = 1.005
                    // about 0.
                    edge[index] = Mathf.Clamp01((1f - r) / (1.2f * scale) + 0.5f);

                    // Outside the disc the direction is clamped to the rim, so ramp pixels with r
                    // slightly above 1 still get an edge-on normal. The Max below keeps the square
                    // root real against rounding.
                    float dx = r > 1f ? rx / r : rx;
                    float dy = r > 1f ? ry / r : ry;
                    nx[index] = dx;
                    ny[index] = dy;
                    nz[index] = Mathf.Sqrt(Mathf.Max(0f, 1f - dx * dx - dy * dy));

                    // Zero-mean roughness from two noise octaves, shared by every phase.
                    roughness[index] = Noise(dx * 12f, dy * 12f, 11) - 0.5f
                        + 0.35f * (Noise(dx * 30f, dy * 30f, 12) - 0.5f);
                }
            }

            // Builds the first procedural albedo with no libration. surface is still null here, so
            // ComputeAlbedo takes the procedural path and leaves the pending normals null.
            albedo = ComputeAlbedo(0f, 0f);

            Albedo = CreateTexture("MoonPhases_Albedo");
            Lit = CreateTexture("MoonPhases_Lit");
            LitMask = CreateTexture("MoonPhases_LitMask");
            // maskBuffer starts all zero, so the first LitMask upload below is fully transparent.
            maskBuffer = new Color32[count];
            SunOccluder = CreateTexture("MoonPhases_SunOccluder");
            Corona = CreateTexture("MoonPhases_Corona");

            for (int i = 0; i < count; i++)
            {
                byte alpha = ToByte(edge[i]);
                byte value = ToByte(albedo[i]);
                buffer[i] = new Color32(value, value, value, alpha);
            }
            Upload(Albedo);

            // BuildCorona reuses buffer, so the albedo has to be uploaded before this call.
            BuildCorona();

            // Plain white disc with the disc edge in alpha.
            Disc = CreateTexture("MoonPhases_Disc");
            for (int i = 0; i < count; i++)
                buffer[i] = new Color32(255, 255, 255, ToByte(edge[i]));
            Upload(Disc);

            // Lit and SunOccluder stay fully transparent until UpdateLit or UpdateSunOccluder
            // runs.
            System.Array.Clear(buffer, 0, buffer.Length);
            Upload(Lit);
            UploadFrom(LitMask, maskBuffer);
            Upload(SunOccluder);
        }

        /// <summary>
        /// Selects the surface source, falling back to the procedural surface when the
        /// catalog surface has no albedo. Returns true when anything changed.
        /// </summary>
        public bool SetSurface(LunarSurface newSurface, MoonSurfaceMode newMode,
            float longitudeOffsetDeg, float relief)
        {
            // Example: asking for a catalog mode with a null surface, or with one whose HasAlbedo
            // is false, stores Procedural instead. If Procedural was already active, the
            // comparison below then sees no mode change.
            if (newMode != MoonSurfaceMode.Procedural && (newSurface == null || !newSurface.HasAlbedo))
                newMode = MoonSurfaceMode.Procedural;

            // The surface is compared by reference and the float settings with Approximately, so
            // tiny float differences do not count as a change.
            bool changed = newMode != mode || newSurface != surface ||
                           !Mathf.Approximately(longitudeOffsetDeg, surfaceLongitudeOffset) ||
                           !Mathf.Approximately(relief, reliefStrength);

            surface = newSurface;
            mode = newMode;
            surfaceLongitudeOffset = longitudeOffsetDeg;
            reliefStrength = relief;
            // Force a libration recompute; a job already running then hands on the marker too.
            if (changed)
                appliedLibrationLon = pendingLibrationLon = float.NaN;

            return changed;
        }

        /// <summary>
        /// Returns true when a newly computed libration surface has been uploaded and should now
        /// be drawn. The albedo computation runs on a worker thread.
        /// </summary>
        public bool UpdateLibration(float longitudeDeg, float latitudeDeg)
        {
            // Takes any finished result and empties the slot in one atomic step, so each result is
            // applied exactly once.
            float[] ready = Interlocked.Exchange(ref pendingAlbedo, null);
            if (ready != null)
            {
                albedo = ready;
                normalX = pendingNormalX; normalY = pendingNormalY; normalZ = pendingNormalZ;
                pendingNormalX = pendingNormalY = pendingNormalZ = null;
                // If SetSurface ran while this job was in flight, pendingLibrationLon is NaN.
                // Copying it here makes the moved test on the next call queue a fresh job with the
                // new settings.
                appliedLibrationLon = pendingLibrationLon;
                appliedLibrationLat = pendingLibrationLat;
                librationJobRunning = false;

                // Rebuilds Albedo in the shared buffer, keeping the disc coverage as alpha. Lit
                // shows the new albedo and normals only after the next UpdateLit.
                for (int i = 0; i < buffer.Length; i++)
                {
                    byte value = ToByte(albedo[i]);
                    buffer[i] = new Color32(value, value, value, ToByte(edge[i]));
                }
                Upload(Albedo);
                return true;
            }

            // Recomputes only after a step of more than 0.5 degrees in either axis. Example: an
            // applied longitude of 3.0 and a request of 3.4 keep the old image, while 3.6 queues a
            // job.
            bool moved = float.IsNaN(appliedLibrationLon)
                         || Mathf.Abs(longitudeDeg - appliedLibrationLon) > 0.5f
                         || Mathf.Abs(latitudeDeg - appliedLibrationLat) > 0.5f;

            // Moves are ignored while a job runs. The check resumes on the call after the result
            // is picked up, measured against the libration that job used.
            if (!librationJobRunning && moved)
            {
                librationJobRunning = true;
                pendingLibrationLon = longitudeDeg;
                pendingLibrationLat = latitudeDeg;
                pendingMode = mode;
                // The lambda captures this call's angles. Its result lands in pendingAlbedo and is
                // picked up by a later UpdateLibration, never by this one.
                ThreadPool.QueueUserWorkItem(_ => { Interlocked.Exchange(ref pendingAlbedo, ComputeAlbedo(longitudeDeg, latitudeDeg)); });
            }

            return false;
        }

        float[] ComputeAlbedo(float longitudeDeg, float latitudeDeg)
        {
            // Mode and surface are read once into locals so the whole image uses one choice. The
            // fallback test repeats the one in SetSurface.
            var currentMode = pendingMode;
            var currentSurface = surface;
            bool useSurface = currentMode != MoonSurfaceMode.Procedural && currentSurface != null && currentSurface.HasAlbedo;

            float[] image = new float[nx.Length];
            bool wantNormals = useSurface && reliefStrength > 0.001f && currentSurface.HasHeight;
            float[] nxOut = wantNormals ? new float[nx.Length] : null;
            float[] nyOut = wantNormals ? new float[nx.Length] : null;
            float[] nzOut = wantNormals ? new float[nx.Length] : null;
            // Libration rotates the view-space normal about the X axis by latitude, then about the
            // Y axis by longitude, giving the surface direction to sample. Example: latitude 0 and
            // longitude 90 give x = nz and z = -nx, so the disc centre samples the point at x = 1.
            float latitudeCos = Mathf.Cos(latitudeDeg * Mathf.Deg2Rad);
            float latitudeSin = Mathf.Sin(latitudeDeg * Mathf.Deg2Rad);
            float longitudeCos = Mathf.Cos(longitudeDeg * Mathf.Deg2Rad);
            float longitudeSin = Mathf.Sin(longitudeDeg * Mathf.Deg2Rad);

            for (int i = 0; i < image.Length; i++)
            {
                // Skip pixels outside the disc.
                if (edge[i] <= 0f) continue;

                float latitudeLY = ny[i] * latitudeCos - nz[i] * latitudeSin;
                float latitudeLZ = ny[i] * latitudeSin + nz[i] * latitudeCos;
                float longitudeLX = nx[i] * longitudeCos + latitudeLZ * longitudeSin;
                float longitudeLZ = -nx[i] * longitudeSin + latitudeLZ * longitudeCos;
                // Catalog samples are clamped to 0.2..1.6, while the procedural path returns
                // 0.3..1. Skipped pixels stay at 0, and so do their normals.
                image[i] = useSurface
                    ? Mathf.Clamp(currentSurface.SampleAlbedo(longitudeLX, latitudeLY, longitudeLZ, surfaceLongitudeOffset), 0.2f, 1.6f)
                    : SurfaceAlbedo(longitudeLX, latitudeLY, longitudeLZ, nz[i]);

                if (wantNormals)
                {
                    currentSurface.SampleSlope(longitudeLX, latitudeLY, longitudeLZ,
                        surfaceLongitudeOffset, reliefStrength, out float sx, out float sy);

                    // Builds an orthonormal tangent frame around the normal. The first tangent
                    // (perpendicularX, 0, perpendicularY) is horizontal; the second
                    // (perpendicularZ, secondaryX, secondaryY) leans toward +Y. Both are unit
                    // length and perpendicular to a unit normal. The 1e-5 floor covers normals
                    // that point straight along Y.
                    float perpendicular = Mathf.Max(1e-5f, Mathf.Sqrt(nz[i] * nz[i] + nx[i] * nx[i]));
                    float perpendicularX = nz[i] / perpendicular;
                    float perpendicularY = -nx[i] / perpendicular;
                    float perpendicularZ = -ny[i] * nx[i] / perpendicular;
                    float secondaryX = perpendicular;
                    float secondaryY = -ny[i] * nz[i] / perpendicular;
                    // Clamping each slope to ±0.8 limits the tilt. With both slopes at 0.8 the
                    // offset has length about 1.13, so the normal leans at most about 48.5
                    // degrees.
                    sx = Mathf.Clamp(sx, -0.8f, 0.8f);
                    sy = Mathf.Clamp(sy, -0.8f, 0.8f);

                    float outX = nx[i] + sx * perpendicularX + sy * perpendicularZ;
                    float outY = ny[i] + sy * secondaryX;
                    float outZ = nz[i] + sx * perpendicularY + sy * secondaryY;
                    // The normal is renormalised because the tangent offsets lengthen it. The
                    // floor avoids dividing by zero.
                    float outLength = 1f / Mathf.Max(1e-5f, Mathf.Sqrt(outX * outX + outY * outY + outZ * outZ));
                    nxOut[i] = outX * outLength;
                    nyOut[i] = outY * outLength;
                    nzOut[i] = outZ * outLength;
                }
            }

            // These are assigned even when null, so a job with no relief clears normals left by an
            // earlier job.
            pendingNormalX = nxOut; pendingNormalY = nyOut; pendingNormalZ = nzOut;
            return image;
        }

        public void UpdateLit(LitDiscParameters p)
        {
            // Sun direction in view space: sin(phase) spread along the 2D screen direction and
            // cos(phase) toward the viewer. Phase 0 lights the whole face and 180 none. Phase 90
            // with the sun to the right gives (1, 0, 0), which lights the right half.
            float phase = p.PhaseAngleDeg * Mathf.Deg2Rad;
            float phaseSin = Mathf.Sin(phase);
            // A zero-length screen direction falls back to the right instead of being normalised.
            Vector2 sun = p.SunDirection2D.sqrMagnitude > 1e-8f ? p.SunDirection2D.normalized : Vector2.right;
            float sunX = phaseSin * sun.x;
            float sunY = phaseSin * sun.y;
            float sunZ = Mathf.Cos(phase);
            // The floor keeps the smoothstep band non-empty, so SmoothStep never divides by zero
            // here.
            float softness = Mathf.Max(0.002f, p.TerminatorSoftness);

            Color coronaHot = new Color(1f, 0.52f, 0.3f);
            Color coronaCool = new Color(0.78f, 0.24f, 0.10f);

            for (int i = 0; i < buffer.Length; i++)
            {
                // Evaluate the Lambert terminator with the *surface* normal where one exists
                // (slope shading from the catalog height field), so surface relief bends the
                // terminator line too; otherwise keep the analytic stand-in normal.
                float terGrain = normalX != null
                    ? normalX[i] * sunX + normalY[i] * sunY + normalZ[i] * sunZ + roughness[i] * softness * 0.6f
                    : nx[i] * sunX + ny[i] * sunY + nz[i] * sunZ + roughness[i] * softness * 0.6f;

                // Lit alpha rises from 0 to 1 across ±softness around the roughened terminator.
                // Example: roughness 0.3 with softness 0.05 shifts the dot product by 0.009.
                float light = SmoothStep(-softness, softness, terGrain);

                float incidence = Mathf.Max(0f, terGrain);
                // Limb factor 2·i / (i + nz), in the form of the Lommel–Seeliger law, capped at 2.
                // A full moon's centre gets 2 / 2.02 ≈ 0.99, while a head-on lit point near the
                // limb approaches 1.96. So the edge does not darken the way a Lambert sphere's
                // does.
                float limb = incidence > 0f ? Mathf.Min(2f, 2f * incidence / (incidence + nz[i] + 0.02f)) : 0f;

                // Example: albedo 1 at the full-moon centre gives 0.495, which Knee later maps to
                // about 0.328, byte 84.
                float intensity = albedo[i] * limb * 0.5f;
                float rr = intensity;
                float gg = intensity;
                float bb = intensity;

                if (p.Eclipse)
                {
                    // Texture-space distance to the earth's shadow centre.
                    float ddx = nx[i] - p.ShadowCenter.x;
                    float ddy = ny[i] - p.ShadowCenter.y;
                    // Distance is in the same disc-radius units as nx and ny, so ShadowCenter,
                    // UmbraRadius and PenumbraRadius must use that scale.
                    float dist = Mathf.Sqrt(ddx * ddx + ddy * ddy);
                    // Shadow depth is 1 inside the umbra radius and falls to 0 at the penumbra
                    // radius, then is smoothstepped. Direct light is what is left, so it is 0
                    // throughout the umbra. The 0.001 floor keeps equal radii from dividing by
                    // zero.
                    float penumbra = 1f - Mathf.Clamp01((dist - p.UmbraRadius) / Mathf.Max(0.001f, p.PenumbraRadius - p.UmbraRadius));
                    penumbra = penumbra * penumbra * (3f - 2f * penumbra);
                    float sunlit = 1f - penumbra;

                    // Fill the umbra, fading out just beyond its edge.
                    float umbraFill = SmoothStep(p.UmbraRadius + 0.10f, p.UmbraRadius - 0.02f, dist);

                    // Cooler and dimmer toward the shadow centre.
                    float umbraMeasure = Mathf.Clamp01(1f - dist / Mathf.Max(0.001f, p.UmbraRadius));
                    // From the umbra edge to its centre, the colour shifts from the hot tint to
                    // the cool one and brightness falls from 0.14 to 0.035 of TotalityBrightness.
                    Color eclipsedColour = Color.Lerp(coronaHot, coronaCool, umbraMeasure)
                        * Mathf.Lerp(0.14f, 0.035f, umbraMeasure) * p.TotalityBrightness;
                    // The 0.35 floor on nz darkens the eclipsed face toward the limb without
                    // letting the rim go black.
                    float eclipsedBase = albedo[i] * 0.5f * Mathf.Max(0.35f, nz[i]);
                    rr = intensity * sunlit + eclipsedBase * eclipsedColour.r * umbraFill;
                    gg = intensity * sunlit + eclipsedBase * eclipsedColour.g * umbraFill;
                    bb = intensity * sunlit + eclipsedBase * eclipsedColour.b * umbraFill;

                    // Tint the ring just outside the umbra.
                    float lightRing = SmoothStep(p.UmbraRadius + 0.18f, p.UmbraRadius + 0.02f, dist) * (1f - umbraFill);
                    // Inside the umbra the (1 - umbraFill) factor cancels the ring. Beyond it, red
                    // drops by up to 30% and blue rises by up to 12%, a band that fades out by
                    // UmbraRadius + 0.18.
                    rr *= 1f - 0.30f * lightRing;
                    gg *= 1f - 0.05f * lightRing;
                    bb *= 1f + 0.12f * lightRing;

                    // Keep the eclipsed face visible on the night side too.
                    light = Mathf.Max(light, umbraFill);
                }

                // Compress highlights.
                rr = Knee(rr);
                gg = Knee(gg);
                bb = Knee(bb);
                // Alpha carries both the lit fraction and the disc coverage. LitMask stores the
                // same alpha under white.
                byte masked = ToByte(light * edge[i]);
                buffer[i] = new Color32(ToByte(rr), ToByte(gg), ToByte(bb), masked);
                maskBuffer[i] = new Color32(255, 255, 255, masked);
            }

            Upload(Lit);
            UploadFrom(LitMask, maskBuffer);
        }

        /// <summary>
        /// Mask of the sun's disc with a soft rim, in the moon's disc coordinates and
        /// limited to the moon's disc.
        /// </summary>
        public void UpdateSunOccluder(Vector2 sunCenter, float sunRadius)
        {
            // sunCenter and sunRadius use disc-radius units like nx and ny. scale makes the
            // photosphere edge ramp about 1.5 pixels wide.
            float scale = 1f / (size * DiscRadiusUv);
            for (int i = 0; i < buffer.Length; i++)
            {
                if (edge[i] <= 0f)
                {
                    buffer[i] = new Color32(0, 0, 0, 0);
                    continue;
                }

                float dx = nx[i] - sunCenter.x;
                float dy = ny[i] - sunCenter.y;
                float distance = Mathf.Sqrt(dx * dx + dy * dy);
                float photosphere = Mathf.Clamp01((sunRadius - distance) / (1.5f * scale) + 0.5f);
                // The rim glow fades from the photosphere edge to twice the radius and is squared
                // so it falls off faster. The mask keeps the larger of the two values.
                float rim = 1f - SmoothStep(sunRadius, sunRadius * 2f, distance);
                rim *= rim;
                float mask = Mathf.Max(photosphere, rim);

                // The colour is near-black, so only the alpha, multiplied by disc coverage, shapes
                // the occluder.
                buffer[i] = new Color32(6, 7, 10, ToByte(mask * edge[i]));
            }

            Upload(SunOccluder);
        }

        void BuildCorona()
        {
            // Noisy rays with a power-law falloff, faded out toward the texture edge.
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float sx = (x + 0.5f) / size - 0.5f;
                    float sy = (y + 0.5f) / size - 0.5f;
                    // r is the distance from the texture centre times 8, so it reaches 4 at the
                    // middle of each edge. Alpha is 1 while r < 1, which is within 0.125 UV of the
                    // centre.
                    float r = Mathf.Sqrt(sx * sx + sy * sy) * 8f;
                    float a = Mathf.Atan2(sy, sx);

                    // Ray strength depends only on the angle, sampling noise along circles of
                    // radius 3 and 9, so streaks run outward from the centre. Its range is
                    // 0.55..1.25.
                    float rays = 0.55f + 0.45f * Noise(Mathf.Cos(a) * 3f + 7f, Mathf.Sin(a) * 3f + 7f, 5)
                               + 0.25f * Noise(Mathf.Cos(a) * 9f + 3f, Mathf.Sin(a) * 9f + 3f, 6);

                    // Example: r = 2 with rays = 1 gives 2^-2.6 ≈ 0.165, alpha byte 42.
                    float falloff = r < 1f ? 1f : Mathf.Pow(r, -2.6f) * rays;
                    // Fades from full strength at r = 2.5 to zero at r = 4.
                    float coronaEdges = Mathf.Clamp01((4f - r) / 1.5f);

                    float alpha = Mathf.Clamp01(falloff * coronaEdges);
                    buffer[y * size + x] = new Color32(242, 246, 255, ToByte(alpha));
                }
            }

            Upload(Corona);
        }

        // Procedural albedo: darker maria patches over brighter highlands, with noise grain.
        static float SurfaceAlbedo(float x, float y, float z, float viewZ)
        {
            // bright collects the strongest maria weight, 0..1, from the elliptical patches. The
            // last two patches are scaled to 0.45 and 0.7 of full strength.
            float bright = 0f;

            bright = Mathf.Max(bright, Blob(x, y, -0.33f, 0.47f, 0.27f, 0.23f));
            bright = Mathf.Max(bright, Blob(x, y, -0.60f, 0.10f, 0.26f, 0.42f));
            bright = Mathf.Max(bright, Blob(x, y, 0.22f, 0.43f, 0.17f, 0.15f));
            bright = Mathf.Max(bright, Blob(x, y, 0.40f, 0.14f, 0.21f, 0.16f));
            bright = Mathf.Max(bright, Blob(x, y, 0.77f, 0.30f, 0.09f, 0.11f));
            bright = Mathf.Max(bright, Blob(x, y, 0.62f, -0.13f, 0.12f, 0.17f));
            bright = Mathf.Max(bright, Blob(x, y, 0.40f, -0.27f, 0.09f, 0.09f));
            bright = Mathf.Max(bright, Blob(x, y, -0.18f, -0.36f, 0.16f, 0.12f));
            bright = Mathf.Max(bright, Blob(x, y, -0.47f, -0.42f, 0.09f, 0.09f));
            bright = Mathf.Max(bright, Blob(x, y, 0.02f, 0.70f, 0.36f, 0.07f) * 0.45f);
            bright = Mathf.Max(bright, Blob(x, y, 0.05f, 0.18f, 0.10f, 0.08f) * 0.7f);

            // Noise varies patch strength by ±25%, and patches fade out as z falls from 0.20 to
            // -0.05, so no maria appear on the far side.
            bright *= 0.75f + 0.5f * Noise(x * 6f, y * 6f, 3);
            bright *= SmoothStep(-0.05f, 0.20f, z);

            // Fine grain from three noise octaves.
            float sponge = 0.50f * (Noise(x * 9f, y * 9f, 7) - 0.5f)
                         + 0.35f * (Noise(x * 22f, y * 22f, 1) - 0.5f)
                         + 0.25f * (Noise(x * 55f, y * 55f, 2) - 0.5f);

            // Full maria weight darkens the value by 0.38. Example: weight 1, no grain, no spots
            // and viewZ 1 give 0.62, times 0.92 = 0.570.
            float value = 1f - 0.38f * Mathf.Clamp01(bright) + 0.10f * sponge;

            // Two small bright spots.
            float fraunhofer1 = Mathf.Exp(
                -((x + 0.15f) * (x + 0.15f) + (y + 0.72f) * (y + 0.72f)) / 0.0006f);
            float fraunhofer2 = Mathf.Exp(
                -((x + 0.33f) * (x + 0.33f) + (y - 0.18f) * (y - 0.18f)) / 0.0005f);
            // Each spot is a narrow Gaussian that falls to 1/e about 0.024 and 0.022 from its
            // centre, the square roots of 0.0006 and 0.0005. At their peaks they add 0.25 and
            // 0.15.
            value += 0.25f * fraunhofer1 + 0.15f * fraunhofer2;

            // Slight brightening toward the limb.
            value += 0.04f * (1f - viewZ);

            // viewZ comes from the unrotated view normal, so the limb brightening stays on the
            // visible rim whatever the libration.
            return Mathf.Clamp(value * 0.92f, 0.3f, 1f);
        }

        /// <summary>
        /// Returns about 1 inside an ellipse centred on (cx, cy) with radii rx and ry, and 0 well
        /// outside it. Example: on the nominal boundary with no noise the squared distance is 1,
        /// which gives about 0.40.
        /// </summary>
        static float Blob(float x, float y, float cx, float cy, float rx, float ry)
        {
            // Noise-displaced sample position so the patch outlines are irregular.
            float px = x + 0.06f * (Noise(x * 5f + cx * 7f, y * 5f, 21) - 0.5f);
            // The offsets reach ±0.03, and the centre terms in the noise inputs give each patch
            // its own warp.
            float py = y + 0.06f * (Noise(x * 5f, y * 5f + cy * 7f, 22) - 0.5f);

            // Blur the patch edge accordingly.
            float dx = (px - cx) / rx;
            float dy = (py - cy) / ry;
            // Squared normalised distance, equal to 1 on the ellipse. The noise added below shifts
            // it by up to ±0.25.
            float dist = dx * dx + dy * dy;

            return 1f - SmoothStep(0.35f, 1.5f, dist + 0.5f * (Noise(x * 11f + cx * 13f, y * 11f + cy * 13f, 4) - 0.5f));
        }

        // 2D value noise with smoothed interpolation, tinted by the seed for distinct layers.
        static float Noise(float x, float y, int seed)
        {
            // The four corner hashes are blended with smoothstep weights, so the result stays in
            // 0..1 and is continuous across cells. FloorToInt places negative inputs in the right
            // cell.
            int x0 = Mathf.FloorToInt(x);
            int y0 = Mathf.FloorToInt(y);
            float fx = x - x0;
            float fy = y - y0;
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);

            float a = Hash(x0, y0, seed);
            float b = Hash(x0 + 1, y0, seed);
            float c = Hash(x0, y0 + 1, seed);
            float d = Hash(x0 + 1, y0 + 1, seed);

            return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fy);
        }

        static float Hash(int x, int y, int seed)
        {
            unchecked
            {
                // The integer arithmetic wraps under unchecked, and the unsigned shifts avoid sign
                // extension. The low 24 bits divided by 2^24 - 1 give a value in 0..1.
                int h = x * 374761393 + y * 668265263 + seed * 144665;
                h = (h ^ (int)((uint)h >> 13)) * 1274126177;
                h = (h ^ (int)((uint)h >> 16));
                return (h & 0x00ffffff) / 16777215f;
            }
        }

        static float SmoothStep(float edge0, float edge1, float x)
        {
            // Also works with edge0 greater than edge1, which reverses the ramp; the eclipse code
            // depends on this.
            float t = Mathf.Clamp01((x - edge0) / (edge1 - edge0));
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Linear up to <see cref="KneeStart"/>, then an exponential roll-off toward
        /// KneeStart + KneeRange.
        /// </summary>
        static float Knee(float value)
        {
            // Continuous with slope 1 at KneeStart. Example: 0.495 maps to about 0.328.
            if (value <= KneeStart) return value;
            return KneeStart + KneeRange * (1f - Mathf.Exp(-(value - KneeStart) / KneeRange));
        }

        static byte ToByte(float value)
        {
            // Rounds to the nearest integer and clamps, so values above 1 give 255 and negative
            // values give 0. Example: 0.2 gives 51.
            return (byte)Mathf.Clamp(Mathf.RoundToInt(value * 255f), 0, 255);
        }

        Texture2D CreateTexture(string name)
        {
            // RGBA32 with a mip chain and linear, non-sRGB sampling. Clamp wrapping keeps the
            // transparent border from bleeding in from the opposite side.
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, true, true)
            {
                name = name,
                filterMode = FilterMode.Trilinear,
                wrapMode = TextureWrapMode.Clamp,
                anisoLevel = 1
            };
            // HideAndDontSave keeps the texture out of saving and out of unused-asset unloading,
            // so it lives until Dispose destroys it.
            texture.hideFlags = HideFlags.HideAndDontSave;
            return texture;
        }

        static void UploadFrom(Texture2D texture, Color32[] pixels)
        {
            texture.SetPixels32(pixels);
            // Keeping the texture readable is what lets later SetPixels32 calls refill it. Mipmaps
            // are rebuilt on every upload.
            texture.Apply(updateMipmaps: true, makeNoLongerReadable: false);
        }

        void Upload(Texture2D texture)
        {
            // buffer has size * size entries, matching the texture's top mip level.
            texture.SetPixels32(buffer);
            texture.Apply(updateMipmaps: true, makeNoLongerReadable: false);
        }

        public void Dispose()
        {
            // Object.Destroy takes effect at the end of the frame, but the properties are cleared
            // right away so callers see null.
            DestroyTexture(Albedo);
            DestroyTexture(Disc);
            DestroyTexture(Lit);
            DestroyTexture(LitMask);
            DestroyTexture(SunOccluder);
            DestroyTexture(Corona);
            Corona = Disc = Lit = LitMask = SunOccluder = Albedo = null;
        }

        static void DestroyTexture(Texture2D texture)
        {
            // Unity's overloaded null check also skips textures that were already destroyed.
            if (texture != null) UnityEngine.Object.Destroy(texture);
        }
    }
}
