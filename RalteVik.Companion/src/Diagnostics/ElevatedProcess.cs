using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;

namespace RalteVik.Companion.Diagnostics;

/// <summary>Runs a program elevated, behind one UAC prompt, and waits for its exit code.</summary>
internal static class ElevatedProcess
{
    /// <summary>ERROR_CANCELLED, the Win32 error a declined UAC prompt gives.</summary>
    internal const int Declined = 1223;

    /// <summary>
    /// The program's exit code. Throws <see cref="Win32Exception"/> when it does not start:
    /// <see cref="Declined"/> when the user says no to the prompt.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal static async Task<int> RunAsync(string fileName, string arguments, bool hidden, CancellationToken cancellation)
    {
        using var process = Process.Start(new ProcessStartInfo(fileName, arguments)
        {
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = hidden ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal,
        }) ?? throw new Win32Exception($"{fileName} did not start.");
        await process.WaitForExitAsync(cancellation);
        return process.ExitCode;
    }
}
