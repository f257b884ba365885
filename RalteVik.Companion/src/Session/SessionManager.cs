using RalteVik.Companion.Emulation;
using RalteVik.Companion.Net;

namespace RalteVik.Companion.Session;

/// <summary>
/// One player slot's input session: feeds the phone's packets into the slot's pad (and, for the
/// first slot, the mouse and keyboard), and is the watchdog that neutrals those outputs once the
/// phone has been silent for the timeout. The listener thread calls <see cref="OnPacket"/> and the
/// watchdog <see cref="Tick"/>, so state changes take a lock and events are raised outside it.
/// </summary>
public sealed class SessionManager
{
    private readonly IVirtualPad _pad;
    private readonly TimeSpan _timeout;
    private readonly IMouseOutput? _mouse;
    private readonly IKeyboardOutput? _keyboard;
    private readonly object _lock = new();

    // Null while nobody is paired to the slot: nothing to watch.
    private DateTime? _lastHeard;
    private bool _silent;

    public SessionManager(IVirtualPad pad, TimeSpan timeout, IMouseOutput? mouse, IKeyboardOutput? keyboard)
    {
        _pad = pad;
        _timeout = timeout;
        _mouse = mouse;
        _keyboard = keyboard;
    }

    /// <summary>The phone went silent; the outputs are neutraled.</summary>
    public event Action? TimedOut;

    /// <summary>A packet arrived from the phone after it had gone silent.</summary>
    public event Action? Resumed;

    /// <summary>The phone reported its battery, charging and signal.</summary>
    public event Action<DeviceStatus>? StatusReceived;

    public void OnPacket(InputPacket packet, DateTime now)
    {
        bool resumed;
        lock (_lock)
        {
            resumed = _silent;
            _silent = false;
            _lastHeard = now;
        }
        if (resumed)
        {
            Resumed?.Invoke();
        }

        switch (packet.Type)
        {
            case PacketType.Input:
                _pad.SetState(packet.Pad);
                break;
            case PacketType.Mouse:
                _mouse?.Move(packet.Mouse.Dx, packet.Mouse.Dy);
                _mouse?.SetButtons(packet.Mouse.Buttons);
                break;
            case PacketType.Scroll:
                _mouse?.Scroll(packet.ScrollDelta);
                break;
            case PacketType.Key:
                OnKey(packet.Key.Kind, packet.Key.Value);
                break;
            case PacketType.Status:
                StatusReceived?.Invoke(packet.Status);
                break;
        }
    }

    /// <summary>Times the session out once the phone has been silent for the timeout.</summary>
    public void Tick(DateTime now)
    {
        lock (_lock)
        {
            if (_silent || _lastHeard is not { } heard || now - heard < _timeout)
            {
                return;
            }
            _silent = true;
        }
        ReleaseOutputs();
        TimedOut?.Invoke();
    }

    /// <summary>
    /// A pairing handshake counts as hearing the phone: the watchdog starts (again) from now, and
    /// a silent session wakes without <see cref="Resumed"/>, since the pairing reports it.
    /// </summary>
    internal void MarkHeard(DateTime now)
    {
        lock (_lock)
        {
            _silent = false;
            _lastHeard = now;
        }
    }

    /// <summary>The slot was freed: outputs neutraled and nothing watched until the next pairing.</summary>
    internal void Stop()
    {
        lock (_lock)
        {
            _silent = false;
            _lastHeard = null;
        }
        ReleaseOutputs();
    }

    private void OnKey(byte kind, int value)
    {
        switch (kind)
        {
            case 0:
                _keyboard?.TypeCharacter(value);
                break;
            case 1 when Enum.IsDefined((SpecialKey)value):
                _keyboard?.PressSpecial((SpecialKey)value);
                break;
            case 2:
                _keyboard?.SetCtrl(value != 0);
                break;
        }
    }

    // Nothing stays held: pad neutral, mouse buttons and Ctrl up.
    private void ReleaseOutputs()
    {
        _pad.Neutral();
        _mouse?.SetButtons(MouseButtons.None);
        _keyboard?.SetCtrl(false);
    }
}
