namespace Aura.Logic;

/// <summary>Derives a rich 5-color palette from album artwork (BGRA pixels).</summary>
public static class PaletteExtractor
{
    public static Palette Extract(ReadOnlySpan<byte> bgra, int width, int height)
    {
        // Empty, zero-sized or too-short pixel data falls back to the default palette.
        if (width <= 0 || height <= 0 || bgra.Length < width * height * 4) return Palette.Nebula;

        // adaptive downsample: roughly 6000 samples regardless of source resolution
        int step = Math.Max(1, (int)MathF.Sqrt((width * height) / 6000f));
        // 4-bit quantized histogram with accumulators
        var count = new float[4096];
        var rs = new float[4096]; var gs = new float[4096]; var bs = new float[4096];
        for (int y = 0; y < height; y += step)
            for (int x = 0; x < width; x += step)
            {
                int i = (y * width + x) * 4;
                byte b = bgra[i], g = bgra[i + 1], r = bgra[i + 2], a = bgra[i + 3];
                // Mostly transparent pixels are skipped so padding does not skew the palette.
                if (a < 128) continue;
                // Four bits per channel give 4096 bins; each bin stores sums so its mean colour
                // can be rebuilt.
                int k = (r >> 4) << 8 | (g >> 4) << 4 | (b >> 4);
                count[k]++; rs[k] += r; gs[k] += g; bs[k] += b;
            }

        // score bins: prevalence * saturation encouraging mid-bright colors
        var cand = new List<(Rgb color, float count, float score)>();
        float total = 0;
        for (int k = 0; k < 4096; k++)
        {
            if (count[k] == 0) continue;
            var c = Rgb.FromBytes((byte)(rs[k] / count[k]), (byte)(gs[k] / count[k]), (byte)(bs[k] / count[k]));
            c.ToHsv(out _, out float sat, out float val);
            // The brightness term peaks at about 0.55 and falls toward black and white, while
            // squared saturation favours vivid bins.
            float score = count[k] * (0.15f + sat * sat) * (0.25f + MathF.Min(val, 1.1f - val) * 1.6f);
            cand.Add((c, count[k], score));
            total += count[k];
        }
        if (cand.Count == 0) return Palette.Nebula;

        Rgb dominant = cand.OrderByDescending(b => b.count).First().color;

        var chosen = new List<Rgb>();
        foreach (var b in cand.OrderByDescending(b => b.score))
        {
            // Only colours more than 0.18 apart are kept, so the four picks stay distinct.
            if (chosen.All(p => p.DistanceTo(b.color) > 0.18f)) chosen.Add(b.color);
            if (chosen.Count == 4) break;
        }
        while (chosen.Count < 4) chosen.Add(Shift(chosen.Count == 0 ? dominant : chosen[0], 35f * chosen.Count));

        // boost saturation a little; a palette that is too muted looks dead on screen
        var primary = Vivid(chosen[0]);
        var secondary = Vivid(chosen[1]);
        var accent = Vivid(chosen[2]);
        var glow = Vivid(chosen[3]);
        dominant.ToHsv(out float h, out float dSat, out _);
        // The background keeps the dominant hue, but its brightness is fixed at 0.10 so it stays
        // dark.
        var background = Rgb.FromHsv(h, Math.Clamp(dSat * 0.8f + 0.15f, 0f, 0.85f), 0.10f);

        // accent = the most vivid of the four
        var accentPick = new[] { primary, secondary, accent, glow }
            .OrderByDescending(c => { c.ToHsv(out _, out float s, out float v); return s * 0.6f + v; }).First();

        return new Palette(primary, secondary, accentPick, background, glow);
    }

    // keep the palette vivid: raise saturation and lift dark colors to a brightness floor
    public static Rgb Vivid(Rgb c)
    {
        c.ToHsv(out float h, out float s, out float v);
        // Example: s 0.5 and v 0.3 become s 0.655 and v about 0.58.
        return Rgb.FromHsv(h, Math.Clamp(s * 1.15f + 0.08f, 0f, 0.95f), Math.Clamp(MathF.Max(v, 0.55f) * 1.05f, 0f, 1f));
    }

    static Rgb Shift(Rgb c, float deg)
    {
        c.ToHsv(out float h, out float s, out float v);
        return Rgb.FromHsv(h + deg, MathF.Max(s, 0.5f), MathF.Max(v, 0.6f));
    }
}
