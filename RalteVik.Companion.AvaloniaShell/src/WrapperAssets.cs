/*
 * Writes the embedded shim and a shim-loading copy of index.html into the version's extracted web
 * folder and returns the copy's path; an existing copy skips all the work.
 */
using System.IO;
using System.Reflection;
using RalteVik.Companion.UiShared;

namespace RalteVik.Companion.AvaloniaShell;

/// <summary>
/// Extracts the shared UI into the WebView's data folder and emits a one-line-delta wrapper
/// HTML that is identical to index.html except for a single &lt;script&gt; tag for the
/// postMessage → chrome.webview shim — no WebAssets change needed. Cached per version.
/// </summary>
internal static class WrapperAssets {
    private const string ShimFileName = "cef-shim.js";
    private const string WrapperFileName = "avalonia.html";

    public static string EnsurePrepared(string version) {
        string webDir = WebAssets.EnsureExtracted(version);
        string wrapper = Path.Combine(webDir, WrapperFileName);
        // The wrapper is written last, so finding it means the shim was copied too.
        if (File.Exists(wrapper)) return wrapper;

        // shim
        using Stream? shim = typeof(WrapperAssets).Assembly.GetManifestResourceStream(ShimFileName);
        using (FileStream f = File.Create(Path.Combine(webDir, ShimFileName))) shim!.CopyTo(f);

        string html = File.ReadAllText(Path.Combine(webDir, "index.html"));
        // Replace needs this exact tag text; without it the copy is identical to index.html.
        File.WriteAllText(wrapper, html.Replace(
            "<script src=\"app.js\">",
            "<script src=\"cef-shim.js\"></script><script src=\"app.js\">"));
        return wrapper;
    }
}
