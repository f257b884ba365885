using RalteVik.Companion.Diagnostics;

namespace RalteVik.Companion.Monetization;

/// <summary>
/// Keeps sharing alive while the stored choice is on (enabled and acknowledged): initializes the
/// service with the resolved token, and on every interval and after a resume retries a failed
/// initialization or starts a client that stopped. Starting on user actions and on the service's
/// events stays with the UI controller, which starts sharing once the service reports Initialized;
/// the supervisor never stops sharing, so the two never pull against each other.
/// </summary>
public sealed class MassiveSupervisor : IDisposable
{
    private readonly IMassiveService _massive;
    private readonly MassiveSettingsStore _settings;
    private readonly Func<MassiveSettings, string> _resolveToken;
    private readonly object _lock = new();
    private Timer? _timer;
    private bool _disposed;

    /// <summary><paramref name="resolveToken"/> gives the API token for the stored settings.</summary>
    public MassiveSupervisor(IMassiveService massive, MassiveSettingsStore settings, Func<MassiveSettings, string> resolveToken)
    {
        _massive = massive;
        _settings = settings;
        _resolveToken = resolveToken;
    }

    /// <summary>Checks now, off the caller's thread, then every <paramref name="interval"/>.</summary>
    public void Start(TimeSpan interval)
    {
        lock (_lock)
        {
            if (!_disposed)
            {
                _timer ??= new Timer(_ => Check("interval"), null, TimeSpan.Zero, interval);
            }
        }
    }

    /// <summary>After a wake: waits <paramref name="settle"/> for the network to return, then checks.</summary>
    public async Task RevalidateAsync(string reason, TimeSpan settle)
    {
        await Task.Delay(settle).ConfigureAwait(false);
        Check(reason);
    }

    /// <summary>Stops checking; a revalidation still waiting does nothing.</summary>
    public void Dispose()
    {
        lock (_lock)
        {
            _disposed = true;
            _timer?.Dispose();
        }
    }

    private void Check(string reason)
    {
        lock (_lock)
        {
            if (_disposed || !_massive.IsSupported)
            {
                return;
            }
            var settings = _settings.Load();
            // A choice still waiting on the notice, or turned off, is never started here.
            if (settings is not { Enabled: true, Acknowledged: true })
            {
                return;
            }
            if (_massive.CanRetryInitialize)
            {
                CompanionLog.Info($"Massive: initializing ({reason}).");
                // The controller starts sharing on Initialized; a failure is retried next check.
                _ = _massive.InitializeAsync(_resolveToken(settings));
                return;
            }
            // Unknown (null) is left alone: an initialization under way reads so.
            if (_massive.IsStarted() == false)
            {
                CompanionLog.Info($"Massive: not running at the {reason} check, starting it again.");
                _massive.Start();
            }
        }
    }
}
