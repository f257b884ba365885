namespace RalteVik.Companion.Updates;

/// <summary>A newer release and the asset of it this build installs, with its detached signature.</summary>
public sealed record AvailableUpdate(Version Version, string AssetName, Uri AssetUrl, Uri? SignatureUrl);
