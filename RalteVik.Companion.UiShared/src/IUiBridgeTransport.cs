/*
 * PostJson sends JSON text out, and JsonMessageReceived hands each incoming JSON string to any
 * subscribers.
 */
namespace RalteVik.Companion.UiShared;

/// <summary>
/// JSON message transport between the host and the UI.
/// </summary>
public interface IUiBridgeTransport
{
    void PostJson(string json);

    event Action<string>? JsonMessageReceived;
}
