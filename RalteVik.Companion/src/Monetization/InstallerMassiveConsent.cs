using System.Text.Json;
using System.Text.Json.Serialization;
using RalteVik.Companion.Diagnostics;

namespace RalteVik.Companion.Monetization;

// The launcher half of the installer contract. The installer writes one small JSON
// value beside the launcher, and the launcher imports it into `MassiveSettings`; a
// malformed or failed read leaves the stored choice untouched.
// Never throws to the caller: a broken import is a skipped import, not a dead launcher.
public sealed class InstallerMassiveConsent
{
    public const string FileName = "massive-consent.json";

    // One installer decision's on-the-wire shape, serialized as `accepted`.
    private sealed record Decision([property: JsonPropertyName("accepted")] bool Accepted);

    private readonly string _path;

    // Uses the launcher's own directory, where the installer places the file.
    public InstallerMassiveConsent() : this(Path.Combine(AppContext.BaseDirectory,
        FileName))
    {
    }

    /// <summary>
    /// The path is not checked here. A bad path shows up as a failed read, which is logged and
    /// ignored.
    /// </summary>
    public InstallerMassiveConsent(string path) => _path = path;

    // Applies the handoff file's choice to the stored settings, but only once per
    // installer decision.
    public void ApplyTo(MassiveSettingsStore store)
    {
        // `Stamp` names which installer decision a value represents. A user disabling
        // Massive later in the app changes the stored settings without touching this
        // file, so without the stamp an old install would keep overruling the user on
        // every launch. Importing only a *new* answer keeps both working: a new
        // install still wins, while a disable the user did themselves does not lose.
        var decision = Read();
        // No file, or an unreadable file, means nothing is imported and the stored settings stay
        // as they were.
        if (decision is not { } answer)
            return;

        var current = store.Load();
        // The default stamp is 0, and a real file's write time is never 0 ticks, so the first
        // installer file found is always imported.
        if (current.InstallerConsentStamp == answer.Stamp)
            return;

        // The log records only an answer that is actually applied; an answer skipped because its
        // stamp matches is not logged.
        CompanionLog.Info(
            $"Massive: applying installer answer — sharing {(answer.Accepted ? "accepted" : "declined")}.");
        // Acknowledged too: the installer has already put the choice to the user.
        store.Save(current with
        {
            Enabled = answer.Accepted, Acknowledged = true, InstallerConsentStamp = answer.Stamp
        });
    }

    // The answer together with the file's own timestamp: that is the decision's
    // identity, since this file is only ever rewritten by an installer run.
    private (bool Accepted, long Stamp)? Read()
    {
        try
        {
            if (!File.Exists(_path))
                return null;

            var decision = JsonSerializer.Deserialize<Decision>(File.ReadAllText(_path));
            // A file containing JSON null carries no answer and is treated like a missing file.
            if (decision is null)
                return null;

            // The stamp is the file's UTC last-write time in ticks. Rewriting the file, even with
            // the same answer, produces a new stamp and is imported again.
            return (decision.Accepted, File.GetLastWriteTimeUtc(_path).Ticks);
        }
        catch (Exception exception) when (exception is IOException or
                                              UnauthorizedAccessException or
                                              JsonException)
        {
            // The message is logged and the import is skipped; the caller never sees the
            // exception.
            CompanionLog.Info($"Massive installer answer unreadable, ignored: {exception.Message}");
            return null;
        }
    }
}
