using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text.Json;
using RalteVik.Companion.Diagnostics;

namespace RalteVik.Companion.Catalog;

/// <summary>
/// The games the player actually launched, most recent first. The Companion
/// offers from ZalviRia's own catalog, so that memory is this file - and the
/// list only ever re-offers ids already in the catalog, since a launch resolves
/// through the catalog entry's destination.
/// </summary>
public sealed class RecentGamesStore
{
    private const int MaxEntries = 12;

    private readonly string _path;

    public RecentGamesStore() : this(ConfigDirectory.Default())
    {
    }

    public RecentGamesStore(string directory)
    {
        _path = Path.Combine(directory, "recent-games.json");
    }

    public IReadOnlyList<string> Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return Array.Empty<string>();
            }

            // A file holding JSON null parses to null and falls back to empty; blank ids are
            // filtered out, but duplicates are not.
            return JsonSerializer.Deserialize<string[]>(File.ReadAllText(_path))?
                       .Where(id => !string.IsNullOrWhiteSpace(id))
                       .ToArray()
                   ?? Array.Empty<string>();
        }
        catch (Exception exception) when (IsDegradable(exception))
        {
            CompanionLog.Info("Recent games unreadable, starting fresh: " + exception.Message);
            return Array.Empty<string>();
        }
    }

    /// <summary>Records a launch and persists the bounded list; returns it for the caller's state.</summary>
    public IReadOnlyList<string> RecordLaunch(string id)
    {
        // The launched id moves to the front and any earlier copy is removed, so it appears once.
        // For example, with a launch of "b" on ["a","b","c"], the list becomes ["b","a","c"].
        var updated = new List<string> { id };
        updated.AddRange(Load().Where(existing => existing != id));

        // The list is capped at 12. Launching a new id on a full list of 12 drops the oldest
        // entry.
        if (updated.Count > MaxEntries)
        {
            updated.RemoveRange(MaxEntries, updated.Count - MaxEntries);
        }

        Save(updated);

        return updated;
    }

    /// <summary>
    /// Drops ids no longer in <paramref name="validIds"/> - a retired catalog
    /// entry - and persists the cleaned list, returning it. A launch already in
    /// flight still carries its own id; only the persisted shelf is cleaned.
    /// </summary>
    public IReadOnlyList<string> Prune(IEnumerable<string> validIds)
    {
        var valid = validIds.ToHashSet();
        var loaded = Load();
        var cleaned = loaded.Where(valid.Contains).ToList();

        // The file is rewritten only when something was dropped, so an unchanged list causes no
        // write.
        if (cleaned.Count != loaded.Count)
        {
            Save(cleaned);
        }

        return cleaned;
    }

    private void Save(List<string> ids)
    {
        try
        {
            // The directory is created first so that a first-ever save succeeds. If a write
            // failure is swallowed, the in-memory list is still returned.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(ids));
        }
        catch (Exception exception) when (IsDegradable(exception))
        {
            CompanionLog.Info("Recent games not persisted: " + exception.Message);
        }
    }

    /// <summary>Recent games are preferential - a dead file or a locked folder never stops play.</summary>
    private static bool IsDegradable(Exception exception) =>
        exception is SecurityException or UnauthorizedAccessException or IOException
            or ArgumentException or JsonException;
}
