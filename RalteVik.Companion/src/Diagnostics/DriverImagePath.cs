namespace RalteVik.Companion.Diagnostics;

/// <summary>
/// A driver service's registry ImagePath as a file path. The forms Windows writes:
/// <c>\SystemRoot\System32\drivers\x.sys</c>, <c>System32\drivers\x.sys</c> (under the Windows
/// folder), <c>%SystemRoot%\…</c>, <c>\??\C:\…</c> and plain or quoted <c>C:\…</c>.
/// </summary>
public static class DriverImagePath
{
    /// <summary>Null for a missing or blank ImagePath.</summary>
    public static string? ToFilePath(string? imagePath, string windowsDir)
    {
        if (string.IsNullOrWhiteSpace(imagePath))
        {
            return null;
        }

        var path = imagePath.Trim().Trim('"');
        var windows = windowsDir.TrimEnd('\\');
        if (path.StartsWith(@"\??\", StringComparison.Ordinal))
        {
            return path[4..];
        }
        foreach (var root in new[] { @"\SystemRoot\", @"%SystemRoot%\", @"%windir%\" })
        {
            if (path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                return windows + @"\" + path[root.Length..];
            }
        }
        // Drive-rooted ("C:\") and UNC paths stand as they are; anything else is under Windows.
        return (path.Length > 2 && path[1] == ':') || path.StartsWith(@"\\", StringComparison.Ordinal)
            ? path
            : windows + @"\" + path.TrimStart('\\');
    }
}
