using RalteVik.Companion.Session;

namespace RalteVik.Companion.Emulation.GameKeys;

/// <summary>The first slot's pad: every state goes to the real pad and to the game-key translator.</summary>
public sealed class TranslatingPad : IVirtualPad, IDisposable
{
    private readonly IVirtualPad _inner;
    private readonly GameKeyTranslator _translator;

    public TranslatingPad(IVirtualPad inner, GameKeyTranslator translator)
    {
        _inner = inner;
        _translator = translator;
    }

    public void Connect() => _inner.Connect();

    public void SetState(PadState state)
    {
        _inner.SetState(state);
        _translator.OnPadState(state);
    }

    public void Neutral()
    {
        _inner.Neutral();
        _translator.OnPadState(PadState.Neutral);
    }

    public void Dispose() => (_inner as IDisposable)?.Dispose();
}
