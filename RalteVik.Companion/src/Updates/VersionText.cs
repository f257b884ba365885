using System.Text.RegularExpressions;

namespace RalteVik.Companion.Updates;

/// <summary>Reads a <see cref="Version"/> out of version text such as a release tag or a product version.</summary>
public static class VersionText
{
    /// <summary>
    /// The leading dotted number: "v1.2.0" → 1.2.0, "1.4.2+abc" → 1.4.2, "1.4.2-beta.1" → 1.4.2,
    /// "7" → 7.0. Text without a number gives 0.0, which no release is older than.
    /// </summary>
    public static Version NumericPrefix(string text)
    {
        var digits = Regex.Match(text.Trim().TrimStart('v', 'V'), @"^\d+(\.\d+){0,3}").Value;
        // Version needs two parts at least; an empty or overflowing match falls through to 0.0.
        return Version.TryParse(digits.Contains('.') ? digits : digits + ".0", out var version)
            ? version
            : new Version(0, 0);
    }

    /// <summary>Missing parts as 0, so 1.2 and 1.2.0.0 compare equal; Version alone orders them apart.</summary>
    internal static Version Padded(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
