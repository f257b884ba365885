namespace RalteVik.Companion.Monetization;

// Turns a typed status into something readable: the header name of each known
// code together with what it means.
//
// A code missing from this table is reported as UNKNOWN together with its number.
internal static class MassiveStatusText
{
    private static readonly IReadOnlyDictionary<MassiveStatus, (string Name, string Meaning)> Codes =
        new Dictionary<MassiveStatus, (string, string)>
        {
            // Each entry pairs a status with its header name and meaning. A status missing from
            // this table still gets a description, but it is labelled UNKNOWN.
            [MassiveStatus.OpSuccess] = ("OP_SUCCESS", "Operation finished successfully."),
            [MassiveStatus.InvalidArgs] = ("INVALID_ARGS", "Invalid arguments passed to a function."),
            [MassiveStatus.UninitializedService] = ("UNINITIALIZED_SERVICE", "Massive is not initialized."),
            [MassiveStatus.InitializingService] = ("INITIALIZING_SERVICE", "Massive is currently initializing."),
            [MassiveStatus.AlreadyStarted] = ("ALREADY_STARTED", "Client has started earlier."),
            [MassiveStatus.CorruptedInstallation] = ("CORRUPTED_INSTALLATION", "Massive installation is corrupted."),
            [MassiveStatus.InternalError] = ("INTERNAL_ERROR", "Internal Massive error.")
        };

    private const string SuccessSuffix = ", expected OP_SUCCESS=0";

    /// <summary>Status code, its header name where known, and what it means.</summary>
    public static string Describe(MassiveStatus status)
    {
        // A value not in the table falls back to UNKNOWN, so any number cast to MassiveStatus can
        // be described without throwing.
        var (name, meaning) = Codes.TryGetValue(status, out var known)
            ? known
            : ("UNKNOWN", "Unrecognized Massive status code.");

        // Success is shown as itself; any other code also names what was expected.
        var expectation = status == MassiveStatus.OpSuccess ? "OP_SUCCESS=0" : $"{name}{SuccessSuffix}";
        // For example, a status of 0 gives "status=0 (OP_SUCCESS=0) - Operation finished
        // successfully." An unlisted 99 gives "status=99 (UNKNOWN, expected OP_SUCCESS=0) -
        // Unrecognized Massive status code."
        return $"status={(int)status} ({expectation}) - {meaning}";
    }
}
