/*
 * Posts anonymous session events as JSON to a telemetry endpoint. Each SendAsync call turns one
 * SessionEvent into a Fields dictionary and wraps it in a single-element "events" array. It sends
 * that through one HttpClient that lives as long as the beacon and has a four-second timeout.
 * Rejections and transport failures are written to CompanionLog.Info instead of being thrown, so
 * callers can send without handling errors. Dispose releases the HttpClient, so sends must happen
 * before it.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace RalteVik.Companion.Analytics;

// Best-effort, anonymous telemetry client. Network failures, timeouts and
// cancellations are logged and swallowed. Requests carry no credentials.
public sealed class SessionBeacon : IDisposable
{
    /// <summary>
    /// Values for the JSON "event" field; SessionTracker chooses among them.
    /// </summary>
    public const string StartEvent = "start";
    public const string FirstStartEvent = "first_start";
    public const string HeartbeatEvent = "heartbeat";
    public const string ExitEvent = "exit";

    private const string AppSlug = "gamepad-pro";

    /// <summary>
    /// Not used internally; SendAsync posts to whatever endpoint the caller passes.
    /// </summary>
    public static readonly Uri Endpoint = new("https://telemetry.example/v1/events");

    /// <summary>
    /// Becomes HttpClient.Timeout, so a slow POST ends as a TaskCanceledException that SendAsync
    /// catches.
    /// </summary>
    private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(4);

    private readonly HttpClient _http;

    public SessionBeacon(HttpMessageHandler? handler = null)
    {
        // A supplied handler replaces the default transport; with this constructor, disposing the
        // HttpClient also disposes that handler.
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        _http.Timeout = SendTimeout;

        // No credentials on the request; the per-install id travels in the
        // JSON body. A constant, product-specific user agent only.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("RalteVik-Companion");
    }

    /// <summary>
    /// Only Windows and Linux are named; macOS and every other system report "other".
    /// </summary>
    public static string CurrentOs() =>
        OperatingSystem.IsWindows() ? "windows" :
        OperatingSystem.IsLinux() ? "linux" : "other";

    // The HttpRequestException family and any OperationCanceledException
    // flavour are caught and turned into a logged give-up.
    public async Task SendAsync(Uri endpoint, SessionEvent sessionEvent, CancellationToken cancellation = default)
    {
        // Serialize runs before the try, so an exception from it reaches the caller uncaught.
        using var content = new StringContent(
            Serialize(sessionEvent),
            Encoding.UTF8,
            "application/json");

        try
        {
            using var response = await _http.PostAsync(endpoint, content, cancellation);
            // A non-2xx reply, such as 503, is logged with its number and is not retried or
            // thrown.
            if (!response.IsSuccessStatusCode)
            {
                Diagnostics.CompanionLog.Info(
                    $"Session beacon '{sessionEvent.Name}' rejected: HTTP {(int)response.StatusCode}");
            }
        }
        catch (Exception exception) when (
            exception is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            // The caller's own cancellation also ends up here, so cancelling a send never throws
            // to the caller.
            Diagnostics.CompanionLog.Info(
                $"Session beacon '{sessionEvent.Name}' not delivered: {exception.Message}");
        }
    }

    /// <summary>
    /// Example body:
    /// {"events":[{"app":"gamepad-pro","install_id":…,"event":"heartbeat","version":…,"os":"linux","session_seconds":600}]}.
    /// </summary>
    private static string Serialize(SessionEvent sessionEvent) => JsonSerializer.Serialize(
        new
        {
            events = new[] { Fields(sessionEvent) },
        });

    private static Dictionary<string, object?> Fields(SessionEvent sessionEvent)
    {
        var fields = new Dictionary<string, object?>
        {
            ["app"] = AppSlug,
            ["install_id"] = sessionEvent.InstallId,
            ["event"] = sessionEvent.Name,
            ["version"] = sessionEvent.Version,
            ["os"] = sessionEvent.Os,
        };

        // A null duration, as on start events, leaves the key out entirely instead of sending
        // null.
        if (sessionEvent.SessionSeconds is { } seconds)
        {
            fields["session_seconds"] = seconds;
        }

        return fields;
    }

    public void Dispose() => _http.Dispose();
}
