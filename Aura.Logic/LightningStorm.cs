/*
 * Keeps the live lightning bolts and an ambient flash level in coordinates of roughly 0..1, where
 * bolts start near Y 0 and reach towards Y 1. Strike and Crackle build bolt geometry through
 * Generate, add the bolt to Bolts and raise Flash. Update must run every frame to fade Flash, drop
 * bolts older than their Life and fire faint idle flickers. All randomness comes from one seeded
 * Random, so a seed repeats only if calls come in the same order.
 */
using System.Numerics;

namespace Aura.Logic;

public sealed class LightningStorm
{
    readonly Random _rng;
    /// <summary>
    /// Time of the last idle flicker; starting at 0 means the first check compares against time
    /// zero.
    /// </summary>
    double _lastFlicker;
    /// <summary>
    /// Random factor applied to the next flicker interval; it starts at 1 and is re-rolled after
    /// each flicker.
    /// </summary>
    float _jitter = 1f;
    /// <summary>
    /// Running counter whose value modulo 4 gives each new bolt's ColorIndex, so colors cycle 0, 1,
    /// 2, 3.
    /// </summary>
    int _color;

    public LightningStorm(int seed = 7) => _rng = new Random(seed);

    public List<Bolt> Bolts { get; } = new();
    public float Flash { get; private set; }               // global ambient flash 0..1
    public Vector2 FlashAt { get; private set; } = new(0.5f, 0.2f);

    /// <summary>
    /// Uniform float in [a, b) drawn from the shared generator.
    /// </summary>
    float R(float a, float b) => a + (float)_rng.NextDouble() * (b - a);

    // fractal lightning: midpoint displacement plus growing forks
    public static List<BoltSegment> Generate(Random rng, Vector2 from, Vector2 to, float width, int forksLeft, float jag, int depth = 0)
    {
        var segs = new List<BoltSegment>();
        var pts = new List<Vector2> { from, to };
        float amp = Vector2.Distance(from, to) * jag;
        // Six halving rounds turn 2 points into 65, giving 64 segments, while amp shrinks to about
        // half each round.
        for (int round = 0; round < 6; round++)
        {
            var next = new List<Vector2>(pts.Count * 2) { pts[0] };
            for (int i = 0; i < pts.Count - 1; i++)
            {
                var a = pts[i]; var b = pts[i + 1];
                // The tiny offset keeps Normalize away from a zero vector when a equals b.
                var perp = Vector2.Normalize(new Vector2(-(b - a).Y, (b - a).X) + new Vector2(1e-6f, 0));
                var mid = (a + b) / 2 + perp * (float)(rng.NextDouble() * 2 - 1) * amp;
                next.Add(mid); next.Add(b);
            }
            pts = next; amp *= 0.52f;
        }
        for (int i = 0; i < pts.Count - 1; i++)
        {
            // Width tapers along the bolt; the last segment has t = 63/65, so it keeps about 42%
            // of the width.
            float t = (float)i / pts.Count;
            segs.Add(new BoltSegment(pts[i], pts[i + 1], width * (1 - t * 0.6f), depth));
            // Forks appear only after the fifth segment, with a chance of 0.06 + 0.04 per
            // remaining fork, e.g. 0.18 with three left.
            if (forksLeft > 0 && i > 3 && rng.NextDouble() < 0.06 + 0.04 * forksLeft)
            {
                var dir = pts[i + 1] - pts[i];
                float a0 = MathF.Atan2(dir.Y, dir.X) + (rng.NextDouble() < 0.5 ? -1 : 1) * (float)(0.35 + rng.NextDouble() * 0.6);
                // The fork turns 0.35–0.95 rad to either side, and its length is 25–60% of the
                // distance still left to the end.
                float len = Vector2.Distance(pts[i], to) * (float)(0.25 + rng.NextDouble() * 0.35);
                var end = pts[i] + new Vector2(MathF.Cos(a0), MathF.Sin(a0)) * len;
                segs.AddRange(Generate(rng, pts[i], end, width * 0.5f, forksLeft - 1, jag, depth + 1));
                // Both the child and this loop spend a fork, so nesting always ends.
                forksLeft--;
            }
        }
        return segs;
    }

    public Bolt Strike(float strength, double now)
    {
        var from = new Vector2(R(0.15f, 0.85f), R(-0.05f, 0.05f));
        var to = new Vector2(from.X + R(-0.25f, 0.25f), R(0.55f, 1.02f));
        var bolt = new Bolt
        {
            Segments = Generate(_rng, from, to, 2.5f + 5 * strength, 2 + (int)(strength * 5), 0.16f, 0),
            Brightness = 0.55f + 0.45f * strength, ColorIndex = _color++ % 4, Main = true,
            Born = now, Life = 0.35f + 0.35f * strength
        };
        Bolts.Add(bolt);
        Flash = MathF.Max(Flash, 0.35f + 0.6f * strength);
        // The flash is centred above the strike's starting X.
        FlashAt = @from with { Y = 0.15f };
        return bolt;
    }

    public Bolt Crackle(float strength, double now)
    {   // small ornamental discharge
        var from = new Vector2(R(0.05f, 0.95f), R(0.02f, 0.4f));
        float a = R(0, MathF.PI * 2);
        float len = 0.06f + 0.14f * strength;
        // Abs on the sine keeps the Y step non-negative, so a crackle never heads towards smaller
        // Y.
        var to = from + new Vector2(MathF.Cos(a), MathF.Abs(MathF.Sin(a))) * len;
        var bolt = new Bolt
        {
            Segments = Generate(_rng, from, to, 1 + 1.6f * strength, (int)(strength * 2), 0.22f, 0),
            Brightness = 0.3f + 0.5f * strength, ColorIndex = _color++ % 4, Main = false,
            Born = now, Life = 0.18f + 0.12f * strength
        };
        Bolts.Add(bolt);
        Flash = MathF.Max(Flash, 0.08f * strength);
        return bolt;
    }

    public void Update(double now, float dt, float energy)
    {
        // The flash fades at 3.5 per second, so a full flash is gone in about 0.29 s.
        Flash = MathF.Max(0, Flash - dt * 3.5f);
        Bolts.RemoveAll(b => now - b.Born > b.Life);
        // Near-silent energy flickers every 2.5 s on average; otherwise the interval drops from 6
        // s at zero energy to 1 s at full energy, jittered by 0.6 to 1.4, rolled once per flicker.
        double interval = energy < 0.08f ? 2.5 : 6f - energy * 5f;
        if (now - _lastFlicker > interval * _jitter)
        {
            _lastFlicker = now;
            _jitter = R(0.6f, 1.4f);
            Flash = MathF.Max(Flash, 0.06f + 0.06f * energy);
            FlashAt = new Vector2(R(0.1f, 0.9f), R(0.05f, 0.3f));
        }
    }
}
