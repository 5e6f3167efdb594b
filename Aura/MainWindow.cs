/*
 * Builds the settings window entirely in code: a header with the on/off switch, a grid of
 * wallpaper style cards, tuning sliders, option toggles and a status area, all inside one scroll
 * viewer. Values flow from the shared App settings into the controls through Sync, which raises
 * _syncing so the change handlers ignore the events it causes. User edits flow back through Change
 * or through dedicated handlers into the settings, followed by SaveAndApply. A one-second timer
 * calls Refresh to show the engine's live state, and CaptureAsync renders the laid-out page into a
 * PNG file.
 */
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using Aura.Engine;
using Aura.Logic;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics;
using Windows.UI;

namespace Aura;

/// <summary>The settings window.</summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// Shared application object; the window reads and writes its Settings, drives its Engine and
    /// calls SaveAndApply after every user edit.
    /// </summary>
    private readonly App _app;
    /// <summary>
    /// Style cards in the same order as Styles; Highlight walks this list and reads each card's Tag
    /// to find the selected one.
    /// </summary>
    private readonly List<Border> _cards = new();

    private readonly ToggleSwitch _enabled = new(), _startup = new(), _audio = new(),
                                  _full = new(), _battery = new(), _panel = new();
    private readonly ComboBox _fps = new() { Width = 170 };
    private readonly Slider _intensity = new() { Minimum = 0.3, Maximum = 2.0, StepFrequency = 0.05, Width = 260 };
    private readonly Slider _sensitivity = new() { Minimum = 0.5, Maximum = 2.0, StepFrequency = 0.05, Width = 260 };
    private readonly TextBlock _tuneTitle = new() { FontWeight = FontWeights.SemiBold };
    private readonly TextBlock _status = new() { Opacity = 0.75, FontSize = 12.5, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _saveMsg = new() { Opacity = 0.75, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
    private readonly Button _pause = new() { MinWidth = 110 };
    private readonly Button _save = new() { Content = "Save current frame as Windows wallpaper" };
    /// <summary>
    /// Ticks once a second so Refresh keeps the status text and the pause button in step with the
    /// engine.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// The scroll viewer set as Content; CaptureAsync renders this element, so the capture covers
    /// the whole page.
    /// </summary>
    private readonly FrameworkElement _root;
    /// <summary>
    /// True while code, not the user, is writing control values; handlers that check it return
    /// early so those writes are not saved back as edits.
    /// </summary>
    private bool _syncing;

    /// <summary>
    /// Used by BringToFront with the window's native handle.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr h);

    /// <summary>
    /// Order matters here: controls are built, the frame-rate items are added and Sync loads the
    /// current settings before any handler is attached, so filling in the initial values triggers
    /// no saves.
    /// </summary>
    public MainWindow(App app)
    {
        _app = app;
        Title = "Aura Live Wallpaper";
        SystemBackdrop = new MicaBackdrop { Kind = Microsoft.UI.Composition.SystemBackdrops.MicaKind.BaseAlt };
        ExtendsContentIntoTitleBar = true;
        AppWindow.Resize(new SizeInt32(1120, 900));
        // A missing or unreadable icon file is ignored so the window still opens.
        try { AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "Aura.ico")); } catch { }

        // Because content extends into the title bar, the page starts at the window's top edge;
        // the 46-pixel top padding keeps the header below that band.
        var page = new StackPanel { Spacing = 16, Padding = new Thickness(32, 46, 32, 32) };

        // --- Header: the colourful logo, the app name, and the on/off switch ---
        var head = new Grid();
        // Logo and switch take their natural widths; the star column gives the titles the rest,
        // pushing the switch to the right edge.
        head.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        // Bmp returns null when the file is absent, leaving an empty 52×52 slot rather than
        // failing.
        head.Children.Add(new Microsoft.UI.Xaml.Controls.Image
        {
            Source = Bmp("AppIcon256.png"), Width = 52, Height = 52,
            Margin = new Thickness(0, 0, 14, 0),
        });
        var titles = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock { Text = "Aura Live Wallpaper", FontSize = 30, FontWeight = FontWeights.SemiBold,
                                FontFamily = new FontFamily("Segoe UI Variable Display") },
                new TextBlock { Text = "Your desktop, painted by the song you're playing", Opacity = 0.7 },
            },
        };
        Grid.SetColumn(titles, 1);
        head.Children.Add(titles);

        var onOff = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
        onOff.Children.Add(new TextBlock { Text = "Live wallpaper", VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.SemiBold });
        // Only this header switch keeps On/Off text; Row clears those labels on every other
        // toggle.
        _enabled.OnContent = "On"; _enabled.OffContent = "Off";
        onOff.Children.Add(_enabled);
        Grid.SetColumn(onOff, 2);
        head.Children.Add(onOff);
        page.Children.Add(head);

        // --- The wallpaper styles ---
        var grid = new Grid { ColumnSpacing = 14, RowSpacing = 14 };
        // Four equal columns and two auto rows hold up to eight cards; style i goes to column i %
        // 4 and row i / 4, so Lightning at index 5 sits in column 1 of row 1.
        for (int c = 0; c < 4; c++) grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        for (int r = 0; r < 2; r++) grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        for (int i = 0; i < Styles.Length; i++)
        {
            var card = StyleCard(i);
            Grid.SetColumn(card, i % 4);
            Grid.SetRow(card, i / 4);
            grid.Children.Add(card);
            _cards.Add(card);
        }
        page.Children.Add(Section("Wallpaper", grid));

        // --- Tuning + options, side by side so the page stays short ---
        var half = new Grid { ColumnSpacing = 16 };
        half.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        half.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });

        var tuning = new StackPanel { Spacing = 4 };
        tuning.Children.Add(_tuneTitle);
        tuning.Children.Add(Row("Intensity", _intensity));
        tuning.Children.Add(Row("Beat sensitivity", _sensitivity));
        tuning.Children.Add(new TextBlock { Text = "Each style remembers its own settings.", Opacity = 0.6, FontSize = 12 });
        half.Children.Add(Section("Style tuning", tuning));

        var options = new StackPanel { Spacing = 0 };
        options.Children.Add(Row("Start with Windows", _startup));
        options.Children.Add(Row("Audio-reactive (system audio)", _audio));
        options.Children.Add(Row("Glass song panel", _panel));
        options.Children.Add(Row("Pause for full-screen apps", _full));
        options.Children.Add(Row("Pause on battery saver", _battery));
        options.Children.Add(Row("Frame rate", _fps));
        // Tuning stays in column 0 by default; only the options section needs an explicit column.
        var optionsSection = Section("Options", options);
        Grid.SetColumn(optionsSection, 1);
        half.Children.Add(optionsSection);
        page.Children.Add(half);

        // --- Status + actions ---
        var statusBody = new StackPanel { Spacing = 10 };
        statusBody.Children.Add(_status);
        var actions = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8 };
        actions.Children.Add(_pause);
        actions.Children.Add(_save);
        actions.Children.Add(_saveMsg);
        var exit = new Button { Content = "Exit Aura" };
        exit.Click += (_, _) => _app.Quit();
        actions.Children.Add(exit);
        statusBody.Children.Add(actions);
        page.Children.Add(Section("Status", statusBody));

        _root = new ScrollViewer { Content = page };
        Content = _root;

        // Item order is significant: indices 0, 1 and 2 map to 15, 30 and 60 fps in the
        // SelectionChanged handler and in Sync.
        foreach (var name in new[] { "15 fps (lightest)", "30 fps", "60 fps (smoothest)" })
            _fps.Items.Add(name);

        Sync();

        // --- Wiring ---
        _enabled.Toggled += (_, _) => { if (!_syncing) _app.SetEnabled(_enabled.IsOn); };
        _audio.Toggled += (_, _) => Change(s => s.AudioReactive = _audio.IsOn);
        _panel.Toggled += (_, _) => Change(s => s.ShowPanel = _panel.IsOn);
        _full.Toggled += (_, _) => Change(s => s.PauseOnFullscreen = _full.IsOn);
        _battery.Toggled += (_, _) => Change(s => s.PauseOnBatterySaver = _battery.IsOn);
        // Any index other than 0 or 2, including -1 when nothing is selected, stores 30 fps.
        _fps.SelectionChanged += (_, _) => Change(s => s.FrameRate = _fps.SelectedIndex switch { 0 => 15, 2 => 60, _ => 30 });
        // Writes into the tuning of the currently selected style, so each style keeps separate
        // slider values; Pick and Sync reload the sliders when the style changes.
        _intensity.ValueChanged += (_, _) => Change(s => s.TuningFor(s.Style).Intensity = _intensity.Value);
        _sensitivity.ValueChanged += (_, _) => Change(s => s.TuningFor(s.Style).Sensitivity = _sensitivity.Value);

        // Registers or removes the logon task, then stores what actually happened: if the user
        // turns it on and SetAsync reports failure, StartWithWindows is saved as off and the
        // switch is put back.
        _startup.Toggled += async (_, _) =>
        {
            if (_syncing) return;
            var want = _startup.IsOn;
            // A test instance must never register the logon task.
            var ok = _app.TestInstance || await Startup.SetAsync(want);
            _app.Settings.StartWithWindows = ok ? want : !want;
            _app.SaveAndApply();
            // Flipping the switch back under _syncing makes this same handler return at once
            // instead of trying again.
            if (!ok) { _syncing = true; _startup.IsOn = !want; _syncing = false; }
        };

        _pause.Click += (_, _) =>
        {
            // With no engine the click changes nothing; Refresh runs now so the button text
            // updates without waiting for the next tick.
            if (_app.Engine != null) _app.Engine.UserPaused = !_app.Engine.UserPaused;
            Refresh();
        };

        _save.Click += (_, _) =>
        {
            // Saving needs a running engine and is refused in a test instance, each case with its
            // own message.
            if (_app.Engine is not { } e || _app.TestInstance)
            { _saveMsg.Text = _app.TestInstance ? "Not available in a test instance." : "Turn the live wallpaper on first."; return; }
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                    "Aura", "Aura-wallpaper.png");
            _saveMsg.Text = "Saving…";
            // The completion callback is marshalled through DispatcherQueue, so the message
            // TextBlock is only touched on the window's UI thread whatever thread reports the
            // result.
            e.SaveFrameAsWallpaper(path, ok => DispatcherQueue.TryEnqueue(() =>
                _saveMsg.Text = ok ? "Saved and set as your Windows wallpaper." : "Couldn't save the frame."));
        };

        _timer.Tick += (_, _) => Refresh();
        _timer.Start();
        // Stops the refresh loop once the window is closed.
        Closed += (_, _) => _timer.Stop();
        Refresh();
    }

    /// <summary>
    /// Resolves a path under the app's Assets folder and returns null when the file does not exist,
    /// so callers can fall back.
    /// </summary>
    private static BitmapImage? Bmp(string rel)
    {
        var p = Path.Combine(AppContext.BaseDirectory, "Assets", rel);
        return File.Exists(p) ? new BitmapImage(new Uri(p)) : null;
    }

    /// <summary>
    /// A card is a 140-pixel preview row over an auto-height caption row; Tag carries the style so
    /// Highlight and the hover handler can compare it with the current setting.
    /// </summary>
    private Border StyleCard(int i)
    {
        var (style, name, caption, file) = Styles[i];

        var g = new Grid();
        g.RowDefinitions.Add(new() { Height = new GridLength(140) });
        g.RowDefinitions.Add(new() { Height = GridLength.Auto });

        var preview = new Border { CornerRadius = new CornerRadius(10, 10, 0, 0) };
        if (Bmp(Path.Combine("Previews", file + ".png")) is { } img)
            preview.Child = new Microsoft.UI.Xaml.Controls.Image { Source = img, Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill };
        else // Fall back to the accent gradient so a missing file still reads as a card.
            preview.Background = new LinearGradientBrush
            {
                StartPoint = new Windows.Foundation.Point(0, 0), EndPoint = new Windows.Foundation.Point(1, 1),
                GradientStops =
                {
                    new() { Color = Color.FromArgb(255, 123, 63, 228), Offset = 0 },
                    new() { Color = Color.FromArgb(255, 31, 182, 217), Offset = 1 },
                },
            };
        g.Children.Add(preview);

        var text = new StackPanel { Padding = new Thickness(12, 10, 12, 12) };
        text.Children.Add(new TextBlock { Text = name, FontWeight = FontWeights.SemiBold, FontSize = 15 });
        text.Children.Add(new TextBlock { Text = caption, Opacity = 0.7, FontSize = 12, TextWrapping = TextWrapping.Wrap });
        Grid.SetRow(text, 1);
        g.Children.Add(text);

        var card = new Border
        {
            Child = g, CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(2),
            Background = (Brush)Application.Current.Resources["AcrylicInAppFillColorDefaultBrush"],
            Tag = style,
        };
        card.PointerPressed += (_, _) => Pick(style);
        // Hovering draws a faint border on cards that are not selected; leaving calls Highlight,
        // which restores the proper border for every card.
        card.PointerEntered += (_, _) => { if (_app.Settings.Style != style) card.BorderBrush = new SolidColorBrush(Color.FromArgb(90, 255, 255, 255)); };
        card.PointerExited += (_, _) => Highlight();
        return card;
    }

    /// <summary>
    /// Saves the new style, switches the live wallpaper on if it was off, then Sync reloads the
    /// highlight, sliders and tuning title for the chosen style.
    /// </summary>
    private void Pick(WallpaperStyle s)
    {
        _app.Settings.Style = s;
        _app.SaveAndApply();
        if (!_app.Settings.Enabled) _app.SetEnabled(true);
        Sync();
    }

    /// <summary>
    /// Rebuilds every card's border: solid purple for the selected style, a faint translucent white
    /// for the rest.
    /// </summary>
    private void Highlight()
    {
        foreach (var card in _cards)
            card.BorderBrush = (WallpaperStyle)card.Tag! == _app.Settings.Style
                ? new SolidColorBrush(Color.FromArgb(255, 176, 138, 255))
                : new SolidColorBrush(Color.FromArgb(28, 255, 255, 255));
    }

    /// <summary>
    /// Ignored while syncing; otherwise applies one mutation and saves, so a slider drag saves once
    /// per value change.
    /// </summary>
    private void Change(Action<AuraSettings> apply)
    {
        if (_syncing) return;
        apply(_app.Settings);
        _app.SaveAndApply();
    }

    /// <summary>
    /// Public so other code can reload the window after settings change elsewhere; _syncing
    /// brackets every write so none of them is saved back.
    /// </summary>
    public void Sync()
    {
        _syncing = true;
        var s = _app.Settings;
        Highlight();
        _enabled.IsOn = s.Enabled;
        _startup.IsOn = s.StartWithWindows;
        _audio.IsOn = s.AudioReactive;
        _full.IsOn = s.PauseOnFullscreen;
        _battery.IsOn = s.PauseOnBatterySaver;
        _panel.IsOn = s.ShowPanel;
        // Snaps any stored rate to the nearest item: 15 or less selects index 0, 60 or more
        // selects 2, and anything between, such as 45, shows as 30 fps.
        _fps.SelectedIndex = s.FrameRate <= 15 ? 0 : s.FrameRate >= 60 ? 2 : 1;
        var tuning = s.TuningFor(s.Style);
        _intensity.Value = tuning.Intensity;
        _sensitivity.Value = tuning.Sensitivity;
        // First throws if the current style has no entry in Styles, so every style the settings
        // can hold must appear in that table.
        _tuneTitle.Text = Styles.First(x => x.Style == s.Style).Name;
        _syncing = false;
    }

    /// <summary>
    /// Shows a fixed off message and disables pause when there is no engine; otherwise reports the
    /// engine's state, preferring an automatic pause reason, then frame metrics while running, then
    /// the raw status text.
    /// </summary>
    private void Refresh()
    {
        if (_app.Engine is not { } e)
        {
            _status.Text = "Live wallpaper is off. Your normal Windows wallpaper is showing.";
            _pause.IsEnabled = false;
            _pause.Content = "Pause";
            return;
        }
        _pause.IsEnabled = true;
        _pause.Content = e.UserPaused ? "Resume" : "Pause";
        var line = e.PauseReason != null ? $"Paused ({e.PauseReason})"
                 : e.Status == "running" ? $"Running at {e.Fps:0} fps, {e.AvgFrameMs:0.0} ms per frame"
                 : e.Status;
        // A running engine at 59.6 fps and 4.25 ms shows as "Running at 60 fps, 4.3 ms per frame",
        // followed by desktop host, GPU and audio lines.
        _status.Text = $"{line}\nDesktop: {e.HostMode}\nGPU: {e.Adapter}\nAudio: {(e.AudioRunning ? "listening to system audio" : "idle")}";
    }

    /// <summary>
    /// Wraps a body in a rounded acrylic card under a small spaced, upper-case caption.
    /// </summary>
    private static FrameworkElement Section(string title, UIElement body)
    {
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(new TextBlock { Text = title.ToUpperInvariant(), FontSize = 11, FontWeight = FontWeights.SemiBold,
                                           CharacterSpacing = 60, Opacity = 0.7 });
        panel.Children.Add(body);
        return new Border
        {
            Child = panel, Padding = new Thickness(18, 16, 18, 16),
            CornerRadius = new CornerRadius(14), BorderThickness = new Thickness(1),
            Background = (Brush)Application.Current.Resources["AcrylicInAppFillColorDefaultBrush"],
            BorderBrush = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)),
        };
    }

    /// <summary>
    /// Label in a wrapping star column on the left, control in an auto column on the right, with a
    /// 42-pixel minimum row height.
    /// </summary>
    private static FrameworkElement Row(string label, FrameworkElement control)
    {
        var grid = new Grid { MinHeight = 42 };
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        var text = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        control.VerticalAlignment = VerticalAlignment.Center;
        // Drop a toggle's On/Off labels and its minimum width so it doesn't bite into the
        // wrapped label.
        if (control is ToggleSwitch ts)
        {
            ts.OnContent = ""; ts.OffContent = "";
            ts.MinWidth = 0;
        }
        Grid.SetColumn(control, 1);

        grid.Children.Add(text);
        grid.Children.Add(control);
        return grid;
    }

    /// <summary>
    /// Restores the window if minimized, then asks Windows to bring its native handle to the
    /// foreground.
    /// </summary>
    public void BringToFront()
    {
        if (AppWindow.Presenter is OverlappedPresenter op && op.State == OverlappedPresenterState.Minimized)
            op.Restore();
        SetForegroundWindow(WinRT.Interop.WindowNative.GetWindowHandle(this));
    }

    /// <summary>
    /// Renders the settings page into a PNG. Waits first so the window has been laid out
    /// and painted at least once.
    /// </summary>
    public async Task CaptureAsync(string path, Action<string> log)
    {
        // Any failure along the way is reported through log rather than thrown.
        try
        {
            // The fixed three-second wait gives layout and first paint time to finish before
            // rendering.
            await Task.Delay(3000);
            var map = new RenderTargetBitmap();
            await map.RenderAsync(_root);
            var buffer = await map.GetPixelsAsync();
            // Copies the WinRT buffer into a byte array, four bytes per pixel in B, G, R, A order.
            var px = buffer.ToArray();

            // RenderTargetBitmap hands back premultiplied BGRA pixels. Composite them over a
            // dark backdrop so every pixel of the saved image is opaque.
            for (int b = 0; b < px.Length; b += 4)
            {
                // With premultiplied colour, compositing is colour plus backdrop times (255 - a) /
                // 255: a transparent pixel becomes exactly the backdrop, an opaque one is
                // unchanged, and at a = 128 blue gains 28 × 127 / 255 = 13.
                int a = px[b + 3], inv = 255 - a;
                px[b] = (byte)(px[b] + 28 * inv / 255);     // B over an RGB (26,22,28) backdrop
                px[b + 1] = (byte)(px[b + 1] + 22 * inv / 255);
                px[b + 2] = (byte)(px[b + 2] + 26 * inv / 255);
                px[b + 3] = 255;
            }

            using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            var encoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId, stream);
            // Records the real DPI, e.g. a rasterization scale of 1.5 gives 144.
            var dpi = (float)(96 * _root.XamlRoot.RasterizationScale);
            // Alpha is ignored because the loop above made every pixel opaque.
            encoder.SetPixelData(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, Windows.Graphics.Imaging.BitmapAlphaMode.Ignore,
                                 (uint)map.PixelWidth, (uint)map.PixelHeight, dpi, dpi, px);
            await encoder.FlushAsync();

            // The encoded PNG sits in memory; rewinding and reading it into a byte array lets
            // File.WriteAllBytes write the file in one call.
            var bytes = new byte[stream.Size];
            stream.Seek(0);
            using var reader = new Windows.Storage.Streams.DataReader(stream);
            await reader.LoadAsync((uint)stream.Size);
            reader.ReadBytes(bytes);
            File.WriteAllBytes(path, bytes);
            log($"menu shot saved {path} {map.PixelWidth}x{map.PixelHeight}");
        }
        catch (Exception ex) { log($"menu shot failed: {ex.Message}"); }
    }

    /// <summary>
    /// Defines the style cards: order sets grid position, Name feeds the tuning title and File
    /// names the preview image under Assets\Previews.
    /// </summary>
    public static readonly (WallpaperStyle Style, string Name, string Caption, string File)[] Styles =
    {
        (WallpaperStyle.Modern,    "Modern",    "Flowing colour mesh and blurred album art", "modern"),
        (WallpaperStyle.ThreeD,    "3D",        "GPU particle field around a lit album-art card", "3d"),
        (WallpaperStyle.Fluid,     "Fluid",     "Swirling paint stirred by the music", "fluid"),
        (WallpaperStyle.Smoke,     "Smoke",     "Coloured smoke puffed out on the beat", "smoke"),
        (WallpaperStyle.Ink,       "Ink",       "Edge nozzles fire ink on bass, mids and highs", "ink"),
        (WallpaperStyle.Lightning, "Lightning", "Strikes on kicks, crackles on snares and hats", "lightning"),
        (WallpaperStyle.Fire,      "Fire",      "Beat-driven jets set a stack of logs alight", "fire"),
    };
}
