/*
 * Makes virtual Xbox 360 pads on the ViGEmBus driver through one shared client, opened lazily by
 * the first Create. Each pad copies a whole PadState into its controller and submits it as a
 * single report. Disposing a pad disconnects its controller, while disposing the factory disposes
 * the client.
 */
using System.Runtime.Versioning;
using Nefarius.ViGEm.Client;
using Nefarius.ViGEm.Client.Exceptions;
using Nefarius.ViGEm.Client.Targets;
using Nefarius.ViGEm.Client.Targets.Xbox360;
using RalteVik.Companion.Net;
using RalteVik.Companion.Session;

namespace RalteVik.Companion.Emulation;

/// <summary>
/// Windows pads: Xbox 360 targets on the ViGEmBus driver. The driver connection is opened with
/// the first pad, so a missing driver surfaces as that pairing's fault (its message names
/// ViGEmBus, which the setup banner recognises) rather than stopping the companion.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ViGEmPadFactory : IVirtualPadFactory, IDisposable
{
    private ViGEmClient? _client;

    public IVirtualPad Create()
    {
        try
        {
            // The client is kept only once its constructor succeeds, so after a missing-driver
            // failure _client stays null and the next Create tries again.
            _client ??= new ViGEmClient();
        }
        catch (VigemBusNotFoundException e)
        {
            throw new InvalidOperationException(
                "The ViGEmBus driver is not installed, so no virtual controller can be created.", e);
        }
        // Each call makes a new controller target on the same client; it is not connected until
        // Connect.
        return new ViGEmPad(_client.CreateXbox360Controller());
    }

    public void Dispose() => _client?.Dispose();

    private sealed class ViGEmPad : IVirtualPad, IDisposable
    {
        /// <summary>
        /// The D-pad goes out as four buttons here, where the Linux pad reports it as hat axes;
        /// Guide is mapped too.
        /// </summary>
        private static readonly (PadButtons Button, Xbox360Button Target)[] Buttons =
        [
            (PadButtons.A, Xbox360Button.A), (PadButtons.B, Xbox360Button.B),
            (PadButtons.X, Xbox360Button.X), (PadButtons.Y, Xbox360Button.Y),
            (PadButtons.LB, Xbox360Button.LeftShoulder), (PadButtons.RB, Xbox360Button.RightShoulder),
            (PadButtons.Back, Xbox360Button.Back), (PadButtons.Start, Xbox360Button.Start),
            (PadButtons.LS, Xbox360Button.LeftThumb), (PadButtons.RS, Xbox360Button.RightThumb),
            (PadButtons.DPadUp, Xbox360Button.Up), (PadButtons.DPadDown, Xbox360Button.Down),
            (PadButtons.DPadLeft, Xbox360Button.Left), (PadButtons.DPadRight, Xbox360Button.Right),
            (PadButtons.Guide, Xbox360Button.Guide),
        ];

        private readonly IXbox360Controller _controller;

        // One report per state, not one per field.
        public ViGEmPad(IXbox360Controller controller)
        {
            _controller = controller;
            _controller.AutoSubmitReport = false;
        }

        public void Connect() => _controller.Connect();

        public void SetState(PadState state)
        {
            foreach (var (button, target) in Buttons)
            {
                _controller.SetButtonState(target, state.Buttons.HasFlag(button));
            }
            // XInput, like the phone, has Y up-positive.
            _controller.SetAxisValue(Xbox360Axis.LeftThumbX, state.LeftX);
            _controller.SetAxisValue(Xbox360Axis.LeftThumbY, state.LeftY);
            _controller.SetAxisValue(Xbox360Axis.RightThumbX, state.RightX);
            _controller.SetAxisValue(Xbox360Axis.RightThumbY, state.RightY);
            _controller.SetSliderValue(Xbox360Slider.LeftTrigger, state.LeftTrigger);
            _controller.SetSliderValue(Xbox360Slider.RightTrigger, state.RightTrigger);
            // Nothing reaches the driver until this submit, since automatic submission is off, so
            // a reader never sees half a state.
            _controller.SubmitReport();
        }

        public void Neutral() => SetState(PadState.Neutral);

        /// <summary>
        /// This disconnects the target only; the shared client lives until the factory is disposed.
        /// </summary>
        public void Dispose() => _controller.Disconnect();
    }
}
