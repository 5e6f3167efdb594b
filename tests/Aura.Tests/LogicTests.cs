using Aura.Logic;
using Xunit;

namespace Aura.Tests;

public class PaletteTests
{
    [Fact]
    public void AlbumArtOfTwoStrongColoursGivesThoseHues()
    {
        // Left half pure red, right half pure blue.
        const int w = 64, h = 64;
        var px = new byte[w * h * 4];
        for (int i = 0; i < w * h; i++)
        {
            bool red = i % w < w / 2;
            // Pixels are BGRA, so byte 0 is blue and byte 2 is red; x is i % w, which makes
            // columns 0 to 31 red and 32 to 63 blue.
            px[i * 4] = (byte)(red ? 0 : 255); px[i * 4 + 2] = (byte)(red ? 255 : 0); px[i * 4 + 3] = 255;
        }
        var pal = PaletteExtractor.Extract(px, w, h);
        var hues = new[] { pal.Primary, pal.Secondary }.Select(c => { c.ToHsv(out var hue, out _, out _); return hue; }).ToList();
        // Red sits where hue wraps, so it can come back just above 0 or just below 360.
        Assert.Contains(hues, hue => hue < 5 || hue > 355);
        Assert.Contains(hues, hue => Math.Abs(hue - 240) < 5);
        Assert.True(pal.Background.R + pal.Background.G + pal.Background.B < 0.4f, "the background stays dark");
    }

    [Fact]
    public void EmptyOrShortPixelsGiveNebula()
    {
        Assert.Same(Palette.Nebula, PaletteExtractor.Extract([], 0, 0));
        // 4 × 4 pixels need 64 bytes, so 10 bytes is too short. Assert.Same requires the shared
        // Nebula instance itself, not an equal copy.
        Assert.Same(Palette.Nebula, PaletteExtractor.Extract(new byte[10], 4, 4));
    }

    [Fact]
    public void HsvWrapsAndRoundTrips()
    {
        // A hue of -60 wraps to 300.
        Assert.Equal(Rgb.FromHsv(300, 1, 1), Rgb.FromHsv(-60, 1, 1));
        Rgb.FromBytes(40, 200, 120).ToHsv(out var h, out var s, out var v);
        var back = Rgb.FromHsv(h, s, v);
        Assert.True(back.DistanceTo(Rgb.FromBytes(40, 200, 120)) < 1e-4f);
    }
}

public class SimulationTests
{
    [Fact]
    public void InkFiresBassAtTheFloorAndRises()
    {
        var ink = new InkFluid();
        ink.Fire(Band.Bass, 1f, Palette.Nebula, 1.0);
        Assert.All(ink.Injectors, n => Assert.Equal(n.Band == Band.Bass ? 1f : 0f, n.Glow));
        float Row(int y) { float s = 0; for (int x = 0; x < ink.W; x++) s += ink.Density(x, y); return s; }
        // Row H-2 is at the floor nozzles and row H-25 is higher up, since y grows downward.
        float lowBefore = Row(ink.H - 2), upBefore = Row(ink.H - 25);
        Assert.True(lowBefore > 1f, "ink at the floor nozzles");
        // 20 steps of 1/30 s are about two thirds of a second.
        for (int i = 0; i < 20; i++) ink.Step(1 / 30f);
        Assert.True(Row(ink.H - 25) > upBefore + 0.5f, "ink moved up");

        var px = new byte[ink.W * ink.H * 4];
        ink.WriteBgra(px, new Rgb(0, 0, 0, 1));
        // Every pixel must come out opaque, even over a black background.
        Assert.All(Enumerable.Range(0, ink.W * ink.H), i => Assert.Equal(255, px[i * 4 + 3]));
        Assert.Contains(Enumerable.Range(0, ink.W * ink.H), i => px[i * 4] + px[i * 4 + 1] + px[i * 4 + 2] > 60);
    }

    [Fact]
    public void FireJetsLightTheLogsAndSpawnEmbers()
    {
        var fire = new FireSim();
        Assert.False(fire.Lit);
        foreach (var n in fire.Nozzles.Where(n => n.Band == Band.Bass)) fire.Jet(n, 1f, 0);
        Assert.True(fire.Lit);
        fire.Energy = 1;
        // 30 steps of 1/30 s make one second, the time the heat checks below rely on.
        for (int i = 0; i < 30; i++) fire.Step(1 / 30f, i / 30.0);
        Assert.NotEmpty(fire.Embers);
        // Heat above the logs: rows between the top of the logs and the middle of the scene.
        int logTop = Enumerable.Range(0, fire.H).First(y => Enumerable.Range(0, fire.W).Any(x => fire.IsLog(x, y)));
        float Heat(int from, int to) { float s = 0; for (int y = from; y < to; y++) for (int x = 0; x < fire.W; x++) s += fire.Temperature(x, y); return s; }
        Assert.True(Heat(logTop - 12, logTop) > 1f, $"heat above the logs {Heat(logTop - 12, logTop)}");
        // The flow carries the heat up: a second after the jets it stands 20 to 40 rows above the logs.
        Assert.True(Heat(logTop - 40, logTop - 20) > 1f, $"heat high above the logs {Heat(logTop - 40, logTop - 20)}");

        var px = new byte[fire.W * fire.H * 4];
        fire.WriteBgra(px, Palette.Nebula);
        int flame = 0;
        for (int y = logTop - 12; y < logTop; y++)
            for (int x = 0; x < fire.W; x++)
            {
                int i = (y * fire.W + x) * 4;
                // In BGRA, i + 2 is red and i is blue.
                if (px[i + 2] > 120 && px[i + 2] > px[i]) flame++;   // red over blue: flame colour
            }
        Assert.True(flame > 10, $"flame pixels {flame}");
    }

    [Fact]
    public void LightningStrikesFadeAndRepeatWithTheSeed()
    {
        var storm = new LightningStorm(3);
        var bolt = storm.Strike(1f, 10.0);
        Assert.True(bolt.Main);
        Assert.Contains(bolt, storm.Bolts);
        Assert.True(bolt.Segments[0].A.Y < 0.1f, "a main bolt starts near the top");
        Assert.True(bolt.Alpha(10.01) > 0.5f);
        Assert.Equal(0, bolt.Alpha(10.0 + bolt.Life + 0.01));
        // Once a bolt's life has passed, Update drops it from Bolts.
        storm.Update(10.0 + bolt.Life + 0.01, 0.016f, 0.5f);
        Assert.DoesNotContain(bolt, storm.Bolts);

        // Two storms with the same seed must draw identical strikes and crackles.
        var a = new LightningStorm(9); var b = new LightningStorm(9);
        var ba = a.Strike(0.7f, 1); var bb = b.Strike(0.7f, 1);
        Assert.Equal(ba.Segments, bb.Segments);
        Assert.Equal(a.Crackle(0.5f, 2).Segments, b.Crackle(0.5f, 2).Segments);
    }
}

public class TrackTests
{
    static readonly DateTimeOffset T0 = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);
    static TrackInfo Song(PlayState st) => new()
    {
        Title = "Song", Status = st, Position = TimeSpan.FromSeconds(10), PositionUpdated = T0,
        Duration = TimeSpan.FromSeconds(60), PlaybackRate = 2,
    };

    [Fact]
    public void PositionMovesWhilePlayingStopsAtTheEndAndHoldsWhilePaused()
    {
        // At rate 2, five seconds of wall time move the position 10 s, so 10 becomes 20.
        Assert.Equal(TimeSpan.FromSeconds(20), Song(PlayState.Playing).PositionAt(T0.AddSeconds(5)));
        // 10 + 100 × 2 = 210 s is clamped to the 60 s duration.
        Assert.Equal(TimeSpan.FromSeconds(60), Song(PlayState.Playing).PositionAt(T0.AddSeconds(100)));
        // A paused track ignores the elapsed time.
        Assert.Equal(TimeSpan.FromSeconds(10), Song(PlayState.Paused).PositionAt(T0.AddSeconds(5)));
    }

    [Fact]
    public void HasSongNeedsATitleAndALiveStatus()
    {
        Assert.True(Song(PlayState.Paused).HasSong);
        Assert.False(Song(PlayState.Closed).HasSong);
        // A title of only whitespace counts as no title.
        Assert.False((Song(PlayState.Playing) with { Title = " " }).HasSong);
        Assert.False(new TrackInfo().HasSong);
    }
}

public class SettingsTests
{
    [Fact]
    public void SaveThenLoadGivesBackEveryValue()
    {
        var path = Path.Combine(Path.GetTempPath(), "aura-tests-" + Guid.NewGuid().ToString("N"), "settings.json");
        var s = new AuraSettings
        {
            Enabled = false, StartWithWindows = true, AudioReactive = false, ShowPanel = false,
            PauseOnFullscreen = false, PauseOnBatterySaver = false, FrameRate = 60, Style = WallpaperStyle.Lightning,
        };
        s.TuningFor(WallpaperStyle.Lightning).Intensity = 1.7;
        s.TuningFor(WallpaperStyle.Fire).Sensitivity = 0.6;
        s.Save(path);
        var l = AuraSettings.Load(path, out var existed);
        // The folder is deleted before the asserts, so a failing assert still leaves no temp files
        // behind.
        Directory.Delete(Path.GetDirectoryName(path)!, true);

        Assert.True(existed);
        Assert.Equal((false, true, false, false, false, false, 60, WallpaperStyle.Lightning),
            (l.Enabled, l.StartWithWindows, l.AudioReactive, l.ShowPanel, l.PauseOnFullscreen, l.PauseOnBatterySaver, l.FrameRate, l.Style));
        Assert.Equal(1.7, l.TuningFor(WallpaperStyle.Lightning).Intensity);
        Assert.Equal(0.6, l.TuningFor(WallpaperStyle.Fire).Sensitivity);
        // Values that were never set keep their default of 1.0 through the round trip.
        Assert.Equal(1.0, l.TuningFor(WallpaperStyle.Fire).Intensity);
    }

    [Fact]
    public void MissingFileGivesTheDefaults()
    {
        var s = AuraSettings.Load(Path.Combine(Path.GetTempPath(), "aura-none-" + Guid.NewGuid().ToString("N") + ".json"), out var existed);
        Assert.False(existed);
        Assert.Equal((true, false, true, true, true, true, 30, WallpaperStyle.Modern),
            (s.Enabled, s.StartWithWindows, s.AudioReactive, s.ShowPanel, s.PauseOnFullscreen, s.PauseOnBatterySaver, s.FrameRate, s.Style));
        Assert.Equal((1.0, 1.0), (s.TuningFor(WallpaperStyle.Ink).Intensity, s.TuningFor(WallpaperStyle.Ink).Sensitivity));
    }

    [Fact]
    public void ACloneIsADeepCopy()
    {
        var s = new AuraSettings();
        s.TuningFor(WallpaperStyle.Fluid).Intensity = 1.5;
        var c = s.Clone();
        c.TuningFor(WallpaperStyle.Fluid).Intensity = 0.4;
        c.Style = WallpaperStyle.Fire;
        // Changes to the clone must not reach the original's tuning or style.
        Assert.Equal(1.5, s.TuningFor(WallpaperStyle.Fluid).Intensity);
        Assert.Equal(WallpaperStyle.Modern, s.Style);
    }
}

public class OnsetTests
{
    /// <summary>Feeds a steady level for two seconds at 100 buffers a second; returns the clock.</summary>
    static double Steady(OnsetDetector d, float level, double t = 0)
    {
        for (int i = 0; i < 200; i++, t += 0.01)
            Assert.All(d.Process(level, level, level, t), s => Assert.Equal(0, s));
        return t;
    }

    [Fact]
    public void ABassJumpIsAHitOnlyInItsBandAndOnlyOnceInTheSpacing()
    {
        var d = new OnsetDetector();
        double t = Steady(d, 0.2f);
        var hit = d.Process(0.8f, 0.2f, 0.2f, t);
        Assert.True(hit[(int)Band.Bass] > 0);
        Assert.Equal(0, hit[(int)Band.Mid]);
        Assert.Equal(0, hit[(int)Band.High]);
        d.Process(0.2f, 0.2f, 0.2f, t + 0.05);
        // This second jump comes 0.1 s after the first, inside the spacing, so bass gives no hit
        // even though the level dropped back in between.
        Assert.Equal(0, d.Process(0.8f, 0.2f, 0.2f, t + 0.1)[(int)Band.Bass]);
    }

    [Fact]
    public void AStricterBarRejectsAJumpTheDefaultTakes()
    {
        var loose = new OnsetDetector();
        var strict = new OnsetDetector { Sensitivity = 3.2f };
        double t = Steady(loose, 0.2f);
        Steady(strict, 0.2f);
        // The same jump from 0.2 to 0.5 in band 0 passes the default bar but not a Sensitivity of
        // 3.2.
        Assert.True(loose.Process(0.5f, 0.2f, 0.2f, t)[0] > 0);
        Assert.Equal(0, strict.Process(0.5f, 0.2f, 0.2f, t)[0]);
    }

    [Fact]
    public void SilenceNeverTriggers()
    {
        var d = new OnsetDetector { Sensitivity = 0.8f };
        Steady(d, 0.001f);
        // A twentyfold rise from near silence still gives no hit in band 0.
        Assert.Equal(0, d.Process(0.02f, 0.02f, 0.02f, 5)[0]);
    }
}
