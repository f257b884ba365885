/*
 * Groups the shell actions the UI needs: setting clipboard text, opening a URL in a browser, and
 * running work on the UI thread.
 */
namespace RalteVik.Companion.UiShared;

/// <summary>
/// UI shell services for the app.
/// </summary>
public interface IUiShellServices
{
    void SetClipboard(string text);

    void OpenInBrowser(string url);

    /// <summary>Runs <paramref name="update"/> on the UI thread.</summary>
    void RunOnUiThread(Action update);
}
