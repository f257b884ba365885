using System.ComponentModel;
using System.Runtime.Versioning;

namespace RalteVik.Companion.Diagnostics;

/// <summary>
/// Puts the companion's firewall rule right with one elevated <c>netsh advfirewall</c>: adds the
/// rule when it is missing, or enables it on every profile when it is disabled or too narrow.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class FirewallRepair : IFirewallRepair
{
    /// <summary>False when elevation is declined or netsh fails.</summary>
    public bool TryRepair()
    {
        var arguments = Arguments(new WindowsFirewallProbe().Check().Rule);
        if (arguments is null)
        {
            return true;
        }

        try
        {
            // From System32 by full path: an elevated run never picks a netsh up from the search path.
            var exitCode = ElevatedProcess
                .RunAsync(Path.Combine(Environment.SystemDirectory, "netsh.exe"), arguments, hidden: true, CancellationToken.None)
                .GetAwaiter().GetResult();
            CompanionLog.Info($"Firewall repair: netsh {arguments} exited with {exitCode}.");
            return exitCode == 0;
        }
        catch (Win32Exception exception)
        {
            CompanionLog.Info(exception.NativeErrorCode == ElevatedProcess.Declined
                ? "Firewall repair: elevation declined."
                : $"Firewall repair could not run netsh: {exception.Message}");
            return false;
        }
    }

    /// <summary>The netsh command for a rule status, or null when there is nothing to repair.</summary>
    private static string? Arguments(FirewallRuleStatus rule) => rule switch
    {
        FirewallRuleStatus.Present or FirewallRuleStatus.AllProtocolsAllowed => null,
        FirewallRuleStatus.Disabled or FirewallRuleStatus.ProfileMismatch =>
            $"advfirewall firewall set rule name=\"{WindowsFirewallProbe.RuleName}\" new enable=yes profile=any",
        // Missing, or unreadable: adding is the repair that cannot leave the port closed.
        _ => $"advfirewall firewall add rule name=\"{WindowsFirewallProbe.RuleName}\" dir=in action=allow " +
             $"protocol=UDP localport={CompanionHost.DefaultPort} profile=any enable=yes",
    };
}
