/*
 * Defines the shapes of the messages passed between the companion process and its web frontend,
 * each as an immutable record nested in one static class. Every record except PlayerRow carries a
 * fixed, read-only Type string that the frontend uses to tell messages apart. PlayerRow appears
 * only as a list element inside Init and Players, never on its own. Trailing parameters such as
 * HostEndpoint and FixFeature default to null, so callers may leave them out.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RalteVik.Companion.UiShared;

/// <summary>
/// The typed messages exchanged with the UI. Each carries a discriminator
/// "type" property; those type names are the contract shared with the web frontend.
/// </summary>
public static class BridgeMessages
{
    /// <summary>Sent once on load: everything the UI needs to render itself.</summary>
    public sealed record Init(string Version, string Token, string QrPngBase64, IReadOnlyList<PlayerRow> Players, string? HostEndpoint = null)
    {
        /// <summary>
        /// The discriminator is a getter with no backing field, so it is serialized with the
        /// positional properties but takes no part in record equality and cannot be changed by a
        /// with-expression.
        /// </summary>
        public string Type => "init";
    }

    /// <summary>One live player row for the players table.</summary>
    public sealed record PlayerRow(int Slot, string State, string Device, double? LatencyMs, byte? BatteryPercent, bool Charging, int SignalLevel);

    /// <summary>Pushed when the live player list changes.</summary>
    public sealed record Players(IReadOnlyList<PlayerRow> Rows)
    {
        public string Type => "players";

        /// <summary>
        /// Redeclaring the positional Rows property lets the attribute rename its JSON key to
        /// players; the initializer copies the constructor argument in, and without it the property
        /// would stay null.
        /// </summary>
        [JsonPropertyName("players")]
        public IReadOnlyList<PlayerRow> Rows { get; init; } = Rows;
    }

    /// <summary>Pushed when the pairing token refreshes (midnight) or the server moves.</summary>
    public sealed record Pairing(string Token, string QrPngBase64, string? HostEndpoint = null)
    {
        public string Type => "pairing";
    }

    /// <summary>Front-end request: persist / apply the auto-update setting.</summary>
    public sealed record UpdateSettings(bool AutoUpdate)
    {
        public string Type => "updateSettings";
    }

    /// <summary>The Massive SDK's state and whether its notice still needs to be shown.</summary>
    public sealed record MassiveState(bool Supported, bool Configured, bool Enabled, bool NeedsNotice, string SdkVersion)
    {
        public string Type => "massiveState";
    }

    /// <summary>Pushed when the background update check finishes or a manual check is requested.</summary>
    public sealed record UpdateStatus(string State, string Version)
    {
        public string Type => "updateStatus";
    }

    /// <summary>Pushed after the listener self-check runs.</summary>
    public sealed record ListenerStatus(string? Diagnosis, bool Fixable, string? FixFeature = null)
    {
        public string Type => "listenerStatus";
    }

    /// <summary>Pushed from the listener's own counters by the pool poller — no
    /// self-check run. LocalAddresses/PhonesHearingUs are "host:port"-style
    /// endpoint lists, or null when unknown/unset (this host cannot see that).</summary>
    public sealed record ListenerStats(long Datagrams, int Port, string LastSource, string LastAtUtc,
        string? LocalAddresses, string? PhonesHearingUs)
    {
        /// <summary>
        /// LastAtUtc travels as a preformatted string rather than a DateTime, so its format is
        /// fixed by whoever builds the message.
        /// </summary>
        public string Type => "listenerStats";
    }

    /// <summary>Pushed with the catalog, pruned to its ids, and again after each
    /// recorded launch of a catalog game.</summary>
    public sealed record RecentGames(IReadOnlyList<string> Ids)
    {
        public string Type => "recentGames";
    }

    /// <summary>Pushed once the page is ready and the catalog (the remote
    /// manifest, else the embedded fallback) has loaded.</summary>
    public sealed record Games(IReadOnlyList<RalteVik.Companion.Catalog.GameEntry> Entries)
    {
        public string Type => "games";

        /// <summary>
        /// Same pattern as Players: the C# name stays Entries while the JSON key becomes games,
        /// matching the message's own type name.
        /// </summary>
        [JsonPropertyName("games")]
        public IReadOnlyList<RalteVik.Companion.Catalog.GameEntry> Entries { get; init; } = Entries;
    }
}
