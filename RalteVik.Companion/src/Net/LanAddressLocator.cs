using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace RalteVik.Companion.Net;

/// <summary>The addresses a phone on the same LAN can reach this PC at.</summary>
public static class LanAddressLocator
{
    /// <summary>
    /// IPv4 unicast addresses of every interface that is up, loopback and tunnels left out;
    /// private-range addresses first, since those are the home network's.
    /// </summary>
    public static IReadOnlyList<IPAddress> Candidates()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up
                    && nic.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
                .SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
                .Select(unicast => unicast.Address)
                .Where(address => address.AddressFamily == AddressFamily.InterNetwork
                    && !IPAddress.IsLoopback(address) && !IsLinkLocal(address))
                .Distinct()
                .OrderBy(address => IsPrivate(address) ? 0 : 1)
                .ToList();
        }
        catch (NetworkInformationException)
        {
            return [];
        }
    }

    private static bool IsLinkLocal(IPAddress address) => address.GetAddressBytes() is [169, 254, ..];

    private static bool IsPrivate(IPAddress address) => address.GetAddressBytes() switch
    {
        [10, ..] => true,
        [172, >= 16 and <= 31, ..] => true,
        [192, 168, ..] => true,
        _ => false,
    };
}
