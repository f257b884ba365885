namespace RalteVik.Companion.Net;

/// <summary>
/// Matches ping echoes to the pings sent, by sequence, to time the round trip. Thread-safe: the
/// pinger timer sends while the listener thread completes.
/// </summary>
public sealed class PingTracker
{
    /// <summary>A ping unanswered this long is forgotten, so lost probes never pile up.</summary>
    private static readonly TimeSpan MaxAge = TimeSpan.FromSeconds(10);

    private readonly object _lock = new();
    private readonly Dictionary<uint, DateTime> _sent = [];
    private uint _next;

    public uint NextSequence()
    {
        lock (_lock) return ++_next;
    }

    public void RecordSent(uint sequence, DateTime sentUtc)
    {
        lock (_lock)
        {
            foreach (var stale in _sent.Where(p => sentUtc - p.Value > MaxAge).Select(p => p.Key).ToList())
            {
                _sent.Remove(stale);
            }
            _sent[sequence] = sentUtc;
        }
    }

    /// <summary>
    /// True, with the round trip in milliseconds, for the first echo of a ping still outstanding;
    /// an unknown or repeated sequence gives false.
    /// </summary>
    public bool TryComplete(uint sequence, DateTime receivedUtc, out double milliseconds)
    {
        lock (_lock)
        {
            if (_sent.Remove(sequence, out var sentUtc))
            {
                milliseconds = (receivedUtc - sentUtc).TotalMilliseconds;
                return true;
            }
        }
        milliseconds = 0;
        return false;
    }
}
