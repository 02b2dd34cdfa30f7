using System;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using HarmonyLib;
using Host;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using Object = UnityEngine.Object;

namespace MoonPhases.Tests {
    /// <summary>One test a job, through the plug-in as the host joins it.</summary>
    public class JobTests : HostedTest {
        private static readonly string[] MoonKeys = {
            "moon_new", "moon_waxing_crescent", "moon_first_quarter", "moon_waxing_gibbous",
            "moon_full", "moon_waning_gibbous", "moon_last_quarter", "moon_waning_crescent"
        };

        private void Preset(string section, string key, string value) {
            Paths.GameRootPath = Root;
            File.WriteAllText(ConfigPath, "[" + section + "]\n" + key + " = " + value + "\n");
        }

        /// <summary>Runs frames in real time, up to about 5 s, until the condition holds.</summary>
        private static void RunUntil(Func<bool> condition) {
            for (int i = 0; i < 200 && !condition(); i++) {
                Frames(1);
                Thread.Sleep(25);
            }
        }

        private void WaitFor(string text) {
            RunUntil(() => Output.Contains(text));
            Assert.Contains(text, Output);
        }

        private static CommandBuffer SkyBuffer =>
            Camera.main.GetCommandBuffers(CameraEvent.AfterSkybox).Single(b => b.name == "MoonPhases sky");

        private static int[] DrawnQueues => SkyBuffer.StandInDraws.Select(d => d.material.renderQueue).ToArray();

        [Fact]
        public void Load_WritesConfig_InstallsPatches_RegistersCommands() {
            Start();
            Assert.Contains("[Info   :Moon Phases] Moon Phases 1.4.0 loaded; lighting=active", Output);
            string config = File.ReadAllText(ConfigPath);
            Assert.Equal(44, config.Split('\n').Count(line => line.Contains(" = ") && !line.StartsWith("#")));
            Assert.Contains("ToggleKey = Delete", config);
            Assert.Contains("DiscResolution = 512", config);
            Assert.Contains(Plugin.PluginGuid, Harmony.GetPatchInfo(AccessTools.Method(typeof(EnvMan), "SetEnv")).Owners);
            Assert.Contains(Plugin.PluginGuid, Harmony.GetPatchInfo(AccessTools.Method(typeof(StealthSystem), "GetLightLevel")).Owners);
            foreach (string command in new[] { "moonphase", "moonpath", "moongpu", "moonsurface", "setday" }) {
                Assert.DoesNotContain("Unknown command", Type(command));
            }
        }

        [Fact]
        public void Settings_FileEditIsReloaded_AndClamped() {
            Start();
            EditConfig("SizeScale", "5");
            WaitFor("Moon Phases config reloaded.");
            Assert.Equal(2f, Plugin.Instance.Settings.MoonSizeScale);
        }

        [Fact]
        public void ToggleKey_TurnsTheModOffAndOn_ButNotWhileTyping() {
            Start();
            Assert.Equal(0.00001f, SkyFloat("_MoonSize"));
            Type("<Delete>");
            Frames(1);
            Assert.Contains("Moon Phases: OFF (vanilla sky)", Output);
            Assert.Equal(0.045f, SkyFloat("_MoonSize"));

            Console.m_standInVisible = true;
            Type("<Delete>");
            Frames(1);
            Console.m_standInVisible = false;
            Chat.instance.m_standInFocus = true;
            Type("<Delete>");
            Frames(1);
            Chat.instance.m_standInFocus = false;
            TextInput.m_standInVisible = true;
            Type("<Delete>");
            Frames(1);
            TextInput.m_standInVisible = false;
            Assert.DoesNotContain("Moon Phases: ON", Output);

            Type("<Delete>");
            Frames(2);
            Assert.Contains("Moon Phases: ON", Output);
            Assert.Equal(0.00001f, SkyFloat("_MoonSize"));
        }

        [Fact]
        public void MoonPhase_ReportsTheSky_AndTheEclipse() {
            Start();
            string status = Type("moonphase");
            Assert.Contains("Full moon, 100% lit and waxing - day 1.", status);
            Assert.Matches(@"Moon \d+° above the horizon, \d+ km away, disc [+-]\d+\.\d% of mean, moonlight \d+%, daylight veil 0%\.", status);
            Assert.Contains("Rendering: ", status);
            Assert.Contains("Next eclipse: solar, total, on day 76 around 10:5", status);

            Type("setday 76 10:55");
            Assert.Contains("Solar eclipse, ", Type("moonphase"));

            Object.Destroy(EnvMan.instance.gameObject);
            Assert.Contains("Moon Phases: join a world first.", Type("moonphase"));
        }

        [Fact]
        public void MoonPath_ShowsSetsAndSaves() {
            Start();
            Assert.Contains("Moon path: Astronomical. Usage: moonpath <astronomical|vanilla>", Type("moonpath"));
            Assert.Contains("Moon path: Vanilla (saved to config).", Type("moonpath vanilla"));
            Assert.Contains("MoonPath = Vanilla", File.ReadAllText(ConfigPath));
            Frames(2);
            // The vanilla path keeps the game's Moon as a dark disc under the drawn one.
            Assert.Equal(Color.black, RenderSettings.skybox.GetColor(Shader.PropertyToID("_MoonColor")));
            Assert.InRange(SkyFloat("_MoonSize"), 0.03f, 0.06f);
            Assert.Contains("Usage: moonpath <astronomical|vanilla>", Type("moonpath sideways"));
        }

        [Fact]
        public void MoonSurface_ShowsSetsSaves_AndRebuildsTheRenderer() {
            Start();
            Assert.Contains("Moon surface: Realistic. Usage", Type("moonsurface"));
            Assert.Contains("Moon surface: Procedural (saved to config).", Type("moonsurface procedural"));
            Assert.Contains("MoonSurface = Procedural", File.ReadAllText(ConfigPath));
            Frames(1);
            Assert.Contains("512px, Procedural surface)", Output);
            Assert.Contains("Usage: moonsurface <realistic|procedural>", Type("moonsurface rocky"));
        }

        [Fact]
        public void SetDay_MovesTheWorldClock_AndReportsThePhase() {
            Start();
            string reply = Type("setday 76 10:55");
            Assert.Contains("World at day 76, at 10.92h", reply);
            Assert.Contains("New moon", reply);
            // 10:55 is clock 0.4549, which is raw 0.15 + 0.2049 / 0.5 × 0.7 of the day.
            double raw = 0.15 + ((10.0 + 55.0 / 60.0) / 24.0 - 0.25) / 0.5 * 0.7;
            Assert.InRange(ZNet.instance.GetTimeSeconds(), (76 + raw) * 1800.0 - 0.5, (76 + raw) * 1800.0 + 0.5);
            Assert.Equal(10.0f / 24f + 55f / 1440f, EnvMan.instance.GetDayFraction(), 3);
        }

        [Theory]
        [InlineData("dawn", 0.15 - 10.0 / 1800.0)]
        [InlineData("noon", 0.5 - 10.0 / 1800.0)]
        [InlineData("dusk", 0.85 - 10.0 / 1800.0)]
        [InlineData("midnight", 1.0 - 10.0 / 1800.0)]
        [InlineData("06:00", 0.15)]
        [InlineData("21:00", 0.925)]
        [InlineData("03:00", 0.075)]
        public void SetDay_MomentsLandOnTheRawClock(string moment, double raw) {
            Start();
            Type("setday 5 " + moment);
            Assert.InRange(ZNet.instance.GetTimeSeconds(), (5 + raw) * 1800.0 - 0.5, (5 + raw) * 1800.0 + 0.5);
        }

        [Fact]
        public void SetDay_RefusesBadInput_AndWarnsWhenTimeGoesBack() {
            Start();
            Assert.Contains("Usage: setday <day>", Type("setday"));
            Assert.Contains("Usage: setday <day>", Type("setday -3"));
            Assert.Contains("Unknown moment.", Type("setday 5 teatime"));
            Assert.Contains("Unknown moment.", Type("setday 5 25:00"));
            Assert.DoesNotContain("Careful", Type("setday 80"));
            Assert.Contains("Careful: time went backwards.", Type("setday 5"));
            ZNet.instance.m_standInServer = false;
            Assert.Contains("the world clock belongs to the server", Type("setday 90"));
            Assert.InRange(ZNet.instance.GetTimeSeconds(), 5 * 1800.0, 6 * 1800.0);
        }

        [Fact]
        public void MoonGpu_WritesTheComparisonImage() {
            Start();
            string report = Type("moongpu 826");
            string png = Path.Combine(Paths.ConfigPath, "MoonPhases", "gpu-vs-cpu.png");
            Assert.True(File.Exists(png), report);
            Assert.Equal(new byte[] { 137, 80, 78, 71 }, File.ReadAllBytes(png).Take(4).ToArray());
        }

        [Fact]
        public void MoonKeys_OneKeyForTheNight() {
            Start();
            Frames(14, 1f);
            // World day 1 at 22:00: the night of day 1, whose midnight is full moon.
            Assert.Equal(new[] { "moon_full" }, MoonKeys.Where(ZoneSystem.instance.GetGlobalKey).ToArray());
            Assert.Contains("Moon phase key moon_full (night of day 1)", Output);
        }

        [Fact]
        public void PositionalMoon_CpuBake_HidesVanillaMoon_FadesStars_DimsSkyInEclipse() {
            Preset("6 - Physics", "GpuDisc", "false");
            Start();
            Assert.Contains("CPU disc (GpuDisc off)", Output);
            Material lit = SkyBuffer.StandInDraws.Select(d => d.material).Single(m => m.renderQueue == 2601);
            Texture2D disc = (Texture2D)lit.GetTexture(Shader.PropertyToID("_MainTex"));
            RunUntil(() => disc.GetPixels().Any(p => p.a > 0f));
            Assert.Contains(disc.GetPixels(), p => p.r > 0.1f);
            Assert.Equal(0.00001f, SkyFloat("_MoonSize"));
            // A full moon high up leaves about 1 / 3.4 of the stars.
            Assert.InRange(SkyFloat("_StarBrightness"), 0.2f, 0.4f);
            Assert.DoesNotContain(2602, DrawnQueues);

            Type("setday 76 10:56");
            Frames(2);
            Assert.InRange(SkyFloat("_Exposure"), 0.12f, 0.99f);
            Assert.Contains(2602, DrawnQueues);
            Assert.Contains(2597, DrawnQueues);
        }

        [Fact]
        public void VanillaFallback_DrawsThePhaseOnTheGameMoon() {
            HostWorld.Create(Root, HostWorld.PluginFiles);
            Object.Destroy(GameCamera.instance.gameObject);
            Frames(3);
            Texture2D moon = (Texture2D)RenderSettings.skybox.GetTexture(Shader.PropertyToID("_MoonTex"));
            Assert.Equal("MoonPhases_Fallback", moon.name);
            Assert.Contains(moon.GetPixels(), p => p.r > 0.9f);
            Assert.Contains("The positional moon is not active.", Type("moongpu"));
        }

        [Fact]
        public void SceneLighting_FollowsTheMoon_StealthSeesVanilla() {
            Start();
            Light light = EnvMan.instance.m_dirLight;
            float modded = light.intensity;
            float stealth = StealthSystem.instance.GetLightLevel(new Vector3(0f, 0f, 0f));
            Assert.Equal(modded, light.intensity);
            Vector3 moon = Plugin.Instance.GetSnapshot(false).MoonTrueDir;
            Assert.True(Vector3.Dot(light.transform.forward, -moon) > 0.999f);

            Type("<Delete>");
            Frames(1);
            Assert.NotEqual(modded, light.intensity, 3);
            Assert.Equal(StealthSystem.instance.GetLightLevel(new Vector3(0f, 0f, 0f)), stealth, 3);
        }

        [Fact]
        public void WeatherMod_NightGlowFollowsThePhase_ItsMoonIsZeroed() {
            Start(HostWorld.PluginFiles.Concat(new[] { "WeatherOverhaul.dll" }).ToArray());
            Assert.Contains("The weather mod's moonlit sky follows this Moon's phase.", Output);
            Assert.Equal(Vector4.zero, Shader.GetGlobalVector("_WO_Moon"));
            float fullMoonGlow = Shader.GetGlobalVector("_WO_NightSky").z;
            Type("setday 16 22:00");
            Frames(2);
            Assert.InRange(Shader.GetGlobalVector("_WO_NightSky").z, 0.01f, fullMoonGlow * 0.5f);
        }

        [Fact]
        public void AnotherMoonMod_IsReported() {
            Start(HostWorld.PluginFiles.Concat(new[] { "AstralSkies.dll" }).ToArray());
            Assert.Contains("Another sky mod that draws its own Moon is installed", Output);
        }

        [Fact]
        public void Surface_RealisticFromTheShippedMap() {
            Start();
            Assert.Contains("Lunar maps loaded: albedo 64x32, no elevation, global Hapke parameters", Output);
            Assert.Contains("512px, Realistic surface)", Output);
        }

        [Fact]
        public void Surface_ProceduralWhenTheMapIsMissing() {
            Start("MoonPhases.dll", "moonphases.shaders");
            Assert.Contains("Lunar maps unavailable (moon_albedo.bin.gz not found); using the procedural surface.", Output);
            Assert.Contains("512px, Procedural surface)", Output);
        }

        [Fact]
        public void PhysicalSun_HidesTheGameSun_OffRestoresIt() {
            Preset("6 - Physics", "PhysicalSun", "true");
            Start();
            Assert.Equal(0.00001f, SkyFloat("_SunSize"));
            EditConfig("PhysicalSun", "false");
            WaitFor("Moon Phases config reloaded.");
            Frames(1);
            Assert.Equal(0.04f, SkyFloat("_SunSize"));
        }
    }
}
