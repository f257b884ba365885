using System.Runtime.Versioning;
using RalteVik.Companion.Diagnostics;

namespace RalteVik.Companion.Updates;

/// <summary>
/// Runs the downloaded Windows installer (Inno Setup) silently over the install, then has the app
/// exit so the installer can replace it. An installer not Authenticode-signed by one of the
/// trusted signers never runs.
/// </summary>
public sealed class WindowsInstallerApplier : IUpdateApplier
{
    private readonly AutoUpdateSettingsStore _settings;
    private readonly Func<string?> _elevationReason;
    private readonly IAuthenticodeInspector _inspector;
    private readonly string[] _signerFragments;
    private readonly IProcessLauncher _launcher;
    private readonly IProcessLauncher _elevatedLauncher;
    private readonly Action _requestExit;
    private readonly string _logDirectory;

    /// <summary>
    /// <paramref name="elevationReason"/> says why the installer must run elevated (machine setup
    /// it completes), or null; the installer writes its log to <paramref name="logDirectory"/>.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public WindowsInstallerApplier(AutoUpdateSettingsStore settings, Func<string?> elevationReason,
        WindowsAuthenticodeInspector inspector, string[] signerFragments, SystemProcessLauncher launcher,
        Action requestExit, string logDirectory)
        : this(settings, elevationReason, inspector, signerFragments, launcher, new SystemProcessLauncher(elevated: true),
            requestExit, logDirectory)
    {
    }

    /// <summary>With any inspector and launchers; <paramref name="elevatedLauncher"/> starts with elevation.</summary>
    internal WindowsInstallerApplier(AutoUpdateSettingsStore settings, Func<string?> elevationReason,
        IAuthenticodeInspector inspector, string[] signerFragments, IProcessLauncher launcher,
        IProcessLauncher elevatedLauncher, Action requestExit, string logDirectory)
    {
        _settings = settings;
        _elevationReason = elevationReason;
        _inspector = inspector;
        _signerFragments = signerFragments;
        _launcher = launcher;
        _elevatedLauncher = elevatedLauncher;
        _requestExit = requestExit;
        _logDirectory = logDirectory;
    }

    /// <summary>
    /// Failed for an installer not signed by a trusted signer, or one that does not start;
    /// otherwise the installer is running and the app exits.
    /// </summary>
    public Task<ApplyResult> ApplyAsync(string verifiedPath, Version version, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        // Checked on the very file that runs next: the release may carry no detached signature, but
        // nothing runs without this one.
        if (!_inspector.IsSignedBySubject(verifiedPath, _signerFragments))
        {
            CompanionLog.Error($"Update v{version} refused: {verifiedPath} is not signed by a trusted signer.");
            return Task.FromResult(ApplyResult.Failed);
        }

        var reason = _elevationReason();
        if (reason is not null)
        {
            CompanionLog.Info($"Update v{version}: the installer runs elevated ({reason}).");
        }

        // Remembered before the installer starts: it may end this process at any moment after.
        var before = _settings.Load();
        _settings.Save(before with { JustUpdatedTo = version });
        var log = Path.Combine(_logDirectory, $"update-{version}.log");
        var arguments = $"/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /LOG=\"{log}\"";
        if (!(reason is null ? _launcher : _elevatedLauncher).Start(verifiedPath, arguments))
        {
            _settings.Save(before);
            return Task.FromResult(ApplyResult.Failed);
        }

        CompanionLog.Info($"Update v{version}: installer started (log {log}); exiting for it.");
        _requestExit();
        return Task.FromResult(ApplyResult.LaunchingInstallerWillExit);
    }
}
