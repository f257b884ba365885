/*
 * Decides whether the Linux uinput backend can run by creating a one-button probe device and
 * disposing it immediately. An InvalidOperationException from creation becomes the message shown
 * in the permission window next to FixCommand.
 */
using RalteVik.Companion.Emulation.Uinput;

namespace RalteVik.Companion.AvaloniaShell;

/// <summary>Pre-flight check for the Linux /dev/uinput blocker. Attempts a throwaway device
/// creation — and disposes it right away — which surfaces access errors up front instead of as
/// a buried log line mid-run.</summary>
internal static class UinputPreflight
{
    // Writes a udev rule that creates the uinput node at boot and grants the logged-in seat user
    // access (TAG+="uaccess"), reloads and re-triggers udev, then loads the uinput module.
    public const string FixCommand =
        "sudo sh -c 'echo \"KERNEL==\\\"uinput\\\", SUBSYSTEM==\\\"misc\\\", "
        + "OPTIONS+=\\\"static_node=uinput\\\", TAG+=\\\"uaccess\\\"\" "
        + "> /etc/udev/rules.d/70-raltevik-uinput.rules "
        + "&& udevadm control --reload "
        + "&& udevadm trigger "
        + "&& modprobe uinput'";

    /// <summary>
    /// A minimal device with one button and no axes, used only to exercise device creation.
    /// </summary>
    private static readonly UinputDeviceSpec ProbeSpec = new(
        Name: "RalteVik Probe",
        Id: new InputId { Bustype = 0x03,
            Vendor = 0x1209, Product = 0x5030, Version = 1 },
        Buttons: new ushort[] { 0x110 },
        Axes: Array.Empty<UinputAbsSetup>(),
        InputProperties: Array.Empty<ushort>());

    /// <summary>Null when /dev/uinput is usable; otherwise a message ready to display.</summary>
    public static string? Check()
    {
        // Non-Linux systems always pass, since the host uses fake outputs there.
        if (!OperatingSystem.IsLinux()) return null; // uinput is a Linux-only backend
        try
        {
            // Creation alone is the test; the using declaration disposes the probe as the method
            // returns null.
            using var probe = new UinputDevice(ProbeSpec);
            return null;
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException is converted to a message, and any other exception
            // propagates to TryStart.
            return ex.Message;
        }
    }
}
