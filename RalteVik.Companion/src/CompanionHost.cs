using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Timers;
using RalteVik.Companion.Diagnostics;
using RalteVik.Companion.Emulation;
using RalteVik.Companion.Net;
using RalteVik.Companion.Pairing;
using RalteVik.Companion.Session;
using RalteVik.Companion.Emulation.GameKeys;

namespace RalteVik.Companion;

/// <summary>
/// The companion runtime: a UDP listener feeding every phone's input into its
/// own Xbox 360 virtual-pad slot, each with a watchdog that neutrals the output
/// once its phone goes silent.
/// Shared by the console and the Windows tray app.
/// </summary>
public sealed class CompanionHost : IDisposable
{
    /// <summary>UDP port (contract v1).</summary>
    public const int DefaultPort = 7777;

    /// <summary>Default number of simultaneous phones.</summary>
    public const int DefaultMaxPlayers = 4;

    /// <summary>
    /// A slot is neutraled after one second without input, checked by the 0.5 s watchdog tick, so
    /// detection takes 1 to 1.5 s.
    /// </summary>
    private static readonly TimeSpan WatchdogTimeout = TimeSpan.FromSeconds(1);

    private readonly IVirtualPadFactory _padFactory;
    private readonly IMouseOutput _mouse;
    private readonly IKeyboardOutput? _keyboard;
    private readonly GameKeyTranslator? _gameKeyTranslator;
    private readonly PlayerSlots _slots;
    private readonly ITokenStore? _tokenStore;
    private readonly UdpListener _listener;

    // One watchdog instead of one timer per slot: a global 0.5 s tick checking
    // every active session is ample for a 1 s timeout.
    private readonly System.Timers.Timer _watchdog;

    // 1 Hz ping to every occupied slot's phone; the pong feeds the latency
    // telemetry.
    private readonly System.Timers.Timer _pinger;
    /// <summary>
    /// Guards _pads, _sessions and _telemetry, which the timer threads, the listener thread and
    /// Dispose all reach.
    /// </summary>
    private readonly object _stateLock = new();
    private readonly List<IVirtualPad> _pads = [];
    private readonly List<SessionManager> _sessions = [];

    // The latest device telemetry per slot.
    private readonly TelemetrySnapshot[] _telemetry;

    // Exponential smoothing factor for RTT samples.
    private const double LatencySmoothing = 0.3;

    private Thread? _listenerThread;
    private bool _disposed;

    /// <summary>LAN discovery beacon (null when not enabled).</summary>
    private readonly DiscoveryBeacon? _beacon;

    public CompanionHost(
        IVirtualPadFactory padFactory,
        int port,
        PairingToken token,
        IMouseOutput mouse,
        IKeyboardOutput? keyboard = null,
        int maxPlayers = DefaultMaxPlayers,
        ITokenStore? tokenStore = null,
        bool advertiseDiscovery = false,
        IGameKeyOutput? gameKeys = null)
    {
        _tokenStore = tokenStore;
        _padFactory = padFactory;
        _mouse = mouse;
        _keyboard = keyboard;
        if (gameKeys is not null)
        {
            _gameKeyTranslator = new GameKeyTranslator(gameKeys);
        }
        Port = port;
        MaxPlayers = maxPlayers;
        Token = token;
        // Indexed by slot number, so it is sized to maxPlayers to match the slot range.
        _telemetry = new TelemetrySnapshot[maxPlayers];

        // Sessions are built lazily by PlayerSlots through CreateSession, so pads exist only for
        // slots that have paired.
        _slots = new PlayerSlots(maxPlayers, CreateSession);
        _listener = new UdpListener(port, _slots, token);
        _listener.Paired += (slot, remote, resumed) =>
        {
            if (resumed)
            {
                PlayerReconnected?.Invoke(slot, remote);
            }
            else
            {
                PlayerPaired?.Invoke(slot, remote);
            }
        };
        _listener.PingCompleted += OnPingCompleted;
        _listener.PairingFaulted += message => PairingFaulted?.Invoke(message);

        // System.Timers fires on thread-pool threads, so ticks can overlap one another and the
        // listener thread.
        _watchdog = new System.Timers.Timer(500);
        _watchdog.Elapsed += (_, _) => TickSessions(DateTime.UtcNow);
        _watchdog.Start();

        _pinger = new System.Timers.Timer(1000);
        _pinger.Elapsed += (_, _) =>
        {
            // Pings go only to occupied slots; their pongs arrive through OnPingCompleted.
            foreach (var (_, ep) in _slots.Occupied())
            {
                _listener.SendPing(ep);
            }
        };
        _pinger.Start();

        if (advertiseDiscovery)
        {
            _beacon = new DiscoveryBeacon(port);
            _beacon.Start();
        }
    }

    /// <summary>Fires the moment a slot pairs (remote is the phone's endpoint).</summary>
    public event Action<int, IPEndPoint>? PlayerPaired;

    /// <summary>The listener reported a pairing failure.</summary>
    public event Action<string>? PairingFaulted;

    /// <summary>A slot's phone went silent; its outputs are neutraled.</summary>
    public event Action<int>? PlayerDisconnected;

    /// <summary>A silent slot's phone paired again.</summary>
    public event Action<int, IPEndPoint>? PlayerReconnected;

    /// <summary>A slot was freed by the user (Kick / Disconnect all).</summary>
    public event Action<int>? PlayerRemoved;

    /// <summary>A slot's device telemetry changed (a Status packet, or a
    /// fresh RTT sample) — the GUI header refreshes.</summary>
    public event Action<int, TelemetrySnapshot>? TelemetryUpdated;

    public int Port { get; }
    public int MaxPlayers { get; }
    public PairingToken Token { get; private set; }

    /// <summary>How many phone slots are currently occupied — the GUI's count.</summary>
    public int ConnectedCount => _slots.OccupiedCount;

    /// <summary>Every datagram the listener has received since it started —
    /// the diagnostics counter.</summary>
    public long DatagramsReceived => _listener.DatagramsReceived;

    /// <summary>When the listener last received a datagram (null before the
    /// first) — the diagnostics "last heard from a phone" line.</summary>
    public DateTime? LastDatagramAtUtc => _listener.LastDatagramAtUtc;

    /// <summary>Who the last datagram came from — "seen your
    /// phone" vs "it isn't reaching us".</summary>
    public string? LastDatagramSource => _listener.LastDatagramSource;

    /// <summary>The port the UDP listener is bound to.</summary>
    public int ListenerPort => _listener.Port;

    /// <summary>Phones that answered the discovery beacon (empty when the
    /// beacon is off).</summary>
    public IReadOnlyCollection<string> PhonesHearingUs => _beacon?.PhonesHearingUs ?? Array.Empty<string>();

    /// <summary>
    /// The pairing payload the Settings pane renders as a
    /// QR — the console prints the same string through its own QR renderer.
    /// Null when no LAN address is up.
    /// </summary>
    public string? BuildPairingPayload() => BuildPairingAdvertisement()?.Payload;

    /// <summary>
    /// The pairing advertisement the Settings pane renders: the payload plus
    /// the first LAN address and the port. Null when no LAN address is up.
    /// </summary>
    public PairingAdvertisement? BuildPairingAdvertisement()
    {
        var addresses = LanAddressLocator.Candidates();
        return addresses.Count == 0
            ? null
            : new PairingAdvertisement(addresses[0], Port, PairingPayload.Build(addresses, Port, Token));
    }

    /// <summary>Ejects one slot: the slot is kicked, its telemetry reset,
    /// and it is reported removed.</summary>
    public void Kick(int slot)
    {
        // Telemetry is reset after the kick so a stale battery or latency reading is not shown for
        // the emptied slot.
        _slots.Kick(slot);
        ResetTelemetry(slot);
        PlayerRemoved?.Invoke(slot);
    }

    /// <summary>Disconnect all: a fresh token is generated, saved and required
    /// by the listener, so the outgoing one can no longer reconnect; then
    /// every slot is cleared and reported removed.</summary>
    public void DisconnectAll()
    {
        // Snapshot taken before Clear, because afterwards there would be no list of which slots to
        // report removed.
        var occupied = _slots.Occupied();
        // The new token is saved and handed to the listener before slots are cleared, so a cleared
        // phone cannot pair back with the old token.
        Token = PairingToken.Generate();
        _tokenStore?.Save(Token);
        _listener.RequireRepairing(Token);
        _slots.Clear();
        // Every slot is reset, not just the occupied ones.
        for (var i = 0; i < MaxPlayers; i++)
        {
            ResetTelemetry(i);
        }
        foreach (var (slot, _) in occupied)
        {
            PlayerRemoved?.Invoke(slot);
        }
    }

    // --- Game-key translator controls ---
    public void SetGameOverlayActive(bool active) => _gameKeyTranslator?.SetOverlayActive(active);
    public void SetWindowFocused(bool focused) => _gameKeyTranslator?.SetWindowFocused(focused);
    public void SetKeyboardMode(bool enabled) => _gameKeyTranslator?.SetKeyboardMode(enabled);

    /// <summary>Holds pairing closed until the result is disposed. Existing
    /// phones keep streaming; dispose the result to resume normal pairing.</summary>
    public IDisposable PausePairing()
    {
        _listener.SetPairingPaused(true);
        return new PairingResumer(_listener);
    }

    private sealed class PairingResumer(UdpListener listener) : IDisposable
    {
        public void Dispose() => listener.SetPairingPaused(false);
    }

    /// <summary>
    /// Runs the listener on the calling thread and blocks until it stops — the
    /// console's main loop. The tray app uses <see cref="Start"/> instead, so
    /// it never blocks its UI thread.
    /// </summary>
    public void RunBlocking() => _listener.Run();

    /// <summary>
    /// Runs the listener on a background thread and returns immediately. A
    /// listener that stops because the UDP socket was closed out from under it
    /// is a normal shutdown (<see cref="Dispose"/>), not a fault.
    /// </summary>
    public void Start()
    {
        // A second call is ignored and does not start another listener thread.
        if (_listenerThread is not null)
        {
            return;
        }

        _listenerThread = new Thread(RunListenerSwallowingShutdownErrors)
        {
            IsBackground = true,
            Name = "RalteVik UDP listener",
        };
        _listenerThread.Start();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Set before the socket closes so that RunListenerSwallowingShutdownErrors treats the
        // resulting exception as expected.
        _disposed = true;

        // Timers stop before the listener closes so no ping is sent through a disposed socket.
        _beacon?.Dispose();
        _pinger.Stop();
        _pinger.Dispose();
        _watchdog.Stop();
        _watchdog.Dispose();
        _listener.Dispose();
        // The bounded wait keeps Dispose from hanging if the listener thread does not exit.
        _listenerThread?.Join(TimeSpan.FromSeconds(2));

        // Pads are neutraled before disposal so the game sees released inputs rather than the last
        // held state.
        lock (_stateLock)
        {
            foreach (var pad in _pads)
            {
                pad.Neutral();
                (pad as IDisposable)?.Dispose();
            }
        }

        (_padFactory as IDisposable)?.Dispose();
    }

    // Builds the slot's own emulated pad and input session.
    private SessionManager CreateSession(int slot)
    {
        IVirtualPad pad = _padFactory.Create();
        if (slot == 0 && _gameKeyTranslator is not null)
        {
            // The first slot's pad goes through the game-key translator.
            pad = new TranslatingPad(pad, _gameKeyTranslator);
        }
        
        // Connect runs before the session exists, so the pad is live by the time input can reach
        // it.
        pad.Connect();
        var session = new SessionManager(
            pad,
            WatchdogTimeout,
            mouse: slot == 0 ? _mouse : null,          // only the first pad steers the cursor
            keyboard: slot == 0 ? _keyboard : null);

        session.TimedOut += () => OnSlotTimedOut(slot);
        session.Resumed += () => OnSlotResumed(slot);
        session.StatusReceived += status => OnStatusReceived(slot, status);

        // Registered under the lock so the watchdog snapshot and Dispose see every pad and session
        // built so far.
        lock (_stateLock)
        {
            _pads.Add(pad);
            _sessions.Add(session);
        }
        return session;
    }

    // Each Tick can raise TimedOut / Resumed / StatusReceived, whose handlers
    // take _stateLock and touch _slots — so Tick is always called OUTSIDE
    // _stateLock, over a snapshot of the current sessions.
    private void TickSessions(DateTime now)
    {
        SessionManager[] snapshot;
        lock (_stateLock)
        {
            // Copy taken under the lock; Tick then runs outside it, avoiding a deadlock with
            // handlers that take the lock.
            snapshot = [.. _sessions];
        }
        foreach (var session in snapshot)
        {
            session.Tick(now);
        }
    }

    private void OnSlotTimedOut(int slot)
    {
        CompanionLog.Info($"P{slot + 1} went silent — outputs neutraled.");
        // The slot keeps its phone; MarkSilent only flags it, so the same phone can resume later.
        _slots.MarkSilent(slot, DateTime.UtcNow);
        PlayerDisconnected?.Invoke(slot);
    }

    private void OnSlotResumed(int slot)
    {
        _slots.MarkResumed(slot);
        // The event fires only if the slot still has an endpoint, for example when it was not
        // cleared in the meantime.
        if (_slots.EndpointOf(slot) is { } ep)
        {
            PlayerReconnected?.Invoke(slot, ep);
        }
    }

    private void OnStatusReceived(int slot, DeviceStatus status)
    {
        TelemetrySnapshot snapshot;
        lock (_stateLock)
        {
            // 255 means the device reported no battery level.
            _telemetry[slot] = _telemetry[slot] with
            {
                BatteryPercent = status.BatteryPercent is var b and not 255 ? b : null,
                Charging = status.Charging,
                SignalLevel = status.SignalLevel,
            };
            snapshot = _telemetry[slot];
        }
        // Raised outside the lock so subscribers may call back into the host.
        TelemetryUpdated?.Invoke(slot, snapshot);
    }

    private void OnPingCompleted(int slot, double rttMs)
    {
        TelemetrySnapshot snapshot;
        lock (_stateLock)
        {
            var current = _telemetry[slot].LatencyMs;
            _telemetry[slot] = _telemetry[slot] with
            {
                LatencyMs = current is null
                    ? rttMs
                    : current.Value + LatencySmoothing * (rttMs - current.Value),
            };
            snapshot = _telemetry[slot];
        }
        TelemetryUpdated?.Invoke(slot, snapshot);
    }

    private void ResetTelemetry(int slot)
    {
        lock (_stateLock)
        {
            _telemetry[slot] = default;
        }
    }

    private void RunListenerSwallowingShutdownErrors()
    {
        try
        {
            _listener.Run();
        }
        catch (Exception) when (_disposed)
        {
            // Expected: Dispose closed the UDP socket while Receive was blocked.
        }
    }
}
