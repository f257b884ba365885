using RalteVik.Companion.Session;

namespace RalteVik.Companion.Emulation;

/// <summary>In-memory pads for --fake and tests: no driver, the last state kept for a look.</summary>
public sealed class FakePadFactory : IVirtualPadFactory
{
    private readonly List<FakePad> _created = [];

    /// <summary>Every pad made so far, in slot order of first use.</summary>
    public IReadOnlyList<FakePad> Created
    {
        get
        {
            lock (_created) return _created.ToArray();
        }
    }

    public IVirtualPad Create()
    {
        var pad = new FakePad();
        lock (_created) _created.Add(pad);
        return pad;
    }
}

/// <summary>A pad that only remembers what it was told.</summary>
public sealed class FakePad : IVirtualPad
{
    public bool Connected { get; private set; }
    public PadState State { get; private set; }

    public void Connect() => Connected = true;
    public void SetState(PadState state) => State = state;
    public void Neutral() => State = PadState.Neutral;
}
