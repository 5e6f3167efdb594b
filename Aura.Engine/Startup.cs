using Microsoft.Win32;
using Windows.ApplicationModel;

namespace Aura.Engine;

/// <summary>Runs Aura at sign-in. Packaged (MSIX): Windows' own Apps setting. Portable: per-user Run key.</summary>
public static class Startup
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Name = "Aura";
    private const string TaskId = "AuraStartup";

    public static bool IsPackaged
    {
        get
        {
            // Package.Current throws when the process has no package identity, so a throw means
            // portable rather than an error.
            try { return Package.Current != null; }
            catch { return false; }
        }
    }

    /// <summary>Returns whether the requested state, on or off, was reached; false when Windows refused it or
    /// anything threw.</summary>
    public static async Task<bool> SetAsync(bool enable)
    {
        try
        {
            if (IsPackaged)
            {
                var task = await StartupTask.GetAsync(TaskId);
                if (enable)
                {
                    var s = await task.RequestEnableAsync();
                    // EnabledByPolicy counts as success; a DisabledByUser state cannot be
                    // overridden here and reports false.
                    return s is StartupTaskState.Enabled or StartupTaskState.EnabledByPolicy;
                }
                task.Disable();
                return true;
            }
            // The Run key may be absent on a fresh profile, so it is created on demand.
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, true) ?? Registry.CurrentUser.CreateSubKey(RunKey);
            // The path is quoted so a path with spaces survives, and --startup marks a sign-in
            // launch.
            if (enable) key.SetValue(Name, $"\"{Environment.ProcessPath}\" --startup");
            else key.DeleteValue(Name, false);
            return true;
        }
        catch { return false; }
    }
}
