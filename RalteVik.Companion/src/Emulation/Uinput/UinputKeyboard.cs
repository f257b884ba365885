using System.Runtime.Versioning;

namespace RalteVik.Companion.Emulation.Uinput;

/// <summary>
/// The first phone's keyboard on Linux. Key events are layout-bound, so characters are typed as
/// the keys of a US layout, with Shift where that layout needs it; a character it has no key for
/// is skipped.
/// </summary>
public sealed class UinputKeyboard : IKeyboardOutput, IDisposable
{
    private const ushort KeyBackspace = 14, KeyTab = 15, KeyEnter = 28, KeyLeftCtrl = 29, KeyLeftShift = 42, KeySpace = 57;

    /// <summary>Runs of characters on consecutive key codes: unshifted, shifted, first code.</summary>
    private static readonly (string Plain, string Shifted, ushort FirstCode)[] Rows =
    [
        ("1234567890-=", "!@#$%^&*()_+", 2),
        ("qwertyuiop[]", "QWERTYUIOP{}", 16),
        ("asdfghjkl;'`", "ASDFGHJKL:\"~", 30),
        ("\\", "|", 43),
        ("zxcvbnm,./", "ZXCVBNM<>?", 44),
    ];

    public static readonly UinputDeviceSpec Spec = new(
        Name: "RalteVik Virtual Keyboard",
        Id: new InputId { Bustype = 0x03, Vendor = 0x1209, Product = 0x5032, Version = 1 },
        Buttons: Rows.SelectMany(row => Enumerable.Range(row.FirstCode, row.Plain.Length).Select(code => (ushort)code))
            .Concat([KeyBackspace, KeyTab, KeyEnter, KeyLeftCtrl, KeyLeftShift, KeySpace])
            .ToArray(),
        Axes: [],
        InputProperties: []);

    private readonly IUinputEventSink _sink;

    [SupportedOSPlatform("linux")]
    public UinputKeyboard() : this(new UinputDevice(Spec))
    {
    }

    public UinputKeyboard(IUinputEventSink sink) => _sink = sink;

    public void TypeCharacter(int codepoint)
    {
        if (KeyFor(codepoint) is not var (code, shift))
        {
            return;
        }
        if (shift)
        {
            Key(KeyLeftShift, 1);
        }
        Key(code, 1);
        Key(code, 0);
        if (shift)
        {
            Key(KeyLeftShift, 0);
        }
    }

    public void PressSpecial(SpecialKey key)
    {
        var code = key == SpecialKey.Enter ? KeyEnter : KeyBackspace;
        Key(code, 1);
        Key(code, 0);
    }

    public void SetCtrl(bool down) => Key(KeyLeftCtrl, down ? 1 : 0);

    public void Dispose() => (_sink as IDisposable)?.Dispose();

    /// <summary>The US-layout key for a character, and whether Shift goes with it.</summary>
    internal static (ushort Code, bool Shift)? KeyFor(int codepoint)
    {
        if (codepoint is <= 0 or >= 0x80)
        {
            return null;
        }
        var character = (char)codepoint;
        switch (character)
        {
            case ' ': return (KeySpace, false);
            case '\t': return (KeyTab, false);
            case '\n': return (KeyEnter, false);
        }
        foreach (var (plain, shifted, first) in Rows)
        {
            if (plain.IndexOf(character) is var index and >= 0)
            {
                return ((ushort)(first + index), false);
            }
            if (shifted.IndexOf(character) is var shiftedIndex and >= 0)
            {
                return ((ushort)(first + shiftedIndex), true);
            }
        }
        return null;
    }

    // Each key change is its own report, so a press and its release are never merged.
    private void Key(ushort code, int value)
    {
        _sink.Emit(InputEvent.EvKey, code, value);
        _sink.Sync();
    }
}
