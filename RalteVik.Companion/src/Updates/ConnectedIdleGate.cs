namespace RalteVik.Companion.Updates;

/// <summary>
/// Lets an update apply only while no phone is connected and none has been for a while (counting
/// from construction), so nobody's game is cut off by a restart.
/// </summary>
public sealed class ConnectedIdleGate : IApplyGate, IDisposable
{
    private readonly object _lock = new();
    private readonly TimeSpan _idle;
    private readonly Func<DateTime> _now;
    private readonly Timer _timer;
    private int _connections;
    private DateTime _lastConnected;
    private bool _disposed;

    /// <summary>Idle means no connection for <paramref name="idle"/>; <paramref name="clock"/> is UTC now unless given.</summary>
    public ConnectedIdleGate(TimeSpan idle, Func<DateTime>? clock = null)
    {
        _idle = idle;
        _now = clock ?? (() => DateTime.UtcNow);
        _lastConnected = _now();
        _timer = new Timer(_ => OnTimer(), null, idle, Timeout.InfiniteTimeSpan);
    }

    /// <inheritdoc />
    public event Action? BecameIdle;

    /// <inheritdoc />
    public bool CanApplyNow
    {
        get
        {
            lock (_lock) return _connections == 0 && _now() - _lastConnected >= _idle;
        }
    }

    /// <summary>The number of phones connected now; called on every change.</summary>
    public void ReportConnections(int count)
    {
        lock (_lock)
        {
            // A shell may still report while it shuts down, after the gate is gone.
            if (_disposed)
            {
                return;
            }
            // Only the last phone leaving starts the wait; a repeated 0 keeps the earlier start.
            if (_connections > 0 && count == 0)
            {
                _lastConnected = _now();
                _timer.Change(_idle, Timeout.InfiniteTimeSpan);
            }
            else if (count > 0)
            {
                _timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            }
            _connections = count;
        }
    }

    /// <summary>Stops the idle timer.</summary>
    public void Dispose()
    {
        lock (_lock)
        {
            _disposed = true;
            _timer.Dispose();
        }
    }

    private void OnTimer()
    {
        lock (_lock)
        {
            if (_connections > 0 || _disposed)
            {
                return;
            }
            // The timer and the clock may disagree by a tick: wait out the rest instead of firing early.
            var remaining = _idle - (_now() - _lastConnected);
            if (remaining > TimeSpan.Zero)
            {
                _timer.Change(remaining, Timeout.InfiniteTimeSpan);
                return;
            }
        }
        BecameIdle?.Invoke();
    }
}
