/*
 * Holds the plugin's options as public mutable fields, with no constructor, initializers or logic.
 * A fresh instance therefore has every flag false, every number zero and SurfaceMode at its enum
 * default until each field is assigned.
 */
using BepInEx.Configuration;

namespace MoonPhases
{
    internal sealed class PluginSettings
    {
        public bool Enabled;
        public bool AstronomicalPosition;
        public bool Eclipses;
        public bool SolarEclipseLighting;
        public bool SolarCorona;
        public bool Libration;
        public bool AtmosphericExtinction;
        public bool Refraction;
        public bool Parallax;
        public bool Aureole;
        public bool TerrainShadows;
        public float ToneExponent;
        public float EarthshineStrength;
        /// <summary>
        /// These four moonlight flags share one declaration, but each is still a separate field.
        /// </summary>
        public bool Moonlight, MoonlightFollowsMoon, MoonlitSky, MoonKeys;
        public float Brightness;
        public float MoonSizeScale;
        public float DaytimeOpacity;
        public bool PhysicalDaylight;
        public float TotalityBrightness;
        public float VanillaTintAmount;
        public float NightLightWithoutMoon;
        public float NightAmbientWithoutMoon;
        public float NightFogWithoutMoon;
        public float MoonlightGamma;
        public float SolarDiscScale;
        public float SolarTotalityVisualSeconds;
        public MoonSurfaceMode SurfaceMode;
        public float SurfaceLongitudeOffset;
        public float SurfaceRelief;
        /// <summary>
        /// Nothing here checks ranges, so a zero or negative size is stored as given.
        /// </summary>
        public int TextureSize;
        public bool GpuDisc;
        public bool PhysicalSun;
        public float SunGlare;
        public bool WaxingOnRight;
        public float ShadowSoftness;
        public float DarkSideBrightness;
    }
}
