using System.Net;

namespace RalteVik.Companion.Pairing;

/// <summary>What the pairing pane shows: the QR payload and the first LAN address with the port.</summary>
public sealed record PairingAdvertisement(IPAddress Address, int Port, string Payload)
{
    /// <summary>"address:port", for typing in by hand.</summary>
    public string HostEndpoint => $"{Address}:{Port}";
}
