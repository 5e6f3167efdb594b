namespace Aura.Logic;

/// <summary>The five colours a wallpaper is painted with.</summary>
public sealed record Palette(Rgb Primary, Rgb Secondary, Rgb Accent, Rgb Background, Rgb Glow)
{
    /// <summary>The four hues that ColorIndex 0..3 cycles through; 4 is the background.</summary>
    public Rgb this[int i] => i switch { 0 => Primary, 1 => Secondary, 2 => Accent, 3 => Glow, _ => Background };

    /// <summary>The idle palette, shown while nothing plays.</summary>
    public static readonly Palette Nebula = new(
        Rgb.FromBytes(123, 63, 228), Rgb.FromBytes(31, 182, 217), Rgb.FromBytes(226, 84, 196),
        Rgb.FromBytes(12, 8, 28), Rgb.FromBytes(96, 132, 255));

    public static Palette Lerp(Palette a, Palette b, float t) => new(
        Rgb.Lerp(a.Primary, b.Primary, t), Rgb.Lerp(a.Secondary, b.Secondary, t), Rgb.Lerp(a.Accent, b.Accent, t),
        Rgb.Lerp(a.Background, b.Background, t), Rgb.Lerp(a.Glow, b.Glow, t));
}
