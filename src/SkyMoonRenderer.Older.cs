/*
 * Builds a hidden root object with six child quads that share one mesh and one shader, each with
 * its own material and a texture from a MoonTextures instance, and each frame turns a MoonSnapshot
 * into their positions, colours and alphas. TryCreate is the only way to build one. Render places
 * the quads in front of the camera along the moon, eclipse-moon or sun direction. It rebakes the
 * lit phase texture only when a quantised key changes, and spaces occluder and eclipse bakes by
 * unscaled time. SetSurfaceMaps and Invalidate feed that key logic, and Dispose destroys
 * everything created here.
 */
using System;
using UnityEngine;

namespace MoonPhases
{
    /// <summary>
    /// Draws the moon as textured quads placed along the moon direction in the sky render queues:
    /// unlit disc, earthshine, lit phase, haze, sun occluder and eclipse corona.
    /// </summary>
    internal sealed class SkyMoonRenderer : IDisposable
    {
        /// <summary>
        /// Lower queues draw first, so the corona goes behind everything, followed by the unlit sky
        /// disc, earthshine, the lit phase and the sun occluder, with the haze drawn last on top.
        /// </summary>
        const int CoronaQueue = 2597, SkyDiscQueue = 2599, EarthshineQueue = 2600, LitQueue = 2601, OccluderQueue = 2602, HazeQueue = 2603;
        static readonly int ColorId = Shader.PropertyToID("_Color");
        static readonly int MainTexId = Shader.PropertyToID("_MainTex");

        sealed class Part
        {
            public GameObject Object;
            public MeshRenderer Renderer;
            public Material Material;
        }

        readonly GameObject root;
        readonly Mesh quad;
        readonly Part skyDisc, earthshine, lit, haze, occluder, corona;
        readonly MoonTextures textures;
        LunarSurface surfaceMaps;
        readonly LitDiscParameters litParameters = new LitDiscParameters();
        /// <summary>
        /// Quantised inputs of the last lit bake; while hasLitKey is false the next UpdateLit bakes
        /// whatever the key is.
        /// </summary>
        LitDiscKey lastLitKey;
        bool hasLitKey;
        float nextEclipseRefresh, nextOccluderRefresh;
        int layer = -1;

        public int TextureSize { get { return this.textures.Size; } }
        public MoonSurfaceMode ActiveSurfaceMode { get { return this.textures.Mode; } }

        /// <summary>
        /// Both failure paths hand back a null renderer and a message: the shader lookup failing,
        /// or the constructor throwing.
        /// </summary>
        public static bool TryCreate(int textureSize, out SkyMoonRenderer renderer, out string error)
        {
            renderer = null;
            var shader = Shader.Find("Sprites/Default");
            if (shader == null)
            {
                error = "shader 'Sprites/Default' is not in the build";
                return false;
            }
            try
            {
                renderer = new SkyMoonRenderer(shader, textureSize);
                error = null;
                return true;
            }
            catch (Exception ex)
            {
                error = ex.ToString();
                renderer = null;
                return false;
            }
        }

        SkyMoonRenderer(Shader shader, int textureSize)
        {
            this.textures = new MoonTextures(textureSize);
            this.quad = BuildQuad();
            // The root is hidden from the hierarchy, never saved, and kept across scene loads; all
            // parts hang under it, so toggling the root shows or hides them together.
            this.root = new GameObject("MoonPhases_Sky") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(this.root);
            this.corona = this.CreatePart("Corona", shader, this.textures.Corona, CoronaQueue);
            this.skyDisc = this.CreatePart("SkyDisc", shader, this.textures.Disc, SkyDiscQueue);
            this.earthshine = this.CreatePart("Earthshine", shader, this.textures.Albedo, EarthshineQueue);
            this.lit = this.CreatePart("Lit", shader, this.textures.Lit, LitQueue);
            this.haze = this.CreatePart("Haze", shader, this.textures.LitMask, HazeQueue);
            this.occluder = this.CreatePart("SunOccluder", shader, this.textures.SunOccluder, OccluderQueue);
            this.SetVisible(false);
        }

        public void SetSurfaceMaps(LunarSurface maps)
        {
            this.surfaceMaps = maps;
        }

        public void SetVisible(bool visible)
        {
            if (this.root != null && this.root.activeSelf != visible)
            {
                this.root.SetActive(visible);
            }
        }

        public void Render(MoonSnapshot snap, Camera camera, Color moonTint, PluginSettings settings, int cloudLayer)
        {
            if (!snap.Valid || camera == null)
            {
                this.SetVisible(false);
                return;
            }
            this.SetVisible(true);

            // A negative cloudLayer keeps the current layer; otherwise all six parts move together
            // so the same cameras cull them alike.
            if (cloudLayer >= 0 && cloudLayer != this.layer)
            {
                this.layer = cloudLayer;
                this.corona.Object.layer = this.skyDisc.Object.layer = this.earthshine.Object.layer
                    = this.lit.Object.layer = this.haze.Object.layer = this.occluder.Object.layer = this.layer;
            }

            var state = snap.State;
            // Keeps the quads inside the far clip plane: with a far plane of 1000 they sit at 900
            // units, and the 9000 cap only applies from a far plane of 10000 upward.
            float distance = Mathf.Min(camera.farClipPlane * 0.9f, 9000f);
            Vector3 origin = camera.transform.position;
            // Half-width of each quad so that it subtends the display radius, widened by 1/0.94;
            // at distance 9000 and a 0.25° radius this is 9000 × 0.004363 / 0.94 ≈ 41.8 units.
            float discHalf = distance * Mathf.Tan(snap.MoonRadiusDisplayDeg * Mathf.Deg2Rad) / 0.94f;

            // Small distance factors stack the quads in depth: sky disc farthest, then earthshine,
            // lit, haze, and the occluder nearest, which alone uses the eclipse moon direction and
            // rotation.
            Place(this.skyDisc, origin + snap.MoonDir * distance * 1.0005f, snap.QuadRotation, discHalf);
            Place(this.earthshine, origin + snap.MoonDir * distance, snap.QuadRotation, discHalf);
            Place(this.lit, origin + snap.MoonDir * distance * 0.999f, snap.QuadRotation, discHalf);
            Place(this.haze, origin + snap.MoonDir * distance * 0.9985f, snap.QuadRotation, discHalf);
            Place(this.occluder, origin + snap.EclipseMoonDir * distance * 0.998f, snap.EclipseRotation, discHalf);

            float fog = snap.SkyFogVisibility * snap.HorizonFade;
            bool eclipse = settings.Eclipses && state.LunarEclipse != EclipseKind.None;

            // ----- phase texture, baked only when the lighting actually changes -----
            if (settings.Libration)
            {
                // A true result from UpdateLibration drops the cached key, so UpdateLit below
                // rebakes the phase texture.
                if (this.textures.UpdateLibration((float)state.LibrationLongitudeDeg, (float)state.LibrationLatitudeDeg))
                {
                    this.hasLitKey = false;
                }
            }
            else if (this.textures.UpdateLibration(0f, 0f))
            {
                // With libration off the offsets are driven to zero, so switching it off also
                // leads to a rebake if they were not zero already.
                this.hasLitKey = false;
            }

            if (this.textures.SetSurface(this.surfaceMaps, settings.MoonSurfaceMode,
                    settings.MoonSurfaceLongitudeOffset, settings.MoonSurfaceRelief))
            {
                this.hasLitKey = false;
            }
            // Must follow the libration and surface checks above, because those clear the
            // hasLitKey flag that UpdateLit reads.
            this.UpdateLit(snap, eclipse, settings);

            // ----- surface -----
            float surface = SurfaceBrightness(state);
            // Lit colour is tint × 2 × surface brightness × the Brightness setting, then dimmed by
            // extinction before the gamma conversion in SetLinearColor.
            var litColor = moonTint * (2f * surface * settings.Brightness);
            litColor = ApplyExtinction(litColor, snap.MoonAltitudeDeg, settings.AtmosphericTint);
            SetLinearColor(this.lit.Material, litColor, snap.HorizonFade);

            // A haze layer in the fog colour toward the moon fades the lit disc into the sky.
            float designHaze = Mathf.Max(Mathf.Clamp01(snap.SkyFogVisibility * 1.5f), 0.45f)
                * Mathf.Lerp(settings.DaytimeOpacity, 1f, snap.NightOpacity);
            // Haze alpha is (1 − designHaze) × HorizonFade, and designHaze never drops below 0.45
            // times the day–night factor. Example: fog visibility 0.2 gives max(0.3, 0.45) = 0.45;
            // with DaytimeOpacity 0.5 in full day this becomes 0.225, for a haze alpha of 0.775.
            SetLinearColor(this.haze.Material, FogColorAt(snap.MoonDir), (1f - designHaze) * snap.HorizonFade);

            // ----- unlit disc and earthshine -----
            float time = SkyGeometry.SmoothStep(0.05f, 0.28f, -snap.SunDir.y);
            // The ramp goes from 0 to 1 as the sun's y falls from −0.05 to −0.28, so the unlit
            // disc appears only after sunset, and in vanilla positioning it is never drawn.
            float skyDiscAlpha = settings.AstronomicalPosition ? time * snap.HorizonFade : 0f;
            SetLinearColor(this.skyDisc.Material,
                AirlightAt(snap.MoonDir, snap.SunDir, snap.SkyFogVisibility),
                skyDiscAlpha);
            float daylight = time;
            float daylightShare = settings.EarthshineVariation ? settings.DarkSideBrightness * (float)state.EarthshineFactor01 : settings.DarkSideBrightness;
            // In vanilla positioning the dark side also fades out as the illuminated fraction
            // drops from 0.08 to 0.01, so a nearly new moon shows no earthshine.
            if (!settings.AstronomicalPosition) daylightShare *= SkyGeometry.SmoothStep(0.01f, 0.08f, (float)state.IlluminatedFraction);
            var earthColor = new Color(0.55f, 0.62f, 0.75f) * 0.2f;
            earthColor = ApplyExtinction(earthColor, snap.MoonAltitudeDeg, settings.AtmosphericTint);
            // Alpha is fog × night ramp × clamp01(share × 8): DarkSideBrightness 0.1 with an
            // earthshine factor of 0.5 gives a share of 0.05 and a factor of 0.4.
            SetLinearColor(this.earthshine.Material, earthColor, fog * daylight * Mathf.Clamp01(daylightShare * 8f));

            // ----- solar eclipse: sun occluder in front of the lit sphere -----
            bool onSunSide = settings.Eclipses && state.SolarObscuration01 > 0.0
                             && Vector3.Dot(snap.SunDir, snap.EclipseMoonDir) > 0.95f;
            // The occluder shows only with eclipses enabled, some solar obscuration, and the
            // eclipse moon within about 18° of the sun (dot product above 0.95).
            if (onSunSide && !this.occluder.Object.activeSelf)
            {
                // Re-bake the occluder as soon as it reappears.
                this.nextOccluderRefresh = 0f;
            }
            this.occluder.Object.SetActive(onSunSide);
            if (onSunSide)
            {
                // Bakes at most every 0.05 s of unscaled time, so updates continue while the
                // game's time scale changes.
                if (Time.unscaledTime >= this.nextOccluderRefresh)
                {
                    this.textures.UpdateSunOccluder(snap.SunCenterOnDisc, snap.SunRadiusOnDisc);
                    this.nextOccluderRefresh = Time.unscaledTime + 0.05f;
                }
                var occluderColor = Color.white;
                // Alpha rises from 0 to 1 as the sun's y goes from −0.03 to 0.01, removing the
                // occluder once the sun has set.
                occluderColor.a = SkyGeometry.SmoothStep(-0.03f, 0.01f, snap.SunDir.y);
                this.occluder.Material.SetColor(ColorId, occluderColor);
            }

            // ----- total-eclipse corona -----
            float totality = onSunSide && settings.SolarCorona
                             ? SkyGeometry.SmoothStep(0.975f, 0.9995f, (float)snap.VisualSolarObscuration01)
                             : 0f;
            // Totality ramps from 0 at 97.5% visual obscuration to 1 at 99.95%; below 0.001 the
            // corona object is switched off rather than drawn transparent.
            this.corona.Object.SetActive(totality > 0.001f);
            if (totality > 0.001f)
            {
                // Half-width of four sun display radii, so the corona spans eight sun radii; it
                // sits just beyond the sun distance, rolled by the pole axis.
                float half = distance * Mathf.Tan(snap.SunRadiusDisplayDeg * Mathf.Deg2Rad) * 4f;
                Place(this.corona, origin + snap.SunDir * distance * 1.001f,
                    Quaternion.LookRotation(snap.SunDir, snap.PoleAxis), half);
                this.corona.Material.SetColor(ColorId, new Color(1f, 1f, 1f, 0.85f * totality));
            }
        }

        /// <summary>
        /// Rebakes the lit phase texture only when the quantised key differs from the last bake,
        /// and during an eclipse at most every 0.1 s.
        /// </summary>
        void UpdateLit(MoonSnapshot snap, bool eclipse, PluginSettings settings)
        {
            float phase = (float)snap.State.PhaseAngleDeg;
            float sunAngle = Mathf.Atan2(snap.SunDirection2D.y, snap.SunDirection2D.x) * Mathf.Rad2Deg;
            // Quantisation steps are phase 0.1°, sun position angle 0.5°, and shadow centre and
            // radii 0.01 disc radius; smaller changes reuse the last texture. Example: a phase of
            // 45.37° becomes 454.
            var key = new LitDiscKey
            {
                PhaseAngle = Mathf.RoundToInt(phase * 10f),
                SunPositionAngle = Mathf.RoundToInt(sunAngle * 2f),
                Eclipse = eclipse,
                ShadowX = Mathf.RoundToInt(snap.ShadowCenterOnDisc.x * 100f),
                ShadowY = Mathf.RoundToInt(snap.ShadowCenterOnDisc.y * 100f),
                UmbraRadius = Mathf.RoundToInt(snap.UmbraOnDisc * 100f),
                PenumbraRadius = Mathf.RoundToInt(snap.PenumbraOnDisc * 100f),
            };
            if (this.hasLitKey && key.Equals(this.lastLitKey))
            {
                return;
            }

            // During an eclipse the bake is throttled to one every 0.1 s.
            if (eclipse && this.hasLitKey && this.lastLitKey.Eclipse && Time.unscaledTime < this.nextEclipseRefresh)
            {
                // Only reached when both this frame and the last bake are eclipse frames, so
                // entering or leaving an eclipse bakes at once.
                return;
            }

            // The phase comes back from the rounded key (454 → 45.4°), while the sun direction and
            // shadow values are passed unrounded.
            this.litParameters.PhaseAngleDeg = key.PhaseAngle / 10f;
            this.litParameters.SunDirection2D = snap.SunDirection2D;
            this.litParameters.TerminatorSoftness = settings.ShadowSoftness;
            this.litParameters.Eclipse = eclipse;
            this.litParameters.ShadowCenter = snap.ShadowCenterOnDisc;
            this.litParameters.UmbraRadius = snap.UmbraOnDisc;
            this.litParameters.PenumbraRadius = snap.PenumbraOnDisc;
            this.litParameters.TotalityBrightness = settings.TotalityBrightness;
            this.textures.UpdateLit(this.litParameters);
            this.lastLitKey = key;
            this.hasLitKey = true;
            if (eclipse)
            {
                this.nextEclipseRefresh = Time.unscaledTime + 0.1f;
            }
        }

        public void Invalidate()
        {
            this.hasLitKey = false;
        }

        /// <summary>
        /// Returns a brightness per unit of lit area, capped at 1.15. The phase adds 0.026α +
        /// 4e-9α⁴ magnitudes, which become a flux ratio. That ratio is multiplied by the squared
        /// ratio of 384400 km to the moon distance, divided by the illuminated fraction (floored at
        /// 0.02), and raised to 0.2. Examples: α = 0 at 384400 km with full illumination gives 1; α
        /// = 90° gives 2.60 magnitudes, flux 0.091, then 0.182 after division, and about 0.71.
        /// </summary>
        static float SurfaceBrightness(LunarState state)
        {
            double alpha = state.PhaseAngleDeg;
            double phaseMagnitudeExtra = 0.026 * alpha + 4e-9 * Math.Pow(alpha, 4);
            double fluxRatio = Math.Pow(10d, -0.4 * phaseMagnitudeExtra);
            double distanceRatio = 384400d / state.MoonDistanceKm;
            double brightness = fluxRatio * distanceRatio * distanceRatio / Math.Max(0.02, state.IlluminatedFraction);
            return (float)Math.Min(1.15, Math.Pow(brightness, 0.20));
        }

        /// <summary>
        /// Dims red, green and blue by 0.1, 0.2 and 0.35 magnitudes per unit of extra air mass, so
        /// a low moon reddens. The sine s of the altitude (0 below the horizon) gives 1/(s +
        /// 0.025·e^(−11s)) − 1, times strength. Example at strength 1: at 30° the depth is about 1,
        /// giving factors 0.91, 0.83 and 0.72; at the horizon the depth is 39 and blue all but
        /// vanishes.
        /// </summary>
        static Color ApplyExtinction(Color color, float altitudeDeg, float strength)
        {
            if (strength <= 0f)
            {
                return color;
            }
            float airmass = Mathf.Max(0f, Mathf.Sin(altitudeDeg * Mathf.Deg2Rad));
            float ratio = 1f / (airmass + 0.025f * Mathf.Exp(-11f * airmass));
            float depth = Mathf.Max(0f, ratio - 1f) * strength;
            color.r *= Mathf.Pow(10f, -0.04f * depth);
            color.g *= Mathf.Pow(10f, -0.08f * depth);
            color.b *= Mathf.Pow(10f, -0.14f * depth);
            return color;
        }

        // Airlight behind the unlit disc: fog colour blended toward the sun fog colour by how close
        // the direction is to the sun, scaled down by fog visibility.
        static Color AirlightAt(Vector3 direction, Vector3 sunDir, float fogVisibility)
        {
            Color faint = RenderSettings.fogColor.linear;
            Color strong = faint;
            if (EnvMan.instance != null)
            {
                var sunFog = EnvMan.instance.GetSunFogColor().linear;
                // The sun fog colour is raised to the 2.2 power after linearisation; without
                // EnvMan both ends of the blend are the plain fog colour.
                strong = new Color(Mathf.Pow(sunFog.r, 2.2f), Mathf.Pow(sunFog.g, 2.2f), Mathf.Pow(sunFog.b, 2.2f));
            }
            float toward = Mathf.Clamp01(Vector3.Dot(direction, sunDir));
            return Color.Lerp(faint, strong, toward) * (1f - fogVisibility);
        }

        // Fog colour toward a direction: fog colour blended toward the sun fog colour by the
        // alignment with the global _SunDir shader vector.
        static Color FogColorAt(Vector3 direction)
        {
            var fogLinear = RenderSettings.fogColor.linear;
            var sunFog = EnvMan.instance != null ? EnvMan.instance.GetSunFogColor().linear : fogLinear;
            var sunColor = new Color(
                Mathf.Pow(sunFog.r, 2.2f), Mathf.Pow(sunFog.g, 2.2f), Mathf.Pow(sunFog.b, 2.2f));
            var scatteringLocation = Shader.GetGlobalVector("_SunDir");
            float mix = Mathf.Clamp01(Vector3.Dot(
                direction, new Vector3(scatteringLocation.x, scatteringLocation.y, scatteringLocation.z)));
            return Color.Lerp(fogLinear, sunColor, mix);
        }

        /// <summary>
        /// Callers pass linear colour and alpha separately; the colour goes to _Color in gamma
        /// space with its alpha replaced.
        /// </summary>
        static void SetLinearColor(Material material, Color linear, float alpha)
        {
            var c = linear.gamma;
            c.a = alpha;
            material.SetColor(ColorId, c);
        }

        static void Place(Part part, Vector3 position, Quaternion rotation, float halfSize)
        {
            var t = part.Object.transform;
            t.SetPositionAndRotation(position, rotation);
            t.localScale = new Vector3(halfSize * 2f, halfSize * 2f, 1f);
        }

        /// <summary>
        /// Each part owns a material instance, so colours can differ while the mesh is shared;
        /// shadows, probes and dynamic occlusion are off, and _Color starts white at alpha 0.
        /// </summary>
        Part CreatePart(string name, Shader shader, Texture texture, int queue)
        {
            var go = new GameObject("MoonPhases_" + name) { hideFlags = HideFlags.HideAndDontSave };
            go.transform.SetParent(this.root.transform, false);
            var filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = this.quad;
            var renderer = go.AddComponent<MeshRenderer>();
            var material = new Material(shader)
            {
                name = "MoonPhases_" + name,
                renderQueue = queue,
                hideFlags = HideFlags.HideAndDontSave,
            };
            material.SetTexture(MainTexId, texture);
            material.SetColor(ColorId, new Color(1f, 1f, 1f, 0f));
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            renderer.allowOcclusionWhenDynamic = false;
            return new Part { Object = go, Renderer = renderer, Material = material };
        }

        static Mesh BuildQuad()
        {
            var mesh = new Mesh { name = "MoonPhases_Quad", hideFlags = HideFlags.HideAndDontSave };
            mesh.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f),
            };
            mesh.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
            mesh.colors32 = new[]
            {
                new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255),
                new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255),
            };
            mesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Destroying the root removes the child objects, but the materials and the mesh are
        /// separate objects created here and are destroyed on their own; the textures object
        /// disposes its own resources.
        /// </summary>
        public void Dispose()
        {
            if (this.root != null)
            {
                UnityEngine.Object.Destroy(this.root);
            }
            foreach (var part in new[] { this.skyDisc, this.earthshine, this.lit, this.haze, this.occluder, this.corona })
            {
                if (part != null && part.Material != null)
                {
                    UnityEngine.Object.Destroy(part.Material);
                }
            }
            if (this.quad != null)
            {
                UnityEngine.Object.Destroy(this.quad);
            }
            this.textures.Dispose();
        }
    }
}
