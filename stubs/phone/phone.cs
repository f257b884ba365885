// Stand-in for the phone app on the other end of the companion's UDP protocol (contract v1). It has
// its own encoder and decoder, written from the wire format at the top of
// RalteVik.Companion/src/Net/InputPacket.cs; it references none of the companion's projects.
//
// Run from the repository root:  dotnet run stubs/phone/phone.cs -- [options] <steps...>
// Options:
//   --host H           companion address (127.0.0.1)        --port N         its UDP port (7777)
//   --token T          pairing token                         --device-id ID   (phone-<random>)
//   --listen-beacons   bind 127.0.0.1:7778 and echo every Beacon to its sender
// Steps, run in order (buttons like A+LB+DPadUp, "-" for none; missing axes are 0):
//   pair                                   Pairing; waits up to 1 s for the ack
//   input <buttons> [lx ly rx ry lt rt]    one Input; sticks -32768..32767 (up/right +), triggers 0..255
//   hold <seconds> <buttons> [lx ly rx ry lt rt]   that Input every 50 ms
//   mouse <dx> <dy> [L|R|LR|-]             one Mouse
//   scroll <delta>                         one Scroll (positive away from the user)
//   key char <c> | key special Enter|Backspace | key ctrl down|up
//   status <battery 0-100|255> <charging 0|1> <signal>
//   heartbeat | heartbeats <seconds>       one Heartbeat, or one every 250 ms
//   probe                                  DiscoveryProbe with a random nonce
//   wait <seconds>                         only listen
// Every datagram that comes back is printed decoded; every Ping is echoed unchanged.
// Example: dotnet run stubs/phone/phone.cs -- --port 7790 --token TESTTOKEN pair hold 1 A 0 32767 wait 2
using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace RalteVik.Stubs.Phone;

/// <summary>Packet types of contract v1, numbered as the companion numbers them.</summary>
internal enum PacketType : byte
{
    Input = 1, Heartbeat, Pairing, Mouse, Scroll, Key, Status, Ping, DiscoveryProbe, DiscoveryResponse,
    Beacon, Feedback, FreezeFeedback,
}

/// <summary>Pad button flags as an Input payload carries them.</summary>
[Flags]
internal enum PadButtons : ushort
{
    None = 0, A = 1, B = 2, X = 4, Y = 8, LB = 16, RB = 32, Back = 64, Start = 128, LS = 256, RS = 512,
    DPadUp = 1024, DPadDown = 2048, DPadLeft = 4096, DPadRight = 8192, Guide = 16384,
}

/// <summary>The stand-in phone: parses the steps first, then runs them over one UDP socket.</summary>
internal static class Phone
{
    private const int HeaderSize = 20;
    private const int BeaconPort = 7778;

    private static readonly UdpClient Udp = new(new IPEndPoint(IPAddress.Any, 0));
    private static readonly ManualResetEventSlim PairAcked = new();
    private static readonly SortedDictionary<PacketType, int> Sent = new();
    private static IPEndPoint _target = null!;
    private static string _token = "";
    private static string _deviceId = "phone-" + Random.Shared.Next(0x10000).ToString("x4");
    private static uint _sequence;
    private static int _received, _pingsAnswered, _beaconsEchoed;
    private static bool _paired;

    private static int Main(string[] args)
    {
        string host = "127.0.0.1";
        int port = 7777;
        bool beacons = false;
        var steps = new List<Action>();
        try
        {
            var words = new Queue<string>(args);
            while (words.Count > 0)
            {
                var word = words.Dequeue();
                switch (word)
                {
                    case "--host": host = Take(words, word); break;
                    case "--port": port = ushort.Parse(Take(words, word)); break;
                    case "--token": _token = Take(words, word); break;
                    case "--device-id": _deviceId = Take(words, word); break;
                    case "--listen-beacons": beacons = true; break;
                    default: steps.Add(ParseStep(word, words)); break;
                }
            }
            // Both strings go on the wire behind a one-byte length.
            if (Encoding.UTF8.GetByteCount(_token) > 255 || Encoding.UTF8.GetByteCount(_deviceId) > 255)
            {
                throw new FormatException("token and device id must be at most 255 UTF-8 bytes");
            }
        }
        catch (Exception e) when (e is FormatException or OverflowException or ArgumentException)
        {
            Console.Error.WriteLine($"phone: {e.Message} (usage at the top of stubs/phone/phone.cs)");
            return 2;
        }

        var address = Dns.GetHostAddresses(host).First(a => a.AddressFamily == AddressFamily.InterNetwork);
        _target = new IPEndPoint(address, port);
        if (beacons)
        {
            var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, BeaconPort));
            new Thread(() => EchoBeacons(listener)) { IsBackground = true }.Start();
        }
        new Thread(Receive) { IsBackground = true }.Start();
        Console.WriteLine($"phone {_deviceId} on port {((IPEndPoint)Udp.Client.LocalEndPoint!).Port} -> {_target}");

        foreach (var step in steps)
        {
            step();
        }
        Thread.Sleep(200); // answers to the last packet still get printed

        var sent = string.Join(", ", Sent.Select(p => $"{p.Key} {p.Value}"));
        Console.WriteLine($"sent {_sequence} packets ({sent}); received {_received} datagrams, " +
            $"answered {_pingsAnswered} pings, echoed {_beaconsEchoed} beacons; paired: {(_paired ? "yes" : "no")}");
        return 0;
    }

    private static string Take(Queue<string> words, string step) =>
        words.TryDequeue(out var word) ? word : throw new FormatException($"'{step}' needs more arguments");

    private static double Seconds(Queue<string> words, string step) =>
        double.Parse(Take(words, step), CultureInfo.InvariantCulture);

    private static Action ParseStep(string step, Queue<string> words)
    {
        switch (step)
        {
            case "pair":
                return Pair;
            case "input":
            {
                var pad = PadPayload(words, step);
                return () => Console.WriteLine($"-> Input seq {Send(PacketType.Input, pad)}");
            }
            case "hold":
            {
                var seconds = Seconds(words, step);
                var pad = PadPayload(words, step);
                return () => Repeat(seconds, 50, () => Send(PacketType.Input, pad), "Input");
            }
            case "mouse":
            {
                var payload = new byte[5];
                BinaryPrimitives.WriteInt16LittleEndian(payload, short.Parse(Take(words, step)));
                BinaryPrimitives.WriteInt16LittleEndian(payload.AsSpan(2), short.Parse(Take(words, step)));
                // Bits as the companion's MouseButtons: Left 1, Right 2.
                var buttons = words.TryPeek(out var b) ? Array.IndexOf(new[] { "-", "L", "R", "LR" }, b) : -1;
                if (buttons >= 0)
                {
                    payload[4] = (byte)buttons;
                    words.Dequeue();
                }
                return () => Console.WriteLine($"-> Mouse seq {Send(PacketType.Mouse, payload)}");
            }
            case "scroll":
            {
                var payload = new byte[2];
                BinaryPrimitives.WriteInt16LittleEndian(payload, short.Parse(Take(words, step)));
                return () => Console.WriteLine($"-> Scroll seq {Send(PacketType.Scroll, payload)}");
            }
            case "key":
            {
                var kind = Take(words, step);
                var value = Take(words, step);
                // Kind 0 a codepoint, 1 a SpecialKey (Backspace 1, Enter 2), 2 Ctrl (1 down, 0 up).
                var (k, v) = (kind, value) switch
                {
                    ("char", _) => (0, value.EnumerateRunes().First().Value),
                    ("special", "Backspace") => (1, 1),
                    ("special", "Enter") => (1, 2),
                    ("ctrl", "down") => (2, 1),
                    ("ctrl", "up") => (2, 0),
                    _ => throw new FormatException($"unknown key '{kind} {value}'"),
                };
                var payload = new byte[5];
                payload[0] = (byte)k;
                BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(1), v);
                return () => Console.WriteLine($"-> Key seq {Send(PacketType.Key, payload)} ({kind} {value})");
            }
            case "status":
            {
                byte[] payload = [byte.Parse(Take(words, step)), byte.Parse(Take(words, step)), byte.Parse(Take(words, step))];
                return () => Console.WriteLine($"-> Status seq {Send(PacketType.Status, payload)}");
            }
            case "heartbeat":
                return () => Console.WriteLine($"-> Heartbeat seq {Send(PacketType.Heartbeat, [])}");
            case "heartbeats":
            {
                var seconds = Seconds(words, step);
                return () => Repeat(seconds, 250, () => Send(PacketType.Heartbeat, []), "Heartbeat");
            }
            case "probe":
                return () =>
                {
                    var nonce = (ulong)Random.Shared.NextInt64();
                    Console.WriteLine($"-> DiscoveryProbe seq {Send(PacketType.DiscoveryProbe, [], nonce)} nonce {nonce:x16}");
                };
            case "wait":
            {
                var seconds = Seconds(words, step);
                return () => Thread.Sleep(TimeSpan.FromSeconds(seconds));
            }
            default:
                throw new FormatException($"unknown step '{step}'");
        }
    }

    // buttons (uint16), lt, rt (byte), lx, ly, rx, ry (int16); the command line puts the triggers last.
    private static byte[] PadPayload(Queue<string> words, string step)
    {
        var names = Take(words, step);
        var buttons = names == "-" ? PadButtons.None
            : names.Split('+').Aggregate(PadButtons.None, (all, n) => all | Enum.Parse<PadButtons>(n));
        var numbers = new List<int>();
        while (numbers.Count < 6 && words.TryPeek(out var w) && int.TryParse(w, out var n))
        {
            numbers.Add(n);
            words.Dequeue();
        }
        numbers.AddRange(Enumerable.Repeat(0, 6 - numbers.Count));
        var payload = new byte[12];
        BinaryPrimitives.WriteUInt16LittleEndian(payload, (ushort)buttons);
        payload[2] = checked((byte)numbers[4]);
        payload[3] = checked((byte)numbers[5]);
        for (int i = 0; i < 4; i++)
        {
            BinaryPrimitives.WriteInt16LittleEndian(payload.AsSpan(4 + 2 * i), checked((short)numbers[i]));
        }
        return payload;
    }

    private static void Pair()
    {
        var token = Encoding.UTF8.GetBytes(_token);
        var id = Encoding.UTF8.GetBytes(_deviceId);
        PairAcked.Reset();
        // Printed first: on loopback the ack can arrive before a line written after the send.
        Console.WriteLine($"-> Pairing seq {_sequence + 1} token '{_token}' device '{_deviceId}'");
        Send(PacketType.Pairing, [(byte)token.Length, .. token, (byte)id.Length, .. id]);
        if (!PairAcked.Wait(TimeSpan.FromSeconds(1)))
        {
            Console.WriteLine("   no pairing ack within 1 s");
        }
    }

    private static void Repeat(double seconds, int everyMs, Func<uint> send, string what)
    {
        var first = _sequence + 1;
        var clock = Stopwatch.StartNew();
        do
        {
            send();
            Thread.Sleep(everyMs);
        }
        while (clock.Elapsed.TotalSeconds < seconds);
        Console.WriteLine($"-> {what} seq {first}..{_sequence} every {everyMs} ms for {seconds} s");
    }

    /// <summary>Writes the 20-byte header before the payload and sends it; returns its sequence.</summary>
    private static uint Send(PacketType type, byte[] payload, ulong nonce = 0)
    {
        var datagram = new byte[HeaderSize + payload.Length];
        datagram[0] = (byte)'P';
        datagram[1] = (byte)'L';
        datagram[2] = 1;
        datagram[3] = (byte)type;
        var seq = ++_sequence;
        BinaryPrimitives.WriteUInt32LittleEndian(datagram.AsSpan(4), seq);
        BinaryPrimitives.WriteUInt64LittleEndian(datagram.AsSpan(8), nonce);
        payload.CopyTo(datagram, HeaderSize);
        Udp.Send(datagram, datagram.Length, _target);
        Sent[type] = Sent.GetValueOrDefault(type) + 1;
        return seq;
    }

    private static void Receive()
    {
        while (true)
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            byte[] data;
            try
            {
                data = Udp.Receive(ref from);
            }
            catch (SocketException)
            {
                continue; // an ICMP error from an earlier send; the socket stays usable
            }
            Interlocked.Increment(ref _received);
            var text = $"<- {Describe(data)} from {from}";
            if (data.Length >= HeaderSize && data[3] == (byte)PacketType.Ping)
            {
                Udp.Send(data, data.Length, from);
                Interlocked.Increment(ref _pingsAnswered);
                text += $": ping {BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(4))} answered";
            }
            else if (data.Length >= HeaderSize && data[3] == (byte)PacketType.Pairing)
            {
                _paired = true;
                PairAcked.Set();
                text += ": pairing acknowledged";
            }
            Console.WriteLine(text);
        }
    }

    private static void EchoBeacons(UdpClient listener)
    {
        while (true)
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            var data = listener.Receive(ref from);
            var text = $"<- beacon port: {Describe(data)} from {from}";
            if (data.Length >= HeaderSize && data[3] == (byte)PacketType.Beacon)
            {
                listener.Send(data, data.Length, from);
                Interlocked.Increment(ref _beaconsEchoed);
                text += ", echoed";
            }
            Console.WriteLine(text);
        }
    }

    private static string Describe(byte[] d)
    {
        if (d.Length < HeaderSize || d[0] != 'P' || d[1] != 'L')
        {
            return $"{d.Length} bytes, not a packet: {Convert.ToHexString(d)}";
        }
        var type = (PacketType)d[3];
        var text = $"{(Enum.IsDefined(type) ? type : $"type {d[3]}")} seq {BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(4))}";
        if (d[2] != 1)
        {
            text += $" (version {d[2]})";
        }
        if (type is PacketType.DiscoveryResponse or PacketType.Beacon)
        {
            text += $" nonce {BinaryPrimitives.ReadUInt64LittleEndian(d.AsSpan(8)):x16}" +
                $" port {BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(16))}";
        }
        return d.Length > HeaderSize && type != PacketType.Pairing
            ? $"{text} payload {Convert.ToHexString(d, HeaderSize, d.Length - HeaderSize)}"
            : text;
    }
}
