namespace RalteVik.Companion.Diagnostics;

/// <summary>
/// The companion's log file, shared by every part. Errors also go to standard error. Never throws:
/// before <see cref="Initialize"/>, or when the file cannot be written, lines are dropped.
/// </summary>
public static class CompanionLog
{
    private static readonly object Lock = new();
    private static string? _path;

    /// <summary>The folder "Open log folder" opens, under the user's local application data.</summary>
    public static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalteVik", "logs");

    public static string DefaultPath => Path.Combine(DefaultDirectory, "companion.log");

    public static void Initialize(string path)
    {
        lock (Lock) _path = path;
        Info($"--- RalteVik Companion started (pid {Environment.ProcessId}) ---");
    }

    public static void Info(string message) => Write("INFO ", message);

    public static void Error(string message)
    {
        Write("ERROR", message);
        try
        {
            Console.Error.WriteLine(message);
        }
        catch (IOException)
        {
            // No console (a GUI start): the file has it.
        }
    }

    private static void Write(string level, string message)
    {
        lock (Lock)
        {
            if (_path is null)
            {
                return;
            }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.AppendAllText(_path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{Environment.NewLine}");
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Logging is never a reason to fail.
            }
        }
    }
}
