/*
 * Builds the dark main window, whose entire content is one web view. The controller's bridge is
 * attached before the address is set, so the host object is registered before the page starts
 * loading. The page location comes from the file path returned by
 * WrapperAssets.EnsurePrepared(version), converted to an absolute URI.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using RalteVik.Companion.UiShared;
using WebViewControl;

namespace RalteVik.Companion.AvaloniaShell;

/// <summary>Main window: hosts the bundled web UI in an embedded CEF browser, which talks to the
/// controller only through the `raltevikHost.PostMessage` bridge.</summary>
internal sealed class MainWindow : Window
{
    public MainWindow(CompanionUiController controller, string version, WindowIcon icon)
    {
        Title = "Gamepad Pro";
        Icon = icon;
        Width = 1100;
        Height = 720;
        MinWidth = 900;
        MinHeight = 600;
        Background = new SolidColorBrush(Color.FromRgb(0x0B, 0x08, 0x17));
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var webView = new WebView();
        Content = webView;
        // Must precede setting Address, because the transport's constructor registers raltevikHost.
        controller.AttachBridge(
            new UiBridge(new CefBridgeTransport(webView)));
        webView.Address = new Uri(
            WrapperAssets.EnsurePrepared(version)).AbsoluteUri;
    }
}
