using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using RalteVik.Companion.Diagnostics;

namespace RalteVik.Companion.Net;

/// <summary>
/// Announces the companion on the LAN: every two seconds a Beacon packet carrying the listener's
/// port goes to <see cref="BeaconPort"/>, and each phone that echoes it back is remembered, so the
/// diagnosis can tell "the phone hears us" from "nothing reaches either side". The target is the
/// broadcast address, or <c>RALTEVIK_BEACON_ADDRESS</c> when that is set.
/// </summary>
public sealed class DiscoveryBeacon : IDisposable
{
    /// <summary>The UDP port phones listen on for beacons.</summary>
    public const int BeaconPort = 7778;

    public const string AddressVariable = "RALTEVIK_BEACON_ADDRESS";

    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(2);

    private readonly int _port;
    private readonly UdpClient _udp = new(0) { EnableBroadcast = true };
    private readonly IPEndPoint _target;
    private readonly ConcurrentDictionary<string, byte> _phones = new();
    private readonly ulong _nonce = (ulong)Random.Shared.NextInt64();
    private System.Threading.Timer? _timer;
    private uint _sequence;
    private volatile bool _disposed;

    public DiscoveryBeacon(int port)
    {
        _port = port;
        var configured = Environment.GetEnvironmentVariable(AddressVariable);
        _target = new IPEndPoint(
            string.IsNullOrWhiteSpace(configured) ? IPAddress.Broadcast : IPAddress.Parse(configured),
            BeaconPort);
    }

    /// <summary>Addresses of the phones that answered a beacon.</summary>
    public IReadOnlyCollection<string> PhonesHearingUs => _phones.Keys.ToArray();

    public void Start()
    {
        new Thread(ReceiveAnswers) { IsBackground = true, Name = "RalteVik beacon" }.Start();
        _timer = new System.Threading.Timer(_ => Send(), null, TimeSpan.Zero, Interval);
    }

    public void Dispose()
    {
        _disposed = true;
        _timer?.Dispose();
        _udp.Dispose();
    }

    private void Send()
    {
        var datagram = new byte[InputPacket.HeaderSize];
        datagram[0] = (byte)'P'; datagram[1] = (byte)'L';
        datagram[2] = InputPacket.Version;
        datagram[3] = (byte)PacketType.Beacon;
        BinaryPrimitives.WriteUInt32LittleEndian(datagram.AsSpan(4), Interlocked.Increment(ref _sequence));
        BinaryPrimitives.WriteUInt64LittleEndian(datagram.AsSpan(8), _nonce);
        BinaryPrimitives.WriteUInt16LittleEndian(datagram.AsSpan(16), (ushort)_port);
        try
        {
            _udp.Send(datagram, datagram.Length, _target);
        }
        catch (SocketException e)
        {
            // No route (no network yet) is normal; the next tick tries again.
            CompanionLog.Info($"Discovery beacon not sent: {e.Message}");
        }
        catch (ObjectDisposedException)
        {
        }
    }

    // An echo of our own beacon (same nonce) marks its sender as a phone that hears us.
    private void ReceiveAnswers()
    {
        while (!_disposed)
        {
            var remote = new IPEndPoint(IPAddress.Any, 0);
            try
            {
                var data = _udp.Receive(ref remote);
                if (InputPacket.TryParse(data, out var packet) && packet.Type == PacketType.Beacon
                    && BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(8)) == _nonce)
                {
                    _phones.TryAdd(remote.Address.ToString(), 0);
                }
            }
            catch (SocketException)
            {
                // An ICMP "port unreachable" from a target with no listener surfaces here.
            }
            catch (ObjectDisposedException)
            {
                return;
            }
        }
    }
}
