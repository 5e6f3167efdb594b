namespace Aura.Logic;

/// <summary>A made-up song and cover for --demo, so the song look shows without a player.</summary>
public static class Demo
{
    public static TrackInfo Track(DateTimeOffset now) => new()
    {
        Title = "Aurora Drive", Artist = "The Demo Lights", Album = "Night Colours",
        Status = PlayState.Playing, Duration = TimeSpan.FromSeconds(214),
        Position = TimeSpan.FromSeconds(42), PositionUpdated = now, SourceAppId = "Aura.Demo",
    };

    /// <summary>A size x size opaque BGRA cover: a sunset gradient behind a low sun and a teal sea.</summary>
    public static byte[] Art(int size)
    {
        var px = new byte[size * size * 4];
        Rgb top = Rgb.FromBytes(92, 32, 168), low = Rgb.FromBytes(255, 96, 64);
        Rgb sun = Rgb.FromBytes(255, 214, 64), sea = Rgb.FromBytes(16, 150, 160);
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float u = (x + 0.5f) / size - 0.5f, v = (y + 0.5f) / size;
                Rgb c = v > 0.68f ? Rgb.Lerp(sea, top, (v - 0.68f) * 1.5f)
                      : u * u + (v - 0.5f) * (v - 0.5f) < 0.04f ? sun
                      : Rgb.Lerp(top, low, v / 0.68f);
                int i = (y * size + x) * 4;
                px[i] = (byte)(c.B * 255); px[i + 1] = (byte)(c.G * 255); px[i + 2] = (byte)(c.R * 255); px[i + 3] = 255;
            }
        return px;
    }
}
