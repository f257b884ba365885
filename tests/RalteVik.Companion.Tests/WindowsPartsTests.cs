/*
 * Tests Windows-side services against fakes. WindowsMassiveService runs over FakeNative, which
 * captures the callbacks the service registers so tests can invoke them. MassiveSupervisor runs
 * over a settings store in a temp folder, and SessionTelemetry posts to a recording
 * HttpMessageHandler. ViGEmBusRepair gets an injected signature check and installer runner.
 * Asynchronous results are awaited with Until, which polls every 10 ms for about five seconds.
 */
using System.ComponentModel;
using System.Net;
using System.Text.Json;
using RalteVik.Companion.Analytics;
using RalteVik.Companion.Diagnostics;
using RalteVik.Companion.Monetization;
using RalteVik.Companion.Updates;
using Xunit;

namespace RalteVik.Companion.Tests;

public sealed class WindowsPartsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("raltevik-win-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Theory]
    [InlineData(typeof(DllNotFoundException))]
    [InlineData(typeof(EntryPointNotFoundException))]
    [InlineData(typeof(BadImageFormatException))]
    public async Task MassiveIsUnsupportedWhereTheLibraryCannotLoad(Type failure)
    {
        // GetVersionPtr throws the chosen exception, so each load failure must leave the service
        // unsupported: init false, Start false and IsStarted null.
        using var massive = new WindowsMassiveService(new FakeNative { LoadFailure = (Exception)Activator.CreateInstance(failure)! });

        Assert.False(massive.IsSupported);
        Assert.False(await massive.InitializeAsync("token"));
        Assert.False(massive.Start());
        Assert.Null(massive.IsStarted());
    }

    [Theory]
    [InlineData(0, true)]
    [InlineData(255, false)]
    public async Task MassiveInitializationCompletesFromItsCallback(int status, bool succeeds)
    {
        var native = new FakeNative();
        using var massive = new WindowsMassiveService(native);
        var raised = false;
        massive.Initialized += () => raised = true;

        // Initialization stays pending until the native callback fires, and retry is not offered
        // meanwhile.
        var initializing = massive.InitializeAsync("token");
        Assert.False(massive.CanRetryInitialize);
        // Invokes the captured callback. Status 0 completes with success; 255 fails and leaves the
        // service retryable.
        native.Init!((MassiveStatus)status, 0);

        Assert.Equal(succeeds, await initializing);
        Assert.Equal(succeeds, raised);
        Assert.Equal(!succeeds, massive.CanRetryInitialize);
    }

    [Fact]
    public async Task MassiveNativeCallbacksRaiseTheirEvents()
    {
        var native = new FakeNative();
        using var massive = new WindowsMassiveService(native);
        var seen = new List<string>();
        massive.StartedChanged += started => seen.Add($"started {started}");
        massive.AvailabilityChanged += available => seen.Add($"available {available}");
        var initializing = massive.InitializeAsync("token");
        native.Init!(MassiveStatus.OpSuccess, 0);
        await initializing;

        // Each captured callback maps to one event: started and stopped to StartedChanged true and
        // false, available and unavailable to AvailabilityChanged.
        foreach (var callback in new[] { "started", "stopped", "available", "unavailable" })
        {
            // The indexer throws if the service never registered that callback.
            native.Callbacks[callback](0);
        }

        Assert.Equal(["started True", "started False", "available True", "available False"], seen);
    }

    [Theory]
    [InlineData(0, true)]
    [InlineData(4, true)]
    [InlineData(2, false)]
    public void MassiveStartCountsAlreadyStartedAsStarted(int status, bool started)
    {
        // Start reports the native status: 0 and 4 count as started, 2 does not.
        using var massive = new WindowsMassiveService(new FakeNative { StartStatus = (MassiveStatus)status });

        Assert.Equal(started, massive.Start());
    }

    [Theory]
    [InlineData(true, true, "token-1")]
    [InlineData(true, false, null)]
    [InlineData(false, true, null)]
    public async Task SupervisorInitializesOnlyAnEnabledAcknowledgedChoice(bool enabled, bool acknowledged, string? token)
    {
        var native = new FakeNative();
        using var massive = new WindowsMassiveService(native);
        var store = new MassiveSettingsStore(_dir);
        store.Save(new MassiveSettings(enabled, acknowledged, "token-1"));
        using var supervisor = new MassiveSupervisor(massive, store, settings => settings.ApiToken!);

        // Only the enabled and acknowledged case reaches native initialization with its token; in
        // the other cases Token stays null.
        await supervisor.RevalidateAsync("test", TimeSpan.Zero);

        Assert.Equal(token, native.Token);
    }

    [Theory]
    [InlineData("3f2504e0-4f89-11d3-9a0c-0305e82c3301", "start")]
    [InlineData(null, "first_start")]
    public async Task TelemetryStartsWithStartOrFirstStart(string? storedId, string expected)
    {
        var recorder = new Recorder();
        // A stored install id leads to a "start" event, and no stored id leads to "first_start".
        using var telemetry = new SessionTelemetry("1.0.0", new IdStore(storedId), recorder, null, TimeSpan.FromMinutes(1));

        telemetry.Start();

        await Until(() => recorder.Events.Count == 1);
        Assert.Equal([expected], recorder.Events);
    }

    [Fact]
    public async Task TelemetrySendsDueHeartbeatsThenOneExit()
    {
        var now = DateTime.UtcNow;
        var recorder = new Recorder();
        // The clock reads the captured now, so advancing it by HeartbeatInterval makes one
        // heartbeat due.
        using var telemetry = new SessionTelemetry("1.0.0", new IdStore(Guid.NewGuid().ToString()), recorder, () => now, TimeSpan.FromMilliseconds(5));
        telemetry.Start();
        await Until(() => recorder.Events.Count == 1);

        now += SessionTracker.HeartbeatInterval;
        await Until(() => recorder.Events.Count == 2);
        // Two concurrent exit sends must post one exit, and a further interval after exit must
        // bring no more events. The 50 ms delay gives any stray event time to arrive.
        await Task.WhenAll(telemetry.SendExitAsync(), telemetry.SendExitAsync());
        now += SessionTracker.HeartbeatInterval;
        await Task.Delay(50);

        Assert.Equal(["start", "heartbeat", "exit"], recorder.Events);
    }

    [Theory]
    [InlineData(0, DriverRepairOutcome.Succeeded)]
    [InlineData(3010, DriverRepairOutcome.RebootRequired)]
    [InlineData(1641, DriverRepairOutcome.RebootRequired)]
    [InlineData(1603, DriverRepairOutcome.InstallerFailed)]
    public async Task DriverRepairMapsTheInstallerExitCode(int exitCode, DriverRepairOutcome expected)
    {
        // The runner returns the exit code directly: 0 maps to Succeeded, 3010 and 1641 to
        // RebootRequired, and 1603 to InstallerFailed.
        Assert.Equal(expected, await Repair(signed: true, (_, _, _) => Task.FromResult(exitCode)).TryInstallAsync());
    }

    [Fact]
    public async Task DriverRepairReportsDeclinedElevation()
    {
        // The runner throws Win32Exception with native error 1223, which the repair reports as
        // ElevationDeclined.
        var repair = Repair(signed: true, (_, _, _) => throw new Win32Exception(1223));

        Assert.Equal(DriverRepairOutcome.ElevationDeclined, await repair.TryInstallAsync());
    }

    [Fact]
    public async Task DriverRepairNeverRunsAnInstallerNotSignedByThePublisher()
    {
        var ran = false;
        // With the signature check false, the outcome is NotAuthentic and the runner is never
        // called.
        var repair = Repair(signed: false, (_, _, _) => { ran = true; return Task.FromResult(0); });

        Assert.Equal(DriverRepairOutcome.NotAuthentic, await repair.TryInstallAsync());
        Assert.False(ran);
    }

    [Fact]
    public async Task DriverRepairWithoutABundledInstallerIsUnavailable()
    {
        // The only candidate path does not exist. Inspector(true) also requires the file to exist,
        // so nothing can pass.
        var source = new DriverSetupSource([Path.Combine(_dir, "missing.exe")], Path.Combine(_dir, "staging"));
        var repair = new ViGEmBusRepair(source, new Inspector(true), (_, _, _) => Task.FromResult(0));

        Assert.Equal(DriverRepairOutcome.SetupUnavailable, await repair.TryInstallAsync());
    }

    private ViGEmBusRepair Repair(bool signed, Func<string, string, CancellationToken, Task<int>> run)
    {
        // The contents are irrelevant: the inspector fake decides authenticity and the runner
        // never reads the file.
        var installer = Path.Combine(_dir, "setup.exe");
        File.WriteAllText(installer, "installer");
        return new ViGEmBusRepair(new DriverSetupSource([installer], Path.Combine(_dir, "staging")), new Inspector(signed), run);
    }

    private static async Task Until(Func<bool> condition)
    {
        // Gives up after about five seconds without throwing, leaving the caller's assertion to
        // report the failure.
        for (var waited = 0; !condition() && waited < 5000; waited += 10)
        {
            await Task.Delay(10);
        }
    }

    private sealed class Inspector(bool signed) : IAuthenticodeInspector
    {
        /// <summary>
        /// Returns true only when signed is set and the given path exists on disk.
        /// </summary>
        public bool IsSignedBySubject(string filePath, IReadOnlyList<string> subjectFragments) => signed && File.Exists(filePath);
    }

    private sealed class IdStore(string? stored) : IInstallIdStore
    {
        public string? Load() => stored;

        /// <summary>
        /// Always reports success and keeps nothing.
        /// </summary>
        public bool TrySave(string installId) => true;
    }

    /// <summary>Records each posted event's name in arrival order.</summary>
    private sealed class Recorder : HttpMessageHandler
    {
        private readonly List<string> _events = [];

        public List<string> Events
        {
            get
            {
                // Returns a copy taken under the lock, so tests can read it while SendAsync adds
                // events.
                lock (_events) return [.. _events];
            }
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            using var body = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(cancellationToken));
            // Only the first event name of each request body is kept.
            lock (_events) _events.Add(body.RootElement.GetProperty("events")[0].GetProperty("event").GetString()!);
            return new HttpResponseMessage(HttpStatusCode.OK);
        }
    }

    private sealed class FakeNative : IMassiveNativeApi
    {
        public Exception? LoadFailure;
        public MassiveStatus StartStatus;
        public MassiveInitCallback? Init;
        public string? Token;
        public readonly Dictionary<string, MassiveCallback> Callbacks = [];

        /// <summary>
        /// Returns 0 when loading works; throwing the set failure stands for a library that cannot
        /// load.
        /// </summary>
        public nint GetVersionPtr() => LoadFailure is null ? 0 : throw LoadFailure;
        /// <summary>
        /// Captures the token and the init callback, so the test decides when and how
        /// initialization completes.
        /// </summary>
        public void InitWithApiToken(string apiToken, MassiveOptions options, MassiveInitCallback callback, nint userData) => (Token, Init) = (apiToken, callback);
        public MassiveStatus Start() => StartStatus;
        public MassiveStatus Stop() => MassiveStatus.OpSuccess;
        /// <summary>
        /// The tuple assigns the out value, then yields the status.
        /// </summary>
        public MassiveStatus IsStarted(out bool isStarted) => (isStarted = false, MassiveStatus.OpSuccess).Item2;
        public MassiveStatus ShowInstallUI(bool show) => MassiveStatus.OpSuccess;
        public MassiveStatus ShowTrayIcon(bool show) => MassiveStatus.OpSuccess;
        public MassiveStatus HideTaskbarUsage() => MassiveStatus.OpSuccess;
        public MassiveStatus IsTaskbarUsageShown(out bool isShown) => (isShown = false, MassiveStatus.OpSuccess).Item2;
        public void CleanUp() { }
        public MassiveStatus SetStartedViaTaskbarCallback(MassiveCallback callback, nint context) => Keep("started", callback);
        public MassiveStatus SetStoppedViaTaskbarCallback(MassiveCallback callback, nint context) => Keep("stopped", callback);
        public MassiveStatus SetServiceAvailableCallback(MassiveCallback callback, nint context) => Keep("available", callback);
        public MassiveStatus SetServiceUnavailableCallback(MassiveCallback callback, nint context) => Keep("unavailable", callback);

        /// <summary>
        /// Stores each registered callback under a short name that the tests index.
        /// </summary>
        private MassiveStatus Keep(string name, MassiveCallback callback)
        {
            Callbacks[name] = callback;
            return MassiveStatus.OpSuccess;
        }
    }
}
