/*
 * Holds the adjustable lunar settings. Only the synodic period is stored; the sidereal, draconic
 * and anomalistic periods are derived from it through one shared scale, so they keep the same
 * ratios to each other as the Earth values.
 */
namespace MoonPhases;

/// <summary>Writable configuration surface for the lunar sub-model.</summary>
internal sealed class LunarSettings
{
    public double TimeScale
    {
        // Example: a synodic period twice the Earth value gives TimeScale 2, so every derived
        // period doubles too.
        get { return SynodicPeriodDays / LunarModel.EarthSynodicMonth; }
    }

    public double SiderealPeriodDays { get { return LunarModel.EarthSiderealMonth * TimeScale; } }

    public double DraconicPeriodDays { get { return LunarModel.EarthDraconicMonth * TimeScale; } }

    public double AnomalisticPeriodDays { get { return LunarModel.EarthAnomalisticMonth * TimeScale; } }

    public double SynodicPeriodDays = LunarModel.EarthSynodicMonth;
    public double InclinationDeg = LunarModel.EarthInclinationDeg;
    public bool EllipticalOrbit = true;
    public bool DistanceVariation = true;
    public bool OrbitalInclination = true;
    public double UmbraEnlargement = 1.02;
    public bool Perturbations = true;

    internal double CachedParallaxE;
    internal double CachedParallaxB;
    internal double CachedObserverDistanceKm;
    internal double CachedPeakMagnitude;

    internal long CachedLunation = long.MinValue;
}
