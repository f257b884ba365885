using System.Runtime.Versioning;

namespace RalteVik.Companion.Emulation.Uinput;

/// <summary>Linux pads: each one its own /dev/uinput device, made when a phone first takes its slot.</summary>
[SupportedOSPlatform("linux")]
public sealed class UinputPadFactory : IVirtualPadFactory
{
    public IVirtualPad Create() => new UinputPad(new UinputDevice(UinputPad.Spec));
}
