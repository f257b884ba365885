namespace RalteVik.Companion.Emulation.Uinput;

/// <summary>
/// The kernel's input_event on 64-bit Linux: a timeval the kernel fills in when it is zero, then
/// type, code and value. 24 bytes; field order is the ABI.
/// </summary>
public struct InputEvent
{
    // Event types and the report marker, from linux/input-event-codes.h.
    public const ushort EvSyn = 0, EvKey = 1, EvRel = 2, EvAbs = 3;
    public const ushort SynReport = 0;

    public long Seconds;
    public long Microseconds;
    public ushort Type;
    public ushort Code;
    public int Value;
}
