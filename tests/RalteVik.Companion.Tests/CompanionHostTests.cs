/*
 * Runs a real CompanionHost over loopback UDP with a fake pad factory, mouse and keyboard, and
 * uses TestPhone instances as the phones. Host events are turned into short strings in a blocking
 * collection. Next reads them in arrival order with a timeout, so tests can assert the sequence of
 * pairing, resumption, silence and telemetry. Each test instance gets its own free port and a
 * started host, which Dispose closes. Two tests build their own UdpListener or DiscoveryBeacon
 * instead of the host.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using RalteVik.Companion.Emulation;
using RalteVik.Companion.Net;
using RalteVik.Companion.Pairing;
using RalteVik.Companion.Session;

namespace RalteVik.Companion.Tests;

/// <summary>The companion's jobs over loopback UDP, through CompanionHost as the programs join it.</summary>
public sealed class CompanionHostTests : IDisposable
{
    private const string Token = "TESTTOKEN";
    private static readonly TimeSpan Soon = TimeSpan.FromSeconds(3);

    private readonly int _port = TestPhone.FreePort();
    private readonly FakePadFactory _pads = new();
    private readonly FakeMouse _mouse = new();
    /// <summary>
    /// Host events arrive on other threads; the blocking collection lets Next wait for them.
    /// </summary>
    private readonly BlockingCollection<string> _events = [];
    private readonly CompanionHost _host;

    public CompanionHostTests()
    {
        // maxPlayers: 2 is what makes the third phone in the pairing test get refused.
        _host = new CompanionHost(_pads, _port, PairingToken.FromValue(Token), _mouse, new FakeKeyboard(), maxPlayers: 2);
        _host.PlayerPaired += (slot, remote) => _events.Add($"paired P{slot + 1} {remote.Address}");
        _host.PlayerReconnected += (slot, _) => _events.Add($"resumed P{slot + 1}");
        _host.PlayerDisconnected += slot => _events.Add($"silent P{slot + 1}");
        // A missing battery value prints as nothing, which gives the double space in the first
        // telemetry line expected below.
        _host.TelemetryUpdated += (slot, t) => _events.Add($"telemetry P{slot + 1} {t.BatteryPercent} {t.Charging} {t.SignalLevel} {t.LatencyMs is not null}");
        _host.Start();
    }

    public void Dispose() => _host.Dispose();

    [Fact]
    public void PairsWithTheTokenOnlyAndUpToMaxPlayers()
    {
        using TestPhone stranger = new(_port), first = new(_port), second = new(_port), third = new(_port);

        // The wrong token claims no slot, so the first valid phone still gets P1.
        Assert.False(stranger.Pair("WRONGTOKEN", "stranger"));
        Assert.True(first.Pair(Token, "first"));
        Assert.Equal("paired P1 127.0.0.1", Next());
        Assert.True(second.Pair(Token, "second"));
        Assert.Equal("paired P2 127.0.0.1", Next());
        Assert.False(third.Pair(Token, "third"));
        Assert.Equal(2, _host.ConnectedCount);
    }

    [Fact]
    public void AListenerClosedWhileItPairsStillPairsAndEndsItsLoopQuietly()
    {
        var port = TestPhone.FreePort();
        UdpListener? listener = null;
        // A rebind closes the socket between the slot's claim and the ack.
        var slots = new PlayerSlots(1, _ =>
        {
            listener!.Dispose();
            return new SessionManager(_pads.Create(), TimeSpan.FromSeconds(1), null, null);
        });
        listener = new UdpListener(port, slots, PairingToken.FromValue(Token));
        var paired = false;
        listener.Paired += (_, _, _) => paired = true;
        var loop = Task.Run(listener.Run);
        using TestPhone phone = new(port);

        phone.Send(PacketType.Pairing, TestPhone.PairingPayload(Token, "phone"));

        Assert.True(loop.Wait(Soon));
        Assert.True(paired);
    }

    [Fact]
    public void AKnownDeviceGetsItsSlotBackAsResumed()
    {
        using TestPhone before = new(_port), other = new(_port), after = new(_port);
        before.Pair(Token, "mine");
        other.Pair(Token, "other");
        // The new phone uses a different socket but the same device id. It gets P1 back as
        // resumed, and the pad count stays at two because the existing pad is reused.
        before.Dispose();

        Assert.True(after.Pair(Token, "mine"));

        Assert.Equal(["paired P1 127.0.0.1", "paired P2 127.0.0.1", "resumed P1"], [Next(), Next(), Next()]);
        Assert.Equal(2, _pads.Created.Count);
    }

    [Fact]
    public void EachPhoneDrivesItsOwnPadAndOnlyTheFirstTheMouse()
    {
        using TestPhone first = new(_port), second = new(_port);
        first.Pair(Token, "first");
        second.Pair(Token, "second");

        first.Send(PacketType.Input, TestPhone.InputPayload(PadButtons.A | PadButtons.LB, leftX: 1000, rightTrigger: 255));
        second.Send(PacketType.Input, TestPhone.InputPayload(PadButtons.B, leftY: -32768));
        // Payload dx 5, dy bytes FD FF (little-endian -3), buttons 1 (Left). The second phone's
        // 50,50 move must leave no trace, as the (5, -3) assertion shows.
        first.Send(PacketType.Mouse, 5, 0, 0xFD, 0xFF, 1);
        second.Send(PacketType.Mouse, 50, 0, 50, 0, 0);

        Eventually(() => _pads.Created.Count == 2 && _pads.Created[1].State.Buttons == PadButtons.B && _mouse.Buttons == MouseButtons.Left);
        // PadState arguments follow the payload order: buttons, lt, rt, lx, ly, rx, ry.
        Assert.Equal(new PadState(PadButtons.A | PadButtons.LB, 0, 255, 1000, 0, 0, 0), _pads.Created[0].State);
        Assert.Equal(new PadState(PadButtons.B, 0, 0, 0, -32768, 0, 0), _pads.Created[1].State);
        Assert.Equal((5, -3), (_mouse.X, _mouse.Y));
    }

    [Fact]
    public void ASilentPhoneIsNeutraledAndResumesWithItsNextPacket()
    {
        using TestPhone phone = new(_port);
        phone.Pair(Token, "phone");
        phone.Send(PacketType.Input, TestPhone.InputPayload(PadButtons.A));
        // Consumes the "paired P1" event so the next one read is the silence event.
        Next();
        var sent = DateTime.UtcNow;

        Assert.Equal("silent P1", Next());
        // The window brackets the host's silence timeout with slack for thread scheduling.
        Assert.InRange(DateTime.UtcNow - sent, TimeSpan.FromSeconds(0.9), TimeSpan.FromSeconds(2.5));
        Assert.Equal(PadState.Neutral, _pads.Created[0].State);

        phone.Send(PacketType.Heartbeat);
        Assert.Equal("resumed P1", Next());
    }

    [Fact]
    public void PingsBecomeLatencyAndStatusBecomesTelemetry()
    {
        using TestPhone phone = new(_port);
        phone.Pair(Token, "phone");
        Next();

        // The host sends this ping on its own after pairing. Echoing it unchanged gives a latency
        // before any Status has arrived.
        var ping = phone.Receive(PacketType.Ping, Soon);
        Assert.NotNull(ping);
        phone.Send(ping);
        Assert.Equal("telemetry P1  False 0 True", Next("telemetry"));

        phone.Send(PacketType.Status, 80, 1, 3);
        Assert.Equal("telemetry P1 80 True 3 True", Next("telemetry"));
    }

    [Fact]
    public void ADiscoveryProbeGetsThePortBack()
    {
        using TestPhone phone = new(_port);
        var probe = TestPhone.Packet(PacketType.DiscoveryProbe, 7);
        // The nonce sits at header offset 8; the response must echo it and carry the companion
        // port at offset 16.
        BinaryPrimitives.WriteUInt64LittleEndian(probe.AsSpan(8), 0xC0FFEE);
        phone.Send(probe);

        var response = phone.Receive(PacketType.DiscoveryResponse, Soon);

        Assert.NotNull(response);
        Assert.Equal(0xC0FFEEUL, BinaryPrimitives.ReadUInt64LittleEndian(response.AsSpan(8)));
        Assert.Equal(_port, BinaryPrimitives.ReadUInt16LittleEndian(response.AsSpan(16)));
    }

    [Fact]
    public void DisconnectAllRequiresTheNewToken()
    {
        using TestPhone phone = new(_port), again = new(_port);
        phone.Pair(Token, "phone");

        // DisconnectAll replaces the token, so the old one fails and the host's current
        // Token.Value succeeds.
        _host.DisconnectAll();

        Assert.Equal(0, _host.ConnectedCount);
        Assert.False(again.Pair(Token, "phone"));
        Assert.True(again.Pair(_host.Token.Value, "phone"));
    }

    [Fact]
    public void ThePhonesThatEchoTheBeaconAreCounted()
    {
        // Points the beacon at loopback so it reaches the socket bound at BeaconPort.
        Environment.SetEnvironmentVariable(DiscoveryBeacon.AddressVariable, "127.0.0.1");
        using var phone = new UdpClient(new IPEndPoint(IPAddress.Loopback, DiscoveryBeacon.BeaconPort));
        using var beacon = new DiscoveryBeacon(_port);
        beacon.Start();

        var from = new IPEndPoint(IPAddress.Any, 0);
        phone.Client.ReceiveTimeout = 3000;
        var datagram = phone.Receive(ref from);
        // Echoing the beacon back to its sender is what adds this address to PhonesHearingUs.
        phone.Send(datagram, datagram.Length, from);

        Assert.Equal(_port, BinaryPrimitives.ReadUInt16LittleEndian(datagram.AsSpan(16)));
        Eventually(() => beacon.PhonesHearingUs.Contains("127.0.0.1"));
    }

    private string Next(string kind = "")
    {
        // Events of other kinds are discarded, and each wait lasts at most Soon. "nothing" makes a
        // missing event fail the assertion with a readable value.
        while (_events.TryTake(out var next, Soon))
        {
            if (next.StartsWith(kind, StringComparison.Ordinal))
            {
                return next;
            }
        }
        return "nothing";
    }

    private static void Eventually(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow + Soon;
        while (!condition() && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(20);
        }
        // The condition is checked once more so a timeout fails through the assertion.
        Assert.True(condition());
    }
}
