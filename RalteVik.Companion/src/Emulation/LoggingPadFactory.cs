using RalteVik.Companion.Net;
using RalteVik.Companion.Session;

namespace RalteVik.Companion.Emulation;

/// <summary>
/// --log: wraps another factory's pads and writes each pad's connect, state and neutral, labelled
/// with its slot (pads are made in slot order). A state is written only when it changes, so a
/// phone streaming the same report does not flood the trace.
/// </summary>
public sealed class LoggingPadFactory : IVirtualPadFactory, IDisposable
{
    private readonly IVirtualPadFactory _inner;
    private readonly TextWriter _writer;
    private int _created;

    public LoggingPadFactory(IVirtualPadFactory inner, TextWriter writer)
    {
        _inner = inner;
        _writer = writer;
    }

    public IVirtualPad Create() => new LoggingPad(_inner.Create(), _writer, $"P{Interlocked.Increment(ref _created)}");

    public void Dispose() => (_inner as IDisposable)?.Dispose();

    /// <summary>e.g. "A+LB L(0,32767) R(-120,0) LT 0 RT 255"; "-" for no buttons.</summary>
    public static string Describe(PadState state)
    {
        var buttons = Enum.GetValues<PadButtons>()
            .Where(button => button != PadButtons.None && state.Buttons.HasFlag(button));
        var names = string.Join("+", buttons);
        return $"{(names.Length == 0 ? "-" : names)} L({state.LeftX},{state.LeftY}) R({state.RightX},{state.RightY}) " +
               $"LT {state.LeftTrigger} RT {state.RightTrigger}";
    }

    private sealed class LoggingPad(IVirtualPad inner, TextWriter writer, string label) : IVirtualPad, IDisposable
    {
        private PadState? _last;

        public void Connect()
        {
            inner.Connect();
            Write("connected");
        }

        public void SetState(PadState state)
        {
            inner.SetState(state);
            if (_last == state)
            {
                return;
            }
            _last = state;
            Write(Describe(state));
        }

        public void Neutral()
        {
            inner.Neutral();
            _last = PadState.Neutral;
            Write("neutral");
        }

        public void Dispose() => (inner as IDisposable)?.Dispose();

        private void Write(string text)
        {
            lock (writer) writer.WriteLine($"[pad] {label} {text}");
        }
    }
}
