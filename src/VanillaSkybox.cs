/*
 * Keeps one record per skybox material, keyed by instance ID, holding the moon size, texture,
 * colour, exposure, sun size and star brightness read when the material is first touched, plus a
 * flag for each property this class has changed. Observe refreshes the reported vanilla moon
 * radius, colour and fog heights for the current material. The Hide, Set and Apply methods write
 * to the material and set flags, and RestoreAll, RestoreTexture and Dispose write back only
 * flagged values. One 256-pixel fallback texture is shared by all materials and rebuilt only when
 * its key changes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MoonPhases
{
    /// <summary>
    /// Tracks skybox materials that draw the game's own moon (_MoonTex/_MoonSize), reads their moon
    /// size, colour and fog heights, and can hide or darken that moon, scale the sky exposure, or
    /// replace the moon texture with a phase-shaded fallback. Every change can be restored.
    /// </summary>
    internal sealed class VanillaSkybox
    {
        /// <summary>
        /// Entries survive restores, so values captured on first touch stay until Dispose clears
        /// the dictionary.
        /// </summary>
        readonly Dictionary<int, Original> originals = new Dictionary<int, Original>();

        public static readonly int MoonTexId = Shader.PropertyToID("_MoonTex");
        public static readonly int MoonSizeId = Shader.PropertyToID("_MoonSize");
        public static readonly int MoonTexScaleId = Shader.PropertyToID("_MoonTexScale");
        public static readonly int MoonColorId = Shader.PropertyToID("_MoonColor");
        public static readonly int ExposureId = Shader.PropertyToID("_Exposure");
        public static readonly int FogHeightMinId = Shader.PropertyToID("_FogHeightMin");
        public static readonly int FogHeightMaxId = Shader.PropertyToID("_FogHeightMax");
        public static readonly int SunSizeId = Shader.PropertyToID("_SunSize");
        public static readonly int StarBrightnessId = Shader.PropertyToID("_StarBrightness");

        /// <summary>
        /// Also used to hide the sun; for the moon, Track treats sizes at or below 0.0001 as unset,
        /// so this value is never captured as a restore size.
        /// </summary>
        const float HiddenMoonSize = 0.00001f;

        /// <summary>
        /// Created once and then refilled in place; its key starts at int.MinValue, so the first
        /// ApplyFallbackPhase always builds.
        /// </summary>
        Texture2D fallbackTexture;
        (int, float, float, float, float) fallbackKey = (int.MinValue, 0f, 0f, 0f, 0f);

        /// <summary>
        /// Instance ID of the last material passed to Observe, 0 at start; RestoreAll resets it, so
        /// the next Observe reads the material again.
        /// </summary>
        int observedId;
        bool observedCompatible;

        /// <summary>
        /// Defaults until a compatible material is observed; 2.5783103 is the 0.045 fallback size
        /// expressed in degrees.
        /// </summary>
        public float VanillaMoonRadiusDeg { get; private set; } = 2.5783103f;
        public Color VanillaMoonColor { get; private set; } = new Color(0.838f, 1.199f, 1.5f, 1f);
        public float FogHeightMin { get; private set; } = 0.05f;
        public float FogHeightMax { get; private set; } = 0.6f;

        public string Description { get; private set; } = "no material";

        public static bool IsCompatible(Material material)
        {
            return material != null && material.HasProperty(MoonTexId) && material.HasProperty(MoonSizeId);
        }

        /// <summary>
        /// For the same non-null material the cached result returns at once, so values are re-read
        /// only when the skybox material changes or after RestoreAll; a null material is rechecked
        /// on every call. Fog heights keep their previous values if the material lacks them.
        /// </summary>
        public bool Observe(Material material)
        {
            int id = material != null ? material.GetInstanceID() : 0;
            if (id == this.observedId && material != null)
            {
                return this.observedCompatible;
            }
            this.observedId = id;
            this.observedCompatible = IsCompatible(material);
            if (!this.observedCompatible)
            {
                this.Description = material == null
                    ? "no skybox"
                    : "'" + material.name + "' without _MoonTex/_MoonSize (" + material.shader?.name + ")";
                return false;
            }
            var original = this.Track(material);
            // _MoonSize is read as a radius in radians: 0.045 gives about 2.578°.
            this.VanillaMoonRadiusDeg = original.MoonSize * Mathf.Rad2Deg;
            this.VanillaMoonColor = original.MoonColor;
            if (material.HasProperty(FogHeightMinId) && material.HasProperty(FogHeightMaxId))
            {
                this.FogHeightMin = material.GetFloat(FogHeightMinId);
                this.FogHeightMax = material.GetFloat(FogHeightMaxId);
            }
            this.Description = string.Format("'{0}' shader={1} _MoonSize={2:0.####} _MoonColor={3} _Exposure={4:0.##} fog={5:0.##}..{6:0.##}",
                material.name, material.shader?.name, original.MoonSize, this.VanillaMoonColor, original.Exposure,
                this.FogHeightMin, this.FogHeightMax);
            return true;
        }

        /// <summary>
        /// Hiding sets HiddenMoonSize and the flag; showing restores the size only if flagged and
        /// puts back the colour changed by SetDarkDisc. Repeated hiding is harmless, since the
        /// restore size was captured on first touch.
        /// </summary>
        public void HideMoon(Material material, bool hide)
        {
            if (!IsCompatible(material))
            {
                return;
            }
            var original = this.Track(material);
            if (hide)
            {
                material.SetFloat(MoonSizeId, HiddenMoonSize);
                original.MoonHidden = true;
            }
            else if (original.MoonHidden)
            {
                material.SetFloat(MoonSizeId, original.MoonSize);
                original.MoonHidden = false;
            }
            if (!hide && original.ColorChanged && material.HasProperty(MoonColorId))
            {
                material.SetColor(MoonColorId, original.MoonColor);
                original.ColorChanged = false;
            }
        }

        /// <summary>
        /// Hides the skybox's own sun like HideMoon; showing restores it only when this class had
        /// hidden it.
        /// </summary>
        public void HideSun(Material material, bool hide)
        {
            if (material == null || !material.HasProperty(SunSizeId))
            {
                return;
            }
            var original = this.Track(material);
            if (hide)
            {
                material.SetFloat(SunSizeId, HiddenMoonSize);
                original.SunHidden = true;
            }
            else if (original.SunHidden)
            {
                material.SetFloat(SunSizeId, original.SunSize);
                original.SunHidden = false;
            }
        }

        // Scales the star brightness by a factor; a factor of (almost) one restores the original value.
        public void SetStarFactor(Material material, float factor)
        {
            if (material == null || !material.HasProperty(StarBrightnessId))
            {
                return;
            }
            var original = this.Track(material);
            ScaleTracked(material, StarBrightnessId, original.StarBrightness, ref original.StarsChanged, factor);
        }

        // Turns the game's moon into a black disc of the given radius (with a small floor).
        public void SetDarkDisc(Material material, float radiusRad)
        {
            if (!IsCompatible(material) || !material.HasProperty(MoonColorId))
            {
                return;
            }
            var original = this.Track(material);
            // Radii below 0.0002 are raised to it; setting MoonHidden and ColorChanged lets
            // HideMoon(false) and RestoreAll put back the original size and colour.
            material.SetFloat(MoonSizeId, Mathf.Max(radiusRad, 0.0002f));
            original.MoonHidden = true;
            material.SetColor(MoonColorId, Color.black);
            original.ColorChanged = true;
            // The original moon texture is put back under the black disc.
            if (original.TextureReplaced)
            {
                material.SetTexture(MoonTexId, original.MoonTexture);
                original.TextureReplaced = false;
            }
        }

        // Scales the sky exposure by a factor; a factor of (almost) one restores the original value.
        public void SetExposureFactor(Material material, float factor)
        {
            if (material == null || !material.HasProperty(ExposureId))
            {
                return;
            }
            var original = this.Track(material);
            ScaleTracked(material, ExposureId, original.Exposure, ref original.ExposureChanged, factor);
        }

        // Sets a float to its stored value times a factor. Values at or above 0.9999 are treated as
        // one and restore the stored value, if it had been changed.
        static void ScaleTracked(Material material, int id, float stored, ref bool changed, float factor)
        {
            // The factor always multiplies the captured value, not the current one, so repeated
            // calls do not compound: a stored exposure of 1.2 with factor 0.5 gives 0.6 every
            // time.
            if (factor >= 0.9999f)
            {
                if (changed)
                {
                    material.SetFloat(id, stored);
                    changed = false;
                }
                return;
            }
            material.SetFloat(id, stored * factor);
            changed = true;
        }

        // Replaces the game's moon texture with a phase-shaded fallback, rebuilt when the phase, the
        // disc size or a setting it is drawn with changes.
        public void ApplyFallbackPhase(Material material, LunarState state, PluginSettings settings)
        {
            if (!IsCompatible(material) || !material.HasProperty(MoonTexScaleId))
            {
                return;
            }
            var original = this.Track(material);
            // The squared moon size times _MoonTexScale; a size of 0.045 gives 0.002025 × scale.
            float uvRadius = original.MoonSize * original.MoonSize * material.GetFloat(MoonTexScaleId);
            // Phase rounded to 0.25° and signed by waxing, so 30.1° gives 120 while waxing and
            // −120 while waning; a change in radius, Brightness, ShadowSoftness or
            // DarkSideBrightness also forces a rebuild.
            var key = (Mathf.RoundToInt((float)state.PhaseAngleDeg * 4f) * (state.IsWaxing ? 1 : -1),
                uvRadius, settings.Brightness, settings.ShadowSoftness, settings.DarkSideBrightness);
            if (this.fallbackTexture == null || key != this.fallbackKey)
            {
                this.BuildFallback(uvRadius, state, settings);
                this.fallbackKey = key;
            }
            // Assigns only when the slot holds another texture; the flag is set either way, so
            // restores know to put the original back.
            if (material.GetTexture(MoonTexId) != this.fallbackTexture)
            {
                material.SetTexture(MoonTexId, this.fallbackTexture);
            }
            original.TextureReplaced = true;
        }

        /// <summary>
        /// Fills a 256×256 greyscale texture with a shaded sphere centred on the texture corners.
        /// UV values above 0.5 are shifted down by 1, so with repeat wrapping the disc stays
        /// continuous across the edges. Each coordinate is divided by the radius and clamped to ±1
        /// to give disc coordinates, and nz is the sphere's component facing the viewer.
        /// </summary>
        void BuildFallback(float uvRadius, LunarState state, PluginSettings settings)
        {
            const int n = 256;
            if (this.fallbackTexture == null)
            {
                // Named MoonPhases_*, so Track never captures it as a restore value.
                this.fallbackTexture = new Texture2D(n, n, TextureFormat.RGBA32, false, false)
                {
                    name = "MoonPhases_Fallback",
                    wrapMode = TextureWrapMode.Repeat,
                    filterMode = FilterMode.Bilinear,
                    hideFlags = HideFlags.HideAndDontSave,
                };
            }

            float phase = (float)state.PhaseAngleDeg * Mathf.Deg2Rad;
            // The sun lies on +u when WaxingOnRight matches the waxing state, and on −u otherwise;
            // its direction is (sin φ·side, cos φ), so φ = 0 lights the whole face and φ = 180°
            // puts the sun behind the disc.
            float side = settings.WaxingOnRight == state.IsWaxing ? 1f : -1f;
            float sunX = Mathf.Sin(phase) * side;
            float sunZ = Mathf.Cos(phase);
            float softness = settings.ShadowSoftness;
            float earthshine = settings.DarkSideBrightness * (float)state.EarthshineFactor01;
            var pixels = new Color32[n * n];
            // Floors the radius so the divisions below never divide by zero.
            float r = Mathf.Max(0.0001f, Mathf.Abs(uvRadius));
            for (int v = 0; v < n; v++)
            {
                float uvCoordinateV = (v + 0.5f) / n;
                float discV = Mathf.Clamp((uvCoordinateV <= 0.5f ? uvCoordinateV : uvCoordinateV - 1f) / r, -1f, 1f);
                for (int u = 0; u < n; u++)
                {
                    float uvCoordinateU = (u + 0.5f) / n;
                    float discU = Mathf.Clamp((uvCoordinateU <= 0.5f ? uvCoordinateU : uvCoordinateU - 1f) / r, -1f, 1f);
                    float nz = Mathf.Sqrt(Mathf.Max(0f, 1f - discU * discU - discV * discV));
                    float ndotl = discU * sunX + nz * sunZ;
                    // The terminator is softened over ±ShadowSoftness; cone darkens the lit side
                    // toward the terminator, and at the centre of a full moon it is 2 / 2.02 ≈
                    // 0.99.
                    float sunlit = SkyGeometry.SmoothStep(-softness, softness, ndotl);
                    float dawn = Mathf.Max(0f, ndotl);
                    float cone = dawn > 0f ? Mathf.Min(1f, 2f * dawn / (dawn + nz + 0.02f)) : 0f;
                    // Light blends from earthshine to 1: with earthshine 0.1 and Brightness 1, the
                    // dark side stores 26 and a full-moon centre stores about 253.
                    float light = Mathf.Lerp(earthshine, 1f, sunlit * Mathf.Pow(cone, 0.7f));
                    byte value = (byte)Mathf.Clamp(Mathf.RoundToInt(light * settings.Brightness * 255f), 0, 255);
                    pixels[v * n + u] = new Color32(value, value, value, 255);
                }
            }
            this.fallbackTexture.SetPixels32(pixels);
            this.fallbackTexture.Apply(false, false);
        }

        /// <summary>
        /// Writes back every flagged property on each tracked material still alive, clears all
        /// flags and resets observedId; entries stay in the dictionary.
        /// </summary>
        public void RestoreAll()
        {
            foreach (var original in this.originals.Values)
            {
                var material = original.Material;
                if (material == null)
                {
                    continue;
                }
                if (original.MoonHidden)
                {
                    material.SetFloat(MoonSizeId, original.MoonSize);
                }
                if (original.TextureReplaced)
                {
                    material.SetTexture(MoonTexId, original.MoonTexture);
                }
                if (original.ExposureChanged)
                {
                    material.SetFloat(ExposureId, original.Exposure);
                }
                if (original.ColorChanged && material.HasProperty(MoonColorId))
                {
                    material.SetColor(MoonColorId, original.MoonColor);
                }
                if (original.SunHidden)
                {
                    material.SetFloat(SunSizeId, original.SunSize);
                }
                if (original.StarsChanged)
                {
                    material.SetFloat(StarBrightnessId, original.StarBrightness);
                }
                original.MoonHidden = original.TextureReplaced = original.ExposureChanged = original.ColorChanged = false;
                original.SunHidden = original.StarsChanged = false;
            }
            this.observedId = 0;
        }

        /// <summary>
        /// Only replaced moon textures are put back; size, colour, exposure, sun and stars are left
        /// as they are.
        /// </summary>
        public void RestoreTexture()
        {
            foreach (var original in this.originals.Values)
            {
                if (original.TextureReplaced && original.Material != null)
                {
                    original.Material.SetTexture(MoonTexId, original.MoonTexture);
                    original.TextureReplaced = false;
                }
            }
        }

        /// <summary>
        /// Restores before clearing, because RestoreAll needs the records; the fallback texture is
        /// destroyed last.
        /// </summary>
        public void Dispose()
        {
            this.RestoreAll();
            this.originals.Clear();
            if (this.fallbackTexture != null)
            {
                Object.Destroy(this.fallbackTexture);
                this.fallbackTexture = null;
            }
        }

        /// <summary>
        /// Creates a record on first use, or again if the stored material has been destroyed,
        /// reading current values and using defaults for missing properties.
        /// </summary>
        Original Track(Material material)
        {
            int id = material.GetInstanceID();
            Original original;
            if (!this.originals.TryGetValue(id, out original) || original.Material == null)
            {
                original = new Original
                {
                    Material = material,
                    MoonSize = material.GetFloat(MoonSizeId),
                    MoonTexture = material.GetTexture(MoonTexId),
                    Exposure = material.HasProperty(ExposureId) ? material.GetFloat(ExposureId) : 1f,
                    SunSize = material.HasProperty(SunSizeId) ? material.GetFloat(SunSizeId) : 0f,
                    StarBrightness = material.HasProperty(StarBrightnessId) ? material.GetFloat(StarBrightnessId) : 1f,
                    MoonColor = material.HasProperty(MoonColorId)
                        ? material.GetColor(MoonColorId)
                        : new Color(0.838f, 1.199f, 1.5f, 1f),
                };
                // Near-black colours and sizes at or below 0.0001 are replaced with defaults, so a
                // black or hidden moon is never stored as the value to restore.
                if (original.MoonColor.maxColorComponent < 0.001f)
                {
                    original.MoonColor = new Color(0.838f, 1.199f, 1.5f, 1f);
                }
                if (original.MoonSize <= 0.0001f)
                {
                    original.MoonSize = 0.045f;
                }
                // Never capture our own placeholder as the restore value.
                if (original.MoonTexture != null && original.MoonTexture.name.StartsWith("MoonPhases_"))
                {
                    original.MoonTexture = null;
                }
                this.originals[id] = original;
            }
            return original;
        }

        /// <summary>
        /// Captured values for one material and one changed flag per property; the flags decide
        /// what the restore methods write back.
        /// </summary>
        sealed class Original
        {
            public Material Material;
            public float MoonSize;
            public Texture MoonTexture;
            public Color MoonColor;
            public bool ColorChanged;
            public float Exposure;
            public bool MoonHidden;
            public bool TextureReplaced;
            public bool ExposureChanged;
            public float SunSize;
            public bool SunHidden;
            public float StarBrightness;
            public bool StarsChanged;
        }
    }
}
