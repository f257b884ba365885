using System.Text.Json;
using RalteVik.Companion.Diagnostics;

namespace RalteVik.Companion.Updates;

/// <summary>The user's auto-update choice and an update applied for the next start.</summary>
/// <param name="Enabled">Whether a newer release is downloaded and applied, not only reported.</param>
/// <param name="JustUpdatedTo">The version an apply left for the next start to report once.</param>
public sealed record AutoUpdateSettings(bool Enabled = true, Version? JustUpdatedTo = null);

/// <summary>Loads and saves <see cref="AutoUpdateSettings"/>, beside the other configs.</summary>
public sealed class AutoUpdateSettingsStore
{
    private readonly string _path;

    /// <summary>Uses the same per-user config directory as the other settings files.</summary>
    public AutoUpdateSettingsStore() : this(ConfigDirectory.Default())
    {
    }

    /// <summary>Uses an explicit directory instead of the default one.</summary>
    public AutoUpdateSettingsStore(string directory) => _path = Path.Combine(directory, "auto-update.json");

    /// <summary>Reads the stored settings, or the defaults when nothing (readable) is stored.</summary>
    public AutoUpdateSettings Load()
    {
        try
        {
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<AutoUpdateSettings>(File.ReadAllText(_path)) ?? new AutoUpdateSettings()
                : new AutoUpdateSettings();
        }
        catch (Exception exception) when (IsDegradable(exception))
        {
            CompanionLog.Info($"Auto-update settings unreadable, using defaults: {exception.Message}");
            return new AutoUpdateSettings();
        }
    }

    /// <summary>Stores the settings, whole, for the next run.</summary>
    public void Save(AutoUpdateSettings settings)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(settings));
        }
        catch (Exception exception) when (IsDegradable(exception))
        {
            // A choice that cannot be remembered never stops the app.
            CompanionLog.Info($"Auto-update settings not persisted: {exception.Message}");
        }
    }

    private static bool IsDegradable(Exception exception)
        => exception is System.Security.SecurityException or UnauthorizedAccessException
            or IOException or ArgumentException or JsonException;
}
