namespace RalteVik.Companion.Emulation;

/// <summary>A mouse that only adds up what it was told: for --fake and tests.</summary>
public sealed class FakeMouse : IMouseOutput
{
    public int X { get; private set; }
    public int Y { get; private set; }
    public int Wheel { get; private set; }
    public MouseButtons Buttons { get; private set; }

    public void Move(int dx, int dy) => (X, Y) = (X + dx, Y + dy);
    public void SetButtons(MouseButtons buttons) => Buttons = buttons;
    public void Scroll(int delta) => Wheel += delta;
}
