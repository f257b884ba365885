using RalteVik.Companion.Diagnostics;

namespace RalteVik.Companion.Pairing;

/// <summary>
/// Keeps the pairing token in a file beside the other config files, so a phone paired once
/// pairs again after a restart.
/// </summary>
public sealed class FileTokenStore : ITokenStore
{
    private readonly string _path;

    public FileTokenStore() : this(ConfigDirectory.Default())
    {
    }

    public FileTokenStore(string directory)
    {
        _path = Path.Combine(directory, "pairing-token");
    }

    public PairingToken Load() =>
        Read() ?? throw new InvalidOperationException($"No pairing token is stored in {_path}.");

    public void Save(PairingToken token)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, token.Value);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // An unsaved token only costs the phones a re-scan after the next start.
            CompanionLog.Info("Pairing token not persisted: " + exception.Message);
        }
    }

    public PairingToken GetOrCreate()
    {
        if (Read() is { } stored)
        {
            return stored;
        }
        var token = PairingToken.Generate();
        Save(token);
        return token;
    }

    // A missing, blank or unreadable file counts as no token.
    private PairingToken? Read()
    {
        try
        {
            var text = File.Exists(_path) ? File.ReadAllText(_path) : null;
            return string.IsNullOrWhiteSpace(text) ? null : PairingToken.FromValue(text);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            CompanionLog.Info("Pairing token unreadable, making a new one: " + exception.Message);
            return null;
        }
    }
}
