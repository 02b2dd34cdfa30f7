namespace MoonPhases {
/// Lighting inputs for rendering the lunar disc: Sun direction, phase angle,
/// earthshine, dark-side opacity, tone curve, shadows and the eclipse profile.
sealed class DiscLighting {
	/// <summary>
	/// Sun direction defaults to (0, 0, 1), a unit vector; Eclipse stays null unless assigned.
	/// </summary>
	public double SunX = 0.0, SunY = 0.0, SunZ = 1.0;
	public double PhaseAngleRad = 0;
	public double Earthshine = 0;
	public Rgb EarthshineColor = new Rgb(1.0, 1.0, 1.0);
	public double DarkSideOpacity = 1.0;
	public double ToneExponent = 0.3;
	public bool Shadows = true;
	public EclipseOptics Eclipse;
	public double ShadowX;
	public double ShadowY;
	public bool LinearOutput = false;
}
}
