using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace RalteVik.Companion.Catalog;

/// <summary>
/// Resolves the game catalog for the welcome mat: the editable remote manifest
/// first, the fallback catalog when that fetch fails or yields nothing usable.
/// </summary>
public sealed class GameCatalogLoader : IDisposable
{
    /// <summary>Bounded so a dead network never holds the Companion back.</summary>
    private static readonly TimeSpan FetchTimeout = TimeSpan.FromSeconds(4);

    private readonly HttpClient _http;

    public GameCatalogLoader(HttpMessageHandler? handler = null)
    {
        // A supplied handler replaces the default network stack, and the client's timeout still
        // applies either way.
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        _http.Timeout = FetchTimeout;
    }

    public async Task<IReadOnlyList<GameEntry>> LoadAsync(
        Uri remoteManifest,
        string fallbackJson,
        CancellationToken cancellation = default)
    {
        // A failed fetch returns an empty string, which parses to an empty list, so every failure
        // takes the same path to the fallback.
        var remote = GameManifest.Parse(await FetchAsync(remoteManifest, cancellation));

        // The fallback is used only when no usable card came back; a remote list with even one
        // card wins outright.
        return remote.Count > 0 ? remote : GameManifest.Parse(fallbackJson);
    }

    /// <summary>
    /// Every way a fetch can fail - refused host, timed-out request, revoked
    /// cancel token, an offline network - resolves to the fallback catalog.
    /// </summary>
    private async Task<string> FetchAsync(Uri url, CancellationToken cancellation)
    {
        try
        {
            return await _http.GetStringAsync(url, cancellation);
        }
        catch (Exception exception) when (
            exception is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            return string.Empty;
        }
    }

    public void Dispose() => _http.Dispose();
}
