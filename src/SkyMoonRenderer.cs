/*
 * Draws the moon, and optionally a physical sun, as quads placed just inside the current camera's
 * far plane, and records them into command buffers instead of letting their renderers draw. The
 * sky buffer goes after the skybox and the veil buffer before opaque image effects, on every
 * camera that clears to the skybox. Render is the per-frame entry point. It positions the quads,
 * works out earthshine and eclipse light, asks MoonTextures for a bake only when a quantised key
 * changes (or feeds GpuMoonDisc uniforms instead), then sets the halo, occluder, corona and sun.
 * It finishes by calling SubmitParts, which rebuilds both buffers from the materials just set.
 * Eclipse optics are built on a thread-pool worker and adopted on a later frame through a volatile
 * field. TryCreate builds an instance; Dispose destroys the objects and detaches the buffers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using UnityEngine;
using UnityEngine.Rendering;

namespace MoonPhases
{
    /// <summary>
    /// Draws the moon on the world sky through command buffers on the skybox cameras: the
    /// lit disc (baked on the CPU or drawn on the GPU), the fog haze over it, the halo, the
    /// moon's silhouette and the corona during a solar eclipse, and optionally the physical
    /// sun with its glare and sky veil.
    /// </summary>
    internal sealed class SkyMoonRenderer : IDisposable
    {
        /// <summary>
        /// Parent of every part's GameObject, hidden and kept across scene loads; SetVisible
        /// toggles it, and Drawable's activeInHierarchy test then hides every part at once.
        /// </summary>
        private readonly GameObject root;
        private readonly Part lit;
        private readonly Part haze;
        /// <summary>
        /// Lit disc; its material is the sprite material showing textures.Lit, or the GPU disc's
        /// material when that was created.
        /// </summary>
        private readonly Part halo;
        private readonly Part occluder;
        private readonly Part corona;
        private readonly MoonTextures textures;
        private readonly GpuMoonDisc gpu;
        /// <summary>
        /// Quantised inputs of the last bake request. RequestBake returns early while hasLitKey is
        /// set and a new key equals this one, so clearing hasLitKey (Invalidate, newly adopted
        /// optics, the parity check) forces the next request.
        /// </summary>
        private LitDiscKey lastLitKey;
        private bool hasLitKey;
        /// <summary>
        /// Unscaled time before which the occluder texture is not redrawn; reset to 0 when the
        /// occluder reappears so its first visible frame redraws.
        /// </summary>
        private float nextOccluderRefresh;

        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        private const string BufferName = "MoonPhases sky";
        private const string VeilBufferName = "MoonPhases veil";

        /// <summary>
        /// Queue values given to the materials. The parts' renderers are disabled, and the sky
        /// buffer draws in DrawOrder's sequence.
        /// </summary>
        private const int CoronaQueue = 2597;
        private const int HaloQueue = 2598;
        private const int LitQueue = 2601;
        private const int OccluderQueue = 2602;
        private const int HazeQueue = 2603;
        /// <summary>
        /// Halo half-size in moon radii; unlike the disc quad, the halo's size is not divided by
        /// 0.94.
        /// </summary>
        private const float HaloExtent = 16f;

        private readonly CommandBuffer skyBuffer = new CommandBuffer { name = BufferName };
        /// <summary>
        /// Cameras already holding both buffers; destroyed cameras compare equal to null and are
        /// pruned in SubmitParts.
        /// </summary>
        private readonly List<Camera> bufferCameras = new List<Camera>();
        /// <summary>
        /// Reused every GPU frame by SetGpuFrame, so no DiscLighting is allocated per frame.
        /// </summary>
        private readonly DiscLighting frameLight = new DiscLighting();
        /// <summary>
        /// Natural log of the smoothed adaptation; NaN until the first GPU frame seeds it with the
        /// current value.
        /// </summary>
        private double smoothedAdaptation = double.NaN;
        /// <summary>
        /// -1 means no cloud layer has been applied to the parts yet.
        /// </summary>
        private int layer = -1;
        /// <summary>
        /// opticsKey is the key of the optics now in use, requestedOpticsKey the key of the build
        /// last queued; int.MinValue matches no real key.
        /// </summary>
        private int opticsKey = int.MinValue;
        private int requestedOpticsKey = int.MinValue;

        /// <summary>
        /// Mean light inside the Earth's shadow during a lunar eclipse with optics ready, otherwise
        /// white; Render sets it and the halo flux uses its luminance.
        /// </summary>
        public Rgb EclipseLight { get; private set; } = new Rgb(1, 1, 1);

        /// <summary>The game's current sky dimming, 1 when the sky is not dimmed.</summary>
        public float SkyDimming { get; set; } = 1f;

        /// <summary>
        /// Set once by CreateSun to say whether the physical sun is drawn, or why not.
        /// </summary>
        public string SunStatus { get; private set; } = "game Sun";

        /// <summary>
        /// Read by the corona, the sun core and the glare strength.
        /// </summary>
        private float VeilBoost
        {
            // While the sky is dimmed and the physical sun's sky veil applies the dimming, this
            // returns 1/SkyDimming, capped at 100 by the 0.01 floor, so parts multiplied by it
            // come out near their undimmed level. For example, dimming 0.5 gives a boost of 2, and
            // dimming 0.001 is capped at 100. Without the veil it is 1.
            get { return DrawsSun && SkyDimming < 0.999f ? 1f / Mathf.Max(0.01f, SkyDimming) : 1f; }
        }

        /// <summary>Attaches the buffers to cameras as they render.</summary>
        private void HookCameras()
        {
            // The flag keeps AttachBuffer subscribed at most once; ReleaseBuffer unsubscribes and
            // clears it.
            if (!bufferHooked)
            {
                Camera.onPreRender += AttachBuffer;
                bufferHooked = true;
            }
        }

        /// <summary>Attaches both buffers to every camera that clears to the skybox.</summary>
        private readonly CommandBuffer veilBuffer = new CommandBuffer { name = VeilBufferName };
        private bool bufferHooked;

        /// <summary>
        /// Runs for every camera before it renders. Cameras that do not clear to the skybox are
        /// skipped, so they never get the buffers.
        /// </summary>
        private void AttachBuffer(Camera camera)
        {
            if (camera == null || camera.clearFlags != CameraClearFlags.Skybox) return;
            // A camera is fresh on its first skybox frame; its buffers are added once and
            // remembered in bufferCameras.
            bool fresh = !bufferCameras.Contains(camera);
            if (fresh)
            {
                camera.AddCommandBuffer(CameraEvent.AfterSkybox, skyBuffer);
                camera.AddCommandBuffer(CameraEvent.BeforeImageEffectsOpaque, veilBuffer);
                bufferCameras.Add(camera);
            }

            // Our buffers must stay the last ones at their events, so buffers other code
            // adds later are moved ahead of them. Checked every 32 frames rather than per
            // camera per frame.
            if (!fresh && (Time.frameCount & 31) != 0) return;
            KeepLast(camera, CameraEvent.AfterSkybox, skyBuffer, BufferName);
            KeepLast(camera, CameraEvent.BeforeImageEffectsOpaque, veilBuffer, VeilBufferName);
        }

        /// <summary>
        /// Buffers are matched by name, not by reference. With fewer than two buffers, or ours
        /// already last, nothing happens. Otherwise every buffer at the event is removed and the
        /// others are re-added in their old order, followed by ours, so [ours, A, B] becomes [A, B,
        /// ours].
        /// </summary>
        private static void KeepLast(Camera camera, CameraEvent cameraEvent, CommandBuffer ours, string name)
        {
            CommandBuffer[] buffers = camera.GetCommandBuffers(cameraEvent);
            if (buffers.Length < 2 || buffers[buffers.Length - 1].name == name) return;
            camera.RemoveCommandBuffers(cameraEvent);
            foreach (CommandBuffer b in buffers)
            {
                if (b.name != name) camera.AddCommandBuffer(cameraEvent, b);
            }
            camera.AddCommandBuffer(cameraEvent, ours);
        }

        /// <summary>
        /// Records the visible parts into the sky buffer, in draw order, and the sky veil
        /// into the veil buffer. Cleared and left empty while the moon is hidden.
        /// </summary>
        private void SubmitParts(bool visible)
        {
            // Both buffers are cleared on every call, so a hidden moon leaves them empty rather
            // than replaying last frame's draws.
            skyBuffer.Clear();
            veilBuffer.Clear();
            if (!visible) return;
            // Destroyed cameras compare equal to null in Unity and are dropped here.
            bufferCameras.RemoveAll(c => c == null);
            foreach (Part p in DrawOrder())
            {
                if (!Drawable(p)) continue;
                // Uses the transform that Place set this frame. The mesh renderers stay disabled,
                // so this buffer is the only thing that draws the parts (submesh 0, pass 0).
                skyBuffer.DrawMesh(p.Mesh, p.Object.transform.localToWorldMatrix, p.Material, 0, 0);
            }

            // The veil is drawn with the identity matrix; its quad's transform is never set by
            // Place.
            if (Drawable(skyVeil)) veilBuffer.DrawMesh(skyVeil.Mesh, Matrix4x4.identity, skyVeil.Material, 0, 0);
        }

        /// <summary>
        /// Sun parts are null when no physical sun was built. A part hidden with SetActive(false),
        /// or under an inactive root, is also skipped.
        /// </summary>
        private static bool Drawable(Part part)
        {
            return part != null && part.Object.activeInHierarchy && part.Material != null;
        }

        /// <summary>
        /// The order in which the parts are drawn: corona and glow behind, then the sun,
        /// the lit disc, the moon's silhouette over the sun, and the fog haze last.
        /// </summary>
        private IEnumerable<Part> DrawOrder()
        {
            // sunGlare and sunDisc come out null without the physical sun; Drawable filters them
            // out.
            yield return corona;  // solar eclipse corona
            yield return halo;    // glow around the moon
            yield return sunGlare;
            yield return sunDisc;
            yield return lit;     // lit disc
            yield return occluder;  // the moon in front of the sun
            yield return haze;    // sky fog over the disc
        }

        /// <summary>
        /// Unsubscribing first keeps AttachBuffer from re-adding the buffers to a camera while they
        /// are being released.
        /// </summary>
        private void ReleaseBuffer()
        {
            if (bufferHooked)
            {
                Camera.onPreRender -= AttachBuffer;
                bufferHooked = false;
            }
            foreach (Camera c in bufferCameras)
            {
                if (c != null)
                {
                    c.RemoveCommandBuffer(CameraEvent.AfterSkybox, skyBuffer);
                    c.RemoveCommandBuffer(CameraEvent.BeforeImageEffectsOpaque, veilBuffer);
                }
            }
            bufferCameras.Clear();
            // Released only after every live camera has dropped them.
            skyBuffer.Release();
            veilBuffer.Release();
        }

        /// <summary>
        /// Reports failure as false with a message instead of throwing; renderer is null on every
        /// failing path. All parts need the Sprites/Default shader, so its absence stops creation
        /// before anything is built.
        /// </summary>
        public static bool TryCreate(PluginSettings settings, LunarSurface maps, string pluginFolder, out SkyMoonRenderer renderer, out string error)
        {
            renderer = null;
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null)
            {
                error = "shader 'Sprites/Default' is not in the build";
                return false;
            }
            try
            {
                renderer = new SkyMoonRenderer(shader, settings, maps, pluginFolder);
                error = null;
                return true;
            }
            catch (Exception e)
            {
                error = e.ToString();
                renderer = null;
                return false;
            }
        }

        /// <summary>
        /// Order matters. textures must exist before CreatePart binds their textures, and root
        /// before CreatePart parents the parts under it. The camera hook comes last, and
        /// SetVisible(false) starts the renderer hidden with empty buffers.
        /// </summary>
        private SkyMoonRenderer(Shader shader, PluginSettings settings, LunarSurface maps, string pluginFolder)
        {
            GpuRequested = settings.GpuDisc;
            // The GPU disc is tried only for the Realistic surface; any other mode stays on the
            // CPU bake.
            if (settings.GpuDisc && settings.SurfaceMode == MoonSurfaceMode.Realistic)
            {
                string gpuError;
                gpu = GpuMoonDisc.TryCreate(maps, settings.SurfaceLongitudeOffset, settings.SurfaceRelief, pluginFolder, out gpuError);
                GpuStatus = gpu != null ? gpu.Description : "CPU disc (GPU unavailable: " + gpuError + ")";
            }
            else
            {
                GpuStatus = settings.GpuDisc ? "CPU disc (procedural surface)" : "CPU disc (GpuDisc off)";
            }
            // When the GPU disc draws, the CPU textures are built at GpuSupportSize (128) rather
            // than the configured TextureSize, which is still passed as the second size.
            int cpuSize = gpu != null ? GpuSupportSize : settings.TextureSize;
            textures = new MoonTextures(cpuSize, settings.TextureSize, maps, settings.SurfaceMode,
                settings.SurfaceLongitudeOffset, settings.SurfaceRelief);
            TextureSize = settings.TextureSize;
            SurfaceMode = settings.SurfaceMode;
            SurfaceRelief = settings.SurfaceRelief;
            SurfaceLongitudeOffset = settings.SurfaceLongitudeOffset;
            root = new GameObject("MoonPhases_Sky")
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            UnityEngine.Object.DontDestroyOnLoad(root);

            corona = CreatePart("Corona", shader, textures.Corona, queue: CoronaQueue);
            halo = CreatePart("Halo", shader, textures.Halo, queue: HaloQueue);
            lit = CreatePart("Lit", shader, textures.Lit, queue: LitQueue);
            if (gpu != null)
            {
                // Replace the CPU disc's material on the same renderer, so the upload, tint,
                // visibility and cloud-layer code paths are shared rather than forked.
                gpu.Material.renderQueue = LitQueue;
                UnityEngine.Object.Destroy(lit.Material);
                // Part.Material must change as well, because SubmitParts draws with Part.Material
                // rather than the renderer's material.
                lit.Material = gpu.Material;
                lit.Renderer.sharedMaterial = gpu.Material;
            }
            // The sky's fog colour laid over the disc.
            haze = CreatePart("Haze", shader, textures.LitMask, queue: HazeQueue);
            // The moon's silhouette over the sun during a solar eclipse.
            occluder = CreatePart("SunOccluder", shader, textures.SunOccluder, queue: OccluderQueue);
            // CreateSun may leave sunDisc null, and DrawsSun then reads false everywhere.
            CreateSun(shader, settings, pluginFolder);
            HookCameras();
            SetVisible(false);
        }

        public int TextureSize { get; }
        public bool GpuRequested { get; }
        public string GpuStatus { get; }
        public bool UsesGpu { get { return gpu != null; } }
        public MoonSurfaceMode SurfaceMode { get; }
        public float SurfaceRelief { get; }
        public float SurfaceLongitudeOffset { get; }

        public MoonSurfaceMode ActiveSurfaceMode
        {
            get { return textures.Mode; }
        }

        public EclipseOptics Optics
        {
            get { return optics; }
        }
        public string WorkerError
        {
            get { return textures.WorkerError; }
        }

        /// <summary>Last values computed for the diagnostics line.</summary>
        public float LastEarthshineDisplay { get; private set; }
        public float LastSkyLevel { get; private set; }


        public string Describe()
        {
            return string.Format(
                "{0}; {1} (core {2}, glow at limb {3}); disc {4}px {5}, {6} bakes, last {7} ms, adaptation {8:0.###}, earthshine {9:0.####} vs sky {10:0.####}, halo peak {11:0.####} (aerosol x{12:0.##}, fog density {13:0.#####})",
                GpuStatus,
                SunStatus,
                LastSunCore,
                LastSunGlareLimb,
                TextureSize,
                ActiveSurfaceMode,
                textures.BakeCount,
                textures.LastBakeMilliseconds,
                textures.Adaptation,
                LastEarthshineDisplay,
                LastSkyLevel,
                textures.HaloPeak,
                textures.HaloAerosol,
                RenderSettings.fogDensity);
        }

        /// <summary>
        /// Hiding clears both buffers at once. Showing only activates the root; the buffers are
        /// refilled at the end of Render.
        /// </summary>
        public void SetVisible(bool visible)
        {
            if (!visible) SubmitParts(false);
            if (root != null && root.activeSelf != visible) root.SetActive(visible);
        }

        /// <param name="vanillaTint">Valheim's own colour for the moon, blended into the
        /// disc and halo colour by VanillaTintAmount.</param>
        /// <param name="cloudLayer">Layer for the sky parts, -1 to keep the current one.</param>
        public void Render(MoonSnapshot snap, Camera camera, PluginSettings settings, int cloudLayer, Color vanillaTint)
        {
            // An invalid snapshot or missing camera hides everything, including emptied buffers,
            // for this frame.
            if (!snap.Valid || camera == null)
            {
                SetVisible(false);
                return;
            }
            SetVisible(true);

            // Layers are reassigned only when a new non-negative layer arrives.
            if (cloudLayer >= 0 && cloudLayer != layer)
            {
                layer = cloudLayer;
                corona.Object.layer = layer;
                lit.Object.layer = layer;
                haze.Object.layer = layer;
                halo.Object.layer = layer;
                occluder.Object.layer = layer;
                if (sunDisc != null) { sunDisc.Object.layer = layer; sunGlare.Object.layer = layer; }
            }


            LunarState state = snap.State;
            // 90% of the far clip plane, capped at 9000. A far plane of 1000 gives 900; one of
            // 20000 gives 9000.
            float distance = Mathf.Min(camera.farClipPlane * 0.9f, 9000f);
            Vector3 origin = camera.transform.position;
            // Half-size of the disc quad, 1/0.94 times the disc's angular radius at that distance.
            // A 0.25 degree radius at 9000 gives 9000 × 0.004363 ≈ 39.3, divided by 0.94 ≈ 41.8
            // units.
            float moonHalf = distance * Mathf.Tan(snap.MoonRadiusDisplayDeg * Mathf.Deg2Rad) / 0.94f;
            Vector2 moonVertical = LocalVertical(snap.QuadRotation);
            // The factors 0.9985, 0.999 and 1.0005 set the quads at slightly different depths:
            // haze nearest, then the lit disc, then the halo.
            Place(lit, origin + snap.MoonDir * distance * 0.999f, snap.QuadRotation, moonHalf, snap.Flattening, moonVertical);
            Place(haze, origin + snap.MoonDir * distance * 0.9985f, snap.QuadRotation, moonHalf, snap.Flattening, moonVertical);

            // The halo spans HaloExtent moon radii.
            float haloHalf = distance * Mathf.Tan(snap.MoonRadiusDisplayDeg * Mathf.Deg2Rad) * HaloExtent;
            Place(halo, origin + snap.MoonDir * distance * 1.0005f, snap.QuadRotation, haloHalf, snap.Flattening, moonVertical);

            // The occluder follows the eclipse direction and rotation; flattening 1 leaves its
            // quad square in Place.
            Place(occluder, origin + snap.EclipseMoonDir * distance * 0.998f, snap.EclipseRotation, moonHalf, 1f, Vector2.up);

            bool eclipse = settings.Eclipses && state.LunarEclipse != EclipseKind.None;
            UpdateOptics(eclipse, state, settings);
            // EclipseLight stays white unless optics are ready, since MeanShadowLight needs them.
            EclipseLight = eclipse && optics != null ? MeanShadowLight(optics, snap.ShadowCenterOnDisc) : new Rgb(1, 1, 1);

            // Earthshine: the dark side of the moon lit by light reflected from the Earth.
            float daySky = SkyGeometry.SmoothStep(0.05f, 0.28f, -snap.SunDir.y);
            double phaseAngle = state.PhaseAngleDeg * Math.PI / 180.0;
            double earthshine = settings.EarthshineStrength
                * MoonDisc.EarthshineIrradiance(phaseAngle, state.MoonDistanceKm);
            // White light at 1.5× the earthshine irradiance is tone-mapped with the current
            // adaptation, and its green channel is kept as the displayed earthshine.
            double earthshineDisplay = ToneMap
                .ApplyLocal(new Rgb(1, 1, 1) * (earthshine * 1.5),
                    textures.Adaptation, settings.ToneExponent).G;

            Color skyColor = RenderSettings.fogColor.linear;
            // Luminance of the linear fog colour, floored at 0.0001 so the ratio below never
            // divides by zero.
            float skyLevel = Mathf.Max(0.0001f, 0.2126f * skyColor.r + 0.7152f * skyColor.g + 0.0722f * skyColor.b);
            LastEarthshineDisplay = (float)earthshineDisplay;
            LastSkyLevel = skyLevel;

            // The dark side shows once earthshine stands out against the sky.
            float skyLight = daySky * SkyGeometry.SmoothStep(0.85f, 1.05f, (float)earthshineDisplay / skyLevel);

            // Away from astronomical positions the dark side also scales with earthshine relative
            // to its value at a phase angle of π, doubled and clamped. A ratio of 0.3 gives 0.6; a
            // ratio of 0.5 or more gives 1.
            if (!settings.AstronomicalPosition)
            {
                double irrad = MoonDisc.EarthshineIrradiance(Math.PI, state.MoonDistanceKm);
                skyLight *= Mathf.Clamp01((float)(earthshine / Math.Max(1e-12, irrad)) * 2f);
            }
            // RequestBake queues a bake only when its quantised key changes, while Upload is
            // called every frame.
            RequestBake(snap, settings, eclipse, earthshine, skyLight);
            textures.Upload();

            float transition = settings.ToneExponent;
            // colourGain rescales the transmittance so its luminance becomes luma to the power of
            // ToneExponent. Luma 0.25 with exponent 0.5 gives 0.5 / 0.25 = 2; an exponent of 1
            // gives a gain of 1.
            float colourLuma = Mathf.Max(1e-6f, 0.2126f * snap.TransmittanceR
                + 0.7152f * snap.TransmittanceG + 0.0722f * snap.TransmittanceB);
            float colourGain = Mathf.Pow(colourLuma, transition) / colourLuma;
            Color tinted = new Color(snap.TransmittanceR * colourGain, snap.TransmittanceG * colourGain, snap.TransmittanceB * colourGain)
                * settings.Brightness;
            // Valheim's per-night colour replaces part of our colour; horizon fade still applies.
            tinted = Color.Lerp(tinted, Multiply(tinted, vanillaTint), settings.VanillaTintAmount);
            if (gpu != null)
            {
                // Feed the uniforms, not the CPU bake. MoonDisc.StoredScale is the same
                // factor the CPU disc material applies, so both paths inject equal light.
                SetGpuFrame(snap, settings, eclipse, earthshine, skyLight, tinted);
            }
            else
            {
                // On the CPU path the tint and StoredScale go into the material colour, with the
                // horizon fade as alpha.
                SetLinearColor(lit.Material, tinted * MoonDisc.StoredScale, snap.HorizonFade);
            }

            // How much of the disc shows through the sky's fog.
            float skyVisibility = Mathf.Max(Mathf.Clamp01(snap.SkyFogVisibility * 1.5f), 0.45f);
            // With PhysicalDaylight the daylight veil sets visibility; otherwise it blends from
            // DaytimeOpacity to 1 with NightOpacity.
            float visibility = settings.PhysicalDaylight ? 1f - snap.DaySkyVeil01
                : Mathf.Lerp(settings.DaytimeOpacity, 1f, snap.NightOpacity);
            // Haze alpha is the hidden fraction times the horizon fade. Full visibility gives 0
            // haze; skyVisibility 0.45 with visibility 1 gives 0.55.
            SetLinearColor(haze.Material, FogColorAt(snap.MoonDir), (1f - skyVisibility * visibility) * snap.HorizonFade);

            if (settings.Aureole)
            {
                // Fog density raises the aerosol factor linearly: density 0.01 gives 5.
                double relFog = 1.0 + 400.0 * Math.Max(0.0, RenderSettings.fogDensity);
                double moonRad = state.ObserverMoonRadiusDeg * Math.PI / 180.0;
                // Undoes the eclipse dimming, with the divisor floored at 1e-6. Brightness 0.1
                // with dimming 0.9 gives 1.0, which is then weighted by the shadow light's
                // luminance.
                double aperture = state.RelativeBrightness / Math.Max(1e-6, 1.0 - state.LunarEclipseDimming01);
                double haloFlux = eclipse && optics != null
                    ? aperture * EclipseLight.Luminance
                    : state.RelativeBrightness;
                textures.UpdateHalo(snap.MoonAltitudeDeg, relFog, haloFlux, textures.Adaptation, transition, moonRad, HaloExtent);
                halo.Object.SetActive(true);
                // Halo alpha is clamped to [0, 1] and fades with the horizon and with night
                // opacity.
                SetLinearColor(halo.Material, Color.Lerp(Color.white, vanillaTint, settings.VanillaTintAmount),
                    Mathf.Clamp01(textures.HaloPeak * settings.Brightness * snap.HorizonFade * snap.NightOpacity));
            }
            else
            {
                halo.Object.SetActive(false);
            }

            // During a solar eclipse the moon's silhouette covers the sun. When the physical
            // sun is drawn, the sun's own material carves the moon out instead.
            bool visibleOccluder = settings.Eclipses && state.SolarObscuration01 > 0.0
                && Vector3.Dot(snap.SunDir, snap.EclipseMoonDir) > 0.95f;
            // A reappearing occluder resets the timer, so its first frame redraws the silhouette.
            if (visibleOccluder && !occluder.Object.activeSelf) nextOccluderRefresh = 0f;
            occluder.Object.SetActive(visibleOccluder && !DrawsSun);
            if (visibleOccluder && !DrawsSun)
            {
                // The silhouette texture is redrawn at most every 0.05 s of unscaled time, about
                // 20 times per second.
                if (Time.unscaledTime >= nextOccluderRefresh)
                {
                    textures.UpdateSunOccluder(snap.SunCenterOnDisc, snap.SunRadiusOnDisc);
                    nextOccluderRefresh = Time.unscaledTime + 0.05f;
                }
                // Fades in as the sun rises above the horizon.
                Color shade = Color.white;
                // Alpha is 0 with the sun direction's y at -0.03 and 1 at 0.01.
                shade.a = SkyGeometry.SmoothStep(-0.03f, 0.01f, snap.SunDir.y);
                occluder.Material.SetColor(ColorId, shade);
            }

            // Corona around the silhouette near totality.
            float solarCorona = (visibleOccluder && settings.SolarCorona)
                ? SkyGeometry.SmoothStep(0.975f, 0.9995f, (float)snap.VisualSolarObscuration01)
                : 0f;
            // Below 0.001 the corona is switched off rather than drawn nearly transparent.
            corona.Object.SetActive(solarCorona > 0.001f);
            if (solarCorona > 0.001f)
            {
                // Corona half-size is four sun display radii at the sky distance.
                float coronaSize = distance * Mathf.Tan(snap.SunRadiusDisplayDeg * Mathf.Deg2Rad) * 4f;
                Place(corona, origin + snap.SunDir * distance * 1.001f,
                    Quaternion.LookRotation(snap.SunDir, snap.PoleAxis), coronaSize, 1f, Vector2.up);
                SetLinearColor(corona.Material, Color.white * VeilBoost, 0.85f * solarCorona);
            }

            // visibleOccluder is handed on as solarEclipse, so the sun's moon cutout and glare
            // shift follow the same test.
            RenderSun(snap, settings, origin, distance, visibleOccluder, solarCorona);

            // Recorded after every material and the sun are set.
            SubmitParts(true);
        }
        /// <summary>
        /// Feeds the GPU disc one frame of lighting; it replaces RequestBake's output but runs
        /// alongside it.
        /// </summary>
        private void SetGpuFrame(MoonSnapshot snap, PluginSettings settings, bool eclipse,
            double earthshine, float darkSide, Color tint)
        {
            LunarState state = snap.State;

            // The adaptation is smoothed in log space so the white point does not twitch
            // as the exposure settles.
            double logA = Math.Log(Math.Max(1e-6, textures.Adaptation));
            if (double.IsNaN(smoothedAdaptation)) smoothedAdaptation = logA;
            else
            {
                // Exponential smoothing with a 0.4 s time constant. At 60 fps alpha ≈ 0.041 per
                // frame, and after 0.4 s about 63% of a step in exposure has been followed.
                double alpha = 1.0 - Math.Exp(-Time.unscaledDeltaTime / 0.4);
                smoothedAdaptation += (logA - smoothedAdaptation) * alpha;
            }

            FillLight(frameLight, snap, settings, eclipse, earthshine, darkSide);
            double librLon = settings.Libration ? state.LibrationLongitudeDeg : 0.0;
            double librLat = settings.Libration ? state.LibrationLatitudeDeg : 0.0;
            // The smoothed log is turned back into a linear adaptation.
            gpu.SetFrame(frameLight, librLon, librLat, Math.Exp(smoothedAdaptation), tint, snap.HorizonFade);
        }
        /// <summary>
        /// Builds the sun vector in the disc's frame: the phase angle tilts it from +z, and
        /// SunDirection2D gives its direction in the disc plane. Phase 0 gives (0, 0, 1), a full
        /// moon; phase 90 degrees with direction (1, 0) gives (1, 0, 0).
        /// </summary>
        private void FillLight(DiscLighting light, MoonSnapshot snap, PluginSettings settings,
            bool eclipse, double earthshine, float darkSide)
        {
            double phaseAngle = snap.State.PhaseAngleDeg * Math.PI / 180.0;
            // A zero-length 2D direction falls back to +x.
            Vector2 h = snap.SunDirection2D.sqrMagnitude > 1e-8f ? snap.SunDirection2D.normalized : Vector2.right;
            light.SunX = Math.Sin(phaseAngle) * h.x;
            light.SunY = Math.Sin(phaseAngle) * h.y;
            light.SunZ = Math.Cos(phaseAngle);
            light.PhaseAngleRad = phaseAngle;
            light.Earthshine = earthshine;
            light.EarthshineColor = MoonDisc.EarthlightColor;
            light.Eclipse = eclipse && optics != null ? optics : null;
            light.ShadowX = snap.ShadowCenterOnDisc.x;
            light.ShadowY = snap.ShadowCenterOnDisc.y;
            light.DarkSideOpacity = darkSide;
            light.ToneExponent = settings.ToneExponent;
            light.Shadows = settings.TerrainShadows;
        }
        /// <summary>
        /// Parity check while the CPU path remains: bake the SAME conditions on the CPU and
        /// read the GPU output back, then compare disc pixels.
        /// </summary>
        public string CompareWithCpu(MoonSnapshot snap, PluginSettings settings, LunarSurface maps, int size, string pngPath)
        {
            // Returns a text summary. It fills lighting with full dark-side opacity, bakes a fresh
            // CPU disc, renders the GPU material with the CPU's adaptation into a float texture,
            // reads it back and compares luminance over pixels opaque in both.
            if (gpu == null) return "GPU disc not active: " + GpuStatus;
            LunarState state = snap.State;
            // Unlike Render, the eclipse counts here only when optics are already built.
            bool eclipse = settings.Eclipses && state.LunarEclipse != EclipseKind.None
                && optics != null;
            double earthshine = settings.EarthshineStrength
                * MoonDisc.EarthshineIrradiance(state.PhaseAngleDeg * Math.PI / 180.0, state.MoonDistanceKm);
            DiscLighting light = new DiscLighting();
            FillLight(light, snap, settings, eclipse, earthshine, 1f);
            double librLon = settings.Libration ? state.LibrationLongitudeDeg : 0.0;
            double librLat = settings.Libration ? state.LibrationLatitudeDeg : 0.0;

            // The timing covers building the surface and the bake.
            Stopwatch sw = Stopwatch.StartNew();
            MoonDisc cpu = new MoonDisc(size, maps, settings.SurfaceLongitudeOffset, settings.SurfaceRelief, null);
            cpu.BuildSurface(librLon, librLat);
            byte[] cpuBytes = new byte[size * size * 4];
            cpu.Bake(light, cpuBytes);
            long cpuMs = sw.ElapsedMilliseconds;

            // Render the GPU disc with the CPU bake's adaptation and read it back.
            gpu.SetFrame(light, librLon, librLat, cpu.LastAdaptation, Color.white, 1f);
            // A linear float target keeps the GPU output free of sRGB encoding and clamping; the
            // previous active target is restored after the read.
            RenderTexture rt = RenderTexture.GetTemporary(size, size, 0, RenderTextureFormat.ARGBFloat, RenderTextureReadWrite.Linear);
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = rt;
            GL.Clear(true, true, Color.clear);
            // Blit with a null source draws gpu.Material across the whole target.
            Graphics.Blit(null, rt, gpu.Material);
            RenderTexture.active = rt;
            Texture2D shot = new Texture2D(size, size, TextureFormat.RGBAFloat, false, true);
            shot.ReadPixels(new UnityEngine.Rect(0, 0, size, size), 0, 0);
            shot.Apply(false);
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            Color[] gpuPixels = shot.GetPixels();
            UnityEngine.Object.Destroy(shot);

            double sumC = 0, sumG = 0, sumCC = 0, sumGG = 0, sumCG = 0, sumAbs = 0, maxAbs = 0;
            int n = 0;
            Texture2D diff = pngPath != null
                ? new Texture2D(size * 2, size, TextureFormat.RGBA32, false, false) : null;
            for (int i = 0; i < size * size; i++)
            {
                // CPU bytes hold sRGB-encoded colour with coverage in alpha. They are decoded to
                // linear and scaled by StoredScale times alpha so they match the GPU's linear
                // output.
                float a = cpuBytes[i * 4 + 3] / 255f;
                Color cpuLin = new Color(DecodeSrgb(cpuBytes[i * 4]), DecodeSrgb(cpuBytes[i * 4 + 1]),
                    DecodeSrgb(cpuBytes[i * 4 + 2])) * (MoonDisc.StoredScale * a);
                Color gpuLin = gpuPixels[i];
                double lc = 0.2126 * cpuLin.r + 0.7152 * cpuLin.g + 0.0722 * cpuLin.b;
                double lg = 0.2126 * gpuLin.r + 0.7152 * gpuLin.g + 0.0722 * gpuLin.b;
                // Only pixels opaque above 0.99 in both images enter the statistics, so edge
                // pixels are ignored.
                if (a > 0.99f && gpuLin.a > 0.99f)
                {
                    sumC += lc; sumG += lg; sumCC += lc * lc; sumGG += lg * lg; sumCG += lc * lg;
                    sumAbs += Math.Abs(lc - lg); maxAbs = Math.Max(maxAbs, Math.Abs(lc - lg)); n++;
                }
                if (diff != null)
                {
                    // Pixel i sits at column i % size, row i / size. The diff image puts the CPU
                    // disc on the left and the GPU disc on the right, clamped and gamma-encoded.
                    int px = i % size, py = i / size;
                    diff.SetPixel(px, py, new Color(Mathf.Clamp01(cpuLin.r), Mathf.Clamp01(cpuLin.g), Mathf.Clamp01(cpuLin.b), 1f).gamma);
                    diff.SetPixel(px + size, py, new Color(Mathf.Clamp01(gpuLin.r), Mathf.Clamp01(gpuLin.g), Mathf.Clamp01(gpuLin.b), 1f).gamma);
                }
            }
            if (diff != null)
            {
                diff.Apply(false);
                try
                {
                    // The finally block destroys the diff texture even if writing the file throws.
                    System.IO.File.WriteAllBytes(pngPath, ImageConversion.EncodeToPNG(diff));
                }
                finally
                {
                    UnityEngine.Object.Destroy(diff);
                }
            }

            hasLitKey = false; // CPU re-bake above overwrote the disc pixels; force a real rebake next frame
            // Means, covariance and Pearson correlation from the running sums. Divisors of at
            // least 1 mean that with no opaque pixels every statistic comes out 0 instead of NaN.
            double meanC = sumC / Math.Max(1, n), meanG = sumG / Math.Max(1, n);
            double cov = sumCG / Math.Max(1, n) - meanC * meanG;
            double varC = sumCC / Math.Max(1, n) - meanC * meanC, varG = sumGG / Math.Max(1, n) - meanG * meanG;
            double corr = cov / Math.Sqrt(Math.Max(1e-18, varC * varG));
            return string.Format("GPU vs CPU at {0}px, phase {1:0.0} deg{2}: {3} disc pixels, mean {4:0.####} vs {5:0.####} " +
                "(ratio {6:0.###}), mean abs diff {7:0.####}, max {8:0.###}, correlation {9:0.####}; CPU bake {10} ms",
                size, state.PhaseAngleDeg, eclipse ? ", eclipse" : "", n, meanG, meanC,
                meanG / Math.Max(1e-9, meanC), sumAbs / Math.Max(1, n), maxAbs, corr, cpuMs);
        }

        /// <summary>
        /// Standard sRGB-to-linear decoding: byte 10 gives 0.0392, under 0.04045, so 0.0392 / 12.92
        /// ≈ 0.00304; byte 255 gives 1.
        /// </summary>
        private static float DecodeSrgb(byte b)
        {
            float c = b / 255.0f;
            return c <= 0.04045f ? c / 12.92f : Mathf.Pow((c + 0.055f) / 1.055f, 2.4f);
        }

        /// <summary>
        /// Asks MoonTextures for a new lit disc only when the quantised inputs differ from the last
        /// request.
        /// </summary>
        private void RequestBake(MoonSnapshot snap, PluginSettings settings, bool eclipse, double earthshine, float darkSide)
        {
            LunarState state = snap.State;
            double phaseAngle = state.PhaseAngleDeg;
            float sunPositionAngle = Mathf.Atan2(snap.SunDirection2D.y, snap.SunDirection2D.x) * Mathf.Rad2Deg;
            bool useEcl = eclipse && optics != null;
            // Bins: phase in quarter degrees, sun position angle and libration in half degrees,
            // dark side in twentieths, log earthshine in twentieths (about a 5% change), shadow
            // centre in hundredths of the disc radius. Phase 45.1 maps to 180 and 45.2 to 181.
            LitDiscKey key = new LitDiscKey
            {
                PhaseAngle = (int)Math.Round(phaseAngle * 4.0),
                SunPositionAngle = Mathf.RoundToInt(sunPositionAngle * 2f),
                DarkSide = Mathf.RoundToInt(darkSide * 20f),
                Earthshine = (int)Math.Round(Math.Log(Math.Max(1e-12, earthshine)) * 20.0),
                // Binned to half degrees.
                LibrationLon = settings.Libration ? (int)Math.Round(state.LibrationLongitudeDeg * 2.0) : 0,
                LibrationLat = settings.Libration ? (int)Math.Round(state.LibrationLatitudeDeg * 2.0) : 0,
                Eclipse = useEcl,
                ShadowX = Mathf.RoundToInt(snap.ShadowCenterOnDisc.x * 100f),
                ShadowY = Mathf.RoundToInt(snap.ShadowCenterOnDisc.y * 100f)
            };

            if (hasLitKey && key.Equals(lastLitKey))
            {
                return;
            }

            // The bake uses the binned phase, so equal keys give equal phase: 45.1 degrees is
            // baked as 180 / 4 = 45.0. The other lighting fields stay unbinned.
            double phaseRad = (key.PhaseAngle / 4.0) * Math.PI / 180.0;
            Vector2 h = snap.SunDirection2D;
            Vector2 dir2 = h.sqrMagnitude > 1e-8f ? h.normalized : Vector2.right;
            DiscLighting light = new DiscLighting
            {
                SunX = Math.Sin(phaseRad) * dir2.x,
                SunY = Math.Sin(phaseRad) * dir2.y,
                SunZ = Math.Cos(phaseRad),
                PhaseAngleRad = phaseRad,
                Earthshine = earthshine,
                EarthshineColor = MoonDisc.EarthlightColor,
                Eclipse = useEcl ? optics : null,
                ShadowX = snap.ShadowCenterOnDisc.x,
                ShadowY = snap.ShadowCenterOnDisc.y,
                DarkSideOpacity = darkSide,
                ToneExponent = settings.ToneExponent,
                Shadows = settings.TerrainShadows
            };

            double librLon = settings.Libration ? state.LibrationLongitudeDeg : 0.0;
            double librLat = settings.Libration ? state.LibrationLatitudeDeg : 0.0;
            textures.Request(librLon, librLat, light);
            // The key is stored only after the request has been issued.
            lastLitKey = key;
            hasLitKey = true;
        }
        /// <summary>
        /// Eclipse optics are built off the main thread and rebuilt only when the moon's
        /// distance moves to another 500 km bucket or the totality brightness changes.
        /// </summary>
        private volatile OpticsResult builtOptics;
        /// <summary>
        /// Main-thread copy of the adopted optics; null until the first build lands, or when that
        /// build failed.
        /// </summary>
        private EclipseOptics optics;
        /// <summary>
        /// Pairs the optics with the key they were built for, so the main thread can tell a new
        /// result from one it has already adopted.
        /// </summary>
        private sealed class OpticsResult
        {
            public int Key;
            public EclipseOptics Optics;
        }

        /// <summary>
        /// Set to 1 by Interlocked while a worker builds, so at most one build is in flight.
        /// </summary>
        private int opticsBuilding;
        private void UpdateOptics(bool eclipse, LunarState state, PluginSettings settings)
        {
            // A new result is adopted even outside an eclipse, and clearing hasLitKey re-bakes the
            // disc with it.
            OpticsResult done = builtOptics;
            if (done != null && done.Key != opticsKey)
            {
                opticsKey = done.Key;
                optics = done.Optics;
                hasLitKey = false;
            }

            if (!eclipse) return;

            // Bucketed so small refinements do not rebuild, and so a build already asked
            // for is not asked again before it lands.
            int key = (int)Math.Round(state.MoonDistanceKm / 500.0) * 1000
                + (int)Math.Round(settings.TotalityBrightness * 100.0);
            // Nothing is queued when the key is already in use or already requested.
            if (key == opticsKey || key == requestedOpticsKey) return;
            // If a worker is busy, the request is dropped and tried again next frame.
            if (Interlocked.CompareExchange(ref opticsBuilding, 1, 0) != 0) return;

            // Values are copied to locals so the worker never reads the state or settings later.
            requestedOpticsKey = key;
            double distanceKm = state.MoonDistanceKm;
            double scale = settings.TotalityBrightness;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    builtOptics = new OpticsResult { Key = key, Optics = new EclipseOptics(distanceKm, 11.0, scale, 0.45) };
                }
                catch (Exception e)
                {
                    // A failed build still stores its key with null optics, so that key is not
                    // retried, and the eclipse paths take their optics-null branches.
                    builtOptics = new OpticsResult { Key = key, Optics = null };
                    Plugin.Log.LogWarning("Eclipse optics failed: " + e.Message);
                }
                finally { Interlocked.Exchange(ref opticsBuilding, 0); }
            });
        }

        /// <summary>
        /// Mean light inside the Earth's shadow over a grid of sample points on the disc.
        /// </summary>
        private static Rgb MeanShadowLight(EclipseOptics shadow, Vector2 shadowCenter)
        {
            // Samples a 5×5 grid in 0.4-radius steps, keeping points inside the unit disc; only
            // the four corners fall outside, leaving 21 points. Each point's distance from the
            // shadow centre, in moon radii, is converted to kilometres for shadow.At.
            Rgb sum = new Rgb(0, 0, 0);
            int count = 0;
            for (int sy = -2; sy <= 2; sy++)
            {
                for (int sx = -2; sx <= 2; sx++)
                {
                    float dx = sx * 0.4f;
                    float dy = sy * 0.4f;
                    if (dx * dx + dy * dy > 1f) continue;
                    float x = dx - shadowCenter.x;
                    float y = dy - shadowCenter.y;
                    sum += shadow.At(Mathf.Sqrt(x * x + y * y) * LunarModel.MoonRadiusKm);
                    count++;
                }
            }
            return sum * (1.0 / Math.Max(1, count));
        }

        /// <summary>
        /// Forces the disc and the halo to re-bake on the next frame.
        /// </summary>
        public void Invalidate()
        {
            // Clears the bake key so the next RequestBake issues a request, and clears the halo
            // state in MoonTextures.
            hasLitKey = false;
            textures.InvalidateHalo();
        }

        /// <summary>
        /// Blends the linear fog colour toward the sun's fog colour (raised to the power 2.2) by
        /// the cosine between the direction and the global _SunDir. Directions facing away from the
        /// sun clamp to 0 and keep the plain fog colour.
        /// </summary>
        private static Color FogColorAt(Vector3 direction)
        {
            Color day = RenderSettings.fogColor.linear;
            Color sun = EnvMan.instance != null ? EnvMan.instance.GetSunFogColor().linear : day;
            sun = new Color(Mathf.Pow(sun.r, 2.2f), Mathf.Pow(sun.g, 2.2f), Mathf.Pow(sun.b, 2.2f));
            Vector4 sunDir = Shader.GetGlobalVector("_SunDir");
            float toward = Mathf.Clamp01(Vector3.Dot(direction, new Vector3(sunDir.x, sunDir.y, sunDir.z)));
            return Color.Lerp(day, sun, toward);
        }

        /// <summary>
        /// Channel-wise product that keeps the first colour's alpha.
        /// </summary>
        private static Color Multiply(Color a, Color b)
        {
            return new Color(a.r * b.r, a.g * b.g, a.b * b.b, a.a);
        }

        /// <summary>
        /// Colours are computed in linear space and converted to gamma before reaching the
        /// material; alpha is set separately and is not converted.
        /// </summary>
        private static void SetLinearColor(Material material, Color linear, float alpha)
        {
            Color c = linear.gamma;
            c.a = alpha;
            material.SetColor(ColorId, c);
        }

        /// <summary>
        /// The world vertical expressed in the quad's own coordinates, along which the quad
        /// is flattened.
        /// </summary>
        private static Vector2 LocalVertical(Quaternion rotation)
        {
            // Projects world up onto the quad's local x and y axes. A quad facing straight up or
            // down has no such projection and falls back to local up.
            Vector3 x = rotation * Vector3.right;
            Vector3 y = rotation * Vector3.up;
            Vector2 v = new Vector2(Vector3.Dot(Vector3.up, x), Vector3.Dot(Vector3.up, y));
            return v.sqrMagnitude > 1e-8f ? v.normalized : Vector2.up;
        }

        /// <summary>
        /// Sets position, rotation and scale every call, but rewrites the four vertices only when
        /// flattening or the vertical has changed.
        /// </summary>
        private static void Place(Part part, Vector3 position, Quaternion rotation, float halfSize, float flattening, Vector2 vertical)
        {
            Transform t = part.Object.transform;
            t.SetPositionAndRotation(position, rotation);
            t.localScale = new Vector3(halfSize * 2f, halfSize * 2f, 1f);

            // The vertices are a pure function of (flattening, vertical), so they are only
            // rebuilt when either changes.
            if (Math.Abs(flattening - part.LastFlattening) < 1e-4f
                && (vertical - part.LastVertical).sqrMagnitude < 1e-6f)
            {
                return;
            }
            part.LastFlattening = flattening;
            part.LastVertical = vertical;

            // Flattening 1 gives f = 0 and a square quad. Flattening 0.9 gives f = 0.1, so with
            // vertical (0, 1) the corner (0.5, 0.5) moves to (0.5, 0.45).
            float f = 1f - Mathf.Clamp01(flattening);
            Vector2[] unit = { new Vector2(-0.5f, -0.5f), new Vector2(0.5f, -0.5f), new Vector2(-0.5f, 0.5f), new Vector2(0.5f, 0.5f) };
            for (int i = 0; i < 4; i++)
            {
                Vector2 local = unit[i];
                // Removes the fraction f of each corner's component along the vertical.
                local -= f * Vector2.Dot(local, vertical) * vertical;
                part.Vertices[i] = new Vector3(local.x, local.y, 0f);
            }
            part.Mesh.vertices = part.Vertices;
            // Bounds are recomputed because the vertices changed.
            part.Mesh.RecalculateBounds();
        }

        /// <summary>
        /// The renderer is disabled so Unity never draws the part on its own; only the command
        /// buffers draw it. Its colour starts fully transparent.
        /// </summary>
        private Part CreatePart(string name, Shader shader, Texture texture, int queue)
        {
            GameObject go = new GameObject("MoonPhases_" + name)
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            go.transform.SetParent(root.transform, false);

            Mesh mesh = BuildQuad(name);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();

            Material material = new Material(shader)
            {
                name = "MoonPhases_" + name,
                renderQueue = queue,
                hideFlags = HideFlags.HideAndDontSave
            };
            material.SetTexture(MainTexId, texture);
            material.SetColor(ColorId, new Color(1f, 1f, 1f, 0f));
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            renderer.allowOcclusionWhenDynamic = false;
            renderer.enabled = false;

            return new Part { Object = go, Renderer = renderer, Material = material, Mesh = mesh };
        }

        /// <summary>
        /// Unit quad centred on the origin with UVs from 0 to 1 and white vertex colours, marked
        /// dynamic because Place rewrites its vertices.
        /// </summary>
        private static Mesh BuildQuad(string name)
        {
            Mesh mesh = new Mesh { name = "MoonPhases_Quad_" + name, hideFlags = HideFlags.HideAndDontSave };
            mesh.MarkDynamic();
            mesh.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f)
            };
            mesh.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
            mesh.colors32 = new[]
            {
                new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255),
                new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255)
            };
            // Two triangles sharing the edge between vertices 1 and 2.
            mesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Destroying root takes the parts' GameObjects with it. Materials, meshes and textures are
        /// separate objects, so they are destroyed explicitly.
        /// </summary>
        public void Dispose()
        {
            if (root != null) UnityEngine.Object.Destroy(root);
            foreach (Part p in new[] { lit, haze, halo, occluder, corona })
            {
                if (p != null)
                {
                    if (p.Material != null) UnityEngine.Object.Destroy(p.Material);
                    if (p.Mesh != null) UnityEngine.Object.Destroy(p.Mesh);
                }
            }
            textures.Dispose();
            gpu?.Dispose();
            DisposeSun();
            ReleaseBuffer();
        }

        /// <summary>
        /// One quad: its object, renderer, material and mesh, plus the vertex buffer and last shape
        /// inputs that Place compares against.
        /// </summary>
        private sealed class Part
        {
            public GameObject Object;
            public MeshRenderer Renderer;
            public Material Material;
            public Mesh Mesh;
            public readonly Vector3[] Vertices = new Vector3[4];
            // Force the first Place() to build even for flattening=0 / vertical=up.
            public float LastFlattening = -1f;
            public Vector2 LastVertical;
        }

        // The physical sun: disc, glare and sky veil drawn on the sky cameras.
        public Rgb LastSunCore { get; private set; }
        /// <summary>
        /// Glare profile sample at the sun's limb, stored by UpdateSunProfile for Describe.
        /// </summary>
        public Rgb LastSunGlareLimb { get; private set; }
        public bool SunRequested { get; private set; }
        public bool DrawsSun { get { return sunDisc != null; } }

        private static readonly int ModeId = Shader.PropertyToID("_Mode");
        private static readonly int SrcBlendId = Shader.PropertyToID("_SrcBlend");
        private static readonly int DstBlendId = Shader.PropertyToID("_DstBlend");
        private static readonly int CoreId = Shader.PropertyToID("_Core");
        private static readonly int OpticsId = Shader.PropertyToID("_Optics");
        private static readonly int MoonPosId = Shader.PropertyToID("_MoonPos");
        private static readonly int GlareId = Shader.PropertyToID("_Glare");
        private static readonly int ProfileId = Shader.PropertyToID("_Profile");
        /// <summary>
        /// CPU texture size used while the GPU disc draws the lit disc.
        /// </summary>
        private const int GpuSupportSize = 128;
        private const string SunShaderName = "Hidden/MoonPhases/SunRadiance";
        private const int SunQueue = 2599; // Above the sky veil (2597)

        /// <summary>
        /// The glare shares the halo's queue value, and the veil shares the corona's.
        /// </summary>
        private const int SunGlareQueue = 2598;
        private const int SkyVeilQueue = 2597;
        /// <summary>
        /// Glare extent in sun display radii; it sets both the glare quad's size and the profile's
        /// range.
        /// </summary>
        private const float SunGlareExtent = 6.0f; // display radii
        private const int SunProfileSamples = 128;
        /// <summary>
        /// These constants carry the values of Unity's BlendMode members Zero, One, DstColor and
        /// OneMinusSrcAlpha.
        /// </summary>
        private const float BlendModeZero = 0.0f;
        private const float BlendModeOne = 1.0f;
        private const float BlendModeDstColor = 2.0f;
        private const float BlendModeOneMinusSrcAlpha = 10.0f;

        private Part sunDisc;   // the sun's disc
        private Part sunGlare;  // additive glare around the disc
        private Part skyVeil;   // re-applies the game's sky dimming
        /// <summary>
        /// A 128×1 float texture holding the radial glare and aureole profile read by the glare
        /// material.
        /// </summary>
        private Texture2D sunProfile;
        private Color[] sunProfilePixels;
        /// <summary>
        /// Hash of the profile's inputs, so the profile is recomputed only when they change.
        /// </summary>
        private int sunProfileKey = int.MinValue;

        /// <summary>
        /// Builds the sun's disc, glare and sky veil from the bundled sun shader. Without
        /// the shader, or with PhysicalSun off, the game's own sun stays.
        /// </summary>
        private void CreateSun(Shader spriteShader, PluginSettings settings, string pluginFolder)
        {
            // Parts are created with the sprite shader and then given sun-shader materials; any
            // early return leaves sunDisc null.
            SunRequested = settings.PhysicalSun;
            if (!settings.PhysicalSun)
            {
                SunStatus = "game Sun (PhysicalSun off)";
                return;
            }

            string error;
            Shader sunShader = ShaderBundle.Get(pluginFolder, SunShaderName, out error);
            if (sunShader == null)
            {
                SunStatus = "game Sun (" + error + ")";
                return;
            }

            sunDisc = CreatePart("Sun", spriteShader, null, SunQueue);
            sunGlare = CreatePart("SunGlare", spriteShader, null, SunGlareQueue);
            skyVeil = CreatePart("SkyVeil", spriteShader, null, SkyVeilQueue);
            // The disc blends One with OneMinusSrcAlpha, the glare One with One (additive), and
            // the veil DstColor with Zero, which multiplies the frame by its output. _Mode
            // receives 0, 1 and 2 respectively.
            UseSunMaterial(sunDisc, sunShader, BlendModeZero, BlendModeOne, BlendModeOneMinusSrcAlpha, SunQueue);
            UseSunMaterial(sunGlare, sunShader, BlendModeOne, BlendModeOne, BlendModeOne, SunGlareQueue);
            UseSunMaterial(skyVeil, sunShader, BlendModeDstColor, BlendModeDstColor, BlendModeZero, SkyVeilQueue);
            // The veil starts inactive; RenderSun turns it on while the sky is dimmed.
            skyVeil.Object.SetActive(false);

            // One radial profile of glare and aureole out to SunGlareExtent display radii.
            sunProfilePixels = new Color[SunProfileSamples];
            sunProfile = new Texture2D(SunProfileSamples, 1, TextureFormat.RGBAFloat, false, true)
            {
                name = "MoonPhases_SunProfile", filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave
            };
            sunGlare.Material.SetTexture(ProfileId, sunProfile);
            SunStatus = "physical Sun";
        }

        /// <summary>
        /// Destroys the part's existing material and installs a new one on both the Part and its
        /// renderer, so SubmitParts and the renderer agree.
        /// </summary>
        private static void UseSunMaterial(Part part, Shader shader, float mode, float src, float dst, int queue)
        {
            UnityEngine.Object.Destroy(part.Material);
            part.Material = new Material(shader)
            {
                name = "MoonPhases_" + part.Object.name, renderQueue = queue, hideFlags = HideFlags.HideAndDontSave
            };
            part.Material.SetFloat(ModeId, mode);
            part.Material.SetFloat(SrcBlendId, src);
            part.Material.SetFloat(DstBlendId, dst);
            part.Renderer.sharedMaterial = part.Material;
        }

        /// <summary>
        /// Returns at once without a physical sun. Otherwise it places and lights the disc and
        /// glare, and sets the veil and the glare profile.
        /// </summary>
        private void RenderSun(MoonSnapshot snap, PluginSettings settings, Vector3 origin, float distance, bool solarEclipse, float coronaStrength)
        {
            if (sunDisc == null) return;

            // The sky veil carries the game's sky dimming while the sky is dimmed.
            bool veil = SkyDimming < 0.999f;
            skyVeil.Object.SetActive(veil);
            if (veil) skyVeil.Material.SetVector(CoreId, new Vector4(SkyDimming, SkyDimming, SkyDimming, 1f));

            // Hidden once the sun is below the horizon.
            bool up = snap.SunDir.y > -0.06f;
            sunDisc.Object.SetActive(up);
            sunGlare.Object.SetActive(up);
            if (!up) return;

            // Refraction lifts the sun to its apparent altitude.
            double trueAltitude = Math.Asin(Mathf.Clamp(snap.SunDir.y, -1f, 1f)) * 180.0 / Math.PI;
            double displayAltitude = settings.Refraction ? Atmosphere.ApparentAltitude(trueAltitude) : trueAltitude;
            Vector3 level = new Vector3(snap.SunDir.x, 0, snap.SunDir.z);
            // The sun's horizontal bearing; a sun straight overhead falls back to +z.
            level = level.sqrMagnitude > 1e-8f ? level.normalized : Vector3.forward;
            float altitudeRad = (float)(displayAltitude * Math.PI / 180.0);
            // Rebuilds the direction at the displayed altitude while keeping the true bearing.
            Vector3 displayDir = level * Mathf.Cos(altitudeRad) + Vector3.up * Mathf.Sin(altitudeRad);

            // Refraction also flattens the disc vertically.
            float flatten = settings.Refraction ? (float)Atmosphere.VerticalFlattening(trueAltitude) : 1f;
            Quaternion rotation = Quaternion.LookRotation(displayDir, snap.PoleAxis);
            Vector2 vertical = LocalVertical(rotation);
            float radius = snap.SunRadiusDisplayDeg * Mathf.Deg2Rad;
            // Same 1/0.94 enlargement as the moon's disc quad.
            float half = distance * Mathf.Tan(radius) / 0.94f;
            Place(sunDisc, origin + displayDir * distance * 1.001f, rotation, half, flatten, vertical);
            // The glare quad's half-size is SunGlareExtent sun radii, with no flattening.
            Place(sunGlare, origin + displayDir * distance * 1.0012f, rotation, distance * Mathf.Tan(radius) * SunGlareExtent, 1f, vertical);

            // The sun's light transmitted through the atmosphere when extinction is on.
            Rgb transmitted = settings.AtmosphericExtinction
                ? Atmosphere.Transmittance(Math.Max(-1.0, displayAltitude)) : new Rgb(1, 1, 1);
            double core = 4.0 * VeilBoost; // the same veil boost the corona gets
            LastSunCore = new Rgb(transmitted.R * core, transmitted.G * core, transmitted.B * core);
            sunDisc.Material.SetVector(CoreId, new Vector4((float)(transmitted.R * core), (float)(transmitted.G * core), (float)(transmitted.B * core), 1f));

            // During a solar eclipse MoonPos is the moon's offset from the sun in sun
            // radii, with the moon-to-sun radius ratio and the corona strength.
            Vector2 moonPos = Vector2.zero;
            float limb = 0f;
            double occlusion = 1.0;
            if (solarEclipse)
            {
                Vector3 right = rotation * Vector3.right, upward = rotation * Vector3.up;
                Vector3 toMoon = snap.EclipseMoonDir - snap.SunDir;
                // Moon offset from the sun along the quad's axes, in sun radii. A moon exactly one
                // sun radius to the right gives (1, 0).
                moonPos = new Vector2(Vector3.Dot(toMoon, right), Vector3.Dot(toMoon, upward)) / Mathf.Max(1e-6f, Mathf.Tan(radius));
                // Moon-to-sun radius ratio: 0.26 against 0.25 gives 1.04.
                limb = snap.MoonRadiusDisplayDeg / Mathf.Max(1e-6f, snap.SunRadiusDisplayDeg);
                // Visible fraction of the sun, which dims the glare below.
                occlusion = Math.Max(0.0, 1.0 - snap.VisualSolarObscuration01);
            }
            sunDisc.Material.SetVector(MoonPosId, new Vector4(moonPos.x, moonPos.y, limb, coronaStrength));

            double aerosol = 1.0 + 400.0 * Math.Max(0.0, RenderSettings.fogDensity);
            UpdateSunProfile(displayAltitude, aerosol, transmitted, snap.SunRadiusDisplayDeg, settings.AtmosphericExtinction);

            // The glare shifts away from the moon by the obscured fraction (1 - occlusion),
            // clamped to length 1.
            Vector2 direction = solarEclipse ? -moonPos * (float)(1.0 - occlusion) : Vector2.zero;
            if (direction.magnitude > 1f) direction = direction.normalized;
            float strength = (float)occlusion * Mathf.Max(0f, settings.SunGlare) * VeilBoost;
            sunGlare.Material.SetVector(GlareId, new Vector4(direction.x, direction.y, strength, SunGlareExtent));

            sunGlare.Material.SetVector(CoreId, new Vector4((float)(transmitted.R * 4.0), (float)(transmitted.G * 4.0), (float)(transmitted.B * 4.0), 1f));
            // low is 0 while the brightest transmitted channel times 4 is at most 0.8 and reaches
            // 1 at 2.5, so the glare optics' third term grows with a brighter sun.
            double peak = Math.Max(transmitted.R, Math.Max(transmitted.G, transmitted.B)) * 4.0;
            float low = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.8f, 2.5f, (float)peak));
            var optics = new Vector4(1.2f, 0.9f, 0.18f * low, (float)occlusion);
            sunGlare.Material.SetVector(OpticsId, optics);
            sunDisc.Material.SetVector(OpticsId, optics);
        }

        /// <summary>
        /// Rebuilds the radial profile only when altitude, aerosol, radius or the atmosphere switch
        /// change its key.
        /// </summary>
        private void UpdateSunProfile(double apparentAltitude, double aerosol, Rgb transmitted, double displayRadiusDeg, bool atmosphere)
        {
            // Altitude in quarter degrees, log aerosol in twentieths and radius in hundredths of a
            // degree are each multiplied and combined by XOR, with a fixed term added when the
            // atmosphere is on.
            int key = (int)(Math.Max(-1.0, apparentAltitude) * 4.0) * 7919 ^ (int)(Math.Log(Math.Max(1e-6, aerosol)) * 20.0) * 104729
                ^ (int)(displayRadiusDeg * 100.0) * 32452843 ^ (atmosphere ? 49979687 : 0);
            if (key == sunProfileKey) return;
            sunProfileKey = key;
            // Altitudes below the horizon use 0 for the aureole.
            double elevation = Math.Max(0.0, apparentAltitude);
            double profileTotal = SolarRadiance.SolidAngle(displayRadiusDeg);
            for (int i = 0; i < SunProfileSamples; i++)
            {
                // Samples run from the centre (i = 0) to SunGlareExtent radii at i = 127.
                double display = SunGlareExtent * i / (SunProfileSamples - 1.0);
                double angle = display * displayRadiusDeg;
                Rgb aureole = atmosphere
                    ? Atmosphere.Aureole(angle * Math.PI / 180.0, elevation, aerosol) * profileTotal
                    : new Rgb(0, 0, 0);
                Rgb corrected = transmitted * SolarRadiance.EyeHalo(angle, displayRadiusDeg, 256);
                Rgb sample = (aureole + corrected) * (SolarRadiance.Exposure * SolarRadiance.EdgeFade(display, SunGlareExtent));
                // The limb sample is index round(127 / 6) = 21, about 0.99 display radii.
                if (i == (int)Math.Round((SunProfileSamples - 1.0) / SunGlareExtent)) LastSunGlareLimb = sample;
                sunProfilePixels[i] = new Color((float)sample.R, (float)sample.G, (float)sample.B, 1f);
            }
            sunProfile.SetPixels(sunProfilePixels);
            // Uploaded without mipmaps and kept readable, so the next rebuild can write again.
            sunProfile.Apply(false, false);
        }


        /// <summary>
        /// The eye's glare at an angle from the sun, exposed for parity checks.
        /// </summary>
        public static double EyeGlare(double angleDeg)
        {
            // Forwards to SolarRadiance so parity checks can reach it.
            return SolarRadiance.EyeGlare(angleDeg);
        }

        private void DisposeSun()
        {
            // Sun parts are null when no physical sun was built, so each is checked first.
            foreach (Part p in new[] { sunDisc, sunGlare, skyVeil })
            {
                if (p != null)
                {
                    if (p.Material != null) UnityEngine.Object.Destroy(p.Material);
                    if (p.Mesh != null) UnityEngine.Object.Destroy(p.Mesh);
                }
            }
            if (sunProfile != null) UnityEngine.Object.Destroy(sunProfile);
        }
        
    }
}
