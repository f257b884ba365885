/*
 * Each Check call returns one FirewallStatus describing the firewall's state.
 */
namespace RalteVik.Companion.Diagnostics;

public interface IFirewallProbe
{
    FirewallStatus Check();
}
