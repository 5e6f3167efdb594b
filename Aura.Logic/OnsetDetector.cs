namespace Aura.Logic;

/// <summary>
/// Per-band onsets: a value counts as a hit only when it clears a slowly moving average times the
/// ratio bar, and only once the band's minimum spacing has passed since its last hit.
/// </summary>
public sealed class OnsetDetector
{
    /// <summary>Seconds that must pass between two onsets of one band.</summary>
    const double Spacing = 0.2;
    /// <summary>Silence never triggers: the bar never drops below this.</summary>
    const float Floor = 0.04f;
    /// <summary>Time constant of the moving average, in seconds.</summary>
    const float AverageTime = 0.6f;

    /// <summary>The ratio bar: 0.8 most sensitive, 3.2 strictest.</summary>
    public float Sensitivity { get; set; } = 1.6f;

    readonly float[] _avg = new float[3];
    readonly double[] _last = { double.MinValue, double.MinValue, double.MinValue };
    double _prev = double.NaN;

    /// <summary>One strength 0..1 per Band, 0 where that band has no onset.</summary>
    public float[] Process(float bass, float mid, float high, double seconds)
    {
        var hits = new float[3];
        ReadOnlySpan<float> x = [bass, mid, high];
        // The first buffer only seeds the average: with nothing heard before, nothing is an onset.
        if (double.IsNaN(_prev)) { x.CopyTo(_avg); _prev = seconds; return hits; }
        // The average follows in seconds, not calls, so the buffer size doesn't change the rule.
        float k = 1 - MathF.Exp(-(float)(seconds - _prev) / AverageTime);
        _prev = seconds;
        for (int b = 0; b < 3; b++)
        {
            float bar = MathF.Max(_avg[b] * Sensitivity, Floor);
            if (x[b] > bar && seconds - _last[b] >= Spacing)
            {
                hits[b] = Math.Clamp((x[b] - bar) / bar, 0.2f, 1f);
                _last[b] = seconds;
            }
            _avg[b] += (x[b] - _avg[b]) * k;
        }
        return hits;
    }
}
