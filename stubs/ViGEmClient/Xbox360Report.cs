// Stand-in for the ViGEm client library: the Xbox 360 report and its button, axis and slider names.
namespace Nefarius.ViGEm.Client.Targets.Xbox360;

/// <summary>XInput's button bits, sticks (LX, LY, RX, RY) and triggers (L, R).</summary>
public sealed class Xbox360Report
{
    public ushort Buttons { get; set; }
    public short[] Axes { get; private init; } = new short[4];
    public byte[] Sliders { get; private init; } = new byte[2];

    internal Xbox360Report Copy() => new() { Buttons = Buttons, Axes = [.. Axes], Sliders = [.. Sliders] };
}

public sealed class Xbox360Button
{
    private Xbox360Button(ushort value) => Value = value;

    public ushort Value { get; }

    public static readonly Xbox360Button Up = new(0x0001), Down = new(0x0002), Left = new(0x0004), Right = new(0x0008),
        Start = new(0x0010), Back = new(0x0020), LeftThumb = new(0x0040), RightThumb = new(0x0080),
        LeftShoulder = new(0x0100), RightShoulder = new(0x0200), Guide = new(0x0400),
        A = new(0x1000), B = new(0x2000), X = new(0x4000), Y = new(0x8000);
}

public sealed class Xbox360Axis
{
    private Xbox360Axis(int index) => Index = index;

    public int Index { get; }

    public static readonly Xbox360Axis LeftThumbX = new(0), LeftThumbY = new(1), RightThumbX = new(2), RightThumbY = new(3);
}

public sealed class Xbox360Slider
{
    private Xbox360Slider(int index) => Index = index;

    public int Index { get; }

    public static readonly Xbox360Slider LeftTrigger = new(0), RightTrigger = new(1);
}
