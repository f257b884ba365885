using System.Net;
using System.Net.Sockets;
using RalteVik.Companion.Diagnostics;
using RalteVik.Companion.Pairing;
using RalteVik.Companion.Session;

namespace RalteVik.Companion.Net;

/// <summary>
/// Listens for RalteVik packets on a UDP port. Input/disconnect go to the session
/// manager of the resolved player slot; pairing handshakes go through the shared
/// token and claim a slot. Runs its receive loop on a dedicated thread;
/// <see cref="Dispose"/> unblocks and ends it. Slots and pairing outlive any one
/// listener, so rebinding the endpoint (port setting change) just swaps
/// <see cref="UdpListener"/> instances while the session connection survives.
/// </summary>
public sealed class UdpListener : IDisposable
{
    private readonly UdpClient _udp;
    private readonly int _port;
    private readonly PlayerSlots _slots;
    private readonly PingTracker _pings = new();
    private readonly object _tokenLock = new();
    private PairingToken _token;
    private volatile bool _disposed;
    private long _datagramsReceived;
    private long _lastDatagramTicks;
    private volatile string? _lastDatagramSource;

    /// <summary>Fires with the resolved player slot index and the sender when a pairing succeeds.</summary>
    public event Action<int, IPEndPoint, bool /* resumed */>? Paired;

    /// <summary>Fires with the measured round-trip (ms) when a ping we sent comes back.</summary>
    public event Action<int, double>? PingCompleted;

    /// <summary>Fires with a reason when a pairing handshake faults (e.g. a player-assignment conflict).</summary>
    public event Action<string>? PairingFaulted;

    /// <summary>Datagrams received since startup.</summary>
    public long DatagramsReceived => Interlocked.Read(ref _datagramsReceived);

    /// <summary>When the most recent datagram arrived (any source), or null if none yet.</summary>
    public DateTime? LastDatagramAtUtc
    {
        get
        {
            long t = Interlocked.Read(ref _lastDatagramTicks);
            return t == 0 ? null : new DateTime(t, DateTimeKind.Utc);
        }
    }

    /// <summary>Endpoint of the most recent datagram's sender, or null if none yet.</summary>
    public string? LastDatagramSource => _lastDatagramSource;

    public UdpListener(int port, PlayerSlots slots, PairingToken token)
    {
        try
        {
            _udp = new UdpClient(port);
        }
        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.AddressAlreadyInUse)
        {
            throw new InvalidOperationException(
                $"UDP port {port} is already in use — another copy of the companion may be running.", ex);
        }
        _port = port;
        _slots = slots;
        _token = token;
    }

    /// <summary>The UDP port this listener is bound to (for rebind-on-setting comparison).</summary>
    public int Port => _port;

    /// <summary>Swap the required pairing token (re-keying). Already-paired
    /// slots are unaffected — they stay connected until a transport gap.</summary>
    public void RequireRepairing(PairingToken newToken)
    {
        ArgumentNullException.ThrowIfNull(newToken);
        lock (_tokenLock) _token = newToken;
    }

    private volatile bool _pairingPaused;

    /// <summary>While paused, pairing handshakes are knowingly dropped (mapper
    /// maintenance from the tray — the UI explicitly told the user pairing is
    /// stopped while this is on). Connected sessions are unaffected.</summary>
    public void SetPairingPaused(bool paused) => _pairingPaused = paused;

    /// <summary>Receive loop; call on a dedicated thread.</summary>
    public void Run()
    {
        while (true)
        {
            var remote = new IPEndPoint(IPAddress.Any, 0);
            byte[] data;
            try
            {
                data = _udp.Receive(ref remote);
            }
            catch (SocketException)
            {
                if (_disposed) break;
                continue;
            }
            catch (ObjectDisposedException)
            {
                break;
            }

            Interlocked.Increment(ref _datagramsReceived);
            Interlocked.Exchange(ref _lastDatagramTicks, DateTime.UtcNow.Ticks);
            _lastDatagramSource = remote.ToString();

            if (InputPacket.TryParse(data, out var packet))
                Handle(packet, data, remote);
        }
    }

    /// <summary>Sends a latency probe to a slot's remote endpoint (RTT lands via
    /// <see cref="PingCompleted"/>). Fire-and-forget; lost probes just never resolve.</summary>
    public void SendPing(IPEndPoint remote)
    {
        uint seq = _pings.NextSequence();
        var datagram = new byte[InputPacket.HeaderSize];
        datagram[0] = (byte)'P'; datagram[1] = (byte)'L';
        datagram[2] = InputPacket.Version;
        datagram[3] = (byte)PacketType.Ping;
        System.BitConverter.TryWriteBytes(datagram.AsSpan(4, 4), seq);
        _pings.RecordSent(seq, DateTime.UtcNow);
        try { _udp.Send(datagram, datagram.Length, remote); }
        catch (SocketException) { } catch (ObjectDisposedException) { }
    }

    /// <summary>Unblocks the receive loop and releases the socket.</summary>
    public void Dispose()
    {
        _disposed = true;
        _udp.Dispose();
    }

    private void Handle(InputPacket packet, byte[] data, IPEndPoint remote)
    {
        if (packet.Type == PacketType.Pairing)
        {
            HandlePairing(packet, data, remote);
            return;
        }

        // Discovery probes are slotless — they must be answered *before* the
        // resolve below, since a freshly launched mapper is NotPaired everywhere.
        if (packet.Type == PacketType.DiscoveryProbe)
        {
            HandleDiscoveryProbe(data, remote);
            return;
        }

        if (packet.Type is PacketType.Feedback or PacketType.FreezeFeedback)
            return;   // companion→controller packets; never fed to an input session

        // Keepalive/Input/Disconnect: only accepted from a paired player slot.
        if (_slots.TryResolve(remote) is not var (index, session)) return;

        if (packet.Type == PacketType.Ping)
        {
            if (_pings.TryComplete(packet.Sequence, DateTime.UtcNow, out double ms))
                PingCompleted?.Invoke(index, ms);
            return;
        }

        session.OnPacket(packet, DateTime.UtcNow);
    }

    /// <summary>Answers a mapper's discovery probe with the companion's own UDP
    /// port, so the mapper can re-target without waiting for the channel to
    /// drop. Rate-limited in case of a probe storm.</summary>
    private void HandleDiscoveryProbe(byte[] data, IPEndPoint remote)
    {
        long now = DateTime.UtcNow.Ticks;
        if (now - Interlocked.Read(ref _lastDiscoveryResponseTicks) < MinDiscoveryResponseInterval.Ticks) return;
        Interlocked.Exchange(ref _lastDiscoveryResponseTicks, now);

        var response = new byte[InputPacket.HeaderSize];
        Array.Copy(data, response, Math.Min(data.Length, response.Length));   // echo the probe's nonce
        response[3] = (byte)PacketType.DiscoveryResponse;
        System.BitConverter.TryWriteBytes(response.AsSpan(16, 2), (ushort)_port);
        response[18] = 0; response[19] = 0;
        try { _udp.Send(response, response.Length, remote); }
        catch (SocketException) { }
        catch (ObjectDisposedException) { }
    }

    private long _lastDiscoveryResponseTicks;
    private static readonly TimeSpan MinDiscoveryResponseInterval = TimeSpan.FromMilliseconds(50);

    private void HandlePairing(InputPacket packet, byte[] data, IPEndPoint remote)
    {
        if (_pairingPaused)
        {
            CompanionLog.Info($"Rejected pairing from {remote}: maintenance in progress");
            return;
        }
        PairingToken token;
        lock (_tokenLock) token = _token;

        if (!token.Matches(packet.Token))
        {
            CompanionLog.Info($"Rejected pairing from {remote}: bad token");
            return;
        }

        (int Index, bool Resumed)? assigned;
        try
        {
            assigned = _slots.TryPair(remote, packet.DeviceId, DateTime.UtcNow);
        }
        catch (Exception ex)
        {
            // Cross-device assignment conflicts must not kill the receive loop
            // (and with it the companion) — refuse this handshake and report.
            CompanionLog.Error($"Pairing from {remote} failed: {ex.Message}");
            PairingFaulted?.Invoke(ex.Message);
            return;
        }

        if (assigned is not {} pair)
        {
            CompanionLog.Info($"Rejected pairing from {remote}: all player slots busy");
            return;
        }

        // A lost ack is like a lost datagram: the phone pairs again and resumes its slot.
        try { _udp.Send(data, data.Length, remote); }  // echo as pairing ack
        catch (SocketException) { } catch (ObjectDisposedException) { }
        CompanionLog.Info(pair.Resumed
            ? $"P{pair.Index + 1} resumed from {remote} (known device)"
            : $"Paired with {remote} as P{pair.Index + 1}");
        Paired?.Invoke(pair.Index, remote, pair.Resumed);
    }
}
