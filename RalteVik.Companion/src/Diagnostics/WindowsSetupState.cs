using System;
using System.IO;
using Microsoft.Win32;

namespace RalteVik.Companion.Diagnostics;

/// <summary>
/// Whether the per-machine Windows setup RalteVik needs is still missing - the
/// ViGEmBus driver, the WebView2 runtime, or the firewall rule. Setup stays
/// per-machine by design, and in the browser-first flow the player finishes it
/// only when it pays off: one elevation prompt, right before the game launch it
/// unblocks. On every later run every requirement is already present and the
/// launch proceeds silently.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class WindowsSetupState
{
    /// <summary>Microsoft's documented Evergreen Runtime client id (machine or user install, any architecture).</summary>
    private const string WebView2ClientKey = @"Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

    public static bool ElevationWouldBeNeeded(IFirewallProbe firewall) => ElevationNeedReason(firewall) is not null;

    /// <summary>
    /// Why the for-this-machine setup needs elevating, or null when every
    /// requirement is already met and the launch can proceed silently.
    /// </summary>
    public static string? ElevationNeedReason(IFirewallProbe firewall)
    {
        // Checks run in a fixed order and the first missing requirement wins, so the reason names
        // one gap even when several are missing.
        if (!ViGEmBusInstalled())
        {
            return "ViGEmBus driver missing";
        }

        if (!WebView2RuntimeInstalled())
        {
            return "WebView2 runtime missing";
        }

        // The firewall probe only runs once the driver and runtime are both present.
        var firewallStatus = firewall.Check().Rule;

        // Any status other than Present (or a firewall that lets everything in), unknown included,
        // counts as needing elevation and is named in the reason.
        return firewallStatus is not (FirewallRuleStatus.Present or FirewallRuleStatus.AllProtocolsAllowed)
            ? $"firewall rule {firewallStatus}" : null;
    }

    public static bool ViGEmBusInstalled()
    {
        // No service key means the driver was never registered; a key alone is not enough, the
        // image file must also exist.
        using var service = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\ViGEmBus");
        if (service is null)
        {
            return false;
        }

        // ImagePath may be missing or not a string, and then the conversion receives null; a null
        // result counts as not installed.
        var image = DriverImagePath.ToFilePath(service.GetValue("ImagePath") as string,
            Environment.GetFolderPath(Environment.SpecialFolder.Windows));

        return image is not null && File.Exists(image);
    }

    /// <summary>
    /// Checks run in order: the 32-bit view on 64-bit Windows, the native machine key, then a
    /// per-user install; any one hit is enough.
    /// </summary>
    public static bool WebView2RuntimeInstalled() =>
        HasWebView2VersionAt(Registry.LocalMachine, @"SOFTWARE\WOW6432Node\" + WebView2ClientKey) ||
        HasWebView2VersionAt(Registry.LocalMachine, @"SOFTWARE\" + WebView2ClientKey) ||
        HasWebView2VersionAt(Registry.CurrentUser, @"Software\" + WebView2ClientKey);

    /// <summary>
    /// Whether this executable runs from the in-place install, per the
    /// InstallLocation the per-user installer records. Drives the install
    /// re-entry: no record (dev build, portable copy) runs in place; a record
    /// pointing elsewhere sends the run to that installed copy.
    /// </summary>
    public static bool RunsFromInstalledLocation(string executablePath) =>
        RunsFromLocationRecordedIn(Registry.CurrentUser, executablePath) ||
        RunsFromLocationRecordedIn(Registry.LocalMachine, executablePath);

    private static bool RunsFromLocationRecordedIn(RegistryKey root, string executablePath)
    {
        using var key = root.OpenSubKey(UninstallKey);

        // The match is a case-insensitive prefix test on full paths, so a sibling folder whose
        // name only begins with the install folder name also matches.
        return key?.GetValue("InstallLocation") is string location &&
            !string.IsNullOrWhiteSpace(location) &&
            Path.GetFullPath(executablePath).StartsWith(Path.GetFullPath(location), StringComparison.OrdinalIgnoreCase);
    }

    private static bool HasWebView2VersionAt(RegistryKey root, string subKey)
    {
        using var key = root.OpenSubKey(subKey);
        var pv = key?.GetValue("pv") as string;

        // An empty or all-zero pv counts as absent, not installed.
        return pv is not null && pv is not ("" or "0.0.0.0");
    }

    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{B3A1C7E4-52F0-4D2B-9C1E-7A4D11780001}_is1";
}
