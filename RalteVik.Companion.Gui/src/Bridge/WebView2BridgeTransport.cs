using Microsoft.Web.WebView2.Core;
using RalteVik.Companion.UiShared;

namespace RalteVik.Companion.Gui.Bridge;

/// <summary>
/// The bridge over WebView2's web messages: the page posts objects with
/// <c>chrome.webview.postMessage</c> and reads what the host posts as <c>event.data</c> objects.
/// </summary>
internal sealed class WebView2BridgeTransport : IUiBridgeTransport
{
    private readonly CoreWebView2 _core;

    /// <summary>Listens to the page's messages from now on.</summary>
    public WebView2BridgeTransport(CoreWebView2 core)
    {
        _core = core;
        // WebView2 raises this on the UI thread, so handlers run there.
        _core.WebMessageReceived += (_, e) => JsonMessageReceived?.Invoke(e.WebMessageAsJson);
    }

    /// <summary>Each message the page posts, as JSON text.</summary>
    public event Action<string>? JsonMessageReceived;

    /// <summary>Sends JSON the page receives parsed; call it on the UI thread.</summary>
    public void PostJson(string json) => _core.PostWebMessageAsJson(json);
}
