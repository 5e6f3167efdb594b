/*
 * Turns command-line arguments into engine switches: each recognised flag sets a field, flags with
 * a value read the next argument and skip past it, and unrecognised arguments are ignored.
 */
using System.Globalization;

namespace Aura.Engine;

public sealed class EngineOptions
{
    public bool TestInstance;
    public (int W, int H)? Windowed;
    public bool Demo;
    public bool ForceIdle;
    public string? ShotPath;
    /// <summary>When to capture --shot, seconds after launch. Defaults late enough
    /// that an intro/outro holdover has finished fading before the frame is taken.</summary>
    public double ShotAfter = 6.0;
    public double ExitAfter;
    public bool Stats;
    public Action<string>? Log;

    public static EngineOptions Parse(string[] args)
    {
        var o = new EngineOptions();
        for (int i = 0; i < args.Length; i++)
        {
            // Lowercasing makes flag names case-insensitive; values are read from args directly,
            // so their case is kept.
            string a = args[i].ToLowerInvariant();
            switch (a)
            {
                case "--test-instance": o.TestInstance = true; break;
                case "--windowed":
                    {
                        var v = Arg(i); i++;
                        // A missing value falls back to 1600x900; a value without an 'x' throws
                        // when p[1] is indexed, and non-numbers throw from int.Parse.
                        var p = (v ?? "1600x900").Split('x');
                        o.Windowed = (int.Parse(p[0]), int.Parse(p[1]));
                        break;
                    }
                case "--demo": o.Demo = true; break;
                case "--idle": o.ForceIdle = true; break;
                case "--shot": o.ShotPath = Arg(i); i++; break;
                case "--shot-after": o.ShotAfter = double.Parse(Arg(i) ?? "6", CultureInfo.InvariantCulture); i++; break;
                // Zero, the default, leaves auto-exit off, since the render loop checks it only
                // when positive.
                case "--exit-after": o.ExitAfter = double.Parse(Arg(i) ?? "0", CultureInfo.InvariantCulture); i++; break;
                case "--stats": o.Stats = true; break;
            }
            string? Arg(int j) => j + 1 < args.Length ? args[j + 1] : null;
        }
        return o;
    }
}
