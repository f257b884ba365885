using System.Runtime.Versioning;

namespace RalteVik.Companion.Diagnostics;

/// <summary>Whether the ViGEmBus driver is registered and its image is on disk.</summary>
[SupportedOSPlatform("windows")]
public sealed class ViGEmBusDriverProbe : IDriverProbe
{
    /// <summary>The service key names an image file that exists.</summary>
    public bool IsInstalled() => WindowsSetupState.ViGEmBusInstalled();
}
