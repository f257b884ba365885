namespace RalteVik.Companion.Diagnostics;

/// <summary>
/// The driver installer bundled with the program: the first of the given paths that exists,
/// copied into a per-user staging folder to run from there, so a running installer never holds a
/// file in the program folder that an update replaces.
/// </summary>
public sealed class DriverSetupSource
{
    private readonly string[] _installers;
    private readonly string _stagingRoot;

    /// <summary>The installer paths in order of preference, and the folder copies run from.</summary>
    public DriverSetupSource(string[] installers, string stagingRoot)
    {
        _installers = installers;
        _stagingRoot = stagingRoot;
    }

    /// <summary>The staged copy's path, or null when no installer is bundled or it cannot be copied.</summary>
    public string? Stage()
    {
        var installer = _installers.FirstOrDefault(File.Exists);
        if (installer is null)
        {
            CompanionLog.Info("No bundled driver installer: " + string.Join(", ", _installers));
            return null;
        }

        try
        {
            Directory.CreateDirectory(_stagingRoot);
            var staged = Path.Combine(_stagingRoot, Path.GetFileName(installer));
            File.Copy(installer, staged, overwrite: true);
            return staged;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            CompanionLog.Error($"Driver installer not staged: {exception.Message}");
            return null;
        }
    }
}
