using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace MoonPhases
{
    /// <summary>
    /// Mod-to-mod compatibility, without a project reference: the weather mod's night sky
    /// brightness (its SkyLights.For) is rescaled by this Moon's carried light.
    /// </summary>
    internal static class MoonlitSkyLink
    {
        public const float Floor = 0.15f;

        /// <summary>Carried light fraction; 1 = other mods and the global night sky are untouched.</summary>
        public static float NightFactor = 1f;

        /// <summary>
        /// Finds the weather mod by name at run time, so this plugin loads whether or not that mod
        /// is present. Any failure is logged, never thrown.
        /// </summary>
        public static void Install(Harmony harmony, ManualLogSource log)
        {
            try
            {
                Type skyLights = AccessTools.TypeByName("WeatherOverhaul.SkyLights");
                MethodInfo target = skyLights == null ? null
                    : AccessTools.Method(skyLights, "For", new[] { typeof(float), typeof(float), typeof(float) });
                if (target == null)
                {
                    log.LogWarning("The weather mod's sky light was not found; its night sky keeps a full moon every night.");
                    return;
                }
                harmony.Patch(target, prefix: new HarmonyMethod(typeof(MoonlitSkyLink), nameof(Prefix)));
                log.LogInfo("The weather mod's moonlit sky follows this Moon's phase.");
            }
            catch (Exception e)
            {
                log.LogWarning("Could not link the weather mod's night sky: " + e.Message);
            }
        }

        /// <summary>
        /// Harmony binds this parameter by name, so it must keep the target's parameter name. A
        /// void prefix lets the original always run, with the scaled value. A NightFactor of 1
        /// leaves it unchanged.
        /// </summary>
        private static void Prefix(ref float nightBrightness)
        {
            nightBrightness *= NightFactor;
        }
    }
}
