namespace MoonPhases
{
    /// <summary>
    /// Annular applies only to solar eclipses; Penumbral applies only to lunar ones.
    /// </summary>
    internal enum EclipseKind
    {
        None,
        Penumbral,
        Partial,
        Total,
        Annular,
    }

    /// <summary>
    /// One solar or lunar eclipse: its kind, time of maximum, magnitude, the start and end of its
    /// penumbral, partial and central stages (all in days), and the moon's size and distance.
    /// </summary>
    internal struct EclipseEvent
    {
        public bool IsSolar;
        public EclipseKind Kind;
        /// <summary>
        /// All times share one day-based scale so they can be compared with each other directly.
        /// </summary>
        public double MaximumDays;
        public double Magnitude;
        public double PartialStartDays, PartialEndDays;
        public double CentralStartDays, CentralEndDays;
        public double PenumbralStartDays, PenumbralEndDays;
        public double MoonAngularRadiusDeg, MoonDistanceKm;
    }
}
