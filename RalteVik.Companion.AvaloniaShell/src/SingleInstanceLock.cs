/*
 * Retries opening an exclusively shared lock file every 250 ms until a deadline. The returned
 * stream is itself the lock and must stay undisposed for as long as the app runs.
 */
namespace RalteVik.Companion.AvaloniaShell;

/// <summary>Single-instance guard without a named mutex: an exclusively opened lock file in a
/// per-user directory, which the operating system releases if the process dies.</summary>
internal static class SingleInstanceLock
{
    /// <param name="wait">How long to keep retrying while a previous instance (for example one
    /// restarting after an update) still holds the lock. Null tries only once.</param>
    public static IDisposable? TryAcquire(TimeSpan? wait = null)
    {
        // With wait null the deadline is the current time, so the loop makes exactly one attempt
        // before returning null.
        DateTime deadline = DateTime.UtcNow + (wait ?? TimeSpan.Zero);
        while (true)
        {
            IDisposable? held = TryAcquireOnce();
            if (held != null) return held;
            if (DateTime.UtcNow >= deadline) return null;
            System.Threading.Thread.Sleep(250);
        }
    }

    private static IDisposable? TryAcquireOnce()
    {
        // XDG_RUNTIME_DIR is preferred, while an unset, blank or nonexistent value falls back to
        // the temp directory.
        string directory = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR") ?? "";
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
            directory = Path.GetTempPath();
        string path = Path.Combine(directory, "raltevik-companion.lock");
        try
        {
            // FileShare.None: exclusive — a second instance's open() fails with EACCES/EAGAIN.
            return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            // Any IOException, including a genuine disk error, is reported as the lock being held.
            return null;
        }
    }
}
