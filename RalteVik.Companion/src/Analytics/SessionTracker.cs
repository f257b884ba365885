using System;

namespace RalteVik.Companion.Analytics;

// Pure, clock-driven state for one app session, kept separate from the
// beacon client so the timing rules stay testable without a network stack.
public sealed class SessionTracker
{
    public static readonly TimeSpan HeartbeatInterval = TimeSpan.FromMinutes(10);

    // One week: the reported session duration is clamped to it.
    public const int MaxSessionSeconds = 604800;

    private readonly string _installId;
    private readonly string _version;
    private readonly string _os;
    private readonly Func<DateTime> _now;
    private readonly DateTime _startedAt;
    private DateTime _lastHeartbeatAt;

    public SessionTracker(
        string installId,
        string version,
        string os,
        Func<DateTime>? clock = null)
    {
        _installId = installId;
        _version = version;
        _os = os;
        // The default clock is UTC, so daylight-saving shifts do not change measured durations.
        _now = clock ?? (() => DateTime.UtcNow);
        _startedAt = _now();
        _lastHeartbeatAt = _startedAt;
    }

    /// <summary>
    /// Clamped to 0..604800: a clock set backwards gives 0, two weeks gives 604800, and the int
    /// cast cannot overflow.
    /// </summary>
    public int ElapsedSeconds =>
        (int)Math.Clamp((_now() - _startedAt).TotalSeconds, 0, MaxSessionSeconds);

    /// <summary>
    /// Measured from the last heartbeat taken, so a new session waits the full ten minutes for its
    /// first one.
    /// </summary>
    public bool IsHeartbeatDue => (_now() - _lastHeartbeatAt) >= HeartbeatInterval;

    public SessionEvent StartEvent(bool isNewInstall) =>
        Build(isNewInstall ? SessionBeacon.FirstStartEvent : SessionBeacon.StartEvent, null);

    // Single place that decides whether a heartbeat is due and returns it.
    public bool TryTakeHeartbeat(out SessionEvent heartbeat)
    {
        if (!IsHeartbeatDue)
        {
            heartbeat = default;
            return false;
        }

        // Reset to now rather than last plus interval, so a late poll pushes later heartbeats back
        // instead of sending a burst to catch up.
        _lastHeartbeatAt = _now();
        heartbeat = Build(SessionBeacon.HeartbeatEvent, ElapsedSeconds);
        return true;
    }

    public SessionEvent ExitEvent() => Build(SessionBeacon.ExitEvent, ElapsedSeconds);

    private SessionEvent Build(string name, int? sessionSeconds) =>
        new SessionEvent(name, _installId, _version, _os, sessionSeconds);
}
