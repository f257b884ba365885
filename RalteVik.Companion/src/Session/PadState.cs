using RalteVik.Companion.Net;

namespace RalteVik.Companion.Session;

/// <summary>
/// One Xbox 360 pad report as the phone sends it: buttons, triggers 0–255, sticks in the full
/// int16 range with up and right positive. The default value is the neutral pad.
/// </summary>
public readonly record struct PadState(
    PadButtons Buttons,
    byte LeftTrigger,
    byte RightTrigger,
    short LeftX,
    short LeftY,
    short RightX,
    short RightY)
{
    public static PadState Neutral => default;
}
