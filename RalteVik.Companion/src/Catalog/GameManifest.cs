using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalteVik.Companion.Catalog;

/// <summary>
/// The game catalog's single wire format, shared by the vendored copy the welcome
/// mat ships and by an editable remote manifest fetched over it. This module owns
/// the one tolerant parse both sources go through.
/// </summary>
public static class GameManifest
{
    /// <summary>Property names match case-insensitively.</summary>
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Every game entry in a manifest, loosely coupled to the field set: a card
    /// with no id, title, art or destination is skipped; a field that is present
    /// but wrongly typed (installed: 1, or a non-string id) fails that card's
    /// parse and drops it too. A document that is not a manifest parses to an
    /// empty list.
    /// </summary>
    public static IReadOnlyList<GameEntry> Parse(string json)
    {
        ManifestFile? document;

        try
        {
            // A null or wrongly shaped document body throws JsonException here; the literal "null"
            // deserializes to null instead and is handled below.
            document = JsonSerializer.Deserialize<ManifestFile>(json, Options);
        }
        catch (JsonException)
        {
            return [];
        }

        var elements = document?.Games;
        // A missing or null "games" array yields an empty list, not an error.
        if (elements is null)
        {
            return [];
        }

        // Source order is kept, and duplicate ids are not removed.
        return elements.Select(TryParseEntry).OfType<GameEntry>().ToList();
    }

    /// <summary>
    /// Tolerance is per entry: one card shaped any way that cannot be a GameEntry
    /// drops alone instead of taking its neighbours with it.
    /// </summary>
    private static GameEntry? TryParseEntry(JsonElement element)
    {
        GameEntry? entry;

        try
        {
            // An element that is itself JSON null deserializes to null and is then rejected by
            // IsUsable.
            entry = element.Deserialize<GameEntry>(Options);
        }
        catch (JsonException)
        {
            return null;
        }

        return IsUsable(entry) ? entry : null;
    }

    /// <summary>
    /// Genre, description, CTA label and playUrl may be blank; only id, title, art and CTA
    /// destination are required.
    /// </summary>
    private static bool IsUsable(GameEntry? entry) =>
        entry is not null
        && !string.IsNullOrWhiteSpace(entry.Id)
        && !string.IsNullOrWhiteSpace(entry.Title)
        && !string.IsNullOrWhiteSpace(entry.ArtUrl)
        && !string.IsNullOrWhiteSpace(entry.CtaUrl);

    /// <param name="Games">
    /// Raw elements, parsed per entry afterwards so one malformed card cannot
    /// fail the whole document the way binding straight onto a record list would.
    /// </param>
    private sealed record ManifestFile(
        [property: JsonPropertyName("schemaVersion")] int SchemaVersion,
        [property: JsonPropertyName("games")] List<JsonElement>? Games);
}
