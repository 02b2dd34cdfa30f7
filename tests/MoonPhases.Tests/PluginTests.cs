/*
 * Drives the Moon Phases plug-in inside a hosted game world and checks each behaviour through what
 * a player or the engine would see: console replies, log output, the config file, Harmony patch
 * owners, global keys, skybox material values and the draws in the camera's sky command buffer.
 * Each test calls Start (or builds the world itself) and then alternates typed commands with
 * Frames so that per-frame updates run before anything is asserted. The helpers at the top are
 * shared by all tests: Preset seeds the config before loading, RunUntil and WaitFor poll for
 * changes that take several frames, and SkyBuffer and DrawnParts read back what the plug-in queued
 * for drawing.
 */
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
    /// <summary>What the plug-in does, one test each, through the plug-in as the host joins it.</summary>
    public class PluginTests : HostedTest {
        /// <summary>
        /// Global key names in phase order from new moon round to waning crescent; the key tests
        /// filter all eight so they can check that exactly one is set at a time.
        /// </summary>
        private static readonly string[] MoonKeys = {
            "moon_new", "moon_waxing_crescent", "moon_first_quarter", "moon_waxing_gibbous",
            "moon_full", "moon_waning_gibbous", "moon_last_quarter", "moon_waning_crescent"
        };

        /// <summary>
        /// Replaces the whole config file with a single section and key, so only that one setting
        /// departs from its default; both tests that use it call it before Start.
        /// </summary>
        private void Preset(string section, string key, string value) {
            // Points BepInEx's root path at the test root before the file is written.
            Paths.GameRootPath = Root;
            File.WriteAllText(ConfigPath, "[" + section + "]\n" + key + " = " + value + "\n");
        }

        /// <summary>Runs frames in real time, up to about 5 s, until the condition holds.</summary>
        private static void RunUntil(Func<bool> condition) {
            // The limit is 200 rounds of one frame plus a 25 ms sleep, which gives about 5 s of
            // real time; the loop stops early once the condition holds, and it returns silently if
            // time runs out.
            for (int i = 0; i < 200 && !condition(); i++) {
                Frames(1);
                Thread.Sleep(25);
            }
        }

        private void WaitFor(string text) {
            RunUntil(() => Output.Contains(text));
            // Asserts after polling, so a timeout fails here and shows the log, rather than
            // letting the caller go on with a stale state.
            Assert.Contains(text, Output);
        }

        /// <summary>
        /// Single throws if the buffer is missing or registered twice, so every use of it also
        /// checks that the plug-in attached exactly one sky buffer after the skybox.
        /// </summary>
        private static CommandBuffer SkyBuffer =>
            Camera.main.GetCommandBuffers(CameraEvent.AfterSkybox).Single(b => b.name == "MoonPhases sky");

        /// <summary>
        /// Material names in the order they were queued, which is the back-to-front order the
        /// drawing tests compare.
        /// </summary>
        private static string[] DrawnParts => SkyBuffer.StandInDraws.Select(d => d.material.name).ToArray();

        [Fact]
        public void Load_WritesConfig_InstallsPatches_RegistersCommands() {
            Start();
            Assert.Contains("[Info   :Moon Phases] Moon Phases 1.4.0 loaded; lighting=active", Output);
            string config = File.ReadAllText(ConfigPath);
            // Counts only live settings: lines holding " = " that are not comments, so 44 is the
            // number of config entries the plug-in binds.
            Assert.Equal(44, config.Split('\n').Count(line => line.Contains(" = ") && !line.StartsWith("#")));
            Assert.Contains("ToggleKey = Delete", config);
            Assert.Contains("DiscResolution = 512", config);
            // Ownership by the plug-in's GUID shows its Harmony patches are on both EnvMan.SetEnv
            // and StealthSystem.GetLightLevel.
            Assert.Contains(Plugin.PluginGuid, Harmony.GetPatchInfo(AccessTools.Method(typeof(EnvMan), "SetEnv")).Owners);
            Assert.Contains(Plugin.PluginGuid, Harmony.GetPatchInfo(AccessTools.Method(typeof(StealthSystem), "GetLightLevel")).Owners);
            // Each command's reply is checked only for the absence of the console's
            // unknown-command text, which shows that all five are registered.
            foreach (string command in new[] { "moonphase", "moonpath", "moongpu", "moonsurface", "setday" }) {
                Assert.DoesNotContain("Unknown command", Type(command));
            }
        }

        [Fact]
        public void Settings_FileEditIsReloaded_AndClamped() {
            Start();
            // 5 is above the allowed range, so the reloaded value must come back clamped to 2.
            EditConfig("SizeScale", "5");
            WaitFor("Moon Phases config reloaded.");
            Assert.Equal(2f, Plugin.Instance.Settings.MoonSizeScale);
        }

        [Fact]
        public void ToggleKey_TurnsTheModOffAndOn_ButNotWhileTyping() {
            Start();
            // While the mod is on, the game's own moon is shrunk to 0.00001; when it is off, it
            // returns to 0.045.
            Assert.Equal(0.00001f, SkyFloat("_MoonSize"));
            Type("<Delete>");
            Frames(1);
            Assert.Contains("Moon Phases: OFF (vanilla sky)", Output);
            Assert.Equal(0.045f, SkyFloat("_MoonSize"));

            // Each blocker is set alone and cleared before the next one, so every Delete press
            // tests a single input surface: the console, chat focus and text input.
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
            // None of the three presses may switch the mod back on; the final press below, with
            // nothing focused, must.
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
            // The clock is matched only up to "10:5" because the report gives the eclipse time to
            // the minute; setday 76 10:55 below puts the world inside it.
            Assert.Contains("Next eclipse: solar, total, on day 76 around 10:5", status);

            Type("setday 76 10:55");
            Assert.Contains("Solar eclipse, ", Type("moonphase"));

            // Without EnvMan the command must refuse rather than report, which shows it checks for
            // a joined world first.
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
            // The game's moon returns to about its vanilla size (0.045 in the toggle test) rather
            // than staying shrunk.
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
            // The log line shows the renderer was rebuilt within one frame at the config's
            // DiscResolution of 512 with the new surface.
            Assert.Contains("512px, Procedural surface)", Output);
            Assert.Contains("Usage: moonsurface <realistic|procedural>", Type("moonsurface rocky"));
        }

        [Fact]
        public void SetDay_MovesTheWorldClock_AndReportsThePhase() {
            Start();
            string reply = Type("setday 76 10:55");
            // 10 + 55/60 = 10.9167 hours, which the reply rounds to 10.92h.
            Assert.Contains("World at day 76, at 10.92h", reply);
            Assert.Contains("New moon", reply);
            // 10:55 is clock 0.4549, which is raw 0.15 + 0.2049 / 0.5 × 0.7 of the day.
            double raw = 0.15 + ((10.0 + 55.0 / 60.0) / 24.0 - 0.25) / 0.5 * 0.7;
            // Worked through: (10.9167/24 − 0.25) / 0.5 × 0.7 + 0.15 = 0.4368, so the time must be
            // (76.4368) × 1800 ≈ 137586 s, give or take half a second; 1800 s is one world day.
            Assert.InRange(ZNet.instance.GetTimeSeconds(), (76 + raw) * 1800.0 - 0.5, (76 + raw) * 1800.0 + 0.5);
            Assert.Equal(10.0f / 24f + 55f / 1440f, EnvMan.instance.GetDayFraction(), 3);
        }

        // The lead of 10 s is 1/180 of a day on the raw clock; the game's clock stretches the raw day
        // 0.15..0.85 onto 0.25..0.75 and squeezes each night quarter into 0.15.
        [Theory]
        [InlineData("dawn", 0.15 - 1 / 180.0, 0.25 - 1 / 180.0 / 0.6)]
        [InlineData("noon", 0.5 - 1 / 180.0, 0.5 - 1 / 180.0 / 1.4)]
        [InlineData("dusk", 0.85 - 1 / 180.0, 0.75 - 1 / 180.0 / 1.4)]
        [InlineData("midnight", 1.0 - 1 / 180.0, 1.0 - 1 / 180.0 / 0.6)]
        [InlineData("21:00", 0.925, 0.875)]
        [InlineData("03:00", 0.075, 0.125)]
        public void SetDay_MomentsLandOnTheRawClock_AndTheGameClock(string moment, double raw, double clock) {
            Start();
            Type("setday 5 " + moment);
            // Named moments sit 10 s before the moment itself on the raw clock; clock times such
            // as 21:00 map through the night scale, so (0.875 − 0.75) × 0.6 + 0.85 = 0.925.
            Assert.InRange(ZNet.instance.GetTimeSeconds(), (5 + raw) * 1800.0 - 0.5, (5 + raw) * 1800.0 + 0.5);
            Assert.Equal(clock, EnvMan.instance.GetDayFraction(), 3);
        }

        [Fact]
        public void SetDay_RefusesBadInput_AndWarnsWhenTimeGoesBack() {
            Start();
            Assert.Contains("Usage: setday <day>", Type("setday"));
            Assert.Contains("Usage: setday <day>", Type("setday -3"));
            Assert.Contains("Unknown moment.", Type("setday 5 teatime"));
            Assert.Contains("Unknown moment.", Type("setday 5 25:00"));
            // Going from day 1 to day 80 moves time forward, so there is no warning; the following
            // jump back to day 5 must warn.
            Assert.DoesNotContain("Careful", Type("setday 80"));
            Assert.Contains("Careful: time went backwards.", Type("setday 5"));
            // As a client, setday must refuse, and the check on GetTimeSeconds shows the clock
            // stayed inside day 5.
            ZNet.instance.m_standInServer = false;
            Assert.Contains("the world clock belongs to the server", Type("setday 90"));
            Assert.InRange(ZNet.instance.GetTimeSeconds(), 5 * 1800.0, 6 * 1800.0);
        }

        [Fact]
        public void MoonGpu_WritesTheComparisonImage_AtEverySize() {
            Start();
            string png = Path.Combine(Paths.ConfigPath, "MoonPhases", "gpu-vs-cpu.png");
            // The ends of the range, and 826 and 990, which once overflowed the disc's index.
            foreach (int size in new[] { 64, 826, 990, 1024 }) {
                // The same file is overwritten on each pass, so the header is read again after
                // every size.
                Assert.Contains("GPU vs CPU at " + size + "px", Type("moongpu " + size));
                // A PNG whose header gives the CPU and GPU halves side by side: 2 × size wide.
                byte[] image = File.ReadAllBytes(png);
                Assert.Equal(new byte[] { 137, 80, 78, 71 }, image.Take(4).ToArray());
                // Bytes 0 to 3 are the PNG signature. The IHDR width is big-endian at bytes 16 to
                // 19; the two low bytes are enough because 2 × 1024 = 2048 fits in 16 bits.
                Assert.Equal(2 * size, (image[18] << 8) | image[19]);
            }
        }

        [Fact]
        public void MoonKeys_OneKeyForTheNight_TheLastOneRemoved() {
            Start();
            // Runs 14 frames with the extra argument 1f so the world reaches the night of day 1
            // before the key is checked.
            Frames(14, 1f);
            // World day 1 at 22:00: the night of day 1, whose midnight is full moon.
            Assert.Equal(new[] { "moon_full" }, MoonKeys.Where(ZoneSystem.instance.GetGlobalKey).ToArray());
            Assert.Contains("Moon phase key moon_full (night of day 1)", Output);
            // The night of day 3 is still full at its noon (elongation 199°), waning gibbous at its
            // midnight (205°); that of day 18 is new at noon and midnight, a waxing crescent by the next noon.
            Type("setday 3 22:00");
            Frames(3, 1f);
            // Comparing against a one-item array proves that the previous night's moon_full key
            // was removed, not just that the new key was added.
            Assert.Equal(new[] { "moon_waning_gibbous" }, MoonKeys.Where(ZoneSystem.instance.GetGlobalKey).ToArray());
            Type("setday 18 22:00");
            Frames(3, 1f);
            Assert.Equal(new[] { "moon_new" }, MoonKeys.Where(ZoneSystem.instance.GetGlobalKey).ToArray());
            // Leaving the world and joining another on the same night sets that night's key there too.
            Object.Destroy(ZoneSystem.instance.gameObject);
            Frames(1);
            // A fresh ZoneSystem starts with no global keys, so the key seen after the following
            // frames must have been set again by the plug-in.
            new GameObject("ZoneSystem").AddComponent<ZoneSystem>();
            Frames(14, 1f);
            Assert.Equal(new[] { "moon_new" }, MoonKeys.Where(ZoneSystem.instance.GetGlobalKey).ToArray());
        }

        [Fact]
        public void PositionalMoon_GpuDiscOrCpuBake_HidesVanillaMoon_FadesStars_DimsSkyInEclipse() {
            Start();
            // GpuDisc is on by default: halo behind, the GPU disc as the lit part, the fog haze over it.
            Assert.Equal(new[] { "MoonPhases_Halo", "MoonPhases_GpuDisc", "MoonPhases_Haze" }, DrawnParts);
            Assert.Equal(0.00001f, SkyFloat("_MoonSize"));
            // A full moon high up leaves about 1 / 3.4 of the stars.
            Assert.InRange(SkyFloat("_StarBrightness"), 0.2f, 0.4f);

            // Turning GpuDisc off swaps the middle draw for a CPU-baked texture.
            EditConfig("GpuDisc", "false");
            WaitFor("CPU disc (GpuDisc off)");
            Frames(1);
            Assert.Equal(new[] { "MoonPhases_Halo", "MoonPhases_Lit", "MoonPhases_Haze" }, DrawnParts);
            Material lit = SkyBuffer.StandInDraws.Select(d => d.material).Single(m => m.name == "MoonPhases_Lit");
            Texture2D disc = (Texture2D)lit.GetTexture(Shader.PropertyToID("_MainTex"));
            // The bake can take several frames, so polling waits for any non-transparent pixel
            // before checking that part of the disc is lit.
            RunUntil(() => disc.GetPixels().Any(p => p.a > 0f));
            Assert.Contains(disc.GetPixels(), p => p.r > 0.1f);

            Type("setday 76 10:56");
            Frames(2);
            // During the eclipse, exposure must fall below 0.99 but not under 0.12, and the Sun
            // occluder and corona are added to the sky draws.
            Assert.InRange(SkyFloat("_Exposure"), 0.12f, 0.99f);
            Assert.Contains("MoonPhases_SunOccluder", DrawnParts);
            Assert.Contains("MoonPhases_Corona", DrawnParts);
        }

        [Fact]
        public void VanillaFallback_DrawsThePhaseOnTheGameMoon() {
            // Builds the world without Start, then removes the game camera so the positional moon
            // has nothing to draw on and the fallback texture on the skybox is used instead.
            HostWorld.Create(Root, HostWorld.PluginFiles);
            Object.Destroy(GameCamera.instance.gameObject);
            Frames(3);
            Texture2D moon = (Texture2D)RenderSettings.skybox.GetTexture(Shader.PropertyToID("_MoonTex"));
            Assert.Equal("MoonPhases_Fallback", moon.name);
            Assert.Contains(moon.GetPixels(), p => p.r > 0.9f);
            // The disc is centred on the texture's corner, radius _MoonSize² × _MoonTexScale = 0.405 of
            // it: half a radius to the right is column 52 of row 0, to the left column 204.
            Func<int, float> column = u => moon.GetPixels()[u].r;
            Type("setday 24");   // waxing, near first quarter: lit on the right
            Frames(1);
            Assert.True(column(52) > 0.5f && column(204) < 0.1f);
            Type("setday 10");   // waning, near last quarter: lit on the left
            Frames(1);
            Assert.True(column(52) < 0.1f && column(204) > 0.5f);
            // A change of brightness at the same phase rebuilds the texture.
            float lit = column(204);
            EditConfig("Brightness", "0.5");
            WaitFor("Moon Phases config reloaded.");
            Frames(1);
            // Halving Brightness at the same phase must halve the lit column, compared to one
            // decimal place, which proves the texture is rebuilt when only brightness changes.
            Assert.Equal(lit * 0.5f, column(204), 1);
            Type("setday 18");   // new: dark
            Frames(1);
            Assert.True(column(52) < 0.1f && column(204) < 0.1f);
            // moongpu needs the positional moon, which is off in this fallback setup.
            Assert.Contains("The positional moon is not active.", Type("moongpu"));
        }

        [Fact]
        public void SceneLighting_FollowsTheMoonAndTheEclipse_StealthSeesVanilla() {
            Start();
            Light light = EnvMan.instance.m_dirLight;
            Vector3 moon = Plugin.Instance.GetSnapshot(false).MoonTrueDir;
            // The directional light shines from the moon: its forward vector is within about 2.6°
            // of the direction opposite the moon.
            Assert.True(Vector3.Dot(light.transform.forward, -moon) > 0.999f);

            // In the total solar eclipse the light, ambient and fog are dimmed against the vanilla ones.
            Type("setday 76 10:55");
            Frames(1);
            float intensity = light.intensity;
            Color ambient = RenderSettings.ambientLight, fog = RenderSettings.fogColor;
            // Taken while the mod is on, for comparison with the value after the toggle.
            float stealth = StealthSystem.instance.GetLightLevel(new Vector3(0f, 0f, 0f));
            // Reading the intensity again in the same frame gives the same value, so the later
            // comparison measures the toggle alone.
            Assert.Equal(intensity, light.intensity);
            Type("<Delete>");
            Frames(1);
            // Switching the mod off restores vanilla values, which must be more than twice the
            // eclipse-dimmed light, ambient and fog.
            Assert.True(intensity < light.intensity * 0.5f);
            Assert.True(ambient.g < RenderSettings.ambientLight.g * 0.5f);
            Assert.True(fog.g < RenderSettings.fogColor.g * 0.5f);
            // The stealth light level is the same whether or not the mod is on, so the
            // GetLightLevel patch keeps stealth on vanilla lighting.
            Assert.Equal(StealthSystem.instance.GetLightLevel(new Vector3(0f, 0f, 0f)), stealth, 3);
        }

        [Fact]
        public void SceneLighting_MoonlightOff_LeavesTheNightFogVanilla() {
            Preset("4 - Moonlight", "Enabled", "false");
            Start();
            Type("setday 18 22:00");   // a new-moon night
            Frames(1);
            Color fog = RenderSettings.fogColor;
            Type("<Delete>");
            Frames(1);
            // With moonlight disabled, a new-moon night's fog blue must match vanilla to four
            // decimals.
            Assert.Equal(RenderSettings.fogColor.b, fog.b, 4);
        }

        [Fact]
        public void WeatherMod_NightGlowFollowsThePhase_ItsMoonIsZeroed() {
            Start(HostWorld.PluginFiles.Concat(new[] { "WeatherOverhaul.dll" }).ToArray());
            Assert.Contains("The weather mod's moonlit sky follows this Moon's phase.", Output);
            // When the weather mod is loaded, its own moon vector is zeroed so that only this
            // plug-in's Moon is drawn.
            Assert.Equal(Vector4.zero, Shader.GetGlobalVector("_WO_Moon"));
            float fullMoonGlow = Shader.GetGlobalVector("_WO_NightSky").z;
            Type("setday 16 22:00");
            Frames(2);
            // At game start (day 1, full moon) the night glow is at its highest; at day 16 22:00
            // it must stay above 0.01 but drop below half of that.
            Assert.InRange(Shader.GetGlobalVector("_WO_NightSky").z, 0.01f, fullMoonGlow * 0.5f);
            // Near totality the sky is dimmed, but without the physical Sun no veil dims the corona back.
            Type("setday 76 10:56");
            Frames(2);
            Material corona = SkyBuffer.StandInDraws.Select(d => d.material).Single(m => m.name == "MoonPhases_Corona");
            // Only the RGB is compared, because alpha is overwritten with 1; the corona stays
            // white.
            Assert.Equal(Color.white, corona.GetColor(Shader.PropertyToID("_Color")) with { a = 1f });
        }

        [Fact]
        public void AnotherMoonMod_IsReported() {
            Start(HostWorld.PluginFiles.Concat(new[] { "AstralSkies.dll" }).ToArray());
            Assert.Contains("Another sky mod that draws its own Moon is installed", Output);
        }

        [Fact]
        public void Surface_RealisticFromTheShippedMap() {
            Start();
            // With the shipped files, the albedo map loads and the realistic surface is built at
            // 512px.
            Assert.Contains("Lunar maps loaded: albedo 64x32, no elevation, global Hapke parameters", Output);
            Assert.Contains("512px, Realistic surface)", Output);
        }

        [Fact]
        public void Surface_ProceduralWhenTheMapIsMissing() {
            // Only the plug-in and its shaders are installed, leaving out the albedo map, so
            // loading must fall back to the procedural surface.
            Start("MoonPhases.dll", "moonphases.shaders");
            Assert.Contains("Lunar maps unavailable (moon_albedo.bin.gz not found); using the procedural surface.", Output);
            Assert.Contains("512px, Procedural surface)", Output);
        }

        [Fact]
        public void PhysicalSun_DrawnInPlaceOfTheGameSun_OffRestoresIt() {
            Preset("6 - Physics", "PhysicalSun", "true");
            Start();
            // With PhysicalSun on, the game's sun is shrunk just as the moon is.
            Assert.Equal(0.00001f, SkyFloat("_SunSize"));
            Type("setday 5 noon");
            Frames(1);
            // "_SunGlare" does not end with "_Sun", so these two checks need two separate draws.
            Assert.Contains(DrawnParts, name => name.EndsWith("_SunGlare"));
            Assert.Contains(DrawnParts, name => name.EndsWith("_Sun"));
            EditConfig("PhysicalSun", "false");
            WaitFor("Moon Phases config reloaded.");
            Frames(1);
            // Turning PhysicalSun off restores the game's sun size of 0.04.
            Assert.Equal(0.04f, SkyFloat("_SunSize"));
        }
    }
}
