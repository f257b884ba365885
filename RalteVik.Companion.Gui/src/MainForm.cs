/*
 * Runs the companion's desktop window. An embedded WebView2 loads the locally extracted UI through
 * a virtual https host and talks to a CompanionUiController, and a tray icon keeps the process
 * alive while the window is hidden. The constructor wires the controller, the optional Massive
 * supervisor, the auto-update service and its idle gate, session telemetry and a focus poll. It
 * then forces handle creation so WebView2 startup and resume registration begin at once. Callbacks
 * from background sources reach the window through OnUiThread. A close only ends the process when
 * _exiting is set or the close did not come from the user; otherwise the window hides to the tray.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using RalteVik.Companion.Diagnostics;
using RalteVik.Companion.Gui.Ui;
using RalteVik.Companion.Monetization;
using RalteVik.Companion.UiShared;
using RalteVik.Companion.Updates;

namespace RalteVik.Companion.Gui;

/// <summary>
/// The single RalteVik desktop window: an embedded WebView2 rendering the shared
/// <c>companion/ui/index.html</c>, with a tray icon for showing, disconnecting, updating and exiting.
/// </summary>
public sealed class MainForm : Form, IUiShellServices
{
    private const string VirtualHost = "raltevik.local";
    private const string GamesManifestUrl = "https://raw.githubusercontent.com/JalleTec/raltevik-releases/main/games.json";

    private static readonly Color WindowBackground = Color.FromArgb(11, 8, 23); // --bg #0b0817
    /// <summary>
    /// Passed as the settle span to the Massive supervisor's revalidation when WndProc sees a
    /// system resume.
    /// </summary>
    private static readonly TimeSpan ResumeSettle = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Created on first use and then shared by the window and the tray icon, so the embedded
    /// resource is read once.
    /// </summary>
    private static readonly Lazy<Icon> AppIcon = new(() =>
    {
        using var stream = typeof(MainForm).Assembly.GetManifestResourceStream("RalteVik.Companion.Gui.Resources.raltevik.ico")!;
        return new Icon(stream);
    });

    private readonly CompanionHost _host;
    private readonly CompanionUiController _controller;
    private readonly WebView2 _webView;
    private readonly NotifyIcon _tray;
    private readonly ToolStripMenuItem _trayDisconnect;
    private readonly ToolStripMenuItem _trayUpdate;
    private readonly AutoUpdateService _updateService;
    private readonly ConnectedIdleGate _updateGate;
    private readonly System.Windows.Forms.Timer _focusWatch;
    private readonly ShutdownRequestListener _shutdownRequests;
    private readonly MassiveSupervisor? _massiveSupervisor;
    private readonly SessionTelemetry _sessionTelemetry;
    /// <summary>
    /// Value returned by SystemResume.Register; zero means not registered, and it is reset to zero
    /// when the handle is destroyed.
    /// </summary>
    private IntPtr _resumeRegistration = IntPtr.Zero;
    /// <summary>
    /// Null until the first publish, so the first PublishWindowFocus always reaches the host,
    /// focused or not.
    /// </summary>
    private bool? _windowFocused;
    /// <summary>
    /// Set by the tray Exit item, the installer applier's close callback and ExitForSetup; it makes
    /// OnFormClosing let the close through instead of hiding to the tray.
    /// </summary>
    private bool _exiting;
    /// <summary>
    /// Marks a close requested through the shutdown listener, which must not also try to apply a
    /// pending update.
    /// </summary>
    private bool _exitingForSetup;
    /// <summary>
    /// Ensures the apply-on-exit attempt in OnFormClosing runs at most once, even if closing is
    /// raised again.
    /// </summary>
    private bool _applyOnExitDone;
    /// <summary>
    /// Consumed by the first SetVisibleCore(true), which is turned into a hide.
    /// </summary>
    private bool _startHidden;
    /// <summary>
    /// HandleCreated can fire again if the handle is recreated; this keeps WebView2 initialization
    /// to a single run.
    /// </summary>
    private bool _webViewInitStarted;

    public MainForm(CompanionHost host, bool startMinimized = false, IMassiveService? massive = null)
    {
        // Captured before any component that may report through OnUiThread is created, since
        // OnUiThread posts through this context.
        _uiThread = SynchronizationContext.Current!;
        _host = host;
        _startHidden = startMinimized;
        Text = "Gamepad Pro";
        AutoScaleMode = AutoScaleMode.Dpi;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = WindowBackground;
        Icon = AppIcon.Value;
        ClientSize = new Size(1100, 720);
        MinimumSize = new Size(900, 600);

        _webView = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = WindowBackground };
        Controls.Add(_webView);

        // The installer's choice (recorded next to the settings file) is applied before
        // the supervisor's first arm. Re-applying on every start is idempotent.
        var massiveSettings = new MassiveSettingsStore();
        new InstallerMassiveConsent().ApplyTo(massiveSettings);

        _controller = new CompanionUiController(
            host,
            this,
            ProductVersionShort(),
            new Uri(GamesManifestUrl),
            null,
            new WindowsFirewallProbe(),
            new FirewallRepair(),
            null,
            new ViGEmBusDriverProbe(),
            BuildDriverRepair(),
            massive: massive,
            massiveSettings: massiveSettings);
        // Keeps the tray tooltip and the Disconnect item in step with the number of connected
        // players.
        _controller.PlayersChanged += UpdateTray;
        // The supervisor resolves its token through the controller, so it uses the same
        // token the host holds.
        if (massive != null)
        {
            _massiveSupervisor = new MassiveSupervisor(
                massive,
                massiveSettings,
                CompanionUiController.ResolveMassiveToken);
            // Starts periodic checks every five minutes; resume notifications in WndProc add extra
            // checks on top of these.
            _massiveSupervisor.Start(TimeSpan.FromMinutes(5));
        }
        // Built after the controller, because the menu handlers and UpdateTray read _controller;
        // UpdateTray then sets the initial tooltip and disables Disconnect.
        _tray = BuildTrayIcon(out _trayDisconnect, out _trayUpdate);
        UpdateTray();
        _controller.DriverMissingDetected += OnDriverMissingDetected;

        // Must exist before BuildUpdateService runs, because that method passes this same gate to
        // AutoUpdateService.
        _updateGate = new ConnectedIdleGate(TimeSpan.FromMinutes(10));
        // Feeds the connected-player count to the gate the update service consults.
        _controller.PlayersChanged += () => _updateGate.ReportConnections(_controller.ConnectedCount);
        _updateService = BuildUpdateService(host);
        // Read once here and handed to the controller together with the service.
        var justUpdated = _updateService.ConsumeJustUpdated();
        _controller.AttachUpdateService(_updateService, justUpdated);
        _updateService.UpdateAvailable += OnUpdateAvailable;
        _sessionTelemetry = new SessionTelemetry(ProductVersionShort());
        _sessionTelemetry.Start();

        // Report whether RalteVik's window is in the foreground. There is no push event
        // for foreground changes, so this cheap local poll is the boundary.
        _focusWatch = new System.Windows.Forms.Timer { Interval = 250 };
        _focusWatch.Tick += (_, _) => PublishWindowFocus();
        _focusWatch.Start();
        Activated += (_, _) => PublishWindowFocus();
        Deactivate += (_, _) => PublishWindowFocus();

        Resize += (_, _) =>
        {
            // Minimizing hides the window, so it leaves the taskbar and is reachable from the
            // tray.
            if (WindowState == FormWindowState.Minimized) HideToTray();
        };
        FormClosing += OnFormClosing;
        // The listener calls back off the UI thread, so the exit is marshaled through OnUiThread.
        _shutdownRequests = new ShutdownRequestListener(() => OnUiThread(ExitForSetup));
        // Releases the tray icon, timers, update service, gate, supervisor and telemetry only once
        // the form has actually closed, not when it merely hides.
        FormClosed += (_, _) =>
        {
            _shutdownRequests.Dispose();
            _focusWatch.Dispose();
            _tray.Dispose();
            _updateService.Dispose();
            _updateGate.Dispose();
            _massiveSupervisor?.Dispose();
            _sessionTelemetry.Dispose();
        };
        HandleCreated += (_, _) =>
        {
            WindowChrome.UseDarkTitleBar(this);
            InitializeWebViewAsync();
            // Resume notifications are delivered to a window, so registration needs the real
            // handle and happens here.
            _resumeRegistration = SystemResume.Register(Handle);
            if (_resumeRegistration == IntPtr.Zero)
                // Best-effort, never fatal — but visible in the log.
                CompanionLog.Info("Wake notifications refused; Massive is re-checked on its timer only.");
        };
        HandleDestroyed += (_, _) =>
        {
            SystemResume.Unregister(_resumeRegistration);
            _resumeRegistration = IntPtr.Zero;
        };
        // Reading Handle creates it now, even when starting minimized and never shown, so
        // HandleCreated starts WebView2 and resume registration immediately.
        _ = Handle;
        // Started last, after the UpdateAvailable handler is attached, so no early notification is
        // missed.
        _updateService.Start(TimeSpan.FromHours(6));
    }

    /// <summary>
    /// async void, so every failure is caught inside; an error left uncaught would reach the UI
    /// thread's message loop.
    /// </summary>
    private async void InitializeWebViewAsync()
    {
        if (_webViewInitStarted) return;
        _webViewInitStarted = true;

        try
        {
            // Per-user data folder, so profile/cache writes work even when RalteVik is
            // installed machine-wide under Program Files (which a standard user cannot write).
            var dataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var environment = await CoreWebView2Environment.CreateAsync(
                userDataFolder: Path.Combine(dataFolder, "RalteVik", "WebView2"));
            if (IsDisposed || Disposing) return; // Form closed while the runtime was starting

            await _webView.EnsureCoreWebView2Async(environment);
            // The form may also have closed while the control created its core.
            if (IsDisposed || Disposing) return;

            var core = _webView.CoreWebView2;
            ConfigureSettings(core.Settings);
            // Virtual-host mapping: the extracted UI loads from an https origin instead of file://.
            core.SetVirtualHostNameToFolderMapping(
                VirtualHost, WebAssets.EnsureExtracted(ProductVersionShort()), CoreWebView2HostResourceAccessKind.Allow);

            // The bridge is attached before Navigate so the page has a receiver for its messages
            // from its first load.
            _controller.AttachBridge(new UiBridge(new Bridge.WebView2BridgeTransport(core)));
            core.Navigate($"https://{VirtualHost}/index.html");
        }
        catch (Exception ex)
        {
            // No dialog once the form is gone; the failure is dropped.
            if (IsDisposed || Disposing) return;
            MessageBox.Show(this, $"Gamepad Pro could not start its interface:\n{ex.Message}",
                "Gamepad Pro", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Turns off browser context menus, zoom, status bar and DevTools so the page behaves like
    /// application chrome.
    /// </summary>
    private static void ConfigureSettings(CoreWebView2Settings settings)
    {
        settings.AreDefaultContextMenusEnabled = false;
        settings.IsZoomControlEnabled = false;
        settings.IsStatusBarEnabled = false;
        settings.AreDevToolsEnabled = false;
    }

    /// <summary>
    /// Combines the release checker, the signature-verifying downloader, the applier chosen by
    /// BuildApplier, the shared idle gate and the current numeric version; host.PausePairing is
    /// handed over as a callback.
    /// </summary>
    private AutoUpdateService BuildUpdateService(CompanionHost host)
    {
        var settings = new AutoUpdateSettingsStore();
        return new AutoUpdateService(
            new UpdateChecker(),
            UpdateChecker.LatestReleaseApi,
            // The Windows release marks exactly one asset as the current-user installer.
            name => name.StartsWith("GamepadPro-Setup-") && name.EndsWith(".exe"),
            new HttpUpdateDownloader(HttpUpdateDownloader.DefaultStagingRoot(), RsaSignatureVerifier.FromEmbeddedKey()),
            BuildApplier(settings),
            settings,
            _updateGate,
            VersionText.NumericPrefix(Application.ProductVersion),
            host.PausePairing);
    }

    /// <summary>
    /// The driver installer is looked for in a vendor folder beside the executable, with a per-user
    /// staging folder under local application data.
    /// </summary>
    private static ViGEmBusRepair BuildDriverRepair()
    {
        var vendorInstaller = Path.Combine(
            Path.GetDirectoryName(Application.ExecutablePath)!,
            "vendor",
            "ViGEmBus_1.22.0_x64_x86_arm64.exe");
        var stagingRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RalteVik",
            "vendor");
        return new ViGEmBusRepair(new DriverSetupSource([vendorInstaller], stagingRoot), new WindowsAuthenticodeInspector());
    }

    private IUpdateApplier BuildApplier(AutoUpdateSettingsStore settings)
    {
        // Never "correct" an unrecorded install: a portable/manual copy keeps the app's one
        // legal update behavior — notify only — rather than running a stranger's installer.
        if (!WindowsSetupState.RunsFromInstalledLocation(Application.ExecutablePath))
        {
            CompanionLog.Info($"Auto-apply disabled: {Application.ExecutablePath} is outside any recorded install location — updates will be notify-only.");
            return new NotifyOnlyApplier();
        }
        // Launches installers only after an Authenticode check against SignerSubjectFragments; its
        // exit callback sets _exiting so the close is not turned into a hide, and is marshaled
        // because the applier may call from a background thread.
        return new WindowsInstallerApplier(
            settings,
            () => WindowsSetupState.ElevationNeedReason(new WindowsFirewallProbe()),
            new WindowsAuthenticodeInspector(),
            SignerSubjectFragments,
            new SystemProcessLauncher(),
            () => OnUiThread(() =>
            {
                _exiting = true;
                Close();
            }),
            CompanionLog.DefaultDirectory);
    }

    /// <summary>
    /// Reveals the hidden tray update item with the new version and shows a four-second balloon;
    /// the item opens the download page rather than installing.
    /// </summary>
    private void OnUpdateAvailable(Version newerVersion)
    {
        OnUiThread(() =>
        {
            _trayUpdate.Text = $"Download update v{newerVersion}…";
            _trayUpdate.Visible = true;
            _tray.BalloonTipTitle = "Gamepad Pro update available";
            _tray.BalloonTipText = $"Version {newerVersion} is out — right-click the tray icon to download.";
            _tray.ShowBalloonTip(4000);
        });
    }

    // IUiShellServices (UiShared) seam.
    public void SetClipboard(string text) => Clipboard.SetText(text);
    /// <summary>
    /// Lets shared UI code marshal onto this window's thread through the same drop-after-dispose
    /// rule as OnUiThread.
    /// </summary>
    public void RunOnUiThread(Action update) => OnUiThread(update);
    public void OpenInBrowser(string url) =>
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    protected override void WndProc(ref Message m)
    {
        // Resume from sleep/hibernate: the notification is delivered to this window
        // (RegisterSuspendResumeNotification), so WndProc is where it arrives. The
        // revalidation is not awaited, so this message handler never blocks.
        if (SystemResume.IsResume(in m))
        {
            CompanionLog.Info("System resumed.");
            // The returned task is discarded; failures stay inside the supervisor.
            _massiveSupervisor?.RevalidateAsync("resume", ResumeSettle);
        }
        base.WndProc(ref m);
    }

    /// <summary>
    /// When started minimized, the first request to show (Application.Run showing its main form)
    /// becomes a hide, once; later Show calls from the tray pass straight through.
    /// </summary>
    protected override void SetVisibleCore(bool value)
    {
        if (_startHidden && value)
        {
            _startHidden = false;
            base.SetVisibleCore(false);
            return;
        }
        base.SetVisibleCore(value);
    }

    private NotifyIcon BuildTrayIcon(out ToolStripMenuItem disconnect, out ToolStripMenuItem update)
    {
        var menu = new ContextMenuStrip();
        menu.Renderer = new Ui.TrayMenuRenderer();
        menu.ShowImageMargin = true;
        menu.Padding = new Padding(4, 6, 4, 6);
        // Scales the 16 px icon size by the window's DPI, e.g. at 144 DPI 16 * 144 / 96 = 24.
        menu.ImageScalingSize = new Size(16 * DeviceDpi / 96, 16 * DeviceDpi / 96);
        menu.Items.Add(TrayItem("Show Gamepad Pro", Ui.TrayMenuIcons.Window(), (_, _) => RestoreFromTray()));
        // Starts disabled; UpdateTray enables it when at least one player is connected.
        disconnect = TrayItem("Disconnect all phones", Ui.TrayMenuIcons.Unplug(), (_, _) => _controller.DisconnectAll());
        disconnect.Enabled = false;
        menu.Items.Add(disconnect);
        update = TrayItem("Download update…", Ui.TrayMenuIcons.Download(), (_, _) => OpenInBrowser("https://gamepad.pro/#download"));
        update.Visible = false;
        menu.Items.Add(update);
        menu.Items.Add(TrayItem("Open log folder", Ui.TrayMenuIcons.Folder(), (_, _) => OpenLogFolder()));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(TrayItem("Exit", Ui.TrayMenuIcons.Power(), (_, _) =>
        {
            _exiting = true;
            Close();
        }));

        // Visible from construction, so the tray entry exists even while the window is hidden.
        var icon = new NotifyIcon { Icon = AppIcon.Value, Visible = true, ContextMenuStrip = menu };
        icon.DoubleClick += (_, _) => RestoreFromTray();
        return icon;
    }

    private static ToolStripMenuItem TrayItem(string text, Image icon, EventHandler onClick) =>
        new(text, icon, onClick) { Padding = new Padding(8, 4, 8, 4) };

    /// <summary>
    /// A user close without _exiting is cancelled and the window is hidden. Any other close sends
    /// exit telemetry, and a user-chosen Exit also gets one attempt, capped at five seconds, to
    /// apply a pending verified update. The telemetry upload is started first, so it overlaps the
    /// update wait before being bounded by ExitBudget.
    /// </summary>
    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        if (_exiting || e.CloseReason != CloseReason.UserClosing)
        {
            var upload = _sessionTelemetry.SendExitAsync();
            // The user chose Exit and the process is ending anyway — apply a pending
            // verified update now, within a bounded wait.
            if (_exiting && !_exitingForSetup && e.CloseReason == CloseReason.UserClosing && !_applyOnExitDone)
            {
                _applyOnExitDone = true;
                _updateService.TryApplyPendingAsync(isClosing: true)
                    .Wait(TimeSpan.FromSeconds(5));
            }
            upload.Wait(SessionTelemetry.ExitBudget);
            return;
        }
        e.Cancel = true;
        HideToTray();
    }

    private void OpenLogFolder()
    {
        // Created first so the folder opens even before anything has been logged.
        Directory.CreateDirectory(CompanionLog.DefaultDirectory);
        Process.Start(new ProcessStartInfo { FileName = CompanionLog.DefaultDirectory, UseShellExecute = true });
    }

    private void HideToTray() => Hide();

    private void RestoreFromTray()
    {
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Shown only while the window is hidden. The balloon handlers are attached per balloon and
    /// removed on click or close, so repeated detections do not stack them.
    /// </summary>
    private void OnDriverMissingDetected()
    {
        if (Visible) return;
        _tray.BalloonTipTitle = "Gamepad Pro";
        _tray.BalloonTipText = "The controller driver is missing — click here to install it.";
        _tray.BalloonTipClicked += OnDriverBalloonClicked;
        _tray.BalloonTipClosed += OnDriverBalloonDone;
        _tray.ShowBalloonTip(10_000);
    }

    private void OnDriverBalloonClicked(object? sender, EventArgs e)
    {
        DetachDriverBalloonHandlers();
        RestoreFromTray();
    }

    private void OnDriverBalloonDone(object? sender, EventArgs e) => DetachDriverBalloonHandlers();

    private void DetachDriverBalloonHandlers()
    {
        _tray.BalloonTipClicked -= OnDriverBalloonClicked;
        _tray.BalloonTipClosed -= OnDriverBalloonDone;
    }

    private void UpdateTray()
    {
        // For example, 0 gives "waiting for phone" with Disconnect disabled, and 3 gives "3
        // players connected" with it enabled.
        var count = _controller.ConnectedCount;
        _trayDisconnect.Enabled = count > 0;
        _tray.Text = count switch
        {
            0 => "Gamepad Pro — waiting for phone",
            1 => "Gamepad Pro — 1 player connected",
            var n => $"Gamepad Pro — {n} players connected",
        };
    }

    /// <summary>
    /// Sets both flags so OnFormClosing lets the close through but skips applying a pending update.
    /// </summary>
    private void ExitForSetup()
    {
        _exitingForSetup = true;
        _exiting = true;
        Close();
    }

    private void PublishWindowFocus()
    {
        // A disposed form counts as unfocused; the host is called only when the value differs from
        // the last one published.
        var focused = !IsDisposed && ForegroundWindow.Owns(this);
        if (focused == _windowFocused) return;
        _windowFocused = focused;
        _host.SetWindowFocused(focused);
    }

    private void OnUiThread(Action update)
    {
        // Marshals work raised on background threads (updates, shutdown requests, installer exit)
        // onto the UI thread; once disposed, the work is dropped. Posted through the thread's
        // context rather than BeginInvoke, which throws while the window handle does not exist
        // yet (the controller and the update service report from this constructor onwards).
        if (IsDisposed) return;
        // IsDisposed is checked again when the posted work runs, because the form can close
        // between posting and execution.
        _uiThread.Post(_ => { if (!IsDisposed) update(); }, null);
    }

    // Installed by the Control constructor, so read in this constructor, not a field initializer.
    private readonly SynchronizationContext _uiThread;

    /// <summary>
    /// Major.minor.patch — the product version without its "+metadata" suffix.
    /// </summary>
    private static string ProductVersionShort()
    {
        // For example, "2.0.1+build" becomes "2.0.1", and a version without '+' is returned
        // unchanged.
        var informational = Application.ProductVersion;
        var plus = informational.IndexOf('+');
        return plus >= 0 ? informational[..plus] : informational;
    }

    // Installer signers RalteVik trusts; see WindowsInstallerApplier.
    private static readonly string[] SignerSubjectFragments = ["SOLBETOR TRANSPORTATION AND TOURISM LTD"];
}
