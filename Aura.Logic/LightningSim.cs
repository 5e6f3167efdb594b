using System.Collections.Generic;
using System.Numerics;

namespace Aura.Logic
{
    /// <summary>A straight piece of a bolt, recursively subdivided.</summary>
    public sealed record BoltSegment(Vector2 A, Vector2 B, float Width, int Depth);

    public sealed class Bolt
    {
        public required List<BoltSegment> Segments { get; init; }
        public required float Brightness { get; init; }
        public required int ColorIndex { get; init; }
        public required bool Main { get; init; }
        public double Born { get; init; }
        public float Life { get; init; } = 0.45f;
        /// Classic lightning flicker: quadratic decay with a brief mid dip.
        public float Alpha(double now)
        {
            // Age is normalised to 0..1 over Life; before Born or after Life the bolt is
            // invisible.
            float age = (float)(now - Born) / Life;
            if (age < 0 || age > 1) return 0;
            float baseA = (1 - age) * (1 - age);
            // The brief mid dip is the strobe.
            return baseA * (age < 0.12f || age > 0.3f ? 1f : 0.45f);
        }
    }
}
