/*
 * Connects a Valheim client to a lunar model: it binds the settings, copies them into a
 * PluginSettings object and a LunarSettings object, and reloads both when the config changes in
 * game or on disk. Each frame LateUpdate turns the server clock into model days, builds a cached
 * MoonSnapshot and hands it to SkyMoonRenderer. When that renderer cannot be created, the phase is
 * drawn onto the vanilla skybox moon instead. Update polls for config-file edits, the toggle key
 * and the per-night phase world keys. Console commands print the Moon's state, switch modes and
 * move the world clock. Setting snapshotFrame to -1 makes the next GetSnapshot call recompute the
 * snapshot, and every path that changes time or settings does this.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MoonPhases {
    /// <summary>
    /// Entry component loaded by BepInEx, and only inside valheim.exe. Instance and Log are set in
    /// Awake so that static helpers and Harmony patches can reach the live plugin.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInProcess("valheim.exe")]
    public sealed class Plugin : BaseUnityPlugin {
        public const string PluginGuid = "com.codex.valheim.moonphases";
        public const string PluginName = "Moon Phases";
        public const string PluginVersion = "1.4.0";

        /// <summary>
        /// Indexed by octant, round(elongation / 45) % 8, so the order must run from new moon
        /// through full and back. DescribePhase depends on this order.
        /// </summary>
        private static readonly string[] PhaseNames = {
            "New moon", "Waxing crescent", "First quarter", "Waxing gibbous",
            "Full moon", "Waning gibbous", "Last quarter", "Waning crescent"
        };

        /// <summary>
        /// World-key names in the same octant order as PhaseNames. TickMoonKeys uses one index into
        /// both arrays.
        /// </summary>
        private static readonly string[] MoonKeyNames = {
            "moon_new", "moon_waxing_crescent", "moon_first_quarter", "moon_waxing_gibbous",
            "moon_full", "moon_waning_gibbous", "moon_last_quarter", "moon_waning_crescent"
        };

        private ConfigEntry<bool> enabledSetting;
        private ConfigEntry<KeyCode> toggleKeySetting;
        private ConfigEntry<MoonPathMode> moonPathSetting;
        private ConfigEntry<MoonSurfaceMode> surfaceSetting;
        private ConfigEntry<float> surfaceReliefSetting;
        private ConfigEntry<float> moonSizeSetting;
        private ConfigEntry<float> brightnessSetting;
        private ConfigEntry<bool> eclipsesSetting;
        private ConfigEntry<float> solarTotalitySetting;
        private ConfigEntry<bool> eclipseLightingSetting;
        private ConfigEntry<bool> coronaSetting;
        private ConfigEntry<bool> moonlightSetting;
        private ConfigEntry<bool> moonlightFollowsMoonSetting;
        private ConfigEntry<bool> moonlitSkySetting;
        private ConfigEntry<bool> physicalDaylightSetting;
        private ConfigEntry<bool> moonKeysSetting;
        private ConfigEntry<float> nightLightSetting;
        private ConfigEntry<float> nightAmbientSetting;
        private ConfigEntry<float> nightFogSetting;
        private ConfigEntry<float> cycleLengthSetting;
        private ConfigEntry<double> epochOffsetSetting;
        private ConfigEntry<float> inclinationSetting;
        private ConfigEntry<bool> ellipticalOrbitSetting;
        private ConfigEntry<bool> distanceVariationSetting;
        private ConfigEntry<bool> orbitalInclinationSetting;
        private ConfigEntry<bool> librationSetting;
        private ConfigEntry<bool> atmosphericTintSetting;
        private ConfigEntry<float> moonlightGammaSetting;
        private ConfigEntry<float> solarDiscScaleSetting;
        private ConfigEntry<float> surfaceLongitudeSetting;
        private ConfigEntry<bool> perturbationsSetting;
        private ConfigEntry<float> toneExponentSetting;
        private ConfigEntry<float> earthshineStrengthSetting;
        private ConfigEntry<bool> terrainShadowsSetting;
        private ConfigEntry<bool> aureoleSetting;
        private ConfigEntry<bool> refractionSetting;
        private ConfigEntry<bool> parallaxSetting;
        private ConfigEntry<bool> gpuDiscSetting;
        private ConfigEntry<bool> physicalSunSetting;
        private ConfigEntry<float> sunGlareSetting;
        private ConfigEntry<float> bloodMoonBrightnessSetting;
        private ConfigEntry<float> daytimeOpacitySetting;
        private ConfigEntry<float> blueTintSetting;
        private ConfigEntry<int> textureSizeSetting;
        /// <summary>
        /// Keeps the skybox values that get overwritten so they can be put back. It also reports
        /// the vanilla moon radius, colour and fog heights that geometry and tint are built from.
        /// </summary>
        private readonly VanillaSkybox vanillaSky = new VanillaSkybox();
        private Harmony harmony;
        private FileSystemWatcher configWatcher;
        /// <summary>
        /// Written from the FileSystemWatcher's callback thread and read on the main thread, so
        /// every access goes through Interlocked. 0 means no file change has been seen yet.
        /// </summary>
        private long configChangedAtTicks;
        /// <summary>
        /// The change stamp that was last reloaded. A stamp equal to this one has already been
        /// handled and is not reloaded again.
        /// </summary>
        private long configHandledAtTicks;
        /// <summary>
        /// True only while Config.Reload runs, so the SettingChanged events it raises do not each
        /// trigger a reload. ReloadWatchedConfig calls ReloadSettings once afterwards.
        /// </summary>
        private bool loadingConfigFile;
        private SkyMoonRenderer skyRenderer;
        private LunarSurface lunarSurface;
        /// <summary>
        /// Set before the first load attempt, so the lunar maps are read at most once per plugin
        /// lifetime. A failed load leaves lunarSurface null for good.
        /// </summary>
        private bool surfaceLoaded;
        /// <summary>
        /// After one failed TryCreate, LateUpdate stops trying. Only ReloadSettings with
        /// recreateTextures clears this flag.
        /// </summary>
        private bool rendererFailed;
        private bool workerErrorLogged;
        private string rendererError;
        private LunarSettings lunarSettings = new LunarSettings();
        private MoonSnapshot snapshot;
        /// <summary>
        /// Frame number of the cached snapshot. -1 forces the next GetSnapshot call to recompute.
        /// </summary>
        private int snapshotFrame = -1;
        private float snapshotDayFraction = -1f;
        /// <summary>
        /// True once LateUpdate has touched the sky. RestoreVisuals runs only while this flag is
        /// set.
        /// </summary>
        private bool visualsApplied;
        /// <summary>
        /// Instance ID of the skybox seen last frame. When it changes, the saved vanilla values
        /// belong to another material and are restored first.
        /// </summary>
        private int lastSkyId;
        /// <summary>
        /// Session-only off switch driven by the toggle key. It is reset when EnvMan goes away, so
        /// leaving a world turns the mod back on.
        /// </summary>
        private bool suspended;
        /// <summary>
        /// The skybox whose Moon and Sun were hidden this frame. OnCameraPreRender re-applies the
        /// hiding only while RenderSettings.skybox is still this material.
        /// </summary>
        private Material hiddenSky;
        private bool preRenderHooked;
        /// <summary>
        /// -1 means hide the vanilla moon completely, which is the astronomical path. A value of 0
        /// or more is the radius in radians of a dark disc left in its place.
        /// </summary>
        private float darkDiscRadius = -1f;
        /// <summary>
        /// Unscaled time at which key handling started in the current world. -1 means not in a
        /// world, and the next tick restarts the 10 s wait.
        /// </summary>
        private float moonKeysEnteredAt = -1f;
        /// <summary>
        /// Key changes already requested this night, stored as "+name" for set and "-name" for
        /// remove. Each change is sent once per night, even if the key never shows up as changed.
        /// </summary>
        private readonly HashSet<string> moonKeysAsked = new HashSet<string>();
        /// <summary>
        /// Night index that moonKeysAsked belongs to. long.MinValue makes sure the first computed
        /// night counts as new.
        /// </summary>
        private long moonKeysNight = long.MinValue;

        internal static Plugin Instance { get; private set; }
        internal static ManualLogSource Log { get; private set; }
        internal PluginSettings Settings { get; } = new PluginSettings();
        /// <summary>
        /// False both when disabled in config and when suspended with the toggle key.
        /// </summary>
        internal bool Active => Settings.Enabled && !suspended;
        /// <summary>
        /// True when anything changes the scene light: moonlight, or eclipse lighting with eclipses
        /// enabled.
        /// </summary>
        internal bool LightingActive => Active && (Settings.Moonlight || (Settings.Eclipses && Settings.SolarEclipseLighting));

        /// <summary>
        /// Config is bound and copied into Settings before the Harmony patches go in, so the
        /// patches never see unset values. The SettingChanged handler is attached after the first
        /// ReloadSettings, so that first load runs only once.
        /// </summary>
        private void Awake() {
            Instance = this;
            Log = Logger;

            BindConfig();
            ReloadSettings(false);
            Config.SettingChanged += OnConfigSettingChanged;
            StartConfigWatcher();

            harmony = new Harmony(PluginGuid);
            WarnAboutOtherMoons();
            SceneLighting.Install(harmony);
            RegisterCommands();

            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded; " + SceneLighting.Describe() + ".");
        }

        // A few mods draw their own Moon. Two of them in the sky looks wrong regardless of which of them
        // is meant to be there, so it is reported rather than worked around.
        private void WarnAboutOtherMoons() {
            // Deferred to a coroutine because the list of installed plugins is read one frame
            // later.
            StartCoroutine(WarnWhenDatabaseReady());
        }

        /// <summary>
        /// Waits one frame so plugins loaded after this one are already listed in
        /// Chainloader.PluginInfos. Until this runs, weatherOverhaulPresent stays false. The first
        /// check only warns. The second sets that flag and installs MoonlitSkyLink, which lets this
        /// Moon take over from that weather mod's Moon.
        /// </summary>
        private IEnumerator WarnWhenDatabaseReady() {
            yield return null;
            Dictionary<string, PluginInfo> mods = Chainloader.PluginInfos;
            if (mods.ContainsKey("com.zephyrfit.astralskies")) {
                Logger.LogWarning("Another sky mod that draws its own Moon is installed: with both active there are two Moons in the sky. Turn one of them off (Moon Phases: 1 - General / Enabled, or the other mod's own Moon).");
            }
            if (mods.ContainsKey("ru.ivest.weatheroverhaul")) {
                weatherOverhaulPresent = true;
                Logger.LogInfo("Weather mod sky detected: it works with this Moon; its own Moon is switched off while this one is shown.");
                MoonlitSkyLink.Install(harmony, Logger);
            }
        }

        /// <summary>
        /// Read by LateUpdate and ApplySkyMoon. It decides whether the weather mod's Moon uniform
        /// is cleared and whether SkyDimming follows the eclipse exposure.
        /// </summary>
        private bool weatherOverhaulPresent;

        /// <summary>
        /// Global shader property of the weather mod's own Moon. ApplySkyMoon sets it to zero while
        /// this Moon is drawn.
        /// </summary>
        private static readonly int WeatherOverhaulMoonId = Shader.PropertyToID("_WO_Moon");
        /// <summary>
        /// Unscaled time of the next key check: 10 s after entering a world, then every 2 s.
        /// </summary>
        private float nextMoonKeyCheck;

        /// <summary>
        /// Handles in-game edits, such as a config manager or the console commands. Only a change
        /// to DiscResolution asks for the renderer to be rebuilt. Every other change only
        /// invalidates it.
        /// </summary>
        private void OnConfigSettingChanged(object sender, SettingChangedEventArgs args) {
            if (loadingConfigFile) {
                return;
            }
            ReloadSettings(args.ChangedSetting == textureSizeSetting);
        }

        /// <summary>
        /// Watches only this plugin's config file. Create and rename events count as well, so
        /// editors that save by writing a temporary file and swapping it in are also seen. If the
        /// watcher cannot be created, the mod still runs, but disk edits are picked up only on
        /// restart.
        /// </summary>
        private void StartConfigWatcher() {
            string path = Config.ConfigFilePath;
            try {
                configWatcher = new FileSystemWatcher(Path.GetDirectoryName(path), Path.GetFileName(path)) {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size |
                        NotifyFilters.LastWrite | NotifyFilters.CreationTime
                };
                configWatcher.Changed += OnConfigFileChanged;
                configWatcher.Created += OnConfigFileChanged;
                configWatcher.Renamed += OnConfigFileChanged;
                configWatcher.EnableRaisingEvents = true;
            } catch (Exception exception) {
                configWatcher?.Dispose();
                configWatcher = null;
                Logger.LogWarning("Could not watch config file: " + exception.Message);
            }
        }

        /// <summary>
        /// Runs on the watcher's thread, so it only records the time. The reload itself happens in
        /// Update on the main thread.
        /// </summary>
        private void OnConfigFileChanged(object sender, FileSystemEventArgs args) {
            Interlocked.Exchange(ref configChangedAtTicks, DateTime.UtcNow.Ticks);
        }

        /// <summary>
        /// Seconds before the chosen moment at which setday places the clock, so the event can be
        /// watched as it arrives.
        /// </summary>
        private const double SetDayLeadSeconds = 10.0;

        /// <summary>
        /// Waits until 300 ms have passed since the last file event, so a burst of writes causes
        /// one reload. Example: events at t = 0 and t = 0.2 s lead to one reload at about t = 0.5
        /// s. On failure the stamp is set to the current time, so the reload is tried again 300 ms
        /// later instead of being dropped.
        /// </summary>
        private void ReloadWatchedConfig() {
            long changedAtTicks = Interlocked.Read(ref configChangedAtTicks);
            if (changedAtTicks == 0L || changedAtTicks == configHandledAtTicks ||
                DateTime.UtcNow.Ticks - changedAtTicks < TimeSpan.FromMilliseconds(300.0).Ticks) {
                return;
            }

            configHandledAtTicks = changedAtTicks;
            // Captured before Config.Reload, because the reload overwrites
            // textureSizeSetting.Value and the comparison needs the old size.
            int previousTextureSize = Settings.TextureSize;
            try {
                loadingConfigFile = true;
                Config.Reload();
                loadingConfigFile = false;
                ReloadSettings(TextureSizeChanged());
                Logger.LogInfo("Moon Phases config reloaded.");
            } catch (Exception exception) {
                loadingConfigFile = false;
                Interlocked.Exchange(ref configChangedAtTicks, DateTime.UtcNow.Ticks);
                Logger.LogWarning("Could not reload config file; retrying: " + exception.Message);
            }

            bool TextureSizeChanged() => textureSizeSetting.Value != previousTextureSize;
        }

        /// <summary>
        /// Every entry keeps its section and key, because the config file and the console commands
        /// find entries by them. "Enabled" appears in three sections and each is a separate entry.
        /// BepInEx clamps values outside an AcceptableValueRange, and DiscResolution accepts only
        /// 256, 512 or 1024.
        /// </summary>
        private void BindConfig() {
            enabledSetting = Config.Bind("1 - General", "Enabled", true,
                "Turns the whole moon system on or off. Everything this mod does is local to your client.");
            toggleKeySetting = Config.Bind("1 - General", "ToggleKey", KeyCode.Delete,
                "Key that turns the mod off and on while playing, to compare with the vanilla sky. Only lasts for the session.");
            moonPathSetting = Config.Bind("2 - Moon", "MoonPath", MoonPathMode.Astronomical,
                "Astronomical: the Moon is placed by the orbital model, so it rises and sets at the hours its phase implies, shows up in daylight near the quarters and is missing from part of some nights. It is a model, not an ephemeris: one observer for the whole world and no seasons. Vanilla: it stays opposite the Sun, rising at sunset every night as in the base game, with only the phase and eclipses changing.");
            surfaceSetting = Config.Bind("2 - Moon", "MoonSurface", MoonSurfaceMode.Realistic,
                "Realistic: the lunar maps shipped with the mod, baked from real colour and elevation surveys of the Moon, so the seas and craters are where they belong. Procedural: a surface the mod draws itself. Falls back to procedural when the map files are missing.");
            surfaceReliefSetting = Config.Bind("2 - Moon", "MoonSurfaceRelief", 0.5f,
                new ConfigDescription("Strength of the relief on the realistic surface. It only shows near the terminator, where the Sun grazes the craters. 0 turns it off; above 1 it looks noisy.", new AcceptableValueRange<float>(0f, 4f)));
            moonSizeSetting = Config.Bind("2 - Moon", "SizeScale", 1f,
                new ConfigDescription("Size of the Moon's disc relative to the vanilla one, which is about ten times the real Moon (5.2 degrees across instead of 0.52). 0.1 is the true size, a small bright dot as in photographs. Eclipse geometry, the Sun used for eclipses and the glow scale with it.", new AcceptableValueRange<float>(0.1f, 2f)));
            brightnessSetting = Config.Bind("2 - Moon", "Brightness", 1f,
                new ConfigDescription("Brightness of the Moon. At 1 a full moon at mean distance is as bright as the vanilla moon.", new AcceptableValueRange<float>(0.1f, 2f)));

            eclipsesSetting = Config.Bind("3 - Eclipses", "Enabled", true,
                "Solar and lunar eclipses, decided by geometry alone: new or full moon, near a node, with the apparent sizes and the Moon's distance saying whether an eclipse is partial, total or annular. Nothing is random.");
            solarTotalitySetting = Config.Bind("3 - Eclipses", "SolarTotalityDuration", 15f,
                new ConfigDescription("Seconds of near-maximum effect in a solar eclipse. Valheim's accelerated day makes raw totality last only a few seconds. The default keeps the rendered Moon, corona and landscape dimming together for about 15 seconds, without changing the world clock or the eclipse calendar. 0 keeps the raw timing.", new AcceptableValueRange<float>(0f, 60f)));
            eclipseLightingSetting = Config.Bind("3 - Eclipses", "SolarEclipseLighting", true,
                "Dims light, sky and fog during a solar eclipse, in proportion to how much of the Sun is covered.");
            coronaSetting = Config.Bind("3 - Eclipses", "SolarCorona", true,
                "Shows the solar corona around the Moon during totality.");

            moonlightSetting = Config.Bind("4 - Moonlight", "Enabled", true,
                "Makes the night light, the glint on the water and the night fog follow the Moon's phase, height and eclipses. Vanilla has no moonlight of its own: it flips the Sun's light at night and keeps it equally bright every night. Stealth still reads the vanilla values, so this stays purely visual.");
            moonlightFollowsMoonSetting = Config.Bind("4 - Moonlight", "ShadowsFollowTheMoon", true,
                "Night shadows and the glint on the water come from where the Moon is. With no Moon up, the light comes from overhead, like skyglow, and leaves no glint.");
            moonlitSkySetting = Config.Bind("4 - Moonlight", "MoonlitSky", true,
                "Moonlight brightens the night sky: under a bright Moon the faint stars fade (the sky's glow hides them), on a moonless night the full star field shows. With a weather mod that draws a physical night sky, its moonlit glow also follows the phase instead of being a full moon every night.");
            moonKeysSetting = Config.Bind("4 - Moonlight", "MoonPhaseKeys", true,
                "Sets the world key of the Moon's phase as it is in the sky (moon_new, moon_waxing_crescent, moon_first_quarter, moon_waxing_gibbous, moon_full, moon_waning_gibbous, moon_last_quarter, moon_waning_crescent), for other mods' scripts, one per night from noon to noon. If another mod also sets these keys, turn its version off so the two do not disagree.");
            nightLightSetting = Config.Bind("4 - Moonlight", "NightBrightnessWithoutMoon", 0.55f,
                new ConfigDescription("How bright a moonless night is, as a fraction of a vanilla night (which is as bright as a full moon). Lower means darker new-moon nights.", new AcceptableValueRange<float>(0f, 1f)));
            nightAmbientSetting = Config.Bind("4 - Moonlight", "NightAmbientWithoutMoon", 0.8f,
                new ConfigDescription("Ambient light on a moonless night, as a fraction of the vanilla one.", new AcceptableValueRange<float>(0f, 1f)));
            nightFogSetting = Config.Bind("4 - Moonlight", "NightFogWithoutMoon", 0.85f,
                new ConfigDescription("Glow of the night fog with no Moon, as a fraction of the vanilla one.", new AcceptableValueRange<float>(0f, 1f)));

            cycleLengthSetting = Config.Bind("5 - Advanced", "CycleLengthDays", 29.53059f,
                new ConfigDescription("Length of a synodic month in world days. The sidereal, draconic and anomalistic months scale with it, so the real ratios between them survive and eclipse seasons keep working. A shorter month makes everything, eclipses included, come round faster.", new AcceptableValueRange<float>(8f, 120f)));
            epochOffsetSetting = Config.Bind("5 - Advanced", "EpochOffsetDays", 5829.9055,
                "Where world day 0 sits on the real lunar calendar, counted in days from the mean new moon of 6 January 2000. The default makes the first night of day 1 almost exactly full Moon and puts the first visible total solar eclipse near noon on day 76. Only the starting date changes; periods and eclipse geometry stay the same.");
            inclinationSetting = Config.Bind("5 - Advanced", "OrbitalInclinationDeg", 5.145f,
                new ConfigDescription("Tilt of the Moon's orbit. 5.145 is the real value. Lower values make eclipses more frequent, which is a gameplay choice rather than an astronomical one.", new AcceptableValueRange<float>(0.5f, 10f)));
            ellipticalOrbitSetting = Config.Bind("5 - Advanced", "EllipticalOrbit", true,
                "Kepler's orbit: the Moon runs faster near perigee, which shifts the phases slightly.");
            distanceVariationSetting = Config.Bind("5 - Advanced", "DistanceVariation", true,
                "Apparent size changes with distance: bigger at perigee, smaller at apogee, which is what decides between a total and an annular eclipse.");
            orbitalInclinationSetting = Config.Bind("5 - Advanced", "OrbitalInclination", true,
                "Lunar latitude from the orbital tilt and the draconic month. This is what creates eclipse seasons; without it eclipses would happen every month.");
            librationSetting = Config.Bind("5 - Advanced", "Libration", true,
                "The Moon's wobble: over a month it shows up to about 7 degrees past its mean edge, and the maria drift towards and away from the limb.");
            atmosphericTintSetting = Config.Bind("5 - Advanced", "AtmosphericTint", true,
                "Atmospheric extinction: the Moon and its light grow dimmer and more orange towards the horizon, from the transmittance of a clear atmosphere (Rayleigh, aerosols, ozone) along the real airmass. This is not an eclipse.");
            moonlightGammaSetting = Config.Bind("5 - Advanced", "MoonlightGamma", 1f,
                new ConfigDescription("Perceptual compression of the moonlight. 1 is photometric, where a quarter moon gives about 9% of a full moon; 0.5 gives about 30%.", new AcceptableValueRange<float>(0.2f, 1f)));
            solarDiscScaleSetting = Config.Bind("5 - Advanced", "SolarDiscScale", 1f,
                new ConfigDescription("Radius of the Sun's disc used for eclipses, relative to the size that matches the game's Moon. The vanilla Sun is a glow without a defined edge, so this may need a nudge.", new AcceptableValueRange<float>(0.5f, 2f)));
            surfaceLongitudeSetting = Config.Bind("5 - Advanced", "MoonSurfaceLongitudeOffset", 0f,
                new ConfigDescription("Rotates the surface map in longitude, in case a replacement map is not centred on the near side.", new AcceptableValueRange<float>(-180f, 180f)));
            perturbationsSetting = Config.Bind("5 - Advanced", "Perturbations", true,
                "The Sun's largest pulls on the lunar orbit: evection and variation (up to 1.3 and 0.7 degrees in longitude) with their distance terms, and the evection in latitude. Off gives the plain Kepler orbit of version 1.0.");
            toneExponentSetting = Config.Bind("6 - Physics", "ToneExponent", 0.3f,
                new ConfigDescription("How the Moon's real range of brightness is fitted to the screen. Its light is computed physically (a crescent's surface is several times dimmer than a full moon's, earthshine ten thousand times dimmer); the overall level then follows this power law, while detail within the disc keeps its real contrast. 0.3 matches the game's own ratio between the Moon and the night sky; 1 would be strictly linear, leaving earthshine invisible.", new AcceptableValueRange<float>(0.15f, 0.6f)));
            earthshineStrengthSetting = Config.Bind("6 - Physics", "EarthshineStrength", 1f,
                new ConfigDescription("Earthshine on the dark side, as a multiple of the physical value: sunlight reflected by the planet (apparent albedo 0.30, Lambert phase law), strongest on a thin crescent.", new AcceptableValueRange<float>(0f, 3f)));
            terrainShadowsSetting = Config.Bind("6 - Physics", "TerrainShadows", true,
                "Shadows cast by mountains and crater rims along the terminator, traced over the lunar elevation map with the Sun's real disc size. Peaks catch the light past the terminator.");
            aureoleSetting = Config.Bind("6 - Physics", "Aureole", true,
                "The glow around the Moon: its light scattered forward by aerosols and air on the way down. Faint on a clear night, wide and bright in haze or near the horizon.");
            refractionSetting = Config.Bind("6 - Physics", "Refraction", true,
                "Atmospheric refraction: the Moon is seen up to 35 arc-minutes higher at the horizon, rises earlier, sets later, and its disc is flattened there.");
            parallaxSetting = Config.Bind("6 - Physics", "Parallax", true,
                "Topocentric parallax on the astronomical path: the Moon is close enough to sit up to 0.95 degrees lower in the sky than seen from the planet's centre.");
            gpuDiscSetting = Config.Bind("6 - Physics", "GpuDisc", true,
                "Computes the Moon's disc on the graphics card at every frame, at the resolution it has on screen: the terminator, the mountain shadows and an eclipse move smoothly. Off, or when the graphics card cannot run it, the disc is computed on the CPU at DiscResolution.");
            physicalSunSetting = Config.Bind("6 - Physics", "PhysicalSun", false,
                "Draws the Sun as a real disc instead of the game's glow: darker and redder towards its edge, white at noon and orange to red near the horizon through the real extinction of a clear sky, flattened there by refraction, with the glow of forward-scattered light around it. The glow around it is the light the air scatters forward plus the eye's own glare (CIE disability glare equation), measured against the sky around it. In a solar eclipse the Moon covers it exactly. Off brings back the game's Sun. Needs the shader file.");
            sunGlareSetting = Config.Bind("6 - Physics", "SunGlare", 1f,
                new ConfigDescription("Strength of the glow around the Sun, as a multiple of the physical value.", new AcceptableValueRange<float>(0f, 3f)));
            bloodMoonBrightnessSetting = Config.Bind("5 - Advanced", "BloodMoonBrightness", 1f,
                new ConfigDescription("Brightness of the Moon inside the umbra during a total lunar eclipse. Around 1 matches a typical Danjon 2 to 3 eclipse.", new AcceptableValueRange<float>(0.2f, 3f)));
            physicalDaylightSetting = Config.Bind("5 - Advanced", "PhysicalDaylight", true,
                "The daytime Moon is washed out by the sunlit air in front of it as much as the real sky would: pale near the Sun at noon, crisp in the afternoon sky away from it and at twilight. Off: the fixed DaytimeOpacity below.");
            daytimeOpacitySetting = Config.Bind("5 - Advanced", "DaytimeOpacity", 0.8f,
                new ConfigDescription("How solid the Moon looks in a bright sky, where the blue of the day sits in front of it.", new AcceptableValueRange<float>(0.2f, 1f)));
            blueTintSetting = Config.Bind("5 - Advanced", "BlueTint", 0f,
                new ConfigDescription("How much of the vanilla moon's blue to keep. 0 is the neutral, slightly warm grey of the real Moon.", new AcceptableValueRange<float>(0f, 1f)));
            textureSizeSetting = Config.Bind("5 - Advanced", "DiscResolution", 512,
                new ConfigDescription("Resolution of the Moon's computed disc. 512 is already sharper than the disc ever is on a 4K screen; 1024 only helps when zooming in. Higher costs more background CPU when the phase changes.", new AcceptableValueList<int>(256, 512, 1024)));
        }

        /// <summary>
        /// Copies every config value into the shared Settings object and builds a new
        /// LunarSettings, then clears the snapshot cache. Passing recreateTextures disposes the
        /// renderer and clears rendererFailed, so LateUpdate builds a new one on its next pass.
        /// Otherwise the existing renderer is only invalidated. Turning the mod off restores the
        /// vanilla sky at once instead of waiting for LateUpdate.
        /// </summary>
        private void ReloadSettings(bool recreateTextures) {
            PluginSettings settings = Settings;
            settings.Enabled = enabledSetting.Value;
            settings.AstronomicalPosition = moonPathSetting.Value == MoonPathMode.Astronomical;
            settings.SurfaceMode = surfaceSetting.Value;
            settings.SurfaceRelief = surfaceReliefSetting.Value;
            settings.SurfaceLongitudeOffset = surfaceLongitudeSetting.Value;
            settings.MoonSizeScale = moonSizeSetting.Value;
            settings.Brightness = brightnessSetting.Value;
            settings.Eclipses = eclipsesSetting.Value;
            settings.SolarTotalityVisualSeconds = solarTotalitySetting.Value;
            settings.SolarEclipseLighting = eclipseLightingSetting.Value;
            settings.SolarCorona = coronaSetting.Value;
            settings.SolarDiscScale = solarDiscScaleSetting.Value;
            settings.Moonlight = moonlightSetting.Value;
            settings.MoonlightFollowsMoon = moonlightFollowsMoonSetting.Value;
            settings.MoonlitSky = moonlitSkySetting.Value;
            settings.MoonKeys = moonKeysSetting.Value;
            settings.NightLightWithoutMoon = nightLightSetting.Value;
            settings.NightAmbientWithoutMoon = nightAmbientSetting.Value;
            settings.NightFogWithoutMoon = nightFogSetting.Value;
            settings.MoonlightGamma = moonlightGammaSetting.Value;
            settings.Libration = librationSetting.Value;
            settings.AtmosphericExtinction = atmosphericTintSetting.Value;
            settings.ToneExponent = toneExponentSetting.Value;
            settings.EarthshineStrength = earthshineStrengthSetting.Value;
            settings.TerrainShadows = terrainShadowsSetting.Value;
            settings.Aureole = aureoleSetting.Value;
            settings.Refraction = refractionSetting.Value;
            settings.Parallax = parallaxSetting.Value;
            settings.TotalityBrightness = bloodMoonBrightnessSetting.Value;
            settings.DaytimeOpacity = daytimeOpacitySetting.Value;
            settings.PhysicalDaylight = physicalDaylightSetting.Value;
            settings.VanillaTintAmount = blueTintSetting.Value;
            settings.TextureSize = textureSizeSetting.Value;
            settings.GpuDisc = gpuDiscSetting.Value;
            settings.PhysicalSun = physicalSunSetting.Value;
            settings.SunGlare = sunGlareSetting.Value;
            // The vanilla-moon fallback keeps the older generation's defaults, with no entries of
            // their own: a waxing Moon lit on the right, a 0.06 terminator and 0.03 earthshine.
            settings.WaxingOnRight = true;
            settings.ShadowSoftness = 0.06f;
            // Scales with EarthshineStrength: a strength of 2 gives 0.06 on the fallback moon, and
            // 0 removes it.
            settings.DarkSideBrightness = 0.03f * earthshineStrengthSetting.Value;
            // Math.Max keeps the synodic period at 1 day or more.
            lunarSettings = new LunarSettings {
                SynodicPeriodDays = Math.Max(1.0, cycleLengthSetting.Value),
                InclinationDeg = inclinationSetting.Value,
                EllipticalOrbit = ellipticalOrbitSetting.Value,
                DistanceVariation = distanceVariationSetting.Value,
                OrbitalInclination = orbitalInclinationSetting.Value,
                Perturbations = perturbationsSetting.Value
            };
            // Settings changed, so a snapshot cached this frame is out of date.
            snapshotFrame = -1;

            if (recreateTextures && skyRenderer != null) {
                skyRenderer.Dispose();
                skyRenderer = null;
                rendererFailed = false;
            } else if (skyRenderer != null) {
                skyRenderer.Invalidate();
            }

            if (!settings.Enabled) {
                RestoreVisuals();
            }
        }

        /// <summary>
        /// World time in days: a clock of 2700 s with a 1800 s day gives 1.5. It fails with no
        /// world loaded, or if the day length is not positive.
        /// </summary>
        private static bool TryGetWorldTimeDays(out double days) {
            days = 0.0;
            if (ZNet.instance == null || EnvMan.instance == null || EnvMan.instance.m_dayLengthSec <= 0L) {
                return false;
            }
            days = ZNet.instance.GetTimeSeconds() / EnvMan.instance.m_dayLengthSec;
            return true;
        }

        // The lunar model lives on an absolute day-number line; the server clock starts at 0.
        private double ToAstro(double worldDays) {
            return worldDays + epochOffsetSetting.Value;
        }

        /// <summary>
        /// Inverse of ToAstro. With the default offset, model day 5829.9055 becomes world day 0.
        /// </summary>
        private double ToWorld(double astroDays) {
            return astroDays - epochOffsetSetting.Value;
        }

        /// <summary>
        /// Returns the cached snapshot when it was built this frame for the same day fraction,
        /// unless refresh is set. A default snapshot means there is no world. The sun angle falls
        /// back to 60 degrees when no environment is active.
        /// </summary>
        internal MoonSnapshot GetSnapshot(bool refresh) {
            EnvMan env = EnvMan.instance;
            if (env == null || !TryGetWorldTimeDays(out double worldDays)) {
                return default(MoonSnapshot);
            }
            float dayFraction = env.GetDayFraction();
            if (!refresh && snapshotFrame == Time.frameCount && Mathf.Approximately(dayFraction, snapshotDayFraction)) {
                return snapshot;
            }
            double astroDays = ToAstro(worldDays);
            LunarState state = LunarModel.Calculate(astroDays, lunarSettings);

            EnvSetup environment = env.GetCurrentEnvironment();
            float sunAngleDeg = environment != null ? environment.m_sunAngle : 60f;

            double visualSeparation = state.SolarSeparationDeg;
            // Only during a solar eclipse, and only when a visual totality length is set. The
            // model is sampled half a real second either side, since halfDay is 0.5 / dayLength in
            // days. For an 1800 s day that is 0.00028 days. The change in ObserverOffsetE over
            // that one second, divided by the Sun's diameter, is the rate EclipseVisuals uses to
            // stretch the visible separation.
            if (Settings.SolarTotalityVisualSeconds > 0f && state.SolarObscuration01 > 0.0) {
                double halfDay = 0.5 / Math.Max(1L, env.m_dayLengthSec);
                LunarState begin = LunarModel.Calculate(astroDays - halfDay, lunarSettings);
                LunarState end = LunarModel.Calculate(astroDays + halfDay, lunarSettings);
                double magnitudePerSecond = Math.Abs(end.ObserverOffsetE - begin.ObserverOffsetE) /
                                       (2.0 * state.SunAngularRadiusDeg);
                visualSeparation = EclipseVisuals.VisualSeparation(state, magnitudePerSecond,
                    Settings.SolarTotalityVisualSeconds);
            }

            snapshot = SkyGeometry.Build(state, sunAngleDeg, dayFraction,
                vanillaSky.VanillaMoonRadiusDeg, vanillaSky.FogHeightMin, vanillaSky.FogHeightMax,
                Settings, visualSeparation);
            // Obscuration as shown on screen, taken at the stretched separation. Eclipse lighting
            // and the status text use this value instead of the raw one.
            snapshot.VisualSolarObscuration01 = EclipseVisuals.ObscurationAtSeparation(state, visualSeparation);
            snapshotFrame = Time.frameCount;
            snapshotDayFraction = dayFraction;
            return snapshot;
        }

        /// <summary>
        /// Does nothing but restore when the mod is inactive or no world exists. Otherwise it
        /// follows skybox swaps, rebuilds the renderer when its construction settings change,
        /// creates it on first need, and then either draws the modelled Moon or falls back to the
        /// vanilla moon with the phase applied.
        /// </summary>
        private void LateUpdate() {
            if (!Active || EnvMan.instance == null || ZNet.instance == null) {
                if (visualsApplied) {
                    RestoreVisuals();
                }
                if (EnvMan.instance == null) {
                    suspended = false;
                }
                return;
            }

            Material sky = RenderSettings.skybox;
            int skyId = sky != null ? sky.GetInstanceID() : 0;
            // The saved vanilla values belong to the previous material. They are put back before
            // the new skybox is observed.
            if (skyId != lastSkyId) {
                vanillaSky.RestoreAll();
                lastSkyId = skyId;
            }

            bool freshSky = vanillaSky.Observe(sky);

            MoonSnapshot snap = GetSnapshot(false);
            if (!snap.Valid) {
                return;
            }

            Camera camera = MainCamera();

            // Recreate the renderer if the settings it was built with have changed.
            if (skyRenderer != null && (skyRenderer.TextureSize != Settings.TextureSize ||
                    skyRenderer.SurfaceMode != Settings.SurfaceMode ||
                    skyRenderer.GpuRequested != Settings.GpuDisc ||
                    skyRenderer.SunRequested != Settings.PhysicalSun ||
                    !Mathf.Approximately(skyRenderer.SurfaceRelief, Settings.SurfaceRelief) ||
                    !Mathf.Approximately(skyRenderer.SurfaceLongitudeOffset, Settings.SurfaceLongitudeOffset))) {
                skyRenderer.Dispose();
                skyRenderer = null;
            }

            // Needs a camera. Without one, creation waits for a later frame, and that wait does
            // not count as a failure.
            if (skyRenderer == null && !rendererFailed && camera != null) {
                if (!surfaceLoaded) {
                    // The flag is set before the load, so a missing or broken map folder is tried
                    // once and then the procedural surface is used.
                    surfaceLoaded = true;
                    lunarSurface = LunarSurface.Load(Path.GetDirectoryName(Info.Location), out string surfaceWhy);
                    Logger.LogInfo(lunarSurface != null
                        ? "Lunar maps loaded: " + lunarSurface.Description
                        : "Lunar maps unavailable (" + surfaceWhy + "); using the procedural surface.");
                }
                if (SkyMoonRenderer.TryCreate(Settings, lunarSurface, Path.GetDirectoryName(Info.Location), out skyRenderer, out rendererError)) {
                    Logger.LogInfo("Positional moon active (" + skyRenderer.GpuStatus + "; " + skyRenderer.SunStatus + "; " + Settings.TextureSize + "px, " + skyRenderer.ActiveSurfaceMode + " surface); sky: " + vanillaSky.Description + ".");
                } else {
                    rendererFailed = true;
                    Logger.LogWarning("Positional moon unavailable (" + rendererError + "); falling back to the phase on the vanilla moon.");
                }
            }

            visualsApplied = true;
            if (skyRenderer != null && freshSky) {
                vanillaSky.RestoreTexture();
                hiddenSky = sky;
                // Astronomical path: -1, which hides the vanilla moon. Vanilla path: a dark disc
                // at 98.5% of the displayed radius in radians. A 2.6 degree radius gives about
                // 0.0447 rad, just inside the rendered disc.
                darkDiscRadius = Settings.AstronomicalPosition ? -1f : snap.MoonRadiusDisplayDeg * Mathf.Deg2Rad * 0.985f;
                ApplySkyMoon();
                if (!preRenderHooked) {
                    Camera.onPreRender += OnCameraPreRender;
                    preRenderHooked = true;
                }

                float exposure = 1f;
                if (Settings.Eclipses && Settings.SolarEclipseLighting && snap.VisualSolarObscuration01 > 0.0) {
                    // Exposure is the square root of the uncovered fraction, with 0.12 as the
                    // floor. At 75% obscuration it is 0.5. At 99% it would be 0.1, so it is held
                    // at 0.12.
                    exposure = Mathf.Max(0.12f, Mathf.Pow(1f - (float)snap.VisualSolarObscuration01, 0.5f));
                }
                // Dimming through the renderer happens only with the weather mod's sky present.
                // The vanilla sky is dimmed separately through SetExposureFactor.
                skyRenderer.SkyDimming = weatherOverhaulPresent ? exposure : 1f;
                // Layer 0 is used when the environment has no cloud object.
                int cloudLayer = EnvMan.instance.m_clouds != null ? EnvMan.instance.m_clouds.gameObject.layer : 0;
                skyRenderer.Render(snap, camera, Settings, cloudLayer, VanillaTint());
                // Logged once per session, so a failing background worker does not repeat the
                // error every frame.
                if (skyRenderer.WorkerError != null && !workerErrorLogged) {
                    workerErrorLogged = true;
                    Logger.LogError("Moon disc worker failed: " + skyRenderer.WorkerError);
                }
                vanillaSky.SetExposureFactor(sky, exposure);
                ApplyMoonlitSky(sky, snap);
            } else {
                // Fallback path. With no renderer, the vanilla moon is shown again and carries the
                // phase from the model state.
                skyRenderer?.SetVisible(false);
                hiddenSky = null;
                if (freshSky) {
                    vanillaSky.HideMoon(sky, false);
                    vanillaSky.ApplyFallbackPhase(sky, snap.State, Settings);
                }
            }
        }

        /// <summary>
        /// Hides the vanilla Sun only when the renderer draws its own. It then either hides the
        /// vanilla moon or leaves a dark disc of darkDiscRadius. With the weather mod present, its
        /// Moon uniform is also cleared.
        /// </summary>
        private void ApplySkyMoon() {
            if (hiddenSky == null) {
                return;
            }
            if (weatherOverhaulPresent) {
                Shader.SetGlobalVector(WeatherOverhaulMoonId, Vector4.zero);
            }
            // The game's Sun is hidden only when this renderer draws its own.
            vanillaSky.HideSun(hiddenSky, skyRenderer != null && skyRenderer.DrawsSun);
            if (darkDiscRadius < 0f) {
                vanillaSky.HideMoon(hiddenSky, true);
            } else {
                vanillaSky.SetDarkDisc(hiddenSky, darkDiscRadius);
            }
        }

        /// <summary>
        /// Runs before every camera render and re-applies the hiding while the skybox is still the
        /// one LateUpdate prepared. After a skybox swap it does nothing until LateUpdate records
        /// the new material.
        /// </summary>
        private void OnCameraPreRender(Camera camera) {
            if (!visualsApplied || !Active || hiddenSky == null || RenderSettings.skybox != hiddenSky) {
                return;
            }
            ApplySkyMoon();
        }

        private void Update() {
            // Placed before the early returns, so file edits and phase keys are still handled
            // while the console, chat or another text field is open.
            ReloadWatchedConfig();
            TickMoonKeys();

            if (EnvMan.instance == null || !Settings.Enabled) {
                return;
            }
            if (Console.IsVisible()) {
                return;
            }
            if ((Chat.instance != null && Chat.instance.HasFocus()) || TextInput.IsVisible()) {
                return;
            }

            // The toggle is ignored while any text input has focus, so typing the key into chat
            // does not switch the sky.
            if (ZInput.GetKeyDown(toggleKeySetting.Value, false)) {
                ToggleSuspended(null);
            }
        }

        // One world key per night, from noon to noon, naming the phase at that night's midnight. Held off
        // for the first seconds in a world and within 30 seconds of noon, where one night hands over to the next.
        private void TickMoonKeys() {
            // Any missing precondition clears moonKeysEnteredAt. Coming back into a world
            // therefore restarts the 10 s wait and forgets what was already asked.
            ZoneSystem zones = ZoneSystem.instance;
            EnvMan env = EnvMan.instance;
            if (zones == null || env == null || ZNet.instance == null || env.m_dayLengthSec <= 0L ||
                !Settings.Enabled || !Settings.MoonKeys) {
                moonKeysEnteredAt = -1f;
                return;
            }

            float now = Time.unscaledTime;
            if (moonKeysEnteredAt < 0f) {
                moonKeysEnteredAt = now;
                nextMoonKeyCheck = now + 10.0f;
                // A new world, or the same one entered again, has not been asked anything yet.
                moonKeysAsked.Clear();
            }
            if (now < nextMoonKeyCheck) {
                return;
            }
            nextMoonKeyCheck = now + 2.0f;

            // clock is the fraction of the day since noon: 0 at noon, 0.5 at midnight. Example:
            // world day 3.7 gives 3.2, so clock is 0.2. That is 360 s from noon with an 1800 s
            // day, clear of the 30 s window.
            double world = ZNet.instance.GetTimeSeconds() / env.m_dayLengthSec;
            double clock = world - 0.5 - Math.Floor(world - 0.5);
            if (Math.Min(clock, 1.0 - clock) * env.m_dayLengthSec < 30.0) {
                return;
            }

            // Night index counted from noon. Day 3.7 belongs to night 3, and its midnight is world
            // day 4.0, which is night + 1.
            long night = (long)Math.Floor(world - 0.5);
            if (night != moonKeysNight) {
                moonKeysNight = night;
                moonKeysAsked.Clear();
            }

            // Phase octant at that midnight. An elongation of 170 degrees gives 3.78, rounded to
            // 4, which is moon_full. 350 degrees gives 7.78, rounded to 8, and 8 % 8 is 0, which
            // is moon_new.
            int wanted = (int)Math.Round(LunarModel.Calculate(ToAstro(night + 1.0), lunarSettings).ElongationDeg / 45.0) % 8;
            for (int i = 0; i < MoonKeyNames.Length; i++) {
                string key = MoonKeyNames[i];
                // Removes only keys from other octants that are actually set, and each removal is
                // requested once per night.
                if (i != wanted && zones.GetGlobalKey(key) && moonKeysAsked.Add("-" + key)) {
                    zones.RemoveGlobalKey(key);
                }
            }
            string wantedKey = MoonKeyNames[wanted];
            if (!zones.GetGlobalKey(wantedKey) && moonKeysAsked.Add("+" + wantedKey)) {
                zones.SetGlobalKey(wantedKey);
                Logger.LogInfo("Moon phase key " + wantedKey + " (night of day " + night + ")");
            }
        }

        /// <summary>
        /// context is null when the toggle key was used, so feedback then goes only to the centre
        /// message. Clearing the cache makes the next snapshot start fresh after resuming.
        /// </summary>
        private void ToggleSuspended(Terminal context) {
            suspended = !suspended;
            snapshotFrame = -1;
            if (suspended) {
                RestoreVisuals();
            }
            string message = suspended ? PluginName + ": OFF (vanilla sky)" : PluginName + ": ON";
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, message);
            context?.AddString(message);
        }

        /// <summary>
        /// Falls back to the game camera's Camera component when no camera is tagged main. May
        /// return null, and LateUpdate then delays creating the renderer.
        /// </summary>
        internal static Camera MainCamera() {
            Camera camera = Camera.main;
            if (camera == null && GameCamera.instance != null) {
                camera = GameCamera.instance.GetComponent<Camera>();
            }
            return camera;
        }

        // The tint for the analytic moon: the vanilla moon colour relative to the disc's own white.
        private Color VanillaTint() {
            // Both colours are divided by their own Rec. 709 luminance, so only the hue ratio is
            // left. Example: vanilla (0.5, 0.6, 0.8) has luminance 0.593, which gives a red of
            // 0.843 before dividing by the disc white's normalised red.
            Color vanilla = vanillaSky.VanillaMoonColor.linear;
            float vanillaLuma = Mathf.Max(0.0001f, 0.2126f * vanilla.r + 0.7152f * vanilla.g + 0.0722f * vanilla.b);
            Rgb direct = MoonDisc.ReflectanceColor * MoonDisc.AdaptedWhite;
            float directLuma = (float)direct.Luminance;
            return new Color(vanilla.r / vanillaLuma / ((float)direct.R / directLuma),
                vanilla.g / vanillaLuma / ((float)direct.G / directLuma),
                vanilla.b / vanillaLuma / ((float)direct.B / directLuma),
                1f);
        }

        /// <summary>
        /// Colour of the light during an eclipse, taken from the renderer. It is white when no
        /// renderer exists, so the lighting code can always multiply by it.
        /// </summary>
        internal Rgb EclipseLight {
            get { return skyRenderer != null ? skyRenderer.EclipseLight : new Rgb(1.0, 1.0, 1.0); }
        }

        // Under a bright Moon the faint stars fade; on a moonless night the full star field shows.
        private void ApplyMoonlitSky(Material sky, MoonSnapshot snap) {
            // With the feature off, stars and the linked weather sky are reset to neutral so that
            // no earlier dimming is left behind.
            if (!Settings.MoonlitSky) {
                vanillaSky.SetStarFactor(sky, 1f);
                MoonlitSkyLink.NightFactor = 1f;
                return;
            }
            float moonBrightness = Mathf.Max(0f, snap.MoonIlluminance01);
            // Star factor is 1 / (1 + 2.4 b): 1 with no Moon, about 0.29 at full brightness (b =
            // 1).
            vanillaSky.SetStarFactor(sky, 1f / (1f + 2.4f * moonBrightness));
            // Clamped to 0.15–1.2, so the linked sky never goes fully dark and never gets much
            // brighter than its own full-moon glow.
            MoonlitSkyLink.NightFactor = Mathf.Clamp(snap.MoonSkyBrightness01, 0.15f, 1.2f);
        }

        /// <summary>
        /// Shared by disabling, suspending, leaving a world and destroying the plugin. The renderer
        /// is hidden, not disposed, so it can be shown again without being rebuilt.
        /// </summary>
        private void RestoreVisuals() {
            MoonlitSkyLink.NightFactor = 1f;
            hiddenSky = null;
            vanillaSky.RestoreAll();
            skyRenderer?.SetVisible(false);
            visualsApplied = false;
        }

        /// <summary>
        /// The watcher, the config event and the pre-render hook are removed before visuals are
        /// restored. After that, no callback can run again during teardown.
        /// </summary>
        private void OnDestroy() {
            configWatcher?.Dispose();
            configWatcher = null;
            Config.SettingChanged -= OnConfigSettingChanged;
            if (preRenderHooked) {
                Camera.onPreRender -= OnCameraPreRender;
                preRenderHooked = false;
            }
            harmony?.UnpatchSelf();
            RestoreVisuals();
            skyRenderer?.Dispose();
            skyRenderer = null;
            vanillaSky.Dispose();
            if (Instance == this) {
                Instance = null;
            }
        }

        /// <summary>
        /// moonphase is registered without a check. Every other command is registered only if no
        /// other mod has taken its name, and skipping one is logged, except for moongpu.
        /// </summary>
        private void RegisterCommands() {
            new Terminal.ConsoleCommand("moonphase", "shows tonight's moon: phase, height, distance and the next eclipse",
                HandleMoonPhase, false, false, false, false, true, false, null, false, false, false);
            if (!CommandTaken("moonpath")) {
                new Terminal.ConsoleCommand("moonpath", "moonpath [astronomical|vanilla] - show or change the Moon's path",
                    HandleMoonPath, false, false, false, false, true, false,
                    () => new List<string> { "astronomical", "vanilla" }, false, false, false);
            } else {
                Logger.LogWarning("Another mod already provides 'moonpath'; not replacing it.");
            }
            if (!CommandTaken("moongpu")) {
                new Terminal.ConsoleCommand("moongpu", "moongpu [size] - compares the GPU disc with the CPU bake for the current sky (validation)",
                    HandleMoonGpu, false, false, false, true, true, false, null, false, false, false);
            }
            if (!CommandTaken("moonsurface")) {
                new Terminal.ConsoleCommand("moonsurface", "moonsurface [realistic|procedural] - show or change the Moon's surface",
                    HandleMoonSurface, false, false, false, false, true, false,
                    () => new List<string> { "realistic", "procedural" }, false, false, false);
            } else {
                Logger.LogWarning("Another mod already provides 'moonsurface'; not replacing it.");
            }
            if (!CommandTaken("setday")) {
                // Arguments are trimmed. A missing day becomes an empty string, which SetWorldDay
                // rejects. The moment is lowercased and defaults to dawn.
                new Terminal.ConsoleCommand("setday", "setday <day> [dawn|noon|dusk|midnight|HH:MM] - moves the world clock (singleplayer or host only)",
                    args => SetWorldDay(args.Context,
                        args.Length >= 2 ? args[1].Trim() : string.Empty,
                        args.Length >= 3 ? args[2].Trim().ToLowerInvariant() : "dawn"),
                    false, false, false, false, true, false,
                    () => new List<string> { "dawn", "noon", "dusk", "midnight" }, false, false, false);
            } else {
                Logger.LogWarning("Another mod already provides 'setday'; not replacing it.");
            }
        }

        /// <summary>
        /// The size argument is clamped to 64–1024, so "moongpu 2000" renders at 1024, and a
        /// missing or unparsable size gives 512. The comparison image is written under the BepInEx
        /// config folder, and any earlier one is overwritten.
        /// </summary>
        private void HandleMoonGpu(Terminal.ConsoleEventArgs args) {
            if (skyRenderer == null) {
                args.Context.AddString("The positional moon is not active.");
                return;
            }
            int size = args.Length >= 2 && int.TryParse(args[1], out int parsed) ? Mathf.Clamp(parsed, 64, 1024) : 512;
            MoonSnapshot snap = GetSnapshot(false);
            if (!snap.Valid) {
                args.Context.AddString("No valid sky right now.");
                return;
            }
            string folder = Path.Combine(Paths.ConfigPath, "MoonPhases");
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "gpu-vs-cpu.png");
            string report = skyRenderer.CompareWithCpu(snap, Settings, lunarSurface, size, path);
            Logger.LogInfo(report);
            args.Context.AddString(report);
        }

        // Console commands live in one namespace and the first registration wins, silently.
        private static bool CommandTaken(string name) {
            // Reads Terminal's static "commands" table by reflection. If the field or the cast
            // fails, the name counts as free, and registration goes ahead.
            try {
                var table = AccessTools.Field(typeof(Terminal), "commands")?.GetValue(null) as System.Collections.IDictionary;
                return table != null && table.Contains(name);
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Without an argument it shows the current mode. Enum.TryParse also accepts numbers, so
        /// "moonpath 7" can parse to a value that is not defined, and IsDefined rejects it. Setting
        /// the value raises SettingChanged, which applies it at once, and Save writes it to the
        /// file.
        /// </summary>
        private void HandleMoonPath(Terminal.ConsoleEventArgs args) {
            Terminal context = args.Context;
            if (args.Length == 1) {
                context?.AddString("Moon path: " + moonPathSetting.Value + ". Usage: moonpath <astronomical|vanilla>");
                return;
            }
            if (args.Length != 2 || !Enum.TryParse(args[1], true, out MoonPathMode mode) ||
                !Enum.IsDefined(typeof(MoonPathMode), mode)) {
                context?.AddString("Usage: moonpath <astronomical|vanilla>");
                return;
            }
            moonPathSetting.Value = mode;
            Config.Save();
            context?.AddString("Moon path: " + mode + " (saved to config).");
        }

        /// <summary>
        /// Same pattern as HandleMoonPath. LateUpdate sees the new SurfaceMode and rebuilds the
        /// renderer.
        /// </summary>
        private void HandleMoonSurface(Terminal.ConsoleEventArgs args) {
            Terminal context = args.Context;
            if (args.Length == 1) {
                context?.AddString("Moon surface: " + surfaceSetting.Value + ". Usage: moonsurface <realistic|procedural>");
                return;
            }
            if (args.Length != 2 || !Enum.TryParse(args[1], true, out MoonSurfaceMode mode) ||
                !Enum.IsDefined(typeof(MoonSurfaceMode), mode)) {
                context?.AddString("Usage: moonsurface <realistic|procedural>");
                return;
            }
            surfaceSetting.Value = mode;
            Config.Save();
            context?.AddString("Moon surface: " + mode + " (saved to config).");
        }

        private void HandleMoonPhase(Terminal.ConsoleEventArgs args) {
            Terminal context = args.Context;
            if (!TryGetWorldTimeDays(out double world)) {
                context?.AddString("Moon Phases: join a world first.");
                return;
            }
            WriteStatus(context, world);
        }

        // Moves the world clock to the given day, ten seconds before the chosen moment or at a given hour.
        private void SetWorldDay(Terminal context, string dayText, string moment) {
            // The lead is 10 s expressed in days: 10 / 1800 = 0.00556 for an 1800 s day. "setday
            // 70 dawn" then lands on 70.1444, just before raw fraction 0.15, the start of
            // daylight. Midnight uses 1.0, so it lands just before the next day begins.
            if (EnvMan.instance == null) {
                context?.AddString("Moon Phases: join a world first.");
                return;
            }
            if (!int.TryParse(dayText, out int day) || day < 0) {
                context?.AddString("Usage: setday <day> [dawn|noon|dusk|midnight|HH:MM]   e.g. setday 70 11:55");
                return;
            }
            double dayLengthSec = EnvMan.instance.m_dayLengthSec;
            double lead = SetDayLeadSeconds / dayLengthSec;
            double target;
            string place;
            switch (moment) {
                case "dawn":
                case "morning":
                case "day":
                    target = 0.15 - lead;
                    place = "10 s before sunrise";
                    break;
                case "noon":
                case "midday":
                    target = 0.5 - lead;
                    place = "10 s before noon";
                    break;
                case "dusk":
                case "sunset":
                case "night":
                    target = 0.85 - lead;
                    place = "10 s before sunset";
                    break;
                case "midnight":
                    target = 1.0 - lead;
                    place = "10 s before midnight";
                    break;
                default:
                    if (!TryParseHour(moment, out float hour)) {
                        context?.AddString("Unknown moment. Use dawn, noon, dusk, midnight or HH:MM.");
                        return;
                    }
                    // Hours are converted to the game clock and then to the raw fraction. "11:55"
                    // is 11.917 h, which is clock 0.4965 and raw 0.4951.
                    target = RawFromClock(hour / 24f);
                    place = string.Format("at {0:00.##}h", hour);
                    break;
            }
            if (!JumpWorldTo(context, day + target)) {
                return;
            }
            context?.AddString("World at day " + day + ", " + place + " (clock " + ClockText(day + target) + "). " +
                DescribePhase(LunarModel.Calculate(ToAstro(day + target), lunarSettings)) + ".");
        }

        // Puts the world at a given time, server only, and says so on refusal.
        private bool JumpWorldTo(Terminal context, double targetWorldDays) {
            // Only the server owns the clock, so clients are refused. Negative targets are clamped
            // to 0. The day fraction is pushed to SceneLighting in game-clock form, so lighting
            // matches at once. A jump back of more than one second prints a warning.
            ZNet net = ZNet.instance;
            EnvMan env = EnvMan.instance;
            if (net == null || env == null) {
                context?.AddString("Moon Phases: join a world first.");
                return false;
            }
            if (!net.IsServer()) {
                context?.AddString("Moon Phases: the world clock belongs to the server, so this only works in singleplayer or as the host.");
                return false;
            }
            double before = net.GetTimeSeconds();
            double target = Math.Max(0.0, targetWorldDays) * env.m_dayLengthSec;
            net.SetNetTime(target);
            SceneLighting.SetSmoothDayFraction(env, GameDayFraction(Math.Max(0.0, targetWorldDays)));
            snapshotFrame = -1;
            if (target < before - 1.0) {
                context?.AddString("Careful: time went backwards. Fermenters, kilns and crops count on the world clock and may take longer.");
            }
            return true;
        }

        /// <summary>
        /// Forces a fresh snapshot, because the console can be opened in a frame where the cache is
        /// out of date. The disc size is shown as the change from the mean radius: a ratio of 1.05
        /// prints +5.0%.
        /// </summary>
        private void WriteStatus(Terminal context, double world) {
            MoonSnapshot snap = GetSnapshot(true);
            if (!snap.Valid) {
                context?.AddString("Moon Phases: no state yet.");
                return;
            }
            LunarState state = snap.State;
            context?.AddString(DescribePhase(state) + " - day " + Math.Floor(world) + ".");
            context?.AddString(string.Format(
                "Moon {0:0}° above the horizon, {1:0} km away, disc {2:+0.0;-0.0}% of mean, moonlight {3:0}%, daylight veil {4:0}%.",
                snap.MoonAltitudeDeg, state.MoonDistanceKm,
                (state.MoonAngularRadiusDeg / LunarModel.MeanMoonAngularRadiusDeg * 100.0 - 100.0), snap.Moonlight01 * 100f, snap.DaySkyVeil01 * 100f));
            if (skyRenderer != null) {
                context?.AddString(string.Format(
                    "Rendering: {0}; light {1}; transmittance {2:0.000}, refraction-flattening {3:0.000}.",
                    skyRenderer.Describe(), SceneLighting.Describe(), snap.TransmittanceG, snap.Flattening));
            }
            if (state.SolarEclipse != EclipseKind.None) {
                context?.AddString(string.Format(
                    "Solar eclipse, {0}: {1:0.0}% of the Sun covered.",
                    LunarModel.KindName(state.SolarEclipse), snap.VisualSolarObscuration01 * 100.0));
            }
            if (state.LunarEclipse != EclipseKind.None) {
                context?.AddString(string.Format(
                    "Lunar eclipse, {0}: umbra over {1:0}% of the disc.",
                    LunarModel.KindName(state.LunarEclipse), state.UmbralCoverage01 * 100.0));
            }
            if (!Settings.Eclipses) {
                return;
            }
            // Searches forward from now and prints only the first eclipse that can be seen from
            // the world. If none in the returned list qualifies, nothing is printed.
            IList<EclipseEvent> list = LunarModel.FindEclipses(ToAstro(world), 200, lunarSettings);
            foreach (EclipseEvent eclipse in list) {
                // Only eclipses that can be seen: solar ones by day, lunar ones by night.
                double eclipseWorldDays = ToWorld(eclipse.MaximumDays);
                // A solar eclipse passes when it is not night, and a lunar one passes when it is
                // night.
                if (IsNightAt(eclipseWorldDays) != eclipse.IsSolar) {
                    context?.AddString("Next eclipse: " + (eclipse.IsSolar ? "solar" : "lunar") + ", " +
                        LunarModel.KindName(eclipse.Kind) + ", on day " + Math.Floor(eclipseWorldDays) + " around " +
                        ClockText(eclipseWorldDays) + ".");
                    break;
                }
            }
        }

        // "10:55" or "10.5"; the latter keeps working in the console even with a comma locale.
        private static bool TryParseHour(string text, out float hour) {
            // A comma in the hour is turned into a dot, so "10,5" parses as 10.5. The minutes part
            // is parsed as given. Parts after a second colon are ignored. Results below 0 or above
            // 24 are rejected, so "24:30" fails.
            hour = 0f;
            string[] clock = text.Split(':');
            if (!float.TryParse(clock[0].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float hours)) {
                return false;
            }
            float minutes = 0f;
            if (clock.Length > 1 && !float.TryParse(clock[1], NumberStyles.Float, CultureInfo.InvariantCulture, out minutes)) {
                return false;
            }
            hour = hours + minutes / 60f;
            return hour >= 0f && hour <= 24f;
        }

        // Maps a clock time (0 = midnight, 0.25 = sunrise) onto the raw day fraction, whose day runs from 0.15 to 0.85.
        private static double RawFromClock(float clock) {
            // Three linear pieces: clock 0–0.25 maps to 0–0.15, daytime 0.25–0.75 maps to
            // 0.15–0.85, and 0.75–1 maps to 0.85–1. So 06:00 maps to 0.15, 12:00 to 0.5 and 18:00
            // to 0.85.
            if (clock >= 0.25f && clock <= 0.75f) {
                return 0.15d + (clock - 0.25d) / (0.75d - 0.25d) * 0.7d;
            }
            if (clock >= 0.75f) {
                return 0.85d + (clock - 0.75d) / 0.25d * 0.15d;
            }
            return clock / 0.25d * 0.15d;
        }

        /// <summary>
        /// Inverse of RawFromClock on the fractional part. Raw 0.5 gives 0.5 (noon). Raw 0.9 gives
        /// 0.75 + (0.05 / 0.15) × 0.25, which is 0.833, or 20:00. The second test is reached only
        /// above 0.85, because the daytime range was handled first.
        /// </summary>
        private static float GameDayFraction(double world) {
            float fraction = (float)(world - Math.Floor(world));
            if (fraction >= 0.15f && fraction <= 0.85f) {
                return 0.25f + (fraction - 0.15f) / 0.7f * 0.5f;
            }
            if (fraction >= 0.5f) {
                return 0.75f + (fraction - 0.85f) / 0.15f * 0.25f;
            }
            return fraction / 0.15f * 0.25f;
        }

        /// <summary>
        /// Night is before 06:00 or after 18:00 on the game clock, going by the raw daylight
        /// boundaries 0.15 and 0.85.
        /// </summary>
        private static bool IsNightAt(double world) {
            float fraction = GameDayFraction(world);
            return fraction < 0.25f || fraction > 0.75f;
        }

        /// <summary>
        /// Minutes are floored, not rounded: 20.999 h prints 20:59.
        /// </summary>
        private static string ClockText(double world) {
            float hours = GameDayFraction(world) * 24f;
            int hour = Mathf.FloorToInt(hours);
            int minute = Mathf.FloorToInt((hours - hour) * 60f);
            return hour.ToString("00") + ":" + minute.ToString("00");
        }

        /// <summary>
        /// Same octant rounding as the world keys. IlluminatedFraction is printed as a whole
        /// percentage, and the waxing flag comes from the model state.
        /// </summary>
        private static string DescribePhase(LunarState state) {
            int octant = (int)Math.Round(state.ElongationDeg / 45.0) % 8;
            return PhaseNames[octant] + ", " + (state.IlluminatedFraction * 100.0).ToString("0") + "% lit and " +
                (state.IsWaxing ? "waxing" : "waning");
        }
    }
}
