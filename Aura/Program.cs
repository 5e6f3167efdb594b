using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace Aura;

/// <summary>The program's start; the build defines DISABLE_XAML_GENERATED_MAIN so this Main is the one.</summary>
public static class Program
{
    /// <summary>The command line, as App.OnLaunched reads it.</summary>
    public static string[] Args { get; private set; } = [];

    [STAThread]
    private static void Main(string[] args)
    {
        Args = args;
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(p =>
        {
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App();
        });
    }
}
