using System;

namespace MoonPhases
{
    /// <summary>
    /// Display tone mapping of luminance ratios relative to the full-Moon reference.
    /// </summary>
    internal static class ToneMap
    {
        public const double ChromaticAdaptation = 0.66;
        public const double LocalRange = 0.916;

        public const float DisplayFull = 0.70f;

        /// <summary>
        /// Per-channel gains that partly neutralize the tint of the reference color, normalized to keep its luminance.
        /// </summary>
        public static Rgb AdaptationFactor(Rgb reference)
        {
            double lum = Math.Max(1e-9, reference.Luminance);
            Rgb normal = reference * (1.0 / lum);
            Rgb raw = new Rgb(Math.Pow(normal.R, -ChromaticAdaptation), Math.Pow(normal.G, -ChromaticAdaptation), Math.Pow(normal.B, -ChromaticAdaptation));
            // Dividing by the adapted reference's luminance keeps that luminance unchanged.
            return raw * (1.0 / Math.Max(1e-9, (normal * raw).Luminance));
        }

        /// <summary>Power-law mapping of a luminance ratio; a ratio of 1 maps to DisplayFull.</summary>
        public static double Apply(double ratioToFull, double k)
        {
            // Non-positive ratios return 0 before Pow sees them.
            if (ratioToFull <= 0) return 0;
            return DisplayFull * Math.Pow(ratioToFull, k);           // k = 0 gives a flat DisplayFull
        }

        /// <summary>
        /// Local adaptation: log luminance around the adaptation level, with a tanh-compressed part weighted by 1 - k.
        /// The color ratios are kept.
        /// </summary>
        public static Rgb ApplyLocal(Rgb ratio, double adaptation, double k)
        {
            double lum = ratio.Luminance;
            // Near-black inputs return black instead of dividing by their luminance.
            if (lum <= 1e-12) return new Rgb(0, 0, 0);
            double center = Math.Log(Math.Max(1e-9, adaptation));
            double normalized = Math.Log(lum) - center;
            // With k 1 the output is DisplayFull times the luminance, linear. With k 0 it stays
            // within e^(+-LocalRange) of the adaptation level. A luminance equal to the adaptation
            // maps to DisplayFull x adaptation^k.
            double exponent = k * center + k * normalized + (1.0 - k) * LocalRange * Math.Tanh(normalized / LocalRange);
            return ratio * (DisplayFull * Math.Exp(exponent) / lum);
        }

        /// <summary>Applies Apply to the luminance and keeps the color ratios.</summary>
        public static Rgb ApplyRgb(Rgb ratio, double k)
        {
            double lum = ratio.Luminance;
            if (lum <= 1e-12) return new Rgb(0, 0, 0);
            return ratio * (Apply(lum, k) / lum);
        }
    }
}
