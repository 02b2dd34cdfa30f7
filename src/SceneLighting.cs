/*
 * Patches EnvMan.SetEnv with a postfix that rescales the directional light, tints it and turns it
 * toward the moon at night, and scales ambient light and fog using solar and lunar factors from
 * the plugin's snapshot. Each completed pass stores both the vanilla and the modified light values
 * in static fields. A prefix and postfix around StealthSystem.GetLightLevel swap the vanilla
 * values in for that call and put the modified ones back afterwards. Install must run first, and
 * if either target method is missing, nothing is patched.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MoonPhases;

/// <summary>
/// Apply the full solar and lunar model inside Valheim's directional lighting pass.
/// Stealth light checks see the unmodified vanilla lighting.
/// </summary>
internal static class SceneLighting
{
    /// <summary>
    /// Gives write access to EnvMan's private m_smoothDayFraction field, which SetSmoothDayFraction
    /// uses.
    /// </summary>
    private static readonly AccessTools.FieldRef<EnvMan, float> SmoothDayFraction =
        AccessTools.FieldRefAccess<EnvMan, float>("m_smoothDayFraction");
    /// <summary>
    /// Cached property IDs, so ApplyLighting can publish its final light values to shaders without
    /// a string lookup on every pass.
    /// </summary>
    private static readonly int SunDirId = Shader.PropertyToID("_SunDir");
    private static readonly int SunColorId = Shader.PropertyToID("_SunColor");
    private static readonly int AmbientColorId = Shader.PropertyToID("_AmbientColor");

    public static bool Installed { get; private set; }
    public static string Status { get; private set; } = "not installed";
    public static float LastSolarFactor { get; private set; } = 1f;
    public static float LastLunarFactor { get; private set; } = 1f;

    /// <summary>
    /// Gates the stealth swap: it is cleared at the start of each pass and set only at the very
    /// end, so a pass that returns early never exposes stale saved values.
    /// </summary>
    private static bool modified;
    private static Light modifiedLight;
    private static float vanillaIntensity, moddedIntensity;
    private static Color vanillaColor, moddedColor;
    private static Quaternion vanillaRotation, moddedRotation;
    private static Color vanillaAmbient, moddedAmbient;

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
            harmony.Patch(setEnv,
                postfix: new HarmonyMethod(typeof(SceneLighting), nameof(SetEnvPostfix)));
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

    private static void ApplyLighting(EnvMan envMan, EnvSetup env,
        float dayInt, float nightInt, float morningInt, float eveningInt)
    {
        // Reset first, so any early return leaves both factors at 1 and the stealth prefix doing
        // nothing.
        modified = false;
        LastSolarFactor = 1f;
        LastLunarFactor = 1f;
        var plugin = Plugin.Instance;
        var light = envMan != null ? envMan.m_dirLight : null;
        var cam = Plugin.MainCamera();
        if (plugin == null || light == null || env == null || cam == null || !plugin.LightingActive)
            return;
        var snapshot = plugin.GetSnapshot(true);
        if (!snapshot.Valid) return;
        var cfg = plugin.Settings;
        var lunar = snapshot.State;

        // Captured before anything is changed, because the stealth prefix restores exactly these
        // values.
        vanillaIntensity = light.intensity;
        vanillaColor = light.color;
        vanillaRotation = light.transform.rotation;
        vanillaAmbient = RenderSettings.ambientLight;

        float solarFactor = 1f;
        // With obscuration 0.5, solarFactor is 0.5^0.45, about 0.732. The 0.04 floor keeps some
        // light even when the sun is fully covered.
        if (cfg.Eclipses && cfg.SolarEclipseLighting && snapshot.VisualSolarObscuration01 > 0.0)
            solarFactor = Mathf.Max(0.04f, Mathf.Pow(1f - (float)snapshot.VisualSolarObscuration01, 0.45f));

        float lunarFactor = cfg.Moonlight ? Mathf.Clamp(snapshot.Moonlight01, 0f, 1.25f) : 1f;
        Color lunarHue = Color.white;
        var coloured = plugin.EclipseLight;
        // The filter raises the ratio of the coloured eclipse luminance to 1 minus the plain
        // eclipse dimming to the power MoonlightGamma. For example, luminance 0.2 and dimming 0.6
        // give a ratio of 0.5, and gamma 2 then scales lunarFactor by 0.25. Both terms have floors
        // so the division cannot be by zero.
        if (cfg.Moonlight && cfg.Eclipses && coloured.Luminance < 0.999999)
        {
            double flat = Math.Max(1e-9, coloured.Luminance);
            double full = Math.Max(1e-6, 1.0 - lunar.LunarEclipseDimming01);
            float filter = (float)Math.Pow(flat / full, cfg.MoonlightGamma);
            lunarFactor = Mathf.Clamp(lunarFactor * filter, 0f, 1.25f);
            // Dividing by the luminance leaves a hue with unit brightness, so the colour does not
            // dim the light a second time.
            lunarHue = new Color((float)(coloured.R / flat), (float)(coloured.G / flat), (float)(coloured.B / flat));
        }
        LastSolarFactor = solarFactor;
        LastLunarFactor = lunarFactor;

        var solarVanilla = env.m_lightIntensityDay * dayInt;
        var lunarVanilla = env.m_lightIntensityNight * nightInt;
        // Only the day and night shares of the vanilla intensity are scaled down. For example,
        // vanilla 1.0 with a day term of 0.8 and solarFactor 0.5 gives 1.0 − 0.4 = 0.6. A factor
        // of 1 removes nothing, and the result is clamped at zero.
        var intensity = vanillaIntensity - solarVanilla * (1f - solarFactor) - lunarVanilla * (1f - lunarFactor);
        light.intensity = Mathf.Max(0f, intensity);

        if (nightInt > 0f && cfg.Moonlight)
        {
            // Builds a tint from the moon's reflectance times the adapted white and from the
            // atmospheric transmittance. Each part is divided by its own Rec. 709 luminance, so
            // the tint mostly changes colour rather than brightness.
            var aperture = MoonDisc.ReflectanceColor * MoonDisc.AdaptedWhite;
            double appLum = aperture.Luminance;
            float transLum = Mathf.Max(1e-6f,
                0.2126f * snapshot.TransmittanceR + 0.7152f * snapshot.TransmittanceG + 0.0722f * snapshot.TransmittanceB);
            var transmitted = new Color(
                (float)(aperture.R / appLum) * snapshot.TransmittanceR / transLum * lunarHue.r,
                (float)(aperture.G / appLum) * snapshot.TransmittanceG / transLum * lunarHue.g,
                (float)(aperture.B / appLum) * snapshot.TransmittanceB / transLum * lunarHue.b);
            var coloredLight = new Color(
                light.color.r * transmitted.r,
                light.color.g * transmitted.g,
                light.color.b * transmitted.b,
                light.color.a);
            // Blending by nightInt makes the tint fade in with the night weight and have no effect
            // in full day.
            light.color = Color.Lerp(light.color, coloredLight, nightInt);
        }

        if (nightInt > 0f && cfg.Moonlight && cfg.MoonlightFollowsMoon)
        {
            // vanillaRotation still points the light along its current forward, so the composed
            // rotation makes the forward equal to −MoonTrueDir, aiming the light from the moon
            // toward the scene. The position is then set 3000 units back from the camera along
            // that direction.
            light.transform.rotation = Quaternion.FromToRotation(light.transform.forward, -snapshot.MoonTrueDir) * vanillaRotation;
            light.transform.position = cam.transform.position - light.transform.forward * 3000f;
        }

        // The moonless night ambient scale rises to 1 as lunarFactor reaches full moonlight.
        float nightAmbient = cfg.Moonlight
            ? Mathf.Lerp(cfg.NightAmbientWithoutMoon, 1f, Mathf.Min(1f, lunarFactor))
            : 1f;
        float daylightFactor = Mathf.Lerp(0.3f, 1f, solarFactor);
        // The sum of the day weights picks between the night and daylight scales. For example,
        // with dayInt 0.5, a night scale of 0.4 and solarFactor 1, the result is lerp(0.4, 1, 0.5)
        // = 0.7.
        float ambientFactor = Mathf.Lerp(nightAmbient, daylightFactor, Mathf.Clamp01(dayInt + morningInt + eveningInt));
        var newAmbient = vanillaAmbient * ambientFactor;
        if (cfg.Moonlight)
        {
            // Adds night sun colour in proportion to the missing moonlight, halved, so dark nights
            // keep a floor of light set by NightLightWithoutMoon.
            float fallback = lunarVanilla * cfg.NightLightWithoutMoon * (1f - Mathf.Min(1f, lunarFactor)) * 0.5f;
            newAmbient += env.m_sunColorNight * fallback;
        }
        // Scaling and adding changed alpha as well, so the vanilla alpha is put back.
        newAmbient.a = vanillaAmbient.a;
        RenderSettings.ambientLight = newAmbient;

        var fog = RenderSettings.fogColor;
        // Subtracts nothing when moonlight or the sun is full, or with moonlight off. The result is
        // clamped at zero and keeps the fog alpha.
        fog -= env.m_fogColorNight * (nightInt * (1f - Mathf.Lerp(
            cfg.NightFogWithoutMoon, 1f, Mathf.Min(1f, cfg.Moonlight ? snapshot.Moonlight01 : 1f))));
        // Reduces daytime fog by up to 65% of the blended day colours when solarFactor falls to 0.
        fog -= (env.m_fogColorDay * dayInt + env.m_fogColorMorning * morningInt + env.m_fogColorEvening * eveningInt)
            * (1f - Mathf.Lerp(0.35f, 1f, solarFactor));
        RenderSettings.fogColor = new Color(
            Mathf.Max(0f, fog.r), Mathf.Max(0f, fog.g), Mathf.Max(0f, fog.b), RenderSettings.fogColor.a);

        // Published after every change, so shaders see the final modified light rather than the
        // vanilla one.
        Shader.SetGlobalVector(SunDirId, -light.transform.forward);
        Shader.SetGlobalColor(SunColorId, light.color * light.intensity);
        Shader.SetGlobalColor(AmbientColorId, RenderSettings.ambientLight);

        // These saved values are what StealthPostfix writes back after the vanilla lighting has
        // been read.
        modifiedLight = light;
        moddedIntensity = light.intensity;
        moddedColor = light.color;
        moddedRotation = light.transform.rotation;
        moddedAmbient = RenderSettings.ambientLight;
        modified = true;
    }

    /// <summary>
    /// __state tells the postfix whether the prefix swapped anything, so it never writes values
    /// when no pass has completed.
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

    private static void StealthPostfix(bool __state)
    {
        if (!__state || modifiedLight == null) return;
        modifiedLight.intensity = moddedIntensity;
        modifiedLight.color = moddedColor;
        modifiedLight.transform.rotation = moddedRotation;
        RenderSettings.ambientLight = moddedAmbient;
    }

    public static string Describe()
    {
        return $"lighting={Status}, solar factor={LastSolarFactor:0.000}, lunar factor={LastLunarFactor:0.000}, modified={modified}";
    }
}
