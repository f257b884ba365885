namespace RalteVik.Companion;

/// <summary>
/// Device telemetry for one slot, for the tray header and its tooltip —
/// battery/charging/signal from the phone's Status packets, latency from
/// the companion's RTT ping/pong. Battery and latency are nullable because
/// they may not be known yet.
/// </summary>
/// <param name="BatteryPercent">0–100, or null when the device did not report one.</param>
/// <param name="Charging">Whether the device is charging.</param>
/// <param name="SignalLevel">The reported signal level.</param>
/// <param name="LatencyMs">Smoothed companion→phone→companion round-trip, or null before
/// the first ping/pong pair completes.</param>
public readonly record struct TelemetrySnapshot(
    byte? BatteryPercent,
    bool Charging,
    int SignalLevel,
    double? LatencyMs);
