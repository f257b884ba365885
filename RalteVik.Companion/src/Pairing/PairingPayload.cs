using System.Net;

namespace RalteVik.Companion.Pairing;

/// <summary>
/// The text a phone scans from the QR code: every LAN address to try, the UDP port and the token,
/// e.g. <c>raltevik://pair?hosts=192.168.1.20,10.0.0.5&amp;port=7777&amp;token=K7M2QXAB</c>.
/// </summary>
public static class PairingPayload
{
    public static string Build(IEnumerable<IPAddress> addresses, int port, PairingToken token) =>
        $"raltevik://pair?hosts={string.Join(",", addresses)}&port={port}&token={Uri.EscapeDataString(token.Value)}";
}
