// Stand-in for the third-party weather mod (WeatherOverhaul): a plug-in that lights its night sky
// through SkyLights.For each frame and publishes its own moon vector.
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace WeatherOverhaul {
    public static class SkyLights {
        // Night-sky glow: full on a dark clear sky, less under cloud, scaled by the night brightness.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float For(float skyDarkness, float cloudCover, float nightBrightness) {
            return Mathf.Clamp01(skyDarkness) * (1f - 0.6f * Mathf.Clamp01(cloudCover)) * nightBrightness;
        }
    }

    [BepInPlugin("ru.ivest.weatheroverhaul", "Weather Overhaul", "1.0.0")]
    public class WeatherOverhaulPlugin : BaseUnityPlugin {
        private static readonly int NightSkyId = Shader.PropertyToID("_WO_NightSky");
        private static readonly int MoonId = Shader.PropertyToID("_WO_Moon");

        private void Update() {
            // The darker the ambient light, the darker the sky the glow shows on.
            float darkness = 1f - Mathf.Clamp01(RenderSettings.ambientLight.maxColorComponent * 2f);
            float glow = SkyLights.For(darkness, 0f, 1f);
            Shader.SetGlobalColor(NightSkyId, new Color(0.55f, 0.65f, 1f) * glow);
            // Its own moon: direction (xyz) and size (w), high in the southern sky.
            Shader.SetGlobalVector(MoonId, new Vector4(0f, 0.8f, -0.6f, 0.05f));
        }
    }
}
