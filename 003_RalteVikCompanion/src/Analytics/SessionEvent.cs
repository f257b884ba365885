namespace RalteVik.Companion.Analytics;

/// <summary>
/// One telemetry event: app_open once per launch, app_close once per clean
/// shutdown. session_seconds rides app_close only.
/// </summary>
public readonly record struct SessionEvent(
    string Name,
    string InstallId,
    string Version,
    string Os,
    int? SessionSeconds = null);
