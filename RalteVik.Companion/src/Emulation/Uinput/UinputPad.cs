using RalteVik.Companion.Net;
using RalteVik.Companion.Session;

namespace RalteVik.Companion.Emulation.Uinput;

/// <summary>
/// One Xbox 360 pad as Linux gamepad events, laid out as the kernel's own Xbox driver reports it:
/// the same key codes, sticks on X/Y and RX/RY with Y growing downwards, triggers on Z/RZ, the
/// D-pad as the HAT0 axes. Every state is written whole, then synced as one report.
/// </summary>
public sealed class UinputPad : IVirtualPad, IDisposable
{
    // linux/input-event-codes.h
    private const ushort AbsX = 0x00, AbsY = 0x01, AbsZ = 0x02, AbsRx = 0x03, AbsRy = 0x04, AbsRz = 0x05;
    private const ushort AbsHat0X = 0x10, AbsHat0Y = 0x11;

    /// <summary>Each face, shoulder, menu and stick button with its key code.</summary>
    internal static readonly (PadButtons Button, ushort Code)[] ButtonCodes =
    [
        (PadButtons.A, 0x130), (PadButtons.B, 0x131), (PadButtons.X, 0x133), (PadButtons.Y, 0x134),
        (PadButtons.LB, 0x136), (PadButtons.RB, 0x137), (PadButtons.Back, 0x13a), (PadButtons.Start, 0x13b),
        (PadButtons.Guide, 0x13c), (PadButtons.LS, 0x13d), (PadButtons.RS, 0x13e),
    ];

    /// <summary>The device a pad declares: Microsoft's Xbox 360 ids, so games map it as one.</summary>
    public static readonly UinputDeviceSpec Spec = new(
        Name: "RalteVik Virtual Xbox 360 Pad",
        Id: new InputId { Bustype = 0x03, Vendor = 0x045e, Product = 0x028e, Version = 0x0110 },
        Buttons: ButtonCodes.Select(pair => pair.Code).ToArray(),
        Axes:
        [
            Axis(AbsX, short.MinValue, short.MaxValue), Axis(AbsY, short.MinValue, short.MaxValue),
            Axis(AbsRx, short.MinValue, short.MaxValue), Axis(AbsRy, short.MinValue, short.MaxValue),
            Axis(AbsZ, 0, 255), Axis(AbsRz, 0, 255),
            Axis(AbsHat0X, -1, 1), Axis(AbsHat0Y, -1, 1),
        ],
        InputProperties: []);

    private readonly IUinputEventSink _sink;

    public UinputPad(IUinputEventSink sink) => _sink = sink;

    /// <summary>The device exists from creation on; connecting starts it at rest.</summary>
    public void Connect() => Neutral();

    public void SetState(PadState state)
    {
        foreach (var (button, code) in ButtonCodes)
        {
            _sink.Emit(InputEvent.EvKey, code, state.Buttons.HasFlag(button) ? 1 : 0);
        }
        _sink.Emit(InputEvent.EvAbs, AbsX, state.LeftX);
        _sink.Emit(InputEvent.EvAbs, AbsY, Flip(state.LeftY));
        _sink.Emit(InputEvent.EvAbs, AbsRx, state.RightX);
        _sink.Emit(InputEvent.EvAbs, AbsRy, Flip(state.RightY));
        _sink.Emit(InputEvent.EvAbs, AbsZ, state.LeftTrigger);
        _sink.Emit(InputEvent.EvAbs, AbsRz, state.RightTrigger);
        _sink.Emit(InputEvent.EvAbs, AbsHat0X, Direction(state.Buttons, PadButtons.DPadLeft, PadButtons.DPadRight));
        _sink.Emit(InputEvent.EvAbs, AbsHat0Y, Direction(state.Buttons, PadButtons.DPadUp, PadButtons.DPadDown));
        _sink.Sync();
    }

    public void Neutral() => SetState(PadState.Neutral);

    public void Dispose() => (_sink as IDisposable)?.Dispose();

    internal static UinputAbsSetup Axis(ushort code, int minimum, int maximum) =>
        new() { Code = code, AbsInfo = new InputAbsInfo { Minimum = minimum, Maximum = maximum } };

    // Phone sticks are up-positive, evdev's down-positive; -(-32768) is clamped into range.
    private static int Flip(short value) => Math.Min(-value, short.MaxValue);

    private static int Direction(PadButtons buttons, PadButtons negative, PadButtons positive) =>
        (buttons.HasFlag(positive) ? 1 : 0) - (buttons.HasFlag(negative) ? 1 : 0);
}
