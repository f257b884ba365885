using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.CSharp.RuntimeBinder;

namespace RalteVik.Companion.Diagnostics;

/// <summary>
/// Reads, through the Windows Firewall's own COM policy object (HNetCfg.FwPolicy2), whether the
/// companion's inbound rule for UDP 7777 lets phones in on the networks now active.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsFirewallProbe : IFirewallProbe
{
    /// <summary>The rule's name, as the installer and <see cref="FirewallRepair"/> write it.</summary>
    internal const string RuleName = "RalteVik Companion (UDP 7777)";

    /// <summary>NET_FW_PROFILE_TYPE2 bits.</summary>
    private static readonly (int Bit, string Name)[] Profiles = [(1, "Domain"), (2, "Private"), (4, "Public")];

    /// <summary>Unknown when the firewall cannot be read (service stopped, policy refused).</summary>
    public FirewallStatus Check()
    {
        try
        {
            dynamic policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2", throwOnError: true)!)!;
            int active = policy.CurrentProfileTypes;
            var guarded = 0;
            foreach (var (bit, _) in Profiles)
            {
                if ((active & bit) != 0 && (bool)policy.FirewallEnabled[bit])
                {
                    guarded |= bit;
                }
            }

            // Names are not unique: every rule of that name counts.
            var rules = new List<(bool Enabled, int Profiles)>();
            foreach (dynamic rule in policy.Rules)
            {
                if ((string?)rule.Name == RuleName)
                {
                    rules.Add(((bool)rule.Enabled, (int)rule.Profiles));
                }
            }
            return Classify(active, guarded, rules);
        }
        catch (Exception exception) when (exception is COMException or RuntimeBinderException
                                               or InvalidCastException or UnauthorizedAccessException)
        {
            CompanionLog.Info($"Firewall state unreadable: {exception.Message}");
            return new FirewallStatus(FirewallRuleStatus.Unknown, null, null);
        }
    }

    /// <summary>
    /// The status from the active profiles, those of them where the firewall is on, and the rules
    /// named <see cref="RuleName"/>.
    /// </summary>
    internal static FirewallStatus Classify(int active, int guarded, IReadOnlyCollection<(bool Enabled, int Profiles)> rules)
    {
        var activeNames = Names(active);
        // With the firewall off on every active network, nothing is filtered.
        if (guarded == 0)
        {
            return new FirewallStatus(FirewallRuleStatus.AllProtocolsAllowed, activeNames, null);
        }
        if (rules.Count == 0)
        {
            return new FirewallStatus(FirewallRuleStatus.Missing, activeNames, null);
        }
        if (!rules.Any(rule => rule.Enabled))
        {
            return new FirewallStatus(FirewallRuleStatus.Disabled, activeNames, null);
        }

        var allowed = rules.Where(rule => rule.Enabled).Aggregate(0, (all, rule) => all | rule.Profiles);
        return new FirewallStatus(
            (guarded & ~allowed) == 0 ? FirewallRuleStatus.Present : FirewallRuleStatus.ProfileMismatch,
            activeNames,
            Names(allowed));
    }

    /// <summary>e.g. 6 gives "Private, Public".</summary>
    private static string Names(int mask) =>
        string.Join(", ", Profiles.Where(profile => (mask & profile.Bit) != 0).Select(profile => profile.Name));
}
