/*
 * Simulates a log fire on a grid of (W+2)*(H+2) cells, where cells 1..W by 1..H are the interior
 * and a one-cell halo around them is refilled by Bound. The constructor marks log cells and adds
 * four nozzles. Jet deposits heat, fuel and momentum along a nozzle's ray and sets Lit. Each Step
 * burns fuel, heats the air above logs, advects velocity, projects it, then advects temperature,
 * soot and fuel and moves embers. Each field has a twin that is swapped in before advecting, so
 * Advect reads the previous frame. WriteBgra turns the resulting fields into pixels through
 * Blackbody.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace Aura.Logic
{
    /// <summary>
    /// A log fire driven by sound. Real Jos Stam "Stable Fluids" advection
    /// and pressure projection, plus the two pieces of fire-specific physics
    /// every good fire sim needs: pyrolysis (heat turns unburnt wood into
    /// fuel) and buoyancy (hot, sooty volume accelerates upward). Embers
    /// leave the logs, arc up with drag, cool, and die.
    /// </summary>
    public sealed class FireSim
    {
        /// <summary>
        /// Interior size in cells; every array below is padded by one cell on each side.
        /// </summary>
        public readonly int W, H;
        /// <summary>
        /// Velocity, its previous-frame twin, and scratch pressure and divergence used only inside
        /// Project.
        /// </summary>
        float[] _u, _v, _u0, _v0, _p, _div;
        float[] _t, _t0, _s, _s0, _fuel, _fuel0;
        /// <summary>
        /// Indexed like the grid through I; only log cells ever change, through Jet and Step.
        /// </summary>
        public readonly float[] Char;       // 0 unburnt wood .. 1 fresh white ash
        public readonly float[] LogHeat;    // glow of the log surface, for deposits into cells above
        /// <summary>
        /// Filled only by the constructor's rods and never changed afterwards.
        /// </summary>
        public readonly bool[] Log;
        /// <summary>
        /// Not clamped here; at 1 the lit flame target in Step reaches 1.
        /// </summary>
        public float Energy { get; set; }
        /// <summary>
        /// Set by Jet and never cleared in this class.
        /// </summary>
        public bool Lit { get; set; }
        public List<Ember> Embers { get; } = new();
        public List<Injector> Nozzles { get; } = new();
        /// <summary>
        /// The fixed seed makes flicker, jitter and ember spawns repeat for the same sequence of
        /// calls.
        /// </summary>
        readonly Random _rng = new(11);
        /// <summary>
        /// Shared counter, so ColorIndex cycles 0..3 across all Jet calls rather than per nozzle.
        /// </summary>
        int _color;

        public FireSim(int w = 128, int h = 96)
        {
            W = w; H = h;
            // With the defaults this is 130*98 = 12740 cells.
            int n = (w + 2) * (h + 2);
            _u = new float[n]; _v = new float[n]; _u0 = new float[n]; _v0 = new float[n];
            _p = new float[n]; _div = new float[n];
            _t = new float[n]; _t0 = new float[n]; _s = new float[n]; _s0 = new float[n];
            _fuel = new float[n]; _fuel0 = new float[n];
            Char = new float[n]; LogHeat = new float[n]; Log = new bool[n];

            // Three crossed logs low in the scene, nudged apart so air gets
            // between them: a coal heart the bass drum feeds.
            void Rod(float x0, float y0, float x1, float y1, float r)
            {
                for (int j = 1; j <= H; j++)
                    for (int i = 1; i <= W; i++)
                    {
                        // Normalized coordinates with y growing downward, so values near 0.9 lie
                        // near the bottom.
                        float x = (float)i / W, y = (float)j / H;
                        float dx = x1 - x0, dy = y1 - y0;
                        // Projects the cell onto the segment and clamps to its ends, giving the
                        // nearest point on the rod.
                        float tt = Math.Clamp(((x - x0) * dx + (y - y0) * dy) / (dx * dx + dy * dy), 0, 1);
                        // The x offset is rescaled by W/H so both axes are measured in fractions
                        // of H; r=0.045 at H=96 is about 4.3 cells.
                        float ex = (x - (x0 + dx * tt)) * W / H, ey = y - (y0 + dy * tt);
                        // Cells are only ever set true, so overlapping rods merge into one log
                        // mask.
                        if (ex * ex + ey * ey < r * r) Log[I(i, j)] = true;
                    }
            }
            Rod(0.28f, 0.95f, 0.66f, 0.86f, 0.045f);
            Rod(0.34f, 0.86f, 0.72f, 0.95f, 0.045f);
            Rod(0.38f, 0.82f, 0.62f, 0.82f, 0.040f);

            // Four air holes below the embers, drumming across the bands.
            Nozzles.Add(new Injector { Band = Band.Bass, X = 0.02f, Y = 0.86f, DirX = 1f, DirY = -0.15f });
            Nozzles.Add(new Injector { Band = Band.Bass, X = 0.98f, Y = 0.86f, DirX = -1f, DirY = -0.15f });
            Nozzles.Add(new Injector { Band = Band.Mid,  X = 0.02f, Y = 0.70f, DirX = 1f, DirY = 0.25f });
            Nozzles.Add(new Injector { Band = Band.High, X = 0.98f, Y = 0.70f, DirX = -1f, DirY = 0.25f });
        }

        /// <summary>
        /// Row-major index into the padded grid; x runs 0..W+1 and the row stride is W+2.
        /// </summary>
        int I(int x, int y) => x + (W + 2) * y;

        /// Temperature for cell x,y (no halo), for embers/CO layers.
        public float Temperature(int x, int y) => _t[I(x + 1, y + 1)];
        /// <summary>
        /// Takes unpadded coordinates 0..W-1 and 0..H-1, like Temperature.
        /// </summary>
        public bool IsLog(int x, int y) => Log[I(x + 1, y + 1)];
        public float TotalHeat()
        {
            // Only the interior counts; the halo repeats the edge cells.
            float s = 0;
            for (int j = 1; j <= H; j++) for (int i = 1; i <= W; i++) s += _t[I(i, j)];
            return s;
        }
        public float LogGlow()
        {
            float s = 0;
            // Scans the whole padded array, but halo cells never have Log set, so only interior
            // logs add.
            for (int i = 0; i < LogHeat.Length; i++) if (Log[i]) s += LogHeat[i];
            return s;
        }

        /// Deposit heat/fuel/velocity along the injector's direction.
        public void Jet(Injector n, float strength, double now)
        {
            // The nozzle gets the next shared hue and is marked lit at time now.
            n.ColorIndex = _color++ % 4;
            n.Glow = 1f;
            n.LastFire = now;
            // Ray length in cells: strength 0 gives 0.18*128 ≈ 23, strength 1 gives 0.5*128 = 64.
            float len = (0.18f + 0.32f * strength) * W;
            float ox = n.X * W, oy = n.Y * H;
            float dl = MathF.Sqrt(n.DirX * n.DirX + n.DirY * n.DirY);
            float dx = n.DirX / dl, dy = n.DirY / dl;
            // Marches in 0.7-cell steps, so neighbouring splats overlap and cells near the ray
            // collect several deposits.
            for (float z = 0; z < len; z += 0.7f)
            {
                float cx = ox + dx * z;
                // The vertical step is stretched by W/H; with the defaults 128/96 that is about 1.33.
                float cy = oy + dy * z * ((float)W / H);
                // The +1 shifts into padded coordinates.
                int i = (int)cx + 1, j = (int)cy + 1;
                // The ray ends at the first point outside the interior.
                if (i < 1 || j < 1 || i > W || j > H) break;
                // Falloff from 1 at the nozzle to 0 at the far end.
                float a = 1f - z / len;
                // The splat widens along the ray; at strength 1 the radius grows from 2.08 to 4.28
                // cells.
                float r = 1.2f + 2.2f * strength * (0.4f + z / len);
                for (int y = (int)(j - r); y <= j + r; y++)
                    for (int x = (int)(i - r); x <= i + r; x++)
                    {
                        if (x < 1 || y < 1 || x > W || y > H) continue;
                        int k = I(x, y);
                        // Log cells only gain glow and char, both capped at 1; air cells gain
                        // heat, fuel and push along the ray.
                        if (Log[k]) { LogHeat[k] = MathF.Min(1f, LogHeat[k] + 0.25f * strength * a); Char[k] = MathF.Min(1f, Char[k] + 0.02f * strength); }
                        else { _t[k] += (0.6f + 1.4f * strength) * a; _fuel[k] += 0.5f * strength * a; _u[k] += dx * (90f + 220f * strength) * a; _v[k] += dy * (90f + 220f * strength) * a; }
                    }
            }
            Lit = true;
        }

        public void Step(float dt, double now)
        {
            // Keeps one step between 1 and 50 ms so advection and the spawn count stay bounded.
            dt = Math.Clamp(dt, 0.001f, 0.05f);
            // With Energy 0.5 this is 0.56.
            float flame = Lit ? 0.12f + 0.88f * Energy : 0.03f;

            // Logs: char toward the flame above them; above a glowing log the
            // air catches fire from below, so flame climbs whatever it burns.
            for (int j = 1; j <= H; j++)
                for (int i = 1; i <= W; i++)
                {
                    int c = I(i, j);
                    if (!Log[c])
                    {
                        // Combustion: hot fuel burns into heat and soot.
                        float flow = Math.Min(_fuel[c], dt * 2.5f * _t[c]);
                        // Each unit of fuel burned adds 1.5 heat and 0.6 soot.
                        _fuel[c] -= flow; _t[c] += flow * 1.5f; _s[c] += flow * 0.6f;
                        // Negative v is upward: heat lifts the cell and soot weighs it down at 20
                        // per unit.
                        _v[c] -= dt * (_t[c] * 260f * (0.6f + 0.6f * Energy) - _s[c] * 20f); // buoyancy
                        // Random sideways jitter, scaled by temperature capped at 1.
                        _u[c] += dt * ((float)_rng.NextDouble() - 0.5f) * 180f * MathF.Min(1f, _t[c]);
                        continue;
                    }
                    // Lit logs aim at the flame level, higher as they char; unlit logs settle to a
                    // faint ember glow.
                    float target = Lit ? flame * (0.5f + 0.5f * Char[c]) : 0.08f * (Char[c] + 0.2f);
                    // Approaches the target exponentially at about 0.6 per second.
                    LogHeat[c] += (target - LogHeat[c]) * dt * 0.6f;
                    // Row j-1 is above because y grows downward; for j=1 this is the halo row,
                    // which is never a log.
                    int above = I(i, j - 1);
                    if (!Log[above] && LogHeat[c] > 0.05f)
                    {
                        // A glowing log heats the air above it and releases fuel into it.
                        float flick = 0.6f + 0.8f * (float)_rng.NextDouble();
                        _t[above] += LogHeat[c] * dt * 9f * flick * (0.4f + Energy);
                        _fuel[above] += LogHeat[c] * dt * 4f * flick;
                        _v[above] -= dt * 40f * LogHeat[c];
                        if (Lit) Char[c] = MathF.Min(1f, Char[c] + dt * 0.004f * LogHeat[c]); // burns away
                    }
                    // Clears flow and scalars inside logs each step so they act as solid.
                    _u[c] = 0; _v[c] = 0; _t[c] = 0; _s[c] = 0; // logs don't flow
                }

            (_u, _u0) = (_u0, _u); (_v, _v0) = (_v0, _v);
            // After the swap the old velocity sits in _u0/_v0; both components trace through it,
            // and modes 1 and 2 negate u at side walls and v at top and bottom.
            Advect(1, _u, _u0, _u0, _v0, dt);
            Advect(2, _v, _v0, _u0, _v0, dt);
            // Projects before the scalars move so they ride a divergence-free field.
            Project();

            (_t, _t0) = (_t0, _t); (_s, _s0) = (_s0, _s); (_fuel, _fuel0) = (_fuel0, _fuel);
            Advect(0, _t, _t0, _u, _v, dt);
            Advect(0, _s, _s0, _u, _v, dt);
            Advect(0, _fuel, _fuel0, _u, _v, dt);

            // Fades are per 1/60 s frame raised to dt*60, so at dt=1/60 heat keeps 93% regardless
            // of frame rate.
            float heatFade = MathF.Pow(0.93f, dt * 60), sootFade = MathF.Pow(0.985f, dt * 60), velFade = MathF.Pow(0.98f, dt * 60);
            for (int i = 0; i < _t.Length; i++)
            {
                _t[i] *= heatFade; _s[i] *= sootFade; _fuel[i] *= heatFade; _u[i] *= velFade; _v[i] *= velFade;
            }

            // Embers: spawn above the burning coals, arc up under drag, cool.
            int spawn = (int)((Lit ? 2f + 10f * Energy : 0.3f) * dt * 30 + _rng.NextDouble());
            // At most 220 embers live at once.
            for (int s = 0; s < spawn && Embers.Count < 220; s++)
                Embers.Add(new Ember
                {
                    X = 0.32f + 0.36f * (float)_rng.NextDouble(),
                    Y = 0.82f,
                    Vx = ((float)_rng.NextDouble() - 0.5f) * 0.12f,
                    Vy = -0.15f - 0.35f * (float)_rng.NextDouble() * (0.4f + Energy),
                    Life = 1.5f + 2f * (float)_rng.NextDouble(),
                    Heat = 1f
                });
            foreach (var e in Embers)
            {
                // A small sideways sway that depends on time and height.
                e.X += e.Vx * dt + MathF.Sin((float)now * 3f + e.Y * 20f) * 0.01f * dt;
                e.Y += e.Vy * dt;
                // Drag acts only on the vertical speed.
                e.Vy *= 0.995f;
                e.Life -= dt;
                e.Heat = MathF.Max(0, e.Heat - dt * 0.4f);
            }
            // Embers die when their life runs out or once they rise past the top edge.
            Embers.RemoveAll(e => e.Life <= 0 || e.Y < -0.05f);
            // A fired nozzle's glow fades from 1 to 0 in 0.4 s.
            foreach (var n in Nozzles) n.Glow = MathF.Max(0, n.Glow - dt * 2.5f);
        }

        /// <summary>
        /// Semi-Lagrangian step that traces each interior cell back along the velocity and reads d0
        /// there bilinearly.
        /// </summary>
        void Advect(int bnd, float[] d, float[] d0, float[] u, float[] v, float dt)
        {
            // The back-trace distance is 0.5 * dt * velocity in cells.
            for (int j = 1; j <= H; j++)
                for (int i = 1; i <= W; i++)
                {
                    int c = I(i, j);
                    // The clamp keeps the sample between 0.5 and W+0.5, so i0+1 reaches at most
                    // the halo column W+1.
                    float x = Math.Clamp(i - u[c] * 0.5f * dt, 0.5f, W + 0.5f);
                    float y = Math.Clamp(j - v[c] * 0.5f * dt, 0.5f, H + 0.5f);
                    // For example x=3.25 gives i0=3 and s=0.25, a 75/25 blend of columns 3 and 4.
                    int i0 = (int)x, j0 = (int)y; float s = x - i0, t = y - j0;
                    d[c] = (1 - s) * ((1 - t) * d0[I(i0, j0)] + t * d0[I(i0, j0 + 1)]) +
                           s * ((1 - t) * d0[I(i0 + 1, j0)] + t * d0[I(i0 + 1, j0 + 1)]);
                }
            // Refreshes the halo so later reads at the edges see the wall rule.
            Bound(bnd, d);
        }

        void Project()
        {
            for (int j = 1; j <= H; j++)
                for (int i = 1; i <= W; i++)
                {
                    int c = I(i, j);
                    // Central-difference divergence, scaled so the pressure solve below uses a
                    // unit stencil.
                    _div[c] = -0.5f / W * (_u[c + 1] - _u[c - 1] + _v[c + W + 2] - _v[c - (W + 2)]);
                    _p[c] = 0;
                }
            Bound(0, _div); Bound(0, _p);
            // Twelve in-place Gauss-Seidel sweeps, each using neighbours already updated in the
            // same sweep, with the halo refreshed after each.
            for (int k = 0; k < 12; k++)
            {
                for (int j = 1; j <= H; j++)
                    for (int i = 1; i <= W; i++)
                        _p[I(i, j)] = (_div[I(i, j)] + _p[I(i - 1, j)] + _p[I(i + 1, j)] + _p[I(i, j - 1)] + _p[I(i, j + 1)]) / 4;
                Bound(0, _p);
            }
            for (int j = 1; j <= H; j++)
                for (int i = 1; i <= W; i++)
                {
                    int c = I(i, j);
                    // Subtracting the pressure gradient removes most of the divergence.
                    _u[c] -= 0.5f * W * (_p[c + 1] - _p[c - 1]);
                    _v[c] -= 0.5f * W * (_p[c + W + 2] - _p[c - (W + 2)]);
                }
            Bound(1, _u); Bound(2, _v);
        }

        /// <summary>
        /// Mode 1 negates at the left and right walls, mode 2 at the top and bottom, and mode 0
        /// copies; the four corner cells are not written.
        /// </summary>
        void Bound(int b, float[] x)
        {
            for (int i = 1; i <= W; i++) { x[I(i, 0)] = b == 2 ? -x[I(i, 1)] : x[I(i, 1)]; x[I(i, H + 1)] = b == 2 ? -x[I(i, H)] : x[I(i, H)]; }
            for (int j = 1; j <= H; j++) { x[I(0, j)] = b == 1 ? -x[I(1, j)] : x[I(1, j)]; x[I(W + 1, j)] = b == 1 ? -x[I(W, j)] : x[I(W, j)]; }
        }

        /// Blackbody-ish ramp: black < dull red < orange < yellow < white.
        public static Rgb Blackbody(float t, Rgb tint)
        {
            // Inputs are capped at 1.6, where the ramp reaches near-white.
            t = Math.Clamp(t, 0, 1.6f);
            // Breakpoints at 0.25, 0.55 and 0.9 set where each colour band starts.
            Rgb c = t < 0.25f ? Rgb.Lerp(new Rgb(0, 0, 0, 1), new Rgb(0.55f, 0.04f, 0.01f, 1), t / 0.25f)
                  : t < 0.55f ? Rgb.Lerp(new Rgb(0.55f, 0.04f, 0.01f, 1), new Rgb(1f, 0.42f, 0.05f, 1), (t - 0.25f) / 0.3f)
                  : t < 0.9f ? Rgb.Lerp(new Rgb(1f, 0.42f, 0.05f, 1), new Rgb(1f, 0.85f, 0.35f, 1), (t - 0.55f) / 0.35f)
                  : Rgb.Lerp(new Rgb(1f, 0.85f, 0.35f, 1), new Rgb(1f, 0.97f, 0.85f, 1), Math.Clamp((t - 0.9f) / 0.7f, 0, 1));
            // Tint mixes in only above t=0.6, up to 35% from t=1.3, and by channel maximum, so it
            // can only brighten.
            return Rgb.Lerp(c, new Rgb(MathF.Max(c.R, tint.R), MathF.Max(c.G, tint.G), MathF.Max(c.B, tint.B), 1), Math.Clamp((t - 0.6f) * 0.5f, 0, 0.35f));
        }

        /// Renders to premultiplied BGRA bytes at W x H. Dark background: the
        /// mini-scene canvas is near-black, so the flame is the whole image.
        public void WriteBgra(byte[] dst, Palette pal)
        {
            // dst must hold W*H*4 bytes; the halo is skipped.
            int o = 0;
            var charRed = new Rgb(0.33f, 0.20f, 0.11f, 1);
            var ash = new Rgb(0.06f, 0.05f, 0.05f, 1);
            for (int j = 1; j <= H; j++)
                for (int i = 1; i <= W; i++)
                {
                    int c = I(i, j);
                    float r, g, b, a;
                    if (Log[c])
                    {
                        // The surface goes from charred red to ash as Char rises.
                        var surf = Rgb.Lerp(charRed, ash, Char[c]);
                        float flick = 0.85f + 0.15f * MathF.Sin(i * 0.9f + j * 0.15f);
                        var hot = Blackbody(0.25f + LogHeat[c] * 0.7f, pal.Accent);
                        // The glow shows more on charred wood; LogHeat 0.625 or more gives full
                        // weight times the char factor.
                        float k = MathF.Min(1f, LogHeat[c] * 1.6f) * (0.4f + 0.6f * Char[c]);
                        r = surf.R * flick * (1 - k) + hot.R * k;
                        g = surf.G * flick * (1 - k) + hot.G * k;
                        b = surf.B * flick * (1 - k) + hot.B * k;
                        a = 1;
                    }
                    else
                    {
                        float tt = _t[c];
                        float soot = MathF.Min(1f, _s[c] * 0.8f);
                        var col = Blackbody(tt * 1.35f, pal.Accent);
                        // Air reaches full alpha from a temperature of about 0.385.
                        float alpha = MathF.Min(1f, tt * 2.6f);
                        // Soot shows only where the flame is not opaque, as a faint grey with a
                        // little extra blue.
                        float sm = soot * 0.45f * (1 - alpha);
                        // Colour is multiplied by alpha, keeping the output premultiplied.
                        r = col.R * alpha + 0.08f * sm;
                        g = col.G * alpha + 0.08f * sm;
                        b = col.B * alpha + 0.09f * sm;
                        a = MathF.Min(1f, alpha + sm);
                    }
                    // Bytes are written in blue, green, red, alpha order.
                    dst[o + 0] = (byte)(Math.Clamp(b, 0f, 1f) * 255f);
                    dst[o + 1] = (byte)(Math.Clamp(g, 0f, 1f) * 255f);
                    dst[o + 2] = (byte)(Math.Clamp(r, 0f, 1f) * 255f);
                    dst[o + 3] = (byte)(Math.Clamp(a, 0f, 1f) * 255f);
                    o += 4;
                }
        }
    }

    /// <summary>A spark that leaves the logs; X and Y in 0..1 of the scene, Heat 1 fresh to 0 cold.</summary>
    public sealed class Ember
    {
        public float X { get; set; }
        public float Y { get; set; }
        /// <summary>
        /// Velocity in scene fractions per second; negative Vy moves upward.
        /// </summary>
        public float Vx { get; set; }
        public float Vy { get; set; }
        /// <summary>
        /// Seconds left; new embers get between 1.5 and 3.5.
        /// </summary>
        public float Life { get; set; }
        public float Heat { get; set; }
    }
}
