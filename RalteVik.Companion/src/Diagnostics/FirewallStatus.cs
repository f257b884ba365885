namespace RalteVik.Companion.Diagnostics;

/// <summary>
/// What the firewall does to the companion's UDP port: the rule's state and, where they matter,
/// the network profiles now active and those the rule allows (e.g. "Public" and "Private").
/// </summary>
public sealed record FirewallStatus(FirewallRuleStatus Rule, string? ActiveProfiles, string? RuleProfiles);
