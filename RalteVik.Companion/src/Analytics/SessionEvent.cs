namespace RalteVik.Companion.Analytics;

/// <summary>
/// One telemetry event: start (first_start on a new install) once per launch, heartbeat while
/// running, exit once per clean shutdown. session_seconds rides heartbeat and exit.
/// </summary>
public readonly record struct SessionEvent(
    string Name,
    string InstallId,
    string Version,
    string Os,
    int? SessionSeconds = null);
