/*
 * Wraps user32's SendInput for one event at a time: Key, Unicode and Mouse fill a mouse or
 * keyboard record in a shared union, and Send passes it with the struct's marshalled size.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace RalteVik.Companion.Emulation;

/// <summary>SendInput, for the Windows mouse, keyboard and game keys.</summary>
[SupportedOSPlatform("windows")]
internal static class Win32Input
{
    private const uint InputMouse = 0, InputKeyboard = 1;

    /// <summary>
    /// A release ORs KeyEventKeyUp into the given flags, so an arrow sent with the extended flag
    /// goes up as 0x0003 and keeps its extended bit.
    /// </summary>
    internal const uint KeyEventExtendedKey = 0x0001, KeyEventKeyUp = 0x0002, KeyEventUnicode = 0x0004;

    /// <summary>A virtual-key press (down) or release, e.g. VK_RETURN 0x0D.</summary>
    public static void Key(ushort virtualKey, bool down, uint flags = 0) =>
        Send(new Input { Type = InputKeyboard, Data = new InputUnion { Keyboard = new KeyboardInput { VirtualKey = virtualKey, Flags = flags | (down ? 0 : KeyEventKeyUp) } } });

    /// <summary>One UTF-16 code unit typed as itself, whatever the keyboard layout.</summary>
    public static void Unicode(char unit, bool down) =>
        Send(new Input { Type = InputKeyboard, Data = new InputUnion { Keyboard = new KeyboardInput { ScanCode = unit, Flags = KeyEventUnicode | (down ? 0 : KeyEventKeyUp) } } });

    /// <summary>A mouse event: MOUSEEVENTF_* flags, relative motion, wheel data.</summary>
    public static void Mouse(uint flags, int dx = 0, int dy = 0, int data = 0) =>
        Send(new Input { Type = InputMouse, Data = new InputUnion { Mouse = new MouseInput { Dx = dx, Dy = dy, MouseData = data, Flags = flags } } });

    /// <summary>
    /// The size passed is that of the whole Input, union included, and must match the record layout
    /// SendInput expects.
    /// </summary>
    private static void Send(Input input) => SendInput(1, [input], Marshal.SizeOf<Input>());

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);

    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        public uint Type;
        public InputUnion Data;
    }

    /// <summary>
    /// Both records start at offset 0, so the union takes the size of the larger one, and only the
    /// record matching Type is read.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MouseInput Mouse;
        [FieldOffset(0)] public KeyboardInput Keyboard;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput
    {
        public int Dx;
        public int Dy;
        public int MouseData;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput
    {
        public ushort VirtualKey;
        /// <summary>
        /// For a Unicode event, the UTF-16 unit goes here and VirtualKey stays 0.
        /// </summary>
        public ushort ScanCode;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }
}
