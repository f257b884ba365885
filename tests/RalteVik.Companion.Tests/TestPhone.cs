/*
 * Plays the phone side of the companion's UDP protocol on loopback, so tests can pair and send
 * input. Static helpers build the header and payload bytes. Send stamps each outgoing packet with
 * the next sequence number, and Receive waits for a reply of one packet type. One socket, on a
 * port the system picks, carries both directions.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using RalteVik.Companion.Net;

namespace RalteVik.Companion.Tests;

/// <summary>A phone on loopback for the tests: encodes packets as InputPacket's doc lays them out.</summary>
internal sealed class TestPhone(int port) : IDisposable
{
    private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly IPEndPoint _companion = new(IPAddress.Loopback, port);
    private uint _sequence;

    public static int FreePort()
    {
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    /// <summary>
    /// Header layout: bytes 0–1 are a fixed two-byte marker, byte 2 is the version, byte 3 is the
    /// type and bytes 4–7 are the little-endian sequence. The payload starts at HeaderSize.
    /// </summary>
    public static byte[] Packet(PacketType type, uint sequence, params byte[] payload)
    {
        var datagram = new byte[InputPacket.HeaderSize + payload.Length];
        "PL"u8.CopyTo(datagram);
        datagram[2] = InputPacket.Version;
        datagram[3] = (byte)type;
        BinaryPrimitives.WriteUInt32LittleEndian(datagram.AsSpan(4), sequence);
        payload.CopyTo(datagram, InputPacket.HeaderSize);
        return datagram;
    }

    public static byte[] PairingPayload(string token, string deviceId)
    {
        // Each string is preceded by its UTF-8 byte count in one byte, so each must stay under 256
        // bytes. For example, "TESTTOKEN" and "phone" give 9, the token bytes, 5, then the id
        // bytes.
        byte[] t = Encoding.UTF8.GetBytes(token), d = Encoding.UTF8.GetBytes(deviceId);
        return [(byte)t.Length, .. t, (byte)d.Length, .. d];
    }

    public static byte[] InputPayload(PadButtons buttons, short leftX = 0, short leftY = 0, byte rightTrigger = 0)
    {
        // The payload is twelve bytes: buttons at 0–1, byte 2 left zero, the right trigger at 3,
        // and left stick X and Y at 4–7. Bytes 8–11 stay zero.
        var payload = new byte[12];
        BinaryPrimitives.WriteUInt16LittleEndian(payload, (ushort)buttons);
        payload[3] = rightTrigger;
        BinaryPrimitives.WriteInt16LittleEndian(payload.AsSpan(4), leftX);
        BinaryPrimitives.WriteInt16LittleEndian(payload.AsSpan(6), leftY);
        return payload;
    }

    public void Send(byte[] datagram) => _udp.Send(datagram, datagram.Length, _companion);

    /// <summary>
    /// The pre-increment makes the first packet's sequence 1.
    /// </summary>
    public void Send(PacketType type, params byte[] payload) => Send(Packet(type, ++_sequence, payload));

    /// <summary>Pairs and says whether the companion acknowledged it.</summary>
    public bool Pair(string token, string deviceId)
    {
        Send(PacketType.Pairing, PairingPayload(token, deviceId));
        return Receive(PacketType.Pairing, TimeSpan.FromMilliseconds(700)) is not null;
    }

    /// <summary>The next datagram of that type within the time, others (pings) skipped.</summary>
    public byte[]? Receive(PacketType type, TimeSpan within)
    {
        var deadline = DateTime.UtcNow + within;
        while (DateTime.UtcNow < deadline)
        {
            // The timeout is reset to the time left on each pass. The 1 ms floor matters because a
            // socket receive timeout of 0 means wait forever.
            _udp.Client.ReceiveTimeout = Math.Max(1, (int)(deadline - DateTime.UtcNow).TotalMilliseconds);
            var from = new IPEndPoint(IPAddress.Any, 0);
            try
            {
                var data = _udp.Receive(ref from);
                // Byte 3 holds the type, so datagrams that are too short or of another type are
                // skipped and the loop waits again.
                if (data.Length >= 4 && data[3] == (byte)type)
                {
                    return data;
                }
            }
            catch (SocketException)
            {
                // A receive timeout surfaces as SocketException, which ends the wait with no
                // packet.
                return null;
            }
        }
        return null;
    }

    public void Dispose() => _udp.Dispose();
}
