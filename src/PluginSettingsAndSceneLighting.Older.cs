/*
 * Patches the game's environment update so that, after vanilla lighting is set, eclipse
 * obscuration and moonlight from the plugin snapshot rescale the directional light, the ambient
 * colour and the fog, and can point the light along the Moon. Each pass records the vanilla values
 * and the modded ones. A prefix and postfix around StealthSystem.GetLightLevel put the vanilla
 * values back for that call and restore the modded ones after it. Nothing changes until Install
 * has patched both methods, and Status records why it did not.
 */
using System;
using System.Diagnostics;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Debug = UnityEngine.Debug;
using HarmonyLib;
using UnityEngine;

namespace MoonPhases
{
	/// <summary>
	/// Plain value holder with no logic, read by ApplyLighting and SkyGeometry.Build.
	/// </summary>
	internal sealed class PluginSettings
	{
		public bool Enabled;
		public bool AstronomicalPosition;
		public bool Eclipses;
		public bool SolarEclipseLighting;
		public bool SolarCorona;
		public bool EarthshineVariation;
		public bool Libration;
		public float AtmosphericTint;
		public bool Moonlight;
		public bool MoonlightFollowsMoon;
		public bool WaxingOnRight;
		public float ShadowSoftness;
		public float DarkSideBrightness;
		public float Brightness;
		public float MoonSizeScale;
		public float DaytimeOpacity;
		public float TotalityBrightness;
		public float VanillaTintAmount;
		/// <summary>
		/// Share of the vanilla night light put back into the ambient colour when there is no
		/// moonlight.
		/// </summary>
		public float NightLightWithoutMoon;
		// RenderSettings.ambientLight itself, not Grading Ambient Colour.
		public float NightAmbientWithoutMoon;
		/// <summary>
		/// Share of the night fog colour kept at zero moonlight; full moonlight keeps all of it.
		/// </summary>
		public float NightFogWithoutMoon;
		public float MoonlightGamma;
		public float SolarDiscScale;
		public float SolarTotalityVisualSeconds;
		public MoonSurfaceMode MoonSurfaceMode;
		public float MoonSurfaceLongitudeOffset;
		public float MoonSurfaceRelief;
		public int TextureSize;
	}

	internal static class SceneLighting
	{
		private static readonly int SunDirId = Shader.PropertyToID("_SunDir");
		private static readonly int SunColorId = Shader.PropertyToID("_SunColor");
		private static readonly int AmbientColorId = Shader.PropertyToID("_AmbientColor");
		/// <summary>
		/// Gives write access to EnvMan's private m_smoothDayFraction, used only through
		/// SetSmoothDayFraction.
		/// </summary>
		private static readonly AccessTools.FieldRef<EnvMan, float> SmoothDayFraction =
			AccessTools.FieldRefAccess<EnvMan, float>("m_smoothDayFraction");

		public static bool Installed { get; private set; }
		public static string Status { get; private set; } = "not installed";
		public static float LastSolarFactor { get; private set; } = 1f;
		public static float LastLunarFactor { get; private set; } = 1f;
		/// <summary>
		/// Installed becomes true only after both Patch calls return; a missing method leaves it
		/// false with a reason in Status, and an exception is logged as a warning.
		/// </summary>
		public static void Install(Harmony harmony)
		{
			try
			{
				var setEnv = AccessTools.Method(typeof(EnvMan), "SetEnv");
				var stealth = AccessTools.Method(typeof(StealthSystem), "GetLightLevel");
				if (setEnv == null || stealth == null)
				{
					Status = "EnvMan.SetEnv or StealthSystem.GetLightLevel not found";
					return;
				}
				harmony.Patch(stealth,
					prefix: new HarmonyMethod(typeof(SceneLighting), nameof(StealthPrefix)),
					postfix: new HarmonyMethod(typeof(SceneLighting), nameof(StealthPostfix)));
				harmony.Patch(setEnv, postfix: new HarmonyMethod(
					typeof(SceneLighting), nameof(SetEnvPostfix)));
				Installed = true;
				Status = "active";
			}
			catch (Exception ex)
			{
				Installed = false;
				Status = "failed: " + ex.Message;
				Plugin.Log.LogWarning("Moonlight disabled; the patch failed: " + ex);
			}
		}
		internal static void SetSmoothDayFraction(EnvMan env, float fraction)
		{
			if (env != null) SmoothDayFraction(env) = fraction;
		}
		private static void SetEnvPostfix(EnvMan __instance, EnvSetup env,
			float dayInt, float nightInt, float morningInt, float eveningInt)
		{
			ApplyLighting(__instance, env, dayInt, nightInt, morningInt, eveningInt);
		}

		/// <summary>
		/// Cleared at the start of every ApplyLighting and set only at the end of a full pass, so
		/// the stealth hooks swap values only when this pass captured both the vanilla and the
		/// modded state.
		/// </summary>
		private static bool modified;
		private static Light modifiedLight;
		private static float vanillaIntensity;
		private static Color vanillaColor;
		private static Color moddedColor;
		private static Quaternion vanillaRotation;
		private static Color vanillaAmbient;
		private static float moddedIntensity;
		private static Quaternion moddedRotation;
		private static Color moddedAmbient;

		private static void ApplyLighting(EnvMan __instance, EnvSetup env,
			float dayInt, float nightInt, float morningInt, float eveningInt)
		{
			modified = false;
			LastSolarFactor = 1f;
			LastLunarFactor = 1f;
			Plugin plugin = Plugin.Instance;
			Light light = __instance != null ? __instance.m_dirLight : null;
			Camera camera = Plugin.MainCamera();
			if (plugin == null || light == null || env == null || camera == null ||
			    !plugin.LightingActive)
			{
				return;
			}
			MoonSnapshot snap = plugin.GetSnapshot(true);
			if (!snap.Valid) return;

			PluginSettings s = plugin.Settings;
			LunarState ls = snap.State;
			vanillaIntensity = light.intensity;
			vanillaColor = light.color;
			vanillaRotation = light.transform.rotation;
			vanillaAmbient = RenderSettings.ambientLight;

			// Example: obscuration 0.9 gives 0.1^0.45, about 0.355 of daylight; total obscuration
			// would give 0, floored to 0.04.
			float solar = 1f;
			if (s.Eclipses && s.SolarEclipseLighting && snap.VisualSolarObscuration01 > 0.0)
			{
				solar = Mathf.Max(0.04f, Mathf.Pow(1f - (float)snap.VisualSolarObscuration01,
					0.45f));
			}
			// A lunar factor of 1 leaves vanilla night light unchanged; values up to 1.25 brighten
			// it.
			float lunar = s.Moonlight ? Mathf.Clamp(snap.Moonlight01, 0f, 1.25f) : 1f;
			LastSolarFactor = solar;
			LastLunarFactor = lunar;
			float vanillaDayLight = env.m_lightIntensityDay * dayInt;
			float vanillaNightLight = env.m_lightIntensityNight * nightInt;
			// Removes only the share of vanilla day and night light that the factors take away.
			// Example: intensity 1.0, night light 0.6 at nightInt 1, lunar 0.25 gives 1.0 − 0.6 ×
			// 0.75 = 0.55.
			float preservedVanillaLight = vanillaIntensity - vanillaDayLight * (1f - solar)
				- vanillaNightLight * (1f - lunar);
			light.intensity = Mathf.Max(0f, preservedVanillaLight);

			// Shifts the light toward red in proportion to umbral coverage, weighted by how much
			// of the scene is night.
			if (nightInt > 0f && s.Moonlight && s.Eclipses && ls.UmbralCoverage01 > 0.0)
			{
				float tint = (float)ls.UmbralCoverage01 * nightInt;
				light.color = Color.Lerp(light.color,
					new Color(light.color.r * 1.45f, light.color.g * 0.75f,
						light.color.b * 0.45f, light.color.a), tint);
			}

			if (nightInt > 0f && s.Moonlight && s.MoonlightFollowsMoon)
			{
				// Turns the light so that its forward axis points away from the Moon's true
				// direction, keeping the rest of the vanilla orientation, then places it 3000
				// units behind the camera along that axis.
				light.transform.rotation = Quaternion.FromToRotation(
					light.transform.forward, -snap.MoonTrueDir) * vanillaRotation;
				light.transform.position = camera.transform.position
					- light.transform.forward * 3000f;
			}

			// The night factor runs from NightAmbientWithoutMoon at no moonlight to 1 at full
			// moonlight. The eclipse factor runs from 0.3 at full obscuration to 1. They are
			// blended by the clamped sum of the day, morning and evening weights.
			float ambientNightShape = s.Moonlight
				? Mathf.Lerp(s.NightAmbientWithoutMoon, 1f, Mathf.Min(1f, lunar)) : 1f;
			float ambientSolarShape = Mathf.Lerp(0.3f, 1f, solar);
			float ambientMix = Mathf.Lerp(ambientNightShape, ambientSolarShape,
				Mathf.Clamp01(dayInt + morningInt + eveningInt));
			Color ambient = vanillaAmbient * ambientMix;
			if (s.Moonlight)
			{
				// Adds back part of the night sun colour in proportion to the missing moonlight,
				// halved.
				float nightLight = vanillaNightLight
					* s.NightLightWithoutMoon * (1f - Mathf.Min(1f, lunar)) * 0.5f;
				ambient += env.m_sunColorNight * nightLight;
			}
			ambient.a = vanillaAmbient.a;
			RenderSettings.ambientLight = ambient;

			Color fog = RenderSettings.fogColor;
			// Subtracts from the fog colour that SetEnv produced the share of each vanilla fog
			// term that the lunar and solar factors remove, then clamps each channel at zero.
			fog -= env.m_fogColorNight * (nightInt * (1f - Mathf.Lerp(
				s.NightFogWithoutMoon, 1f, Mathf.Min(1f, lunar))));
			fog -= (env.m_fogColorDay * dayInt + env.m_fogColorMorning * morningInt
				+ env.m_fogColorEvening * eveningInt) * (1f - Mathf.Lerp(0.35f, 1f, solar));
			RenderSettings.fogColor = new Color(Mathf.Max(0f, fog.r), Mathf.Max(0f, fog.g),
				Mathf.Max(0f, fog.b), RenderSettings.fogColor.a);

			// Publishes the final light direction, the colour times intensity and the ambient
			// colour as shader globals.
			Shader.SetGlobalVector(SunDirId, -light.transform.forward);
			Shader.SetGlobalColor(SunColorId, light.color * light.intensity);
			Shader.SetGlobalColor(AmbientColorId, RenderSettings.ambientLight);

			// Records the modded state so StealthPostfix can restore it after the vanilla values
			// are swapped in.
			modifiedLight = light;
			moddedIntensity = light.intensity;
			moddedColor = light.color;
			moddedRotation = light.transform.rotation;
			moddedAmbient = RenderSettings.ambientLight;
			modified = true;
		}

		/// <summary>
		/// Puts the vanilla light and ambient back so GetLightLevel measures unmodified lighting;
		/// __state tells the postfix whether a swap happened.
		/// </summary>
		private static void StealthPrefix(out bool __state)
		{
			__state = false;
			if (!modified || modifiedLight == null) return;
			modifiedLight.intensity = vanillaIntensity;
			modifiedLight.color = vanillaColor;
			modifiedLight.transform.rotation = vanillaRotation;
			RenderSettings.ambientLight = vanillaAmbient;
			__state = true;
		}

		/// <summary>
		/// Restores the modded values only when the prefix swapped them.
		/// </summary>
		private static void StealthPostfix(bool __state)
		{
			if (!__state || modifiedLight == null) return;
			modifiedLight.intensity = moddedIntensity;
			modifiedLight.color = moddedColor;
			modifiedLight.transform.rotation = moddedRotation;
			RenderSettings.ambientLight = moddedAmbient;
		}

		/// <summary>
		/// One-line diagnostic string with the install status, the last factors and whether the
		/// current pass completed.
		/// </summary>
		public static string Describe()
		{
			return string.Format(
				"lighting={0}, solar factor={1:0.000}, lunar factor={2:0.000}, modified={3}",
				Status, LastSolarFactor, LastLunarFactor, modified);
		}
	}
}
