/*
 * Models the Moon from a time in days. Four orbital phases, scaled by the synodic period, feed a
 * Kepler solution, elongation and latitude, then geocentric eclipse geometry and brightness.
 * ApplySolarObserver then shifts the solar geometry toward a surface observer. It uses a parallax
 * found by golden-section search once per lunation and stored on the shared LunarSettings, so
 * Calculate can write to the settings object. FindEclipses steps through half-lunations, minimises
 * separation near each syzygy and bisects for contact times.
 */
using System;

namespace MoonPhases
{
    /// <summary>Rate and orbit controls for the lunar model.</summary>
    internal sealed class LunarSettings
    {
        // Cached results of minimising the Sun-Earth-Moon separation as
        // seen from the surface. They depend only on the lunation in progress.
        internal double CachedParallaxE, CachedParallaxB, CachedObserverDistanceKm,
            CachedPeakMagnitude;

        // Any synodic period preserves the real relationship between the lunar
        // rates. This keeps the orbital state continuous if the slider moves.
        public double TimeScale { get { return SynodicPeriodDays / LunarModel.EarthSynodicMonth; } }
        /// <summary>
        /// Each period is the Earth value times TimeScale; a SynodicPeriodDays of 14.765294 halves
        /// them all, so the sidereal period becomes about 13.66 days.
        /// </summary>
        public double SiderealPeriodDays { get { return LunarModel.EarthSiderealMonth * TimeScale; } }
        public double DraconicPeriodDays { get { return LunarModel.EarthDraconicMonth * TimeScale; } }
        public double AnomalisticPeriodDays { get { return LunarModel.EarthAnomalisticMonth * TimeScale; } }

        /// <summary>
        /// Divides time in Phase01, TimeScale and the lunation index, so it must be non-zero.
        /// </summary>
        public double SynodicPeriodDays = LunarModel.EarthSynodicMonth;
        public double InclinationDeg = LunarModel.EarthInclinationDeg;
        public bool EllipticalOrbit = true;
        public bool DistanceVariation = true;
        public bool OrbitalInclination = true;

        /// <summary>Conservative refraction and solar-limb allowance.</summary>
        public double UmbraEnlargement = 1.02;

        /// <summary>
        /// Key for the Cached* fields. long.MinValue never equals a rounded lunation index in
        /// practice, so the first call fills the cache. Only the index is compared, so the fields
        /// are rebuilt only when it changes.
        /// </summary>
        internal long CachedLunation = long.MinValue;
    }

    /// <summary>
    /// Filled first by CalculateGeocentric; ApplySolarObserver then rewrites the observer and solar
    /// fields.
    /// </summary>
    internal struct LunarState
    {
        /// <summary>
        /// Lies in (-180, 180] and is negative in the days before new Moon.
        /// </summary>
        public double SignedElongationDeg
        {
            get { return LunarModel.Wrap180(ElongationDeg); }
        }

        public double AstroTimeDays;
        public double SynodicPhase01;
        public double SiderealPhase01;
        public double DraconicPhase01;
        public double AnomalisticPhase01;

        public double MeanAnomalyRad;
        public double EccentricAnomalyRad;
        public double TrueAnomalyRad;

        // Mean corrections visible from Earth - NOT axial libration.
        public double EquationOfCenterDeg;
        public double ElongationDeg;
        public double LibrationLongitudeDeg
        {
            get { return -EquationOfCenterDeg; }
        }

        public double ArgumentOfLatitudeDeg;
        public double LunarLatitudeDeg;
        /// <summary>
        /// Peaks at ±6.68 when the argument of latitude is 90° or 270°.
        /// </summary>
        public double LibrationLatitudeDeg
        {
            get { return 6.68 *
                Math.Sin(ArgumentOfLatitudeDeg * Math.PI / 180.0); }
        }

        public double MoonDistanceKm;
        public double MoonAngularRadiusDeg;
        public double SunAngularRadiusDeg;
        public double SunMoonSeparationDeg;
        public double PhaseAngleDeg;
        public double IlluminatedFraction;
        public bool IsWaxing;
        public double RelativeBrightness;
        public double EarthshineFactor01;

        // The celestial problem seen from the local observer rather than
        // from the point of the globe chosen as the clock's origin.
        public double ObserverOffsetE;
        public double ObserverOffsetB;
        public double ObserverMoonRadiusDeg;
        public double SolarSeparationDeg;
        /// <summary>
        /// Fraction of the Sun's disc area covered, from 0 to 1; SolarMagnitude instead measures
        /// covered diameter.
        /// </summary>
        public double SolarObscuration01;
        public double SolarMagnitude;
        // The largest solar obscuration this lunation can produce for the
        // observer; the progress of an eclipse is measured against it.
        public double SolarPeakMagnitude;
        public EclipseKind SolarEclipse;

        /// <summary>
        /// Angular distance from the Moon to the antisolar point, where the Earth's shadow is
        /// centred.
        /// </summary>
        public double ShadowSeparationDeg;
        public double UmbraRadiusDeg, PenumbraRadiusDeg;
        public double PenumbralMagnitude, UmbralMagnitude;
        public double PenumbralCoverage01, UmbralCoverage01;
        public EclipseKind LunarEclipse;
        public double LunarEclipseDimming01;
    }

    internal static class LunarModel
    {
        // Canonical Earth values. Angular quantities are in degrees.
        public const double EarthSynodicMonth = 29.530588;
        public const double EarthSiderealMonth = 27.321661;
        public const double EarthDraconicMonth = 27.212221;
        public const double EarthAnomalisticMonth = 27.554550;
        public const double EarthInclinationDeg = 5.145;
        public const double Eccentricity = 0.0549;
        public const double SemiMajorAxisKm = 384400.0;
        public static readonly double MeanMoonAngularRadiusDeg =
            Math.Asin(1737.4 / SemiMajorAxisKm) / (Math.PI / 180.0);
        public const double MoonRadiusKm = 1737.4;
        public const double PlanetRadiusKm = 6378.14;
        public const double SunAngularRadiusDeg = 0.26656;
        public const double SunParallaxDeg = 0.0024428;

        /// <summary>
        /// Phase offsets at time zero, added to time/period inside Phase01.
        /// </summary>
        public const double AnomalisticEpoch01 = 0.5599166666666666;
        public const double DraconicEpoch01 = 0.44643611111111114;
        public const double SiderealEpoch01 = 0.7930277777777778;

        /// <summary>
        /// The geocentric pass must come first, since the observer step reads its elongation,
        /// latitude and distance.
        /// </summary>
        public static LunarState Calculate(double astroTimeDays, LunarSettings settings)
        {
            LunarState state = CalculateGeocentric(astroTimeDays, settings);
            ApplySolarObserver(ref state, settings);
            return state;
        }

        private static LunarState CalculateGeocentric(double astroTimeDays, LunarSettings settings)
        {
            LunarState s = new LunarState();
            s.AstroTimeDays = astroTimeDays;
            // With a zero epoch, synodic phase is 0 at time zero and at every multiple of the
            // period; FindEclipses relies on this to place new Moons.
            s.SynodicPhase01 = Phase01(astroTimeDays,
                settings.SynodicPeriodDays, 0.0);
            s.SiderealPhase01 = Phase01(astroTimeDays,
                settings.SiderealPeriodDays, SiderealEpoch01);
            s.DraconicPhase01 = Phase01(astroTimeDays,
                settings.DraconicPeriodDays, DraconicEpoch01);
            s.AnomalisticPhase01 = Phase01(astroTimeDays,
                settings.AnomalisticPeriodDays, AnomalisticEpoch01);

            double meanAnomaly = s.AnomalisticPhase01 * 2.0 * Math.PI;
            double eccentricAnomaly = meanAnomaly;
            double trueAnomaly = meanAnomaly;
            double distanceKm = SemiMajorAxisKm;
            // When the orbit is elliptical, Kepler gives the anomalies. When it is not but
            // distance still varies, the mean anomaly drives the same distance formula. Either way
            // the distance then spans 363296.44 to 405503.56 km.
            if (settings.EllipticalOrbit)
            {
                eccentricAnomaly = SolveKepler(meanAnomaly, Eccentricity);
                trueAnomaly = 2.0 * Math.Atan2(
                    Math.Sqrt(1.0 + Eccentricity) * Math.Sin(eccentricAnomaly / 2.0),
                    Math.Sqrt(1.0 - Eccentricity) * Math.Cos(eccentricAnomaly / 2.0));
                if (settings.DistanceVariation)
                    distanceKm = SemiMajorAxisKm *
                        (1.0 - Eccentricity * Math.Cos(eccentricAnomaly));
            }
            else if (settings.DistanceVariation)
            {
                distanceKm = SemiMajorAxisKm *
                    (1.0 - Eccentricity * Math.Cos(meanAnomaly));
            }

            s.MeanAnomalyRad = meanAnomaly;
            s.EccentricAnomalyRad = eccentricAnomaly;
            s.TrueAnomalyRad = trueAnomaly;
            // Zero when the orbit is circular, because the true anomaly then equals the mean
            // anomaly.
            s.EquationOfCenterDeg = Wrap180((trueAnomaly - meanAnomaly) /
                (Math.PI / 180.0));
            // For example, a synodic phase of 0.25 with a +3° equation of centre gives 93°.
            s.ElongationDeg = Wrap360(s.SynodicPhase01 * 360.0 + s.EquationOfCenterDeg);
            s.ArgumentOfLatitudeDeg = Wrap360(s.DraconicPhase01 * 360.0 + s.EquationOfCenterDeg);
            // This is asin(sin i · sin u); with i=5.145 and u=90 it gives 5.145. The result is
            // zero when inclination is switched off.
            s.LunarLatitudeDeg = settings.OrbitalInclination ? Math.Asin(Math.Sin(
                settings.InclinationDeg * (Math.PI / 180.0)) * Math.Sin(
                s.ArgumentOfLatitudeDeg * (Math.PI / 180.0))) / (Math.PI / 180.0) : 0.0;
            s.MoonDistanceKm = distanceKm;
            s.MoonAngularRadiusDeg = Math.Asin(MoonRadiusKm / distanceKm) / (Math.PI / 180.0);
            s.SunAngularRadiusDeg = SunAngularRadiusDeg;

            // Angular Sun-Moon distance.
            double cosSeparation = Math.Cos(s.ElongationDeg * (Math.PI / 180.0)) *
                Math.Cos(s.LunarLatitudeDeg * (Math.PI / 180.0));
            // The clamp keeps rounding just past ±1 from turning Acos into NaN.
            s.SunMoonSeparationDeg = Math.Acos(Clamp(cosSeparation, -1.0, 1.0)) /
                (Math.PI / 180.0);
            // Treats the Sun as infinitely far, so the phase angle is the supplement of the
            // separation.
            s.PhaseAngleDeg = 180.0 - s.SunMoonSeparationDeg;
            // Gives 0.5 at a 90° separation and 1 at 180°.
            s.IlluminatedFraction = (1.0 - cosSeparation) / 2.0;
            s.IsWaxing = s.ElongationDeg < 180.0;
            // Geocentric starting values for the observer offsets; ApplySolarObserver replaces
            // them near new Moon.
            s.ObserverOffsetE = s.SignedElongationDeg;
            s.ObserverOffsetB = s.LunarLatitudeDeg;
            s.ObserverMoonRadiusDeg = s.MoonAngularRadiusDeg;

            // Fills the geocentric solar fields; the search in ApplySolarObserver calls
            // CalculateGeocentric and so works from these.
            ComputeSolar(ref s);

            double planetAngularRadiusDeg = Math.Asin(PlanetRadiusKm / distanceKm) /
                (Math.PI / 180.0);
            s.ShadowSeparationDeg = 180.0 - s.SunMoonSeparationDeg;
            // At 384400 km the Earth spans about 0.9507°, which gives an umbra of about 0.700° and
            // a penumbra of about 1.244° after the 1.02 factor.
            s.UmbraRadiusDeg = settings.UmbraEnlargement *
                (planetAngularRadiusDeg + SunParallaxDeg - s.SunAngularRadiusDeg);
            s.PenumbraRadiusDeg = settings.UmbraEnlargement *
                (planetAngularRadiusDeg + SunParallaxDeg + s.SunAngularRadiusDeg);
            // Coverage values are fractions of the Moon's disc area.
            double moonArea = Math.PI * s.MoonAngularRadiusDeg * s.MoonAngularRadiusDeg;
            s.UmbralCoverage01 = CircleOverlapArea(s.MoonAngularRadiusDeg,
                s.UmbraRadiusDeg, s.ShadowSeparationDeg) / moonArea;
            s.PenumbralCoverage01 = CircleOverlapArea(s.MoonAngularRadiusDeg,
                s.PenumbraRadiusDeg, s.ShadowSeparationDeg) / moonArea;
            // Fraction of the Moon's diameter inside the shadow. Unlike SolarMagnitude it is not
            // clamped, so it goes negative outside the shadow.
            s.UmbralMagnitude = (s.UmbraRadiusDeg + s.MoonAngularRadiusDeg -
                s.ShadowSeparationDeg) / (2.0 * s.MoonAngularRadiusDeg);
            s.PenumbralMagnitude = (s.PenumbraRadiusDeg + s.MoonAngularRadiusDeg -
                s.ShadowSeparationDeg) / (2.0 * s.MoonAngularRadiusDeg);
            s.LunarEclipse = ClassifyLunar(s.ShadowSeparationDeg,
                s.MoonAngularRadiusDeg, s.UmbraRadiusDeg, s.PenumbraRadiusDeg);
            // Penumbra-only area dims by half and umbral area by 97%. Penumbral coverage 1 with
            // umbral 0.4 gives 0.6·0.5 + 0.4·0.97 = 0.688.
            double penumbralDimming = Math.Max(0.0, s.PenumbralCoverage01 - s.UmbralCoverage01);
            s.LunarEclipseDimming01 = Clamp(penumbralDimming * 0.50 +
                s.UmbralCoverage01 * 0.97, 0.0, 1.0);

            // Phase-dependent photometry in magnitudes, scaled by distance.
            double alpha = s.PhaseAngleDeg;
            // Phase term in magnitudes. At α=0 it is 0; at α=90 it is 2.34 + 0.262 = 2.602, a
            // brightness factor of about 0.091 at mean distance.
            double phase = 0.026 * alpha + 4.0e-9 * Math.Pow(alpha, 4.0);
            double distanceRatio = SemiMajorAxisKm / distanceKm;
            // The magnitude term is scaled by the inverse square of distance relative to the
            // semi-major axis, then by the part left undimmed by a lunar eclipse.
            s.RelativeBrightness = Math.Pow(10.0, -0.4 * phase) *
                (distanceRatio * distanceRatio) * (1.0 - s.LunarEclipseDimming01);
            // Earthshine is 1 at new Moon and falls to 0 at full.
            s.EarthshineFactor01 = Math.Pow(1.0 - s.IlluminatedFraction, 2.0);

            return s;
        }

        /// <summary>The Sun seen from the observer.</summary>
        private static void ComputeSolar(ref LunarState s)
        {
            // The same cosine rule as the geocentric separation, applied to the observer offsets.
            double cos = Math.Cos(s.ObserverOffsetE * (Math.PI / 180.0)) *
                Math.Cos(s.ObserverOffsetB * (Math.PI / 180.0));
            s.SolarSeparationDeg = Math.Acos(Clamp(cos, -1.0, 1.0)) / (Math.PI / 180.0);

            double sunRadius = s.SunAngularRadiusDeg;
            double moonRadius = s.ObserverMoonRadiusDeg;
            s.SolarObscuration01 = CircleOverlapArea(sunRadius, moonRadius,
                s.SolarSeparationDeg) / (Math.PI * sunRadius * sunRadius);
            s.SolarMagnitude = Math.Max(0.0,
                (sunRadius + moonRadius - s.SolarSeparationDeg) / (2.0 * sunRadius));
            // Starts equal to the current magnitude; ApplySolarObserver overwrites it with the
            // cached lunation peak when its weight is positive.
            s.SolarPeakMagnitude = s.SolarMagnitude;
            s.SolarEclipse = ClassifySolar(s.SolarSeparationDeg, sunRadius, moonRadius);
        }

        /// <summary>
        /// Adds the observer's few-thousand-kilometre displacement.
        /// </summary>
        private static void ApplySolarObserver(ref LunarState s, LunarSettings settings)
        {
            double elongation = s.SignedElongationDeg;
            // A new Moon only produces a local eclipse close to a node. Away
            // from that requirement, all cached parallax work is skipped.
            double weight = 1.0 - LunarModel.SmoothStep(4.0, 16.0, Math.Abs(elongation));
            // The weight is 1 within 4° of new Moon and fades to 0 at 16°; at 10° it is 0.5. At
            // zero the geocentric solar values stand, and the peak equals the current magnitude.
            if (weight <= 0.0) return;

            // Index of the nearest mean new Moon; 44 days with a 29.53-day period gives 1.49,
            // which rounds to 1.
            long lunation = (long)Math.Round(s.AstroTimeDays / settings.SynodicPeriodDays);
            if (settings.CachedLunation != lunation)
            {
                // Searches ±3% of the period around the mean new Moon, about ±0.886 days for
                // Earth.
                double syzygy = lunation * settings.SynodicPeriodDays;
                double halfWindow = 0.03 * settings.SynodicPeriodDays;
                double low = syzygy - halfWindow;
                double high = syzygy + halfWindow;
                const double inverseGolden = 0.6180339887498949;
                // Each pass keeps 0.618 of the bracket, so 60 passes shrink it by about 3e-13.
                // Both probes are evaluated afresh each pass.
                for (int i = 0; i < 60; i++)
                {
                    double left = high - inverseGolden * (high - low);
                    double right = low + inverseGolden * (high - low);
                    if (CalculateGeocentric(left, settings).SunMoonSeparationDeg <
                        CalculateGeocentric(right, settings).SunMoonSeparationDeg) high = right;
                    else low = left;
                }

                LunarState syzygyState = CalculateGeocentric((low + high) / 2.0, settings);
                double e = syzygyState.SignedElongationDeg;
                double b = syzygyState.LunarLatitudeDeg;
                // Closest geocentric approach, treating elongation and latitude as flat offsets.
                double closest = Math.Sqrt(e * e + b * b);
                double angularPlanetRadius = Math.Asin(PlanetRadiusKm /
                    syzygyState.MoonDistanceKm) / (Math.PI / 180.0);
                // The parallax shift points back toward zero separation and is capped at the
                // Earth's angular radius. With closest 0.5° and radius 0.95° the factor is 1 and
                // the shift cancels the offset; with closest 2° the factor is 0.475.
                double applied = Math.Min(closest, angularPlanetRadius);
                double factor = closest > 1e-9 ? applied / closest : 0.0;
                settings.CachedParallaxE = -e * factor;
                settings.CachedParallaxB = -b * factor;

                // The observer is a full Earth radius nearer the Moon when no shift is needed, and
                // no nearer at the full shift; h=0.6 gives 0.8·6378.14 ≈ 5102.5 km.
                double horizontal = angularPlanetRadius > 0.0 ?
                    Math.Min(1.0, applied / angularPlanetRadius) : 1.0;
                settings.CachedObserverDistanceKm = PlanetRadiusKm *
                    Math.Sqrt(Math.Max(0.0,
                        1.0 - horizontal * horizontal));

                // Separation left after the parallax shift, used for the peak magnitude.
                double p = Math.Sqrt((e + settings.CachedParallaxE) *
                    (e + settings.CachedParallaxE) +
                    (b + settings.CachedParallaxB) *
                    (b + settings.CachedParallaxB));
                double moonFromObserverKm = syzygyState.MoonDistanceKm -
                    settings.CachedObserverDistanceKm;
                double elevatedMoonRadius = Math.Asin(MoonRadiusKm /
                    moonFromObserverKm) / (Math.PI / 180.0);
                // Same formula as SolarMagnitude, using the nearer observer's larger Moon radius
                // and the constant Sun radius.
                settings.CachedPeakMagnitude = Math.Max(0.0,
                    (SunAngularRadiusDeg + elevatedMoonRadius - p) /
                    (2.0 * SunAngularRadiusDeg));
                settings.CachedLunation = lunation;
            }

            // Shift and Moon radius are blended by the weight, so both fade in between 16° and 4°
            // of elongation.
            s.ObserverOffsetE = elongation + settings.CachedParallaxE * weight;
            s.ObserverOffsetB = s.LunarLatitudeDeg + settings.CachedParallaxB * weight;
            double elevatedDistanceKm = s.MoonDistanceKm -
                settings.CachedObserverDistanceKm;
            double moonAngularRadiusDeg = Math.Asin(MoonRadiusKm / elevatedDistanceKm) /
                (Math.PI / 180.0);
            s.ObserverMoonRadiusDeg = s.MoonAngularRadiusDeg +
                (moonAngularRadiusDeg - s.MoonAngularRadiusDeg) * weight;
            // Recomputes the solar fields from the observer values. The cached peak then replaces
            // the peak that ComputeSolar just set.
            ComputeSolar(ref s);
            s.SolarPeakMagnitude = settings.CachedPeakMagnitude;
        }

        // --- Orbital helpers --------------------------------------------

        /// <summary>A C1 transition from zero at edge0 to one at edge1.</summary>
        public static double SmoothStep(double edge0, double edge1, double x)
        {
            // The value is clamped to [0,1] and then mapped to 3v²−2v³; v=0.5 gives 0.5 and v=0.25
            // gives 0.15625.
            double value = Clamp((x - edge0) / (edge1 - edge0), 0.0, 1.0);
            return value * value * (3.0 - 2.0 * value);
        }

        /// <summary>
        /// Order matters: None comes first and Partial is the fallback. Equal radii at zero
        /// separation count as Total.
        /// </summary>
        public static EclipseKind ClassifySolar(double separation, double sunRadius,
            double moonRadius)
        {
            if (separation >= sunRadius + moonRadius) return EclipseKind.None;
            if (moonRadius >= sunRadius && separation <= moonRadius - sunRadius)
                return EclipseKind.Total;
            if (sunRadius > moonRadius && separation <= sunRadius - moonRadius)
                return EclipseKind.Annular;
            return EclipseKind.Partial;
        }

        /// <summary>
        /// With moon 0.259, umbra 0.700 and penumbra 1.244, this gives None at 1.503 or more,
        /// Penumbral at 0.959 or more, Total at 0.441 or less, and Partial between.
        /// </summary>
        public static EclipseKind ClassifyLunar(double separation, double moonRadius,
            double umbraRadius, double penumbraRadius)
        {
            if (separation >= penumbraRadius + moonRadius) return EclipseKind.None;
            if (separation >= umbraRadius + moonRadius) return EclipseKind.Penumbral;
            if (separation <= umbraRadius - moonRadius) return EclipseKind.Total;
            return EclipseKind.Partial;
        }

        /// <summary>The eclipses whose maximum lies in the next `lunations`.</summary>
        public static System.Collections.Generic.List<EclipseEvent> FindEclipses(
            double fromDays, int lunations, LunarSettings settings)
        {
            var events = new System.Collections.Generic.List<EclipseEvent>();
            double synodic = settings.SynodicPeriodDays;
            // Snaps back to a multiple of the period, a mean new Moon. Even steps test solar
            // eclipses at new Moon and odd steps lunar ones at full. One lunation gives four
            // candidates.
            double start = Math.Floor(fromDays / synodic) * synodic;
            for (int i = 0; i <= lunations * 2 + 1; i++)
            {
                double guess = start + i * synodic * 0.5;
                bool solar = i % 2 == 0;
                double window = 0.03 * synodic;
                double maximum = MinimizeSeparation(guess - window, guess + window,
                    solar, settings);
                // Maxima before fromDays are dropped, since the snapped start can lie up to a
                // period earlier.
                if (maximum < fromDays) continue;

                LunarState state = Calculate(maximum, settings);
                EclipseKind kind = solar ? state.SolarEclipse : state.LunarEclipse;
                if (kind == EclipseKind.None) continue;

                var e = new EclipseEvent();
                e.IsSolar = solar;
                e.Kind = kind;
                e.MaximumDays = maximum;
                e.Magnitude = solar ? state.SolarMagnitude :
                    (kind == EclipseKind.Penumbral ? state.PenumbralMagnitude :
                     state.UmbralMagnitude);
                e.MoonAngularRadiusDeg = state.MoonAngularRadiusDeg;
                e.MoonDistanceKm = state.MoonDistanceKm;

                // The contact test depends on the kind: any solar eclipse, any lunar eclipse for a
                // penumbral one, or partial-or-total for an umbral one.
                Func<double, bool> condition = solar
                    ? (Func<double, bool>)(t => Calculate(t, settings).SolarEclipse != EclipseKind.None)
                    : (kind == EclipseKind.Penumbral
                        ? (Func<double, bool>)(t => Calculate(t, settings).LunarEclipse != EclipseKind.None)
                        : (t => {
                            EclipseKind k = Calculate(t, settings).LunarEclipse;
                            return k == EclipseKind.Partial || k == EclipseKind.Total;
                        }));
                // Searches outward from the maximum within the same window; if the condition still
                // holds at the window edge, that edge is returned.
                e.PartialStartDays = FindBoundary(maximum, -window, condition);
                e.PartialEndDays = FindBoundary(maximum, window, condition);
                // These kinds have no separate penumbral stage, so their penumbral times equal the
                // partial ones.
                if (solar || kind == EclipseKind.Penumbral)
                {
                    e.PenumbralStartDays = e.PartialStartDays;
                    e.PenumbralEndDays = e.PartialEndDays;
                }
                else
                {
                    Func<double, bool> penumbral = t =>
                        Calculate(t, settings).LunarEclipse != EclipseKind.None;
                    e.PenumbralStartDays = FindBoundary(maximum, -window, penumbral);
                    e.PenumbralEndDays = FindBoundary(maximum, window, penumbral);
                }

                if (kind == EclipseKind.Total || kind == EclipseKind.Annular)
                {
                    // A solar central phase accepts Total or Annular, so a switch between the two
                    // does not end it.
                    var centralCondition = solar
                        ? (Func<double, bool>)(t => {
                            EclipseKind k = Calculate(t, settings).SolarEclipse;
                            return k == EclipseKind.Total || k == EclipseKind.Annular;
                        })
                        : (t => Calculate(t, settings).LunarEclipse == EclipseKind.Total);
                    e.CentralStartDays = FindBoundary(maximum, -window, centralCondition);
                    e.CentralEndDays = FindBoundary(maximum, window, centralCondition);
                }
                else
                {
                    // Without a central phase, both times collapse to the maximum.
                    e.CentralStartDays = e.CentralEndDays = maximum;
                }

                events.Add(e);
            }
            return events;
        }

        private static double MinimizeSeparation(double from, double to,
            bool solar, LunarSettings settings)
        {
            const double inverseGolden = 0.6180339887498949;
            double low = from, high = to;
            // The probes are placed symmetrically, and after each narrowing they are rebuilt from
            // the new bracket. This converges on a minimum when separation has one dip in the
            // window.
            double left = high - inverseGolden * (high - low);
            double right = low + inverseGolden * (high - low);
            for (int i = 0; i < 60; i++)
            {
                double leftValue = SyzygyDistance(left, solar, settings);
                double rightValue = SyzygyDistance(right, solar, settings);
                if (leftValue < rightValue) high = right; else low = left;
                left = high - inverseGolden * (high - low);
                right = low + inverseGolden * (high - low);
            }
            return (low + high) / 2.0;
        }

        private static double SyzygyDistance(double t, bool solar, LunarSettings settings)
        {
            LunarState state = Calculate(t, settings);
            // Solar events use the observer-adjusted separation and lunar ones the distance to the
            // shadow centre.
            return solar ? state.SolarSeparationDeg : state.ShadowSeparationDeg;
        }

        /// <summary>
        /// Bisection that needs condition(inside) to be true. With a 0.886-day reach, 40 halvings
        /// leave a bracket of about 8e-13 days.
        /// </summary>
        private static double FindBoundary(double inside, double reach,
            Func<double, bool> condition)
        {
            double outside = inside + reach;
            if (condition(outside)) return outside;
            for (int i = 0; i < 40; i++)
            {
                double mid = (inside + outside) / 2.0;
                if (condition(mid)) inside = mid; else outside = mid;
            }
            return (inside + outside) / 2.0;
        }

        /// <summary>
        /// Area of intersection between two circles, in square degrees when the
        /// radii and distance are given in degrees.
        /// </summary>
        public static double CircleOverlapArea(double r1, double r2, double distance)
        {
            if (distance >= r1 + r2) return 0.0;
            // Containment, including equal radii at zero distance, returns the smaller circle's
            // area and so never divides by a zero distance.
            if (distance <= Math.Abs(r1 - r2))
            {
                double smaller = Math.Min(r1, r2);
                return Math.PI * smaller * smaller;
            }

            double d2 = distance * distance;
            // Lens area from two circular segments minus the kite term; r1=r2=1 at distance 1
            // gives 2·π/3 − 0.866 ≈ 1.228.
            double a = r1 * r1 * Math.Acos(Clamp((d2 + r1 * r1 - r2 * r2) /
                (2.0 * distance * r1), -1.0, 1.0));
            double b = r2 * r2 * Math.Acos(Clamp((d2 + r2 * r2 - r1 * r1) /
                (2.0 * distance * r2), -1.0, 1.0));
            double c = 0.5 * Math.Sqrt(Math.Max(0.0,
                (-distance + r1 + r2) * (distance + r1 - r2) *
                (distance - r1 + r2) * (distance + r1 + r2)));
            return a + b - c;
        }

        /// <summary>Fixed-iteration Newton solver for Kepler's equation.</summary>
        public static double SolveKepler(double meanAnomaly, double eccentricity)
        {
            // Starts from E=M and runs six Newton steps; M=π stays at π because sin π is 0.
            double eccentric = meanAnomaly;
            for (int i = 0; i < 6; i++)
                eccentric -= (eccentric - eccentricity * Math.Sin(eccentric) - meanAnomaly) /
                    (1.0 - eccentricity * Math.Cos(eccentric));
            return eccentric;
        }

        public static double Phase01(double time, double period, double epoch01)
        {
            double phase = time / period + epoch01;
            // Floor keeps the result in [0,1) for negative times too; time −1, period 4 and epoch
            // 0 give 0.75.
            return phase - Math.Floor(phase);
        }

        public static double Wrap360(double degrees)
        {
            // The C# remainder takes the dividend's sign, so −30 gives −30 here and 330 after the
            // shift.
            double result = degrees % 360.0;
            return result >= 0.0 ? result : result + 360.0;
        }

        /// <summary>Signed angle in the interval (-180, 180].</summary>
        public static double Wrap180(double degrees)
        {
            double wrapped = Wrap360(degrees);
            // 180 stays 180 while 190 becomes −170.
            return wrapped > 180.0 ? wrapped - 360.0 : wrapped;
        }

        public static double Clamp(double value, double min, double max)
        {
            // A NaN fails both comparisons and comes back unchanged.
            return value < min ? min : (value > max ? max : value);
        }

        public static string KindName(EclipseKind kind)
        {
            switch (kind)
            {
                case EclipseKind.Penumbral: return "penumbral";
                case EclipseKind.Partial: return "partial";
                case EclipseKind.Total: return "total";
                case EclipseKind.Annular: return "annular";
                // Any value not listed, including None, maps to "none".
                default: return "none";
            }
        }
    }
}
