/*
 * Runs the desktop shell's startup and lifetime in a fixed order: the permission preflight, then
 * the companion host, the UI controller, the tray menu, the update service and finally the main
 * window. The desktop lifetime ends only on an explicit Shutdown, so hiding the window leaves the
 * tray app running. The Exit handler disposes the update service, its gate and the host. The
 * controller's PlayersChanged event drives both the tray tooltip and the idle gate used by the
 * update service. Update events are posted to the UI thread, where they either reveal tray items
 * or restart into the new AppImage, and CefBridgeTransport carries JSON strings between the web
 * page and the UI bridge.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;
using RalteVik.Companion.Diagnostics;
using RalteVik.Companion.Emulation;
using RalteVik.Companion.Emulation.GameKeys;
using RalteVik.Companion.Emulation.Uinput;
using RalteVik.Companion.Pairing;
using RalteVik.Companion.UiShared;
using RalteVik.Companion.Updates;

namespace RalteVik.Companion.AvaloniaShell;

/// <summary>
/// Also serves as the IUiShellServices the controller is given, supplying clipboard, browser
/// launching and UI-thread posting.
/// </summary>
public sealed class App : Application, IUiShellServices
{
    /// <summary>
    /// Same port for the real and fake host configurations.
    /// </summary>
    private const int DefaultPort = CompanionHost.DefaultPort;
    private const string GamesManifestUrl =
        "https://raw.githubusercontent.com/JalleTec/raltevik-releases/main/games.json";

    /// <summary>
    /// Set by Program.Main from --fake; it skips the uinput preflight and makes CreateHost pick the
    /// fake outputs even on Linux.
    /// </summary>
    public static bool UseFakePad = false;

    /// <summary>Set by Program.Main when --minimized is on the command line; the main window
    /// is then not shown at startup. The tray icon remains visible throughout.</summary>
    public static bool StartMinimized = false;

    private IClassicDesktopStyleApplicationLifetime? _desktop;
    private CompanionHost? _host;
    private CompanionUiController? _controller;
    private MainWindow? _mainWindow;
    private TrayIcon? _tray;
    private NativeMenuItem? _trayDisconnect;
    private NativeMenuItem? _trayUpdate;
    private NativeMenuItem? _trayRestart;
    private AutoUpdateService? _updateService;
    private ConnectedIdleGate? _updateGate;

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Dark;
        Name = "Gamepad Pro";
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            _desktop = desktop;
            // Needed because Closing only hides the main window, and because Retry closes the
            // permission window before TryStart builds any new window; the app therefore ends only
            // through Shutdown calls.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // Disposal runs in reverse order of creation, so the update service goes before the
            // gate and host it was handed; fields still null after a failed start are skipped.
            desktop.Exit += (_, _) =>
            {
                _updateService?.Dispose();
                _updateGate?.Dispose();
                _host?.Dispose();
            };
            TryStart();
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Also the Retry target of the permission window, so it can run more than once; on a preflight
    /// or host-creation failure it returns with no host, controller or tray.
    /// </summary>
    private void TryStart()
    {
        // Null means uinput is usable or the fake outputs are in use; otherwise it holds a message
        // for the user.
        string? uinputProblem = UseFakePad ? null : UinputPreflight.Check();
        if (uinputProblem != null)
        {
            ShowPermissionError(uinputProblem);
            return;
        }

        try
        {
            _host = CreateHost();
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException is treated as a device-access problem and routed to
            // the same retry window; other exception types propagate.
            CompanionLog.Error("Startup failed: " + ex.Message);
            ShowPermissionError(ex.Message);
            return;
        }

        _controller = new CompanionUiController(_host, this, VersionShort(),
            new Uri(GamesManifestUrl));
        // Subscribing before _host.Start means the tray sees every connection change after
        // startup.
        _controller.PlayersChanged += UpdateTray;
        _host.Start();

        // BuildTray must come first because UpdateTray returns early while _tray is null;
        // UpdateTray then sets the initial tooltip and Disconnect state.
        BuildTray();
        UpdateTray();
        // Relies on _controller already being assigned, since StartUpdateService dereferences it
        // without a null check.
        StartUpdateService(_host);

        _mainWindow = new MainWindow(_controller, VersionShort(), LoadIcon());
        // Closing the window hides it instead — the tray app keeps running.
        _mainWindow.Closing += (_, e) =>
        {
            e.Cancel = true;
            _mainWindow.Hide();
        };

        // With --minimized only the tray icon appears; ShowMainWindow later shows this
        // already-built window.
        if (!StartMinimized) _mainWindow.Show();
    }

    /// <summary>
    /// The token store both supplies the PC pairing token and is handed to the host itself.
    /// </summary>
    private static CompanionHost CreateHost()
    {
        var tokenStore = new FileTokenStore();
        PairingToken token = tokenStore.GetOrCreate();
        // On Linux the companion emits input through uinput virtual devices; elsewhere, or with
        // --fake, fake outputs stand in for them.
        return OperatingSystem.IsLinux() && !UseFakePad
            ? new CompanionHost(new UinputPadFactory(), DefaultPort, token,
                new UinputMouse(), new UinputKeyboard(), CompanionHost.DefaultMaxPlayers, tokenStore)
            : new CompanionHost(new FakePadFactory(), DefaultPort, token,
                new FakeMouse(), new FakeKeyboard(), CompanionHost.DefaultMaxPlayers, tokenStore);
    }

    private void ShowPermissionError(string message)
    {
        // Each call opens a new window. Retry reruns TryStart, which opens another one if the
        // problem remains, and Quit shuts the whole app down.
        new PermissionErrorWindow(message, LoadIcon())
        {
            RetryRequested = () => TryStart(),
            QuitRequested = () => _desktop!.Shutdown()
        }.Show();
    }

    private void BuildTray()
    {
        var menu = new NativeMenu();
        menu.Items.Add(MenuItem("Show Gamepad Pro", ShowMainWindow));
        _trayDisconnect = MenuItem("Disconnect all phones", () => _controller?.DisconnectAll());
        // Disabled until UpdateTray sees at least one connected player.
        _trayDisconnect.IsEnabled = false;
        menu.Items.Add(_trayDisconnect);
        _trayUpdate = MenuItem("Download update…",
            () => OpenInBrowser("https://downloads.example/#download"));
        // Hidden until UpdateAvailable fires, which also puts the new version in its header.
        _trayUpdate.IsVisible = false;
        menu.Items.Add(_trayUpdate);
        _trayRestart = MenuItem("Restart to finish update", RestartIntoUpdatedAppImage);
        // Shown only by OnUpdateApplied, and only when the main window is visible.
        _trayRestart.IsVisible = false;
        menu.Items.Add(_trayRestart);
        menu.Items.Add(MenuItem("Open log folder", OpenLogFolder));
        menu.Items.Add(new NativeMenuItemSeparator());
        menu.Items.Add(MenuItem("Exit", () => _desktop!.Shutdown()));

        _tray = new TrayIcon
        {
            Icon = LoadIcon(),
            ToolTipText = "Gamepad Pro — waiting for phone",
            Menu = menu
        };
        _tray.Clicked += (_, _) => ShowMainWindow();
        TrayIcon.SetIcons(this, new TrayIcons { _tray });
    }

    /// <summary>
    /// For example, a count of 3 gives "3 players connected", while a count of 0 restores the
    /// waiting text and disables Disconnect all phones.
    /// </summary>
    private void UpdateTray()
    {
        if (_tray is null) return;
        // A missing controller counts as zero players.
        int count = _controller?.ConnectedCount ?? 0;
        if (_trayDisconnect is not null) _trayDisconnect.IsEnabled = count > 0;
        _tray.ToolTipText = count switch
        {
            0 => "Gamepad Pro — waiting for phone",
            1 => "Gamepad Pro — 1 player connected",
            _ => $"Gamepad Pro — {count} players connected"
        };
    }

    // --- Auto-update plumbing ---
    private void StartUpdateService(CompanionHost host)
    {
        // APPIMAGE is null when the app is not run as an AppImage. The same value goes to the
        // stale-swap cleanup, the applier and OnUpdateApplied.
        string? appImagePath = Environment.GetEnvironmentVariable("APPIMAGE");
        AppImageApplier.CleanupStaleSwap(appImagePath);

        _updateGate = new ConnectedIdleGate(TimeSpan.FromMinutes(10));
        // Feeds the gate the current connected count on every player change, alongside the
        // UpdateTray subscription.
        _controller!.PlayersChanged += () => _updateGate.ReportConnections(_controller.ConnectedCount);

        // Only release assets named "*-x86_64.AppImage" are considered, and downloads require a
        // signature checked against the embedded key. The running version is passed as its numeric
        // prefix, and host.PausePairing is handed over too.
        _updateService = new AutoUpdateService(
            new UpdateChecker(),
            UpdateChecker.LatestReleaseApi,
            name => name.EndsWith("-x86_64.AppImage"),
            new HttpUpdateDownloader(
                HttpUpdateDownloader.DefaultStagingRoot(),
                RsaSignatureVerifier.FromEmbeddedKey(),
                requireSignature: true),
            new AppImageApplier(appImagePath),
            new AutoUpdateSettingsStore(),
            _updateGate,
            VersionText.NumericPrefix(VersionShort()),
            host.PausePairing);

        // The result of ConsumeJustUpdated is passed to the controller together with the service
        // it came from.
        _controller.AttachUpdateService(_updateService, _updateService.ConsumeJustUpdated());
        // Both handlers post to the UI thread because they touch tray menu items.
        _updateService.UpdateAvailable += newerVersion => RunOnUiThread(() =>
        {
            if (_trayUpdate is null) return;
            _trayUpdate.Header = $"Download update v{newerVersion}…";
            _trayUpdate.IsVisible = true;
        });
        _updateService.StateChanged += (state, version) => RunOnUiThread(() =>
        {
            // Every state other than ReadyToRestart is ignored here.
            if (state != UpdateState.ReadyToRestart) return;
            OnUpdateApplied(appImagePath, version);
        });
        _updateService.Start(TimeSpan.FromHours(6));
    }

    /// <summary>
    /// With the window visible, the Download item is swapped for a Restart item so the user chooses
    /// when to restart; with it hidden, the restart happens at once.
    /// </summary>
    private void OnUpdateApplied(string? appImagePath, Version version)
    {
        if (appImagePath is null) return; // running from source — nothing to launch
        if (_mainWindow?.IsVisible == true)
        {
            if (_trayUpdate is not null) _trayUpdate.IsVisible = false;
            if (_trayRestart is not null)
            {
                _trayRestart.Header = $"Restart to finish update v{version}";
                _trayRestart.IsVisible = true;
            }
        }
        else
        {
            // The window is hidden: restart straight away.
            RestartIntoUpdatedAppImage();
        }
    }

    private void RestartIntoUpdatedAppImage()
    {
        // Reads APPIMAGE again because the tray item invokes this method without arguments.
        string? appImagePath = Environment.GetEnvironmentVariable("APPIMAGE");
        if (appImagePath is null) return;
        CompanionLog.Info("Restarting into the updated AppImage.");
        // Start the new process first; shutting down then disposes the host through the Exit handler.
        System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo(appImagePath) { UseShellExecute = false });
        _desktop!.Shutdown();
    }

    /// <summary>
    /// Shows the window, restores it from minimized and brings it to the front; it does nothing
    /// while TryStart has not built it.
    /// </summary>
    private void ShowMainWindow()
    {
        if (_mainWindow is null) return;
        _mainWindow.Show();
        _mainWindow.WindowState = WindowState.Normal;
        _mainWindow.Activate();
    }

    private void OpenLogFolder()
    {
        // Creating the directory first means opening it works even if nothing has been logged yet.
        Directory.CreateDirectory(CompanionLog.DefaultDirectory);
        OpenInBrowser(CompanionLog.DefaultDirectory);
    }

    // --- IUiShellServices ---
    public void SetClipboard(string text)
    {
        // The clipboard comes from the main window, so nothing is copied before that window
        // exists; the copy task is discarded without awaiting.
        var clipboard = _mainWindow?.Clipboard;
        if (clipboard is not null) _ = clipboard.SetTextAsync(text);
    }

    /// <summary>
    /// With UseShellExecute the string goes to the system's default handler, which is how
    /// OpenLogFolder opens a directory through this same method.
    /// </summary>
    public void OpenInBrowser(string url) =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });

    /// <summary>
    /// Post queues the action and returns without waiting for it to run.
    /// </summary>
    public void RunOnUiThread(Action update) => Avalonia.Threading.Dispatcher.UIThread.Post(update);

    private static NativeMenuItem MenuItem(string header, Action onClick)
    {
        var item = new NativeMenuItem(header);
        item.Click += (_, _) => onClick();
        return item;
    }

    internal static WindowIcon LoadIcon() =>
        new(Avalonia.Platform.AssetLoader.Open(
            new Uri("avares://RalteVik.Companion.AvaloniaShell/Assets/raltevik.png")));

    private static string VersionShort()
    {
        Version? version = typeof(App).Assembly.GetName().Version;
        return version is null ? "0.0.0" : $"{version.Major}.{version.Minor}.{version.Build}";
    }
}

/// <summary>Adapts the WebView's JSON-string channel onto <see cref="UiBridge"/>: outgoing
/// messages run a dispatch script in the page, incoming ones arrive through a registered
/// host object.</summary>
internal sealed class CefBridgeTransport : IUiBridgeTransport
{
    private readonly WebViewControl.WebView _webView;
    public event Action<string>? JsonMessageReceived;

    public CefBridgeTransport(WebViewControl.WebView webView)
    {
        _webView = webView;
        // Registered before any navigation so the object is available when the page boots.
        _webView.RegisterJavascriptObject("raltevikHost", new HostObject(this));
    }

    /// <summary>
    /// The JSON text is spliced in as a literal script argument; the &amp;&amp; guard turns the
    /// call into a no-op until the page has defined window.__raltevikDispatch.
    /// </summary>
    public void PostJson(string json) =>
        _webView.ExecuteScript(
            "window.__raltevikDispatch && window.__raltevikDispatch(" + json + ")");

    /// <summary>
    /// Posting to the UI thread means JsonMessageReceived handlers always run there, whatever
    /// thread the browser calls in on.
    /// </summary>
    private void Receive(string json) =>
        Avalonia.Threading.Dispatcher.UIThread.Post(
            () => JsonMessageReceived?.Invoke(json));

    // CEF requires binding methods to be public on a named object.
    public sealed class HostObject
    {
        private readonly CefBridgeTransport _transport;
        internal HostObject(CefBridgeTransport transport) => _transport = transport;

        /// <summary>window.chrome.webview.postMessage(string) from the bridge shim.</summary>
        public void PostMessage(string json) => _transport.Receive(json);
    }
}
