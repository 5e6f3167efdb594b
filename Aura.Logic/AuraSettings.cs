using System.Text.Json;

namespace Aura.Logic;

/// <summary>The order matches App.StyleNames: the tray casts its menu index straight to this.</summary>
public enum WallpaperStyle { Modern, ThreeD, Fluid, Smoke, Ink, Lightning, Fire }

/// <summary>One style's own tuning: the settings window's two sliders.</summary>
public sealed class StyleTuning
{
    public double Intensity { get; set; } = 1.0;
    public double Sensitivity { get; set; } = 1.0;
}

/// <summary>What the settings window edits, saved per user as JSON.</summary>
public sealed class AuraSettings
{
    public bool Enabled { get; set; } = true;
    public bool StartWithWindows { get; set; }
    public bool AudioReactive { get; set; } = true;
    public bool ShowPanel { get; set; } = true;
    public bool PauseOnFullscreen { get; set; } = true;
    public bool PauseOnBatterySaver { get; set; } = true;
    public int FrameRate { get; set; } = 30;
    public WallpaperStyle Style { get; set; } = WallpaperStyle.Modern;
    public Dictionary<WallpaperStyle, StyleTuning> Tuning { get; set; } = new();

    public static string DefaultPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Aura", "settings.json");

    /// <summary>Each style remembers its own tuning; an entry is created on first use.</summary>
    public StyleTuning TuningFor(WallpaperStyle style) =>
        Tuning.TryGetValue(style, out var t) ? t : Tuning[style] = new StyleTuning();

    public AuraSettings Clone() => JsonSerializer.Deserialize<AuraSettings>(JsonSerializer.Serialize(this))!;

    public static AuraSettings Load(string path, out bool existed)
    {
        existed = File.Exists(path);
        return existed ? JsonSerializer.Deserialize<AuraSettings>(File.ReadAllText(path))! : new AuraSettings();
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
