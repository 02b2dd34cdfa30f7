using System;

namespace MoonPhases {
/// Volumetric atmosphere for in-engine rendering.
/// Exponential Rayleigh and Mie density profiles with a triangular ozone layer, and
/// scattering coefficients scaled to the three RGB wavelengths.  Phase functions:
/// Rayleigh for the molecules, Cornette-Shanks Mie with a blended forward lobe for the
/// aerosol.  Optical depth is integrated along slanted rays from the ground (tabulated
/// over elevation for the transmittance) and along tangent rays across the atmosphere.
static class Atmosphere {
	/// <summary>
	/// The shell is 60 km thick; every ray length below ends at this sphere, so nothing above it is
	/// counted.
	/// </summary>
	public const double GroundRadiusM = 6.36e6;
	public const double TopRadiusM = 6.36e6 + 60e3;
	public const double RayleighScaleM = 8.0e3;
	public const double MieScaleM = 1.2e3;
	public const double MiePhaseG = 0.80;
	public const double MieSingleScattering = 0.90; // single-scattering albedo of the Mie extinction

	public static readonly Rgb Wavelengths = new Rgb(6.12e-7, 5.49e-7, 4.65e-7);
	const double rayleighExp = 4.0;
	const double mieExp = -1.3;
	/// <summary>
	/// Rayleigh scales as wavelength^-4 from a 680 nm reference: red gets 5.802e-6 × (680/612)^4 ≈
	/// 8.84e-6 per metre. These nanometre literals do not read Wavelengths, so edit both together.
	/// </summary>
	public static readonly Rgb RayleighScattering = new Rgb(
		5.802e-6 * Math.Pow(680.0 / 612.0, rayleighExp),
		5.802e-6 * Math.Pow(680.0 / 549.0, rayleighExp),
		5.802e-6 * Math.Pow(680.0 / 465.0, rayleighExp));
	/// <summary>
	/// Angstrom law with exponent −1.3 about 550 nm: blue (465 nm) gets about 24% more than at 550
	/// nm.
	/// </summary>
	public static readonly Rgb MieExtinction = new Rgb(
		4.440e-6 * Math.Pow(612.0 / 550.0, mieExp),
		4.440e-6 * Math.Pow(549.0 / 550.0, mieExp),
		4.440e-6 * Math.Pow(465.0 / 550.0, mieExp));
	public static readonly Rgb OzoneAbsorption = new Rgb(2.63326e-6, 1.71968e-6, 0.32244e-6);

	/// Density profiles at a given height above the ground.
	static void Densities(double heightM, out double rayleigh, out double mie, out double ozone) {
		rayleigh = Math.Exp(-heightM / RayleighScaleM);
		mie = Math.Exp(-heightM / MieScaleM);
		double ozoneKm = heightM / 1000.0;
		// Ozone is a tent: zero below 10 km, 1 at 25 km, back to zero at 40 km and above.
		ozone = ozoneKm < 25.0 ? Math.Max(0.0, (ozoneKm - 10.0) / 15.0)
			: Math.Max(0.0, 1.0 - (ozoneKm - 25.0) / 15.0);
	}

	/// Volumetric extinction coefficient (per metre) at a height.
	public static Rgb Extinction(double heightM, double aerosolFactor = 1.0) {
		Densities(heightM, out double r, out double m, out double oz);
		// aerosolFactor scales only the Mie term; Rayleigh and ozone stay fixed.
		return RayleighScattering * r + MieExtinction * (m * aerosolFactor) + OzoneAbsorption * oz;
	}

	/// Optical depth along a straight ray from sea level at the given elevation
	/// (degrees above the horizon) to the top of the atmosphere.
	public static Rgb OpticalDepth(double altitudeDeg, double aerosolFactor = 1.0, int steps = 400) {
		// Sine of the elevation is the cosine of the zenith angle; elevations below the horizon
		// are treated as level.
		double cos = Math.Sin(Math.Max(0.0, altitudeDeg) * Math.PI / 180.0);
		double R = GroundRadiusM;
		double rt = TopRadiusM;
		// Length of the ray from the ground point out to the top sphere.
		double length = -R * cos + Math.Sqrt(R * R * (cos * cos - 1.0) + rt * rt);
		Rgb depth = new Rgb(0, 0, 0);
		// Midpoint rule. At the zenith the ray is 60 km long; level it is sqrt(rt² − R²) ≈ 876 km,
		// or about 2.2 km per step at 400 steps.
		double ds = length / steps;
		for (int i = 0; i < steps; i++) {
			double s = (i + 0.5) * ds;
			// Law of cosines: distance from the planet centre.
			double radius = Math.Sqrt(R * R + s * s + 2.0 * R * s * cos);
			Rgb ext = Extinction(radius - R, aerosolFactor);
			depth += ext * ds;
		}
		return depth;
	}

	/// Sun transmittance through the atmosphere at an elevation, tabulated for speed.
	static Rgb[] transmittanceLut;
	const int LutSize = 512;
	const double LutMinDeg = -2.0;
	const double LutMaxDeg = 90.0;

	public static Rgb Transmittance(double altitudeDeg) {
		// Built once, on the first call; later calls only interpolate.
		if (transmittanceLut == null) {
			transmittanceLut = new Rgb[LutSize];
			for (int i = 0; i < LutSize; i++) {
				// Entries are about 0.18° apart. All entries below 0° equal the level value,
				// because OpticalDepth clamps the elevation.
				double a = LutMinDeg + (LutMaxDeg - LutMinDeg) * i / (LutSize - 1.0);
				Rgb depth = OpticalDepth(a);
				transmittanceLut[i] = Rgb.Exp(depth * -1.0);
			}
		}
		double t = (Math.Max(LutMinDeg, Math.Min(LutMaxDeg, altitudeDeg)) - LutMinDeg)
			/ (LutMaxDeg - LutMinDeg) * (LutSize - 1.0);
		// Capping lo at LutSize − 2 keeps lo + 1 in range at 90°, where t = 511 and the fraction
		// is 1. At 0°, t = 2/92 × 511 ≈ 11.1.
		int lo = Math.Min(LutSize - 2, (int)t);
		return Rgb.Lerp(transmittanceLut[lo], transmittanceLut[lo + 1], t - lo);
	}

	/// Atmospheric refraction in arc-minutes for a true elevation in degrees.
	/// This is the Saemundsson formula, evaluated for true altitude above
	/// -1.9 degrees: it returns the offset to ADD to the geometric altitude to get the
	/// apparent (refracted) one.
	public static double RefractionArcmin(double trueAltitudeDeg) {
		// The floor keeps the tangent argument positive: at −1.9° it is −1.9 + 10.3/3.21 ≈ 1.31°.
		// At 0° the result is about 29 arcmin.
		double alt = Math.Max(-1.9, trueAltitudeDeg);
		double refractionDeg =
			  1.02 / Math.Tan((alt + 10.3 / (alt + 5.11)) * Math.PI / 180.0);
		// Near the zenith the argument passes 90°, the tangent turns negative, and the clamp
		// returns zero.
		return Math.Max(0.0, refractionDeg);
	}

	/// Apparent (refracted) elevation of an object whose true elevation is `trueAltitudeDeg`.
	public static double ApparentAltitude(double trueAltitudeDeg) {
		return trueAltitudeDeg + RefractionArcmin(trueAltitudeDeg) / 60.0;
	}

	/// Vertical squash of a disc from refraction: the local rate of change of apparent
	/// altitude with true altitude, clamped to [0.5, 1].
	public static double VerticalFlattening(double trueAltitudeDeg) {
		// Central difference over 0.1°. Below about −1.85° both samples get the same clamped
		// refraction, so the ratio is 1.
		double low = ApparentAltitude(trueAltitudeDeg - 0.05);
		double high = ApparentAltitude(trueAltitudeDeg + 0.05);
		return Math.Max(0.5, Math.Min(1.0, (high - low) / 0.1));
	}

	/// Mie phase function (Cornette-Shanks).
	public static double MiePhase(double cosTheta, double g = MiePhaseG) {
		return (3.0 / (8.0 * Math.PI)) * (1 - g * g) / (2 + g * g)
			* (1 + cosTheta * cosTheta) / Math.Pow(1 + g * g - 2 * g * cosTheta, 1.5);
	}

	/// The lobe carrying the Mie-depth aureole: a tight Henyey-Greenstein forward peak
	/// blended with the broader Mie phase, so the curve is bright right against the
	/// Sun, falls over a few degrees, and the tail decays smoothly.
	public const double CoarseFraction = 0.15;
	public const double CoarseG = 0.98;

	public static double AureolePhase(double cosTheta) {
		double g = CoarseG;
		double broad = (1 - g * g) / (4 * Math.PI * Math.Pow(1 + g * g - 2 * g * cosTheta, 1.5));
		// Both lobes are normalised phase functions, so the blend stays normalised only while 0.85
		// and CoarseFraction sum to one.
		return 0.85 * MiePhase(cosTheta) + CoarseFraction * broad;
	}

	/// Rayleigh phase function.
	public static double RayleighPhase(double cosTheta) {
		return (3.0 / (16.0 * Math.PI)) * (1 + cosTheta * cosTheta);
	}

	/// In-scattered radiance toward a direction `angleRad` from the source: Rayleigh
	/// plus Mie in-scatter over the source's column, weighted by each phase function
	/// and attenuated by the column's transmittance.
	public static Rgb Aureole(double angleRad, double sourceAltitudeDeg, double aerosolFactor) {
		double alt = Math.Max(0.0, sourceAltitudeDeg);
		Rgb rayleighDepth = OpticalDepthOf(alt, true, aerosolFactor);
		Rgb mieDepth = OpticalDepthOf(alt, false, aerosolFactor);
		double cos = Math.Cos(angleRad);
		// The table holds aerosolFactor 1 only; other factors are integrated directly at 200
		// steps.
		Rgb trans = aerosolFactor == 1.0 ? Transmittance(alt)
			: Rgb.Exp(OpticalDepth(alt, aerosolFactor, 200) * -1.0);
		// mieDepth is extinction, so the single-scattering albedo turns it into scattering. Ozone
		// enters only through the transmittance.
		return (rayleighDepth * RayleighPhase(cos) + mieDepth * (AureolePhase(cos) * MieSingleScattering)) * trans;
	}

	/// <summary>
	/// Same slanted ray as OpticalDepth, but for one species at 200 steps: the density integral
	/// times the Rayleigh scattering, or times the Mie extinction scaled by aerosolFactor.
	/// </summary>
	static Rgb OpticalDepthOf(double altitudeDeg, bool rayleigh, double aerosolFactor) {
		double cos = Math.Sin(altitudeDeg * Math.PI / 180.0);
		double R = GroundRadiusM;
		double rt = TopRadiusM;
		double length = -R * cos + Math.Sqrt(R * R * (cos * cos - 1.0) + rt * rt);
		int steps = 200;
		double ds = length / steps;
		double depth = 0.0;
		for (int i = 0; i < steps; i++) {
			double s = (i + 0.5) * ds;
			double radius = Math.Sqrt(R * R + s * s + 2.0 * R * s * cos);
			double h = radius - R;
			depth += (rayleigh ? Math.Exp(-h / RayleighScaleM) : Math.Exp(-h / MieScaleM)) * ds;
		}
		if (rayleigh) return RayleighScattering * depth;
		return MieExtinction * (depth * aerosolFactor);
	}

	/// Optical depth of a TANGENT ray: one that passes the sphere at a fixed height above
	/// the ground, integrated straight across the whole atmosphere.  The sample points
	/// are spaced quadratically in path length, so they crowd near the tangent point
	/// where the air is densest.
	public static Rgb TangentOpticalDepth(double tangentHeightM, int steps = 600) {
		double R = GroundRadiusM;
		double rt = TopRadiusM;
		double ds = Math.Sqrt(rt * rt - (R + tangentHeightM) * (R + tangentHeightM));
		// At or above the 60 km top the square root is zero or NaN; the negated test catches both.
		if (!(ds > 0)) return new Rgb(0, 0, 0);
		Rgb depth = new Rgb(0, 0, 0);
		for (int i = 0; i < steps; i++) {
			double a = (double)i / steps, b = (double)(i + 1) / steps;
			// Sample i spans (i/steps)² to ((i+1)/steps)² of the half-chord, so the first segment
			// is only ds/steps² long.
			double s0 = a * a * ds, s1 = b * b * ds;
			double s = 0.5 * (s0 + s1);
			double radius = Math.Sqrt((R + tangentHeightM) * (R + tangentHeightM) + s * s) - R;
			depth += Extinction(radius, 1.0) * (s1 - s0);
		}
		// Only the half from the tangent point outward is integrated; the ray is symmetric, hence
		// the doubling.
		return depth * 2.0;
	}
}
}
