/*
 * Checks the lunar model, eclipse visuals, surface map loading, disc baking and sky geometry
 * directly, all from one default LunarSettings. Times are given in days, and helpers find moments
 * by bisection: on elongation for new, quarter and full Moons, and on Moon altitude for moonset.
 * This avoids hard-coding any instant. Map tests write throwaway gzip files under the temp folder.
 * Geometry tests build snapshots through SkyGeometry.Build with fixed arguments and switch one
 * PluginSettings flag at a time, comparing results with and without it.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace MoonPhases.Tests;
// The rules the plug-in rests on, checked on the model classes directly.
public class ModelTests {
    static readonly LunarSettings Lunar = new LunarSettings();
    static double P => Lunar.SynodicPeriodDays;
    static LunarState At(double astro) => LunarModel.Calculate(astro, Lunar);

    // Instant in [a, b] where the elongation crosses target (it grows with time).
    static double WhenElongation(double a, double b, double target) {
        // Needs exactly one upward crossing of target inside [a, b]; each pass halves the bracket,
        // so 50 passes leave a 2-day bracket about 2e-15 days wide.
        for (int i = 0; i < 50; i++) {
            double m = (a + b) / 2;
            if (LunarModel.Wrap180(At(m).ElongationDeg - target) < 0) a = m; else b = m;
        }
        return (a + b) / 2;
    }

    [Fact]
    public void SynodicMonthCyclesThePhases() {
        // The bracket assumes a new Moon lies within a day of 200 * P; the assertions that follow
        // confirm that one was found.
        double newMoon = WhenElongation(200 * P - 1, 200 * P + 1, 0);
        Assert.True(At(newMoon).IlluminatedFraction < 0.01);
        Assert.True(Math.Abs(At(newMoon + P).SignedElongationDeg) < 6);   // new again a month later
        LunarState full = At(newMoon + P / 2);
        Assert.True(Math.Abs(full.ElongationDeg - 180) < 6);   // full half a month on
        Assert.True(full.IlluminatedFraction > 0.98);
        // The window 5 to 10 days after new Moon is meant to hold the first quarter, where
        // elongation passes 90.
        double quarter = WhenElongation(newMoon + 5, newMoon + 10, 90);
        Assert.Equal(0.5, At(quarter).IlluminatedFraction, 6);   // 90 deg lights half
        Assert.True(At(newMoon + P / 4).IsWaxing);
        Assert.False(At(newMoon + 3 * P / 4).IsWaxing);
    }

    [Fact]
    public void EclipsesHappenOnlyNearNewAndFullMoon() {
        int solar = 0, lunar = 0;
        // Steps of 0.05 day over 3650 days test 73,000 instants; the 3-degree limits allow for
        // eclipses some hours from exact syzygy.
        for (double t = 7000; t < 7000 + 3650; t += 0.05) {
            LunarState s = At(t);
            if (s.SolarEclipse != EclipseKind.None) { solar++; Assert.True(Math.Abs(s.SignedElongationDeg) < 3); }
            if (s.LunarEclipse != EclipseKind.None) { lunar++; Assert.True(Math.Abs(s.ElongationDeg - 180) < 3); }
        }
        // Both counts must be positive, or the elongation checks above would have passed without
        // testing anything.
        Assert.True(solar > 0 && lunar > 0);
    }

    [Fact]
    public void FindEclipsesListsThemInOrderAtTheirSyzygies() {
        double from = 7000.3;
        var events = LunarModel.FindEclipses(from, 36, Lunar);
        Assert.True(events.Any(e => e.IsSolar) && events.Any(e => !e.IsSolar));
        for (int i = 0; i < events.Count; i++) {
            EclipseEvent e = events[i];
            Assert.True(e.MaximumDays >= from && (i == 0 || e.MaximumDays > events[i - 1].MaximumDays));
            LunarState s = At(e.MaximumDays);
            Assert.True(e.IsSolar ? Math.Abs(s.SignedElongationDeg) < 2 : Math.Abs(s.ElongationDeg - 180) < 2);
            double[] contacts = { e.PenumbralStartDays, e.PartialStartDays, e.CentralStartDays, e.MaximumDays,
                e.CentralEndDays, e.PartialEndDays, e.PenumbralEndDays };
            // Equal neighbouring contacts pass, because sorting leaves them in place; only a
            // contact out of order fails.
            Assert.Equal(contacts.OrderBy(c => c), contacts);
        }
    }

    static LunarState SolarAt(double separation) {   // a Moon big enough for totality
        const double sun = 0.26656, moon = 0.275;
        // Built by hand rather than from the model, so the separation is exact. At 0.02 the
        // magnitude is (0.26656 + 0.275 - 0.02) / 0.53312, about 0.978, and the peak is about
        // 1.016.
        return new LunarState {
            SunAngularRadiusDeg = sun, ObserverMoonRadiusDeg = moon, SolarSeparationDeg = separation,
            SolarMagnitude = Math.Max(0, (sun + moon - separation) / (2 * sun)),
            SolarPeakMagnitude = (sun + moon) / (2 * sun),
            SolarObscuration01 = LunarModel.CircleOverlapArea(sun, moon, separation) / (Math.PI * sun * sun),
        };
    }

    [Fact]
    public void VisualSeparationStretchesOnlyTheNearMaximumPhase() {
        // drawn is 0.0125 * 15 / 2 = 0.09375.
        const double rate = 0.0125, seconds = 15, drawn = rate * seconds / 2;
        LunarState near = SolarAt(0.02);
        double visual = EclipseVisuals.VisualSeparation(near, rate, seconds);
        // Near maximum the drawn separation must fall below half the true one. That is far enough
        // for the discs, partial at 0.02, to be shown total.
        Assert.True(visual < near.SolarSeparationDeg / 2);
        Assert.True(EclipseVisuals.ObscurationAtSeparation(near, near.SolarSeparationDeg) < 1);
        Assert.Equal(1.0, EclipseVisuals.ObscurationAtSeparation(near, visual), 9);   // drawn as total
        // With zero seconds nothing is stretched, so the true separation comes back unchanged.
        Assert.Equal(near.SolarSeparationDeg, EclipseVisuals.VisualSeparation(near, rate, 0));
        LunarState far = SolarAt(0.35);
        // Far from maximum the shift must stay under 0.25 * 0.09375 * 2 * 0.26656, about 0.0125
        // degrees.
        Assert.True(Math.Abs(EclipseVisuals.VisualSeparation(far, rate, seconds) - far.SolarSeparationDeg)
            < 0.25 * drawn * 2 * far.SunAngularRadiusDeg);
        Assert.Equal(0.0, EclipseVisuals.ObscurationAtSeparation(far, 0.6));   // discs apart: radii sum 0.54
    }

    // Writes each map as gzip of tag, int32 width, int32 height (little-endian), then cells of byte 255.
    static string MapFolder(params (string file, string tag, int w, int h, int cells)[] maps) {
        string dir = Path.Combine(Path.GetTempPath(), "mp-maps-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        foreach (var m in maps) {
            using (var gz = new GZipStream(File.Create(Path.Combine(dir, m.file)), CompressionMode.Compress))
            using (var w = new BinaryWriter(gz)) {
                w.Write(Encoding.ASCII.GetBytes(m.tag)); w.Write(m.w); w.Write(m.h);
                w.Write(Enumerable.Repeat((byte)255, m.cells).ToArray());
            }
        }
        return dir;
    }

    [Fact]
    public void GoodAlbedoMapLoads() {
        LunarSurface s = LunarSurface.Load(MapFolder((LunarSurface.AlbedoFile, "ALB1", 4, 2, 8)), out string note);
        Assert.True(s != null && note == null);
        Assert.Contains("albedo 4x2", s.Description);
        Assert.Equal(0.8f, s.SingleScatteringAlbedo(10, 20), 5);   // byte 255 is albedo 0.8
    }

    [Theory]
    [InlineData("moon_albedo.bin.gz", "XXX1", 8, "unexpected header")]
    [InlineData("moon_height.bin.gz", "HGT1", 8, "moon_height.bin.gz: size 4x2 does not match")]   // optional map, drops all
    public void BadMapGivesNullWithANote(string file, string tag, int cells, string expected) {
        // A bad albedo map is written alone. Any other bad map is written beside a valid albedo
        // map, so the failure can only come from that map.
        string dir = file == LunarSurface.AlbedoFile ? MapFolder((file, tag, 4, 2, cells))
            : MapFolder((LunarSurface.AlbedoFile, "ALB1", 4, 2, 8), (file, tag, 4, 2, cells));
        Assert.Null(LunarSurface.Load(dir, out string note));
        Assert.Contains(expected, note);
    }

    [Fact]
    public void BakeLightsTheSideTowardTheSun() {
        const int size = 64;
        var disc = new MoonDisc(size, null, 0, 0, (x, y, z) => 1);
        disc.BuildSurface(0, 0);
        // A quarter Moon with the Sun toward +x, as SkyMoonRenderer.RequestBake fills it for phase 90 deg.
        var light = new DiscLighting { SunX = 1, SunY = 0, SunZ = 0, PhaseAngleRad = Math.PI / 2 };
        var rgba = new byte[size * size * 4];
        disc.Bake(light, rgba);
        double sunSide = 0, farSide = 0;
        for (int i = 0; i < size * size; i++)
            if (i % size >= size / 2) sunSide += rgba[i * 4 + 1]; else farSide += rgba[i * 4 + 1];
        Assert.True(sunSide > 20 * (size * size / 2));   // mean green above 20 of 255
        // With size 64 the lit half needs a green sum above 40960, so the dark half must stay
        // below at least 2048.
        Assert.True(farSide < sunSide / 20);
    }

    /// <summary>
    /// Every effect is off unless asked for, and scales and gamma are 1, so only the flag under
    /// test changes the result.
    /// </summary>
    static PluginSettings Sky(bool astro = true, bool parallax = false, bool refraction = false, bool extinction = false) =>
        new PluginSettings {
            MoonSizeScale = 1, SolarDiscScale = 1, MoonlightGamma = 1, AstronomicalPosition = astro,
            Parallax = parallax, Refraction = refraction, AtmosphericExtinction = extinction,
        };

    /// <summary>
    /// Every snapshot gets the same fixed arguments plus the state's own solar separation.
    /// Snapshots therefore differ only in state, day fraction and settings.
    /// </summary>
    static MoonSnapshot Build(LunarState s, float dayFraction, PluginSettings p) =>
        SkyGeometry.Build(s, 60f, dayFraction, 2.5783103f, 0.05f, 0.6f, p, s.SolarSeparationDeg);

    /// <summary>
    /// Recomputed on each use, one first quarter 200 months in and one full Moon about 207.5 months
    /// in.
    /// </summary>
    static LunarState Quarter => At(WhenElongation(200 * P + 5, 200 * P + 10, 90));
    static LunarState FullMoon => At(WhenElongation(207 * P + P / 2 - 2, 207 * P + P / 2 + 2, 180));

    // Day fraction at which the true (unrefracted) Moon sets.
    static float MoonSet(LunarState s) {
        // Precondition: the Moon is up just after day fraction 0, as it is for the full Moon used
        // here. The search steps 0.01 until the Moon is down, then halves that 0.01 bracket 30
        // times.
        float a = 0;
        while (Build(s, a + 0.01f, Sky()).MoonAltitudeDeg > 0) a += 0.01f;
        float b = a + 0.01f;
        for (int i = 0; i < 30; i++) {
            float m = (a + b) / 2;
            if (Build(s, m, Sky()).MoonAltitudeDeg > 0) a = m; else b = m;
        }
        return (a + b) / 2;
    }

    [Fact]
    public void ParallaxLowersTheAstronomicalMoon() {
        LunarState quarter = Quarter;   // away from new Moon
        MoonSnapshot off = Build(quarter, 0.6f, Sky()), on = Build(quarter, 0.6f, Sky(parallax: true));
        Assert.True(off.MoonAltitudeDeg > 10);
        // Parallax shrinks with the cosine of altitude: sin p = R / d * cos(alt), taken at the
        // altitude without parallax and compared to two decimals.
        double expected = Math.Asin(LunarModel.PlanetRadiusKm / quarter.MoonDistanceKm
            * Math.Cos(off.MoonAltitudeDeg * Math.PI / 180)) * 180 / Math.PI;
        Assert.Equal(expected, off.MoonAltitudeDeg - on.MoonAltitudeDeg, 2);
        Assert.Equal(Build(quarter, 0.6f, Sky(astro: false)).MoonAltitudeDeg,
            Build(quarter, 0.6f, Sky(astro: false, parallax: true)).MoonAltitudeDeg);   // vanilla path: no parallax
    }

    [Fact]
    public void RefractionLiftsAndFlattensTheMoonAtTheHorizon() {
        LunarState full = FullMoon;
        float set = MoonSet(full);
        MoonSnapshot off = Build(full, set, Sky()), on = Build(full, set, Sky(refraction: true));
        Assert.InRange(on.MoonAltitudeDeg - off.MoonAltitudeDeg, 26 / 60.0, 32 / 60.0);   // about 29' at 0 deg
        Assert.InRange(on.Flattening, 0.5f, 0.95f);
        Assert.Equal(1f, off.Flattening);
    }

    [Fact]
    public void ExtinctionReddensAndDimsTheMoonTowardTheHorizon() {
        LunarState full = FullMoon;
        // 0.002 of a day before the geometric set keeps the Moon just above the horizon, which the
        // first range check confirms.
        float nearSet = MoonSet(full) - 0.002f;
        MoonSnapshot low = Build(full, nearSet, Sky(extinction: true)), high = Build(full, 0f, Sky(extinction: true));
        Assert.InRange(low.MoonAltitudeDeg, 0f, 2f);
        Assert.True(high.MoonAltitudeDeg > 50);
        Assert.True(low.TransmittanceR > low.TransmittanceG && low.TransmittanceG > low.TransmittanceB);
        Assert.True(low.TransmittanceR < high.TransmittanceR / 2);
        Assert.True(high.TransmittanceR > 0.7f && high.TransmittanceG > 0.7f && high.TransmittanceB > 0.7f);
        MoonSnapshot clear = Build(full, nearSet, Sky());
        Assert.True(clear.TransmittanceR == 1 && clear.TransmittanceG == 1 && clear.TransmittanceB == 1);
    }

    [Fact]
    public void DaySkyVeilsTheMoonOnlyByDay() {
        Assert.Equal(0f, Build(FullMoon, 0f, Sky(extinction: true)).DaySkyVeil01);   // midnight
        MoonSnapshot day = Build(Quarter, 0.6f, Sky(extinction: true));
        // At day fraction 0.6 the Sun and the quarter Moon are both well up, so the veil must be
        // partial, kept away from both 0 and 1.
        Assert.True(day.SunAltitudeDeg > 20 && day.MoonAltitudeDeg > 10);
        Assert.InRange(day.DaySkyVeil01, 0.01f, 0.99f);
    }

    [Fact]
    public void MoonIlluminanceIsOneForAHighFullMoonAndZeroBelowTheHorizon() {
        LunarState full = FullMoon;
        MoonSnapshot high = Build(full, 0f, Sky(extinction: true));
        Assert.True(high.MoonAltitudeDeg > 50);   // a full Moon gives RelativeBrightness about 1
        Assert.InRange(high.MoonIlluminance01, 0.85f, 1.15f);
        Assert.InRange(high.MoonIlluminance01 / full.RelativeBrightness, 0.95, 1.0);   // relative to the zenith
        Assert.Equal(high.MoonIlluminance01, high.MoonSkyBrightness01, 4);
        // Day fraction 0.5 puts the full Moon more than 10 degrees below the horizon, where both
        // values must be exactly 0.
        MoonSnapshot below = Build(full, 0.5f, Sky(extinction: true));
        Assert.True(below.MoonAltitudeDeg < -10);
        Assert.Equal(0f, below.MoonIlluminance01);
        Assert.Equal(0f, below.MoonSkyBrightness01);
    }
}
