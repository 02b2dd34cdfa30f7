/*
 * Turns the current solar-eclipse state into a smoothed visual one. VisualSeparation derives an
 * apparent Sun-Moon separation from a magnitude rate and a duration, and ObscurationAtSeparation
 * turns any separation into the covered fraction of the Sun's disc area.
 */
using System;

namespace MoonPhases
{
    internal static class EclipseVisuals
    {
        public static double VisualObscuration(LunarState state, double magnitudePerSecond, double durationSeconds)
        {
            double visualSeparation = VisualSeparation(state, magnitudePerSecond,
                durationSeconds);
            return ObscurationAtSeparation(state, visualSeparation);
        }

        public static double VisualSeparation(LunarState state,
            double magnitudePerSecond, double durationSeconds)
        {
            // With no progress allowed or no current overlap, the true separation is returned
            // unchanged.
            if (durationSeconds <= 0.0 || magnitudePerSecond <= 0.0 ||
                state.SolarObscuration01 <= 0.0) return state.SolarSeparationDeg;

            double peak = Math.Max(state.SolarPeakMagnitude, state.SolarMagnitude);
            double reachable = magnitudePerSecond * (durationSeconds * 0.5);
            if (reachable <= 1e-9 || peak <= 0.0) return state.SolarSeparationDeg;

            double x = Math.Max(0.0, (peak - state.SolarMagnitude) / reachable);
            // This equals the current magnitude plus reachable·x/(1+x²), so it never passes peak.
            // For example, peak 0.8, current 0.6 and reachable 0.1 give x=2 and progress 0.64.
            double progress = peak - reachable * x * x * x / (1.0 + x * x);
            // Inverts magnitude = (sun + moon − separation) / (2·sun) to get a separation, clamped
            // at zero.
            return Math.Max(0.0, state.SunAngularRadiusDeg + state.ObserverMoonRadiusDeg -
                2.0 * state.SunAngularRadiusDeg * progress);
        }

        public static double ObscurationAtSeparation(LunarState state,
            double separation)
        {
            double sunRadius = state.SunAngularRadiusDeg;
            double moonRadius = state.ObserverMoonRadiusDeg;
            return LunarModel.CircleOverlapArea(sunRadius, moonRadius, separation) /
                (Math.PI * sunRadius * sunRadius);
        }
    }
}
