using System.Runtime.Versioning;

namespace RalteVik.Companion.Emulation;

/// <summary>
/// The first phone's keyboard on Windows: characters are sent as Unicode input, so any character
/// types whatever the keyboard layout; Backspace, Enter and Ctrl as virtual keys.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class Win32Keyboard : IKeyboardOutput
{
    private const ushort VkBack = 0x08, VkReturn = 0x0D, VkControl = 0x11;

    public void TypeCharacter(int codepoint)
    {
        // Outside the BMP a character is two UTF-16 units, each pressed and released.
        foreach (var unit in char.ConvertFromUtf32(codepoint))
        {
            Win32Input.Unicode(unit, down: true);
            Win32Input.Unicode(unit, down: false);
        }
    }

    public void PressSpecial(SpecialKey key)
    {
        var virtualKey = key == SpecialKey.Enter ? VkReturn : VkBack;
        Win32Input.Key(virtualKey, down: true);
        Win32Input.Key(virtualKey, down: false);
    }

    public void SetCtrl(bool down) => Win32Input.Key(VkControl, down);
}
