/*
 * Copies every manifest resource under the webui/ prefix into a versioned folder under local
 * application data, rebuilding the page's directory tree there. EnsureExtracted builds the path
 * and runs the extraction until a finished one has left its marker file in that folder. ExtractTo
 * then maps each resource name to a relative file path.
 */
using System.Reflection;

namespace RalteVik.Companion.UiShared;

/// <summary>
/// Embedded page (<c>webui/</c>), extracted once per version into the per-user local
/// application-data dir: <c>%LOCALAPPDATA%\RalteVik\webui\&lt;version&gt;</c>. A shell navigates
/// its WebView to the returned folder's <c>index.html</c>. Versioned so an upgrade never
/// reuses an older version's page.
/// </summary>
public static class WebAssets
{
    private const string ResourcePrefix = "webui/";

    /// <summary>Extracts if needed; returns the version folder to serve.</summary>
    public static string EnsureExtracted(string version)
    {
        string root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RalteVik",
            "webui",
            version);

        // The marker is written after the last file, so a folder that an interrupted or failed
        // extraction left behind is extracted again. Once it exists, the contents are served as
        // they are and that version is never extracted again.
        string marker = Path.Combine(root, ".extracted");
        if (!File.Exists(marker))
        {
            ExtractTo(root);
            File.WriteAllText(marker, version);
        }

        return root;
    }

    private static void ExtractTo(string target)
    {
        Assembly assembly = typeof(WebAssets).Assembly;
        foreach (string resource in assembly.GetManifestResourceNames())
        {
            string normalized = resource.Replace('\\', '/');
            // The prefix check is ordinal and case-sensitive, so resources outside webui/ are
            // skipped.
            if (!normalized.StartsWith(ResourcePrefix, StringComparison.Ordinal))
                continue;

            // For example, "webui/assets/app.js" becomes "assets/app.js" and is written to
            // <root>\assets\app.js.
            string relative = normalized[ResourcePrefix.Length..];
            string destination = Path.Combine(target, relative.Replace('/', Path.DirectorySeparatorChar));
            // This creates any missing parent folders, including the version root itself on the
            // first file.
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

            using Stream stream = assembly.GetManifestResourceStream(resource)!;
            using FileStream output = File.Create(destination);
            stream.CopyTo(output);
        }
    }
}
