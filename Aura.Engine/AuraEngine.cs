using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using Aura.Logic;

namespace Aura.Engine;

public sealed class AuraEngine : IDisposable
{
    private readonly EngineOptions _options;
    private readonly MediaWatcher _media = new();
    private readonly AudioMeter _audio = new();
    private readonly WallpaperHost _host = new();
    private volatile AuraSettings _settings;
    private readonly Thread _thread;
    private volatile bool _stop;
    private volatile bool _userPaused;
    private nint _hwnd;
    private Native.WndProc? _proc;

    public string Status { get; private set; } = "starting";
    public string Adapter { get; private set; } = "";
    public string HostMode => _host.Mode;
    /// <summary>Rolling per-frame costs, for the settings window.</summary>
    public double AvgFrameMs { get; private set; }
    public double Fps { get; private set; }
    /// <summary>Why the wallpaper is currently paused, or null.</summary>
    public string? PauseReason { get; private set; }
    /// <summary>Requested from the tray. Auto-pause always wins while it's active.</summary>
    public bool UserPaused { get => _userPaused; set => _userPaused = value; }
    /// <summary>True while WASAPI loopback is actually running. The effect reacts
    /// to what you *hear*, so this is surfaced rather than left to be guessed.</summary>
    public bool AudioRunning => _audio.Running;

    public event Action? Exited;

    public AuraEngine(EngineOptions options, AuraSettings s)
    {
        _options = options;
        _settings = s;
        _thread = new Thread(Run) { Name = "Aura render", IsBackground = true };
        _thread.SetApartmentState(ApartmentState.STA);
    }

    public void Start() => _thread.Start();
    public void Apply(AuraSettings s) => _settings = s.Clone();
    public AuraSettings Settings => _settings;
    private void Log(string s) => _options.Log?.Invoke(s);

    private nint CreateWindow()
    {
        // The delegate is kept in a field so the garbage collector can't reclaim it while native
        // code still calls through the function pointer.
        _proc ??= WndProc;
        var wc = new Native.WNDCLASSEX
        {
            cbSize = Marshal.SizeOf<Native.WNDCLASSEX>(),
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_proc),
            hInstance = Native.GetModuleHandle(0),
            lpszClassName = "AuraWallpaper" + Environment.ProcessId,
            hCursor = Native.LoadCursor(0, 32512),
        };
        Native.RegisterClassEx(ref wc);

        if (_options.Windowed is { } wh)
            return Native.CreateWindowEx((uint)(Native.WS_EX_NOACTIVATE | Native.WS_EX_TOOLWINDOW), wc.lpszClassName,
                "Aura (test instance)", unchecked((int)0x90000000) /*WS_POPUP | WS_VISIBLE*/,
                -32000, -32000, wh.W, wh.H, 0, 0, wc.hInstance, 0); // Parked off-screen. Never an interactive desktop.
        var vs = Native.VirtualScreen();
        return Native.CreateWindowEx((uint)(Native.WS_EX_NOACTIVATE | Native.WS_EX_TOOLWINDOW), wc.lpszClassName,
            "Aura wallpaper", Native.WS_POPUP, vs.Left, vs.Top, vs.Width, vs.Height,
            0, 0, wc.hInstance, 0);
    }

    /// <summary>
    /// Rectangles are made relative to the virtual screen origin, so a monitor at (-1920, 0) with
    /// vs.Left -1920 maps to X 0.
    /// </summary>
    private List<MonitorView> Views(out int w, out int h)
    {
        if (_options.Windowed is { } wh)
        {
            Native.GetClientRect(_hwnd, out var rc);
            w = rc.Width; h = rc.Height;
            var all = new RectangleF(0, 0, w, h);
            // No monitor geometry in test instances; derive a scale from height.
            return [new MonitorView(all, all, Math.Clamp(h / 1080f * 1.15f, 0.75f, 2f))];
        }
        var vs = Native.VirtualScreen();
        w = vs.Width; h = vs.Height;
        var list = new List<MonitorView>();
        foreach (var m in Native.Monitors())
        {
            var full = new RectangleF(m.Bounds.Left - vs.Left, m.Bounds.Top - vs.Top, m.Bounds.Width, m.Bounds.Height);
            // WorkView is the one with an origin. Copying Work.Width into a full
            // RectangleF leaves X=Y=0, which pushed every non-primary monitor's
            // reserved bottom band off its own screen.
            var work = new RectangleF(m.Work.Left - vs.Left, m.Work.Top - vs.Top, m.Work.Width, m.Work.Height);
            list.Add(new MonitorView(full, work, Math.Clamp(m.Scale, 0.75f, 3f)));
        }
        return list;
    }

    private void Run()
    {
        // Without this, Sleep() and wait timeouts round to the ~15.6 ms system tick,
        // so "30 fps" actually lands on 25 to 31 and the cost varies run to run.
        Native.timeBeginPeriod(1);

        Renderer? renderer = null;
        try
        {
            // This waits up to 5 s for media hookup, then carries on even if it hasn't finished.
            if (!_options.ForceIdle && !_options.Demo) _media.StartAsync().Wait(5000);
            _hwnd = CreateWindow();
            if (_options.Windowed == null)
            {
                var attached = _host.Attach(_hwnd, Native.VirtualScreen());
                Log($"host: {_host.Mode} attached={attached} (details: {WallpaperHost.LogPath})");
                if (!attached) Status = "couldn't attach to the desktop, retrying";
            }
            var views = Views(out int w, out int h);
            renderer = new Renderer(_hwnd, w, h);
            Adapter = renderer.Adapter;
            Log($"adapter: {Adapter}  size {w}x{h}  monitors {views.Count}");
            Status = "running";
            // The renderer is passed by ref because the loop replaces it after a device loss or a
            // re-attach, so the finally block disposes the current one.
            Loop(ref renderer!, views);
        }
        catch (Exception e) { Status = "error: " + e.GetType().Name + ": " + e.Message; Log(Status); }
        finally
        {
            // Teardown order is renderer first, then audio and media, then restoring the host
            // before destroying the window it was parented to.
            renderer?.Dispose();
            _audio.Stop();
            _media.Dispose();
            if (_options.Windowed == null) _host.Restore();
            if (_hwnd != 0) Native.DestroyWindow(_hwnd);
            Native.timeEndPeriod(1);
            Exited?.Invoke();
        }
    }

    private void Loop(ref Renderer renderer, List<MonitorView> views)
    {
        var clk = Stopwatch.StartNew();
        // nextCheck starts at -10 so the first pass runs the once-a-second checks straight away.
        // shotAt -1 means no shot is taken.
        double last = 0, nextCheck = -10, shotAt = _options.ShotPath != null ? _options.ShotAfter : -1;
        bool shotDone = false;
        var pal = Palette.Nebula;
        var palTarget = Palette.Nebula;
        string trackKey = ""; // Song and cover; a change re-derives the target palette.
        float songMix = 0;
        int seenArt = -1;
        var track = new TrackInfo();
        var demoArtAt = DateTimeOffset.Now;
        if (_options.Demo) track = Demo.Track(demoArtAt);

        double acc = 0; int frames = 0; double tLast = 0;
        var synth = new SyntheticBeats();
        bool paused = false;

        while (!_stop)
        {
            while (Native.PeekMessage(out var m, 0, 0, 0, 1))
            {
                Native.TranslateMessage(ref m);
                Native.DispatchMessage(ref m);
            }

            double t = clk.Elapsed.TotalSeconds;
            var s = _settings;

            // Pause state, host health, monitor layout and audio start/stop are checked about once
            // a second, not every frame.
            if (t - nextCheck > 1.0)
            {
                nextCheck = t;
                PauseReason = _userPaused ? "paused from tray" : AutoPause(s);
                paused = PauseReason != null;
                // Explorer has been seen to re-raise WorkerW after a teams call; the z-list
                // shows it sitting above our window while we keep drawing.
                if (_options.Windowed == null && _host.Covered)
                {
                    _host.FixZ();
                    Log("wallpaper layer was raised above us, fixed z-order");
                }

                if (_options.Windowed == null && !_host.StillAttached && !_stop)
                {
                    Log("desktop changed, re-attaching");
                    // The renderer is bound to the old window, so it is disposed before a new
                    // window and renderer replace it.
                    renderer.Dispose();
                    if (Native.IsWindow(_hwnd)) Native.DestroyWindow(_hwnd);
                    _hwnd = CreateWindow();
                    _host.Attach(_hwnd, Native.VirtualScreen());
                    views = Views(out int nw, out int nh);
                    renderer = new Renderer(_hwnd, nw, nh);
                    // The new renderer has no cover yet: empty keys send it the song's or the demo's.
                    seenArt = -1; trackKey = "";
                }
                else
                {
                    var n = Views(out int w, out int h);
                    // Any change in monitor geometry, count or scale re-attaches the host and
                    // resizes the swap chain.
                    if (n.Count != views.Count || !n.SequenceEqual(views))
                    {
                        views = n;
                        if (_options.Windowed == null) _host.Attach(_hwnd, Native.VirtualScreen());
                        renderer.Resize(w, h);
                    }
                }

                // Loopback runs only when a real song is playing and nothing is paused. Otherwise
                // synthetic beats drive the frame.
                bool want = s.AudioReactive && !paused && !_options.Demo && track.HasSong;
                if (want && !_audio.Running) _audio.Start();
                else if (!want && _audio.Running) _audio.Stop();

                if (_options.ExitAfter > 0 && t > _options.ExitAfter) _stop = true;
            }

            // While paused, the loop only pumps messages every 250 ms, unless a pending --shot
            // still needs frames.
            if (paused && !(shotAt > 0 && !shotDone))
            {
                Native.MsgWaitForMultipleObjects(0, 0, false, 250, Native.QS_ALLINPUT);
                // Resetting last keeps the first dt after resuming from jumping, although it is
                // clamped to 0.1 anyway.
                last = clk.Elapsed.TotalSeconds;
                continue;
            }

            if (!_options.Demo && !_options.ForceIdle && _media.Version != seenArt)
            {
                seenArt = _media.Version;
                track = _media.Track;
                renderer.SetArt(_media.Art);
            }
            if (_options.Demo && trackKey == "")
            {
                var demo = Demo.Art(320);
                renderer.SetArt((demo, 320, 320, "demo"));
            }

            bool wantSong = !_options.ForceIdle && track.HasSong;
            // An empty key means idle, so a song or cover change, or going idle, retunes the
            // palette exactly once.
            var key = wantSong ? track.SongKey + "|" + track.ArtKey : "";
            if (key != trackKey)
            {
                trackKey = key;
                if (!wantSong) palTarget = Palette.Nebula;
                else if (_options.Demo) palTarget = PaletteExtractor.Extract(Demo.Art(320), 320, 320);
                else if (_media.Art is var (a, aw, ah, _)) palTarget = PaletteExtractor.Extract(a, aw, ah);
                else
                {
                    // With no cover, the hue comes from the song key's hash, so each song gets a
                    // stable colour within a run.
                    var accent = PaletteExtractor.Vivid(Rgb.FromHsv(Math.Abs(track.SongKey.GetHashCode()) % 360, 0.7f, 0.8f));
                    palTarget = new Palette(accent, Rgb.FromHsv(0, 0, 0.8f), accent, accent.Scale(0.15f), accent);
                }
                Log("track: " + (wantSong ? "song" : "idle"));
            }

            // Seconds, not frames: a stall before a screenshot must not skip the transition.
            float dt = (float)Math.Clamp(t - last, 0.001, 0.1);
            last = t;
            // The exponential blend is frame-rate independent. At rate 1.6 about 80% of the change
            // is done after 1 s.
            pal = Palette.Lerp(pal, palTarget, 1f - MathF.Exp(-dt * 1.6f));
            // Ease the song panel in and out rather than switching it.
            songMix += ((wantSong ? 1 : 0) - songMix) * (1f - MathF.Exp(-dt * 1.4f));
            // Snapping at 0.002 lets songMix reach exactly 0 or 1 instead of approaching it
            // forever.
            if (MathF.Abs(songMix - (wantSong ? 1 : 0)) < 0.002f) songMix = wantSong ? 1 : 0;

            // ---- audio
            var tuning = s.TuningFor(s.Style);
            _audio.Sensitivity = (float)tuning.Sensitivity;
            var songPaused = wantSong && track.Status == PlayState.Paused;
            float level, bass, mid, high;
            List<(Band, float)> hits;
            // Near-silence on loopback falls back to synthetic beats, so quiet passages still
            // animate.
            if (_audio.Running && _audio.Level > 0.002f)
            {
                level = _audio.Level; bass = _audio.Bass; mid = _audio.Mid; high = _audio.High;
                hits = _audio.TakeHits();
            }
            else
            {
                if (_audio.Running) _audio.TakeHits(); // Don't let the queue grow behind a slow spell.
                synth.Strength = (_options.Demo ? 1f : 0.55f) * (float)Math.Clamp(tuning.Sensitivity, 0.5, 1.5);
                (level, bass, mid, high, hits) = songPaused ? (0, 0, 0, 0, new()) : synth.Step(t);
            }

            var input = new FrameInput
            {
                Style = s.Style,
                Track = _options.Demo ? track with { PositionUpdated = demoArtAt } : track,
                Palette = pal,
                SongMix = songMix,
                Time = t,
                Dt = dt,
                Level = level,
                Bass = bass,
                Mid = mid,
                High = high,
                Hits = hits,
                Monitors = views,
                ShowPanel = s.ShowPanel,
                Now = DateTimeOffset.Now,
                Intensity = (float)tuning.Intensity
            };

            // Compositor 1800, driver exception 0xC0000005, faulting in atidxx64.dll
            // on Hyper-V gfx. If the adapter goes away, recreate it instead of dying.
            long ft0 = Stopwatch.GetTimestamp();
            try
            {
                renderer.Render(input);
                if (shotAt > 0 && !shotDone && t >= shotAt)
                {
                    shotDone = true;
                    SaveShot(renderer.ReadBack(), _options.ShotPath!);
                }
                var p = _snapshotPath;
                if (p != null)
                {
                    _snapshotPath = null;
                    bool ok = SaveShot(renderer.ReadBack(), p) && SetStaticWallpaper(p);
                    (_snapshotDone, var cb) = (null, _snapshotDone);
                    cb?.Invoke(ok);
                }
                renderer.Present();
            }
            catch (SharpGen.Runtime.SharpGenException e)
            {
                Log("device lost: " + e.Message);
                renderer.Dispose();
                Thread.Sleep(500);
                views = Views(out int nw, out int nh);
                renderer = new Renderer(_hwnd, nw, nh);
                // Force a palette retune and send the cover to the new renderer.
                seenArt = -1; trackKey = "";
                continue;
            }

            double cost = Stopwatch.GetElapsedTime(ft0).TotalMilliseconds;
            acc += cost; frames++;
            if (t - tLast >= 2.0)
            {
                AvgFrameMs = acc / Math.Max(1, frames);
                Fps = frames / (t - tLast);
                if (_options.Stats) Log($"stats fps={Fps:0.0} frameMs={AvgFrameMs:0.00} style={s.Style} song={wantSong} audio={(_audio.Running ? "loopback" : "synthetic")} pause={PauseReason ?? "none"} host={_host.Mode} covered={_host.Covered}");
                (acc, frames, tLast) = (0, 0, t);
            }

            // FrameRate caps the loop.
            double frameBudget = 1.0 / Math.Max(15, s.FrameRate);
            double spent = clk.Elapsed.TotalSeconds - t;
            int sleepMs = (int)((frameBudget - spent) * 1000);
            if (sleepMs > 0)
                Native.MsgWaitForMultipleObjects(0, 0, false, (uint)sleepMs, Native.QS_ALLINPUT);
        }
    }

    private static string? AutoPause(AuraSettings s)
    {
        if (s.PauseOnBatterySaver)
        {
            try { if (Windows.System.Power.PowerManager.EnergySaverStatus == Windows.System.Power.EnergySaverStatus.On) return "battery saver"; }
            catch { }
        }
        if (s.PauseOnFullscreen)
        {
            // Shell's own verdict covers DirectX, presentation mode and D3D exclusive
            // fullscreen - GetForegroundWindow alone misses every one of those.
            if (Native.SHQueryUserNotificationState(out int qs) == 0 &&
                qs is 2 or 3 or 4 /*Busy/D3D full screen/PresentationMode*/)
                return "full-screen app";

            // Backstop for apps that don't report it, e.g. a video player in a window.
            var fg = Native.GetForegroundWindow();
            if (fg != 0 && fg != Native.GetShellWindow() && fg != Native.GetDesktopWindow())
            {
                string cls = Native.ClassName(fg);
                int style = Native.GetWindowLong(fg, Native.GWL_STYLE);
                // A window counts as framed only with the full caption style, meaning both border
                // and title bits, or when maximized.
                bool framed = (style & Native.WS_CAPTION) == Native.WS_CAPTION || (style & 0x01000000 /*WS_MAXIMIZE*/) != 0;
                bool shellish = cls is "Progman" or "WorkerW" or "Shell_TrayWnd";
                // Neither captioned nor maximized, yet covering a whole monitor:
                // someone's borderless fullscreen.
                if (!framed && !shellish && Native.GetWindowRect(fg, out var r))
                    foreach (var m in Native.Monitors())
                        if (r.Left <= m.Bounds.Left && r.Top <= m.Bounds.Top && r.Right >= m.Bounds.Right && r.Bottom >= m.Bounds.Bottom)
                            return "full-screen app";
            }
        }
        return null;
    }

    private volatile string? _snapshotPath;
    private Action<bool>? _snapshotDone;

    /// <summary>Save the next rendered frame to <paramref name="path"/> and set it as
    /// the static desktop wallpaper. <paramref name="done"/> is called on the render
    /// thread with the result.</summary>
    public void SaveFrameAsWallpaper(string path, Action<bool> done)
    {
        // Can't block here. ReadBack touches the same device while Run() is inside
        // Present, so the render thread picks the request up between frames.
        _snapshotDone = done;
        _snapshotPath = path;
    }

    private static unsafe bool SetStaticWallpaper(string path)
    {
        // SystemParametersInfo needs an absolute path, so a relative one is resolved against the
        // current directory.
        fixed (char* p = Path.GetFullPath(path))
            return Native.SystemParametersInfo(Native.SPI_SETDESKWALLPAPER, 0, p,
                Native.SPIF_UPDATEINIFILE | Native.SPIF_SENDCHANGE);
    }

    private bool SaveShot((byte[]? bgra, int w, int h) img, string path)
    {
        try
        {
            // The output folder is created first, so writing to a new folder works.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            // WIC's BitmapEncoder works through a Windows.Storage.Streams stream, so
            // encode into memory and hand the bytes to File. Needs a WinRT dispatcher-
            // free context, which a plain thread satisfies.
            using var mem = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            var enc = Windows.Graphics.Imaging.BitmapEncoder
                .CreateAsync(Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId, mem).AsTask().Result;
            enc.SetPixelData(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
                Windows.Graphics.Imaging.BitmapAlphaMode.Ignore,
                (uint)img.w, (uint)img.h, 96, 96, img.bgra!);
            // The encoder must be flushed before the stream size is read, or mem.Size doesn't
            // include the PNG data.
            enc.FlushAsync().AsTask().Wait();
            var bytes = new byte[mem.Size];
            // The stream is rewound because it sits at the end after encoding, and reading from
            // there would return nothing.
            mem.Seek(0);
            using (var rd = new Windows.Storage.Streams.DataReader(mem))
            {
                rd.LoadAsync((uint)mem.Size).AsTask().Wait();
                rd.ReadBytes(bytes);
            }
            File.WriteAllBytes(path, bytes);
            Log($"shot saved {path} {img.w}x{img.h}");
            return true;
        }
        catch (Exception e) { Log("shot failed: " + e.Message); return false; }
    }

    /// <summary>Graceful stop - returns while Run() is still going, because the
    /// hang guard has to be able to call this from the UI thread.</summary>
    public void Stop(int waitMs = 4000) { _stop = true; if (_thread.IsAlive) _thread.Join(waitMs); }
    public void Dispose() => Stop(4000);

    private nint WndProc(nint h, uint m, nint w, nint l)
    {
        // Only the windowed test instance closes on WM_CLOSE. The wallpaper window ignores it and
        // lets it fall through to DefWindowProc.
        if (m == Native.WM_CLOSE && _options.Windowed != null) { _stop = true; return 0; }
        if (m == Native.WM_ERASEBKGND) return 1; // We fill every pixel ourselves.
        return Native.DefWindowProc(h, m, w, l);
    }
}

/// <summary>
/// Invented beats when there's nothing playing, so the wallpaper is alive instead of a
/// static gradient. Deliberately conservative: its only job is to keep idle interesting,
/// not to suggest a beat-tracker exists.
/// </summary>
internal sealed class SyntheticBeats
{
    /// <summary>Tuning sensitivity folded into synthetic amplitude, so "subtle" really
    /// is quieter without digging up real audio.</summary>
    public float Strength = 1f;
    private int _lastStep = -1;

    public (float Level, float Bass, float Mid, float High, List<(Band, float)> Hits) Step(double t)
    {
        // Steps are quarter seconds. s runs through an 8-step cycle with bass on 0 and 4, mid on 2
        // and 6, and high on the odd steps.
        int step = (int)(t * 4);
        var hits = new List<(Band, float)>();
        // Hits fire once per step change, so a frame rate above 4 fps doesn't repeat them.
        if (step != _lastStep)
        {
            _lastStep = step;
            int s = step % 8;
            float amp = 0.75f + 0.25f * MathF.Sin(step * 0.37f); // Slight natural variation.
            if (s % 4 == 0) hits.Add((Band.Bass, Math.Clamp(amp * Strength, 0.2f, 1f)));
            if (s == 2 || s == 6) hits.Add((Band.Mid, Math.Clamp(0.8f * amp * Strength, 0.2f, 1f)));
            if (s % 2 == 1) hits.Add((Band.High, Math.Clamp(0.5f * Strength, 0.2f, 1f)));
        }
        // phase runs from 0 to 1 within a step, so env decays from 1 to about 0.018 before the
        // next step.
        float phase = (float)(t * 4 - step);
        float env = MathF.Exp(-phase * 4f);
        float level = 0.45f + 0.25f * env;   // Pumps gently with the beat.
        float bass = ((step % 4 == 0) ? env : 0.2f) * Strength;
        return (level * Strength, bass, 0.4f * Strength, 0.3f * Strength, hits);
    }
}
