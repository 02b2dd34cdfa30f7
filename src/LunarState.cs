/*
 * Carries one evaluated state of the lunar model as plain fields: orbital phases and anomalies,
 * Sun and Moon geometry, brightness, and solar and lunar eclipse measures, plus three properties
 * derived from the stored angles.
 */
namespace MoonPhases;

/// <summary>Complete kinematic state of the observer-relative lunar model.</summary>
internal struct LunarState
{
    public double AstroTimeDays;
    public double SynodicPhase01;
    public double SiderealPhase01;
    public double DraconicPhase01;
    public double AnomalisticPhase01;
    public double MeanAnomalyRad;
    public double EccentricAnomalyRad;
    public double TrueAnomalyRad;
    public double EquationOfCenterDeg;
    public double PerturbationDeg;
    public double ElongationDeg;
    public double ArgumentOfLatitudeDeg;
    public double LunarLatitudeDeg;
    public double MoonDistanceKm;
    public double MoonAngularRadiusDeg;
    public double SunAngularRadiusDeg;
    public double SunMoonSeparationDeg;
    public double PhaseAngleDeg;
    public double IlluminatedFraction;
    public bool IsWaxing;
    public double RelativeBrightness;
    public double EarthshineFactor01;
    public double ObserverOffsetE;
    public double ObserverOffsetB;
    public double ObserverMoonRadiusDeg;
    /// <summary>
    /// EclipseVisuals treats a SolarObscuration01 at or below zero as no eclipse, and otherwise
    /// draws towards the larger of SolarPeakMagnitude and SolarMagnitude.
    /// </summary>
    public double SolarSeparationDeg;
    public double SolarObscuration01;
    public double SolarMagnitude;
    public double SolarPeakMagnitude;
    public EclipseKind SolarEclipse;
    public double ShadowSeparationDeg;
    public double UmbraRadiusDeg;
    public double PenumbraRadiusDeg;
    public double PenumbralMagnitude;
    public double UmbralMagnitude;
    public double PenumbralCoverage01;
    public double UmbralCoverage01;
    public EclipseKind LunarEclipse;
    public double LunarEclipseDimming01;

    public double SignedElongationDeg { get { return LunarModel.Wrap180(ElongationDeg); } }
    /// <summary>
    /// Example: an equation of centre of 5° and a perturbation of 1° give a libration longitude of
    /// -6°.
    /// </summary>
    public double LibrationLongitudeDeg { get { return -(EquationOfCenterDeg + PerturbationDeg); } }
    /// <summary>
    /// Ranges over ±6.68°, reaching 6.68 when the argument of latitude is 90°.
    /// </summary>
    public double LibrationLatitudeDeg { get { return 6.68 * System.Math.Sin(ArgumentOfLatitudeDeg * System.Math.PI / 180d); } }
}
