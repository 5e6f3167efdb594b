using System.Runtime.InteropServices;
using System.Text;

namespace Aura.Engine;

/// <summary>
/// Parents a window into the desktop. Two layouts:
///   24H2:     Progman > [SHELLDLL_DefView (icons), WorkerW (wallpaper)]
///   Classic:  Progman..., [WorkerW{SHELLDLL_DefView}, WorkerW(wallpaper)], ...
/// </summary>
public sealed class WallpaperHost
{
    public string Mode { get; private set; } = "none";
    public nint Parent { get; private set; }
    private nint _workerW;
    private nint _defView;
    private nint _hwnd;
    private readonly StringBuilder _log = new();
    public static readonly string LogPath = Path.Combine(Path.GetTempPath(), "aura-attach.log");
    private void Log(string s) => _log.AppendLine($"{DateTime.Now:HH:mm:ss.fff} {s}");
    private static string Describe(nint h)
    {
        if (h == 0) return "0";
        var cls = Native.ClassName(h);
        Native.GetWindowRect(h, out var r);
        return $"0x{h:X}[{cls}] style=0x{Native.GetWindowLong(h, Native.GWL_STYLE):X8} "
            + $"ex=0x{Native.GetWindowLong(h, Native.GWL_EXSTYLE):X8} vis={Native.IsWindowVisible(h)} "
            + $"rect={r.Left},{r.Top},{r.Right},{r.Bottom} parent=0x{Native.GetParent(h):X}";
    }

    /// <summary>Attaches the window so that it covers the whole virtual desktop.</summary>
    public bool Attach(nint hwnd, Native.RECT virt)
    {
        // State from a previous attach is cleared first, so a failed attempt never leaves stale
        // handles behind.
        _log.Clear(); _hwnd = hwnd; Parent = 0; _defView = _workerW = 0;
        // The window stays hidden while its styles and parent change, so no half-attached frame
        // flashes on screen.
        Native.ShowWindow(hwnd, Native.SW_HIDE);
        // A child window cannot be a popup or carry a frame; WS_CHILD is required for SetParent
        // into the desktop.
        var style = (Native.GetWindowLong(hwnd, Native.GWL_STYLE)
                     & ~(Native.WS_POPUP | Native.WS_CAPTION | Native.WS_SIZEBOX | 0x000B0000))    // also SYSMENU, MINIMIZEBOX, MAXIMIZEBOX
                    | Native.WS_CHILD | 0x04000000;                                                 // WS_CLIPSIBLINGS
        // Hidden from taskbar and alt-tab (ToolWindow), never activated (NoActivate), no frame edges.
        var exStyle = (Native.GetWindowLong(hwnd, Native.GWL_EXSTYLE) | Native.WS_EX_TOOLWINDOW
                       | Native.WS_EX_NOACTIVATE) & ~(Native.WS_EX_APPWINDOW | 0x00000201);        // also CLIENTEDGE, DLGMODALFRAME

        var progman = Native.FindWindow("Progman", null);
        Log("Progman " + Describe(progman));
        if (progman == 0) return Fail(hwnd, "no Progman");

        // Ask Progman to spawn the wallpaper WorkerW, in the plain form and both 0x0D forms.
        Native.SendMessageTimeout(progman, Native.WM_SPAWN_WORKER, 0, 0, 0, 1000, out _);
        Native.SendMessageTimeout(progman, Native.WM_SPAWN_WORKER, 0x0d, 0, 0, 1000, out _);
        Native.SendMessageTimeout(progman, Native.WM_SPAWN_WORKER, 0x0d, 1, 0, 1000, out _);

        for (var c = Native.GetWindow(progman, Native.GW_CHILD); c != 0; c = Native.GetWindow(c, Native.GW_HWNDNEXT))
            Log("  progman child " + Describe(c));                                      // 24H2 child order

        // --- 24H2: wallpaper workerw under Progman directly, next to the icons host ---
        _defView = Native.FindWindowEx(progman, 0, "SHELLDLL_DefView", null);
        if (_defView != 0)
        {
            _workerW = Native.FindWindowEx(progman, 0, "WorkerW", null);   // the bare one = wallpaper
            Log("24H2 layout: DefView " + Describe(_defView) + " WorkerW " + Describe(_workerW));
            // Child of the wallpaper WorkerW by default; AURA_HOST=progman or nolayer hosts the
            // window in Progman itself, between DefView and the WorkerW.
            Native.SetWindowLong(hwnd, Native.GWL_STYLE, style);
            if (_workerW != 0 && Environment.GetEnvironmentVariable("AURA_HOST") is not ("progman" or "nolayer"))
            {
                // The layered style is cleared for a WorkerW child, since only the Progman-hosted
                // path sets its alpha.
                Native.SetWindowLong(hwnd, Native.GWL_EXSTYLE, exStyle & ~Native.WS_EX_LAYERED);
                Native.SetParent(hwnd, _workerW);
                Place(hwnd, _workerW, virt);
                Parent = _workerW;
                Mode = "child of Progman's WorkerW (24H2 layout)";
            }
            else
            {
                if (Environment.GetEnvironmentVariable("AURA_HOST") == "nolayer")
                    Native.SetWindowLong(hwnd, Native.GWL_EXSTYLE, exStyle & ~Native.WS_EX_LAYERED);
                else
                {
                    Native.SetWindowLong(hwnd, Native.GWL_EXSTYLE, exStyle | Native.WS_EX_LAYERED);
                    // Alpha 255 keeps the layered window fully opaque; the layered style is what
                    // the Progman host path uses.
                    Native.SetLayeredWindowAttributes(hwnd, 0, 255, Native.LWA_ALPHA);
                }
                Native.SetParent(hwnd, progman);
                Place(hwnd, progman, virt, after: _defView);       // Progman children: DefView, us, WorkerW
                if (_workerW != 0)
                    Native.SetWindowPos(_workerW, hwnd, 0, 0, 0, 0, Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
                Parent = progman;
                Mode = "child of Progman between DefView and WorkerW (24H2 layout)";
            }
        }
        else
        {
            // --- classic: WorkerW{DefView} up top, sibling wallpaper workerw below it ---
            nint worker = 0;
            Native.EnumWindows((top, _) =>
            {
                if (Native.FindWindowEx(top, 0, "SHELLDLL_DefView", null) != 0)
                {
                    Log("icons host " + Describe(top));
                    // Searching top-level windows after the icons host finds the WorkerW that sits
                    // directly below it.
                    worker = Native.FindWindowEx(0, top, "WorkerW", null);                 // the sibling that shows through
                    // Returning false stops enumeration at the first icons host.
                    return false;
                }
                return true;
            }, 0);
            Log("classic wallpaper WorkerW " + Describe(worker));
            if (worker == 0) return Fail(hwnd, "no wallpaper WorkerW found");
            _workerW = worker;
            Native.SetWindowLong(hwnd, Native.GWL_STYLE, style);
            Native.SetWindowLong(hwnd, Native.GWL_EXSTYLE, exStyle & ~Native.WS_EX_LAYERED);
            Native.SetParent(hwnd, worker);
            Place(hwnd, worker, virt);
            Parent = worker;
            Mode = "child of WorkerW (classic layout)";
        }

        // SetParent can silently fail across processes, so the parent is read back before showing
        // the window.
        if (Native.GetParent(hwnd) != Parent) return Fail(hwnd, "SetParent didn't stick");
        Native.ShowWindow(hwnd, Native.SW_SHOWNOACTIVATE);
        // Showing the window can reorder siblings, so the Progman z-order is reapplied afterwards.
        FixZ();
        Log("attached " + Describe(hwnd) + " mode=" + Mode);
        for (var c = Native.GetWindow(Parent, Native.GW_CHILD); c != 0; c = Native.GetWindow(c, Native.GW_HWNDNEXT))
            Log("  parent child " + Describe(c));
        Flush();
        return true;
    }

    private bool Fail(nint hwnd, string why)
    {
        Native.ShowWindow(hwnd, Native.SW_HIDE);
        // Unparenting on failure leaves a hidden top-level window instead of a child of a shell
        // window.
        Native.SetParent(hwnd, 0);     // back to a top-level window so we don't leave it stranded
        Mode = "attach failed: " + why;
        Log(Mode); Flush();
        return false;
    }
    /// <summary>
    /// Log writing is best effort; an I/O error must never break attaching.
    /// </summary>
    private void Flush() { try { File.AppendAllText(LogPath, _log.ToString()); } catch { } }

    /// <summary>Parent-relative position + size to cover the whole virtual desktop.</summary>
    private static void Place(nint hwnd, nint parent, Native.RECT virt, nint after = 0)
    {
        var p = new Native.POINT { X = virt.Left, Y = virt.Top };
        // The virtual desktop can start at negative coordinates, e.g. a monitor left of the
        // primary gives Left = -1920, so it is mapped into the parent's client space.
        Native.ScreenToClient(parent, ref p);
        Native.SetWindowPos(hwnd, after, p.X, p.Y, virt.Width, virt.Height, Native.SWP_NOACTIVATE);
    }

    /// <summary>Progman-hosted only: DefView above us, wallpaper workerw below. No-op when we are a child of the WorkerW.</summary>
    public void FixZ()
    {
        // As a WorkerW child there are no siblings to order, so this returns immediately.
        if (Parent == 0 || Parent == _workerW || _hwnd == 0) return;
        if (_defView != 0) Native.SetWindowPos(_hwnd, _defView, 0, 0, 0, 0, Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
        if (_workerW != 0) Native.SetWindowPos(_workerW, _hwnd, 0, 0, 0, 0, Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
    }

    /// <summary>True when the wallpaper workerw has moved above us among the parent's children.
    /// Only meaningful when hosted in Progman.</summary>
    public bool Covered
    {
        get
        {
            if (Parent == 0 || _workerW == 0 || Parent == _workerW || _hwnd == 0) return false;
            for (var c = Native.GetWindow(Parent, Native.GW_CHILD); c != 0; c = Native.GetWindow(c, Native.GW_HWNDNEXT))
            {
                // Children are listed top to bottom: reaching our window first means the WorkerW
                // is still below.
                if (c == _hwnd) return false;
                if (c == _workerW) return true;
            }
            return false;
        }
    }

    /// <summary>True while our <c>Parent</c> still lists us, and both it and we are alive.</summary>
    public bool StillAttached
    {
        get
        {
            return _hwnd != 0 && Parent != 0 && Native.IsWindow(_hwnd) && Native.IsWindow(Parent)
                && Native.GetParent(_hwnd) == Parent;
        }
    }

    /// <summary>Detach and repair the desktop so it exists again the instant we stop drawing.</summary>
    public void Restore()
    {
        var parent = Parent;
        // Unparenting must come before the redraw so the shell windows repaint without our window.
        if (_hwnd != 0 && Native.IsWindow(_hwnd)) { Native.ShowWindow(_hwnd, Native.SW_HIDE); Native.SetParent(_hwnd, 0); }
        _hwnd = 0;
        Mode = "restored";
        RefreshDesktop(parent);
    }

    /// <summary>
    /// Repaint the former parent and Progman, and optionally re-apply the current wallpaper so the
    /// desktop shows it again.
    /// </summary>
    public static unsafe void RefreshDesktop(nint parent = 0, bool reapply = true)
    {
        nint[] hosts = [parent, Native.FindWindow("Progman", null)];
        foreach (var h in hosts)
            if (h != 0)
                Native.RedrawWindow(h, 0, 0, Native.RDW_ERASE | Native.RDW_INVALIDATE | Native.RDW_ALLCHILDREN
                    | 0x0400 /* RDW_FRAME */ | 0x0100 /* RDW_UPDATENOW */);
        if (!reapply) return;
        var path = stackalloc char[520];
        // Setting the wallpaper to its own current path makes the shell repaint it; an empty path
        // is skipped.
        if (Native.SystemParametersInfo(Native.SPI_GETDESKWALLPAPER, 520, path, 0) && *path != 0)
            Native.SystemParametersInfo(Native.SPI_SETDESKWALLPAPER, 0, path, 0);
    }
}
