using System;

namespace MoonPhases
{
    /// <summary>
    /// Square disc texture of Size x Size pixels, with per-pixel geometry fixed at construction.
    /// Bake only writes radiance once BuildSurface has stored a surface; until then its radiance
    /// pass stops at the first pixel.
    /// </summary>
    internal sealed class MoonDisc
    {
        public int Size { get { return size; } }
        public double LastAdaptation { get; private set; } = 1.0;   // not valid until the first Bake

        // Radius of the disc in UV units; the rest of the square holds the soft edge.
        public const float DiscRadiusUv = 0.47f;

        private const double GreenAlbedoRatio = 0.84;
        private const double SunRadiusRad = 0.0046530477858168825;  // apparent angular radius of the Sun
        /// <summary>
        /// Baked colors are divided by this before sRGB encoding, so display values up to 1.6 still
        /// fit: a value of 0.8 is stored as 0.5, and anything at or above 1.6 saturates.
        /// </summary>
        private const float StoreScale = 1.6f;
        private const double Deg = Math.PI / 180.0;
        private const double MoonRadiusKm = LunarModel.MoonRadiusKm;
        private const double EarthRadiusKm = 6371.0;
        private const int HTable = 256;

        private readonly int size;
        /// <summary>
        /// Every pass iterates only these pixels, so pixels outside the disc and its margin stay
        /// zero in every buffer and in the output.
        /// </summary>
        private readonly int[] discIndex;
        private readonly float[] edge;                       // analytic 1.2-px edge mask
        private readonly float[] sx, sy, sz;                 // sphere unit vectors in the display frame
        private SurfaceState surface;
        private readonly LunarSurface maps;
        private readonly double longitudeOffset;
        private readonly double reliefStrength;
        private readonly Func<double, double, double, double> procedural;

        public MoonDisc(int size, LunarSurface maps, double longitudeOffset, double reliefStrength,
            Func<double, double, double, double> proceduralAlbedo)
        {
            this.size = size;
            this.maps = maps;
            this.longitudeOffset = longitudeOffset;
            this.reliefStrength = reliefStrength;
            procedural = proceduralAlbedo;
            int n = size * size;
            edge = new float[n];
            sx = new float[n]; sy = new float[n]; sz = new float[n];

            // Pixel centers are sampled at (i + 0.5) / size.
            int count = 0;
            float edgeScale = 1f / (size * DiscRadiusUv);   // one texel in disc radii
            for (int yi = 0; yi < size; yi++)
                for (int xi = 0; xi < size; xi++)
                {
                    int idx = yi * size + xi;
                    // Pixel center in disc radii. For example, size 256 and xi 0 gives (0.00195 -
                    // 0.5) / 0.47, about -1.060, just outside the limb.
                    float u = ((xi + 0.5f) / size - 0.5f) / DiscRadiusUv;
                    float v = ((yi + 0.5f) / size - 0.5f) / DiscRadiusUv;
                    float pr = (float)Math.Sqrt(u * u + v * v);
                    // Linear ramp across 1.2 texels: 0.5 exactly on the limb, 1 from 0.6 texel
                    // inside, 0 from 0.6 texel outside.
                    edge[idx] = Clamp01((1f - pr) / (1.2f * edgeScale) + 0.5f);

                    // Sphere surface inside the disc, radially projected onto the limb outside it.
                    float nx = pr > 1f ? u / pr : u;
                    float ny = pr > 1f ? v / pr : v;
                    // Rounding can push this slightly below zero on the limb; the Max below keeps
                    // Sqrt from returning NaN.
                    float nz2 = 1f - nx * nx - ny * ny;
                    sx[idx] = nx; sy[idx] = ny; sz[idx] = (float)Math.Sqrt(Math.Max(0f, nz2));

                    if (pr < 1f + 4f * edgeScale) count++;   // the disc plus a four-texel margin
                }
            discIndex = new int[count];
            int k = 0;
            // This pass selects the pixels counted above; one within float rounding of the margin
            // may fall the other way, so the fill stops at the count and the array keeps what it
            // filled.
            for (int yi = 0; yi < size; yi++)
                for (int xi = 0; xi < size; xi++)
                {
                    float u = ((xi + 0.5f) / size - 0.5f) / DiscRadiusUv;
                    float v = ((yi + 0.5f) / size - 0.5f) / DiscRadiusUv;
                    if (k < count && (float)Math.Sqrt(u * u + v * v) < 1f + 4f * edgeScale)
                        discIndex[k++] = yi * size + xi;
                }
            if (k < count) Array.Resize(ref discIndex, k);
        }

        public bool HasSurface => surface != null;
        /// <summary>
        /// NaN until BuildSurface has run.
        /// </summary>
        public double SurfaceLibrationLon => surface?.LibLon ?? double.NaN;
        public double SurfaceLibrationLat => surface?.LibLat ?? double.NaN;

        /// <summary>The calibration reference: disc-integrated reflectance at a 1.5-deg phase angle; the baked image is relative to it.</summary>
        public static double FullMoonReference
        {
            get
            {
                // A negative value marks "not yet computed", since a real reflectance is positive.
                if (fullMoonReference < 0)
                {
                    HapkeParameters p = HapkeParameters.LrocGlobal;
                    // W gets the same green scaling Bake applies to each pixel, so the baked
                    // reflectance and this reference share one albedo scale.
                    p.W *= GreenAlbedoRatio;
                    fullMoonReference = Hapke.DiscIntegrated(1.5 * Deg, in p, 200) / Math.PI;
                }
                return fullMoonReference;
            }
        }
        private static double fullMoonReference = -1;

        /// <summary>Irradiance of the night side by earthshine, per unit solar irradiance: a 0.2 Earth albedo times the lit
        /// fraction of Earth's disc, scaled by Earth's apparent size. Zero at opposition, where nothing of the sunlit Earth faces the Moon.</summary>
        public static double EarthshineIrradiance(double moonPhaseAngleRad, double moonDistanceKm)
        {
            double sunElongation = Math.PI - moonPhaseAngleRad;
            // Lambert phase function of Earth at phase angle sunElongation. It is 0 at a lunar
            // phase angle of 0 and 1 at pi.
            double earthPhase = (Math.Sin(sunElongation) + (Math.PI - sunElongation) * Math.Cos(sunElongation)) / Math.PI;
            double ratio = EarthRadiusKm / Math.Max(1.0, moonDistanceKm);
            // Example: new Moon at 384400 km gives a ratio of 0.01657 and 0.2 x 1 x 0.01657^2,
            // about 5.5e-5.
            return 0.2 * Math.Max(0.0, earthPhase) * ratio * ratio;
        }

        public static readonly Rgb EarthlightColor = new Rgb(0.88, 1.0, 1.17);

        // ------------------------------------------------------------------
        // Surface pass, rebuilt when the libration changes.

        /// <summary>Rebuilds the per-pixel surface-parameter and observer-facing normal maps.</summary>
        public void BuildSurface(double librationLonDeg, double librationLatDeg)
        {
            int n = size * size;
            float[] W = new float[n], B = new float[n], C = new float[n], Bs0 = new float[n], Hs = new float[n];
            float[] nxs = new float[n], nys = new float[n], nzs = new float[n];

            // The stored normal is the sphere normal, tilted by the terrain slope where height data is available.
            double clLat = Math.Cos(librationLatDeg * Deg), sl = Math.Sin(librationLatDeg * Deg);
            double clLon = Math.Cos(librationLonDeg * Deg), so = Math.Sin(librationLonDeg * Deg);
            float[] bxs = new float[n], bys = new float[n], bzs = new float[n], H0 = new float[n];
            // Without relief, normals stay sphere normals, H0 stays zero and HasRelief false
            // switches terrain shadows off in Bake.
            bool reliefReady = maps != null && maps.HasHeight && reliefStrength > 0;

            HapkeParameters basePars = HapkeParameters.LrocGlobal;
            foreach (int i in discIndex)
            {
                // Display frame -> body frame: latitude libration first, then longitude libration.
                double by = sy[i] * clLat - sz[i] * sl, z1 = sy[i] * sl + sz[i] * clLat;
                double bx = sx[i] * clLon + z1 * so;
                double bz = -sx[i] * so + z1 * clLon;
                bxs[i] = (float)bx; bys[i] = (float)by; bzs[i] = (float)bz;

                LunarSurface.ToLonLat(bx, by, bz, longitudeOffset, out double lon, out double lat);
                HapkeParameters p = basePars;
                if (maps != null && maps.HasAlbedo)           // albedo and photometric parameters from the maps
                {
                    p.W = maps.SingleScatteringAlbedo(lon, lat);
                    maps.Parameters(lon, lat, ref p);
                }
                else
                    p.W = basePars.W * procedural(bx, by, bz);

                // Hs is floored because Bake divides the phase tangent by it.
                W[i] = (float)p.W; B[i] = (float)p.B; C[i] = (float)p.C; Bs0[i] = (float)p.Bs0; Hs[i] = (float)Math.Max(0.001, p.Hs);

                // Normal = sphere normal tilted by the terrain slope, in the display frame.
                double nx = sx[i], ny = sy[i], nz = sz[i];
                if (reliefReady)
                {
                    // Stored in H0 as the start height for the horizon search, in the units of
                    // maps.MaxHeightM.
                    double heightM = maps.Height(lon, lat);
                    double dx, dy;
                    maps.Slope(lon, lat, out dx, out dy);
                    dx *= reliefStrength; dy *= reliefStrength;
                    // Eastward and northward surface tangents, turned into the display frame.
                    double lonAngle = Math.Atan2(bx, bz), lat0 = Math.Asin(Math.Max(-1.0, Math.Min(1.0, by)));
                    BodyToDisc(Math.Cos(lonAngle), 0.0, -Math.Sin(lonAngle), clLat, sl, clLon, so, out double aex, out double aey, out double aez);
                    double tlatX = -Math.Sin(lat0) * Math.Sin(lonAngle), tlatY = Math.Cos(lat0), tlatZ = -Math.Sin(lat0) * Math.Cos(lonAngle);
                    BodyToDisc(tlatX, tlatY, tlatZ, clLat, sl, clLon, so, out double anx, out double any, out double anz);
                    // Subtracting slope times tangent tilts the normal away from rising terrain.
                    // Example: at disc center with zero libration, dx 0.1 gives (-0.1, 0, 1),
                    // normalized to (-0.0995, 0, 0.995).
                    nx = sx[i] - (dx * aex + dy * anx);
                    ny = sy[i] - (dx * aey + dy * any);
                    nz = sz[i] - (dx * aez + dy * anz);
                    double inv = 1.0 / Math.Sqrt(nx * nx + ny * ny + nz * nz);
                    nx *= inv; ny *= inv; nz *= inv;
                    H0[i] = (float)heightM;
                }
                nxs[i] = (float)nx; nys[i] = (float)ny; nzs[i] = (float)nz;
            }

            surface = new SurfaceState { W = W, B = B, C = C, Bs0 = Bs0, Hs = Hs, Nx = nxs, Ny = nys, Nz = nzs,
                Bx = bxs, By = bys, Bz = bzs, H0 = H0, LibLon = librationLonDeg, LibLat = librationLatDeg, HasRelief = reliefReady };
        }

        /// <summary>
        /// Per-pixel arrays of length Size^2; only entries listed in discIndex hold data.
        /// </summary>
        private sealed class SurfaceState
        {
            public float[] W, B, C, Bs0, Hs, Nx, Ny, Nz;
            public float[] Bx, By, Bz;          // local body-frame vector of each pixel
            public float[] H0;                  // terrain height at the pixel
            public double LibLon, LibLat;
            public bool HasRelief;
        }

        // ------------------------------------------------------------------
        // Per-frame bake.

        /// <summary>Body-frame vector -> display frame.</summary>
        private static void BodyToDisc(double bx, double by, double bz,
            double clat, double slat, double clon, double so, out double nx, out double ny, out double nz)
        {
            nx = bx * clon - bz * so;
            double bz2 = bx * so + bz * clon;
            ny = by * clat + bz2 * slat;
            nz = -by * slat + bz2 * clat;
        }

        /// <summary>Display-frame vector to the body frame, the inverse of BodyToDisc.</summary>
        private static void DiscToBody(double x, double y, double z, double cl, double sl, double co, double so,
            out double bx, out double by, out double bz)
        {
            double z1 = y * sl + z * cl;
            bx = x * co + z1 * so;
            by = y * cl - z * sl;
            bz = -x * so + z1 * co;
        }

        /// <summary>Renders the lit disc into RGBA bytes (Size^2 x 4): the visible fraction of the Sun with optional terrain
        /// shadows, Hapke reflectance, eclipse dimming and earthshine, then tone mapping (or a linear scale in linear mode).</summary>
        public void Bake(DiscLighting light, byte[] output)
        {
            SurfaceState s = surface;
            int n = size * size;
            // The phase is capped at 3.1 rad so the half-angle tangent stays finite near 180 deg.
            // At 1.5 deg, g is about 0.0131.
            double phase = light.PhaseAngleRad, cosG = Math.Cos(phase), g = Math.Tan(0.5 * Math.Min(phase, 3.1));
            // Treated as a unit vector, since its dot product with the sphere normal is used as
            // the sine of the Sun's elevation.
            double sunX = light.SunX, sunY = light.SunY, sunZ = light.SunZ;
            double fullRef = FullMoonReference, tone = light.ToneExponent;
            HapkeParameters basePars = HapkeParameters.LrocGlobal;
            var tabSun = new RoughnessTable(phase, cosG, basePars.ThetaBar);
            // Earthlight arrives from the observer's direction, so its roughness table uses phase
            // 0.
            var tabEarth = light.Earthshine > 0 ? new RoughnessTable(0, 1, basePars.ThetaBar) : null;

            // Sun direction in the body frame, for the horizon search.
            double clLat = s != null ? Math.Cos(s.LibLat * Deg) : 1, slLat = s != null ? Math.Sin(s.LibLat * Deg) : 0;
            double clLon = s != null ? Math.Cos(s.LibLon * Deg) : 1, soLon = s != null ? Math.Sin(s.LibLon * Deg) : 0;
            DiscToBody(sunX, sunY, sunZ, clLat, slLat, clLon, soLon, out double sunBodyX, out double sunBodyY, out double sunBodyZ);
            // Terrain shadows need the relief built into the surface.
            bool shadows = light.Shadows && s != null && s.HasRelief;
            double storeInv = 1.0 / StoreScale;

            // Buffers persist between bakes and are reallocated only when the size changes. They
            // are not cleared, so only disc pixels are meaningful.
            float[] visible = Buffer(ref visibleBuffer, n);
            float[] smoothedVisible = Buffer(ref smoothBuffer, n);
            float[] radianceR = Buffer(ref this.radianceR, n);
            float[] radianceG = Buffer(ref this.radianceG, n);
            float[] radianceB = Buffer(ref this.radianceB, n);

            foreach (int i in discIndex)
            {
                double nd = sx[i] * sunX + sy[i] * sunY + sz[i] * sunZ;     // cos(incidence), smooth sphere
                double relElevation = Math.Asin(Math.Max(-1.0, Math.Min(1.0, nd)));
                double horizon = 0.0;
                // Horizons are searched only while the Sun is between 4 deg below and 25 deg above
                // the smooth horizon. Elsewhere horizon stays 0.
                if (s != null && shadows && relElevation > -4.0 * Deg && relElevation < 25.0 * Deg)
                    horizon = HorizonElevation(s, i, sunBodyX, sunBodyY, sunBodyZ, nd);
                // Elevation in solar radii. Example: 0.5 radius above the horizon gives
                // SolarDiscAbove(0.5), about 0.80 of the disc visible.
                visible[i] = (float)SolarDiscAbove((relElevation - horizon) / SunRadiusRad);
            }

            float Visible(int i) => visible[i];
            foreach (int i in discIndex)
            {
                int x = i % size, y = i / size;
                // Binomial 1-2-1 blur, weights summing to 16. Border pixels are copied as they are
                // so no neighbor index leaves the buffer.
                smoothedVisible[i] = x == 0 || y == 0 || x == size - 1 || y == size - 1 ? visible[i]
                    : (visible[i] * 4f + (Visible(i - 1) + Visible(i + 1) + Visible(i - size) + Visible(i + size)) * 2f
                       + Visible(i - size - 1) + Visible(i - size + 1) + Visible(i + size - 1) + Visible(i + size + 1)) / 16f;
            }
            double adaptationSum = 0, adaptationCount = 0;
            foreach (int i in discIndex)
            {
                if (s == null) break;
                double nxi = s.Nx[i], nyi = s.Ny[i], nzi = s.Nz[i];
                // Limb pixels have nz 0; the floor keeps table lookups and mu0/(mu0 + mu) finite.
                double cosi = Math.Max(1e-4, nzi);                          // cosine towards the observer
                double kd = nxi * sunX + nyi * sunY + nzi * sunZ;              // normal-aware incidence
                double sunVisible = smoothedVisible[i];
                double ordinary = s.W[i] * GreenAlbedoRatio;
                double sunlitReflectance = 0.0;
                Rgb rgb;

                // Lit only if some of the Sun is visible and the tilted normal faces it.
                if (sunVisible > 0 && kd > 0)
                {
                    tabSun.Lookup(kd, cosi, out double mu0e, out double mue, out double sh);
                    double phaseTerm = Hapke.DoubleHenyeyGreenstein(cosG, s.B[i], s.C[i]);
                    // Opposition surge: it is the full Bs0 at g 0 and falls off as g grows past
                    // Hs.
                    double opposition = s.Bs0[i] / (1 + g / s.Hs[i]);
                    double mult = HLookup(mu0e, ordinary) * HLookup(mue, ordinary) - 1;
                    sunlitReflectance = ordinary / (4 * Math.PI) * mu0e / (mu0e + mue) * (phaseTerm * (1 + opposition) + mult) * sh;
                }

                // Starting from the visible fraction means the eclipse factor scales only
                // sunlight; earthshine is added afterwards, undimmed.
                rgb = new Rgb(sunVisible, sunVisible, sunVisible);
                if (light.Eclipse != null)
                {
                    // Only a solar-eclipse overlay dims the sunlight itself, by the same factor on every channel.
                    double dx = sx[i] - light.ShadowX, dy = sy[i] - light.ShadowY;
                    // Offset in disc radii times the Moon's radius gives km. Example: 0.5 radii is
                    // about 869 km.
                    rgb *= light.Eclipse.At(Math.Sqrt(dx * dx + dy * dy) * MoonRadiusKm);
                }
                // The division cancels the green scaling: the color factor is (1.131, 1.0, 0.821).
                rgb = ReflectanceColor * (1.0 / GreenAlbedoRatio) * rgb * (sunlitReflectance / fullRef);
                // Adaptation averages only mostly sunlit pixels clear of the soft edge. With none,
                // it defaults to 1.0.
                if (sunVisible > 0.5 && edge[i] > 0.99f)
                {
                    adaptationSum += rgb.Luminance; adaptationCount++;
                }

                if (tabEarth != null)
                {
                    // Earthshine: light arriving from the observer's direction, tinted by the lighting's earthshine color.
                    tabEarth.Lookup(cosi, cosi, out double mu0Em, out double mueM, out double shM);
                    double phaseTerm = Hapke.DoubleHenyeyGreenstein(1, s.B[i], s.C[i]);
                    double earthlitReflectance = ordinary / (4 * Math.PI) * mu0Em / (mu0Em + mueM)
                        * (phaseTerm * (1 + s.Bs0[i]) + HLookup(mu0Em, ordinary) * HLookup(mueM, ordinary) - 1) * shM;
                    rgb += ReflectanceColor * (1.0 / GreenAlbedoRatio) * light.EarthshineColor * (earthlitReflectance * light.Earthshine / fullRef);
                }

                radianceR[i] = (float)rgb.R; radianceG[i] = (float)rgb.G; radianceB[i] = (float)rgb.B;
            }

            double adaptation = adaptationCount > 0 ? adaptationSum / adaptationCount : 1.0;
            LastAdaptation = adaptation;
            // Pixels outside the disc margin end up transparent black.
            Array.Clear(output, 0, output.Length);
            foreach (int i in discIndex)
            {
                var rgb = new Rgb(radianceR[i], radianceG[i], radianceB[i]);
                // Linear mode halves the radiance and skips both adaptation and AdaptedWhite.
                Rgb display = light.LinearOutput ? rgb * 0.5
                    : ToneMap.ApplyLocal(rgb * AdaptedWhite, adaptation, tone);
                // Alpha reaches 1 once a quarter of the Sun is visible and never drops below
                // DarkSideOpacity before the edge mask. Example: 0.1 visible gives 0.4.
                double alpha = Math.Max(Math.Min(1.0, smoothedVisible[i] * 4.0), light.DarkSideOpacity) * edge[i];
                int o = i * 4;
                output[o]     = EncodeSrgb(display.R * storeInv);
                output[o + 1] = EncodeSrgb(display.G * storeInv);
                output[o + 2] = EncodeSrgb(display.B * storeInv);
                output[o + 3] = (byte)Math.Max(0, Math.Min(255, (int)(alpha * 255.0 + 0.5)));
            }
        }

        private static float[] Buffer(ref float[] buffer, int count)
        {
            if (buffer == null || buffer.Length != count) buffer = new float[count];
            return buffer;
        }

        private float[] visibleBuffer, smoothBuffer, radianceR, radianceG, radianceB;

        /// <summary>The scale the baked colors are divided by before encoding.</summary>
        public static float StoredScale => StoreScale;

        /// <summary>
        /// Horizon elevation in radians toward the Sun's azimuth. lb* is the Sun in the body frame,
        /// and sinElevation is its dot product with the pixel vector.
        /// </summary>
        private double HorizonElevation(SurfaceState s, int i, double lbx, double lby, double lbz, double sinElevation)
        {
            double vx = s.Bx[i], vy = s.By[i], vz = s.Bz[i];
            // Removing the vertical part leaves the horizontal direction toward the Sun.
            double sx = lbx - sinElevation * vx, sy = lby - sinElevation * vy, sz = lbz - sinElevation * vz;
            double mag = Math.Sqrt(sx * sx + sy * sy + sz * sz);
            // -1 rad lies below any elevation at which this search runs.
            if (mag < 1e-9) return -1.0;        // the Sun is at the zenith: no horizon direction exists
            sx /= mag; sy /= mag; sz /= mag;

            const double moonR = MoonRadiusKm * 1000.0;
            // Steps are at least 500 m and at most half a height pixel apart.
            double stepM = Math.Max(500.0, maps.HeightPixelM * 0.5);
            double h0 = s.H0[i];
            // The search starts from a slightly lowered horizon; the march stops once no terrain can rise above it.
            const double maxTanAhead = -0.2;
            // The horizon starts at -0.2 rad, a tangent of about -0.203.
            double tanAhead = Math.Tan(maxTanAhead);
            double range = maps.MaxHeightM - h0;
            // The march starts 1.5 height pixels out, which skips the pixel's own cell, and ends
            // at 100 km.
            for (double dist = maps.HeightPixelM * 1.5; dist <= 100000.0; dist += stepM)
            {
                // Drop of the curved surface below the tangent plane. At 10 km that is 1e8 /
                // 3.47e6, about 28.8 m.
                double sagittaM = dist * dist / (2.0 * moonR);
                if (range - sagittaM <= tanAhead * dist) break;
                double ang = dist / moonR, cos = Math.Cos(ang), sin = Math.Sin(ang);
                double tx = vx * cos + sx * sin, ty = vy * cos + sy * sin, tz = vz * cos + sz * sin;
                LunarSurface.ToLonLat(tx, ty, tz, longitudeOffset, out double lon, out double lat);
                double tanElev = (maps.Height(lon, lat) - h0 - sagittaM) / dist;
                if (tanElev > tanAhead) tanAhead = tanElev;
            }
            return Math.Atan(tanAhead);
        }

        // ------------------------------------------------------------------
        // Visible solar fraction and lookup tables.

        /// <summary>Visible fraction of the solar disc with its center x solar radii above the horizon: 0 fully set, 1 fully risen.</summary>
        public static double SolarDiscAbove(double x)
        {
            if (x >= 1.0) return 1.0;
            if (x <= -1.0) return 0.0;
            // Circular-segment area fraction; x 0 gives 0.5.
            double segment = (Math.Acos(x) - x * Math.Sqrt(Math.Max(0.0, 1.0 - x * x))) / Math.PI;
            return 1.0 - segment;
        }

        // Chandrasekhar H function over 256 cosines and 64 albedos up to 0.8.
        private static float[] BuildHTable()
        {
            var t = new float[HTable * 64];
            for (int i = 0; i < 64; i++)
            {
                // Rows span albedo 0 to 0.8 in 63 steps; columns span cosines j/255.
                double w = i / 63.0 * 0.8;
                for (int j = 0; j < HTable; j++) t[i * HTable + j] = (float)Hapke.H(j / 255.0, w);
            }
            return t;
        }
        private static readonly float[] hTable = BuildHTable();

        private static double HLookup(double x, double w)
        {
            // Albedos above 0.8 read the 0.8 row. The index caps keep i + 1 and wi + 1 inside the
            // table.
            double fx = Math.Max(0, Math.Min(1, x)) * 255.0, fwi = Math.Max(0, Math.Min(0.8, w)) / 0.8 * 63.0;
            int i = Math.Min(HTable - 2, (int)fx), wi = Math.Min(62, (int)fwi);
            double tx = fx - i, tw = fwi - wi;
            double a = hTable[wi * HTable + i] * (1 - tx) + hTable[wi * HTable + i + 1] * tx;
            double b = hTable[(wi + 1) * HTable + i] * (1 - tx) + hTable[(wi + 1) * HTable + i + 1] * tx;
            return a * (1 - tw) + b * tw;
        }

        private static float Clamp01(float v)
        {
            if (v < 0f) return 0f;
            if (v > 1f) return 1f;
            return v;
        }

        private static byte[] BuildSrgbLut()
        {
            var lut = new byte[4096];
            for (int i = 0; i < 4096; i++)
            {
                double lin = i / 4095.0;
                double srgb = lin <= 0.0031308 ? 12.92 * lin : 1.055 * Math.Pow(lin, 1.0 / 2.4) - 0.055;
                lut[i] = (byte)Math.Max(0, Math.Min(255, (int)(srgb * 255.0 + 0.5)));
            }
            return lut;
        }

        private static byte EncodeSrgb(double linear)
        {
            // Linear values are clamped to 0..1 and quantized to 1/4095 before the table lookup.
            int i = (int)(Math.Max(0.0, Math.Min(1.0, linear)) * 4095.0 + 0.5);
            return srgbLut[i];
        }

        /// <summary>Hapke roughness terms (effective cosines and shadowing) for one phase angle over a 96 x 96 grid of
        /// incidence and emission cosines, read bilinearly.</summary>
        private sealed class RoughnessTable
        {
            private const int N = 96;
            private readonly float[] mu0e = new float[N * N], mue = new float[N * N], shadow = new float[N * N];

            public RoughnessTable(double g, double cosG, double thetaBar)
            {
                for (int a = 0; a < N; a++)
                {
                    // Cosines are floored at 1e-4, as in Bake.
                    double u0 = Math.Max(1e-4, a / (N - 1.0));
                    for (int b = 0; b < N; b++)
                    {
                        double u = Math.Max(1e-4, b / (N - 1.0));
                        double psi = Hapke.Azimuth(u0, u, cosG);
                        Hapke.Roughness(u0, u, psi, thetaBar, out double e0, out double e1, out double sh);
                        mu0e[a * N + b] = (float)e0; mue[a * N + b] = (float)e1; shadow[a * N + b] = (float)sh;
                    }
                }
            }

            public void Lookup(double m0, double m, out double e0, out double e1, out double sh)
            {
                // The first argument indexes incidence rows and the second emission columns. Both
                // are clamped to 0..1.
                double fa = Math.Max(0, Math.Min(1, m0)) * (N - 1), fb = Math.Max(0, Math.Min(1, m)) * (N - 1);
                int a = Math.Min(N - 2, (int)fa), b = Math.Min(N - 2, (int)fb);
                double ta = fa - a, tb = fb - b;
                int i00 = a * N + b, i01 = i00 + 1, i10 = i00 + N, i11 = i10 + 1;
                double Bilinear(float[] t) => (t[i00] * (1 - tb) + t[i01] * tb) * (1 - ta) + (t[i10] * (1 - tb) + t[i11] * tb) * ta;
                e0 = Bilinear(mu0e); e1 = Bilinear(mue); sh = Bilinear(shadow);
            }
        }

        public static readonly Rgb ReflectanceColor = new Rgb(0.95, 0.84, 0.69);

        /// <summary>
        /// Static fields initialize in textual order, so ReflectanceColor must stay above this
        /// line.
        /// </summary>
        public static readonly Rgb AdaptedWhite = ToneMap.AdaptationFactor(ReflectanceColor * Atmosphere.Transmittance(90));

        /// <summary>
        /// Initialized before any Bake call, since static initializers run before the type is first
        /// used.
        /// </summary>
        private static readonly byte[] srgbLut = BuildSrgbLut();
    }
}
