using System;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;

namespace MoonPhases;

/// <summary>
/// The Moon, drawn entirely on the graphics card.
///
/// <para>
/// The lunar maps are uploaded once as textures and the disc is drawn with one
/// material whose parameters are set per frame.
/// </para>
///
/// <para>
/// If construction fails, <see cref="TryCreate"/> returns null with a reason.
/// </para>
/// </summary>
internal sealed class GpuMoonDisc : IDisposable
{
    private const string ShaderName = "Hidden/MoonPhases/MoonDisc";

    /// <summary>
    /// Property IDs are looked up once, so SetFrame's per-frame writes skip the string hashing.
    /// </summary>
    private static readonly int AlbedoTexId = Shader.PropertyToID("_AlbedoTex");
    private static readonly int HeightTexId = Shader.PropertyToID("_HeightTex");
    private static readonly int HapkeTexId = Shader.PropertyToID("_HapkeTex");
    private static readonly int EclipseLutId = Shader.PropertyToID("_EclipseLut");

    private static readonly int SunDiscId = Shader.PropertyToID("_SunDisc");
    private static readonly int SunBodyId = Shader.PropertyToID("_SunBody");
    private static readonly int BodyXId = Shader.PropertyToID("_BodyX");
    private static readonly int BodyYId = Shader.PropertyToID("_BodyY");
    private static readonly int BodyZId = Shader.PropertyToID("_BodyZ");
    private static readonly int ToneId = Shader.PropertyToID("_Tone");
    private static readonly int EarthId = Shader.PropertyToID("_Earth");
    private static readonly int SurfaceId = Shader.PropertyToID("_Surface");
    private static readonly int EclipseId = Shader.PropertyToID("_Eclipse");
    private static readonly int ReliefId = Shader.PropertyToID("_Relief");
    private static readonly int AdaptedWhiteId = Shader.PropertyToID("_AdaptedWhite");
    private static readonly int TintId = Shader.PropertyToID("_Tint");

    private Texture2D albedo;
    private Texture2D elevation;
    private Texture2D hapke;
    private Texture2D eclipseLut;
    /// <summary>
    /// This holds the optics last baked into eclipseLut and is compared by reference in SetFrame.
    /// </summary>
    private EclipseOptics lutOptics;
    private readonly float longitudeOffset;
    private readonly float relief;
    private readonly float maxHeight;
    private readonly bool hasHeight;
    private readonly bool hasHapke;

    public Material Material { get; private set; }
    public string Description { get; }

    private GpuMoonDisc(Shader shader, LunarSurface maps, float longitudeOffset, float relief)
    {
        this.longitudeOffset = longitudeOffset;
        this.relief = relief;
        this.hasHeight = maps.HasHeight;
        this.hasHapke = maps.HasHapke;
        this.maxHeight = maps.MaxHeightM;

        var clock = Stopwatch.StartNew();
        try
        {
            this.albedo = BuildAlbedo(maps);
            // Placeholders keep every sampler bound when a map is absent; the Relief flags record
            // which maps are real.
            this.elevation = hasHeight ? BuildElevation(maps) : Placeholder(TextureFormat.RFloat);
            this.hapke = hasHapke ? BuildHapke(maps) : Placeholder(TextureFormat.RGBAFloat);
            // One texel per profile bin, as UploadEclipse fills them.
            this.eclipseLut = new Texture2D(EclipseOptics.ProfileBins, 1, TextureFormat.RGBAFloat, mipChain: false, linear: true)
            {
                name = "MoonPhases_EclipseLut",
            };
            // Bilinear filtering interpolates between profile samples, and Clamp holds the end values
            // instead of wrapping.
            eclipseLut.filterMode = FilterMode.Bilinear;
            eclipseLut.wrapMode = TextureWrapMode.Clamp;
            eclipseLut.hideFlags = HideFlags.HideAndDontSave;

            this.Material = new Material(shader)
            {
                name = "MoonPhases_GpuDisc",
                hideFlags = HideFlags.HideAndDontSave,
            };
            Material.SetTexture(AlbedoTexId, albedo);
            Material.SetTexture(HeightTexId, elevation);
            Material.SetTexture(HapkeTexId, hapke);
            Material.SetTexture(EclipseLutId, eclipseLut);
            // x is the maximum height in metres; y and z mark whether real elevation and Hapke maps
            // are bound instead of placeholders.
            Material.SetVector(ReliefId, new Vector4(maxHeight, hasHeight ? 1f : 0f, hasHapke ? 1f : 0f, 0f));
            // Starts as the identity tint with zero alpha.
            Material.SetVector(TintId, new Vector4(1f, 1f, 1f, 0f));
        }
        catch
        {
            // Textures already built are destroyed before TryCreate reports the error.
            Dispose();
            throw;
        }

        this.Description = $"GPU disc ({albedo.width}x{albedo.height} albedo, "
            + (hasHeight ? $"{elevation.width}x{elevation.height} elevation" : "no elevation")
            + $", {SystemInfo.graphicsDeviceType}, uploaded in {clock.ElapsedMilliseconds} ms)";
    }

    /// <summary>Builds the disc, or returns null with a reason — never throws.</summary>
    public static GpuMoonDisc TryCreate(LunarSurface maps, float longitudeOffset, float relief, string folder, out string reason)
    {
        reason = null;
        // Albedo is the one map always built, so without it there is nothing to draw.
        if (maps == null || !maps.HasAlbedo)
        {
            reason = "the lunar maps are not loaded";
            return null;
        }

        // On failure ShaderBundle fills reason through the out parameter.
        Shader shader = ShaderBundle.Get(folder, ShaderName, out reason);
        if (shader == null)
        {
            return null;
        }

        // R16, RFloat and RGBAFloat are not supported by every graphics card, so
        // they are checked here before any texture is built.
        if (!SystemInfo.SupportsTextureFormat(TextureFormat.R16)
            || !SystemInfo.SupportsTextureFormat(TextureFormat.RFloat)
            || !SystemInfo.SupportsTextureFormat(TextureFormat.RGBAFloat))
        {
            reason = "the graphics card lacks a texture format the shader needs";
            return null;
        }

        // Texture allocation or upload errors in the constructor become a reason instead of an
        // exception.
        try
        {
            return new GpuMoonDisc(shader, maps, longitudeOffset, relief);
        }
        catch (Exception error)
        {
            reason = error.Message;
            return null;
        }
    }

    /// <summary>True when these textures were built for this longitude/relief pair.</summary>
    public bool Matches(float longitudeOffset, float relief)
    {
        // Approximately makes tiny float differences in the settings count as equal.
        return Mathf.Approximately(this.longitudeOffset, longitudeOffset)
            && Mathf.Approximately(this.relief, relief);
    }

    /// <summary>
    /// Positions the disc for the coming frame. Cheap — a dozen vector writes — so
    /// it is safe to call from <c>Update</c> and leave it standing for
    /// <c>OnGUI</c>'s several repaints.
    /// </summary>
    public void SetFrame(DiscLighting light, double librationLonDeg, double librationLatDeg,
        double adaptation, Color tint, float alpha)
    {
        double coslat = Math.Cos(librationLatDeg * Math.PI / 180d);
        double sinlat = Math.Sin(librationLatDeg * Math.PI / 180d);
        double coslon = Math.Cos(librationLonDeg * Math.PI / 180d);
        double sinlon = Math.Sin(librationLonDeg * Math.PI / 180d);

        // The viewing frame rotated by the libration.
        var xAxis = new Vector3((float)coslon, (float)(sinlon * sinlat), (float)(sinlon * coslat));
        var yAxis = new Vector3(0f, (float)coslat, (float)(-sinlat));
        var zAxis = new Vector3((float)(-sinlon), (float)(coslon * sinlat), (float)(coslon * coslat));

        // The Sun's direction expressed in that frame.
        var sun = new Vector3((float)light.SunX, (float)light.SunY, (float)light.SunZ);
        // Dotting with each axis expresses the Sun direction in the rotated body frame.
        var sunBody = new Vector3(
            Vector3.Dot(xAxis, sun), Vector3.Dot(yAxis, sun), Vector3.Dot(zAxis, sun));

        var toneValue = new Vector4(
            (float)light.ToneExponent,
            (float)Math.Max(1e-6, adaptation),
            (float)MoonDisc.FullMoonReference,
            MoonDisc.StoredScale);
        var earth = light.EarthshineColor;
        var earthValue = new Vector4((float)earth.R, (float)earth.G, (float)earth.B,
            (float)Math.Max(0d, light.Earthshine));

        bool eclipsed = light.Eclipse != null;
        // A new EclipseOptics instance triggers a re-bake and the one already baked never does.
        // lutOptics is kept when the eclipse ends, so the same optics returning is not re-baked.
        if (eclipsed && !ReferenceEquals(light.Eclipse, lutOptics))
        {
            UploadEclipse(light.Eclipse);
        }
        var eclipseValue = new Vector4(
            (float)light.ShadowX,
            (float)light.ShadowY,
            eclipsed ? 1f : 0f,
            eclipsed ? (float)light.Eclipse.MaxRadiusKm : 1f);

        var white = MoonDisc.AdaptedWhite;
        Material.SetVector(SunDiscId, new Vector4(sun.x, sun.y, sun.z, (float)light.PhaseAngleRad));
        Material.SetVector(SunBodyId, sunBody);
        Material.SetVector(BodyXId, xAxis);
        Material.SetVector(BodyYId, yAxis);
        Material.SetVector(BodyZId, zAxis);
        Material.SetVector(ToneId, toneValue);
        Material.SetVector(EarthId, earthValue);
        Material.SetVector(SurfaceId,
            new Vector4((float)light.DarkSideOpacity, light.Shadows ? 1f : 0f, relief, longitudeOffset));
        Material.SetVector(EclipseId, eclipseValue);
        Material.SetVector(AdaptedWhiteId, new Vector4((float)white.R, (float)white.G, (float)white.B, 1f));
        Material.SetVector(TintId, new Vector4(tint.r, tint.g, tint.b, alpha));
    }

    /// <summary>Re-bakes the eclipse lookup from these optics.</summary>
    private void UploadEclipse(EclipseOptics optics)
    {
        this.lutOptics = optics;
        // SetPixels needs exactly width × height colours: one per profile bin.
        var pixels = new Color[EclipseOptics.ProfileBins];
        for (int i = 0; i < pixels.Length; i++)
        {
            Rgb sample = optics.Profile(i);
            pixels[i] = new Color((float)sample.R, (float)sample.G, (float)sample.B, 1f);
        }
        eclipseLut.SetPixels(pixels);
        // The texture stays readable, because later re-bakes call SetPixels on it again.
        eclipseLut.Apply(updateMipmaps: false, makeNoLongerReadable: false);
    }

    // ------------------------------------------------------------------- uploads

    private static Texture2D BuildAlbedo(LunarSurface maps)
    {
        // Levels reach ~0.8, so they are divided by that to use the full range of
        // the 16-bit UNorm texture.
        int w = maps.AlbedoWidth, h = maps.AlbedoHeight;
        var level = new float[w * h];
        for (int i = 0; i < level.Length; i++)
        {
            // A level of 0.8 becomes 1.0, and anything above clamps to 65535 below. For example,
            // 0.2 becomes 0.25, which is stored as 16384.
            level[i] = maps.AlbedoAt(i) / 0.8f;
        }
        var texture = NewMap("MoonPhases_Albedo", w, h, TextureFormat.R16);
        UploadChain(texture, level, w, h, values =>
        {
            // UNorm: the float is scaled to 0..65535 by the integer conversion.
            var quantised = new ushort[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                quantised[i] = (ushort)Mathf.Clamp(Mathf.RoundToInt(values[i] * 65535f), 0, 65535);
            }
            return quantised;
        });
        return texture;
    }

    private static Texture2D BuildElevation(LunarSurface maps)
    {
        // Heights are uploaded in metres at full float precision.
        int w = maps.HeightWidth, h = maps.HeightHeight;
        var level = new float[w * h];
        for (int i = 0; i < level.Length; i++)
        {
            level[i] = maps.HeightAt(i);
        }
        var texture = NewMap("MoonPhases_Elevation", w, h, TextureFormat.RFloat);
        // RFloat takes the floats as they are, so no conversion is needed.
        UploadChain(texture, level, w, h, values => values);
        return texture;
    }

    private static Texture2D BuildHapke(LunarSurface maps)
    {
        // Four parameters per texel, one per channel.
        int w = maps.HapkeWidth, h = maps.HapkeHeight;
        // Parameters are interleaved per texel, with parameter i in channel i, matching the
        // RGBAFloat layout that SetPixelData expects.
        var level = new float[w * h * 4];
        for (int p = 0; p < w * h; p++)
        {
            for (int i = 0; i < 4; i++)
            {
                level[p * 4 + i] = maps.HapkeAt(i, p);
            }
        }

        // A single level means the parameters are never averaged into mips, only bilinearly
        // filtered.
        var texture = new Texture2D(w, h, TextureFormat.RGBAFloat, mipChain: false, linear: true)
        {
            name = "MoonPhases_Hapke",
        };
        texture.filterMode = FilterMode.Bilinear;
        // U wraps, so the seam blends across, while V clamps, so the top and bottom rows never
        // mix.
        texture.wrapModeU = TextureWrapMode.Repeat;
        texture.wrapModeV = TextureWrapMode.Clamp;
        texture.hideFlags = HideFlags.HideAndDontSave;
        texture.SetPixelData(level, 0);
        texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        return texture;
    }

    private static Texture2D NewMap(string name, int w, int h, TextureFormat format)
    {
        // UploadChain fills every level of this chain itself.
        var texture = new Texture2D(w, h, format, mipChain: true, linear: true) { name = name };
        texture.filterMode = FilterMode.Trilinear;
        texture.wrapModeU = TextureWrapMode.Repeat;
        texture.wrapModeV = TextureWrapMode.Clamp;
        texture.anisoLevel = 1;
        texture.hideFlags = HideFlags.HideAndDontSave;
        return texture;
    }

    /// <summary>
    /// Fills the full mip chain by 2×2 averaging and uploads it, leaving the
    /// texture no longer readable from the CPU.
    /// </summary>
    private static void UploadChain<T>(Texture2D texture, float[] level, int w, int h,
        Func<float[], T[]> convert) where T : struct
    {
        // mipmapCount includes level 0, and the break skips building a level past the last one.
        for (int mip = 0; mip < texture.mipmapCount; mip++)
        {
            // convert runs on each level's floats, so albedo is averaged before it is quantised.
            texture.SetPixelData(convert(level), mip);
            if (mip == texture.mipmapCount - 1)
            {
                break;
            }
            // Sizes halve rounding down with a floor of 1, matching the texture's own mip sizes.
            // For example, 5×3 becomes 2×1 and then 1×1.
            int nw = Math.Max(1, w / 2), nh = Math.Max(1, h / 2);
            var next = new float[nw * nh];
            for (int y = 0; y < nh; y++)
            {
                // Each output texel averages the up-to-2×2 block it covers; the
                // indices are clamped so an odd size does not read past the edge.
                int y0 = Math.Min(h - 1, y * 2), y1 = Math.Min(h - 1, y * 2 + 1);
                for (int x = 0; x < nw; x++)
                {
                    // When a side is 1, x1 or y1 clamps to 0 and that texel is counted twice,
                    // keeping the 0.25 weighting correct.
                    int x0 = Math.Min(w - 1, x * 2), x1 = Math.Min(w - 1, x * 2 + 1);
                    next[y * nw + x] = 0.25f *
                        (level[y0 * w + x0] + level[y0 * w + x1] + level[y1 * w + x0] + level[y1 * w + x1]);
                }
            }
            level = next;
            w = nw;
            h = nh;
        }
        // updateMipmaps is false so the computed levels are not replaced.
        texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
    }

    private static Texture2D Placeholder(TextureFormat format)
    {
        // Bound in place of a missing map; a 1×1 black texture satisfies the
        // sampler declaration.
        var texture = new Texture2D(1, 1, format, false, true)
        {
            hideFlags = HideFlags.HideAndDontSave,
        };
        texture.SetPixels(new[] { Color.black });
        texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        return texture;
    }

    // ---------------------------------------------------------------- lifetime

    public void Dispose()
    {
        // Unity's null test also skips objects that were already destroyed.
        foreach (var thing in new UnityEngine.Object[] { Material, albedo, elevation, hapke, eclipseLut })
        {
            if (thing != null)
            {
                UnityEngine.Object.Destroy(thing);
            }
        }
        // Cleared so a second Dispose finds nothing to destroy.
        this.Material = null;
        this.albedo = this.elevation = this.hapke = this.eclipseLut = null;
    }
}
