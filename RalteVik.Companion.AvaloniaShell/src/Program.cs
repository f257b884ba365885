/*
 * Entry point. It starts logging, copies --fake and --minimized into App's static flags, and holds
 * the single-instance lock for the whole run. The five-second wait lets an instance started by an
 * update restart wait for the old one to exit, while a genuine second copy returns exit code 1.
 * The browser cache path is set before Avalonia or any WebView starts.
 */
using Avalonia;
using RalteVik.Companion.Diagnostics;

namespace RalteVik.Companion.AvaloniaShell;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        CompanionLog.Initialize(CompanionLog.DefaultPath);
        App.UseFakePad = args.Contains("--fake");
        App.StartMinimized = args.Contains("--minimized");

        using IDisposable? instanceLock = SingleInstanceLock.TryAcquire(TimeSpan.FromSeconds(5));
        // Exits before any window or browser setup, so the running instance is left untouched.
        if (instanceLock is null)
        {
            CompanionLog.Info("Gamepad Pro is already running; exiting this instance.");
            Console.Error.WriteLine("Gamepad Pro is already running — look for its icon in the system tray.");
            return 1;
        }
        // The exe's own folder may be a read-only AppImage mount, so the embedded browser caches
        // under the user's local application data instead.
        WebViewControl.WebView.Settings.CachePath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RalteVik", "cef-cache");

        // Blocks until the desktop lifetime shuts down, and the lock declared with using is
        // released only after this returns.
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    private static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect();
}
