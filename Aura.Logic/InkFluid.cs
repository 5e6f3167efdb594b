using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Aura.Logic
{
    /// <summary>
    /// 2D incompressible fluid, Stam's "Stable Fluids" exactly: semi-Lagrangian
    /// advection, Gauss-Seidel pressure projection, vorticity confinement,
    /// periodic-free closed boundaries. The audio decides what to inject and
    /// where; this class knows nothing about music.
    /// </summary>
    public sealed class InkFluid
    {
        public readonly int W, H;
        float[] _u, _v, _u0, _v0, _p, _div;
        float[] _r, _g, _b, _r0, _g0, _b0;
        float[] _curl;

        public List<Injector> Injectors { get; } = new();
        int _colorCursor;

        public InkFluid(int w = 160, int h = 90)
        {
            W = w; H = h;
            // Each field has a one-cell halo on every side; interior cells run 1..W and 1..H.
            int n = (w + 2) * (h + 2);
            _u = new float[n]; _v = new float[n]; _u0 = new float[n]; _v0 = new float[n];
            _p = new float[n]; _div = new float[n];
            _r = new float[n]; _g = new float[n]; _b = new float[n];
            _r0 = new float[n]; _g0 = new float[n]; _b0 = new float[n];
            _curl = new float[n];
            // Bass fires upward from the floor, mids inward from both side
            // walls, highs downward from the top edge.
            Add(Band.Bass, 0.18f, 0.985f, 0.15f, -1);
            Add(Band.Bass, 0.50f, 0.985f, 0f, -1);
            Add(Band.Bass, 0.82f, 0.985f, -0.15f, -1);
            Add(Band.Mid, 0.012f, 0.30f, 1, 0.2f);
            Add(Band.Mid, 0.012f, 0.70f, 1, -0.25f);
            Add(Band.Mid, 0.988f, 0.30f, -1, 0.2f);
            Add(Band.Mid, 0.988f, 0.70f, -1, -0.25f);
            Add(Band.High, 0.30f, 0.015f, 0.1f, 1);
            Add(Band.High, 0.70f, 0.015f, -0.1f, 1);
        }

        int I(int x, int y) => x + (W + 2) * y;

        /// Live density at cell (x,y) with no padding, for particle depth sort.
        public float Density(int x, int y)
        {
            // Callers pass unpadded 0-based coordinates; the +1 shifts them into the padded grid.
            int i = I(x + 1, y + 1);
            return _r[i] + _g[i] + _b[i];
        }

        /// Total injected color still on the canvas.
        public float TotalInk()
        {
            // Only the interior counts; the halo repeats the edge cells.
            float s = 0;
            for (int y = 0; y < H; y++) for (int x = 0; x < W; x++) s += Density(x, y);
            return s;
        }

        /// Fire every live nozzle in a band.
        public void Fire(Band band, float strength, Palette pal, double now)
        {
            foreach (var n in Injectors.Where(j => j.Band == band))
            {
                // The cursor is shared across bands, so successive nozzles and firings rotate
                // through the palette.
                n.ColorIndex = _colorCursor++ % 4; // all four hues stay in view
                Rgb c = pal[n.ColorIndex];
                Splat(n.X, n.Y, n.DirX, n.DirY, c, strength);
                n.Glow = 1;
                n.LastFire = now;
            }
        }

        /// Gaussian splat of dye + momentum. Strength 0..1.
        public void Splat(float x, float y, float dx, float dy, Rgb c, float strength)
        {
            float dl = MathF.Sqrt(dx * dx + dy * dy);
            // A zero direction is left as zero, so the splat adds dye with no push.
            if (dl > 0) { dx /= dl; dy /= dl; }

            // Radius and force scale with W/160, so the look stays the same at other grid widths.
            float rad = (2.2f + 4.5f * strength) * (W / 160f);
            float force = (60f + 260f * strength) * (W / 160f);
            float inkMass = 0.6f + 2.2f * strength;

            float cx = x * W, cy = y * H;
            // The 2.5-radius window holds the Gaussian: at that distance exp(-6.25) ≈ 0.002,
            // already under the 0.01 cut.
            int r = (int)MathF.Ceiling(rad * 2.5f);
            for (int yy = (int)cy - r; yy <= (int)cy + r; yy++)
                for (int xx = (int)cx - r; xx <= (int)cx + r; xx++)
                {
                    // Splat coordinates are unpadded 0..W-1; out-of-range cells are skipped rather
                    // than clamped.
                    if (xx < 0 || yy < 0 || xx >= W || yy >= H) continue;
                    float ex = xx - cx, ey = yy - cy;
                    float g = MathF.Exp(-(ex * ex + ey * ey) / (rad * rad));
                    if (g < 0.01f) continue;
                    int i = I(xx + 1, yy + 1);
                    _u[i] += dx * force * g;
                    _v[i] += dy * force * g;
                    _r[i] += c.R * inkMass * g;
                    _g[i] += c.G * inkMass * g;
                    _b[i] += c.B * inkMass * g;
                }
        }

        public void Step(float dt, float dissipation = 0.992f)
        {
            dt = Math.Clamp(dt, 0.001f, 0.05f);
            // Confinement runs before advection so the added swirl is carried and projected in the
            // same frame.
            Vorticity(dt, 0.35f * (W / 160f));

            Swap(ref _u, ref _u0);
            Swap(ref _v, ref _v0);
            // Both components are advected by the pre-step velocity held in _u0/_v0.
            Advect(1, _u, _u0, _u0, _v0, dt);
            Advect(2, _v, _v0, _u0, _v0, dt);
            Project();

            Swap(ref _r, ref _r0);
            Swap(ref _g, ref _g0);
            Swap(ref _b, ref _b0);
            Advect(0, _r, _r0, _u, _v, dt);
            Advect(0, _g, _g0, _u, _v, dt);
            Advect(0, _b, _b0, _u, _v, dt);
            // A hair of uniform decay keeps long sessions from saturating.
            float dFade = MathF.Pow(0.985f, dt * 60);
            float cFade = MathF.Pow(dissipation, dt * 60);
            for (int i = 0; i < _u.Length; i++)
            {
                _u[i] *= dFade; _v[i] *= dFade;
                _r[i] *= cFade; _g[i] *= cFade; _b[i] *= cFade;
            }

            foreach (var n in Injectors) n.Glow = MathF.Max(0, n.Glow - dt * 2.2f);
        }

        static void Swap(ref float[] a, ref float[] b) => (a, b) = (b, a);

        void Advect(int bnd, float[] d, float[] d0, float[] u, float[] v, float dt)
        {
            for (int y = 1; y <= H; y++)
                for (int x = 1; x <= W; x++)
                {
                    int i = I(x, y);
                    // Back-traces one dt of velocity in cell units, clamped so bilinear samples
                    // stay inside the padded grid.
                    float px = Math.Clamp(x - dt * u[i], 0.5f, W + 0.5f);
                    float py = Math.Clamp(y - dt * v[i], 0.5f, H + 0.5f);
                    int i0 = (int)px, j0 = (int)py;
                    float s1 = px - i0, t1 = py - j0;
                    d[i] = (1 - s1) * ((1 - t1) * d0[I(i0, j0)] + t1 * d0[I(i0, j0 + 1)]) +
                           s1 * ((1 - t1) * d0[I(i0 + 1, j0)] + t1 * d0[I(i0 + 1, j0 + 1)]);
                }
            Bound(bnd, d);
        }

        /// Helmholtz-Hodge: subtract the gradient of a pressure field that makes
        /// (u,v) divergence-free. 14 Gauss-Seidel sweeps.
        void Project()
        {
            float h = 1f / W; // cells are square in world space
            for (int y = 1; y <= H; y++)
                for (int x = 1; x <= W; x++)
                {
                    int i = I(x, y);
                    // With h = 1/W, the divergence here and the gradient below use matching
                    // scales, so the projection is consistent.
                    _div[i] = -0.5f * h * (_u[i + 1] - _u[i - 1] + _v[i + (W + 2)] - _v[i - (W + 2)]);
                    _p[i] = 0;
                }
            Bound(0, _div); Bound(0, _p);
            for (int k = 0; k < 14; k++)
            {
                for (int y = 1; y <= H; y++)
                    for (int x = 1; x <= W; x++)
                    {
                        int i = I(x, y);
                        // Updating in place makes these Gauss-Seidel sweeps, with 14 fixed passes
                        // and no convergence check.
                        _p[i] = (_div[i] + _p[i - 1] + _p[i + 1] + _p[i - (W + 2)] + _p[i + (W + 2)]) / 4;
                    }
                Bound(0, _p);
            }
            for (int y = 1; y <= H; y++)
                for (int x = 1; x <= W; x++)
                {
                    int i = I(x, y);
                    _u[i] -= 0.5f * W * (_p[i + 1] - _p[i - 1]);
                    _v[i] -= 0.5f * W * (_p[i + (W + 2)] - _p[i - (W + 2)]);
                }
            Bound(1, _u); Bound(2, _v);
        }

        /// Vorticity confinement: re-injects small curls that numerical
        /// dissipation eats, which is exactly why fluid looks stirred, not washed.
        void Vorticity(float dt, float eps)
        {
            for (int y = 1; y <= H; y++)
                for (int x = 1; x <= W; x++)
                {
                    int i = I(x, y);
                    _curl[i] = 0.5f * (_v[i + 1] - _v[i - 1] - (_u[i + (W + 2)] - _u[i - (W + 2)]));
                }
            // Starts and stops one cell in from the walls, because the gradient of |curl| reads
            // neighbours that were only filled for the interior.
            for (int y = 2; y < H; y++)
                for (int x = 2; x < W; x++)
                {
                    int i = I(x, y);
                    float dx = 0.5f * (MathF.Abs(_curl[i + 1]) - MathF.Abs(_curl[i - 1]));
                    float dy = 0.5f * (MathF.Abs(_curl[i + (W + 2)]) - MathF.Abs(_curl[i - (W + 2)]));
                    // The 1e-5 keeps the division finite where |curl| is flat.
                    float len = MathF.Sqrt(dx * dx + dy * dy) + 1e-5f;
                    dx /= len; dy /= len;
                    // The factor 60 pairs with dt so the strength is tuned per 60 Hz frame.
                    _u[i] += eps * dt * dy * _curl[i] * 60;
                    _v[i] -= eps * dt * dx * _curl[i] * 60;
                }
        }

        void Bound(int b, float[] x)
        {
            for (int i = 1; i <= W; i++)
            {
                x[I(i, 0)] = b == 2 ? -x[I(i, 1)] : x[I(i, 1)];
                x[I(i, H + 1)] = b == 2 ? -x[I(i, H)] : x[I(i, H)];
            }
            for (int j = 1; j <= H; j++)
            {
                x[I(0, j)] = b == 1 ? -x[I(1, j)] : x[I(1, j)];
                x[I(W + 1, j)] = b == 1 ? -x[I(W, j)] : x[I(W, j)];
            }
            // Corners average their two halo neighbours, because the side loops never write them.
            x[I(0, 0)] = 0.5f * (x[I(1, 0)] + x[I(0, 1)]);
            x[I(0, H + 1)] = 0.5f * (x[I(1, H + 1)] + x[I(0, H)]);
            x[I(W + 1, 0)] = 0.5f * (x[I(W, 0)] + x[I(W + 1, 1)]);
            x[I(W + 1, H + 1)] = 0.5f * (x[I(W, H + 1)] + x[I(W + 1, H)]);
        }

        /// Renders to premultiplied BGRA bytes at W x H. Ink density is mapped
        /// to light with Beer-Lambert so thin dilute filaments are translucent
        /// and dense cores go opaque.
        public void WriteBgra(byte[] dst, Rgb background)
        {
            int o = 0;
            for (int y = 1; y <= H; y++)
                for (int x = 1; x <= W; x++)
                {
                    int i = I(x, y);
                    float r = _r[i], g = _g[i], b = _b[i];
                    float d = r + g + b;
                    // Coverage is 1 - e^(-1.4d): d = 0.5 gives about 0.50, and d = 3 gives about
                    // 0.985.
                    float cover = 1f - MathF.Exp(-d * 1.4f);
                    // The colour is scaled to coverage over density so hue ratios survive; the d >
                    // 1e-4 guard avoids dividing by near-zero ink.
                    float norm = d > 1e-4f ? (cover / d) * 1.6f : 0;
                    float R = background.R * (1 - cover) + MathF.Min(1, r * norm);
                    float G = background.G * (1 - cover) + MathF.Min(1, g * norm);
                    float B = background.B * (1 - cover) + MathF.Min(1, b * norm);
                    dst[o + 0] = (byte)(Math.Clamp(B, 0f, 1f) * 255f);
                    dst[o + 1] = (byte)(Math.Clamp(G, 0f, 1f) * 255f);
                    dst[o + 2] = (byte)(Math.Clamp(R, 0f, 1f) * 255f);
                    // The output is always opaque, because the background is blended in here.
                    dst[o + 3] = 255;
                    o += 4;
                }
        }

        void Add(Band b, float x, float y, float dx, float dy) => Injectors.Add(new Injector
        { Band = b, X = x, Y = y, DirX = dx, DirY = dy, ColorIndex = Injectors.Count % 4 });
    }

    public sealed class Injector
    {
        public required Band Band { get; init; }
        /// Position in 0..1 window coordinates (+y down, same convention as pointers).
        public required float X { get; init; }
        public required float Y { get; init; }
        public required float DirX { get; init; }
        public required float DirY { get; init; }
        public int ColorIndex { get; set; }
        public float Glow { get; set; }
        /// Set when the nozzle fires; the view keeps the spout lit and the
        /// hue's tile lit for a beat so a splat has an obvious source.
        public double LastFire { get; set; } = -10;
    }
}
