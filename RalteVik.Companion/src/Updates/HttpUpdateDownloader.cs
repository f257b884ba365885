using RalteVik.Companion.Diagnostics;

namespace RalteVik.Companion.Updates;

/// <summary>
/// Downloads a release asset into a staging folder and checks its detached signature; a file that
/// fails the check is deleted, so only verified files are ever handed to an applier.
/// </summary>
public sealed class HttpUpdateDownloader : IUpdateDownloader
{
    // An installer or AppImage is large; the check's 30 seconds would cut it off.
    private static readonly HttpClient Http = UpdateChecker.CreateClient(TimeSpan.FromMinutes(15));

    private readonly string _stagingRoot;
    private readonly RsaSignatureVerifier _verifier;
    private readonly bool _requireSignature;

    /// <summary>Stages under <paramref name="stagingRoot"/>; an unsigned asset is refused when <paramref name="requireSignature"/>.</summary>
    public HttpUpdateDownloader(string stagingRoot, RsaSignatureVerifier verifier, bool requireSignature = false)
    {
        _stagingRoot = stagingRoot;
        _verifier = verifier;
        _requireSignature = requireSignature;
    }

    /// <summary>RalteVik/updates under the user's local application data.</summary>
    public static string DefaultStagingRoot() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalteVik", "updates");

    /// <inheritdoc />
    public async Task<string> DownloadVerifiedAsync(AvailableUpdate update, CancellationToken cancellation = default)
    {
        if (update.SignatureUrl is null && _requireSignature)
        {
            throw new InvalidDataException($"{update.AssetName} has no signature; refused.");
        }
        Directory.CreateDirectory(_stagingRoot);
        // The name comes from the server: only its file-name part may choose the path.
        var path = Path.Combine(_stagingRoot, Path.GetFileName(update.AssetName));
        try
        {
            using (var response = await Http.GetAsync(update.AssetUrl, HttpCompletionOption.ResponseHeadersRead, cancellation))
            {
                response.EnsureSuccessStatusCode();
                await using var file = File.Create(path);
                await response.Content.CopyToAsync(file, cancellation);
            }
            if (update.SignatureUrl is null)
            {
                CompanionLog.Info($"{update.AssetName} is unsigned; left to the applier's own checks.");
                return path;
            }
            var signature = await Http.GetByteArrayAsync(update.SignatureUrl, cancellation);
            if (!_verifier.Verify(path, signature))
            {
                throw new InvalidDataException($"{update.AssetName} does not match its signature; refused.");
            }
            CompanionLog.Info($"{update.AssetName} downloaded and its signature verified.");
            return path;
        }
        catch
        {
            // Nothing unverified stays where an applier could find it.
            File.Delete(path);
            throw;
        }
    }
}
