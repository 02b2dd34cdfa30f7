/*
 * Turns a LunarState, the game's sun angle and the day fraction into a MoonSnapshot of world
 * directions, billboard orientation and disc-space values for rendering and lighting. Frame builds
 * a rotated sky frame in which BodyDirection places a body on a circle by path angle, and Place
 * moves off that circle toward the frame's pole axis by a latitude. Build scales real angular
 * sizes to the display size, remaps the eclipse separation, applies parallax and refraction,
 * projects the Sun and the Earth's shadow onto the Moon's disc, and then derives the fade and
 * brightness values. SmoothStep is the shared Hermite ramp.
 */
using System;
using BepInEx;
using UnityEngine;
namespace MoonPhases
{
	internal static class SkyGeometry
	{
		/// <summary>
		/// Rotates forward about the frame's x axis by pathAngle − 90° and negates it. With an
		/// identity frame, a path angle of 0 points straight down and 180 straight up.
		/// </summary>
		public static Vector3 BodyDirection(Quaternion frame, float pathAngleDeg)
		{
			return -(frame * Quaternion.Euler(-90f + pathAngleDeg, 0f, 0f) * Vector3.forward);
		}

		public static Quaternion Frame(float sunAngle)
		{
			return Quaternion.Euler(-90f + sunAngle, 0f, 0f) * Quaternion.Euler(0f, -90f, 0f);
		}

		/// <summary>
		/// Takes the point on the path at sunPathDeg − alongDeg and tilts it toward the frame's
		/// right axis by the latitude using cos/sin weights. A latitude of 0 returns the path point
		/// itself.
		/// </summary>
		public static Vector3 Place(Quaternion frame, float sunPathDeg, double alongDeg,
									double latitudeDeg)
		{
			Vector3 meridian = BodyDirection(frame, sunPathDeg - (float)alongDeg);
			Vector3 east = frame * Vector3.right;
			float latitude = (float)latitudeDeg * Mathf.Deg2Rad;
			return (meridian * Mathf.Cos(latitude) + east * Mathf.Sin(latitude)).normalized;
		}

		// Monotonic visual separation of actual spherical offset magnitudes.
		// While the LOS separation is inside the enlarged body's radius, use
		// the linear map so the analytic shadow centre remains the visible body
		// centre. Only materially outside that radius does the finite-disc
		// overlap shrink to the requested apparent diameter.
		public static double RemapSeparation(double separation, double scale, double limit)
		{
			// A scale of 1 or less, or a zero or negative separation, skips the curve and scales
			// linearly by at least 1.
			if (scale <= 1.0 || separation <= 0.0) return separation * Math.Max(scale, 1.0);
			if (separation <= limit) return separation * scale;
			// Continuous at the limit. Example: scale 3 and limit 0.623216 give abruptness 1.246,
			// so separation = limit returns 1.870 (3 × limit), and the extra term decays toward
			// the unscaled separation with length 1.870.
			double abruptness = (scale - 1.0) * limit;
			double scaleLength = 1.5 * abruptness;
			return separation + abruptness * Math.Exp(-(separation - limit) / scaleLength);
		}

		public static MoonSnapshot Build(LunarState state, float sunAngle, float dayFraction,
			float vanillaMoonRadiusDeg, float fogHeightMin, float fogHeightMax,
			PluginSettings settings, double visualSolarSeparationDeg)
		{
			MoonSnapshot snap = new MoonSnapshot();
			snap.Valid = true;
			snap.State = state;
			Quaternion frame = Frame(sunAngle);
			float sunPathDeg = 360f * dayFraction;
			Vector3 pole = snap.PoleAxis = frame * Vector3.right;
			snap.SunDir = BodyDirection(frame, sunPathDeg);
			double realRadius = LunarModel.MeanMoonAngularRadiusDeg;
			// Ratio of the displayed Moon radius to the real mean radius; for example, a display
			// radius twice the real one gives 2, which also scales the Sun.
			double scale = vanillaMoonRadiusDeg * settings.MoonSizeScale / realRadius;
			snap.DisplayScale = (float)scale;
			snap.MoonRadiusDisplayDeg = (float)(state.ObserverMoonRadiusDeg * scale);
			snap.SunRadiusDisplayDeg = (float)(state.SunAngularRadiusDeg * scale
				* settings.SolarDiscScale);

			double xE = state.ObserverOffsetE, xB = state.ObserverOffsetB;
			// During a solar eclipse, shortens the observer offset to the visual separation while
			// keeping its direction; the offset is never lengthened.
			if (state.SolarObscuration01 > 0.0)
			{
				double mag = Math.Sqrt(xE * xE + xB * xB);
				if (mag > 1e-9 && visualSolarSeparationDeg < mag)
				{
					double keep = visualSolarSeparationDeg / mag;
					xE *= keep;
					xB *= keep;
				}
			}
			double separation = Math.Sqrt(xE * xE + xB * xB);
			double transitionLimit = 0.623216;
			double visibleSeparation = RemapSeparation(separation, scale, transitionLimit);
			// Applying one ratio to both components keeps the offset's direction; at zero
			// separation it falls back to the plain display scale.
			double visibleScale = separation > 1e-9 ? visibleSeparation / separation : scale;
			snap.EclipseMoonDir = Place(frame, sunPathDeg, xE * visibleScale, xB * visibleScale);
			snap.EclipseRotation = Quaternion.LookRotation(snap.EclipseMoonDir, pole);

			// Without astronomical positioning, the Moon sits opposite the Sun on the path.
			float phase = sunPathDeg - 180f;
			if (settings.AstronomicalPosition)
			{
				// The LOS shadow offset itself is the visible body centre.
				snap.MoonDir = snap.EclipseMoonDir;
				snap.MoonTrueDir = Place(frame, sunPathDeg, state.SignedElongationDeg,
					state.LunarLatitudeDeg);
			}
			else
			{
				snap.MoonDir = BodyDirection(frame, phase);
				snap.MoonTrueDir = snap.MoonDir;
			}
			// Parallax lowers the astronomical Moon by the part of the topocentric shift that
			// LunarModel.ApplySolarObserver has not already applied near new moon. Refraction then
			// lifts it to its apparent altitude and flattens its disc.
			double altitude = Math.Asin(Mathf.Clamp(snap.MoonDir.y, -1f, 1f)) * Mathf.Rad2Deg;
			if (settings.AstronomicalPosition && settings.Parallax)
			{
				double parallax = Math.Asin(LunarModel.PlanetRadiusKm / state.MoonDistanceKm
					* Math.Cos(altitude * Mathf.Deg2Rad)) * Mathf.Rad2Deg;
				double shiftE = state.ObserverOffsetE - state.SignedElongationDeg;
				double shiftB = state.ObserverOffsetB - state.LunarLatitudeDeg;
				// Lowers the Moon only by the parallax not already present in the observer offset,
				// and never raises it.
				altitude -= Math.Max(0.0, parallax - Math.Sqrt(shiftE * shiftE + shiftB * shiftB));
			}
			snap.Flattening = settings.Refraction ? (float)Atmosphere.VerticalFlattening(altitude) : 1f;
			if (settings.Refraction) altitude = Atmosphere.ApparentAltitude(altitude);
			// Keeps the azimuth and rebuilds the direction at the corrected altitude; straight up
			// or down falls back to forward.
			Vector3 level = new Vector3(snap.MoonDir.x, 0f, snap.MoonDir.z);
			level = level.sqrMagnitude > 1e-8f ? level.normalized : Vector3.forward;
			snap.MoonDir = level * Mathf.Cos((float)altitude * Mathf.Deg2Rad)
				+ Vector3.up * Mathf.Sin((float)altitude * Mathf.Deg2Rad);
			snap.QuadRotation = Quaternion.LookRotation(snap.MoonDir, pole);
			Vector3 billboardRight = snap.QuadRotation * Vector3.right;
			Vector3 billboardUp = snap.QuadRotation * Vector3.up;
			Vector3 observerSun = snap.SunDir;
			// With the Moon placed opposite the Sun, the Sun direction used for shading is rebuilt
			// from the real elongation and the negated latitude, so the lit side still matches the
			// phase.
			if (!settings.AstronomicalPosition)
			{
				float observerLat = (float)(-state.LunarLatitudeDeg) * Mathf.Deg2Rad;
				Vector3 observerEcliptic = BodyDirection(frame,
					phase + (float)state.SignedElongationDeg);
				observerSun = observerEcliptic * Mathf.Cos(observerLat)
					+ pole * Mathf.Sin(observerLat);
			}
			// Projects the Sun onto the plane facing the Moon and expresses it in billboard axes
			// as the direction of the lit side; a zero projection falls back to right.
			Vector3 sun = observerSun - Vector3.Dot(observerSun, snap.MoonDir) * snap.MoonDir;
			Vector2 sunDir2 = new Vector2(Vector3.Dot(sun, billboardRight),
				Vector3.Dot(sun, billboardUp));
			snap.SunDirection2D = sunDir2.sqrMagnitude < 1e-12f
				? Vector2.right : sunDir2.normalized;
			Vector3 dirRight = snap.EclipseRotation * Vector3.right;
			Vector3 dirUp = snap.EclipseRotation * Vector3.up;
			float centreRadius = snap.MoonRadiusDisplayDeg * Mathf.Deg2Rad;
			// Components in the eclipse frame divided by the Moon's radius in radians give the
			// Sun's centre in Moon radii (small-angle approximation).
			snap.SunCenterOnDisc = new Vector2(Vector3.Dot(snap.SunDir, dirRight),
				Vector3.Dot(snap.SunDir, dirUp)) / Mathf.Max(1e-6f, centreRadius);
			snap.SunRadiusOnDisc = snap.SunRadiusDisplayDeg
				/ Mathf.Max(1e-6f, snap.MoonRadiusDisplayDeg);

			// Offset of the antisolar point from the Moon in degrees. It is converted to a world
			// vector along a 0.01° finite-difference longitude axis and the pole projected off the
			// Moon direction, then to billboard axes in Moon radii.
			double dE = LunarModel.Wrap180(180.0 - state.ElongationDeg), dB = 0.0 - state.LunarLatitudeDeg;
			Vector3 step = BodyDirection(frame, phase - 0.01f) - BodyDirection(frame, phase);
			Vector3 longitude = step.normalized;
			if (settings.AstronomicalPosition)
			{
				step = Place(frame, sunPathDeg, state.SignedElongationDeg + 0.01,
					state.LunarLatitudeDeg) - snap.MoonTrueDir;
				longitude = step.normalized;
			}
			Vector3 latitude = (pole - Vector3.Dot(pole, snap.MoonDir) * snap.MoonDir).normalized;
			Vector3 offset = longitude * (float)dE + latitude * (float)dB;
			snap.ShadowCenterOnDisc = new Vector2(Vector3.Dot(offset, billboardRight),
				Vector3.Dot(offset, billboardUp)) / (float)state.MoonAngularRadiusDeg;
			snap.UmbraOnDisc = (float)(state.UmbraRadiusDeg / state.MoonAngularRadiusDeg);
			snap.PenumbraOnDisc = (float)(state.PenumbraRadiusDeg / state.MoonAngularRadiusDeg);

			snap.MoonAltitudeDeg = Mathf.Asin(Mathf.Clamp(snap.MoonDir.y, -1f, 1f)) * Mathf.Rad2Deg;
			snap.SunAltitudeDeg = Mathf.Asin(Mathf.Clamp(snap.SunDir.y, -1f, 1f)) * Mathf.Rad2Deg;
			// Opacity is 1 with the Sun at y ≤ −0.12 and 0 at y ≥ 0.04.
			snap.NightOpacity = 1f - SmoothStep(-0.12f, 0.04f, snap.SunDir.y);
			snap.HorizonFade = SmoothStep(-0.025f, 0.02f, snap.MoonDir.y);
			float span = fogHeightMax - fogHeightMin;
			// A fog height span of zero or less leaves the Moon fully visible.
			snap.SkyFogVisibility = span > 0.0001f
				? SmoothStep(0f, 1f, Mathf.Clamp01((snap.MoonDir.y - fogHeightMin) / span)) : 1f;
			// Moonlight follows brightness raised to MoonlightGamma, is clamped to 0..1.25 and
			// fades with the Moon's true height above the horizon.
			float gammaMoonlight = (float)Math.Pow(Math.Max(0.0, state.RelativeBrightness),
				settings.MoonlightGamma);
			float trueAltitudeGate = SmoothStep(-0.02f, 0.25f, snap.MoonTrueDir.y);
			snap.Moonlight01 = Mathf.Clamp(gammaMoonlight, 0f, 1.25f) * trueAltitudeGate;
			snap.VisualSolarObscuration01 = state.SolarObscuration01;

			Rgb transmittance = settings.AtmosphericExtinction
				? Atmosphere.Transmittance(Math.Max(-1.0, snap.MoonAltitudeDeg)) : new Rgb(1, 1, 1);
			snap.TransmittanceR = (float)transmittance.R;
			snap.TransmittanceG = (float)transmittance.G;
			snap.TransmittanceB = (float)transmittance.B;
			// Relative to the zenith, so a full Moon high in the sky gives 1. RelativeBrightness
			// carries the phase, the distance and the eclipse dimming.
			double extinction = settings.AtmosphericExtinction
				? transmittance.Luminance / Atmosphere.Transmittance(90.0).Luminance : 1.0;
			double light = Math.Max(0.0, state.RelativeBrightness) * extinction;
			snap.MoonIlluminance01 = (float)light * snap.HorizonFade;
			// The moonlit sky fades with the Moon's height over the same twilight band as the
			// daylight with the Sun's.
			snap.MoonSkyBrightness01 = (float)light * SmoothStep(-0.12f, 0.04f, snap.MoonDir.y);

			// Sky light scattered toward the Moon's direction against the mean radiance of its lit
			// part, both per unit solar irradiance; the veil is the sky's share of their sum.
			if (snap.NightOpacity < 1f)
			{
				// Runs only while some daylight remains. The veil grows as scattered sky light
				// near the Moon's direction outweighs the disc's surface radiance, and it is
				// scaled by daylight.
				double angle = Math.Acos(Mathf.Clamp(Vector3.Dot(snap.MoonDir, snap.SunDir), -1f, 1f));
				double sky = Atmosphere.Aureole(angle, snap.SunAltitudeDeg, 1.0).Luminance;
				double surface = MoonDisc.FullMoonReference * Math.Max(0.0, state.RelativeBrightness)
					/ Math.Max(0.05, state.IlluminatedFraction) * transmittance.Luminance;
				snap.DaySkyVeil01 = (float)(sky / Math.Max(1e-12, sky + surface)) * (1f - snap.NightOpacity);
			}
			return snap;
		}
		/// <summary>
		/// Hermite ramp: 0 at or below edge0, 1 at or above edge1, 0.5 at the midpoint.
		/// </summary>
		public static float SmoothStep(float edge0, float edge1, float x)
		{
			float t = Mathf.Clamp01((x - edge0) / (edge1 - edge0));
			return t * t * (3f - 2f * t);
		}
	}
}
