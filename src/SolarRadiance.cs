/*
 * Angular glare helpers. EyeGlare gives a glare profile that falls with angle and is clamped at
 * 0.1 deg, EyeHalo integrates it over a uniform disc, SolidAngle gives a cap's solid angle and
 * EdgeFade gives a smoothstep edge ramp.
 */
using System;

namespace MoonPhases
{
    internal static class SolarRadiance
    {
        public const double Exposure = 4.0;

        /// <summary>Glare of a uniform disc of the given radius seen at the given angle, integrated over logarithmically spaced rings.</summary>
        public static double EyeHalo(double angleDeg, double radiusDeg, int rings = 256)
        {
            angleDeg = Math.Abs(angleDeg);
            radiusDeg = Math.Max(1e-5, radiusDeg);
            double outer = angleDeg + radiusDeg;
            // Rings are spaced evenly in ln(1 + rho/0.1) out to the disc's far edge, so they crowd
            // near the center, and 0.1*eta*dEta is each ring's width in degrees.
            double dEta = Math.Log(1.0 + outer / 0.1) / rings;
            double sum = 0.0;
            for (int k = 0; k < rings; k++)
            {
                double eta = Math.Exp((k + 0.5) * dEta);
                double rho = 0.1 * (eta - 1.0);
                double cosine;
                // cosine is the fraction of the ring of radius rho, centered on the viewing
                // direction, that lies inside the disc, found by the law of cosines.
                if (angleDeg + rho <= radiusDeg) cosine = 1.0;
                else if (rho >= angleDeg + radiusDeg || rho + radiusDeg <= angleDeg) cosine = 0.0;
                else cosine = Math.Acos(Math.Max(-1.0, Math.Min(1.0, (angleDeg * angleDeg + rho * rho - radiusDeg * radiusDeg) / (2.0 * angleDeg * rho)))) / Math.PI;
                sum += EyeGlare(rho) * cosine * rho * (0.1 * eta) * dEta;
            }
            double degToRad = Math.PI / 180.0;
            return sum * 2.0 * Math.PI * degToRad * degToRad;
        }

        /// <summary>
        /// The cap area 2π(1 - cos r) is written as 4π sin²(r/2).
        /// </summary>
        public static double SolidAngle(double radiusDeg) => 4.0 * Math.PI * Math.Pow(Math.Sin(radiusDeg * Math.PI / 360.0), 2);

        public static double EyeGlare(double angleDeg)
        {
            double theta = Math.Max(0.1, angleDeg);
            double K = 1.0 + Math.Pow(0.4, 4);
            return 10.0 / (theta * theta * theta) + (5.0 / (theta * theta) + 0.1 / theta) * K + 0.0025;
        }

        /// <summary>Smooth step from zero at the extent to one a quarter of the extent inside it.</summary>
        public static double EdgeFade(double radius, double extent)
        {
            double t = Math.Max(0.0, Math.Min(1.0, (extent - radius) / (extent * 0.25)));
            return t * t * (3.0 - 2.0 * t);
        }
    }
}
