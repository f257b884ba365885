using System;
using System.IO;
using System.Runtime.Versioning;
using System.Security;
using Microsoft.Win32;
using RalteVik.Companion.Diagnostics;

namespace RalteVik.Companion.Analytics;

/// <summary>The anonymous install id, on its own storage - the Console's config file is not ours to write.</summary>
public readonly record struct InstallIdentity(string Id, bool IsNew);

public static class InstallId
{
    /// <summary>
    /// The stored id, or a fresh one when none is stored or the store will not
    /// keep it. IsNew is true only when the persist actually took: a fresh write
    /// is what makes that exact launch an install, so an unpersisted id is not
    /// reported as an install.
    /// </summary>
    public static InstallIdentity GetOrCreate(IInstallIdStore store)
    {
        var stored = store.Load();

        // A stored value that is not a valid GUID is treated as absent and replaced.
        if (stored is not null && Guid.TryParse(stored, out var existing))
        {
            // The id is re-formatted in "D" form, so stored casing or braces never leak into
            // telemetry.
            return new(existing.ToString("D"), false);
        }

        var id = Guid.NewGuid().ToString("D");

        // When the save fails, the fresh id lasts only this session and IsNew is false, so every
        // unsaved launch is not counted as an install.
        return new(id, store.TrySave(id));
    }
}

/// <summary>The per-user registry store, next to the Console's own install-state value.</summary>
[SupportedOSPlatform("windows")]
public sealed class RegistryInstallIdStore : IInstallIdStore
{
    private const string KeyPath = @"Software\Zalviria\RalteVik";
    private const string ValueName = "InstallId";

    public string? Load()
    {
        // On non-Windows systems nothing is stored, so each run gets a one-session id that is
        // never reported as new.
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            // CreateSubKey also opens the key, so even a read creates an empty key on first run.
            using var key = Registry.CurrentUser.CreateSubKey(KeyPath);

            return key.GetValue(ValueName) as string;
        }
        catch (Exception exception) when (IsDegradable(exception))
        {
            CompanionLog.Info("Stored install id unreadable, using a one-session id: " + exception.Message);
            return null;
        }
    }

    public bool TrySave(string installId)
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(KeyPath);

            key.SetValue(ValueName, installId, RegistryValueKind.String);

            return true;
        }
        catch (Exception exception) when (IsDegradable(exception))
        {
            CompanionLog.Info("Install id not persisted: " + exception.Message);
            return false;
        }
    }

    private static bool IsDegradable(Exception exception) =>
        exception is SecurityException or UnauthorizedAccessException or IOException;
}
