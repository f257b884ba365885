using RalteVik.Companion.Net;
using RalteVik.Companion.Session;

namespace RalteVik.Companion.Emulation.GameKeys;

/// <summary>
/// Turns the first pad's input into the keys a browser game reads: the D-pad or left stick into
/// the arrow keys, A into Action, Start into Confirm. Armed while keyboard mode is on, or while a
/// game's overlay is open in the companion window and that window has the focus; disarming
/// releases whatever it held. Thread-safe: pad input comes from the listener thread, the switches
/// from the UI thread.
/// </summary>
public sealed class GameKeyTranslator
{
    /// <summary>Half deflection: a resting or drifting stick presses nothing.</summary>
    private const short StickThreshold = 16384;

    private readonly IGameKeyOutput _output;
    private readonly object _lock = new();
    private bool _overlayActive;
    private bool _windowFocused;
    private bool _keyboardMode;
    private PadState _pad;
    private GameKeys _held;

    public GameKeyTranslator(IGameKeyOutput output) => _output = output;

    public void SetOverlayActive(bool active) => Update(() => _overlayActive = active);

    public void SetWindowFocused(bool focused) => Update(() => _windowFocused = focused);

    public void SetKeyboardMode(bool enabled) => Update(() => _keyboardMode = enabled);

    /// <summary>The pad's latest state, from <see cref="TranslatingPad"/>.</summary>
    public void OnPadState(PadState state) => Update(() => _pad = state);

    /// <summary>The keys a pad state presses, armed or not.</summary>
    public static GameKeys KeysFor(PadState pad)
    {
        var keys = GameKeys.None;
        if (pad.Buttons.HasFlag(PadButtons.DPadUp) || pad.LeftY >= StickThreshold) keys |= GameKeys.Up;
        if (pad.Buttons.HasFlag(PadButtons.DPadDown) || pad.LeftY <= -StickThreshold) keys |= GameKeys.Down;
        if (pad.Buttons.HasFlag(PadButtons.DPadLeft) || pad.LeftX <= -StickThreshold) keys |= GameKeys.Left;
        if (pad.Buttons.HasFlag(PadButtons.DPadRight) || pad.LeftX >= StickThreshold) keys |= GameKeys.Right;
        if (pad.Buttons.HasFlag(PadButtons.A)) keys |= GameKeys.Action;
        if (pad.Buttons.HasFlag(PadButtons.Start)) keys |= GameKeys.Confirm;
        return keys;
    }

    // Applies one change, then presses and releases only the keys whose state differs.
    private void Update(Action change)
    {
        lock (_lock)
        {
            change();
            var armed = _keyboardMode || (_overlayActive && _windowFocused);
            var wanted = armed ? KeysFor(_pad) : GameKeys.None;
            foreach (var key in Enum.GetValues<GameKey>())
            {
                var flag = (GameKeys)(1 << (int)key);
                if ((wanted & flag) != (_held & flag))
                {
                    _output.SetKey(key, (wanted & flag) != 0);
                }
            }
            _held = wanted;
        }
    }
}
