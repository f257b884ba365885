using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using RalteVik.Companion.Diagnostics;

namespace RalteVik.Companion.Updates;

/// <summary>
/// Replaces the running AppImage in place (temp write + fsync + chmod
/// + rename, in its own directory) and reports
/// <see cref="ApplyResult.AppliedAwaitingRestart"/> — the next start runs
/// the new build. A missing or unset AppImage path, or a directory that
/// isn't writable, gives <see cref="ApplyResult.NotifyOnly"/>; an I/O
/// failure while replacing gives <see cref="ApplyResult.Failed"/>.
/// </summary>
public sealed class AppImageApplier : IUpdateApplier
{
    private readonly string? _appImagePath;

    public AppImageApplier(string? appImagePath) => _appImagePath = appImagePath;

    public Task<ApplyResult> ApplyAsync(string verifiedPath, Version version, CancellationToken cancellation)
    {
        // Any one of these conditions downgrades to a notify-only result, so the caller never gets
        // an exception for a read-only or missing install.
        if (_appImagePath is null || !File.Exists(_appImagePath) || !DirectoryIsWritable(Path.GetDirectoryName(_appImagePath)))
        {
            return Task.FromResult(ApplyResult.NotifyOnly);
        }

        try
        {
            // Sibling (same filesystem, same directory) so the final rename is
            // an atomic replace, never a cross-device copy.
            var staged = _appImagePath + ".new";
            // The overwrite flag replaces a leftover .new from an interrupted run.
            File.Copy(verifiedPath, staged, overwrite: true);
            using (var fs = File.Open(staged, FileMode.Open, FileAccess.ReadWrite))
            {
                // Data is flushed to disk before the rename so a crash cannot leave the final name
                // pointing at an unwritten file.
                fs.Flush(flushToDisk: true);
            }

            if (!OperatingSystem.IsWindows())
            {
                // Execute bits are added to whatever mode the copy has; without them the replaced
                // AppImage would not launch.
                File.SetUnixFileMode(
                    staged,
                    File.GetUnixFileMode(staged)
                    | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
            }

            // The running process keeps its open copy, so the new build only takes effect on the
            // next start.
            File.Move(staged, _appImagePath, overwrite: true);

            CompanionLog.Info($"AppImage updated in place to v{version}; runs on next start.");
            return Task.FromResult(ApplyResult.AppliedAwaitingRestart);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            CompanionLog.Info($"AppImage self-update failed: {e.Message}");
            return Task.FromResult(ApplyResult.Failed);
        }
    }

    /// <summary>
    /// Removes a leftover staging file (<c>&lt;AppImage&gt;.new</c>) from an
    /// interrupted update. Safe before any staging: a fresh swap overwrites it
    /// anyway. I/O and permission errors are only logged.
    /// </summary>
    public static void CleanupStaleSwap(string? appImagePath)
    {
        if (appImagePath is null)
        {
            return;
        }
        try
        {
            var staleSwap = appImagePath + ".new";
            if (File.Exists(staleSwap))
            {
                File.Delete(staleSwap);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            CompanionLog.Info($"Stale AppImage swap not cleaned: {e.Message}");
        }
    }

    private static bool DirectoryIsWritable(string? directory)
    {
        try
        {
            // A unique name avoids a clash with other files or concurrent probes. A null directory
            // leads to an exception that is not caught here.
            var probe = Path.Combine(directory!, $".raltevik-write-probe-{Guid.NewGuid():N}");
            File.WriteAllBytes(probe, []);
            File.Delete(probe);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
