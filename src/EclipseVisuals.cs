using System;

namespace MoonPhases;

/// <summary>
/// What you *see* of a solar eclipse.
///
/// The model says when there is an eclipse and how deep it is. This class derives
/// the centre separation to draw, so that the drawn obscuration eases towards its
/// peak over the given duration instead of following the model's magnitude directly.
/// </summary>
internal static class EclipseVisuals
{
    /// <summary>The obscuration to *draw*: the overlap at the separation given by
    /// <see cref="VisualSeparation"/>.</summary>
    public static double VisualObscuration(LunarState state, double magnitudePerSecond, double durationSeconds)
    {
        return ObscurationAtSeparation(state, VisualSeparation(state, magnitudePerSecond, durationSeconds));
    }

    /// <summary>
    /// The centre separation of the *drawn* discs for this magnitude rate and duration.
    ///
    /// <para>
    /// With no eclipse, no rate or no duration this is the model's separation. Otherwise
    /// the magnitude is rounded off towards the peak over half the duration, and that
    /// rounding is blended in once the magnitude passes 0.1.
    /// </para>
    /// </summary>
    public static double VisualSeparation(LunarState state, double magnitudePerSecond, double durationSeconds)
    {
        // With no eclipse, rate or duration the model's own separation is drawn unchanged, so
        // visuals and model agree outside eclipses.
        if (durationSeconds <= 0d || magnitudePerSecond <= 0d || state.SolarObscuration01 <= 0d)
        {
            return state.SolarSeparationDeg;
        }

        double peakMagnitude = Math.Max(state.SolarPeakMagnitude, state.SolarMagnitude);
        // This is the magnitude gained over half the duration; 0.001 per second over 200 s gives
        // 0.1.
        double drawnExtent = magnitudePerSecond * (durationSeconds * 0.5);
        if (drawnExtent <= 1e-9 || peakMagnitude <= 0d)
        {
            return state.SolarSeparationDeg;
        }

        // This is the distance below the peak in units of drawnExtent, floored at 0 once the
        // magnitude reaches the peak.
        double belowPeak = Math.Max(0d, (peakMagnitude - state.SolarMagnitude) / drawnExtent);
        // This is cubic near the peak and tends to belowPeak far from it, so modelExtent follows
        // the model far out and flattens onto the peak. At belowPeak 1 the rounding is 0.5.
        double rounding = belowPeak * belowPeak * belowPeak / (1d + belowPeak * belowPeak);
        double modelExtent = peakMagnitude - drawnExtent * rounding;

        // Nothing is blended at magnitude 0 and all of the rounding from 0.1 on, so first contact
        // follows the model.
        double limbHold = LunarModel.SmoothStep(0d, 0.1, state.SolarMagnitude);
        double effectiveMagnitude = state.SolarMagnitude + (modelExtent - state.SolarMagnitude) * limbHold;
        // This inverts magnitude = (rSun + rMoon - separation) / (2 rSun), floored at 0 for a
        // centred disc.
        return Math.Max(0d,
            state.SunAngularRadiusDeg + state.ObserverMoonRadiusDeg - 2d * state.SunAngularRadiusDeg * effectiveMagnitude);
    }

    /// <summary>Fractional area of the solar disc obscured at centre separation
    /// <paramref name="separation"/>.</summary>
    public static double ObscurationAtSeparation(LunarState state, double separation)
    {
        double solar = state.SunAngularRadiusDeg;
        double area = LunarModel.CircleOverlapArea(solar, state.ObserverMoonRadiusDeg, separation);
        return area / (Math.PI * solar * solar);
    }
}
