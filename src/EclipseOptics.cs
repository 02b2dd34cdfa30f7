using System;

namespace MoonPhases {
/// Radial brightness profile of the planet's shadow on the moon during an eclipse:
/// the fraction of the limb-darkened Sun disc seen past the planet and its atmosphere,
/// plus sunlight refracted through the atmosphere's limb, attenuated by the tangent-ray
/// optical depth and partly blocked below the cloud top.
internal sealed class EclipseOptics {
	public const double PlanetRadiusKm = 6371.0;
	public const double SunRadiusRad = 0.004652349654116085;
	/// Deflection of a ray grazing the surface; it falls off with height over the
	/// density scale.
	public const double GrazingDeflectionRad = 0.020362174606600513;
	public const double DensityScaleKm = 7.4;
	public const double AtmosphereTopKm = 80.0;
	/// Linear limb-darkening coefficient of the Sun's disc.
	public const double LimbDarkening = 0.6;
	private const int Bins = 600;
	public const int ProfileBins = Bins;

	private readonly double maxRadiusKm;
	private readonly Rgb[] light;

	public double MaxRadiusKm => maxRadiusKm;
	public Rgb Profile(int bin) { return light[bin]; }
	public double MoonDistanceKm { get; }
	public double CloudTopKm { get; }
	public double RefractedScale { get; }
	/// Fraction of the refracted light that passes below the cloud top.
	public double ClearSkyFraction { get; }

	public EclipseOptics(double moonDistanceKm, double cloudTopKm = 11.0,
			double refractedScale = 1.0, double clearSkyFraction = 0.45) {
		ClearSkyFraction = clearSkyFraction;
		MoonDistanceKm = moonDistanceKm;
		CloudTopKm = cloudTopKm;
		RefractedScale = refractedScale;
		// Planet plus 1.25 projected Sun radii plus a 1500 km margin: at 384400 km, 6371 + 2235 +
		// 1500 ≈ 10106 km, about 16.8 km per bin.
		maxRadiusKm = PlanetRadiusKm + moonDistanceKm * SunRadiusRad * 1.25 + 1500.0;
		light = new Rgb[Bins];
		Build();
	}

	/// Samples the limb-darkened Sun disc on a grid and, for each radial bin, sums the
	/// part of the disc seen directly past the planet and the refracted limb light.
	private void Build() {
		double D = MoonDistanceKm;
		// Radius of the Sun's disc projected to the moon's distance.
		double R = D * SunRadiusRad;
		int gc = 0;
		const int G = 40;
		var gx = new double[G * G];
		var gy = new double[G * G];
		var gw = new double[G * G];
		double gsum = 0;
		for (int j = 0; j < G; j++)
		for (int i = 0; i < G; i++) {
			double cx = (i + 0.5) / G * 2 - 1, cy = (j + 0.5) / G * 2 - 1;
			double rr = cx * cx + cy * cy;
			if (rr >= 1) continue;
			double cz = Math.Sqrt(1 - rr);
			// Weight 1 at the disc centre, 0.4 at the edge; gsum normalises the sum.
			double w = 1 - LimbDarkening * (1 - cz);
			gx[gc] = cx * R; gy[gc] = cy * R; gw[gc] = w; gsum += w; gc++;
		}
		// Refracted light: each tangent height lands at a radius shifted inward by its
		// deflection over the moon's distance, weighted by its transmittance.
		double binW = maxRadiusKm / Bins;
		var earthLight = new Rgb[Bins];
		double rE = PlanetRadiusKm, alt = AtmosphereTopKm;
		for (double h = 0.25; h < alt; h += 0.01) {
			// Cloud below the cloud top blocks part of the refracted light.
			double cf = (h < CloudTopKm) ? ClearSkyFraction : 1.0;
			double r = rE + h;
			double defl = GrazingDeflectionRad * Math.Exp(-h / DensityScaleKm);
			// At 0.25 km the deflection is about 0.0204 rad, roughly 7830 km at 384400 km, which
			// carries the ray past the axis. Abs folds it back to about 1460 km. Bins past the
			// last are dropped.
			int x = (int)(Math.Abs(r - D * defl) / binW);
			if (x < Bins) {
				// Heights above 60 km lie outside Atmosphere's shell, so their transmittance is 1.
				Rgb transmittance = Rgb.Exp(Atmosphere.TangentOpticalDepth(h * 1000, 200) * -1.0);
				// r × 0.01 is the ring area of the 0.01 km step, less a 2π that the division below
				// also leaves out.
				earthLight[x] += transmittance * (r * 0.01 * cf);
			}
		}
		// Turn the histogram into brightness per unit area of each ring.
		for (int i = 0; i < Bins; i++) {
			double rd = (i + 0.5) * binW;
			earthLight[i] *= RefractedScale / (rd * binW);
		}
		double reach = rE + AtmosphereTopKm;
		for (int i = 0; i < Bins; i++) {
			double rd = i * binW;
			Rgb acc = new Rgb(0, 0, 0);
			double opaque = 0;
			for (int t = 0; t < gc; t++) {
				double px = rd - gx[t], py = -gy[t];
				double ds = Math.Sqrt(px * px + py * py);
				// opaque sums the weight of Sun samples whose line from this point clears the
				// planet and its 80 km atmosphere.
				if (ds > reach) opaque += gw[t];
				// Bin centres sit at (i + 0.5) × binW, hence the half-bin shift.
				double tt = ds / binW - 0.5;
				int lo = Math.Max(0, Math.Min(Bins - 1, (int)Math.Floor(tt)));
				int hi = Math.Min(Bins - 1, lo + 1);
				double f = Math.Max(0, Math.Min(1, tt - lo));
				acc += Rgb.Lerp(earthLight[lo], earthLight[hi], f) * gw[t];
			}
			double frac = opaque / gsum;
			light[i] = new Rgb(frac, frac, frac) + acc * (1.0 / gsum);
		}
	}

	public Rgb At(double radiusKm) {
		double t = radiusKm / maxRadiusKm * (Bins - 1);
		// At or past the outer bin the point gets full sunlight.
		if (t >= Bins - 1) return new Rgb(1, 1, 1);
		int lo = (int)Math.Max(0, t);
		return Rgb.Lerp(light[lo], light[Math.Min(Bins - 1, lo + 1)], t - lo);
	}
}
}
