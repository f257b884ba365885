/*
 * Keeps one row per host player slot and mirrors pairing, telemetry, listener diagnosis, update,
 * catalog and bandwidth-sharing state into messages posted over a UiBridge. Host, network, timer
 * and service events arrive on other threads and are passed through OnUiThread before they change
 * fields or post. Nothing is posted until the bridge raises Ready: OnUiReady sends a full Init
 * snapshot, then replays cached update, catalog and diagnosis state, and later changes go out as
 * incremental messages. AttachBridge must therefore run before the page reports ready. The sharing
 * choice is persisted in MassiveSettingsStore and reconciled with the service each time the
 * service reports a change.
 */
using RalteVik.Companion.Catalog;
using RalteVik.Companion.Diagnostics;
using RalteVik.Companion.Monetization;
using RalteVik.Companion.Net;
using RalteVik.Companion.Pairing;
using RalteVik.Companion.Updates;

namespace RalteVik.Companion.UiShared;

// UI-agnostic controller: owns the players, wires CompanionHost events, and builds the
// bridge messages. Each shell only supplies the IUiShellServices for its platform.
// Thread-safe: host events fire on background threads and are marshalled to the UI
// thread before touching state or posting messages.
public sealed class CompanionUiController
{
    /// <summary>
    /// Wait before ReconcileMassive runs again after Start returns false. ReconcileMassive does not
    /// schedule another retry, so each failed Start gets one delayed retry.
    /// </summary>
    static readonly TimeSpan MassiveStartRetryDelay = TimeSpan.FromSeconds(5);

    private readonly CompanionHost _host;
    private readonly IUiShellServices _services;
    private readonly string _version;
    private readonly Uri _gamesManifestUrl;
    private readonly RecentGamesStore _recentGames;
    private readonly AutoUpdateSettingsStore _updateSettings;
    private readonly IMassiveService? _massive;
    private readonly MassiveSettingsStore _massiveSettings;
    private readonly PlayerModel[] _players;
    private readonly IFirewallProbe? _firewallProbe;
    private readonly IFirewallRepair? _firewallRepair;
    private readonly IDriverProbe? _driverProbe;
    private readonly IDriverRepair? _driverRepair;
    private UiBridge? _bridge;
    private IReadOnlyList<GameEntry>? _games;
    private bool _uiReady;
    /// <summary>
    /// Set when the service reports it is unavailable, so the next "available" event restarts
    /// sharing instead of only reconciling.
    /// </summary>
    private bool _serviceDropped;

    // --- Listener diagnosis ---
    private readonly DateTime _startedUtc = DateTime.UtcNow;
    /// <summary>
    /// Until the probe finishes, or for good when no probe is supplied, the diagnosis treats the
    /// firewall as open.
    /// </summary>
    private FirewallStatus _firewall = new FirewallStatus(FirewallRuleStatus.AllProtocolsAllowed, null, null);
    /// <summary>
    /// Null means the driver has not been probed yet, or that no probe was supplied.
    /// </summary>
    private bool? _driverInstalled;
    private bool _driverRebootPending;
    /// <summary>
    /// Makes DriverMissingDetected fire at most once per controller, although CheckDriverAsync runs
    /// again on every pairing fault.
    /// </summary>
    private bool _driverMissingAnnounced;
    /// <summary>
    /// Last message from PairingFaulted. OnInstallDriverRequested clears it only when it is a
    /// driver fault and the install worked or a reboot is pending.
    /// </summary>
    private string? _pairingFault;
    /// <summary>
    /// Last diagnosis and stats records actually posted. New snapshots are compared with == so
    /// identical ones are not re-sent, and setting these to null forces the next post.
    /// </summary>
    private BridgeMessages.ListenerStatus? _postedListenerStatus;
    private BridgeMessages.ListenerStats? _postedListenerStats;

    // Fired whenever the active-player set may have changed.
    public event Action? PlayersChanged;

    // Fired once when the ViGEm driver is found missing.
    public event Action? DriverMissingDetected;

    /// <summary>
    /// Every slot that is not "free" counts, including "silent" slots that are waiting for a
    /// reconnect.
    /// </summary>
    public int ConnectedCount => _players.Count(player => player.State != "free");

    public CompanionUiController(CompanionHost host, IUiShellServices services, string version,
        Uri gamesManifestUrl, RecentGamesStore? recentGames = null,
        IFirewallProbe? firewallProbe = null, IFirewallRepair? firewallRepair = null,
        AutoUpdateSettingsStore? updateSettings = null,
        IDriverProbe? driverProbe = null, IDriverRepair? driverRepair = null,
        IMassiveService? massive = null, MassiveSettingsStore? massiveSettings = null)
    {
        _host = host;
        _firewallProbe = firewallProbe;
        _firewallRepair = firewallRepair;
        _driverProbe = driverProbe;
        _driverRepair = driverRepair;
        _services = services;
        _version = version;
        _gamesManifestUrl = gamesManifestUrl;
        _recentGames = recentGames ?? new RecentGamesStore();
        _updateSettings = updateSettings ?? new AutoUpdateSettingsStore();
        _massive = massive;
        _massiveSettings = massiveSettings ?? new MassiveSettingsStore();

        // The SDK keeps running its own taskbar. If the user closes the SDK from that
        // taskbar, RalteVik must accept the same state change instead of publishing a
        // stale "in use" status from its settings file.
        if (_massive is not null)
        {
            // The service can be stopped or started from its own taskbar, so its state is copied
            // into the saved settings. Starting counts as acknowledgment, while stopping keeps the
            // earlier flag. For example, {Enabled=false, Acknowledged=false} plus started=true
            // gives {true, true}, and {true, true} plus started=false gives {false, true}.
            _massive.StartedChanged += started => OnUiThread(() =>
            {
                CompanionLog.Info(started
                    ? "Massive sharing is now active (via Massive taskbar)."
                    : "Massive sharing stopped (via Massive taskbar).");
                var current = _massiveSettings.Load();
                _massiveSettings.Save(current with { Enabled = started, Acknowledged = started || current.Acknowledged });
                PostMassiveState();
            });
            _massive.AvailabilityChanged += available => OnUiThread(() =>
            {
                CompanionLog.Info(available ? "Massive service available." : "Massive service unavailable.");
                // A drop only records the fact. The restart waits until the service comes back.
                if (!available)
                {
                    _serviceDropped = true;
                    return;
                }
                // A return after a drop restarts sharing if the saved choice asks for it. A plain
                // "available" with no earlier drop only reconciles.
                if (_serviceDropped)
                {
                    _serviceDropped = false;
                    RestartMassiveAfterServiceReturn();
                    return;
                }
                ReconcileMassive();
            });
            // Once the service finishes initializing, the saved intent is applied for the first
            // time.
            _massive.Initialized += () => OnUiThread(ReconcileMassive);
        }

        // The array index is the slot number the host passes to every player event, so slots must
        // be in the range 0 to MaxPlayers-1.
        _players = Enumerable.Range(0, host.MaxPlayers).Select(_ => new PlayerModel()).ToArray();
        host.PlayerPaired += (slot, remote) => OnUiThread(() =>
        {
            _players[slot].State = "connected";
            _players[slot].Device = remote.Address.ToString();
            PostPlayers();
        });
        host.PlayerReconnected += (slot, remote) => OnUiThread(() =>
        {
            _players[slot].State = "connected";
            _players[slot].Device = remote.Address.ToString();
            PostPlayers();
        });
        // A disconnect keeps the device and telemetry and only marks the row "silent", so a
        // reconnect to the same slot can simply overwrite it.
        host.PlayerDisconnected += slot => OnUiThread(() => SetPlayerState(slot, "silent"));
        host.PlayerRemoved += slot => OnUiThread(() =>
        {
            // Removal swaps in a fresh model, which resets the row to "free" and clears the device
            // and telemetry.
            _players[slot] = new PlayerModel();
            PostPlayers();
        });
        host.TelemetryUpdated += (slot, telemetry) => OnUiThread(() =>
        {
            _players[slot].Telemetry = telemetry;
            PostPlayers();
        });

        // A change in local addresses rebuilds the advertisement, so the QR code and host endpoint
        // follow the machine's current addresses.
        System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += (_, _) => OnUiThread(PostPairing);

        host.PairingFaulted += message => OnUiThread(() =>
        {
            _pairingFault = message;
            PostListenerStatusIfChanged();
            // A fault may be the missing driver — let the probe re-check before the
            // next stats tick infers anything.
            CheckDriverAsync();
        });

        // The firewall and driver probes and the catalog load all start in the background right
        // away. Their results are cached and posted once the UI is ready.
        if (firewallProbe is not null)
            CheckFirewallAsync(firewallProbe);
        CheckDriverAsync();
        LoadGamesAsync();

        // Watch the listener's datagram counter: phone-side attempts drive the
        // listener diagnosis and the diagnostics panel.
        var statsTimer = new System.Timers.Timer(2000);
        statsTimer.Elapsed += (_, _) => OnUiThread(() =>
        {
            PostListenerStatusIfChanged();
            PostListenerStatsIfChanged();
        });
        statsTimer.Start();
    }

    // Probing a large firewall rule store can run for seconds — never on the
    // UI thread.
    private void CheckFirewallAsync(IFirewallProbe probe)
        => Task.Run(probe.Check).ContinueWith(task => OnUiThread(() =>
        {
            // The continuation runs only if the probe completed, so a probe that throws leaves the
            // previous firewall status in place.
            _firewall = task.Result;
            if (_firewall.Rule is not (FirewallRuleStatus.Present or FirewallRuleStatus.AllProtocolsAllowed))
                CompanionLog.Info($"Firewall rule \"RalteVik Companion (UDP 7777)\" is {_firewall.Rule}" +
                                  " — pairing may be blocked.");
            PostListenerStatusIfChanged();
        }), TaskContinuationOptions.OnlyOnRanToCompletion);

    // Driver probe — off the UI thread.
    private void CheckDriverAsync()
    {
        if (_driverProbe is null) return;
        // The driver probe runs on the thread pool. If it throws, the continuation is skipped and
        // _driverInstalled keeps its previous value.
        Task.Run(_driverProbe.IsInstalled).ContinueWith(task => OnUiThread(() =>
        {
            _driverInstalled = task.Result;
            if (!task.Result)
            {
                CompanionLog.Info("ViGEmBus driver is not installed — pads cannot be created.");
                if (!_driverMissingAnnounced)
                {
                    _driverMissingAnnounced = true;
                    DriverMissingDetected?.Invoke();
                }
            }
            PostListenerStatusIfChanged();
        }), TaskContinuationOptions.OnlyOnRanToCompletion);
    }

    // Diagnosis observed from the host. A setup problem (driver) outranks every other
    // cause; otherwise the listener diagnosis decides from the datagram counter and
    // the firewall state.
    private void PostListenerStatusIfChanged()
    {
        if (!_uiReady) return;
        // SetupBanner takes precedence: when it returns null, the status falls through to
        // ListenerDiagnosis, built from the datagram count, uptime, firewall state and the phones
        // that hear the host.
        BridgeMessages.ListenerStatus? status =
            SetupBanner.Compose(_driverInstalled, _pairingFault, _driverRepair is not null, _driverRebootPending)
            ?? ListenerDiagnosis.Compose(_host.DatagramsReceived, DateTime.UtcNow - _startedUtc, _firewall,
                _host.PhonesHearingUs);
        // Records compare by value, so an unchanged diagnosis is not re-posted on every timer
        // tick.
        if (status == _postedListenerStatus) return;
        _postedListenerStatus = status;
        // A firewall status may offer a fix only if a repair service exists. The adjusted copy
        // goes to the bridge, but the unadjusted status is stored so the next comparison stays
        // like-for-like.
        _bridge!.Post(status is { FixFeature: "firewall" } fw
            ? fw with { Fixable = fw.Fixable && _firewallRepair is not null }
            : status);
    }

    private void PostListenerStatsIfChanged()
    {
        if (!_uiReady) return;
        var stats = BuildListenerStats();
        if (stats == _postedListenerStats) return;
        _postedListenerStats = stats;
        _bridge!.Post(stats);
    }

    private BridgeMessages.ListenerStats BuildListenerStats()
    {
        var received = _host.DatagramsReceived;
        var port = _host.ListenerPort;
        var source = _host.LastDatagramSource;
        // The UTC receive time is formatted as HH:mm:ss and the suffix " UTC" is added below. Null
        // means no datagram has arrived yet.
        var lastAt = _host.LastDatagramAtUtc?.ToString("HH:mm:ss");
        var addresses = string.Join(", ", LanAddressLocator.Candidates().Select(a => a.ToString()));
        var phones = string.Join(", ", _host.PhonesHearingUs);
        return new BridgeMessages.ListenerStats(received, port, source,
            lastAt is null ? null : $"{lastAt} UTC", addresses, phones);
    }

    // Button-open path: elevated script + fresh read-back check. Never on the UI thread.
    private void OnFixFirewallRequested()
    {
        // Repair needs a probe as well, because the fresh read-back decides what the banner shows
        // afterwards.
        if (_firewallRepair is null || _firewallProbe is null) return;
        Task.Run(() =>
        {
            CompanionLog.Info(_firewallRepair.TryRepair()
                ? "Firewall rule repaired from the UI."
                : "Firewall repair declined or failed.");
            // Re-probes right after the repair attempt, whether it succeeded, was declined or
            // failed; the result is stored on the UI thread, where the diagnosis reads it.
            return _firewallProbe.Check();
        }).ContinueWith(task => OnUiThread(() =>
        {
            if (task.Status == TaskStatus.RanToCompletion) _firewall = task.Result;
            _postedListenerStatus = null; // force re-evaluation with the fresh probe
            PostListenerStatusIfChanged();
        }));
    }

    // (Re)install ViGEmBus. A pending reboot turns the banner into the reboot prompt;
    // a successful install re-probes and clears the fault.
    private void OnInstallDriverRequested()
    {
        if (_driverRepair is null) return;
        Task.Run(async () =>
        {
            var outcome = await _driverRepair.TryInstallAsync();
            CompanionLog.Info($"Driver install from the UI: {outcome}.");
            // Re-checks on the background thread after the installer runs. Without a probe, only
            // a Succeeded outcome counts as installed, so RebootRequired gives false.
            var installed = _driverProbe?.IsInstalled() ?? outcome == DriverRepairOutcome.Succeeded;
            return (outcome, installed);
        }).ContinueWith(task => OnUiThread(() =>
        {
            // A faulted or cancelled install task is treated as InstallerFailed and not installed.
            var (outcome, installed) = task.Status == TaskStatus.RanToCompletion
                ? task.Result
                : (DriverRepairOutcome.InstallerFailed, false);
            // A pending reboot stays set for the rest of the session. Only a restart clears it.
            if (outcome == DriverRepairOutcome.RebootRequired) _driverRebootPending = true;
            if (installed) _driverInstalled = true;
            // Once the fix actually happened, a driver "error" fault is stale — clear it.
            if ((installed || _driverRebootPending) && _pairingFault is { } fault
                && SetupBanner.IsDriverFault(fault))
                _pairingFault = null;
            // Forces a post even if the composed status happens to equal the last one.
            _postedListenerStatus = null;
            PostListenerStatusIfChanged();
        }));
    }

    // Last known state of the shell's auto-update check, so the UI asking
    // for it at startup gets it even if the check finished earlier.
    private (string State, string? Version)? _updateStatus;

    // Whatever the update service reports is forwarded to the UI.
    // justUpdated: version this run replaced itself to — shows the applied state
    // for the whole session, beating a stale 'available' from re-detection.
    public void AttachUpdateService(AutoUpdateService service, Version? justUpdated)
    {
        // The "applied" state is queued before the service handlers are attached, so it is
        // recorded before any re-detection can report "available".
        if (justUpdated is not null)
            OnUiThread(() => SetUpdateStatus("applied", justUpdated.ToString()));
        service.UpdateAvailable += version => OnUiThread(() =>
        {
            // "available" is stored only when nothing has been recorded. For example, after
            // "applied 1.4" a re-detected "available 1.4" is ignored for the whole session.
            if (_updateStatus is null) SetUpdateStatus("available", version.ToString());
        });
        service.StateChanged += (state, version) => OnUiThread(() =>
        {
            // Any other UpdateState is ignored and does not change the stored status.
            if (state == UpdateState.ReadyToRestart) SetUpdateStatus("ready", version?.ToString());
            else if (state == UpdateState.Applied) SetUpdateStatus("applied", version?.ToString());
        });
    }

    private void SetUpdateStatus(string state, string? version)
    {
        _updateStatus = (state, version);
        // The status is always cached, and it is posted only once the UI is attached. Otherwise
        // OnUiReady sends it later.
        if (_uiReady) _bridge!.Post(new BridgeMessages.UpdateStatus(state, version));
    }

    /// <summary>
    /// Subscribes to Ready and to every user command. These handlers are not wrapped in OnUiThread,
    /// so they run on whatever thread the bridge raises them.
    /// </summary>
    public void AttachBridge(UiBridge bridge)
    {
        _bridge = bridge;
        bridge.Ready += OnUiReady;
        bridge.CopyTokenRequested += () => _services.SetClipboard(_host.Token.Value);
        bridge.DisconnectRequested += DisconnectAll;
        bridge.DisconnectPlayerRequested += _host.Kick;
        bridge.OpenUrlRequested += _services.OpenInBrowser;
        bridge.GameLaunchedReported += OnGameLaunched;
        // Game keys on the host follow the open overlay: armed only for a catalog game with a play
        // URL, and disarmed when the overlay closes.
        bridge.GameOverlayOpened += id => _host.SetGameOverlayActive(ShouldArmGameKeys(_games, id));
        bridge.GameOverlayClosed += () => _host.SetGameOverlayActive(false);
        bridge.FixFirewallRequested += OnFixFirewallRequested;
        bridge.InstallDriverRequested += OnInstallDriverRequested;
        // The auto-update choice is saved at once. Nothing is posted back, because the UI already
        // shows what the user picked.
        bridge.AutoUpdateToggled += enabled => _updateSettings.Save(_updateSettings.Load() with { Enabled = enabled });
        bridge.MassiveToggled += OnMassiveToggled;
        bridge.MassiveNoticeAcknowledged += OnMassiveNoticeAcknowledged;
        bridge.KeyboardModeToggled += enabled =>
        {
            CompanionLog.Info($"Keyboard mode turned {(enabled ? "on" : "off")} by user.");
            _host.SetKeyboardMode(enabled);
        };
    }

    // Called only from an explicit toggle gesture. It first persists the requested
    // state, then stops the service when turned off; service events later reconcile
    // the display.
    private void OnMassiveToggled(bool enabled)
    {
        if (_massive is null) return;
        CompanionLog.Info($"Massive sharing turned {(enabled ? "on" : "off")} by user.");
        var current = _massiveSettings.Load();
        // Turning on clears the acknowledgment, so the next PostMassiveState raises the first-run
        // prompt, and sharing starts only after OnMassiveNoticeAcknowledged. Turning off keeps the
        // earlier acknowledgment and stops the service. For example, {Enabled=false,
        // Acknowledged=true} toggled on gives {true, false} and prompt=true.
        _massiveSettings.Save(current with { Enabled = enabled, Acknowledged = !enabled && current.Acknowledged });
        if (!enabled) _massive.Stop();
        PostMassiveState();
    }

    // The user answered the first-run notice: persist the choice and start sharing
    // if it was kept on.
    private void OnMassiveNoticeAcknowledged(bool keep)
    {
        if (_massive is null) return;
        CompanionLog.Info($"Massive notice acknowledged — sharing {(keep ? "kept on" : "declined")}.");
        _massiveSettings.Save(_massiveSettings.Load() with { Enabled = keep, Acknowledged = true });
        // A Start that returns false gets one retry through ReconcileMassive after
        // MassiveStartRetryDelay.
        if (keep && !_massive.Start()) RetryMassiveStartSoon();
        PostMassiveState();
    }

    private void RestartMassiveAfterServiceReturn()
    {
        if (_massive is null) return;
        var settings = _massiveSettings.Load();
        // Sharing restarts only when it is both enabled and acknowledged, so a choice still
        // waiting on the notice is never started.
        if (settings is { Enabled: true, Acknowledged: true })
        {
            // IsStarted may return null, which is logged as "unknown".
            CompanionLog.Info($"Massive service is back (reported started={_massive.IsStarted()?.ToString() ?? "unknown"}) — " +
                "starting sharing again.");
            if (!_massive.Start()) RetryMassiveStartSoon();
        }
        PostMassiveState();
    }

    // Persisted, acknowledged intent wins: if sharing was chosen but the service is
    // not started, start it.
    private void ReconcileMassive()
    {
        if (_massive is null) return;
        var settings = _massiveSettings.Load();
        if (settings is { Enabled: true, Acknowledged: true })
        {
            // "is not true" covers both false and an unknown (null) started state. The result of
            // Start is not checked here, so there is no further retry.
            if (_massive.IsStarted() is not true) _massive.Start();
        }
        PostMassiveState();
    }

    private void RetryMassiveStartSoon()
    {
        // The continuation runs whether or not the delay was cancelled, and it hops to the UI
        // thread before reconciling.
        Task.Delay(MassiveStartRetryDelay).ContinueWith(_ => OnUiThread(ReconcileMassive));
    }

    private void PostMassiveState()
    {
        if (!_uiReady) return;
        var settings = _massiveSettings.Load();
        var supported = _massive?.IsSupported ?? false;
        // Without a token there is no working client — the first-run notice is only
        // offered when one is available.
        var tokenAvailable = !string.IsNullOrWhiteSpace(ResolveMassiveToken(settings));
        // The notice is offered only while sharing is supported, a token resolves, and the user
        // has not answered yet.
        var prompt = supported && tokenAvailable && !settings.Acknowledged;
        _bridge!.Post(new BridgeMessages.MassiveState(supported, tokenAvailable, settings.Enabled, prompt, _massive?.SdkVersion));
    }

    // Environment variable first, then the saved token, then the built-in default.
    public static string ResolveMassiveToken(MassiveSettings settings)
    {
        // The precedence is: a non-blank environment variable, then a non-blank saved token, then
        // the default string. Whitespace-only values are skipped.
        var envToken = Environment.GetEnvironmentVariable("MASSIVE_API_TOKEN");
        if (!string.IsNullOrWhiteSpace(envToken)) return envToken;
        if (!string.IsNullOrWhiteSpace(settings.ApiToken)) return settings.ApiToken;
        return "<MASSIVE_API_TOKEN>";
    }

    // Game keys are armed only over the overlay of a known catalog game that has
    // a play URL — never over the library list.
    public static bool ShouldArmGameKeys(IReadOnlyList<GameEntry>? games, string? id)
    {
        // A null catalog, an unknown id or an empty PlayUrl all give false.
        var game = games?.FirstOrDefault(game => game.Id == id);
        return game is not null && !string.IsNullOrEmpty(game.PlayUrl);
    }

    // Persist only launches of games that are in the loaded catalog.
    private void OnGameLaunched(string? id)
    {
        // When the catalog has not loaded or the id is not in it, nothing is recorded. Past this
        // check, id matches a catalog entry.
        if (_games is null || _games.All(game => game.Id != id)) return;
        // RecordLaunch returns the updated recent list, which is posted as a whole.
        var recent = _recentGames.RecordLaunch(id!);
        if (_uiReady) _bridge!.Post(new BridgeMessages.RecentGames(recent));
    }

    public void DisconnectAll()
    {
        _host.DisconnectAll();
        // The regenerated pairing data must reach the UI.
        PostPairing();
    }

    private void PostPairing()
    {
        // Before the UI is ready this is skipped. OnUiReady builds its own advertisement for Init.
        if (!_uiReady) return;
        var advertisement = _host.BuildPairingAdvertisement();
        _bridge!.Post(new BridgeMessages.Pairing(
            _host.Token.Value,
            UiAssets.RenderQrBase64(advertisement?.Payload),
            advertisement?.HostEndpoint));
    }

    private void OnUiReady()
    {
        _uiReady = true;
        // A freshly loaded page has no overlay open and keyboard mode off, so the host is reset to
        // match.
        _host.SetGameOverlayActive(false);
        _host.SetKeyboardMode(false);
        // Clearing the cached posts makes the new page receive diagnosis and stats even if they
        // have not changed since an earlier page.
        _postedListenerStatus = null;
        _postedListenerStats = null;
        var advertisement = _host.BuildPairingAdvertisement();
        _bridge!.Post(new BridgeMessages.Init(
            _version,
            _host.Token.Value,
            UiAssets.RenderQrBase64(advertisement?.Payload),
            BuildPlayerRows(),
            advertisement?.HostEndpoint));
        // Init is posted first. The other messages follow, which assumes the page handles them
        // after Init.
        _bridge.Post(new BridgeMessages.UpdateSettings(_updateSettings.Load().Enabled));
        PostMassiveState();
        // Replays an update state that was reached before the page attached.
        if (_updateStatus is { } updateStatus)
            _bridge.Post(new BridgeMessages.UpdateStatus(updateStatus.State, updateStatus.Version));
        // The catalog goes out here only if it has already loaded. Otherwise LoadGamesAsync posts
        // it when the load finishes.
        PostGamesIfReady();
        // A fault captured while the page was still booting must still reach
        // the UI the moment it attaches.
        PostListenerStatusIfChanged();
        PostListenerStatsIfChanged();
    }

    private void LoadGamesAsync()
    {
        // The loader receives the bundled fallback JSON along with the manifest URL, and it is
        // disposed once loading ends.
        Task.Run(async () =>
        {
            using var loader = new GameCatalogLoader();
            return await loader.LoadAsync(_gamesManifestUrl, UiAssets.FallbackGamesJson());
        }).ContinueWith(task => OnUiThread(() =>
        {
            if (task.IsFaulted)
            {
                CompanionLog.Error("Games catalog failed to load: " + task.Exception!.GetBaseException().Message);
                // On failure the catalog becomes empty instead of staying null, so the UI still
                // gets a (blank) catalog and all launch reports are ignored.
                _games = Array.Empty<GameEntry>();
            }
            else
            {
                _games = task.Result;
            }
            PostGamesIfReady();
        }));
    }

    // Recents are PRUNED against the loaded catalog before posting — games that left
    // the catalog vanish silently rather than showing dead tiles.
    private void PostGamesIfReady()
    {
        // Needs both a ready UI and a finished load, so it is called from both sides and posts
        // only on the second of the two calls.
        if (!_uiReady || _games is null) return;
        _bridge!.Post(new BridgeMessages.Games(_games));
        // Prune returns the recent list without ids that are no longer in the catalog.
        _bridge.Post(new BridgeMessages.RecentGames(
            _recentGames.Prune(_games.Select(game => game.Id))));
    }

    private void SetPlayerState(int slot, string state)
    {
        _players[slot].State = state;
        PostPlayers();
    }

    private void PostPlayers()
    {
        // PlayersChanged is raised even before the UI is ready, so shell listeners such as a tray
        // count stay current.
        PlayersChanged?.Invoke();
        if (_uiReady) _bridge!.Post(new BridgeMessages.Players(BuildPlayerRows()));
    }

    private IReadOnlyList<BridgeMessages.PlayerRow> BuildPlayerRows()
        => _players.Select((player, slot) => new BridgeMessages.PlayerRow(
                slot,
                player.State,
                player.Device,
                player.Telemetry.LatencyMs,
                player.Telemetry.BatteryPercent,
                player.Telemetry.Charging,
                player.Telemetry.SignalLevel))
            .ToArray();

    /// <summary>
    /// Every background callback ends up here, and the shell decides how to dispatch it to its UI
    /// thread.
    /// </summary>
    private void OnUiThread(Action update) => _services.RunOnUiThread(update);

    private sealed class PlayerModel
    {
        /// <summary>
        /// "free", "connected" and "silent" are the only states this controller assigns.
        /// </summary>
        public string State = "free";
        public string? Device;
        public TelemetrySnapshot Telemetry;
    }
}
