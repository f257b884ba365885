using RalteVik.Companion.Diagnostics;

namespace RalteVik.Companion.Updates;

/// <summary>
/// Checks for a newer release at start and every interval after; with auto-update on it downloads
/// and verifies it, then applies it when the gate allows, with pairing paused meanwhile. Failures
/// are logged and reported as <see cref="UpdateState.Failed"/>, never thrown. Events fire on
/// background threads.
/// </summary>
public sealed class AutoUpdateService : IDisposable
{
    private readonly UpdateChecker _checker;
    private readonly Uri _api;
    private readonly Func<string, bool> _assetFilter;
    private readonly IUpdateDownloader _downloader;
    private readonly IUpdateApplier _applier;
    private readonly AutoUpdateSettingsStore _settings;
    private readonly IApplyGate _gate;
    private readonly Version _current;
    private readonly Func<IDisposable> _pausePairing;
    // One check, download or apply at a time; it guards the fields below.
    private readonly SemaphoreSlim _busy = new(1, 1);
    private readonly CancellationTokenSource _stop = new();
    private Timer? _timer;
    private AvailableUpdate? _pending;
    private string? _pendingPath;
    private Version? _handled;

    /// <summary>Checks <paramref name="api"/> for assets passing <paramref name="assetFilter"/> newer than <paramref name="current"/>.</summary>
    public AutoUpdateService(UpdateChecker checker, Uri api, Func<string, bool> assetFilter,
        IUpdateDownloader downloader, IUpdateApplier applier, AutoUpdateSettingsStore settings,
        IApplyGate gate, Version current, Func<IDisposable> pausePairing)
    {
        _checker = checker;
        _api = api;
        _assetFilter = assetFilter;
        _downloader = downloader;
        _applier = applier;
        _settings = settings;
        _gate = gate;
        _current = current;
        _pausePairing = pausePairing;
        _gate.BecameIdle += OnBecameIdle;
    }

    /// <summary>A release newer than the running build is out.</summary>
    public event Action<Version>? UpdateAvailable;

    /// <summary>The service's progress, with the version it concerns.</summary>
    public event Action<UpdateState, Version>? StateChanged;

    /// <summary>The version an earlier run applied for this start, once; afterwards null.</summary>
    public Version? ConsumeJustUpdated()
    {
        var settings = _settings.Load();
        if (settings.JustUpdatedTo is not { } version)
        {
            return null;
        }
        _settings.Save(settings with { JustUpdatedTo = null });
        // An installer the user cancelled leaves the old build running: nothing was applied.
        return VersionText.Padded(version) <= VersionText.Padded(_current) ? version : null;
    }

    /// <summary>Checks now and every <paramref name="interval"/> after.</summary>
    public void Start(TimeSpan interval) => _timer = new Timer(_ => _ = CheckAsync(), null, TimeSpan.Zero, interval);

    /// <summary>Applies a verified pending update now if the gate allows, or regardless when <paramref name="isClosing"/>.</summary>
    public Task TryApplyPendingAsync(bool isClosing) => Task.Run(async () =>
    {
        // Off the caller's thread: a shell may block its UI thread on this task.
        await _busy.WaitAsync();
        try
        {
            if (isClosing || _gate.CanApplyNow)
            {
                await ApplyPendingAsync();
            }
        }
        finally
        {
            _busy.Release();
        }
    });

    /// <summary>Stops checking and abandons work in progress.</summary>
    public void Dispose()
    {
        _gate.BecameIdle -= OnBecameIdle;
        _timer?.Dispose();
        _stop.Cancel();
    }

    private void OnBecameIdle() => _ = TryApplyPendingAsync(isClosing: false);

    private async Task CheckAsync()
    {
        // A check still running (a slow download) makes this tick redundant.
        if (!_busy.Wait(0))
        {
            return;
        }
        AvailableUpdate? update = null;
        try
        {
            Raise(UpdateState.Checking, _current);
            update = await FindNewerAsync();
            if (update is null)
            {
                Raise(UpdateState.Idle, _current);
                return;
            }
            UpdateAvailable?.Invoke(update.Version);
            if (!_settings.Load().Enabled)
            {
                Raise(UpdateState.Idle, update.Version);
                return;
            }
            Raise(UpdateState.Downloading, update.Version);
            _pendingPath = await _downloader.DownloadVerifiedAsync(update, _stop.Token);
            _pending = update;
            _handled = update.Version;
            Raise(UpdateState.PendingApply, update.Version);
            if (_gate.CanApplyNow)
            {
                await ApplyPendingAsync();
            }
        }
        catch (Exception e)
        {
            Fail(update?.Version ?? _current, e.Message);
        }
        finally
        {
            _busy.Release();
        }
    }

    private async Task<AvailableUpdate?> FindNewerAsync()
    {
        try
        {
            var update = await _checker.CheckAsync(_api, _assetFilter, _current, _stop.Token);
            if (update is not null)
            {
                CompanionLog.Info($"Update v{update.Version} is out ({update.AssetName}).");
            }
            // One already downloaded in this run was reported then; it is not fetched again.
            return update is not null && (_handled is null || update.Version > _handled) ? update : null;
        }
        catch (Exception e)
        {
            // Being offline is ordinary for a desktop app: logged, not reported as a failure.
            CompanionLog.Info($"Update check failed: {e.Message}");
            return null;
        }
    }

    private async Task ApplyPendingAsync()
    {
        if (_pending is not { } update)
        {
            return;
        }
        _pending = null;
        try
        {
            ApplyResult result;
            // A phone pairing mid-apply would be dropped by the restart that follows.
            using (_pausePairing())
            {
                result = await _applier.ApplyAsync(_pendingPath!, update.Version, _stop.Token);
            }
            switch (result)
            {
                case ApplyResult.AppliedAwaitingRestart:
                    Remember(update.Version);
                    Raise(UpdateState.ReadyToRestart, update.Version);
                    break;
                case ApplyResult.LaunchingInstallerWillExit:
                    // The installer ends this process; the next start is the new version. The
                    // applier remembered it before starting the installer: this process may be gone by now.
                    Raise(UpdateState.Applied, update.Version);
                    break;
                case ApplyResult.NotifyOnly:
                    // It stays what UpdateAvailable offered: a download for the user.
                    CompanionLog.Info($"Update v{update.Version} can't be applied here; offered only.");
                    Raise(UpdateState.Idle, update.Version);
                    break;
                default:
                    Fail(update.Version, "the applier reported a failure");
                    break;
            }
        }
        catch (Exception e)
        {
            Fail(update.Version, e.Message);
        }
    }

    private void Remember(Version version) => _settings.Save(_settings.Load() with { JustUpdatedTo = version });

    private void Fail(Version version, string reason)
    {
        // The next check tries again.
        _handled = null;
        if (_stop.IsCancellationRequested)
        {
            return;
        }
        CompanionLog.Error($"Update to v{version} failed: {reason}");
        Raise(UpdateState.Failed, version);
    }

    private void Raise(UpdateState state, Version version) => StateChanged?.Invoke(state, version);
}
