using System.Drawing;

namespace Aura.Logic;

/// <summary>
/// One monitor in the window's coordinates: its full rectangle, its work area (without the
/// taskbar) and its display scale.
/// </summary>
public sealed record MonitorView(RectangleF Full, RectangleF Work, float Scale);

/// <summary>Everything the renderer needs for one frame, filled by the engine's loop.</summary>
public sealed class FrameInput
{
    public WallpaperStyle Style { get; init; }
    public TrackInfo Track { get; init; } = new();
    public Palette Palette { get; init; } = Palette.Nebula;
    /// <summary>0 idle .. 1 a song is playing; eases between the two.</summary>
    public float SongMix { get; init; }
    public double Time { get; init; }
    public float Dt { get; init; }
    public float Level { get; init; }
    public float Bass { get; init; }
    public float Mid { get; init; }
    public float High { get; init; }
    public List<(Band, float)> Hits { get; init; } = new();
    public List<MonitorView> Monitors { get; init; } = new();
    public bool ShowPanel { get; init; }
    public DateTimeOffset Now { get; init; }
    public float Intensity { get; init; } = 1;
}
