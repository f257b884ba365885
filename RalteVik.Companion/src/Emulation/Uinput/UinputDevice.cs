/*
 * Opens /dev/uinput write-only and non-blocking, declares a device's keys, axes and properties
 * through ioctls, then sets it up and creates it. After that, Emit writes single input events to
 * the descriptor and Sync ends a report. A failed declaring or creating ioctl raises
 * InvalidOperationException naming the request, and the constructor closes the descriptor before
 * rethrowing. Dispose destroys the device and closes the descriptor once.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace RalteVik.Companion.Emulation.Uinput;

/// <summary>
/// One virtual input device made through /dev/uinput, and the sink its events are written to.
/// Creating it fails with an <see cref="InvalidOperationException"/> that says what is wrong and
/// how to fix it; disposing it removes the device.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class UinputDevice : IUinputEventSink, IDisposable
{
    public const string DevicePath = "/dev/uinput";

    // ioctl requests, from linux/uinput.h (_IO / _IOW on 'U').
    private const nuint UiDevCreate = 0x5501;
    private const nuint UiDevDestroy = 0x5502;
    private const nuint UiDevSetup = 0x405c5503;
    private const nuint UiAbsSetup = 0x401c5504;
    private const nuint UiSetEvBit = 0x40045564;
    private const nuint UiSetKeyBit = 0x40045565;
    private const nuint UiSetRelBit = 0x40045566;
    private const nuint UiSetAbsBit = 0x40045567;
    private const nuint UiSetPropBit = 0x4004556e;

    private readonly int _fd;
    private bool _disposed;

    public UinputDevice(UinputDeviceSpec spec)
    {
        _fd = Libc.Open(DevicePath, Libc.O_WRONLY | Libc.O_NONBLOCK);
        if (_fd < 0)
        {
            throw new InvalidOperationException(DescribeOpenFailure(Marshal.GetLastPInvokeError()));
        }

        try
        {
            // Capabilities go in before UI_DEV_SETUP and UI_DEV_CREATE, because the device's
            // abilities are fixed once it exists.
            Declare(spec);
            var setup = new UinputSetup { Id = spec.Id, Name = DeviceName.From(spec.Name) };
            Check(Libc.Ioctl(_fd, UiDevSetup, ref setup), "UI_DEV_SETUP");
            Check(Libc.Ioctl(_fd, UiDevCreate, 0), "UI_DEV_CREATE");
        }
        catch
        {
            // Any failure after a successful open closes the descriptor here, so a half-declared
            // device is not left open, and the exception still reaches the caller.
            Libc.Close(_fd);
            throw;
        }
    }

    public void Emit(ushort type, ushort code, int value)
    {
        var inputEvent = new InputEvent { Type = type, Code = code, Value = value };
        // A full kernel buffer (EAGAIN on this non-blocking fd) drops the event; the next report
        // carries the whole state again.
        Libc.Write(_fd, ref inputEvent, (nuint)Marshal.SizeOf<InputEvent>());
    }

    /// <summary>
    /// A SYN_REPORT with value 0 groups the events emitted since the last one into one report.
    /// </summary>
    public void Sync() => Emit(InputEvent.EvSyn, InputEvent.SynReport, 0);

    public void Dispose()
    {
        // The flag makes a second Dispose a no-op, so the descriptor is not destroyed or closed
        // twice.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        Libc.Ioctl(_fd, UiDevDestroy, 0);
        Libc.Close(_fd);
    }

    private void Declare(UinputDeviceSpec spec)
    {
        // An event type is declared only when there are codes of that kind; an empty Buttons array
        // declares neither EV_KEY nor any key bit.
        if (spec.Buttons.Length > 0)
        {
            Check(Libc.Ioctl(_fd, UiSetEvBit, InputEvent.EvKey), "UI_SET_EVBIT");
        }
        foreach (var button in spec.Buttons)
        {
            Check(Libc.Ioctl(_fd, UiSetKeyBit, button), "UI_SET_KEYBIT");
        }

        // RelativeAxes may be null when a spec leaves the default, and this pattern treats null
        // and empty alike.
        if (spec.RelativeAxes is { Length: > 0 } relative)
        {
            Check(Libc.Ioctl(_fd, UiSetEvBit, InputEvent.EvRel), "UI_SET_EVBIT");
            foreach (var axis in relative)
            {
                Check(Libc.Ioctl(_fd, UiSetRelBit, axis), "UI_SET_RELBIT");
            }
        }

        if (spec.Axes.Length > 0)
        {
            Check(Libc.Ioctl(_fd, UiSetEvBit, InputEvent.EvAbs), "UI_SET_EVBIT");
        }
        foreach (var axis in spec.Axes)
        {
            // The foreach variable is read-only and cannot be passed by ref, so each axis setup is
            // copied into a local first.
            var setup = axis;
            // Each absolute axis gets its bit and then its range, e.g. a stick running from -32768
            // to 32767.
            Check(Libc.Ioctl(_fd, UiSetAbsBit, axis.Code), "UI_SET_ABSBIT");
            Check(Libc.Ioctl(_fd, UiAbsSetup, ref setup), "UI_ABS_SETUP");
        }

        foreach (var property in spec.InputProperties)
        {
            Check(Libc.Ioctl(_fd, UiSetPropBit, property), "UI_SET_PROPBIT");
        }
    }

    private static void Check(int result, string request)
    {
        if (result < 0)
        {
            throw new InvalidOperationException(
                $"{DevicePath} refused {request} (errno {Marshal.GetLastPInvokeError()}): the virtual device could not be made.");
        }
    }

    /// <summary>The user-facing reason, with the fix, for a failed open of /dev/uinput.</summary>
    internal static string DescribeOpenFailure(int errno) => errno switch
    {
        Libc.ENOENT =>
            $"{DevicePath} does not exist: the uinput kernel module is not loaded. " +
            "Load it with 'sudo modprobe uinput', then start the companion again.",
        Libc.EACCES or Libc.EPERM =>
            $"{DevicePath} is not writable by user '{Environment.UserName}', so no virtual controller can be made. " +
            "Grant access with a udev rule (KERNEL==\"uinput\", TAG+=\"uaccess\") and 'sudo udevadm trigger', " +
            "or add your user to the group that owns it, then start the companion again.",
        _ => $"{DevicePath} could not be opened (errno {errno}), so no virtual controller can be made.",
    };
}
