using System.Net.Http.Json;
using System.Text.Json;

namespace RalteVik.Companion.Updates;

/// <summary>Asks the releases repository's latest-release API whether a newer build is out.</summary>
public sealed class UpdateChecker
{
    /// <summary>The latest release of the repository that also serves the games manifest.</summary>
    public static readonly Uri LatestReleaseApi =
        new("https://api.github.com/repos/JalleTec/raltevik-releases/releases/latest");

    // tag_name, browser_download_url: the API's field names.
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    private static readonly HttpClient Http = CreateClient();

    /// <summary>
    /// The release at <paramref name="api"/> when its tag is newer than <paramref name="current"/>
    /// and it has an asset passing <paramref name="assetFilter"/>; otherwise null. Network and
    /// format errors are thrown to the caller.
    /// </summary>
    public async Task<AvailableUpdate?> CheckAsync(
        Uri api, Func<string, bool> assetFilter, Version current, CancellationToken cancellation)
    {
        var release = await Http.GetFromJsonAsync<Release>(api, Json, cancellation)
            ?? throw new JsonException("The release answer is empty.");
        var version = VersionText.NumericPrefix(release.TagName ?? "");
        var assets = release.Assets ?? [];
        var asset = assets.FirstOrDefault(a => assetFilter(a.Name));
        if (VersionText.Padded(version) <= VersionText.Padded(current) || asset is null)
        {
            return null;
        }
        var signature = assets.FirstOrDefault(a => a.Name == asset.Name + ".sig");
        return new AvailableUpdate(version, asset.Name, new Uri(asset.BrowserDownloadUrl),
            signature is null ? null : new Uri(signature.BrowserDownloadUrl));
    }

    /// <summary>The client both the check and the downloader use: GitHub refuses requests without a User-Agent.</summary>
    internal static HttpClient CreateClient(TimeSpan? timeout = null)
    {
        var client = new HttpClient { Timeout = timeout ?? TimeSpan.FromSeconds(30) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("RalteVik-Companion");
        return client;
    }

    private sealed record Release(string? TagName, Asset[]? Assets);

    private sealed record Asset(string Name, string BrowserDownloadUrl);
}
