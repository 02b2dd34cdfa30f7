using System;

namespace MoonPhases {
/// Parameters of the Hapke bidirectional reflectance model: single-scattering albedo,
/// double Henyey-Greenstein phase function, shadow-hiding and coherent-backscatter
/// opposition surges, and macroscopic roughness (mean slope in radians).
struct HapkeParameters {
	/// <summary>
	/// C between −1 and 1 keeps both lobe weights non-negative.
	/// </summary>
	public double W, B, C;          // single-scattering albedo, lobe width, lobe weighting
	public double Bs0, Hs;          // shadow-hiding opposition surge
	public double Bc0, Hc;          // coherent backscatter (0 = not modelled)
	public double ThetaBar;

	/// Global lunar parameter set.
	public static HapkeParameters LrocGlobal {
		get {
			return new HapkeParameters {
				W = 0.3955, B = 0.2279, C = 0.4242, Bs0 = 1.6595, Hs = 0.0505,
				Bc0 = 0.0, Hc = 1.0, ThetaBar = 0.4128925411442985
			};
		}
	}
}

static class Hapke {
	const double InvFourPi = 1.0 / (4.0 * Math.PI);

	/// Hapke reflectance (per steradian) for mu0, mu, phase g, azimuth psi.
	/// Returns 0 where mu0 or mu <= 0.
	public static double Reflectance(double mu0, double mu, double g, double psi,
			in HapkeParameters p) {
		if (mu0 <= 0 || mu <= 0) return 0;
		Roughness(mu0, mu, psi, p.ThetaBar, out double mu0e, out double mue, out double shadow);
		double cosG = Math.Cos(g);
		double phase = DoubleHenyeyGreenstein(cosG, p.B, p.C);
		// Shadow-hiding opposition surge: Bs0 at zero phase, with angular width Hs.
		double tanHalf = Math.Tan(0.5 * Math.Min(g, 3.1));
		double surge = p.Bs0 / (1.0 + tanHalf / Math.Max(1e-6, p.Hs));
		// Multiple scattering uses the roughness-corrected cosines, not the raw ones.
		double M = H(mu0e, p.W) * H(mue, p.W) - 1.0;
		double B = phase * (1.0 + surge);
		double coherent = 1.0;
		if (p.Bc0 > 0) {
			double tanChc = tanHalf / Math.Max(1e-6, p.Hc);
			double chc = (1.0 + (1.0 - Math.Exp(-tanChc)) / Math.Max(1e-9, tanChc))
				/ (2.0 * (1.0 + tanChc) * (1.0 + tanChc));
			coherent = 1.0 + p.Bc0 * chc;
		}
		// The roughness shadowing factor multiplies the entire reflectance.
		double scattering = p.W * InvFourPi * mu0e / (mu0e + mue) * (M + B);
		double r = scattering * coherent * shadow;
		// Negative results from rounding come back as zero.
		return r > 0 ? r : 0;
	}

	/// Two-lobe Henyey-Greenstein phase function: `b` sets the lobe width, `c` weights
	/// one lobe against the other.
	public static double DoubleHenyeyGreenstein(double cosG, double b, double c) {
		double b2 = b * b;
		double fore = (1.0 - b2) / Math.Pow(1.0 - 2.0 * b * cosG + b2, 1.5);
		double back = (1.0 - b2) / Math.Pow(1.0 + 2.0 * b * cosG + b2, 1.5);
		return 0.5 * (1.0 + c) * fore + 0.5 * (1.0 - c) * back;
	}

	/// Approximation of Chandrasekhar's H function for multiple scattering.
	/// `x` is the cosine of the relevant angle (mu0 or mu);
	/// `w` is the single-scattering albedo.
	public static double H(double x, double w) {
		// With W = 0.3955, r0 ≈ 0.125. The floor under 1 − w avoids NaN if w exceeds 1.
		double root = Math.Sqrt(Math.Max(0, 1.0 - w));
		double r0 = (1.0 - root) / (1.0 + root);
		// x is floored so that (1 + x)/x stays finite at x = 0.
		x = Math.Max(1e-6, x);
		double logTerm = Math.Log((1.0 + x) / x);
		double inner = 1.0 - w * x * (r0 + 0.5 * (1.0 - 2.0 * r0 * x) * logTerm);
		return 1.0 / Math.Max(1e-6, inner);
	}

	/// Hapke macroscopic-roughness correction: theta_bar is the mean slope of the
	/// macro-facets.  Returns the effective cosines for the sun-facing (mu0e) and
	/// viewer-facing (mue) directions and the shadowing factor.  `psi` is the azimuth
	/// angle between the planes of incidence and emission.
	public static void Roughness(double mu0, double mu, double psi, double thetaBar,
			out double mu0e, out double mue, out double shadow) {
		// A near-zero mean slope is a smooth surface: cosines unchanged, no shadowing.
		if (thetaBar <= 0.0001) {
			mu0e = mu0; mue = mu; shadow = 1.0; return;
		}
		// mu is clamped to 1 so that rounding just above 1 cannot make Acos return NaN.
		double i = Math.Acos(Math.Min(1.0, mu0));           // incidence angle
		double e = Math.Acos(Math.Min(1.0, mu));            // emission angle
		double tanThetaBar = Math.Tan(thetaBar);
		double cotThetaBar = 1.0 / tanThetaBar;
		double sc = 1.0 / Math.Sqrt(1.0 + Math.PI * tanThetaBar * tanThetaBar);
		psi = Math.Max(0, Math.Min(Math.PI, psi));
		// Capping the half-angle at 1.5 rad keeps the tangent finite at psi = π, where etap ≈
		// 6e-13.
		double etap = Math.Exp(-2.0 * Math.Tan(Math.Min(0.5 * psi, 1.5)));
		double sinPsi2Half = Math.Sin(0.5 * psi) * Math.Sin(0.5 * psi);
		double cosPsi = Math.Cos(psi);
		double xi1 = E1(i, cotThetaBar), f1 = E2(i, cotThetaBar);
		double xi2 = E1(e, cotThetaBar), f2 = E2(e, cotThetaBar);
		double eta1 = sc * (Math.Cos(i) + Math.Sin(i) * tanThetaBar * f1 / (2.0 - xi1));
		double eta2 = sc * (Math.Cos(e) + Math.Sin(e) * tanThetaBar * f2 / (2.0 - xi2));
		// Which formulas apply depends on whether incidence or emission is larger; the branches
		// swap the roles of the two angles.
		if (i <= e) {
			double sigma = 2.0 - xi2 - psi / Math.PI * xi1;
			mu0e = sc * (Math.Cos(i) + Math.Sin(i) * tanThetaBar * (cosPsi * f2 + sinPsi2Half * f1) / sigma);
			mue  = sc * (Math.Cos(e) + Math.Sin(e) * tanThetaBar * (f2 - sinPsi2Half * f1) / sigma);
			shadow = mue / eta2 * mu0 / eta1 * sc
				/ (1.0 - etap + etap * sc * mu0 / eta1);
		} else {
			double sigma = 2.0 - xi1 - psi / Math.PI * xi2;
			mu0e = sc * (Math.Cos(i) + Math.Sin(i) * tanThetaBar * (f1 - sinPsi2Half * f2) / sigma);
			mue  = sc * (Math.Cos(e) + Math.Sin(e) * tanThetaBar * (cosPsi * f1 + sinPsi2Half * f2) / sigma);
			shadow = mue / eta2 * mu0 / eta1 * sc
				/ (1.0 - etap + etap * sc * mu / eta2);
		}
		// Floors keep the later mu0e + mue division and the H function away from zero or negative
		// cosines.
		mu0e = Math.Max(1e-6, mu0e);
		mue = Math.Max(1e-6, mue);
		shadow = Math.Max(0, shadow);
	}

	/// Roughness auxiliary E1(x) = exp(-(2/π) cot(theta_bar) / tan(x)).
	static double E1(double x, double cotT) {
		double t = Math.Tan(x);
		// At normal incidence the exponent tends to minus infinity, so the limit 0 is returned
		// directly; E2 does the same.
		return t < 1e-9 ? 0 : Math.Exp(-2.0 / Math.PI * cotT / t);
	}

	/// Roughness auxiliary E2(x) = exp(-(1/π) cot²(theta_bar) / tan²(x)).
	static double E2(double x, double cotT) {
		double t = Math.Tan(x);
		return t < 1e-9 ? 0 : Math.Exp(-1.0 / Math.PI * cotT * cotT / (t * t));
	}

	/// Azimuth angle at the surface between the sun and viewer directions projected
	/// onto the tangent plane, from mu0, mu and the cosine of the phase angle.
	public static double Azimuth(double mu0, double mu, double cosG) {
		// mu0 = cos(incidence), mu = cos(emission), cosG = cos(phase).
		// cosPhi = (cosPhase − mu0*mu) / sin(incidence)*sin(emission)
		double s0 = Math.Sqrt(Math.Max(0, 1.0 - mu0 * mu0));
		double sE = Math.Sqrt(Math.Max(0, 1.0 - mu * mu));
		if (s0 < 1e-6 || sE < 1e-6) return 0;  // grazing geometry: azimuth undefined
		double cosPhi = (cosG - mu0 * mu) / (s0 * sE);
		// Clamped so rounding cannot push the value outside Acos's domain.
		return Math.Acos(Math.Max(-1, Math.Min(1, cosPhi)));
	}

	/// Reflectance integrated over the visible disc at phase angle g, sampled on a
	/// grid over the unit disc.
	public static double DiscIntegrated(double g, in HapkeParameters p, int grid = 160) {
		double sinG = Math.Sin(g), cosG = Math.Cos(g);
		// Source direction in disc-centred frame: s = (sinG, 0, cosG).  x = east,
		// y = north-up, z = toward viewer.  A surface point (dx, dy, dz) with
		// dx² + dy² < 1 and dz = sqrt(1 - dx² - dy²) has mu = dz, mu0 = s·d,
		// psi = Acos((cos g − mu0·mu) / sqrt((1-mu0²)(1-mu²))).
		double sumI = 0;
		int n = 0;
		for (int gy = 0; gy < grid; gy++) {
			double dy = (gy + 0.5) / grid * 2.0 - 1.0;
			for (int gx = 0; gx < grid; gx++) {
				double dx = (gx + 0.5) / grid * 2.0 - 1.0;
				double r2 = dx * dx + dy * dy;
				if (r2 >= 1) continue;
				// n counts every disc point, lit or not, so unlit points add zero and the mean
				// covers the whole disc. A grid of 160 gives about 20100 points.
				n++;
				double dz = Math.Sqrt(1.0 - r2);
				double mu = dz;
				double mu0 = dx * sinG + dz * cosG;
				if (mu0 <= 0) continue;
				double psi = Azimuth(mu0, mu, cosG);
				sumI += Reflectance(mu0, mu, g, psi, p);
			}
		}
		// Only a non-positive grid leaves n at zero.
		if (n <= 0) return 0;
		// Mean over the unit disc times its area π.
		return Math.PI * sumI / n;
	}
}
}
