/*
 * Drives CompanionUiController end to end. Each test builds a controller over a started
 * CompanionHost, the Page and Shell fakes, and stores kept in a per-test temp folder. It then
 * sends page commands as JSON and polls what was posted back. Start must run before any Send,
 * because its "ready" command produces the init, players and games messages. ListenerDiagnosis and
 * SetupBanner are also checked directly through their static Compose methods.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using RalteVik.Companion.Catalog;
using RalteVik.Companion.Diagnostics;
using RalteVik.Companion.Emulation;
using RalteVik.Companion.Monetization;
using RalteVik.Companion.Net;
using RalteVik.Companion.Pairing;
using RalteVik.Companion.UiShared;
using RalteVik.Companion.Updates;

namespace RalteVik.Companion.Tests;

/// <summary>
/// The page's commands and messages through UiBridge and CompanionUiController, joined to a real
/// CompanionHost as a shell joins them; the page is a recording transport.
/// </summary>
public sealed class UiControllerTests : IDisposable
{
    /// <summary>
    /// The host is built with this value as its pairing token, so phones pairing with it are
    /// accepted and init reports it.
    /// </summary>
    private const string Token = "TESTTOKEN";
    // Nothing listens there: the catalog falls back to the embedded one.
    private static readonly Uri Manifest = new("http://127.0.0.1:1/games.json");

    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own folder and no test reads
    /// another's stored settings.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("raltevik-ui-").FullName;
    private readonly int _port = TestPhone.FreePort();
    private readonly Page _page = new();
    private readonly Shell _shell = new();
    private readonly RecordingGameKeys _keys = new();
    private readonly TestMassive _massive = new();
    private readonly CompanionHost _host;

    public UiControllerTests()
    {
        // Game keys go to the recording fake, so tests can see which key changes the host
        // produces.
        _host = new CompanionHost(new FakePadFactory(), _port, PairingToken.FromValue(Token), new FakeMouse(),
            new FakeKeyboard(), gameKeys: _keys);
        // Started here so the UDP listener is up before any phone sends.
        _host.Start();
    }

    public void Dispose()
    {
        _host.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public void ReadyGivesInitWithTokenQrAndPlayersThenTheFallbackCatalog()
    {
        Start();

        // Last polls for up to five seconds, so messages the controller posts asynchronously after
        // "ready" are still found.
        var init = _page.Last("init");
        Assert.Equal(("1.2.3", Token), (init.GetProperty("version").GetString(), init.GetProperty("token").GetString()));
        Assert.False(string.IsNullOrEmpty(init.GetProperty("qrPngBase64").GetString()));
        // Four player slots, all free before any phone pairs.
        Assert.Equal(["free", "free", "free", "free"], init.GetProperty("players").EnumerateArray().Select(p => p.GetProperty("state").GetString()));
        // The manifest address refuses connections, so the games come from the embedded catalog,
        // which includes orbit-racers.
        Assert.Contains("orbit-racers", _page.Last("games").GetProperty("games").EnumerateArray().Select(g => g.GetProperty("id").GetString()));
    }

    [Fact]
    public void APhonePairingGivesPlayers()
    {
        Start();
        using var phone = new TestPhone(_port);
        phone.Pair(Token, "phone");

        // Earlier players messages may still show slot 0 free, so the predicate waits for one
        // where it is connected. Its device column carries the phone's loopback address.
        var row = _page.Last("players", p => p.GetProperty("players")[0].GetProperty("state").GetString() == "connected")
            .GetProperty("players")[0];
        Assert.Equal("127.0.0.1", row.GetProperty("device").GetString());
    }

    [Fact]
    public void CopyTokenFillsTheClipboardAndDisconnectGivesANewToken()
    {
        Start();
        _page.Send("copyToken");
        Assert.Equal([Token], _shell.Clipboard);

        // Disconnect replaces the pairing token. The posted token must differ from Token and equal
        // the host's current one.
        _page.Send("disconnect");
        var pairing = _page.Last("pairing");
        Assert.NotEqual(Token, pairing.GetProperty("token").GetString());
        Assert.Equal(_host.Token.Value, pairing.GetProperty("token").GetString());
    }

    [Fact]
    public void OpenUrlPassesOnlyWebAddresses()
    {
        Start();
        // The script-scheme and file-scheme addresses must be dropped; only the https one reaches
        // the shell.
        _page.Send("openUrl", ("url", "javascript:alert(1)"));
        _page.Send("openUrl", ("url", "file:///etc/passwd"));
        _page.Send("openUrl", ("url", "https://example.com/store"));

        Assert.Equal(["https://example.com/store"], _shell.Opened);
    }

    [Fact]
    public void ALaunchedCatalogGameIsRecordedAsRecent()
    {
        Start();
        // Waiting for games first ensures the catalog is loaded before launch ids are checked
        // against it.
        _page.Last("games");
        // An id missing from the catalog is ignored, so only lantern-keep appears, both in the
        // posted list and in the store on disk.
        _page.Send("gameLaunched", ("id", "not-in-catalog"));
        _page.Send("gameLaunched", ("id", "lantern-keep"));

        Assert.Equal("lantern-keep", _page.Last("recentGames", m => m.GetProperty("ids").GetArrayLength() > 0).GetProperty("ids")[0].GetString());
        Assert.Equal(["lantern-keep"], new RecentGamesStore(_dir).Load());
    }

    [Fact]
    public void AnOverlayArmsGameKeysOnlyForAGameWithAPlayUrl()
    {
        Start();
        _page.Last("games");
        using var phone = new TestPhone(_port);
        // Pairing, holding A and focusing the window give the host live input that armed game keys
        // would turn into key changes.
        phone.Pair(Token, "phone");
        phone.Send(PacketType.Input, TestPhone.InputPayload(PadButtons.A));
        _host.SetWindowFocused(true);

        // Per the test's claim, lantern-keep has no play URL, so no keys may change. The sleep
        // gives any wrongly emitted change time to show up.
        _page.Send("gameOverlayOpened", ("id", "lantern-keep"));
        Thread.Sleep(200);
        Assert.Empty(_keys.Changes);

        // orbit-racers arms game keys, so the held A becomes an Action press; closing the overlay
        // releases it, giving down then up.
        _page.Send("gameOverlayOpened", ("id", "orbit-racers"));
        _page.Send("gameOverlayClosed");
        Assert.Equal(["Action down", "Action up"], _keys.Changes);
    }

    [Fact]
    public void SetAutoUpdatePersists()
    {
        Start();
        // The value is written through to the store in the test folder, which a fresh store
        // instance reads back.
        _page.Send("setAutoUpdate", ("enabled", false));

        Assert.False(new AutoUpdateSettingsStore(_dir).Load().Enabled);
    }

    [Fact]
    public void TheFirewallBannerOffersAFixOnlyWithARepairAndTheDriverBannerOutranksIt()
    {
        // With only a missing firewall rule, the status names the firewall but offers no fix.
        Start(firewall: new Firewall(FirewallRuleStatus.Missing));
        var status = _page.Last("listenerStatus", m => m.GetProperty("diagnosis").ValueKind == JsonValueKind.String);
        Assert.Equal(("firewall", false), (status.GetProperty("fixFeature").GetString(), status.GetProperty("fixable").GetBoolean()));

        // Clearing drops the first controller's messages, so Last cannot match a stale status.
        _page.Clear();
        // A second controller reports the driver as absent. The driver banner then takes
        // precedence, and it is fixable because the Driver fake also supplies a repair.
        Start(firewall: new Firewall(FirewallRuleStatus.Missing), driverInstalled: false);
        status = _page.Last("listenerStatus", m => m.GetProperty("fixFeature").GetString() == "driver");
        Assert.True(status.GetProperty("fixable").GetBoolean());
    }

    [Fact]
    public void TurningSharingOnAsksForTheNoticeAndKeepingItStartsTheService()
    {
        Start();
        // Enabling sharing first asks for the notice, and the service is not started yet.
        _page.Send("setMassive", ("enabled", true));
        Assert.True(_page.Last("massiveState").GetProperty("needsNotice").GetBoolean());

        // Keeping after the notice saves the setting as enabled and acknowledged and starts the
        // service; the later disable stops it, so the fake records start then stop.
        _page.Send("massiveNoticeAck", ("keep", true));
        Assert.False(_page.Last("massiveState").GetProperty("needsNotice").GetBoolean());
        Assert.Equal(new MassiveSettings(Enabled: true, Acknowledged: true), new MassiveSettingsStore(_dir).Load());

        _page.Send("setMassive", ("enabled", false));
        Assert.Equal(["start", "stop"], _massive.Calls);
    }

    [Theory]
    [InlineData(1, 0, FirewallRuleStatus.Missing, true, null)]
    [InlineData(0, 0, FirewallRuleStatus.ProfileMismatch, true, "only allows Private networks")]
    [InlineData(0, 0, FirewallRuleStatus.Present, true, "client isolation")]
    [InlineData(0, 59, FirewallRuleStatus.Unknown, false, null)]
    [InlineData(0, 60, FirewallRuleStatus.Present, false, "Nothing from your phone")]
    public void TheListenerDiagnosisNamesTheFirstCause(long datagrams, int seconds, FirewallRuleStatus rule, bool phoneHears, string? says)
    {
        // Traces: one datagram with a missing rule gives no diagnosis; no datagrams with a profile
        // mismatch name the profile; a present rule while the phone hears an address points to
        // client isolation; nothing heard gives no diagnosis at 59 s but a message at 60 s.
        var status = ListenerDiagnosis.Compose(datagrams, TimeSpan.FromSeconds(seconds),
            new FirewallStatus(rule, "Public", "Private"), phoneHears ? ["192.168.1.7"] : []);

        // A null expectation means no diagnosis at all. Contains with two empty strings then
        // passes trivially.
        Assert.Equal(says is null, status.Diagnosis is null);
        Assert.Contains(says ?? "", status.Diagnosis ?? "");
        // Only a profile mismatch may be marked fixable.
        Assert.Equal(rule == FirewallRuleStatus.ProfileMismatch, status.Fixable);
    }

    [Fact]
    public void TheSetupBannerPutsARestartFirstThenTheDriverThenOtherFaults()
    {
        // Order: a pending reboot gives an unfixable driver banner, an unknown install state with
        // a driver error gives a fixable one, an installed driver with an error gives a banner
        // without a fix feature, and no error gives no banner.
        Assert.Equal(("driver", false), Describe(SetupBanner.Compose(false, "boom", repairAvailable: true, rebootPending: true)));
        Assert.Equal(("driver", true), Describe(SetupBanner.Compose(null, "vigembus not found", repairAvailable: true)));
        Assert.Equal((null, false), Describe(SetupBanner.Compose(true, "boom", repairAvailable: true)));
        Assert.Null(SetupBanner.Compose(true, null, repairAvailable: true));

        // The null-forgiving operator holds because only the last case, which skips Describe,
        // yields no banner.
        static (string?, bool) Describe(BridgeMessages.ListenerStatus? status) => (status!.FixFeature, status.Fixable);
    }

    private void Start(IFirewallProbe? firewall = null, bool? driverInstalled = null)
    {
        // With no driverInstalled value, both the driver probe and the driver repair are null.
        var driver = driverInstalled is { } installed ? new Driver(installed) : null;
        var controller = new CompanionUiController(_host, _shell, "1.2.3", Manifest, new RecentGamesStore(_dir),
            firewall, null, new AutoUpdateSettingsStore(_dir), driver, driver, _massive, new MassiveSettingsStore(_dir));
        // The bridge is attached before "ready", so the controller's replies have a transport to
        // post to.
        controller.AttachBridge(new UiBridge(_page));
        _page.Send("ready");
    }

    /// <summary>The page: records what is posted to it and sends commands.</summary>
    private sealed class Page : IUiBridgeTransport
    {
        /// <summary>
        /// A concurrent queue, because the controller may post from other threads while Last scans.
        /// </summary>
        private readonly ConcurrentQueue<JsonElement> _posted = new();

        public event Action<string>? JsonMessageReceived;

        public void PostJson(string json) => _posted.Enqueue(JsonDocument.Parse(json).RootElement);

        /// <summary>
        /// Fields become a JSON object with a "type" property added. For example,
        /// Send("setMassive", ("enabled", true)) sends {"enabled":true,"type":"setMassive"}.
        /// </summary>
        public void Send(string type, params (string Name, object Value)[] fields) =>
            JsonMessageReceived?.Invoke(JsonSerializer.Serialize(
                fields.ToDictionary(f => f.Name, f => f.Value).Append(new("type", type)).ToDictionary()));

        public void Clear() => _posted.Clear();

        /// <summary>The latest message of the type (that matches), waited for up to five seconds.</summary>
        public JsonElement Last(string type, Func<JsonElement, bool>? matches = null)
        {
            var deadline = DateTime.UtcNow.AddSeconds(5);
            do
            {
                // Each poll rescans the whole queue and returns the newest match, so later states
                // win over earlier ones.
                var found = _posted.Where(m => m.GetProperty("type").GetString() == type && (matches?.Invoke(m) ?? true)).ToList();
                if (found.Count > 0)
                {
                    return found[^1];
                }
                Thread.Sleep(20);
            }
            while (DateTime.UtcNow < deadline);
            throw new TimeoutException($"No {type} message.");
        }
    }

    /// <summary>The shell's services; its "UI thread" runs one update at a time.</summary>
    private sealed class Shell : IUiShellServices
    {
        public List<string> Clipboard { get; } = [];
        public List<string> Opened { get; } = [];

        public void SetClipboard(string text) => Clipboard.Add(text);

        public void OpenInBrowser(string url) => Opened.Add(url);

        public void RunOnUiThread(Action update)
        {
            // Locking on the shell runs one update at a time, as a single UI thread would.
            lock (this) update();
        }
    }

    private sealed class Firewall(FirewallRuleStatus rule) : IFirewallProbe
    {
        /// <summary>
        /// The firewall profile names are left null.
        /// </summary>
        public FirewallStatus Check() => new(rule, null, null);
    }

    private sealed class Driver(bool installed) : IDriverProbe, IDriverRepair
    {
        public bool IsInstalled() => installed;

        /// <summary>
        /// The repair completes at once with Succeeded.
        /// </summary>
        public Task<DriverRepairOutcome> TryInstallAsync(CancellationToken cancellation = default) =>
            Task.FromResult(DriverRepairOutcome.Succeeded);
    }

    private sealed class TestMassive : IMassiveService
    {
        public List<string> Calls { get; } = [];
        public bool IsSupported => true;
        public bool CanRetryInitialize => false;
        public string SdkVersion => "test";

        /// <summary>
        /// These events accept handlers but are never raised.
        /// </summary>
        public event Action<bool> StartedChanged { add { } remove { } }
        public event Action<bool> AvailabilityChanged { add { } remove { } }
        public event Action Initialized { add { } remove { } }

        public Task<bool> InitializeAsync(string apiToken) => Task.FromResult(true);

        public bool Start()
        {
            Calls.Add("start");
            return true;
        }

        public bool Stop()
        {
            Calls.Add("stop");
            return true;
        }

        public bool? IsStarted() => false;

        public void Dispose()
        {
        }
    }
}
