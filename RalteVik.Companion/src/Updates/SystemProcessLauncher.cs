using System.ComponentModel;
using System.Diagnostics;
using RalteVik.Companion.Diagnostics;

namespace RalteVik.Companion.Updates;

/// <summary>Starts a program through the shell, elevated if asked, and does not wait for it.</summary>
/// <param name="elevated">Start behind a UAC prompt (the "runas" verb).</param>
public sealed class SystemProcessLauncher(bool elevated = false) : IProcessLauncher
{
    /// <summary>False, logged, when the program cannot be started (missing, refused, declined).</summary>
    public bool Start(string fileName, string arguments)
    {
        try
        {
            // Through the shell, so a program whose manifest asks for elevation gets its UAC
            // prompt instead of failing with "elevation required".
            using var process = Process.Start(new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = true,
                Verb = elevated ? "runas" : "",
            });
            return process is not null;
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        {
            CompanionLog.Error($"Could not start {fileName}: {exception.Message}");
            return false;
        }
    }
}
