/*
 * Sends each game key as one Windows virtual-key press or release through SendInput, with the four
 * arrows marked as extended keys.
 */
using System.Runtime.Versioning;

namespace RalteVik.Companion.Emulation.GameKeys;

/// <summary>Game keys on Windows: the arrow keys, Space for Action and Enter for Confirm.</summary>
[SupportedOSPlatform("windows")]
public sealed class Win32GameKeys : IGameKeyOutput
{
    public void SetKey(GameKey key, bool down)
    {
        // Any key not listed, Confirm included, falls to Enter; only the arrows carry the
        // extended-key flag.
        var (virtualKey, flags) = key switch
        {
            GameKey.Up => ((ushort)0x26, Win32Input.KeyEventExtendedKey),
            GameKey.Down => ((ushort)0x28, Win32Input.KeyEventExtendedKey),
            GameKey.Left => ((ushort)0x25, Win32Input.KeyEventExtendedKey),
            GameKey.Right => ((ushort)0x27, Win32Input.KeyEventExtendedKey),
            GameKey.Action => ((ushort)0x20, 0u),
            _ => ((ushort)0x0D, 0u),
        };
        Win32Input.Key(virtualKey, down, flags);
    }
}
