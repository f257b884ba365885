/*
 * Keeps the pairing token as a string value under a per-user registry key. A missing key, a value
 * that is not a string, or a blank value reads as no token, and so do security, access or I/O
 * failures, which are only logged. GetOrCreate then generates and saves a fresh token; if that
 * save fails, the token lives only for this run.
 */
using System.Runtime.Versioning;
using System.Security;
using Microsoft.Win32;
using RalteVik.Companion.Diagnostics;

namespace RalteVik.Companion.Pairing;

/// <summary>The Windows token store: a value under the per-user key the install id uses.</summary>
[SupportedOSPlatform("windows")]
public sealed class RegistryTokenStore : ITokenStore
{
    private const string KeyPath = @"Software\Zalviria\RalteVik";
    private const string ValueName = "PairingToken";

    public PairingToken Load() =>
        Read() ?? throw new InvalidOperationException(@"No pairing token is stored under HKCU\" + KeyPath + ".");

    public void Save(PairingToken token)
    {
        try
        {
            // CreateSubKey opens the key when it exists and creates it otherwise, so the first
            // save on a fresh profile works.
            using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
            key.SetValue(ValueName, token.Value, RegistryValueKind.String);
        }
        catch (Exception exception) when (IsDegradable(exception))
        {
            CompanionLog.Info("Pairing token not persisted: " + exception.Message);
        }
    }

    public PairingToken GetOrCreate()
    {
        if (Read() is { } stored)
        {
            return stored;
        }
        var token = PairingToken.Generate();
        Save(token);
        return token;
    }

    private static PairingToken? Read()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
            // A missing key gives null here, which reads as no token; FromValue trims, so "
            // K7M2QXAB " loads as "K7M2QXAB".
            return key?.GetValue(ValueName) is string value && !string.IsNullOrWhiteSpace(value)
                ? PairingToken.FromValue(value)
                : null;
        }
        catch (Exception exception) when (IsDegradable(exception))
        {
            CompanionLog.Info("Pairing token unreadable, making a new one: " + exception.Message);
            return null;
        }
    }

    /// <summary>
    /// Any other exception type reaches the caller.
    /// </summary>
    private static bool IsDegradable(Exception exception) =>
        exception is SecurityException or UnauthorizedAccessException or IOException;
}
