namespace MoonPhases
{
    /// <summary>
    /// .NET Framework 4.8 has no System.MathF; only PI is provided here.
    /// </summary>
    internal static class MathF
    {
        /// <summary>
        /// Same float value as Math.PI rounded to single precision.
        /// </summary>
        public const float PI = 3.1415927f;
    }
}
