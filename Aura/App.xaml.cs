/*
 * Starts the live wallpaper app: it reads options and settings, starts the engine when wallpaper
 * is enabled, and sets up a tray icon whose actions run on the UI dispatcher. Settings are held
 * here. The engine gets a clone when it starts, and later edits reach it only through
 * SaveAndApply. The main window is created on demand and forgotten when closed. Quit shuts down
 * the window, engine and tray once and then exits.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Aura.Engine;
using Aura.Logic;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Navigation;
using Windows.Foundation.Collections;

namespace Aura;

public partial class App : Microsoft.UI.Xaml.Application
{
    public static App Current { get; private set; } = null!;
    private TrayIcon? _tray;
    private MainWindow? _window;
    private bool _exiting;

    public DispatcherQueue Dispatcher { get; private set; } = null!;
    public AuraEngine? Engine { get; private set; }
    public bool TestInstance { get; private set; }
    public AuraSettings Settings { get; private set; } = new();
    private string _settingsPath = AuraSettings.DefaultPath;
    private EngineOptions _opts = new();

    public App()
    {
        Current = this;
        this.InitializeComponent();
        // Shutdown is explicit, so closing the main window leaves the app running in the tray, and
        // only Exit in Quit ends it.
        this.DispatcherShutdownMode = DispatcherShutdownMode.OnExplicitShutdown;
        // UI-thread exceptions are marked handled so they do not end the process.
        this.UnhandledException += (_, e) => { e.Handled = true; };
        // On a crash or process exit the engine is still asked to stop, with a bounded wait.
        AppDomain.CurrentDomain.UnhandledException += (_, _) => Engine?.Stop(1500);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Engine?.Stop(1500);
        TaskScheduler.UnobservedTaskException += (_, e) => e.SetObserved();
    }
    static void Out(string s) { try { Console.WriteLine(s); Console.Out.Flush(); } catch { } }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        Dispatcher = DispatcherQueue.GetForCurrentThread();
        var argv = Program.Args;

        var opts = EngineOptions.Parse(argv);
        TestInstance = opts.TestInstance;
        bool existed;
        if (TestInstance)
        {
            Settings = new AuraSettings();
            // Test instances start from default settings and count as existing, so the first-run
            // check below never forces the window open.
            existed = true;
        }
        else
            Settings = AuraSettings.Load(_settingsPath, out existed);

        // quick overrides
        int si = Array.IndexOf(argv, "--style");
        // The bounds check ensures a value follows --style, and an unrecognised name leaves the
        // saved style unchanged.
        if (si >= 0 && si + 1 < argv.Length && TryStyle(argv[si + 1], out var st))
            Settings.Style = st;
        if (argv.Contains("--fps60")) Settings.FrameRate = 60;
        if (TestInstance && opts.Windowed.HasValue)
        { Settings.PauseOnFullscreen = false; Settings.PauseOnBatterySaver = false; }
        opts.Log = Out;
        WallpaperHost.RefreshDesktop(0, false);

        _opts = opts;

        // Test instances run the engine even when wallpaper is disabled.
        if (Settings.Enabled || TestInstance)
            StartEngine();

        if (!TestInstance || argv.Contains("--tray"))
        {
            _tray = new TrayIcon(
            Path.Combine(AppContext.BaseDirectory, "Assets", "Aura.ico"),
            "Aura Live Wallpaper")
            {
                IsPaused = () => Engine?.UserPaused ?? false,
                CurrentStyle = () => (int)Settings.Style,
                StyleNames = StyleNames
            };
            _tray.PauseToggled += () =>
            {
                if (Engine != null) Engine.UserPaused = !Engine.UserPaused;
            };
            _tray.SettingsRequested += () => Dispatcher.TryEnqueue(ShowMain);
            _tray.StyleChosen += i => Dispatcher.TryEnqueue(() =>
            {
                Settings.Style = (WallpaperStyle)i;
                SaveAndApply();
                _window?.Sync();
            });
            _tray.ExitRequested += () => Dispatcher.TryEnqueue(Quit);
        }

        
        // The window is skipped only for a --startup launch that found a settings file, and
        // --open-settings overrides that; test instances never open it here.
        if (!TestInstance && (!argv.Contains("--startup") || !existed || argv.Contains("--open-settings")))
            ShowMain();
        int ms = Array.IndexOf(argv, "--menu-shot");
        // --menu-shot opens the window off-screen and captures it to the given path, even in a
        // test instance.
        if (ms >= 0 && ms + 1 < argv.Length) ShowMain(argv[ms + 1]);
    }

    void StartEngine()
    {
        if (Engine != null) return;
        // A clone lets UI edits to Settings stay out of the engine until Apply is called.
        var e = new AuraEngine(_opts, Settings.Clone());
        e.Exited += () => Dispatcher?.TryEnqueue(() =>
        {
            // Timed or windowed runs end the whole app once the engine exits.
            if (_opts.ExitAfter > 0 || _opts.Windowed != null) Quit();
        });
        Engine = e;
        e.Start();
    }

    /// <summary>
    /// The tray casts the chosen index straight to WallpaperStyle, so this order must match the
    /// enum's numbering.
    /// </summary>
    public static readonly string[] StyleNames =
        { "Modern", "3D", "Fluid", "Smoke", "Ink", "Lightning", "Fire" };

    public void SetEnabled(bool on)
    {
        Settings.Enabled = on;
        SaveAndApply();
        if (on) StartEngine();
        else
        {
            var e = Engine;
            // Clearing Engine first lets StartEngine build a fresh one at once. Zeroing ExitAfter
            // keeps a timed run's Exited handler from quitting the app, and Stop runs off the UI
            // thread so the toggle does not block.
            Engine = null; 
            _opts.ExitAfter = 0;
            Task.Run(() => e?.Stop(4000)); 
        }
        _window?.Sync();
    }

    static bool TryStyle(string s, out WallpaperStyle st)
    {
        st = s.ToLowerInvariant() switch
        {
            "3d" or "threed" => WallpaperStyle.ThreeD,
            "fluid" => WallpaperStyle.Fluid,
            "smoke" => WallpaperStyle.Smoke,
            "ink" => WallpaperStyle.Ink,
            "lightning" => WallpaperStyle.Lightning,
            "fire" => WallpaperStyle.Fire,
            "modern" => WallpaperStyle.Modern,
            _ => (WallpaperStyle)(-1)
        };
        // The -1 value marks an unmatched name.
        return (int)st >= 0;
    }

    public void ShowMain() => ShowMain(null);
    void ShowMain(string? shotPath)
    {
        if (_window == null)
        {
            _window = new MainWindow(this);
            // Dropping the reference on close makes the next ShowMain build a new window.
            _window.Closed += (_, _) => _window = null;
        }
        if (shotPath != null)
        {
            // For a capture the window is placed far off-screen, hidden from switchers and shown
            // without activation, so the user never sees it.
            _window.AppWindow.Move(new Windows.Graphics.PointInt32(-32000, -32000));
            _window.AppWindow.IsShownInSwitchers = false;
            _window.AppWindow.Show(false);          
        }
        else { _window.Activate(); _window.BringToFront(); }
        if (shotPath != null) _window.CaptureAsync(shotPath, Out);
    }

    // ---- services used by the UI ----------------------------------------
    public void SaveAndApply()
    {
        if (!TestInstance)
        {
            // A failed save is logged; the change still applies for this run.
            try { Settings.Save(_settingsPath); } catch (Exception e) { Out("settings not saved: " + e.Message); }
        }
        Engine?.Apply(Settings);
    }

    public void Quit()
    {
        // The flag makes repeated calls, such as from the tray and the engine's Exited handler, do
        // nothing after the first.
        if (_exiting) return;
        _exiting = true;
        try { _window?.Close(); } catch { }
        Engine?.Stop(4000);
        _tray?.Dispose();
        Exit();
    }
}
