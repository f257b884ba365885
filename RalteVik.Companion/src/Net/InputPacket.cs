using System.Buffers.Binary;
using System.Text;
using RalteVik.Companion.Emulation;
using RalteVik.Companion.Session;

namespace RalteVik.Companion.Net;

/// <summary>
/// One datagram of the phone protocol (contract v1), parsed. The wire format, defined here once;
/// every number is little-endian.
///
/// Header, 20 bytes, on every packet:
///   0–1    'P', 'L'
///   2      version, 1
///   3      <see cref="PacketType"/>
///   4–7    sequence (uint32), counted by the sender
///   8–15   nonce: chosen by the sender of a discovery probe or beacon, echoed in the answer; else 0
///   16–17  UDP port (uint16) in a discovery response or beacon: where the companion listens; else 0
///   18–19  reserved, 0
///
/// Payload, after the header, by type (phone → companion unless marked):
///   Pairing    token length (byte), token (UTF-8), device id length (byte), device id (UTF-8).
///              The companion acknowledges a pairing by echoing the datagram; a refused one gets
///              no answer.
///   Input      buttons (uint16, <see cref="PadButtons"/>), left trigger, right trigger (byte each),
///              left X, left Y, right X, right Y (int16 each, up and right positive): 12 bytes
///   Mouse      dx, dy (int16 each), buttons (byte, <see cref="MouseButtons"/>): 5 bytes
///   Scroll     delta (int16, positive away from the user): 2 bytes
///   Key        kind (byte: 0 a character, 1 a <see cref="SpecialKey"/>, 2 Ctrl), value (int32: the
///              Unicode codepoint, the SpecialKey, or 1 down / 0 up for Ctrl): 5 bytes
///   Status     battery percent (byte, 255 when unknown), charging (byte, 0 or 1), signal level
///              (byte): 3 bytes
///   Heartbeat  none; it only keeps the session alive
///   Ping       none. The companion pings every paired phone once a second; the phone echoes the
///              datagram unchanged and the companion times the round trip by its sequence.
///   DiscoveryProbe     none; answered by a DiscoveryResponse (companion → phone) that echoes the
///                      probe's header with the companion's port at bytes 16–17.
///   Beacon     none (companion → LAN, to <see cref="DiscoveryBeacon.BeaconPort"/>, carrying the
///              companion's port at bytes 16–17); a phone that hears it echoes it to its sender.
///   Feedback, FreezeFeedback   companion → phone only; never fed to an input session.
/// </summary>
public sealed class InputPacket
{
    public const int HeaderSize = 20;
    public const byte Version = 1;

    private InputPacket(PacketType type, uint sequence) => (Type, Sequence) = (type, sequence);

    public PacketType Type { get; }
    public uint Sequence { get; }

    /// <summary>Pairing: the token the phone scanned or was given.</summary>
    public string? Token { get; private init; }

    /// <summary>Pairing: the phone's own stable id, which gets a returning phone its slot back.</summary>
    public string? DeviceId { get; private init; }

    /// <summary>Input: the whole pad report.</summary>
    public PadState Pad { get; private init; }

    /// <summary>Mouse: relative motion and the buttons held.</summary>
    public (int Dx, int Dy, MouseButtons Buttons) Mouse { get; private init; }

    /// <summary>Scroll: wheel delta.</summary>
    public int ScrollDelta { get; private init; }

    /// <summary>Key: kind (0 character, 1 special, 2 Ctrl) and value.</summary>
    public (byte Kind, int Value) Key { get; private init; }

    /// <summary>Status: the phone's battery, charging and signal.</summary>
    public DeviceStatus Status { get; private init; }

    /// <summary>
    /// Parses one datagram. False for anything that is not a whole v1 packet: too short for its
    /// header or its payload, another magic or version, or an unknown type.
    /// </summary>
    public static bool TryParse(byte[] data, out InputPacket packet)
    {
        packet = null!;
        if (data.Length < HeaderSize || data[0] != 'P' || data[1] != 'L' || data[2] != Version
            || !Enum.IsDefined((PacketType)data[3]))
        {
            return false;
        }

        var type = (PacketType)data[3];
        var header = new InputPacket(type, BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(4)));
        var payload = data.AsSpan(HeaderSize);
        InputPacket? parsed = type switch
        {
            PacketType.Pairing => ParsePairing(header, payload),
            PacketType.Input when payload.Length >= 12 => new InputPacket(type, header.Sequence)
            {
                Pad = new PadState(
                    (PadButtons)BinaryPrimitives.ReadUInt16LittleEndian(payload),
                    payload[2],
                    payload[3],
                    BinaryPrimitives.ReadInt16LittleEndian(payload[4..]),
                    BinaryPrimitives.ReadInt16LittleEndian(payload[6..]),
                    BinaryPrimitives.ReadInt16LittleEndian(payload[8..]),
                    BinaryPrimitives.ReadInt16LittleEndian(payload[10..])),
            },
            PacketType.Mouse when payload.Length >= 5 => new InputPacket(type, header.Sequence)
            {
                Mouse = (BinaryPrimitives.ReadInt16LittleEndian(payload),
                    BinaryPrimitives.ReadInt16LittleEndian(payload[2..]),
                    (MouseButtons)payload[4]),
            },
            PacketType.Scroll when payload.Length >= 2 => new InputPacket(type, header.Sequence)
            {
                ScrollDelta = BinaryPrimitives.ReadInt16LittleEndian(payload),
            },
            PacketType.Key when payload.Length >= 5 => new InputPacket(type, header.Sequence)
            {
                Key = (payload[0], BinaryPrimitives.ReadInt32LittleEndian(payload[1..])),
            },
            PacketType.Status when payload.Length >= 3 => new InputPacket(type, header.Sequence)
            {
                Status = new DeviceStatus(payload[0], payload[1] != 0, payload[2]),
            },
            PacketType.Input or PacketType.Mouse or PacketType.Scroll or PacketType.Key or PacketType.Status => null,
            _ => header,
        };

        if (parsed is null)
        {
            return false;
        }
        packet = parsed;
        return true;
    }

    // Two length-prefixed UTF-8 strings; a length running past the datagram makes it no packet.
    private static InputPacket? ParsePairing(InputPacket header, ReadOnlySpan<byte> payload)
    {
        if (payload.Length < 1 || payload.Length < 1 + payload[0] + 1)
        {
            return null;
        }
        var token = Encoding.UTF8.GetString(payload.Slice(1, payload[0]));
        var rest = payload[(1 + payload[0])..];
        if (rest.Length < 1 + rest[0])
        {
            return null;
        }
        return new InputPacket(PacketType.Pairing, header.Sequence)
        {
            Token = token,
            DeviceId = Encoding.UTF8.GetString(rest.Slice(1, rest[0])),
        };
    }
}
