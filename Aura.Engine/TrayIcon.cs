/*
 * Shows a notification-area icon from a hidden window owned by a background STA thread, which the
 * constructor starts. Run creates the window and the icon, pumps messages until WM_QUIT, then
 * removes the icon. Proc turns icon clicks and menu choices into the public events, so handlers
 * run on the tray thread, not on the caller's. IsPaused, CurrentStyle and StyleNames are read on
 * that thread each time the menu is built. Dispose posts WM_QUIT and waits briefly for the thread
 * to end.
 */
using System.Runtime.InteropServices;

namespace Aura.Engine;

/// <summary>A small dedicated Win32 window pumping its own message loop for the system tray icon.</summary>
public sealed class TrayIcon : IDisposable
{
    private const uint CallbackMsg = 0x0400 + 7;        // WM_USER + 7
    /// <summary>
    /// Menu command IDs. Style item i gets IdStyleBase + i, so the third style is 102, and Proc
    /// maps it back to index 2.
    /// </summary>
    private const int IdPause = 1, IdSettings = 2, IdExit = 3, IdStyleBase = 100;

    private readonly Thread _thread;
    private nint _hwnd, _icon;
    private uint _taskbarCreated;
    private Native.WndProc? _proc;       // keep the delegate alive

    public event Action? PauseToggled, SettingsRequested, ExitRequested;
    public event Action<int>? StyleChosen;
    public Func<bool>? IsPaused;
    public Func<int>? CurrentStyle;
    public string[] StyleNames = Array.Empty<string>();
    private string _tip = "Aura Live Wallpaper";

    public TrayIcon(string iconPath, string tip)
    {
        _thread = new Thread(() => Run(iconPath, tip)) { IsBackground = true, Name = "Aura tray" };
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
    }

    private void Run(string iconPath, string tip)
    {
        _proc = Proc;
        // The class name carries the process ID, so each running process registers its own class.
        var wc = new Native.WNDCLASSEX
        {
            cbSize = Marshal.SizeOf<Native.WNDCLASSEX>(),
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_proc),
            hInstance = Native.GetModuleHandle(0),
            lpszClassName = "AuraTrayWnd" + Environment.ProcessId,
        };
        Native.RegisterClassEx(ref wc);
        // A zero-size window with no style that is never shown. It only receives the tray
        // callback, TaskbarCreated and the menu's WM_COMMAND.
        _hwnd = Native.CreateWindowEx(0, wc.lpszClassName, "Aura tray", 0, 0, 0, 0, 0, 0, 0, wc.hInstance, 0);
        _taskbarCreated = Native.RegisterWindowMessage("TaskbarCreated");
        _icon = File.Exists(iconPath)
            ? Native.LoadImage(0, iconPath, Native.IMAGE_ICON, 0, 0, Native.LR_LOADFROMFILE | Native.LR_DEFAULTSIZE)
            : Native.LoadIcon(0, Native.IDI_APPLICATION);
        _tip = tip;
        Add();

        // GetMessage returns 0 for WM_QUIT and -1 on error, and both end the loop.
        while (Native.GetMessage(out var msg, 0, 0, 0) > 0)
        {
            Native.TranslateMessage(ref msg);
            Native.DispatchMessage(ref msg);
        }
        var d = Data();
        Native.Shell_NotifyIcon(Native.NIM_DELETE, ref d);
    }

    private Native.NOTIFYICONDATA Data() => new()
    {
        cbSize = Marshal.SizeOf<Native.NOTIFYICONDATA>(), hWnd = _hwnd, uID = 1,
        uFlags = Native.NIF_MESSAGE | Native.NIF_ICON | Native.NIF_TIP,
        uCallbackMessage = CallbackMsg, hIcon = _icon, szTip = _tip, szInfo = "", szInfoTitle = "",
    };

    private void Add() { var d = Data(); Native.Shell_NotifyIcon(Native.NIM_ADD, ref d); }

    private nint Proc(nint h, uint msg, nint w, nint l)
    {
        if (msg == _taskbarCreated && _taskbarCreated != 0) { Add(); return 0; }    // explorer restarted
        if (msg == CallbackMsg)
        {
            // The low word of the callback's lParam carries the mouse message that hit the icon.
            var m = (uint)(l & 0xFFFF);
            if (m == Native.WM_RBUTTONUP || m == Native.WM_CONTEXTMENU) ShowMenu();
            else if (m == Native.WM_LBUTTONUP || m == Native.WM_LBUTTONDBLCLK) SettingsRequested?.Invoke();
            return 0;
        }
        if (msg == Native.WM_COMMAND)
        {
            var id = (int)(w & 0xFFFF);
            if (id == IdPause) PauseToggled?.Invoke();
            else if (id == IdSettings) SettingsRequested?.Invoke();
            else if (id == IdExit) ExitRequested?.Invoke();
            else if (id >= IdStyleBase && id < IdStyleBase + StyleNames.Length) StyleChosen?.Invoke(id - IdStyleBase);
            return 0;
        }
        return Native.DefWindowProc(h, msg, w, l);
    }

    private void ShowMenu()
    {
        var menu = Native.CreatePopupMenu();
        var styles = Native.CreatePopupMenu();
        // -1 when no CurrentStyle callback is set, so no style item is checked.
        var cur = CurrentStyle?.Invoke() ?? -1;
        for (var i = 0; i < StyleNames.Length; i++)
            Native.AppendMenu(styles, i == cur ? Native.MF_CHECKED : 0, IdStyleBase + i, StyleNames[i]);
        Native.AppendMenu(menu, 0, IdPause, (IsPaused?.Invoke() ?? false) ? "Resume" : "Pause");
        Native.AppendMenu(menu, Native.MF_POPUP, styles, "Style");
        Native.AppendMenu(menu, 0, IdSettings, "Open Aura Live Wallpaper…");
        Native.AppendMenu(menu, Native.MF_SEPARATOR, 0, null);
        Native.AppendMenu(menu, 0, IdExit, "Exit");
        Native.GetCursorPos(out var p);
        Native.SetForegroundWindow(_hwnd);      // required for the menu to dismiss properly
        Native.TrackPopupMenuEx(menu, 0, p.X, p.Y, _hwnd, 0);     // the chosen item arrives as WM_COMMAND
        // DestroyMenu also destroys the Style submenu attached to this menu.
        Native.DestroyMenu(menu);
    }

    public void Dispose()
    {
        // _hwnd is set on the tray thread. If it is still 0, nothing is posted and Join just waits
        // up to 1.5 seconds.
        if (_hwnd != 0) Native.PostMessage(_hwnd, 0x0012, 0, 0);    // WM_QUIT ends the tray thread's loop
        _thread.Join(1500);
    }
}
