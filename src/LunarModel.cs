/*
 * Computes the Moon's state at one instant in days: mean phases for four lunar periods, an
 * optional Kepler-solved elliptical orbit, a few periodic correction terms, latitude from the
 * orbital inclination, illumination, brightness, and both solar and lunar eclipse geometry.
 * Calculate first builds a planet-centred state, then near new Moon shifts the solar-eclipse
 * inputs toward a surface observer. That shift is found once per lunation and cached in fields of
 * the LunarSettings object, so the settings instance is shared mutable state between calls.
 * FindEclipses steps through half-lunations, locates each syzygy by golden-section search,
 * classifies it at its peak, and bisects for the contact times, calling Calculate many times.
 */
using System;
using System.Collections.Generic;

namespace MoonPhases
{
    /// <summary>Lunar state for one astronomical instant. No Unity types.</summary>
    internal static class LunarModel
    {
        #region Constants

        /// <summary>Mean Earth-Moon synodic month (new Moon to new Moon) [days].</summary>
        public const double EarthSynodicMonth = 29.530588;

        /// <summary>Mean Earth-Moon orbital (sidereal) period [days].</summary>
        public const double EarthSiderealMonth = 27.321661;

        /// <summary>Nodal (draconic) period of the ascending node about the ecliptic [days].</summary>
        public const double EarthDraconicMonth = 27.212221;

        /// <summary>Perigee-to-perigee period [days].</summary>
        public const double EarthAnomalisticMonth = 27.554550;

        /// <summary>Inclination of the Moon orbit to the ecliptic, averaged over the nodal period [deg].</summary>
        public const double EarthInclinationDeg = 5.145;

        /// <summary>Orbit eccentricity.</summary>
        public const double Eccentricity = 0.0549;

        /// <summary>Mean Earth-Moon distance [km].</summary>
        public const double SemiMajorAxisKm = 384400.0;

        /// <summary>Moon radius [km].</summary>
        public const double MoonRadiusKm = 1737.4;

        /// <summary>Planet radius [km].</summary>
        public const double PlanetRadiusKm = 6378.14;

        /// <summary>Mean Sun angular radius [deg].</summary>
        public const double SunAngularRadiusDeg = 0.26656;

        /// <summary>Mean Sun horizontal parallax [deg], about 8.794 arc-seconds.</summary>
        public const double SunParallaxDeg = 0.0024428;

        /// <summary>Anomalistic phase epoch, in turns.</summary>
        public const double AnomalisticEpoch01 = 0.5599166666666666;

        /// <summary>Draconic phase epoch, in turns.</summary>
        public const double DraconicEpoch01 = 0.44643611111111114;

        /// <summary>Sidereal phase epoch, in turns.</summary>
        public const double SiderealEpoch01 = 0.7930277777777778;

        /// <summary>Angle conversion factor.</summary>
        private const double Deg = Math.PI / 180.0;

        /// <summary>Golden-section step ratio.</summary>
        private const double GoldenRatioInverse = 0.6180339887498949;

        #endregion

        /// <summary>Angular radius of the Moon seen at mean distance [deg], about 0.26 deg.</summary>
        public static readonly double MeanMoonAngularRadiusDeg =
            Math.Asin(MoonRadiusKm / SemiMajorAxisKm) / Deg;

        /// <summary>
        /// Relative brightness of the Moon disk against the phase angle, tabulated at 1 deg
        /// steps from 0 to 180 deg.
        /// </summary>
        private static readonly double[] phaseLaw =
        {
            1.147702, 1.042213, 0.9629922, 0.9009828, 0.8508371, 0.809187, 0.7738717, 0.7433172, 0.7164871, 0.6925819, 0.6710366,
            0.6513921, 0.6333248, 0.616561, 0.600883, 0.5861399, 0.5721851, 0.5589065, 0.5462206, 0.5340397, 0.5223147, 0.5109837,
            0.5000084, 0.4893483, 0.4789767, 0.4688641, 0.4589916, 0.4493375, 0.4398858, 0.4306264, 0.4215454, 0.4126331, 0.4038817,
            0.3952854, 0.3868359, 0.3785294, 0.3703619, 0.3623289, 0.3544272, 0.3466545, 0.3390085, 0.3314869, 0.3240891, 0.316811,
            0.3096532, 0.3026132, 0.2956909, 0.2888842, 0.2821932, 0.2756155, 0.2691511, 0.262798, 0.2565562, 0.2504239, 0.2444005,
            0.2384851, 0.2326765, 0.226973, 0.2213739, 0.215878, 0.2104842, 0.2051915, 0.1999978, 0.1949024, 0.1899036, 0.1850008,
            0.180192, 0.1754759, 0.1708513, 0.1663166, 0.1618705, 0.1575115, 0.1532382, 0.1490491, 0.1449429, 0.1409182, 0.1369735,
            0.1331073, 0.1293186, 0.1256056, 0.1219672, 0.1184019, 0.1149086, 0.111486, 0.1081327, 0.1048477, 0.1016297, 0.09847741,
            0.09538975, 0.09236566, 0.08940455, 0.08650364, 0.08366372, 0.08088318, 0.07816118, 0.07549671, 0.07288904, 0.0703373,
            0.06784064, 0.06539839, 0.06300969, 0.06067384, 0.05839023, 0.05615816, 0.05397722, 0.05184666, 0.04976614, 0.04773499,
            0.04575303, 0.04381967, 0.0419346, 0.04009753, 0.03830815, 0.03656616, 0.03487136, 0.03322347, 0.0316223, 0.03006796,
            0.02855982, 0.02709798, 0.02568193, 0.02431177, 0.02298726, 0.02170815, 0.02047403, 0.01928448, 0.01813939, 0.01703839,
            0.01598092, 0.01496638, 0.01399454, 0.01306438, 0.0121757, 0.01132747, 0.01051929, 0.009750205, 0.009019613, 0.008326365,
            0.007669983, 0.007049045, 0.006463257, 0.005911349, 0.005392354, 0.004905444, 0.00444943, 0.004023321, 0.00362618, 0.003256981,
            0.002914524, 0.002597957, 0.002306175, 0.002037957, 0.001792277, 0.00156834, 0.001364664, 0.0011803, 0.001014375, 0.0008655967,
            0.0007331869, 0.0006156918, 0.0005123691, 0.0004219187, 0.0003438672, 0.0002764319, 0.0002193356, 0.0001712042, 0.000131153,
            9.86365e-05, 7.224859e-05, 5.138946e-05, 3.546178e-05, 2.332162e-05, 1.464968e-05, 8.563866e-06, 4.63881e-06, 2.09801e-06,
            8.413894e-07, 2.461493e-07, 3.898716e-08, 5.654558e-10, 0.0,
        };

        /// <summary>
        /// Lunar state at <paramref name="astroTimeDays"/>, with the solar-eclipse geometry
        /// shifted toward the surface observer near new Moon.
        /// </summary>
        public static LunarState Calculate(double astroTimeDays, LunarSettings settings)
        {
            // The geocentric pass must come first, because the observer step reads its signed
            // elongation, latitude and distance and only replaces the solar-eclipse fields.
            LunarState state = CalculateGeocentric(astroTimeDays, settings);
            ApplySolarObserver(ref state, settings);
            return state;
        }

        /// <summary>Lunar state seen from the planet's centre.</summary>
        private static LunarState CalculateGeocentric(double astroTimeDays, LunarSettings settings)
        {
            // Each period gets its own phase in [0, 1). The synodic epoch is 0, so time 0 and
            // every multiple of the synodic period is a mean new Moon. For example, t = 44.3 days
            // gives 44.3 / 29.530588 ≈ 1.5001, which is a phase of about 0.5 (near full).
            var state = new LunarState { AstroTimeDays = astroTimeDays };
            state.SynodicPhase01 = Phase01(astroTimeDays, settings.SynodicPeriodDays, 0.0);
            state.SiderealPhase01 = Phase01(astroTimeDays, settings.SiderealPeriodDays, SiderealEpoch01);
            state.DraconicPhase01 = Phase01(astroTimeDays, settings.DraconicPeriodDays, DraconicEpoch01);
            state.AnomalisticPhase01 = Phase01(astroTimeDays, settings.AnomalisticPeriodDays, AnomalisticEpoch01);

            // The mean anomaly in radians comes from the anomalistic phase, in [0, 2π).
            double meanAnomaly = state.AnomalisticPhase01 * 2.0 * Math.PI;
            // These defaults describe a circular orbit: all three anomalies are equal and the
            // distance is the semi-major axis.
            double eccentricAnomaly = meanAnomaly;
            double trueAnomaly = meanAnomaly;
            double distance = SemiMajorAxisKm;
            if (settings.EllipticalOrbit)
            {
                // Fixed eccentricity from the constants, not from the settings.
                eccentricAnomaly = SolveKepler(meanAnomaly, Eccentricity);
                // The half-angle form through Atan2 keeps the quadrant but gives values in (-2π,
                // 2π]. The equation of centre is therefore wrapped below, so a difference near
                // -360 deg becomes a small angle.
                trueAnomaly = 2.0 * Math.Atan2(
                    Math.Sqrt(1.0 + Eccentricity) * Math.Sin(eccentricAnomaly / 2.0),
                    Math.Sqrt(1.0 - Eccentricity) * Math.Cos(eccentricAnomaly / 2.0));
                if (settings.DistanceVariation)
                {
                    // r = a(1 - e cos E) ranges from about 363,296 km at perigee to 405,504 km at
                    // apogee.
                    distance = SemiMajorAxisKm * (1.0 - Eccentricity * Math.Cos(eccentricAnomaly));
                }
            }
            else if (settings.DistanceVariation)
            {
                // Without the Kepler solution, the mean anomaly stands in for the eccentric
                // anomaly in the distance formula.
                distance = SemiMajorAxisKm * (1.0 - Eccentricity * Math.Cos(meanAnomaly));
            }

            state.MeanAnomalyRad = meanAnomaly;
            state.EccentricAnomalyRad = eccentricAnomaly;
            state.TrueAnomalyRad = trueAnomaly;
            // This is zero when the orbit is circular, since the true and mean anomalies are then
            // equal.
            state.EquationOfCenterDeg = Wrap180((trueAnomaly - meanAnomaly) / Deg);

            double longitudeTerms = 0.0;
            double latitudeTerm = 0.0;
            if (settings.Perturbations)
            {
                // Both angles are converted to radians from their phases; the node angle uses the
                // draconic phase.
                double elongationRad = state.SynodicPhase01 * 360.0 * Deg;
                double nodeRad = state.DraconicPhase01 * 360.0 * Deg;
                // Two periodic longitude terms, in degrees, with arguments 2D - M and 2D. D is the
                // mean elongation and M is the mean anomaly.
                longitudeTerms = 1.274027 * Math.Sin(2.0 * elongationRad - meanAnomaly) + 0.658314 * Math.Sin(2.0 * elongationRad);
                // A periodic latitude term, in degrees, with argument 2D - F. It is only added
                // when inclination is enabled.
                latitudeTerm = 0.173237 * Math.Sin(2.0 * elongationRad - nodeRad);
                if (settings.DistanceVariation)
                {
                    // Distance terms in km, with the same arguments as the longitude terms. They
                    // apply whether or not the elliptical orbit is on.
                    distance += -3699.111 * Math.Cos(2.0 * elongationRad - meanAnomaly) - 2955.968 * Math.Cos(2.0 * elongationRad);
                }
            }

            state.PerturbationDeg = longitudeTerms;
            // The elongation and the argument of latitude receive the same two corrections, then
            // both are wrapped into [0, 360).
            state.ElongationDeg = Wrap360(state.SynodicPhase01 * 360.0 + state.EquationOfCenterDeg + longitudeTerms);
            state.ArgumentOfLatitudeDeg = Wrap360(state.DraconicPhase01 * 360.0 + state.EquationOfCenterDeg + longitudeTerms);
            // Uses the inclination from the settings, not the constant. Turning inclination off
            // zeroes the latitude, including the periodic term.
            state.LunarLatitudeDeg = settings.OrbitalInclination
                ? Math.Asin(Math.Sin(settings.InclinationDeg * Deg) * Math.Sin(state.ArgumentOfLatitudeDeg * Deg)) / Deg + latitudeTerm
                : 0.0;
            state.MoonDistanceKm = distance;
            // At the mean distance this is asin(1737.4 / 384400) ≈ 0.259 deg.
            state.MoonAngularRadiusDeg = Math.Asin(MoonRadiusKm / distance) / Deg;
            state.SunAngularRadiusDeg = SunAngularRadiusDeg;

            // Spherical law of cosines with the Sun on the ecliptic at zero elongation. Clamping
            // keeps rounding from pushing the value outside [-1, 1], where Acos returns NaN.
            double cosSeparation = Math.Cos(state.ElongationDeg * Deg) * Math.Cos(state.LunarLatitudeDeg * Deg);
            state.SunMoonSeparationDeg = Math.Acos(Clamp(cosSeparation, -1.0, 1.0)) / Deg;
            // The phase angle is taken as the supplement of the Sun-Moon separation.
            state.PhaseAngleDeg = 180.0 - state.SunMoonSeparationDeg;
            // 0 at new Moon and 1 at full. For example, a 90 deg separation gives cos = 0 and a
            // fraction of 0.5.
            state.IlluminatedFraction = (1.0 - cosSeparation) / 2.0;
            state.IsWaxing = state.ElongationDeg < 180.0;
            // These seed the solar-eclipse inputs with geocentric values. ApplySolarObserver
            // overwrites them near new Moon.
            state.ObserverOffsetE = state.SignedElongationDeg;
            state.ObserverOffsetB = state.LunarLatitudeDeg;
            state.ObserverMoonRadiusDeg = state.MoonAngularRadiusDeg;
            // Must run after the offsets, the observer Moon radius and the Sun radius are set.
            ComputeSolar(ref state);

            // The planet's angular radius as seen from the Moon: about 0.951 deg at the mean
            // distance.
            double planetRadiusDeg = Math.Asin(PlanetRadiusKm / distance) / Deg;
            // The shadow axis points directly away from the Sun, so the Moon's distance from it is
            // 180 deg minus the Sun-Moon separation.
            state.ShadowSeparationDeg = 180.0 - state.SunMoonSeparationDeg;
            // Shadow radii are the Moon's parallax plus the Sun's parallax, minus or plus the
            // Sun's radius, scaled by UmbraEnlargement. At mean values they are about 0.687 and
            // 1.220 deg before scaling.
            state.UmbraRadiusDeg = settings.UmbraEnlargement * (planetRadiusDeg + SunParallaxDeg - state.SunAngularRadiusDeg);
            state.PenumbraRadiusDeg = settings.UmbraEnlargement * (planetRadiusDeg + SunParallaxDeg + state.SunAngularRadiusDeg);
            double moonArea = Math.PI * state.MoonAngularRadiusDeg * state.MoonAngularRadiusDeg;
            // Coverage is the overlap area divided by the Moon's disc area, so it runs from 0 to
            // 1.
            state.UmbralCoverage01 = CircleOverlapArea(state.MoonAngularRadiusDeg, state.UmbraRadiusDeg, state.ShadowSeparationDeg) / moonArea;
            state.PenumbralCoverage01 = CircleOverlapArea(state.MoonAngularRadiusDeg, state.PenumbraRadiusDeg, state.ShadowSeparationDeg) / moonArea;
            // The fraction of the Moon's diameter inside each shadow. It is not clamped, so it is
            // negative outside the shadow and can exceed 1 deep inside.
            state.UmbralMagnitude = (state.UmbraRadiusDeg + state.MoonAngularRadiusDeg - state.ShadowSeparationDeg) / (2.0 * state.MoonAngularRadiusDeg);
            state.PenumbralMagnitude = (state.PenumbraRadiusDeg + state.MoonAngularRadiusDeg - state.ShadowSeparationDeg) / (2.0 * state.MoonAngularRadiusDeg);
            state.LunarEclipse = ClassifyLunar(state.ShadowSeparationDeg, state.MoonAngularRadiusDeg, state.UmbraRadiusDeg, state.PenumbraRadiusDeg);

            // The area in the penumbra alone dims at half strength and the umbral area at 0.97.
            // The sum is clamped to [0, 1].
            double penumbralOnly = Math.Max(0.0, state.PenumbralCoverage01 - state.UmbralCoverage01);
            state.LunarEclipseDimming01 = Clamp(penumbralOnly * 0.5 + state.UmbralCoverage01 * 0.97, 0.0, 1.0);
            // Inverse square of the distance relative to the mean. At perigee (363,296 km) it is
            // about 1.12.
            double distanceFactor = SemiMajorAxisKm / distance * (SemiMajorAxisKm / distance);
            // Phase-law brightness scaled by distance and reduced by eclipse dimming.
            state.RelativeBrightness = PhaseLaw(state.PhaseAngleDeg) * distanceFactor * (1.0 - state.LunarEclipseDimming01);
            // (1 - k)^2, so it is 1 at new Moon, 0.25 at half illumination and 0 at full.
            state.EarthshineFactor01 = Math.Pow(1.0 - state.IlluminatedFraction, 2.0);
            return state;
        }

        /// <summary>Solar-eclipse geometry from the observer offsets and observer Moon radius.</summary>
        private static void ComputeSolar(ref LunarState state)
        {
            // Same law of cosines as the geocentric separation, but using the observer offsets,
            // which differ only after ApplySolarObserver has shifted them.
            double cosSeparation = Math.Cos(state.ObserverOffsetE * Deg) * Math.Cos(state.ObserverOffsetB * Deg);
            state.SolarSeparationDeg = Math.Acos(Clamp(cosSeparation, -1.0, 1.0)) / Deg;
            double sunRadius = state.SunAngularRadiusDeg;
            double moonRadius = state.ObserverMoonRadiusDeg;
            // The fraction of the Sun's disc area covered by the Moon's disc.
            state.SolarObscuration01 = CircleOverlapArea(sunRadius, moonRadius, state.SolarSeparationDeg) / (Math.PI * sunRadius * sunRadius);
            // Clamped at zero, unlike the lunar magnitudes.
            state.SolarMagnitude = Math.Max(0.0, (sunRadius + moonRadius - state.SolarSeparationDeg) / (2.0 * sunRadius));
            // A default only; ApplySolarObserver replaces it with the cached per-lunation peak
            // whenever its weight is positive.
            state.SolarPeakMagnitude = state.SolarMagnitude;
            state.SolarEclipse = ClassifySolar(state.SolarSeparationDeg, sunRadius, moonRadius);
        }

        /// <summary>
        /// Near new Moon, blends in the surface observer's parallax shift toward the Sun and the
        /// closer Moon distance; the shift is computed once per lunation and cached in the settings.
        /// </summary>
        private static void ApplySolarObserver(ref LunarState state, LunarSettings settings)
        {
            double elongation = state.SignedElongationDeg;
            // The weight is 1 for |elongation| ≤ 4 deg and 0 for ≥ 16 deg, easing in between. For
            // example, 10 deg gives t = 0.5 and a weight of 0.5.
            double weight = 1.0 - SmoothStep(4.0, 16.0, Math.Abs(elongation));
            // Away from new Moon the geocentric solar values stand, and the cache is left
            // untouched.
            if (weight <= 0.0)
            {
                return;
            }

            // Index of the nearest mean new Moon, since the synodic epoch is zero.
            long lunation = (long)Math.Round(state.AstroTimeDays / settings.SynodicPeriodDays);
            // The search below runs only when the lunation changes. CalculateGeocentric reads none
            // of the cached fields, so the search is not affected by the cache it rebuilds.
            if (settings.CachedLunation != lunation)
            {
                double newMoon = lunation * settings.SynodicPeriodDays;
                // ±3% of the period, about ±0.886 days at the mean synodic month.
                double reach = 0.03 * settings.SynodicPeriodDays;
                double a = newMoon - reach, b = newMoon + reach;
                // Golden-section search. Sixty steps shrink the bracket by 0.618^60 ≈ 3e-13 of its
                // width, and each step evaluates both probes afresh.
                for (int i = 0; i < 60; i++)
                {
                    double x1 = b - GoldenRatioInverse * (b - a);
                    double x2 = a + GoldenRatioInverse * (b - a);
                    // Keeps the half containing the smaller geocentric Sun-Moon separation,
                    // assuming a single minimum in the window.
                    if (CalculateGeocentric(x1, settings).SunMoonSeparationDeg < CalculateGeocentric(x2, settings).SunMoonSeparationDeg)
                    {
                        b = x2;
                    }
                    else
                    {
                        a = x1;
                    }
                }

                LunarState peak = CalculateGeocentric((a + b) / 2.0, settings);
                double peakE = peak.SignedElongationDeg;
                double peakB = peak.LunarLatitudeDeg;
                // Planar approximation of the Moon's angular offset from the Sun at the peak.
                double offset = Math.Sqrt(peakE * peakE + peakB * peakB);
                // The Moon's horizontal parallax at the peak distance.
                double parallax = Math.Asin(PlanetRadiusKm / peak.MoonDistanceKm) / Deg;
                // The shift is capped at the offset, so it can bring the Moon onto the Sun's
                // centre but not past it.
                double shift = Math.Min(offset, parallax);
                // Guards the division when the Moon is already centred on the Sun.
                double scale = offset > 1e-9 ? shift / offset : 0.0;
                double shiftFraction = parallax > 0.0 ? Math.Min(1.0, shift / parallax) : 1.0;
                // Negating the offsets points the shift toward the Sun.
                settings.CachedParallaxE = -peakE * scale;
                settings.CachedParallaxB = -peakB * scale;
                // If the shift equals the full parallax, the fraction is 1 and this is 0 km. At
                // half the parallax it is sqrt(0.75) × 6378.14 ≈ 5524 km, which is then subtracted
                // from the Moon's distance.
                settings.CachedObserverDistanceKm = PlanetRadiusKm * Math.Sqrt(Math.Max(0.0, 1.0 - shiftFraction * shiftFraction));
                // Written after the other cached values, so later calls within this lunation reuse
                // a complete set.
                settings.CachedLunation = lunation;

                double shiftedE = peakE + settings.CachedParallaxE;
                double shiftedB = peakB + settings.CachedParallaxB;
                double separation = Math.Sqrt(shiftedE * shiftedE + shiftedB * shiftedB);
                // The Moon's angular radius from the observer, who is closer by the cached
                // distance.
                double peakMoonRadius = Math.Asin(MoonRadiusKm / (peak.MoonDistanceKm - settings.CachedObserverDistanceKm)) / Deg;
                // The peak magnitude for this lunation, clamped at zero, using the constant Sun
                // radius.
                settings.CachedPeakMagnitude = Math.Max(0.0, (SunAngularRadiusDeg + peakMoonRadius - separation) / (2.0 * SunAngularRadiusDeg));
            }

            // The shift is blended in by the weight, so it reaches full strength only within 4 deg
            // of the Sun.
            state.ObserverOffsetE = elongation + settings.CachedParallaxE * weight;
            state.ObserverOffsetB = state.LunarLatitudeDeg + settings.CachedParallaxB * weight;
            double observerMoonRadius = Math.Asin(MoonRadiusKm / (state.MoonDistanceKm - settings.CachedObserverDistanceKm)) / Deg;
            // Interpolates between the geocentric and observer Moon radii with the same weight.
            state.ObserverMoonRadiusDeg = state.MoonAngularRadiusDeg + (observerMoonRadius - state.MoonAngularRadiusDeg) * weight;
            // Recomputes all the solar fields from the shifted inputs.
            ComputeSolar(ref state);
            // Every instant of a lunation reports the same cached peak magnitude.
            state.SolarPeakMagnitude = settings.CachedPeakMagnitude;
        }

        /// <summary>
        /// Relative brightness of the Moon for a phase angle, linearly interpolated across the
        /// tabulated 1 deg angles.
        /// </summary>
        public static double PhaseLaw(double phaseAngleDeg)
        {
            // The table holds 181 entries, for 0 through 180 deg.
            double p = Clamp(phaseAngleDeg, 0.0, 180.0);
            // Capping at 179 keeps i + 1 within the table. At p = 180 this gives i = 179 with
            // fraction 1, which yields the last entry, 0.
            int i = Math.Min(179, (int)p);
            // For example, p = 2.5 gives 0.9629922 + (0.9009828 - 0.9629922) × 0.5 ≈ 0.93199.
            return phaseLaw[i] + (phaseLaw[i + 1] - phaseLaw[i]) * (p - i);
        }

        /// <summary>Cubic Hermite smoothstep between edge0 and edge1.</summary>
        public static double SmoothStep(double edge0, double edge1, double x)
        {
            // t is the position of x between the edges, clamped to [0, 1]. The result is 3t² -
            // 2t³: 0 at edge0, 1 at edge1, 0.5 midway.
            double t = Clamp((x - edge0) / (edge1 - edge0), 0.0, 1.0);
            return t * t * (3.0 - 2.0 * t);
        }

        /// <summary>Astronomical solar-eclipse class from the Moon-to-Sun angular separation [deg].</summary>
        public static EclipseKind ClassifySolar(double separation, double sunRadius, double moonRadius)
        {
            // The tests run in order. Discs that only touch count as no eclipse.
            if (separation >= sunRadius + moonRadius) return EclipseKind.None;
            // Total needs a Moon disc at least as large as the Sun's and fully covering it.
            if (moonRadius >= sunRadius && separation <= moonRadius - sunRadius) return EclipseKind.Total;
            // Annular needs the smaller Moon disc to lie wholly inside the Sun's.
            if (sunRadius > moonRadius && separation <= sunRadius - moonRadius) return EclipseKind.Annular;
            return EclipseKind.Partial;
        }

        /// <summary>
        /// Astronomical lunar-eclipse class from the Moon-to-shadow-axis angular separation
        /// [deg], given the Moon, umbra and penumbra angular radii.
        /// </summary>
        public static EclipseKind ClassifyLunar(double separation, double moonRadius, double umbraRadius, double penumbraRadius)
        {
            // Outside the penumbra entirely, touching included.
            if (separation >= penumbraRadius + moonRadius) return EclipseKind.None;
            // Inside the penumbra but not reaching the umbra.
            if (separation >= umbraRadius + moonRadius) return EclipseKind.Penumbral;
            // Total once the whole Moon disc is inside the umbra.
            if (separation <= umbraRadius - moonRadius) return EclipseKind.Total;
            return EclipseKind.Partial;
        }

        /// <summary>
        /// Solar and lunar eclipses from <paramref name="fromDays"/> over the given number of
        /// lunations, with every boundary instant refined by bisection. A syzygy is found at the
        /// local minimum of its Moon-to-Sun or Moon-to-anti-Sun angular distance; a new-Moon
        /// syzygy is a solar eclipse, a full-Moon syzygy a lunar one.
        /// </summary>
        public static List<EclipseEvent> FindEclipses(double fromDays, int lunations, LunarSettings settings)
        {
            var events = new List<EclipseEvent>();
            double period = settings.SynodicPeriodDays;
            // Starts at the mean new Moon at or before fromDays.
            double start = Math.Floor(fromDays / period) * period;
            double reach = 0.03 * period;

            // Visits 2 × lunations + 2 syzygies. Even i is a new Moon (solar), odd i is a full
            // Moon (lunar); for example, lunations = 1 gives i = 0 to 3.
            for (int i = 0; i <= lunations * 2 + 1; i++)
            {
                bool solar = i % 2 == 0;
                // Mean syzygies fall every half period after the starting new Moon.
                double approx = start + i * period * 0.5;
                // The instant of smallest separation, used as the time of maximum eclipse.
                double max = MinimizeSeparation(approx - reach, approx + reach, solar, settings);
                // The starting new Moon can precede fromDays, so syzygies peaking before it are
                // skipped.
                if (max < fromDays)
                {
                    continue;
                }

                // Uses the full Calculate, so solar events are judged with the observer
                // correction.
                LunarState peak = Calculate(max, settings);
                EclipseKind kind = solar ? peak.SolarEclipse : peak.LunarEclipse;
                if (kind == EclipseKind.None)
                {
                    continue;
                }

                var eclipse = new EclipseEvent
                {
                    IsSolar = solar,
                    Kind = kind,
                    MaximumDays = max,
                    Magnitude = solar ? peak.SolarMagnitude
                        : kind == EclipseKind.Penumbral ? peak.PenumbralMagnitude : peak.UmbralMagnitude,
                    MoonAngularRadiusDeg = peak.MoonAngularRadiusDeg,
                    MoonDistanceKm = peak.MoonDistanceKm,
                };

                // The outer contact test: any solar eclipse, any lunar eclipse for a penumbral
                // event, or umbral contact (partial or total) otherwise.
                Func<double, bool> partial = solar
                    ? (Func<double, bool>)(t => Calculate(t, settings).SolarEclipse != EclipseKind.None)
                    : kind == EclipseKind.Penumbral
                        ? (Func<double, bool>)(t => Calculate(t, settings).LunarEclipse != EclipseKind.None)
                        : t =>
                        {
                            EclipseKind k = Calculate(t, settings).LunarEclipse;
                            return k == EclipseKind.Partial || k == EclipseKind.Total;
                        };
                // Each boundary is bisected from the maximum outward, no further than the search
                // window.
                eclipse.PartialStartDays = FindBoundary(max, -reach, partial);
                eclipse.PartialEndDays = FindBoundary(max, reach, partial);

                // Solar and penumbral-only events have no separate outer phase, so the partial
                // times are copied.
                if (solar || kind == EclipseKind.Penumbral)
                {
                    eclipse.PenumbralStartDays = eclipse.PartialStartDays;
                    eclipse.PenumbralEndDays = eclipse.PartialEndDays;
                }
                else
                {
                    // For umbral lunar eclipses the penumbral contacts lie outside the umbral ones
                    // and need their own search.
                    Func<double, bool> penumbral = t => Calculate(t, settings).LunarEclipse != EclipseKind.None;
                    eclipse.PenumbralStartDays = FindBoundary(max, -reach, penumbral);
                    eclipse.PenumbralEndDays = FindBoundary(max, reach, penumbral);
                }

                if (kind == EclipseKind.Total || kind == EclipseKind.Annular)
                {
                    // The central phase is total or annular for the Sun and total for the Moon.
                    Func<double, bool> central = solar
                        ? (Func<double, bool>)(t =>
                        {
                            EclipseKind k = Calculate(t, settings).SolarEclipse;
                            return k == EclipseKind.Total || k == EclipseKind.Annular;
                        })
                        : t => Calculate(t, settings).LunarEclipse == EclipseKind.Total;
                    eclipse.CentralStartDays = FindBoundary(max, -reach, central);
                    eclipse.CentralEndDays = FindBoundary(max, reach, central);
                }
                else
                {
                    // Without a central phase, both times collapse to the maximum.
                    eclipse.CentralStartDays = eclipse.CentralEndDays = max;
                }

                events.Add(eclipse);
            }

            return events;
        }

        /// <summary>Golden-section search for the instant of smallest syzygy distance.</summary>
        private static double MinimizeSeparation(double from, double to, bool solar, LunarSettings settings)
        {
            // The same golden-section scheme as the per-lunation search, but this loop reuses the
            // probe formula after each narrowing.
            double a = from, b = to;
            double x1 = b - GoldenRatioInverse * (b - a), x2 = a + GoldenRatioInverse * (b - a);
            for (int i = 0; i < 60; i++)
            {
                // Each probe runs the full Calculate, which can rebuild the cache in the settings.
                if (SyzygyDistance(x1, solar, settings) < SyzygyDistance(x2, solar, settings))
                {
                    b = x2;
                }
                else
                {
                    a = x1;
                }
                x1 = b - GoldenRatioInverse * (b - a);
                x2 = a + GoldenRatioInverse * (b - a);
            }
            // The bracket's midpoint after 60 narrowings.
            return (a + b) / 2.0;
        }

        /// <summary>Moon-to-Sun angle near new Moon, Moon-to-anti-Sun angle near full Moon.</summary>
        private static double SyzygyDistance(double t, bool solar, LunarSettings settings)
        {
            LunarState s = Calculate(t, settings);
            // Solar uses the observer-corrected separation; lunar uses the distance from the
            // shadow axis.
            return solar ? s.SolarSeparationDeg : s.ShadowSeparationDeg;
        }

        /// <summary>
        /// Instant at which <paramref name="condition"/> stops holding, starting from a
        /// condition-true instant <paramref name="inside"/> and following <paramref name="reach"/>.
        /// </summary>
        private static double FindBoundary(double inside, double reach, Func<double, bool> condition)
        {
            // The caller passes a negative reach to search backward in time.
            double outside = inside + reach;
            // If the condition still holds at the far end, the search range bounds the result.
            if (condition(outside))
            {
                // If the condition still holds at the window edge, that edge is returned instead
                // of a true contact.
                return outside;
            }
            // Assumes the condition holds at inside. Forty halvings of about 0.886 days leave a
            // bracket near 8e-13 days.
            for (int i = 0; i < 40; i++)
            {
                double mid = (inside + outside) / 2.0;
                if (condition(mid)) inside = mid; else outside = mid;
            }
            return (inside + outside) / 2.0;
        }

        /// <summary>Area of intersection of two discs, in the squared units of the inputs.</summary>
        public static double CircleOverlapArea(double r1, double r2, double distance)
        {
            // Disjoint or touching discs share no area.
            if (distance >= r1 + r2) return 0.0;
            double small = Math.Min(r1, r2);
            // One disc lies inside the other, so the overlap is the smaller disc. This also covers
            // distance 0, which avoids dividing by zero below.
            if (distance <= Math.Abs(r1 - r2)) return Math.PI * small * small;
            double d2 = distance * distance;
            // The sector terms of the lens formula. Clamping keeps rounding from sending Acos to
            // NaN.
            double a = r1 * r1 * Math.Acos(Clamp((d2 + r1 * r1 - r2 * r2) / (2.0 * distance * r1), -1.0, 1.0));
            double b = r2 * r2 * Math.Acos(Clamp((d2 + r2 * r2 - r1 * r1) / (2.0 * distance * r2), -1.0, 1.0));
            // The triangle term, computed in Heron form. Max guards against a slightly negative
            // product from rounding.
            double c = 0.5 * Math.Sqrt(Math.Max(0.0,
                (-distance + r1 + r2) * (distance + r1 - r2) * (distance - r1 + r2) * (distance + r1 + r2)));
            return a + b - c;
        }

        /// <summary>Solve Kepler's equation for the eccentric anomaly by Newton iteration.</summary>
        public static double SolveKepler(double meanAnomaly, double eccentricity)
        {
            // Starts from E = M and takes a fixed six Newton steps on E - e sin E = M, with no
            // convergence test.
            double e = meanAnomaly;
            for (int i = 0; i < 6; i++)
            {
                e -= (e - eccentricity * Math.Sin(e) - meanAnomaly) / (1.0 - eccentricity * Math.Cos(e));
            }
            return e;
        }

        /// <summary>Fractional phase position of <paramref name="time"/> within a period epoched at <paramref name="epoch01"/>.</summary>
        public static double Phase01(double time, double period, double epoch01)
        {
            // The result lies in [0, 1), including for negative times. For example, time -10 with
            // period 29.53 gives p ≈ -0.3386, and floor -1 returns about 0.6614.
            double p = time / period + epoch01;
            return p - Math.Floor(p);
        }

        /// <summary>Wrap an angle into [0, 360).</summary>
        public static double Wrap360(double degrees)
        {
            // The C# remainder keeps the sign of the dividend, so -30 % 360 is -30, which then
            // becomes 330.
            double wrapped = degrees % 360.0;
            return wrapped < 0.0 ? wrapped + 360.0 : wrapped;
        }

        /// <summary>Wrap an angle into (-180, 180].</summary>
        public static double Wrap180(double degrees)
        {
            double wrapped = Wrap360(degrees);
            // For example, 190 becomes -170, while exactly 180 stays 180.
            return wrapped > 180.0 ? wrapped - 360.0 : wrapped;
        }

        /// <summary>Clamp a value into [min, max].</summary>
        public static double Clamp(double value, double min, double max) => value < min ? min : (value > max ? max : value);

        /// <summary>Lower-case display name for an eclipse class.</summary>
        public static string KindName(EclipseKind kind)
        {
            // Also returns "none" for EclipseKind.None and any value not listed.
            switch (kind)
            {
                case EclipseKind.Penumbral: return "penumbral";
                case EclipseKind.Partial: return "partial";
                case EclipseKind.Total: return "total";
                case EclipseKind.Annular: return "annular";
                default: return "none";
            }
        }
    }
}
