/*
 * Possible states reported when checking a single firewall rule.
 */
namespace RalteVik.Companion.Diagnostics;

public enum FirewallRuleStatus
{
	Present,
	Missing,
	Disabled,
	ProfileMismatch,
	Unknown,
	AllProtocolsAllowed,
}
