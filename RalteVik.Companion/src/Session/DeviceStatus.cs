namespace RalteVik.Companion.Session;

/// <summary>A phone's Status packet: battery (255 when unknown), charging, signal level.</summary>
public readonly record struct DeviceStatus(byte BatteryPercent, bool Charging, int SignalLevel);
