/*
 * Replaces the game's fixed moon with one placed and lit by a lunar orbit model. Config entries
 * are copied into a shared PluginSettings object and a fresh LunarSettings value, and world time
 * is turned into a cached MoonSnapshot each frame. The sky renderer draws that snapshot, or a
 * phase drawn on the vanilla skybox stands in when the renderer is missing. Settings arrive three
 * ways: BepInEx's SettingChanged event, a file watcher whose events are debounced and handled in
 * Update on the main thread, and console commands that save the config. Every route ends in
 * ReloadSettings, which drops the cached snapshot. LateUpdate applies the sky changes or undoes
 * them, and console commands report the Moon, switch its path or surface, and move the world
 * clock.
 */
using System;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MoonPhases
{
    /// <summary>
    /// The plugin only loads in the valheim.exe process. Its state lives in instance fields, and
    /// other code reaches it through the static Instance property.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInProcess("valheim.exe")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID also names the Harmony instance, so UnpatchSelf in OnDestroy removes only the
        /// patches made under this id.
        /// </summary>
        public const string PluginGuid = "com.codex.valheim.moonphases";
        public const string PluginName = "Moon Phases";
        public const string PluginVersion = "1.0.1";

        /// <summary>
        /// setday lands this many seconds of world time before the named moment. SetWorldDay turns
        /// it into a fraction of a day: with an 1800-second day it is 10 / 1800 ≈ 0.00556 of a day.
        /// </summary>
        private const double SetDayLeadSeconds = 10d;

        /// <summary>
        /// ReloadSettings copies most of these entries into Settings. The exceptions are read
        /// directly: toggleKeySetting in Update, epochOffsetSetting in ToAstro and ToWorld, and the
        /// path and surface entries when the console commands read or set them.
        /// </summary>
        private ConfigEntry<bool> enabledSetting;
        private ConfigEntry<KeyCode> toggleKeySetting;
        private ConfigEntry<MoonPathMode> moonPathSetting;
        private ConfigEntry<MoonSurfaceMode> moonSurfaceSetting;
        private ConfigEntry<float> moonSurfaceReliefSetting;
        private ConfigEntry<float> moonSizeSetting;
        private ConfigEntry<float> brightnessSetting;
        private ConfigEntry<bool> eclipsesSetting;
        private ConfigEntry<float> solarTotalitySetting;
        private ConfigEntry<bool> eclipseLightingSetting;
        private ConfigEntry<bool> coronaSetting;
        private ConfigEntry<bool> moonlightSetting;
        private ConfigEntry<bool> moonlightFollowsMoonSetting;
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
        private ConfigEntry<bool> earthshineSetting;
        private ConfigEntry<bool> atmosphericTintSetting;
        private ConfigEntry<float> moonlightGammaSetting;
        private ConfigEntry<float> solarDiscScaleSetting;
        private ConfigEntry<float> moonSurfaceLongitudeSetting;
        private ConfigEntry<float> terminatorSoftnessSetting;
        private ConfigEntry<float> earthshineBrightnessSetting;
        private ConfigEntry<float> bloodMoonBrightnessSetting;
        private ConfigEntry<float> daytimeOpacitySetting;
        private ConfigEntry<float> blueTintSetting;
        /// <summary>
        /// Both reload routes watch this entry to decide whether the renderer is rebuilt. The event
        /// route compares it by reference, and the file route compares its value with the previous
        /// Settings.TextureSize.
        /// </summary>
        private ConfigEntry<int> textureSizeSetting;

        private Harmony harmony;
        /// <summary>
        /// Set only when StartConfigWatcher succeeds. It stays null when the directory can't be
        /// watched, and then live file edits go unnoticed.
        /// </summary>
        private System.IO.FileSystemWatcher configWatcher;
        /// <summary>
        /// The watcher thread writes this through Interlocked, and the main thread reads it the
        /// same way. Zero means no change has been seen yet.
        /// </summary>
        private long configChangedAtTicks;
        /// <summary>
        /// The change stamp already acted on. It is only touched on the main thread, so one burst
        /// of file events causes one reload.
        /// </summary>
        private long configHandledAtTicks;
        /// <summary>
        /// True only around Config.Reload, so that SettingChanged events fired by the reload don't
        /// each run ReloadSettings.
        /// </summary>
        private bool loadingConfigFile;
        /// <summary>
        /// Holds the skybox values before they are changed, so RestoreAll and RestoreTexture can
        /// put them back. It lives as long as the plugin and is disposed in OnDestroy.
        /// </summary>
        private readonly VanillaSkybox vanillaSky = new VanillaSkybox();
        /// <summary>
        /// Replaced by a new object on each reload rather than edited in place, so a snapshot never
        /// mixes old and new orbit settings.
        /// </summary>
        private LunarSettings lunarSettings = new LunarSettings();
        private SkyMoonRenderer skyRenderer;
        private LunarSurface lunarSurface;
        /// <summary>
        /// Set before the first load attempt, so the maps are read at most once per plugin
        /// lifetime, even when Load returns null.
        /// </summary>
        private bool surfaceLoaded;
        /// <summary>
        /// Stops LateUpdate from retrying TryCreate every frame after a failure. Only a reload that
        /// recreates textures clears it.
        /// </summary>
        private bool rendererFailed;
        private string rendererError;

        /// <summary>
        /// Cached result of GetSnapshot. It is reused while both snapshotFrame and
        /// snapshotDayFraction still match.
        /// </summary>
        private MoonSnapshot snapshot;
        /// <summary>
        /// Time.frameCount is never negative, so -1 never matches it. Writing -1 here forces the
        /// next GetSnapshot to recompute.
        /// </summary>
        private int snapshotFrame = -1;
        private float snapshotDayFraction = -1f;
        /// <summary>
        /// True once LateUpdate has touched the sky. It lets the inactive branch restore the
        /// vanilla sky once rather than every frame.
        /// </summary>
        private bool visualsApplied;
        /// <summary>
        /// Instance id of the last skybox material observed, or 0 when there was none. A change
        /// means the game swapped materials.
        /// </summary>
        private int lastSkyId;
        /// <summary>
        /// Session-only switch flipped by the toggle key. LateUpdate clears it when the environment
        /// manager is gone, so the next world starts with the mod on.
        /// </summary>
        private bool suspended;

        internal static Plugin Instance { get; private set; }
        internal static ManualLogSource Log { get; private set; }
        internal PluginSettings Settings { get; } = new PluginSettings();
        /// <summary>
        /// The config must enable the mod, and the player must not have toggled it off this
        /// session.
        /// </summary>
        internal bool Active
        {
            get { return Settings.Enabled && !suspended; }
        }
        /// <summary>
        /// True when the mod is active and either moonlight or solar eclipse dimming needs the
        /// scene's light changed.
        /// </summary>
        internal bool LightingActive
        {
            get { return Active && (Settings.Moonlight || (Settings.Eclipses && Settings.SolarEclipseLighting)); }
        }

        /// <summary>
        /// Order matters here. The entries are bound before ReloadSettings reads them, and
        /// SettingChanged is subscribed only after that first load. The Harmony instance exists
        /// before SceneLighting.Install receives it, and the watcher starts last. No renderer
        /// exists yet, so the first load passes false.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;
            BindConfig();
            ReloadSettings(false);
            Config.SettingChanged += OnConfigSettingChanged;
            harmony = new Harmony(PluginGuid);
            SceneLighting.Install(harmony);
            RegisterCommands();
            StartConfigWatcher();
            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded; " + SceneLighting.Describe() + ".");
        }

        /// <summary>
        /// Changes made in the configuration manager or by the console commands arrive here. Only a
        /// change to the texture size entry rebuilds the renderer; every other entry just refreshes
        /// Settings.
        /// </summary>
        private void OnConfigSettingChanged(object sender, SettingChangedEventArgs args)
        {
            if (!loadingConfigFile)
            {
                ReloadSettings(ReferenceEquals(args.ChangedSetting, textureSizeSetting));
            }
        }

        /// <summary>
        /// Watches only the config file's own name inside its directory, and counts Changed,
        /// Created and Renamed as edits so editors that save by replacing the file are caught. If
        /// any step throws, the half-built watcher is disposed and the plugin runs without file
        /// reloads.
        /// </summary>
        private void StartConfigWatcher()
        {
            string path = Config.ConfigFilePath;
            try
            {
                configWatcher = new System.IO.FileSystemWatcher(
                    System.IO.Path.GetDirectoryName(path), System.IO.Path.GetFileName(path));
                configWatcher.NotifyFilter = System.IO.NotifyFilters.FileName |
                    System.IO.NotifyFilters.Size | System.IO.NotifyFilters.LastWrite |
                    System.IO.NotifyFilters.CreationTime;
                configWatcher.Changed += OnConfigFileChanged;
                configWatcher.Created += OnConfigFileChanged;
                configWatcher.Renamed += OnConfigFileChanged;
                configWatcher.EnableRaisingEvents = true;
            }
            catch (Exception exception)
            {
                if (configWatcher != null)
                {
                    configWatcher.Dispose();
                }
                configWatcher = null;
                Logger.LogWarning("Could not watch config file: " + exception.Message);
            }
        }

        /// <summary>
        /// FileSystemWatcher raises this on a worker thread, so the handler touches no game or
        /// config state. It only stores the time atomically, and each event in a burst overwrites
        /// the previous stamp.
        /// </summary>
        private void OnConfigFileChanged(object sender, System.IO.FileSystemEventArgs args)
        {
            System.Threading.Interlocked.Exchange(
                ref configChangedAtTicks, DateTime.UtcNow.Ticks);
        }

        /// <summary>
        /// Runs every frame from Update. It does nothing when no event was ever seen, when this
        /// stamp was already handled, or when under 300 ms have passed since the last event. For
        /// example, with an event at T, frames at T+100 ms wait and the frame at T+350 ms reloads.
        /// A newer event during the wait moves the stamp and restarts the wait.
        /// </summary>
        private void ReloadWatchedConfig()
        {
            long changedAt = System.Threading.Interlocked.Read(ref configChangedAtTicks);
            if (changedAt == 0L || changedAt == configHandledAtTicks ||
                DateTime.UtcNow.Ticks - changedAt < TimeSpan.FromMilliseconds(300.0).Ticks)
            {
                return;
            }
            // Marked handled before trying, so a failing reload can't repeat every frame. The
            // catch block writes a new stamp to schedule exactly one retry after the next
            // debounce.
            configHandledAtTicks = changedAt;

            // Settings still holds the old size at this point, so comparing it with the freshly
            // reloaded entry shows whether the renderer must be rebuilt.
            int previousTextureSize = Settings.TextureSize;
            try
            {
                loadingConfigFile = true;
                Config.Reload();
                // Cleared before ReloadSettings so this route applies the new values itself, once.
                loadingConfigFile = false;
                ReloadSettings(textureSizeSetting.Value != previousTextureSize);
                Logger.LogInfo(PluginName + " config reloaded.");
            }
            catch (Exception exception)
            {
                loadingConfigFile = false;
                // The file may still be locked by the editor; mark it as changed
                // again so the next debounce retries the reload.
                System.Threading.Interlocked.Exchange(
                    ref configChangedAtTicks, DateTime.UtcNow.Ticks);
                Logger.LogWarning("Could not reload config file; retrying: " + exception.Message);
            }
        }

        /// <summary>
        /// Creates each entry or reads it from the existing file. The AcceptableValueRange and
        /// AcceptableValueList descriptions make BepInEx keep values inside their ranges. Several
        /// keys are called Enabled; they stay distinct because each lives in a different section.
        /// </summary>
        private void BindConfig()
        {
            enabledSetting = Config.Bind("1 - General", "Enabled", true,
                "Turns the whole moon system on or off. Everything this mod does is local to your client.");
            toggleKeySetting = Config.Bind("1 - General", "ToggleKey", KeyCode.Delete,
                "Key that turns the mod off and on while playing, to compare with the vanilla sky. Only lasts for the session.");
            // Only the Astronomical choice matters downstream, because ReloadSettings turns this
            // enum into the AstronomicalPosition bool.
            moonPathSetting = Config.Bind("2 - Moon", "MoonPath", MoonPathMode.Astronomical,
                "Astronomical: the Moon is placed by the orbital model, so it rises and sets at the hours its phase implies, shows up in daylight near the quarters and is missing from part of some nights. It is a model, not an ephemeris: one observer for the whole world and no seasons. Vanilla: it stays opposite the Sun, rising at sunset every night as in the base game, with only the phase and eclipses changing.");
            moonSurfaceSetting = Config.Bind("2 - Moon", "MoonSurface", MoonSurfaceMode.Realistic,
                "Realistic: the lunar maps shipped with the mod, baked from real colour and elevation surveys of the Moon, so the seas and craters are where they belong. Procedural: a surface the mod draws itself. Falls back to procedural when the map files are missing.");
            moonSurfaceReliefSetting = Config.Bind("2 - Moon", "MoonSurfaceRelief", 0.5f, new ConfigDescription(
                "Strength of the relief on the realistic Moon surface. It only shows near the terminator, where the Sun grazes the craters. 0 turns it off; above 1 it looks noisy.",
                new AcceptableValueRange<float>(0f, 4f)));
            moonSizeSetting = Config.Bind("2 - Moon", "SizeScale", 1f, new ConfigDescription(
                "Size of the Moon's disc relative to the vanilla one. Eclipse geometry scales with it.",
                new AcceptableValueRange<float>(0.25f, 2f)));
            brightnessSetting = Config.Bind("2 - Moon", "Brightness", 1f, new ConfigDescription(
                "Brightness of the Moon. At 1 a full moon at mean distance is as bright as the vanilla moon.",
                new AcceptableValueRange<float>(0.1f, 2f)));

            eclipsesSetting = Config.Bind("3 - Eclipses", "Enabled", true,
                "Solar and lunar eclipses, decided by geometry alone: new or full moon, near a node, with the apparent sizes and the Moon's distance saying whether an eclipse is partial, total or annular. Nothing is random.");
            solarTotalitySetting = Config.Bind("3 - Eclipses", "SolarTotalityDuration", 15f,
                new ConfigDescription(
                    "Seconds of near-maximum effect in a solar eclipse. Valheim's accelerated day makes raw totality last only a few seconds. The default keeps the rendered Moon, corona and landscape dimming together for about 15 seconds, without changing the world clock or the eclipse calendar. 0 keeps the raw timing.",
                    new AcceptableValueRange<float>(0f, 60f)));
            eclipseLightingSetting = Config.Bind("3 - Eclipses", "SolarEclipseLighting", true,
                "Dims light, sky and fog during a solar eclipse, in proportion to how much of the Sun is covered.");
            coronaSetting = Config.Bind("3 - Eclipses", "SolarCorona", true,
                "Shows the solar corona around the Moon during totality.");

            moonlightSetting = Config.Bind("4 - Moonlight", "Enabled", true,
                "Makes the night light, the glint on the water and the night fog follow the Moon's phase, height and eclipses. Vanilla has no moonlight of its own: it flips the Sun's light at night and keeps it equally bright every night. Stealth still reads the vanilla values, so this stays purely visual.");
            moonlightFollowsMoonSetting = Config.Bind("4 - Moonlight", "ShadowsFollowTheMoon", true,
                "Night shadows and the glint on the water come from where the Moon is. With no Moon up, the light comes from overhead, like skyglow, and leaves no glint.");
            nightLightSetting = Config.Bind("4 - Moonlight", "NightBrightnessWithoutMoon", 0.55f, new ConfigDescription(
                "How bright a moonless night is, as a fraction of a vanilla night (which is as bright as a full moon). Lower means darker new-moon nights.",
                new AcceptableValueRange<float>(0f, 1f)));
            nightAmbientSetting = Config.Bind("4 - Moonlight", "NightAmbientWithoutMoon", 0.8f, new ConfigDescription(
                "Ambient light on a moonless night, as a fraction of the vanilla one.",
                new AcceptableValueRange<float>(0f, 1f)));
            nightFogSetting = Config.Bind("4 - Moonlight", "NightFogWithoutMoon", 0.85f, new ConfigDescription(
                "Glow of the night fog with no Moon, as a fraction of the vanilla one.",
                new AcceptableValueRange<float>(0f, 1f)));

            // Used as LunarSettings.SynodicPeriodDays, with Math.Max in ReloadSettings keeping it
            // at one day or more.
            cycleLengthSetting = Config.Bind("5 - Advanced", "CycleLengthDays", 29.53059f, new ConfigDescription(
                "Length of a synodic month in world days. The sidereal, draconic and anomalistic months scale with it, so the real ratios between them survive and eclipse seasons keep working. A shorter month makes everything, eclipses included, come round faster.",
                new AcceptableValueRange<float>(8f, 120f)));
            // Has no range, is never copied into Settings, and is read on every conversion between
            // world and lunar days. An edit therefore moves the calendar as soon as the next
            // snapshot is computed.
            epochOffsetSetting = Config.Bind("5 - Advanced", "EpochOffsetDays", 5829.9055,
                "Where world day 0 sits on the real lunar calendar, counted in days from the mean new moon of 6 January 2000. The default makes the first night of day 1 almost exactly full Moon and puts the first visible total solar eclipse near noon on day 76. Only the starting date changes; periods and eclipse geometry stay the same.");
            inclinationSetting = Config.Bind("5 - Advanced", "OrbitalInclinationDeg", 5.145f, new ConfigDescription(
                "Tilt of the Moon's orbit. 5.145 is the real value. Lower values make eclipses more frequent, which is a gameplay choice rather than an astronomical one.",
                new AcceptableValueRange<float>(0.5f, 10f)));
            ellipticalOrbitSetting = Config.Bind("5 - Advanced", "EllipticalOrbit", true,
                "Kepler's orbit: the Moon runs faster near perigee, which shifts the phases slightly.");
            distanceVariationSetting = Config.Bind("5 - Advanced", "DistanceVariation", true,
                "Apparent size changes with distance: bigger at perigee, smaller at apogee, which is what decides between a total and an annular eclipse.");
            orbitalInclinationSetting = Config.Bind("5 - Advanced", "OrbitalInclination", true,
                "Lunar latitude from the orbital tilt and the draconic month. This is what creates eclipse seasons; without it eclipses would happen every month.");
            librationSetting = Config.Bind("5 - Advanced", "Libration", true,
                "The Moon's wobble: over a month it shows up to about 7 degrees past its mean edge, and the maria drift towards and away from the limb.");
            earthshineSetting = Config.Bind("5 - Advanced", "EarthshineVariation", true,
                "Earthshine, strong on a thin crescent and nearly gone near full moon.");
            atmosphericTintSetting = Config.Bind("5 - Advanced", "AtmosphericTint", true,
                "Makes the Moon dimmer and more orange near the horizon, from atmospheric extinction. This is not an eclipse.");
            moonlightGammaSetting = Config.Bind("5 - Advanced", "MoonlightGamma", 1f, new ConfigDescription(
                "Perceptual compression of the moonlight. 1 is photometric, where a quarter moon gives about 9% of a full moon; 0.5 gives about 30%.",
                new AcceptableValueRange<float>(0.2f, 1f)));
            solarDiscScaleSetting = Config.Bind("5 - Advanced", "SolarDiscScale", 1f, new ConfigDescription(
                "Radius of the Sun's disc used for eclipses, relative to the size that matches the game's Moon. The vanilla Sun is a glow without a defined edge, so this may need a nudge.",
                new AcceptableValueRange<float>(0.5f, 2f)));
            moonSurfaceLongitudeSetting = Config.Bind("5 - Advanced", "MoonSurfaceLongitudeOffset", 0f, new ConfigDescription(
                "Rotates the Moon surface map in longitude, in case a replacement map is not centred on the near side.",
                new AcceptableValueRange<float>(-180f, 180f)));
            terminatorSoftnessSetting = Config.Bind("5 - Advanced", "TerminatorSoftness", 0.06f, new ConfigDescription(
                "Width of the line between the lit and dark sides.",
                new AcceptableValueRange<float>(0.001f, 0.25f)));
            earthshineBrightnessSetting = Config.Bind("5 - Advanced", "EarthshineBrightness", 0.03f, new ConfigDescription(
                "Brightness of the earthshine on the dark side.",
                new AcceptableValueRange<float>(0f, 0.2f)));
            bloodMoonBrightnessSetting = Config.Bind("5 - Advanced", "BloodMoonBrightness", 1f, new ConfigDescription(
                "Brightness of the Moon inside the umbra during a total lunar eclipse. Around 1 matches a typical Danjon 2 to 3 eclipse.",
                new AcceptableValueRange<float>(0.2f, 3f)));
            daytimeOpacitySetting = Config.Bind("5 - Advanced", "DaytimeOpacity", 0.8f, new ConfigDescription(
                "How solid the Moon looks in a bright sky, where the blue of the day sits in front of it.",
                new AcceptableValueRange<float>(0.2f, 1f)));
            blueTintSetting = Config.Bind("5 - Advanced", "BlueTint", 0f, new ConfigDescription(
                "How much of the vanilla moon's blue to keep. 0 is the neutral, slightly warm grey of the real Moon.",
                new AcceptableValueRange<float>(0f, 1f)));
            // Limited to four sizes. Changing it disposes the renderer, and LateUpdate builds a
            // new one at the new size.
            textureSizeSetting = Config.Bind("5 - Advanced", "TextureSize", 256, new ConfigDescription(
                "Resolution of the Moon's generated textures.",
                new AcceptableValueList<int>(128, 192, 256, 512)));
        }

        /// <summary>
        /// Copies the entries into the shared Settings object in place, so anything holding
        /// Settings sees the new values, and builds a new LunarSettings. The cached snapshot is
        /// then dropped. With recreateTextures, the renderer is disposed and rendererFailed is
        /// cleared so the next LateUpdate tries again; otherwise an existing renderer is only
        /// invalidated. Disabling restores the vanilla sky at once.
        /// </summary>
        private void ReloadSettings(bool recreateTextures)
        {
            PluginSettings values = Settings;
            values.Enabled = enabledSetting.Value;
            values.AstronomicalPosition = moonPathSetting.Value == MoonPathMode.Astronomical;
            values.MoonSurfaceMode = moonSurfaceSetting.Value;
            values.MoonSurfaceRelief = moonSurfaceReliefSetting.Value;
            values.MoonSurfaceLongitudeOffset = moonSurfaceLongitudeSetting.Value;
            values.MoonSizeScale = moonSizeSetting.Value;
            values.Brightness = brightnessSetting.Value;

            values.Eclipses = eclipsesSetting.Value;
            values.SolarTotalityVisualSeconds = solarTotalitySetting.Value;
            values.SolarEclipseLighting = eclipseLightingSetting.Value;
            values.SolarCorona = coronaSetting.Value;
            values.SolarDiscScale = solarDiscScaleSetting.Value;

            values.Moonlight = moonlightSetting.Value;
            values.MoonlightFollowsMoon = moonlightFollowsMoonSetting.Value;
            values.NightLightWithoutMoon = nightLightSetting.Value;
            values.NightAmbientWithoutMoon = nightAmbientSetting.Value;
            values.NightFogWithoutMoon = nightFogSetting.Value;
            values.MoonlightGamma = moonlightGammaSetting.Value;
            values.Libration = librationSetting.Value;
            values.EarthshineVariation = earthshineSetting.Value;
            // The on/off entry becomes a tint strength: 0.35 when on, 0 when off.
            values.AtmosphericTint = atmosphericTintSetting.Value ? 0.35f : 0f;

            values.ShadowSoftness = terminatorSoftnessSetting.Value;
            values.DarkSideBrightness = earthshineBrightnessSetting.Value;
            values.TotalityBrightness = bloodMoonBrightnessSetting.Value;
            values.DaytimeOpacity = daytimeOpacitySetting.Value;
            values.VanillaTintAmount = blueTintSetting.Value;
            // Fixed rather than configurable: no entry backs this value.
            values.WaxingOnRight = true;
            values.TextureSize = textureSizeSetting.Value;

            lunarSettings = new LunarSettings
            {
                SynodicPeriodDays = Math.Max(1.0, cycleLengthSetting.Value),
                InclinationDeg = inclinationSetting.Value,
                EllipticalOrbit = ellipticalOrbitSetting.Value,
                DistanceVariation = distanceVariationSetting.Value,
                OrbitalInclination = orbitalInclinationSetting.Value
            };

            // Forces the next GetSnapshot to recompute with the new settings, even within the same
            // frame.
            snapshotFrame = -1;
            if (recreateTextures)
            {
                // A renderer made at the old texture size is thrown away. LateUpdate creates a new
                // one once a camera exists.
                skyRenderer?.Dispose();
                skyRenderer = null;
                rendererFailed = false;
            }
            if (skyRenderer != null)
            {
                skyRenderer.Invalidate();
            }
            if (!values.Enabled)
            {
                // Undoes sky changes right away, without waiting for LateUpdate to notice the mod
                // is off.
                RestoreVisuals();
            }
        }

        // ---- world time ----

        private static bool TryGetWorldTimeDays(out double days)
        {
            days = 0.0;
            if (ZNet.instance == null || EnvMan.instance == null || EnvMan.instance.m_dayLengthSec <= 0L)
            {
                return false;
            }
            days = ZNet.instance.GetTimeSeconds() / EnvMan.instance.m_dayLengthSec;
            return true;
        }

        /// <summary>
        /// Shifts world days onto the lunar model's timeline. ToWorld below undoes it, and both
        /// read the live offset so round trips match.
        /// </summary>
        private double ToAstro(double worldDays)
        {
            return worldDays + epochOffsetSetting.Value;
        }

        private double ToWorld(double astroDays)
        {
            return astroDays - epochOffsetSetting.Value;
        }

        /// <summary>
        /// Builds the Moon's state for the current world time, or returns a default snapshot when
        /// no world is loaded; callers test Valid. Unless refresh is set, a snapshot built earlier
        /// in the same frame at an approximately equal day fraction is reused. The console status
        /// passes true to force a fresh one.
        /// </summary>
        internal MoonSnapshot GetSnapshot(bool refresh)
        {
            EnvMan environmentManager = EnvMan.instance;
            double world;
            if (environmentManager == null || !TryGetWorldTimeDays(out world))
            {
                return default(MoonSnapshot);
            }
            float dayFraction = environmentManager.GetDayFraction();
            if (!refresh && snapshotFrame == Time.frameCount &&
                Mathf.Approximately(dayFraction, snapshotDayFraction))
            {
                return snapshot;
            }

            double moonDays = ToAstro(world);
            LunarState state = LunarModel.Calculate(moonDays, lunarSettings);
            // When the current environment is missing, a sun angle of 60 is used.
            float sunAngle = environmentManager.GetCurrentEnvironment() != null
                ? environmentManager.GetCurrentEnvironment().m_sunAngle : 60f;

            double eclipseSeparation = state.SolarSeparationDeg;
            // Stretching only applies when a totality duration is set and the Sun is at least
            // partly covered. Otherwise the raw separation from the model is used.
            if (Settings.SolarTotalityVisualSeconds > 0f && state.SolarObscuration01 > 0.0)
            {
                // One second of world time expressed in days. Math.Max keeps the divisor at least
                // 1. With an 1800-second day this is about 0.000556, so the samples below sit half
                // a second either side of now.
                double worldDay = 1.0 / Math.Max(1, environmentManager.m_dayLengthSec);
                LunarState before = LunarModel.Calculate(moonDays - worldDay * 0.5, lunarSettings);
                LunarState after = LunarModel.Calculate(moonDays + worldDay * 0.5, lunarSettings);
                // How far ObserverOffsetE moves over that one second, measured in units of twice
                // the Sun's angular radius. EclipseVisuals uses it to stretch the apparent
                // separation so that near-maximum coverage lasts the configured seconds.
                double separationRate = Math.Abs(
                    after.ObserverOffsetE - before.ObserverOffsetE) /
                    (2.0 * state.SunAngularRadiusDeg);
                eclipseSeparation = EclipseVisuals.VisualSeparation(
                    state, separationRate, Settings.SolarTotalityVisualSeconds);
            }

            // The geometry is built from the possibly stretched separation. The visual obscuration
            // is taken from the same separation, so the drawn disc and the dimming agree.
            snapshot = SkyGeometry.Build(state, sunAngle, dayFraction,
                vanillaSky.VanillaMoonRadiusDeg, vanillaSky.FogHeightMin,
                vanillaSky.FogHeightMax, Settings, eclipseSeparation);
            snapshot.VisualSolarObscuration01 = EclipseVisuals.ObscurationAtSeparation(
                state, eclipseSeparation);
            // The cache key is stored only after a successful build. An early return for a missing
            // world leaves the old cache in place.
            snapshotFrame = Time.frameCount;
            snapshotDayFraction = dayFraction;
            return snapshot;
        }

        /// <summary>
        /// Runs after the frame's Update calls. The first branch handles the mod being off or the
        /// world being gone: it restores anything applied and returns. Losing the environment
        /// manager also clears the session toggle.
        /// </summary>
        private void LateUpdate()
        {
            if (!Active || EnvMan.instance == null || ZNet.instance == null)
            {
                if (visualsApplied)
                {
                    RestoreVisuals();
                }
                if (EnvMan.instance == null)
                {
                    suspended = false;
                }
                return;
            }

            // A skybox id of 0 stands for no skybox, so losing the skybox also counts as a change.
            Material skybox = RenderSettings.skybox;
            int skyId = skybox != null ? skybox.GetInstanceID() : 0;
            if (skyId != lastSkyId)
            {
                // The game replaced the skybox: whatever was changed on the old
                // one is put back before the new one is observed.
                vanillaSky.RestoreAll();
                lastSkyId = skyId;
            }
            // The return value decides whether the skybox may be changed this frame. Both drawing
            // paths below check it.
            bool ready = vanillaSky.Observe(skybox);

            MoonSnapshot snap = GetSnapshot(false);
            // Without a world time there is nothing to draw. visualsApplied is left as it was, so
            // a later inactive frame can still restore.
            if (!snap.Valid)
            {
                return;
            }

            Camera camera = MainCamera();
            // The renderer is created lazily, and only once a camera exists. After a failure no
            // further attempt is made until a reload recreates textures.
            if (skyRenderer == null && !rendererFailed && camera != null)
            {
                if (!surfaceLoaded)
                {
                    surfaceLoaded = true;
                    // Maps are read from the plugin's own folder with 2048 as the size argument. A
                    // null result logs nothing, and null is then passed to SetSurfaceMaps.
                    lunarSurface = LunarSurface.Load(
                        System.IO.Path.GetDirectoryName(Info.Location), 2048);
                    if (lunarSurface != null)
                    {
                        Logger.LogInfo("Lunar maps loaded: " + lunarSurface.Description);
                    }
                }

                if (SkyMoonRenderer.TryCreate(Settings.TextureSize, out skyRenderer, out rendererError))
                {
                    skyRenderer.SetSurfaceMaps(lunarSurface);
                    Logger.LogInfo("Positional moon active (" + Settings.TextureSize + "px); sky: " + vanillaSky.Description + ".");
                }
                else
                {
                    // The failure is remembered so the fallback branch below is used every frame
                    // without retrying creation.
                    rendererFailed = true;
                    Logger.LogWarning("Positional moon unavailable (" + rendererError + "); falling back to the phase on the vanilla moon.");
                }
            }

            // Set before either branch, because both can change the skybox and a later inactive
            // frame must undo them.
            visualsApplied = true;

            if (skyRenderer != null && ready)
            {
                // Undoes any texture the fallback branch put on the skybox before the renderer
                // takes over.
                vanillaSky.RestoreTexture();
                if (Settings.AstronomicalPosition)
                {
                    vanillaSky.HideMoon(skybox, true);
                }
                else
                {
                    // Keep the game's moon placement, but replace its disc with
                    // a dark one so only our own texture shows the phase.
                    vanillaSky.SetDarkDisc(skybox, snap.MoonRadiusDisplayDeg * Mathf.Deg2Rad * 0.985f);
                }

                // The renderer gets the clouds' layer, or layer 0 when the environment has no
                // clouds.
                int cloudLayer = EnvMan.instance.m_clouds != null
                    ? EnvMan.instance.m_clouds.gameObject.layer : 0;
                skyRenderer.Render(snap, camera, MoonTint(), Settings, cloudLayer);

                // The factor is written every frame, with 1 outside an eclipse, so dimming ends as
                // soon as coverage does. For example, coverage 0.75 gives sqrt(0.25) = 0.5, and
                // coverage 0.99 gives sqrt(0.01) = 0.1, which is raised to the 0.12 floor.
                float exposureFactor = 1f;
                if (Settings.Eclipses && Settings.SolarEclipseLighting &&
                    snap.VisualSolarObscuration01 > 0.0)
                {
                    // Dim the sky with the covered part of the Sun, never below 12%.
                    exposureFactor = Mathf.Max(0.12f,
                        Mathf.Pow(1f - (float)snap.VisualSolarObscuration01, 0.5f));
                }
                vanillaSky.SetExposureFactor(skybox, exposureFactor);
            }
            else
            {
                if (skyRenderer != null)
                {
                    // The renderer is kept but hidden, so it can show again when the skybox is
                    // ready.
                    skyRenderer.SetVisible(false);
                }
                if (ready)
                {
                    // A phase flip instead of a moon: the fallback that still
                    // shows the lit side moving, just without position or
                    // eclipses of its own.
                    vanillaSky.HideMoon(skybox, false);
                    vanillaSky.ApplyFallbackPhase(skybox, snap.State, Settings);
                }
            }
        }

        /// <summary>
        /// The config file reload runs first, before any early exit, so file edits apply even with
        /// the mod disabled, in menus or while typing. The toggle key is then ignored without a
        /// world, with the mod disabled, with the console open, with chat focused or with a text
        /// input showing.
        /// </summary>
        private void Update()
        {
            ReloadWatchedConfig();
            if (EnvMan.instance == null || !Settings.Enabled || Console.IsVisible())
            {
                return;
            }
            if (Chat.instance != null && Chat.instance.HasFocus())
            {
                return;
            }
            if (TextInput.IsVisible() || !ZInput.GetKeyDown(toggleKeySetting.Value, false))
            {
                return;
            }
            ToggleSuspended(null);
        }

        /// <summary>
        /// Shared by the toggle key, which passes a null context, and anything that has a terminal.
        /// Turning off restores the sky immediately; turning on just clears the cache, and the next
        /// LateUpdate reapplies the visuals. The message goes to the HUD when one exists and to the
        /// console when a context was given.
        /// </summary>
        private void ToggleSuspended(Terminal context)
        {
            suspended = !suspended;
            snapshotFrame = -1;
            if (suspended)
            {
                RestoreVisuals();
            }
            string message = suspended ? "Moon Phases: OFF (vanilla sky)" : "Moon Phases: ON";
            if (MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, message);
            }
            if (context != null)
            {
                context.AddString(message);
            }
        }

        /// <summary>
        /// Camera.main finds a camera tagged MainCamera. When it returns null, the camera component
        /// on the game's own camera object is used, and null is returned if neither exists.
        /// </summary>
        internal static Camera MainCamera()
        {
            Camera camera = Camera.main;
            if (camera == null && GameCamera.instance != null)
            {
                camera = GameCamera.instance.GetComponent<Camera>();
            }
            return camera;
        }

        /// <summary>
        /// Keeps the vanilla moon colour's luminance but chooses its hue. The hue is blended from a
        /// warm grey to the vanilla colour normalised to luminance 1, and the result is scaled back
        /// to the vanilla luminance. At VanillaTintAmount 0 the grey (1, 0.975, 0.93) has luminance
        /// about 0.977, so it is multiplied by the vanilla luminance over 0.977. The 0.0001 floors
        /// stop division by zero for a black colour.
        /// </summary>
        private Color MoonTint()
        {
            Color vanilla = vanillaSky.VanillaMoonColor.linear;
            float luminance = Mathf.Max(0.0001f,
                0.2126f * vanilla.r + 0.7152f * vanilla.g + 0.0722f * vanilla.b);
            Color neutral = new Color(1f, 0.975f, 0.93f);
            Color tint = Color.Lerp(neutral, vanilla / luminance, Settings.VanillaTintAmount);
            float tintLuminance = Mathf.Max(0.0001f,
                0.2126f * tint.r + 0.7152f * tint.g + 0.0722f * tint.b);
            tint *= luminance / tintLuminance;
            tint.a = 1f;
            return tint;
        }

        /// <summary>
        /// Puts every observed skybox value back and hides the renderer without disposing it, so
        /// reactivating can reuse it.
        /// </summary>
        private void RestoreVisuals()
        {
            vanillaSky.RestoreAll();
            if (skyRenderer != null)
            {
                skyRenderer.SetVisible(false);
            }
            visualsApplied = false;
        }

        /// <summary>
        /// The watcher is stopped first so no more events arrive, then the event handler and
        /// Harmony patches are removed. The sky is restored before the renderer and vanillaSky are
        /// disposed, because restoring still uses vanillaSky. Instance is cleared only when it
        /// still points at this object.
        /// </summary>
        private void OnDestroy()
        {
            if (configWatcher != null)
            {
                configWatcher.Dispose();
                configWatcher = null;
            }
            Config.SettingChanged -= OnConfigSettingChanged;
            if (harmony != null)
            {
                harmony.UnpatchSelf();
            }
            RestoreVisuals();
            if (skyRenderer != null)
            {
                skyRenderer.Dispose();
                skyRenderer = null;
            }
            vanillaSky.Dispose();
            if (ReferenceEquals(Instance, this))
            {
                Instance = null;
            }
        }

        // ---- console ----

        // A command another plugin already owns must not be overwritten, or we
        // might replace that other mod's own handling of it.
        private static bool CommandTaken(string name)
        {
            // Reads Terminal's static commands dictionary through reflection. A missing field, an
            // unexpected type or any exception counts as free, so the command is then registered
            // anyway.
            try
            {
                System.Reflection.FieldInfo field = AccessTools.Field(typeof(Terminal), "commands");
                System.Collections.IDictionary commands = field != null
                    ? field.GetValue(null) as System.Collections.IDictionary : null;
                return commands != null && commands.Contains(name);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Constructing a ConsoleCommand is the whole registration; the objects are not kept.
        /// moonphase is registered without the ownership check, while the other three are skipped
        /// when already present. setday comes last because its check returns early.
        /// </summary>
        private void RegisterCommands()
        {
            new Terminal.ConsoleCommand("moonphase",
                "shows tonight's moon: phase, height, distance and the next eclipse",
                new Terminal.ConsoleEvent(HandleMoonPhase), isCheat: false, isNetwork: false, onlyServer: false,
                isSecret: false, allowInDevBuild: true, isCameraRestricted: false);
            if (!CommandTaken("moonpath"))
            {
                new Terminal.ConsoleCommand("moonpath",
                    "moonpath [astronomical|vanilla] - show or change the Moon's path",
                    new Terminal.ConsoleEvent(HandleMoonPath), isCheat: false, isNetwork: false, onlyServer: false,
                    isSecret: false, allowInDevBuild: true, isCameraRestricted: false,
                    optionsFetcher: () => new System.Collections.Generic.List<string>
                    {
                        "astronomical",
                        "vanilla"
                    });
            }
            else
            {
                Logger.LogWarning("Another mod already provides 'moonpath'; not replacing it.");
            }

            if (!CommandTaken("moonsurface"))
            {
                new Terminal.ConsoleCommand("moonsurface",
                    "moonsurface [realistic|procedural] - show or change the Moon's surface",
                    new Terminal.ConsoleEvent(HandleMoonSurface), isCheat: false, isNetwork: false, onlyServer: false,
                    isSecret: false, allowInDevBuild: true, isCameraRestricted: false,
                    optionsFetcher: () => new System.Collections.Generic.List<string>
                    {
                        "realistic",
                        "procedural"
                    });
            }
            else
            {
                Logger.LogWarning("Another mod already provides 'moonsurface'; not replacing it.");
            }

            if (CommandTaken("setday"))
            {
                Logger.LogWarning("Another mod already provides 'setday'; not replacing it.");
                return;
            }
            new Terminal.ConsoleCommand("setday",
                "setday <day> [dawn|noon|dusk|midnight|HH:MM] - moves the world clock (singleplayer or host only)",
                args => SetWorldDay(args.Context,
                    args.Length >= 2 ? args[1].Trim() : string.Empty,
                    args.Length >= 3 ? args[2].Trim().ToLowerInvariant() : "dawn"),
                isCheat: false, isNetwork: false, onlyServer: false,
                isSecret: false, allowInDevBuild: true, isCameraRestricted: false,
                optionsFetcher: () => new System.Collections.Generic.List<string>
                {
                    "dawn", "noon", "dusk", "midnight"
                });
        }

        /// <summary>
        /// Prints the Moon's status, or asks the user to join a world when there is no world time.
        /// </summary>
        private void HandleMoonPhase(Terminal.ConsoleEventArgs args)
        {
            Terminal context = args.Context;
            double world;
            if (!TryGetWorldTimeDays(out world))
            {
                if (context != null)
                {
                    context.AddString("Moon Phases: join a world first.");
                }
                return;
            }
            WriteStatus(context, world);
        }

        /// <summary>
        /// With only the command name, it prints the current path. Enum.TryParse ignores case but
        /// also accepts numeric strings, so the explicit comparison rejects values that aren't one
        /// of the two modes. Setting Value raises SettingChanged, which runs ReloadSettings. Save
        /// then writes the file, which the watcher sees and reloads once more after the debounce.
        /// </summary>
        private void HandleMoonPath(Terminal.ConsoleEventArgs args)
        {
            Terminal context = args.Context;
            if (args.Length == 1)
            {
                if (context != null)
                {
                    context.AddString("Moon path: " + moonPathSetting.Value +
                        ". Usage: moonpath <astronomical|vanilla>");
                }
                return;
            }

            MoonPathMode mode;
            if (args.Length != 2 || !Enum.TryParse(args[1], true, out mode) ||
                (mode != MoonPathMode.Astronomical && mode != MoonPathMode.Vanilla))
            {
                if (context != null)
                {
                    context.AddString("Usage: moonpath <astronomical|vanilla>");
                }
                return;
            }

            moonPathSetting.Value = mode;
            Config.Save();
            if (context != null)
            {
                context.AddString("Moon path: " + mode + " (saved to config).");
            }
        }

        /// <summary>
        /// Works like HandleMoonPath, for the surface entry: no argument prints the current mode,
        /// and a valid one is set and saved.
        /// </summary>
        private void HandleMoonSurface(Terminal.ConsoleEventArgs args)
        {
            Terminal context = args.Context;
            if (args.Length == 1)
            {
                if (context != null)
                {
                    context.AddString("Moon surface: " + moonSurfaceSetting.Value +
                        ". Usage: moonsurface <realistic|procedural>");
                }
                return;
            }

            MoonSurfaceMode mode;
            if (args.Length != 2 || !Enum.TryParse(args[1], true, out mode) ||
                (mode != MoonSurfaceMode.Realistic && mode != MoonSurfaceMode.Procedural))
            {
                if (context != null)
                {
                    context.AddString("Usage: moonsurface <realistic|procedural>");
                }
                return;
            }

            moonSurfaceSetting.Value = mode;
            Config.Save();
            if (context != null)
            {
                context.AddString("Moon surface: " + mode + " (saved to config).");
            }
        }

        /// <summary>
        /// Moves the world clock to a whole day plus a moment. Named moments are points in raw day
        /// time: 0.15 is sunrise, 0.5 noon, 0.85 sunset and 1.0 the start of the next day, each
        /// minus the ten-second lead. For example, day 70 at noon with an 1800-second day targets
        /// 70 + 0.5 − 0.00556 ≈ 70.4944 days. An HH:MM moment is converted by RawFromClock with no
        /// lead subtracted.
        /// </summary>
        private void SetWorldDay(Terminal context, string dayText, string moment)
        {
            if (EnvMan.instance == null)
            {
                if (context != null)
                {
                    context.AddString("Moon Phases: join a world first.");
                }
                return;
            }
            int day;
            // Negative or non-numeric days are rejected here, before any clock change.
            if (!int.TryParse(dayText, out day) || day < 0)
            {
                if (context != null)
                {
                    context.AddString("Usage: setday <day> [dawn|noon|dusk|midnight|HH:MM]   e.g. setday 70 11:55");
                }
                return;
            }

            double dayLengthSeconds = EnvMan.instance.m_dayLengthSec;
            double gameDayStart = SetDayLeadSeconds / dayLengthSeconds;
            double raw;
            string when;
            switch (moment)
            {
                case "dawn":
                case "morning":
                case "day":
                    raw = 0.15 - gameDayStart;
                    when = "10 s before sunrise";
                    break;
                case "noon":
                case "midday":
                    raw = 0.50 - gameDayStart;
                    when = "10 s before noon";
                    break;
                case "dusk":
                case "sunset":
                case "night":
                    raw = 0.85 - gameDayStart;
                    when = "10 s before sunset";
                    break;
                case "midnight":
                    raw = 1.0 - gameDayStart;
                    when = "10 s before midnight";
                    break;
                default:
                {
                    float hour;
                    if (!TryParseHour(moment, out hour))
                    {
                        if (context != null)
                        {
                            context.AddString("Unknown moment. Use dawn, noon, dusk, midnight or HH:MM.");
                        }
                        return;
                    }
                    raw = RawFromClock(hour / 24f);
                    when = "at " + hour.ToString("00.##") + "h";
                    break;
                }
            }

            if (!JumpWorldTo(context, day + raw))
            {
                return;
            }
            if (context != null)
            {
                // The echo reports the displayed clock and phase for the target time itself,
                // computed fresh from the model rather than from the cached snapshot.
                context.AddString("World at day " + day + ", " + when + " (clock " +
                    ClockText(day + raw) + "). " + DescribePhase(LunarModel.Calculate(ToAstro(day + raw), lunarSettings)) + ".");
            }
        }

        /// <summary>
        /// Only the server owns the clock, so clients are refused. A negative target is clamped to
        /// 0. After SetNetTime, the displayed clock fraction for the target goes to
        /// SceneLighting.SetSmoothDayFraction and the snapshot cache is dropped.
        /// </summary>
        private bool JumpWorldTo(Terminal context, double targetWorldDays)
        {
            ZNet network = ZNet.instance;
            EnvMan environmentManager = EnvMan.instance;
            if (network == null || environmentManager == null)
            {
                if (context != null)
                {
                    context.AddString("Moon Phases: join a world first.");
                }
                return false;
            }
            if (!network.IsServer())
            {
                if (context != null)
                {
                    context.AddString("Moon Phases: the world clock belongs to the server, " +
                        "so this only works in singleplayer or as the host.");
                }
                return false;
            }

            double previousSeconds = network.GetTimeSeconds();

            double targetSeconds = Math.Max(0.0, targetWorldDays) * environmentManager.m_dayLengthSec;
            network.SetNetTime(targetSeconds);
            SceneLighting.SetSmoothDayFraction(environmentManager,
                GameDayFraction(Math.Max(0.0, targetWorldDays)));
            snapshotFrame = -1;

            // A one-second tolerance keeps small rounding from counting as going backwards.
            if (targetSeconds < previousSeconds - 1.0)
            {
                // Fermenters, kilns and crops count on saved world times, so
                // going back makes them seem stalled until the clock catches up.
                if (context != null)
                {
                    context.AddString("Careful: time went backwards. Fermenters, kilns and " +
                        "crops count on the world clock and may take longer.");
                }
            }
            return true;
        }

        /// <summary>
        /// Eight 45-degree sectors of elongation, starting at new moon. DescribePhase indexes this
        /// array.
        /// </summary>
        private static readonly string[] PhaseNames =
        {
            "New moon", "Waxing crescent", "First quarter", "Waxing gibbous",
            "Full moon", "Waning gibbous", "Last quarter", "Waning crescent"
        };

        /// <summary>
        /// Prints from a freshly computed snapshot. The disc size is shown relative to the mean: a
        /// radius 1.05 times the mean prints +5.0. When eclipses are off it stops after the current
        /// state.
        /// </summary>
        private void WriteStatus(Terminal context, double world)
        {
            MoonSnapshot view = GetSnapshot(true);
            if (!view.Valid)
            {
                if (context != null)
                {
                    context.AddString("Moon Phases: no state yet.");
                }
                return;
            }

            LunarState state = view.State;
            if (context != null)
            {
                context.AddString(DescribePhase(state) + " - day " + Math.Floor(world) + ".");
                context.AddString("Moon " + view.MoonAltitudeDeg.ToString("0") + "° above the horizon, " +
                    state.MoonDistanceKm.ToString("0") + " km away, disc " +
                    (state.MoonAngularRadiusDeg / LunarModel.MeanMoonAngularRadiusDeg * 100.0 - 100.0).ToString("+0.0;-0.0") +
                    "% of mean, moonlight " + (view.Moonlight01 * 100f).ToString("0") + "%.");
                if (state.SolarEclipse != EclipseKind.None)
                {
                    context.AddString("Solar eclipse, " + LunarModel.KindName(state.SolarEclipse) +
                        ": " + (view.VisualSolarObscuration01 * 100.0).ToString("0.0") + "% of the Sun covered.");
                }
                if (state.LunarEclipse != EclipseKind.None)
                {
                    context.AddString("Lunar eclipse, " + LunarModel.KindName(state.LunarEclipse) +
                        ": umbra over " + (state.UmbralCoverage01 * 100.0).ToString("0") + "% of the disc.");
                }
            }

            if (!Settings.Eclipses)
            {
                return;
            }
            // Searches eclipses from the current lunar day with 200 passed to FindEclipses. The
            // loop reports the first one that can be seen: a solar eclipse only when its maximum
            // falls in daytime, a lunar one only at night. When none qualifies, nothing is
            // printed.
            EclipseEvent[] eclipses = LunarModel.FindEclipses(ToAstro(world), 200, lunarSettings);
            for (int index = 0; index < eclipses.Length; index++)
            {
                EclipseEvent eclipse = eclipses[index];
                double worldDay = ToWorld(eclipse.MaximumDays);
                if (IsNightAt(worldDay) != eclipse.IsSolar)
                {
                    string solar = eclipse.IsSolar ? "solar" : "lunar";
                    string kind = LunarModel.KindName(eclipse.Kind);
                    if (context != null)
                    {
                        context.AddString("Next eclipse: " + solar + ", " + kind + ", on day " + Math.Floor(worldDay) + " around " + ClockText(worldDay) + ".");
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Accepts H or H:MM. "11:55" gives 11 + 55/60 ≈ 11.9167, and "7,5" gives 7.5 because the
        /// comma is replaced only in the hour part. Anything after a second colon is ignored, and
        /// results outside 0 to 24 inclusive fail.
        /// </summary>
        private static bool TryParseHour(string text, out float hour)
        {
            hour = 0f;
            string[] parts = text.Split(':');
            float whole;
            if (!float.TryParse(parts[0].Replace(',', '.'), NumberStyles.Float,
                CultureInfo.InvariantCulture, out whole))
            {
                return false;
            }
            float minutes = 0f;
            if (parts.Length > 1 && !float.TryParse(parts[1], NumberStyles.Float,
                CultureInfo.InvariantCulture, out minutes))
            {
                return false;
            }
            hour = whole + minutes / 60f;
            return hour >= 0f && hour <= 24f;
        }

        // Inverse of GameDayFraction: the raw day fraction that shows a given clock time.
        private static double RawFromClock(float clock)
        {
            if (clock >= 0.25f && clock <= 0.75f)
            {
                return 0.15 + (clock - 0.25) / 0.5 * 0.7;
            }
            if (clock >= 0.75f)
            {
                return 0.85 + (clock - 0.75) / 0.25 * 0.15;
            }
            return 0.0 + clock / 0.25 * 0.15;
        }

        /// <summary>
        /// Only the fractional part of the day is used. Raw daylight from 0.15 to 0.85 is stretched
        /// onto 06:00–18:00, so 0.7 of a raw day shows as twelve hours. The raw &gt;= 0.5 test is
        /// only reached above 0.85, because lower values returned earlier. For example, raw 0.925
        /// gives 0.75 + 0.075 / 0.15 × 0.25 = 0.875, which is 21:00.
        /// </summary>
        private static float GameDayFraction(double world)
        {
            float raw = (float)(world - Math.Floor(world));
            if (raw >= 0.15f && raw <= 0.85f)
            {
                return 0.25f + (raw - 0.15f) / 0.7f * 0.5f;
            }
            if (raw >= 0.5f)
            {
                return 0.75f + (raw - 0.85f) / 0.15f * 0.25f;
            }
            return raw / 0.15f * 0.25f;
        }

        /// <summary>
        /// Night means before 06:00 or after 18:00 on the displayed clock, not on raw time.
        /// </summary>
        private static bool IsNightAt(double world)
        {
            float clock = GameDayFraction(world);
            return clock < 0.25f || clock > 0.75f;
        }

        /// <summary>
        /// Both hours and minutes are floored, so the text never rounds up. Raw 0.5 gives clock 0.5
        /// and prints 12:00.
        /// </summary>
        private static string ClockText(double world)
        {
            float clock = GameDayFraction(world) * 24f;
            int hours = Mathf.FloorToInt(clock);
            int minutes = Mathf.FloorToInt((clock - hours) * 60f);
            return hours.ToString("00") + ":" + minutes.ToString("00");
        }

        /// <summary>
        /// Elongation divided by 45 and rounded gives the sector, and % 8 folds a value of 8 back
        /// to new moon. For example, 170° gives 3.78, which rounds to 4, Full moon; 350° gives
        /// 7.78, which rounds to 8 and then 0, New moon.
        /// </summary>
        private static string DescribePhase(LunarState state)
        {
            int sector = (int)System.Math.Round(state.ElongationDeg / 45.0) % 8;
            return PhaseNames[sector] + ", " + (state.IlluminatedFraction * 100.0).ToString("0") +
                "% lit and " + (state.IsWaxing ? "waxing" : "waning");
        }
    }
}
