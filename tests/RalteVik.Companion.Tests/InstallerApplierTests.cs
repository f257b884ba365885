using RalteVik.Companion.Updates;
using Xunit;

namespace RalteVik.Companion.Tests;

public sealed class InstallerApplierTests : IDisposable
{
    private static readonly Version V2 = new(2, 0, 0);
    private readonly string _dir = Directory.CreateTempSubdirectory("raltevik-apply-").FullName;
    private readonly List<string> _runs = [];
    private int _exits;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private AutoUpdateSettingsStore Settings => new(_dir);

    [Theory]
    [InlineData("Someone Else Ltd")]
    [InlineData(null)]
    public async Task AnInstallerNotSignedByATrustedSignerNeverRuns(string? signer)
    {
        var result = await Applier(signer, starts: true, reason: null).ApplyAsync("setup.exe", V2, default);

        Assert.Equal(ApplyResult.Failed, result);
        Assert.Empty(_runs);
        Assert.Equal(0, _exits);
        Assert.Null(Settings.Load().JustUpdatedTo);
    }

    [Theory]
    [InlineData(null, "plain")]
    [InlineData("ViGEmBus driver missing", "elevated")]
    public async Task ASignedInstallerIsRememberedRunSilentlyAndTheAppExits(string? reason, string launcher)
    {
        var result = await Applier("CN=Trusted Signer", starts: true, reason).ApplyAsync("setup.exe", V2, default);

        Assert.Equal(ApplyResult.LaunchingInstallerWillExit, result);
        var run = Assert.Single(_runs);
        Assert.StartsWith($"{launcher} setup.exe /VERYSILENT /SUPPRESSMSGBOXES /NORESTART /LOG=", run);
        Assert.Contains(Path.Combine(_dir, "update-2.0.0.log"), run);
        // Remembered before the installer started, as it may end the app at once.
        Assert.EndsWith("remembered 2.0.0", run);
        Assert.Equal(1, _exits);
    }

    [Fact]
    public async Task AnInstallerThatDoesNotStartFailsAndLeavesNothingRemembered()
    {
        var result = await Applier("CN=Trusted Signer", starts: false, reason: null).ApplyAsync("setup.exe", V2, default);

        Assert.Equal(ApplyResult.Failed, result);
        Assert.Equal(0, _exits);
        Assert.Null(Settings.Load().JustUpdatedTo);
    }

    private WindowsInstallerApplier Applier(string? signer, bool starts, string? reason) =>
        new(Settings, () => reason, new Inspector(signer), ["Trusted Signer"],
            new Launcher(this, "plain", starts), new Launcher(this, "elevated", starts), () => _exits++, _dir);

    private sealed class Inspector(string? signer) : IAuthenticodeInspector
    {
        public bool IsSignedBySubject(string filePath, IReadOnlyList<string> subjectFragments) =>
            signer is not null && subjectFragments.Any(signer.Contains);
    }

    /// <summary>Records each start with what the settings held at that moment.</summary>
    private sealed class Launcher(InstallerApplierTests test, string kind, bool starts) : IProcessLauncher
    {
        public bool Start(string fileName, string arguments)
        {
            test._runs.Add($"{kind} {fileName} {arguments} remembered {test.Settings.Load().JustUpdatedTo}");
            return starts;
        }
    }
}
