/*
 * Drives one uinput relative-pointer device: Move, SetButtons and Scroll write their events to the
 * sink and close them with a sync, so each call that writes anything is one report. Disposing
 * passes through to the sink when it is disposable.
 */
using System.Runtime.Versioning;

namespace RalteVik.Companion.Emulation.Uinput;

/// <summary>The first phone's mouse on Linux: relative motion, wheel, left and right buttons.</summary>
public sealed class UinputMouse : IMouseOutput, IDisposable
{
    private const ushort RelX = 0x00, RelY = 0x01, RelWheel = 0x08;
    private const ushort BtnLeft = 0x110, BtnRight = 0x111;

    public static readonly UinputDeviceSpec Spec = new(
        Name: "RalteVik Virtual Mouse",
        Id: new InputId { Bustype = 0x03, Vendor = 0x1209, Product = 0x5031, Version = 1 },
        Buttons: [BtnLeft, BtnRight],
        Axes: [],
        InputProperties: [],
        RelativeAxes: [RelX, RelY, RelWheel]);

    private readonly IUinputEventSink _sink;

    [SupportedOSPlatform("linux")]
    public UinputMouse() : this(new UinputDevice(Spec))
    {
    }

    public UinputMouse(IUinputEventSink sink) => _sink = sink;

    public void Move(int dx, int dy)
    {
        // A zero move is dropped, so no empty report is written.
        if (dx == 0 && dy == 0)
        {
            return;
        }
        _sink.Emit(InputEvent.EvRel, RelX, dx);
        _sink.Emit(InputEvent.EvRel, RelY, dy);
        _sink.Sync();
    }

    public void SetButtons(MouseButtons buttons)
    {
        // Both buttons are written every time, as held states rather than transitions; with Left
        // only, the report carries BTN_LEFT 1 and BTN_RIGHT 0.
        _sink.Emit(InputEvent.EvKey, BtnLeft, buttons.HasFlag(MouseButtons.Left) ? 1 : 0);
        _sink.Emit(InputEvent.EvKey, BtnRight, buttons.HasFlag(MouseButtons.Right) ? 1 : 0);
        _sink.Sync();
    }

    public void Scroll(int delta)
    {
        _sink.Emit(InputEvent.EvRel, RelWheel, delta);
        _sink.Sync();
    }

    public void Dispose() => (_sink as IDisposable)?.Dispose();
}
