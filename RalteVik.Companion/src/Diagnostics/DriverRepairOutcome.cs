/*
 * Possible results of one IDriverRepair.TryInstallAsync driver install attempt.
 */
namespace RalteVik.Companion.Diagnostics;

public enum DriverRepairOutcome
{
    Succeeded,

    RebootRequired,

    SetupUnavailable,

    NotAuthentic,

    ElevationDeclined,

    InstallerFailed,
}
