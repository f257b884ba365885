/*
 * Tests AutoUpdateService end to end against a local HttpListener that serves a release
 * description, a build and its signature. The installed AppImage is a file in a per-test temporary
 * folder. Each run is observed through its StateChanged sequence until it reaches Idle, Failed or
 * ReadyToRestart. Builds are signed with a per-test RSA key whose public half goes to the
 * downloader's verifier, so a signature from any other key must be refused. ConnectedIdleGate
 * timing and VersionText parsing are tested directly.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using RalteVik.Companion.Updates;
using Xunit;

namespace RalteVik.Companion.Tests;

public sealed class UpdateTests : IDisposable
{
    private const string Asset = "RalteVik-1.2.0-x86_64.AppImage";
    /// <summary>
    /// The served build: it is signed, downloaded and compared with the AppImage after the swap.
    /// </summary>
    private static readonly byte[] NewBuild = Encoding.UTF8.GetBytes("#!/bin/sh\necho 1.2.0\n");

    private readonly string _dir = Directory.CreateTempSubdirectory("raltevik-update-").FullName;
    /// <summary>
    /// Signs the served build. Runner hands its public key, in PEM form, to the verifier.
    /// </summary>
    private readonly RSA _releaseKey = RSA.Create(2048);
    private readonly string _appImage;

    public UpdateTests()
    {
        _appImage = Path.Combine(_dir, "RalteVik.AppImage");
        // These contents must survive any refused or skipped update.
        File.WriteAllText(_appImage, "old build");
    }

    public void Dispose()
    {
        _releaseKey.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task NewerRelease_IsReported_Downloaded_Verified_AndSwapsTheAppImage()
    {
        // Signed with the release key, so verification passes and the swap goes ahead.
        using var server = new ReleaseServer(_releaseKey.SignData(NewBuild, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        var run = Run(server.Api);
        var pauses = 0;

        // The pause callback is counted; a successful apply calls it exactly once.
        var states = await run.UntilDone(pausePairing: () => { pauses++; return new Pause(); });

        // Tag "v1.2.0" parses as 1.2.0, which is newer than the default current 1.0.0, so it is
        // reported.
        Assert.Equal([new Version(1, 2, 0)], run.Available);
        Assert.Equal(
            [UpdateState.Checking, UpdateState.Downloading, UpdateState.PendingApply, UpdateState.ReadyToRestart],
            states);
        Assert.Equal(NewBuild, File.ReadAllBytes(_appImage));
        Assert.Equal(1, pauses);
        // The next start, now 1.2.0, reports the update once.
        using var next = Run(server.Api, current: new Version(1, 2, 0)).Build(() => new Pause());
        Assert.Equal(new Version(1, 2, 0), next.ConsumeJustUpdated());
        Assert.Null(next.ConsumeJustUpdated());
    }

    [Fact]
    public async Task WrongSignature_IsRefused_AndNothingIsReplaced()
    {
        using var otherKey = RSA.Create(2048);
        // Signed with an unrelated key, so the check fails after the download.
        using var server = new ReleaseServer(otherKey.SignData(NewBuild, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

        var states = await Run(server.Api).UntilDone();

        Assert.Equal([UpdateState.Checking, UpdateState.Downloading, UpdateState.Failed], states);
        Assert.Equal("old build", File.ReadAllText(_appImage));
        // GetFiles would throw on a missing folder, so the staging folder exists but must hold no
        // leftover download.
        Assert.Empty(Directory.GetFiles(Path.Combine(_dir, "staging")));
    }

    [Fact]
    public async Task AutoUpdateOff_OnlyReportsTheRelease()
    {
        using var server = new ReleaseServer(_releaseKey.SignData(NewBuild, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        // Saved before the service is built, so the service reads auto-update as off.
        new AutoUpdateSettingsStore(_dir).Save(new AutoUpdateSettings(Enabled: false));
        var run = Run(server.Api);

        var states = await run.UntilDone();

        Assert.Equal([new Version(1, 2, 0)], run.Available);
        Assert.Equal([UpdateState.Checking, UpdateState.Idle], states);
        Assert.Equal("old build", File.ReadAllText(_appImage));
        // Only the release description was fetched; no asset was requested.
        Assert.Equal(["/latest"], server.Requested);
    }

    [Fact]
    public async Task NoServer_TheCheckFailsQuietly()
    {
        // Nothing listens on a port that was just freed, so the request fails and the run ends
        // Idle rather than Failed.
        var run = Run(new Uri($"http://127.0.0.1:{FreePort()}/latest"));

        var states = await run.UntilDone();

        Assert.Empty(run.Available);
        Assert.Equal([UpdateState.Checking, UpdateState.Idle], states);
    }

    [Fact]
    public void Gate_OpensOnlyAfterIdleWithNoPhoneConnected()
    {
        // The clock lambda reads this variable, so reassigning it moves the gate's time.
        var now = new DateTime(2025, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        using var gate = new ConnectedIdleGate(TimeSpan.FromMinutes(10), () => now);

        // Idle time counts from construction while no phone is connected: the gate is closed at 0
        // minutes and open at 10.
        Assert.False(gate.CanApplyNow);
        now = now.AddMinutes(10);
        Assert.True(gate.CanApplyNow);

        // A connected phone keeps the gate closed however much time passes.
        gate.ReportConnections(1);
        now = now.AddHours(1);
        Assert.False(gate.CanApplyNow);

        // The wait starts again when the last phone leaves; a repeated 0 does not restart it.
        gate.ReportConnections(0);
        now = now.AddMinutes(9);
        gate.ReportConnections(0);
        Assert.False(gate.CanApplyNow);
        now = now.AddMinutes(1);
        Assert.True(gate.CanApplyNow);
    }

    [Fact]
    public async Task Gate_FiresBecameIdle_OnlyOnceNoPhoneIsLeft()
    {
        // Uses the real clock with a 100 ms idle time.
        using var gate = new ConnectedIdleGate(TimeSpan.FromMilliseconds(100));
        var idle = new TaskCompletionSource();
        gate.BecameIdle += () => idle.TrySetResult();
        gate.ReportConnections(1);

        // 300 ms with a phone connected exceeds the idle time, yet the event must not fire.
        await Task.Delay(300);
        Assert.False(idle.Task.IsCompleted);

        gate.ReportConnections(0);
        // Once the last phone leaves, the event must arrive within the five-second bound.
        await idle.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.True(gate.CanApplyNow);
    }

    /// <summary>
    /// Traces: build metadata and pre-release suffixes are dropped, a leading v is skipped, a
    /// single number becomes n.0, more than four parts are cut to four, and text with no leading
    /// digits gives 0.0.
    /// </summary>
    [Theory]
    [InlineData("1.4.2+abc", "1.4.2")]
    [InlineData("v1.2.0", "1.2.0")]
    [InlineData("1.4.2-beta.1", "1.4.2")]
    [InlineData("7", "7.0")]
    [InlineData("1.2.3.4.5", "1.2.3.4")]
    [InlineData("nightly", "0.0")]
    [InlineData("", "0.0")]
    public void VersionText_TakesTheLeadingDottedNumber(string text, string expected)
        => Assert.Equal(Version.Parse(expected), VersionText.NumericPrefix(text));

    /// <summary>
    /// The current version defaults to 1.0.0, which is older than the served 1.2.0.
    /// </summary>
    private Runner Run(Uri api, Version? current = null) => new(this, api, current ?? new Version(1, 0, 0));

    private static int FreePort()
    {
        // A TCP listener on port 0 is given a free port, which is released before the HTTP server
        // or the no-server test uses it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>Builds a service on the test's folder and records what it reports.</summary>
    private sealed class Runner(UpdateTests test, Uri api, Version current)
    {
        public ConcurrentQueue<Version> Available { get; } = new();

        public AutoUpdateService Build(Func<IDisposable> pausePairing)
        {
            var verifier = new RsaSignatureVerifier(test._releaseKey.ExportSubjectPublicKeyInfoPem());
            return new AutoUpdateService(
                new UpdateChecker(), api, name => name.EndsWith("-x86_64.AppImage"),
                new HttpUpdateDownloader(Path.Combine(test._dir, "staging"), verifier, requireSignature: true),
                new AppImageApplier(test._appImage), new AutoUpdateSettingsStore(test._dir),
                new ConnectedIdleGate(TimeSpan.Zero), current, pausePairing);
        }

        /// <summary>Runs one check to its end state and returns the states seen.</summary>
        public async Task<UpdateState[]> UntilDone(Func<IDisposable>? pausePairing = null)
        {
            var states = new ConcurrentQueue<UpdateState>();
            var done = new TaskCompletionSource();
            using var service = Build(pausePairing ?? (() => new Pause()));
            service.UpdateAvailable += Available.Enqueue;
            service.StateChanged += (state, _) =>
            {
                states.Enqueue(state);
                // Every state is recorded, and any of the three end states completes the wait.
                if (state is UpdateState.Idle or UpdateState.Failed or UpdateState.ReadyToRestart) done.TrySetResult();
            };
            // With an hour between checks, the run sees only the first check.
            service.Start(TimeSpan.FromHours(1));
            // WaitAsync throws TimeoutException if no end state arrives within 20 seconds.
            await done.Task.WaitAsync(TimeSpan.FromSeconds(20));
            return states.ToArray();
        }
    }

    private sealed class Pause : IDisposable
    {
        public void Dispose()
        {
        }
    }

    /// <summary>The latest-release API and its assets on a local HTTP port.</summary>
    private sealed class ReleaseServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly Dictionary<string, byte[]> _files;

        public ReleaseServer(byte[] signature)
        {
            var port = FreePort();
            var root = $"http://127.0.0.1:{port}";
            // Routes: /latest describes the arm64 and x86_64 builds plus a signature. The arm64
            // URL points to /wrong, which is not served and so gets a 404.
            _files = new()
            {
                ["/latest"] = Encoding.UTF8.GetBytes($$"""
                    {"tag_name": "v1.2.0", "assets": [
                      {"name": "RalteVik-1.2.0-arm64.AppImage", "browser_download_url": "{{root}}/wrong"},
                      {"name": "{{Asset}}", "browser_download_url": "{{root}}/dl/{{Asset}}"},
                      {"name": "{{Asset}}.sig", "browser_download_url": "{{root}}/dl/{{Asset}}.sig"}]}
                    """),
                [$"/dl/{Asset}"] = NewBuild,
                [$"/dl/{Asset}.sig"] = signature,
            };
            Api = new Uri($"{root}/latest");
            _listener.Prefixes.Add($"{root}/");
            _listener.Start();
            // Serving runs in the background until Dispose closes the listener.
            _ = Task.Run(ServeAsync);
        }

        public Uri Api { get; }

        public ConcurrentQueue<string> Requested { get; } = new();

        public void Dispose() => _listener.Close();

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception e) when (e is HttpListenerException or ObjectDisposedException)
                {
                    return;
                }
                var path = context.Request.Url!.AbsolutePath;
                // Every path is recorded, served or not, so tests can check exactly what was
                // fetched.
                Requested.Enqueue(path);
                if (_files.TryGetValue(path, out var body))
                {
                    await context.Response.OutputStream.WriteAsync(body);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }
    }
}
