using System.Text.Json;
using RalteVik.Companion.Diagnostics;

namespace RalteVik.Companion.Monetization;

/// <summary>
/// The user's choice about Massive, kept beside the other config files.
/// </summary>
/// <remarks>
/// <para>
/// <b>Enabled by default.</b> When nothing is stored yet, sharing is enabled and the
/// user counts as already informed.
/// </para>
/// <para>
/// <b>Its own file.</b> A missing or unreadable file degrades to the defaults instead
/// of failing.
/// </para>
/// </remarks>
/// <param name="Enabled">Whether Massive is allowed to run.</param>
/// <param name="Acknowledged">Whether the user has been told about the sharing yet.</param>
/// <param name="ApiToken">A per-user API token, or <c>null</c> to use the shared one.</param>
/// <param name="InstallerConsentStamp">
/// Which installer decision <see cref="Enabled"/> currently reflects. Importing the
/// installer's answer only when its stamp differs lets a newer install overrule this
/// one, while a disable by the user (which writes here) is <i>not</i> overruled,
/// because the stamp still matches.
/// </param>
public sealed record MassiveSettings(bool Enabled = true, bool Acknowledged = true,
    string? ApiToken = null, long InstallerConsentStamp = 0);

/// <summary>Loads and saves <see cref="MassiveSettings"/>, beside the other configs.</summary>
public sealed class MassiveSettingsStore
{
    private readonly string _path;

    /// <summary>Uses the same per-user config directory as the other settings files.</summary>
    public MassiveSettingsStore() : this(ConfigDirectory.Default())
    {
    }

    /// <summary>Uses an explicit directory instead of the default one.</summary>
    public MassiveSettingsStore(string directory)
    {
        // The file name is fixed, so different stores share a file only when they are given the
        // same directory.
        _path = Path.Combine(directory, "massive.json");
    }

    /// <summary>Reads the stored choice, or the defaults when nothing is stored yet.</summary>
    public MassiveSettings Load()
    {
        try
        {
            // Deserialize returns null for a literal JSON null, which is mapped to the defaults.
            // Properties missing from the file take the constructor's default values, so an older
            // file without InstallerConsentStamp reads back as stamp 0.
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<MassiveSettings>(File.ReadAllText(_path))
                  ?? new MassiveSettings()
                : new MassiveSettings();
        }
        catch (Exception exception) when (IsDegradable(exception))
        {
            // Falling back to the defaults may override a stored choice; leave a record
            // of that in the log.
            CompanionLog.Info($"Massive settings unreadable, using defaults: {exception.Message}");
            // This default is not written back, so the unreadable file stays on disk until the
            // next Save overwrites it.
            return new MassiveSettings();
        }
    }

    /// <summary>Stores the choice for the next run.</summary>
    public void Save(MassiveSettings settings)
    {
        try
        {
            // _path always has a directory part because it is built with Path.Combine.
            // CreateDirectory does nothing when the directory already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // WriteAllText replaces the whole file, so every field is written each time. The
            // record is saved whole, not merged.
            File.WriteAllText(_path, JsonSerializer.Serialize(settings));
        }
        catch (Exception exception) when (IsDegradable(exception))
        {
            // A choice that cannot be remembered is never a reason to take the
            // launcher down.
            CompanionLog.Info($"Massive settings not persisted: {exception.Message}");
        }
    }

    /// <summary>
    /// Only I/O, permission, path and JSON failures are absorbed; any other exception still reaches
    /// the caller.
    /// </summary>
    private static bool IsDegradable(Exception exception)
        => exception is System.Security.SecurityException or UnauthorizedAccessException
            or IOException or ArgumentException or JsonException;
}
