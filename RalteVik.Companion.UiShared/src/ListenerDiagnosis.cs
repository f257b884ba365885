/*
 * Decides the single "nothing is reaching this PC" banner from four inputs: the accepted-datagram
 * count, listener uptime, a firewall snapshot and the phones whose announces were answered. Each
 * check returns at once, so an earlier cause always hides a later one. A firewall fault is
 * reported before router isolation even when phones can hear the PC. The result is a
 * ListenerStatus whose null message means no banner, so callers can send it without checking.
 */
using FirewallRuleStatus = RalteVik.Companion.Diagnostics.FirewallRuleStatus;
using FirewallStatus = RalteVik.Companion.Diagnostics.FirewallStatus;

namespace RalteVik.Companion.UiShared;

/// <summary>
/// Pure decision logic for the "nothing reaching this PC" banner — the answer to "why
/// won't my controllers connect?" when the phone app insists its side is fine.
///
/// Order of checks: any accepted datagram clears the banner; otherwise a missing, disabled or
/// profile-scoped firewall rule is reported (fixable); then phones that hear this PC but whose
/// traffic never arrives point at router isolation or a filter; finally, once the listener has
/// been busy for <see cref="QuietGracePeriod"/>, plain silence is reported.
/// </summary>
public static class ListenerDiagnosis
{
    /// <summary>
    /// How long the listener must be busy and still receive zero datagram-port packets before
    /// the "nothing reaching you" report fires.
    /// </summary>
    public static readonly TimeSpan QuietGracePeriod = TimeSpan.FromSeconds(60);

    /// <param name="datagrams">Datagram-port packets ever accepted this session.</param>
    /// <param name="uptime">How long the listener has been busy.</param>
    /// <param name="firewall">Latest firewall profile snapshot.</param>
    /// <param name="phonesHearingUs">Sources whose announces we've answered.</param>
    /// <returns>Banner status; a null message means no banner.</returns>
    public static BridgeMessages.ListenerStatus Compose(
        long datagrams,
        TimeSpan uptime,
        FirewallStatus firewall,
        IReadOnlyCollection<string> phonesHearingUs)
    {
        // Healthy data: anything accepted = solved.
        if (datagrams > 0)
            return new BridgeMessages.ListenerStatus(null, false);

        // Only Missing, Disabled and ProfileMismatch stop here; any other rule state falls through to the
        // network checks below.
        switch (firewall.Rule)
        {
            case FirewallRuleStatus.Missing:
            case FirewallRuleStatus.Disabled:
                return new BridgeMessages.ListenerStatus(
                    "No data from your phone has reached this PC — the Windows Firewall rule " +
                    "for Gamepad Pro is missing or disabled.",
                    Fixable: true,
                    FixFeature: "firewall");
            // The profile values are put into the text just as they are, so the wording depends on
            // how those values print.
            case FirewallRuleStatus.ProfileMismatch:
                // Rule exists but is scoped to a narrower profile set than this network.
                // Quote the numbers so the message stands on the PC alone.
                return new BridgeMessages.ListenerStatus(
                    $"Your network is set to {firewall.ActiveProfiles} but the firewall" +
                    $" rule only allows {firewall.RuleProfiles} networks, so pairing" +
                    " is blocked.",
                    Fixable: true,
                    FixFeature: "firewall");
        }

        // The comparison is inclusive. With no datagrams and no phones, 59 seconds of uptime gives
        // no banner and exactly 60 seconds gives the silent banner.
        bool sustainedQuietness = uptime >= QuietGracePeriod;

        // This check ignores the grace period, so the isolation banner can show right after a
        // start. Only the first source in the collection is named, even if several phones
        // answered.
        if (phonesHearingUs.Count > 0)
            return new BridgeMessages.ListenerStatus(
                "Your phone (" + phonesHearingUs.First() + ") can hear this PC, but nothing from the " +
                "phone has reached this PC — your router's client isolation (guest Wi-Fi) or a " +
                "firewall/VPN filter on this PC is blocking phone-to-PC traffic on UDP port 7777.",
                Fixable: false);

        // Only read "silent" as a diagnosis once the listener has been busy long enough for
        // a healthy phone to have reached us — a fresh start is normal.
        return sustainedQuietness
            ? new BridgeMessages.ListenerStatus(
                "Nothing from your phone has reached this PC yet. If scanning doesn't " +
                "connect, a third-party firewall or your router's AP isolation may be blocking UDP " +
                "port 7777.",
                Fixable: false)
            : new BridgeMessages.ListenerStatus(null, false);
    }
}
