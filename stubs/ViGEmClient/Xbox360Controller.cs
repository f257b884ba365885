// Stand-in for the ViGEm client library: an Xbox 360 target whose reports stay in memory.
using Nefarius.ViGEm.Client.Targets.Xbox360;

namespace Nefarius.ViGEm.Client.Targets;

/// <summary>A virtual Xbox 360 pad on the bus.</summary>
public interface IXbox360Controller
{
    bool AutoSubmitReport { get; set; }
    void Connect();
    void Disconnect();
    void SetButtonState(Xbox360Button button, bool pressed);
    void SetAxisValue(Xbox360Axis axis, short value);
    void SetSliderValue(Xbox360Slider slider, byte value);
    void SubmitReport();
}

/// <summary>The pending report is built by the setters and copied out by <see cref="SubmitReport"/>.</summary>
internal sealed class Xbox360Controller : IXbox360Controller
{
    private readonly Xbox360Report _pending = new();

    public bool AutoSubmitReport { get; set; } = true;
    public bool IsConnected { get; private set; }

    /// <summary>The report the driver would hand the game, as last submitted.</summary>
    public Xbox360Report Submitted { get; private set; } = new();

    public void Connect() => IsConnected = true;

    public void Disconnect() => IsConnected = false;

    public void SetButtonState(Xbox360Button button, bool pressed)
    {
        _pending.Buttons = (ushort)(pressed ? _pending.Buttons | button.Value : _pending.Buttons & ~button.Value);
        SubmitIfAuto();
    }

    public void SetAxisValue(Xbox360Axis axis, short value)
    {
        _pending.Axes[axis.Index] = value;
        SubmitIfAuto();
    }

    public void SetSliderValue(Xbox360Slider slider, byte value)
    {
        _pending.Sliders[slider.Index] = value;
        SubmitIfAuto();
    }

    public void SubmitReport()
    {
        if (!IsConnected)
        {
            throw new InvalidOperationException("The target is not connected.");
        }
        Submitted = _pending.Copy();
    }

    private void SubmitIfAuto()
    {
        if (AutoSubmitReport)
        {
            SubmitReport();
        }
    }
}
