using System.Text;

namespace RalteVik.Companion.Emulation.Uinput;

/// <summary>The kernel's char name[UINPUT_MAX_NAME_SIZE] inside uinput_setup: 80 bytes, NUL-terminated.</summary>
public unsafe struct DeviceName
{
    private const int Size = 80;

    private fixed byte _bytes[Size];

    /// <summary>The name in UTF-8, cut to leave room for the terminating NUL.</summary>
    public static DeviceName From(string name)
    {
        var result = new DeviceName();
        var utf8 = Encoding.UTF8.GetBytes(name);
        var length = Math.Min(utf8.Length, Size - 1);
        for (var i = 0; i < length; i++)
        {
            result._bytes[i] = utf8[i];
        }
        return result;
    }
}
