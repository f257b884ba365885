namespace RalteVik.Companion.Emulation.Uinput;

/// <summary>
/// What a uinput device declares before it is created: its name and id, the key codes it can
/// press, its absolute axes with their ranges, its input properties and its relative axes.
/// </summary>
public sealed record UinputDeviceSpec(
    string Name,
    InputId Id,
    ushort[] Buttons,
    UinputAbsSetup[] Axes,
    ushort[] InputProperties,
    ushort[]? RelativeAxes = null);
