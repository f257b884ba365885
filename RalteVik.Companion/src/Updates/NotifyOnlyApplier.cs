namespace RalteVik.Companion.Updates;

/// <summary>
/// Applies nothing: a copy that runs outside any recorded install only offers the update, so
/// the user downloads it, rather than running an installer over a place it never installed to.
/// </summary>
public sealed class NotifyOnlyApplier : IUpdateApplier
{
    /// <summary>Always <see cref="ApplyResult.NotifyOnly"/>.</summary>
    public Task<ApplyResult> ApplyAsync(string verifiedPath, Version version, CancellationToken cancellation) =>
        Task.FromResult(ApplyResult.NotifyOnly);
}
