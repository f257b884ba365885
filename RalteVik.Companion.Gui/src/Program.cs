/*
 * Entry point. It initializes WinForms and logging, allows one instance per user through a named
 * mutex, and stops early if the WebView2 runtime is missing. It then builds a CompanionHost with a
 * registry-backed token and Win32 input, and runs MainForm until exit. The host is disposed when
 * the message loop ends, and the Massive service is disposed in a finally block even if the form
 * throws.
 */
using System.Threading;
using RalteVik.Companion.Diagnostics;
using RalteVik.Companion.Emulation;
using RalteVik.Companion.Emulation.GameKeys;
using RalteVik.Companion.Monetization;
using RalteVik.Companion.Pairing;

namespace RalteVik.Companion.Gui;

internal static class Program
{
    private const int DefaultPort = CompanionHost.DefaultPort;

    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        CompanionLog.Initialize(CompanionLog.DefaultPath);
        // "--minimized" starts with the window hidden in the tray.
        var startMinimized = args.Contains("--minimized");

        // Single instance per user.
        using var singleInstance = new Mutex(initiallyOwned: false, "Local\\RalteVik.Companion.Gui");
        bool owned;
        try
        {
            // Waits up to five seconds, giving a closing instance time to release the mutex.
            owned = singleInstance.WaitOne(TimeSpan.FromSeconds(5));
        }
        catch (AbandonedMutexException)
        {
            // The previous owner ended without releasing; the wait still acquired the mutex, so
            // this instance owns it.
            owned = true;
        }
        if (!owned)
        {
            MessageBox.Show(
                "RalteVik is already running — look for its icon in the system tray.",
                "RalteVik — already running",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        if (!WebView2RuntimeAvailable())
        {
            MessageBox.Show(
                "RalteVik needs the Microsoft WebView2 Runtime, which was not found.\n\n" +
                "Download it from:\nhttps://developer.microsoft.com/microsoft-edge/webview2/\n\n" +
                "Then start RalteVik again.",
                "RalteVik — WebView2 Runtime missing",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return;
        }

        CompanionHost host;
        try
        {
            var store = new RegistryTokenStore();
            // Only InvalidOperationException is reported as a startup failure; other exceptions
            // propagate out of Main.
            host = new CompanionHost(new ViGEmPadFactory(), port: DefaultPort,
                token: store.GetOrCreate(), mouse: new Win32Mouse(), keyboard: new Win32Keyboard(),
                gameKeys: new Win32GameKeys(), tokenStore: store);
        }
        catch (InvalidOperationException ex)
        {
            CompanionLog.Error($"Startup failed: {ex.Message}");
            MessageBox.Show(ex.Message, "RalteVik — cannot start", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        var massive = new WindowsMassiveService();
        try
        {
            using (host)
            {
                // The host is started before the form exists and is disposed by the using block
                // once Application.Run returns.
                host.Start();
                Application.Run(new MainForm(host, startMinimized, massive));
            }
        }
        finally
        {
            massive.Dispose();
        }
    }

    private static bool WebView2RuntimeAvailable()
    {
        try
        {
            // Throws WebView2RuntimeNotFoundException when no runtime is installed; any other
            // exception propagates to Main.
            _ = Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString();
            return true;
        }
        catch (Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException)
        {
            return false;
        }
    }
}
