using System.Text.Json.Serialization;

namespace RalteVik.Companion.Catalog;

/// <summary>
/// One game card on the Companion's welcome mat. The same record is the wire shape
/// of the editable remote manifest: source field names travel unchanged, so a
/// catalog edit can never silently drop a field on the way in.
/// </summary>
public sealed record GameEntry(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("genre")] string Genre,
    [property: JsonPropertyName("desc")] string Desc,
    [property: JsonPropertyName("artUrl")] string ArtUrl,
    [property: JsonPropertyName("installed")] bool Installed,
    [property: JsonPropertyName("ctaLabel")] string CtaLabel,
    [property: JsonPropertyName("ctaUrl")] string CtaUrl,
    // The playable URL the card hands off once the console is on; optional, so
    // a manifest without it still parses.
    [property: JsonPropertyName("playUrl")] string? PlayUrl = null);
