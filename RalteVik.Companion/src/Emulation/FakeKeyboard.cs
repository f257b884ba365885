using System.Text;

namespace RalteVik.Companion.Emulation;

/// <summary>A keyboard that only records what it was told: for --fake and tests.</summary>
public sealed class FakeKeyboard : IKeyboardOutput
{
    private readonly StringBuilder _typed = new();

    /// <summary>Characters typed, with Backspace and Enter applied as an editor would.</summary>
    public string Typed
    {
        get
        {
            lock (_typed) return _typed.ToString();
        }
    }

    public bool CtrlDown { get; private set; }

    public void TypeCharacter(int codepoint)
    {
        lock (_typed) _typed.Append(char.ConvertFromUtf32(codepoint));
    }

    public void PressSpecial(SpecialKey key)
    {
        lock (_typed)
        {
            if (key == SpecialKey.Enter)
            {
                _typed.Append('\n');
            }
            else if (_typed.Length > 0)
            {
                _typed.Length--;
            }
        }
    }

    public void SetCtrl(bool down) => CtrlDown = down;
}
