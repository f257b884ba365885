namespace RalteVik.Companion.Gui;

/// <summary>
/// Lets the installer ask a running app to exit before it replaces its files: the installer
/// opens the named event <see cref="EventName"/> and sets it (OpenEvent + SetEvent); a pool
/// thread waiting on it then calls the handler, once.
/// </summary>
internal sealed class ShutdownRequestListener : IDisposable
{
    /// <summary>The event the installer sets; Local\ is this logon session, where the app runs.</summary>
    public const string EventName = @"Local\RalteVik.Companion.Gui.Shutdown";

    private readonly EventWaitHandle _request;
    private readonly RegisteredWaitHandle _wait;

    /// <summary>Creates (or opens) the event and waits for it; <paramref name="onRequest"/> runs on a pool thread.</summary>
    public ShutdownRequestListener(Action onRequest)
    {
        _request = new EventWaitHandle(false, EventResetMode.AutoReset, EventName);
        _wait = ThreadPool.RegisterWaitForSingleObject(_request, (_, _) => onRequest(), null, Timeout.Infinite, executeOnlyOnce: true);
    }

    /// <summary>Stops waiting and releases the event.</summary>
    public void Dispose()
    {
        _wait.Unregister(null);
        _request.Dispose();
    }
}
