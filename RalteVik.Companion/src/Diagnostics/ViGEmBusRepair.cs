using System.ComponentModel;
using System.Runtime.Versioning;
using RalteVik.Companion.Updates;

namespace RalteVik.Companion.Diagnostics;

/// <summary>
/// Installs the ViGEmBus driver from the bundled installer: stages it, refuses it unless it is
/// Authenticode-signed by the driver's publisher, and runs it elevated.
/// </summary>
public sealed class ViGEmBusRepair : IDriverRepair
{
    /// <summary>The driver publisher's certificate subject.</summary>
    private static readonly string[] Publisher = ["Nefarius Software Solutions e.U."];

    /// <summary>A progress bar only, and never a restart behind the user's back: 3010 says one is due.</summary>
    private const string InstallerArguments = "/passive /norestart";

    private readonly DriverSetupSource _source;
    private readonly IAuthenticodeInspector _inspector;
    private readonly Func<string, string, CancellationToken, Task<int>> _runElevated;

    /// <summary>Checks the installer with <paramref name="inspector"/> and runs it elevated.</summary>
    [SupportedOSPlatform("windows")]
    public ViGEmBusRepair(DriverSetupSource source, WindowsAuthenticodeInspector inspector)
        : this(source, inspector, (file, arguments, cancellation) => ElevatedProcess.RunAsync(file, arguments, hidden: false, cancellation))
    {
    }

    /// <summary>
    /// <paramref name="runElevated"/> gives the exit code, or throws <see cref="Win32Exception"/> when
    /// the program does not start (1223: elevation declined).
    /// </summary>
    internal ViGEmBusRepair(DriverSetupSource source, IAuthenticodeInspector inspector,
        Func<string, string, CancellationToken, Task<int>> runElevated)
    {
        _source = source;
        _inspector = inspector;
        _runElevated = runElevated;
    }

    /// <summary>Stages, checks and runs the installer; the outcome says which step stopped it.</summary>
    public async Task<DriverRepairOutcome> TryInstallAsync(CancellationToken cancellation = default)
    {
        var installer = _source.Stage();
        if (installer is null)
        {
            return DriverRepairOutcome.SetupUnavailable;
        }

        // Checked on the very copy that runs next; nothing runs an unsigned or foreign installer.
        if (!_inspector.IsSignedBySubject(installer, Publisher))
        {
            CompanionLog.Error($"Driver installer refused: {installer} is not signed by {Publisher[0]}.");
            return DriverRepairOutcome.NotAuthentic;
        }

        int exitCode;
        try
        {
            exitCode = await _runElevated(installer, InstallerArguments, cancellation);
        }
        catch (Win32Exception exception)
        {
            CompanionLog.Info($"Driver installer did not start: {exception.Message}");
            return exception.NativeErrorCode == ElevatedProcess.Declined
                ? DriverRepairOutcome.ElevationDeclined
                : DriverRepairOutcome.InstallerFailed;
        }

        // 3010: done, restart needed; 1641: done, restart started.
        var outcome = exitCode switch
        {
            0 => DriverRepairOutcome.Succeeded,
            3010 or 1641 => DriverRepairOutcome.RebootRequired,
            _ => DriverRepairOutcome.InstallerFailed,
        };
        CompanionLog.Info($"Driver installer exited with {exitCode}: {outcome}.");
        return outcome;
    }
}
