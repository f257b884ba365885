using System.Runtime.InteropServices;

namespace RalteVik.Companion.Gui;

/// <summary>Wake from sleep or hibernation, delivered to a window as WM_POWERBROADCAST.</summary>
internal static class SystemResume
{
    private const int DeviceNotifyWindowHandle = 0; // DEVICE_NOTIFY_WINDOW_HANDLE
    private const int WmPowerBroadcast = 0x0218;
    private const int PbtApmResumeAutomatic = 0x0012;

    /// <summary>Asks for suspend and resume messages to <paramref name="window"/>; zero when refused.</summary>
    public static IntPtr Register(IntPtr window) => RegisterSuspendResumeNotification(window, DeviceNotifyWindowHandle);

    /// <summary>Ends a registration from <see cref="Register"/>; zero is ignored.</summary>
    public static void Unregister(IntPtr registration)
    {
        if (registration != IntPtr.Zero)
        {
            UnregisterSuspendResumeNotification(registration);
        }
    }

    /// <summary>
    /// Whether the message reports a resume. The automatic resume comes on every wake, with or
    /// without a user at the machine, so it is the one to act on.
    /// </summary>
    public static bool IsResume(in Message message) =>
        message.Msg == WmPowerBroadcast && message.WParam == PbtApmResumeAutomatic;

    [DllImport("user32.dll")]
    private static extern IntPtr RegisterSuspendResumeNotification(IntPtr recipient, int flags);

    [DllImport("user32.dll")]
    private static extern bool UnregisterSuspendResumeNotification(IntPtr registration);
}
