using System.Runtime.Versioning;

namespace RalteVik.Companion.Emulation;

/// <summary>The first phone's mouse on Windows, through SendInput.</summary>
[SupportedOSPlatform("windows")]
public sealed class Win32Mouse : IMouseOutput
{
    private const uint Move = 0x0001, LeftDown = 0x0002, LeftUp = 0x0004, RightDown = 0x0008, RightUp = 0x0010, Wheel = 0x0800;

    /// <summary>One wheel notch, in the units Windows counts wheel rotation in.</summary>
    private const int WheelDelta = 120;

    // SendInput takes button transitions, the phone sends the buttons held.
    private MouseButtons _held;

    void IMouseOutput.Move(int dx, int dy)
    {
        if (dx != 0 || dy != 0)
        {
            Win32Input.Mouse(Move, dx, dy);
        }
    }

    public void SetButtons(MouseButtons buttons)
    {
        var changed = buttons ^ _held;
        if (changed.HasFlag(MouseButtons.Left))
        {
            Win32Input.Mouse(buttons.HasFlag(MouseButtons.Left) ? LeftDown : LeftUp);
        }
        if (changed.HasFlag(MouseButtons.Right))
        {
            Win32Input.Mouse(buttons.HasFlag(MouseButtons.Right) ? RightDown : RightUp);
        }
        _held = buttons;
    }

    public void Scroll(int delta) => Win32Input.Mouse(Wheel, data: delta * WheelDelta);
}
