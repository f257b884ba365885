/*
 * Turns raw JSON strings from the page into typed .NET events, and serializes outgoing objects
 * back to JSON. Each incoming message is parsed once and switched on its string "type" property. A
 * small handler then checks the payload before raising its event, so subscribers never see a
 * malformed value. Events fire synchronously on whatever thread the transport raises
 * JsonMessageReceived. Outgoing messages go through Post, which uses the shared web-default
 * serializer options.
 */
using System.Text.Json;

namespace RalteVik.Companion.UiShared;

/// <summary>
/// Shell-agnostic IPC: JSON messages in both directions between the embedded page and the
/// shell's host object. Shells only supply the two strings-in/strings-out ends of the transport.
/// </summary>
public sealed class UiBridge
{
    // Page → PC. Unknown types / malformed bodies are ignored.
    private readonly IUiBridgeTransport _transport;

    public UiBridge(IUiBridgeTransport transport)
    {
        _transport = transport;
        // Subscribing in the constructor means messages are handled from the moment the bridge
        // exists. Any message that arrives before a handler is attached to the matching event is
        // lost.
        _transport.JsonMessageReceived += OnJsonMessageReceived;
    }

    public event Action? Ready;
    public event Action? CopyTokenRequested;
    public event Action? DisconnectRequested;
    public event Action<int>? DisconnectPlayerRequested;
    public event Action<string>? OpenUrlRequested;
    public event Action<string>? GameLaunchedReported;
    public event Action<string>? GameOverlayOpened;
    public event Action? GameOverlayClosed;
    public event Action? FixFirewallRequested;
    public event Action? InstallDriverRequested;
    public event Action<bool>? AutoUpdateToggled;
    public event Action<bool>? MassiveToggled;
    public event Action<bool>? MassiveNoticeAcknowledged;
    /// <summary>
    /// The keyboard-mode switch: raised with the requested state when the page toggles it.
    /// </summary>
    public event Action<bool>? KeyboardModeToggled;

    /// <summary>
    /// Serializes <paramref name="message"/> with web defaults and sends it page-ward.
    /// </summary>
    public void Post(object message) => _transport.PostJson(JsonSerializer.Serialize(message, Options));

    private void OnJsonMessageReceived(string json)
    {
        JsonElement message;
        try
        {
            // Text that is not valid JSON throws JsonException and is dropped below without a
            // response.
            message = JsonDocument.Parse(json).RootElement;
        }
        catch (JsonException)
        {
            return;
        }

        // A missing or non-string "type" gives null, which matches no case, so the message is
        // ignored.
        switch (GetString(message, "type"))
        {
            case "ready":
                Ready?.Invoke();
                break;
            case "copyToken":
                CopyTokenRequested?.Invoke();
                break;
            case "disconnect":
                DisconnectRequested?.Invoke();
                break;
            case "disconnectPlayer":
                HandleDisconnectPlayer(message);
                break;
            case "openUrl":
                HandleOpenUrl(GetString(message, "url"));
                break;
            case "gameLaunched":
                HandleGameLaunched(GetString(message, "id"));
                break;
            case "gameOverlayOpened":
                HandleGameOverlayOpened(GetString(message, "id"));
                break;
            case "gameOverlayClosed":
                GameOverlayClosed?.Invoke();
                break;
            case "fixFirewall":
                FixFirewallRequested?.Invoke();
                break;
            case "installDriver":
                InstallDriverRequested?.Invoke();
                break;
            case "setAutoUpdate":
                HandleSetAutoUpdate(message);
                break;
            case "setMassive":
                HandleSetMassive(message);
                break;
            case "massiveNoticeAck":
                HandleMassiveNoticeAck(message);
                break;
            case "setKeyboardMode":
                HandleSetKeyboardMode(message);
                break;
        }
    }

    private void HandleSetAutoUpdate(JsonElement message)
    {
        if (TryReadBoolean(message, "enabled", out bool enabled))
            AutoUpdateToggled?.Invoke(enabled);
    }

    private void HandleSetMassive(JsonElement message)
    {
        if (TryReadBoolean(message, "enabled", out bool enabled))
            MassiveToggled?.Invoke(enabled);
    }

    private void HandleMassiveNoticeAck(JsonElement message)
    {
        // The consent notice's response: keep vs undo.
        if (TryReadBoolean(message, "keep", out bool keep))
            MassiveNoticeAcknowledged?.Invoke(keep);
    }

    private void HandleSetKeyboardMode(JsonElement message)
    {
        if (TryReadBoolean(message, "enabled", out bool enabled))
            KeyboardModeToggled?.Invoke(enabled);
    }

    /// <summary>
    /// All four boolean messages share this strict reader. The string "true" or the number 1 is
    /// rejected, and the event does not fire at all instead of firing with false.
    /// </summary>
    private static bool TryReadBoolean(JsonElement message, string property, out bool value)
    {
        value = false;
        if (message.ValueKind != JsonValueKind.Object || !message.TryGetProperty(property, out JsonElement el) ||
            el.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            return false;
        }
        value = el.GetBoolean();
        return true;
    }

    private void HandleGameLaunched(string? id)
    {
        // An empty or whitespace-only id is treated as absent, so subscribers always get a usable
        // id.
        if (string.IsNullOrWhiteSpace(id))
            return;
        GameLaunchedReported?.Invoke(id);
    }

    private void HandleGameOverlayOpened(string? id)
    {
        if (string.IsNullOrWhiteSpace(id))
            return;
        GameOverlayOpened?.Invoke(id);
    }

    private void HandleDisconnectPlayer(JsonElement message)
    {
        // Strict-typed like TryReadBoolean: a non-numeric or loose value reports nothing rather than
        // coercing toward a wrong slot; range validation is left to the subscriber.
        if (message.ValueKind != JsonValueKind.Object ||
            !message.TryGetProperty("slot", out JsonElement el) ||
            el.ValueKind != JsonValueKind.Number ||
            !el.TryGetInt32(out int slot))
        {
            return;
        }
        DisconnectPlayerRequested?.Invoke(slot);
    }

    // http(s) only: page-supplied URLs with any other scheme are dropped.
    private void HandleOpenUrl(string? url)
    {
        // Null, relative paths such as "/help" and unparsable text fail here.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
            return;
        if (uri.Scheme is not ("http" or "https"))
            return;
        // The parsed Uri's canonical string is forwarded, not the raw page text.
        OpenUrlRequested?.Invoke(uri.ToString());
    }

    private static string? GetString(JsonElement element, string property)
    {
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty(property, out JsonElement prop) ||
            prop.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return prop.GetString();
    }

    /// <summary>
    /// Web defaults give camelCase property names when writing. This static field is set before the
    /// first Post, because static initializers run before any use of the type's static members.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
}
