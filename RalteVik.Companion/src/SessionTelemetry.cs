using RalteVik.Companion.Analytics;

namespace RalteVik.Companion;

/// <summary>
/// One run's anonymous session telemetry, posted to <see cref="SessionBeacon.Endpoint"/>: "start"
/// ("first_start" on the launch that stored a new install id), a "heartbeat" whenever one is due
/// while running, and one "exit". Best effort: the beacon logs and swallows every failure.
/// </summary>
public sealed class SessionTelemetry : IDisposable
{
    /// <summary>How long closing waits for the exit event; its send is cancelled then.</summary>
    public static readonly TimeSpan ExitBudget = TimeSpan.FromSeconds(2);

    // Heartbeats are due every ten minutes; a poll each minute sends one at most a minute late.
    private static readonly TimeSpan HeartbeatPoll = TimeSpan.FromMinutes(1);

    private readonly SessionBeacon _beacon;
    private readonly SessionTracker _tracker;
    private readonly bool _isNewInstall;
    private readonly TimeSpan _poll;
    private Timer? _timer;
    private int _exitSent;

    /// <summary>With the install id kept in the per-user registry (Windows; a one-session id elsewhere).</summary>
    public SessionTelemetry(string version)
        : this(version, OperatingSystem.IsWindows() ? new RegistryInstallIdStore() : new SessionOnlyStore(), null, null, HeartbeatPoll)
    {
    }

    /// <summary>With the given id store, transport, clock and heartbeat poll.</summary>
    internal SessionTelemetry(string version, IInstallIdStore store, HttpMessageHandler? handler, Func<DateTime>? clock, TimeSpan poll)
    {
        var identity = InstallId.GetOrCreate(store);
        _isNewInstall = identity.IsNew;
        _tracker = new SessionTracker(identity.Id, version, SessionBeacon.CurrentOs(), clock);
        _beacon = new SessionBeacon(handler);
        _poll = poll;
    }

    /// <summary>Sends the start event and begins polling for heartbeats.</summary>
    public void Start()
    {
        Send(_tracker.StartEvent(_isNewInstall));
        _timer = new Timer(_ => SendHeartbeatIfDue(), null, _poll, _poll);
    }

    /// <summary>Sends the exit event, once, within <see cref="ExitBudget"/>; no heartbeat follows it.</summary>
    public Task SendExitAsync()
    {
        if (Interlocked.Exchange(ref _exitSent, 1) != 0)
        {
            return Task.CompletedTask;
        }
        _timer?.Dispose();
        var exit = _tracker.ExitEvent();
        // Off the caller's thread: the closing window blocks on this task, and a continuation
        // posted back to its thread would sit out the whole budget.
        return Task.Run(async () =>
        {
            using var budget = new CancellationTokenSource(ExitBudget);
            await _beacon.SendAsync(SessionBeacon.Endpoint, exit, budget.Token);
        });
    }

    /// <summary>Stops the heartbeats and releases the HTTP client.</summary>
    public void Dispose()
    {
        _timer?.Dispose();
        _beacon.Dispose();
    }

    private void SendHeartbeatIfDue()
    {
        // Timer callbacks may overlap; one of them takes a due heartbeat.
        lock (_tracker)
        {
            if (Volatile.Read(ref _exitSent) == 0 && _tracker.TryTakeHeartbeat(out var heartbeat))
            {
                Send(heartbeat);
            }
        }
    }

    private void Send(SessionEvent sessionEvent) =>
        _ = Task.Run(() => _beacon.SendAsync(SessionBeacon.Endpoint, sessionEvent));

    /// <summary>Keeps nothing: the id lasts this session and is never reported as new.</summary>
    private sealed class SessionOnlyStore : IInstallIdStore
    {
        public string? Load() => null;

        public bool TrySave(string installId) => false;
    }
}
