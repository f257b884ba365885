namespace RalteVik.Companion.Analytics;

// The seam through which the per-install id is loaded and persisted.
public interface IInstallIdStore
{
    /// <summary>
    /// Nullable, so callers must handle having no stored id.
    /// </summary>
    string? Load();

    bool TrySave(string installId);
}
