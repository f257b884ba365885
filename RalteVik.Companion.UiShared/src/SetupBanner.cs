/*
 * Picks at most one setup banner from the driver state and the last pairing fault, in a fixed
 * order of priority. A pending restart comes first, then a missing driver or driver fault, then
 * any other pairing fault. The result is null when nothing needs to be shown, unlike
 * ListenerDiagnosis, which returns a status with a null message. Every driver-related banner
 * carries the "driver" fix feature, so the page can route it to the driver install action.
 */

namespace RalteVik.Companion.UiShared;

/// <summary>
/// Desktop-shell setup banner decisions — the driver and pairing-fault banners shown above the
/// PC status card, and the classifier that recognises a driver fault.
/// </summary>
public static class SetupBanner
{
    /// <summary>
    /// The ViGEmBus driver fault, recognised from its diagnostic message text.
    /// Case-insensitive so a casing change in the message doesn't orphan the banner.
    /// </summary>
    public static bool IsDriverFault(string faultMessage)
        => faultMessage.Contains("ViGEmBus", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Banner to show, or null. <paramref name="rebootPending"/> asks for a restart first.
    /// Otherwise the driver banner shows when <paramref name="driverInstalled"/> is false or the
    /// pairing fault is a driver fault; <paramref name="repairAvailable"/> makes it fixable
    /// in place instead of pointing at the download page. Any other pairing fault is shown as is.
    /// </summary>
    public static BridgeMessages.ListenerStatus? Compose(
        bool? driverInstalled,
        string? pairingFault,
        bool repairAvailable,
        bool rebootPending = false)
    {
        // The restart request wins even when driverInstalled is false or a pairing fault is
        // present, so the user is never asked to install a driver that is only waiting on a
        // reboot.
        if (rebootPending)
            return new BridgeMessages.ListenerStatus(
                "The ViGEmBus controller driver is installed but not active yet — restart " +
                "your PC to finish driver setup.",
                Fixable: false,
                FixFeature: "driver");

        // driverInstalled is a nullable bool, and only an explicit false matches; null (unknown)
        // alone shows no driver banner. For example, a null driverInstalled with a fault whose
        // text contains the driver name in lower case still gives the driver banner.
        if (driverInstalled is false || (pairingFault is not null && IsDriverFault(pairingFault)))
            return DriverBanner(repairAvailable);
        // Faults that are not about the driver are appended word for word after a fixed prefix.
        if (pairingFault is not null)
            return new BridgeMessages.ListenerStatus(
                "Your phone connected, but pairing failed: " + pairingFault, Fixable: false);
        return null;
    }

    /// <summary>
    /// The two variants share the same opening sentence. Only the fixable one offers an in-place
    /// install; the other gives manual install steps and is not fixable.
    /// </summary>
    private static BridgeMessages.ListenerStatus DriverBanner(bool repairAvailable) =>
        repairAvailable
            ? new(
                "The ViGEmBus controller driver is not installed on this PC — your phone can " +
                "connect, but no gamepad can be created.",
                Fixable: true,
                FixFeature: "driver")
            : new(
                "The ViGEmBus controller driver is not installed on this PC — your phone can " +
                "connect, but no gamepad can be created. Install it from " +
                "https://github.com/nefarius/ViGEmBus/releases and restart this app.",
                Fixable: false,
                FixFeature: "driver");
}
