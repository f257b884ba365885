using System.Runtime.InteropServices;
using RalteVik.Companion.Diagnostics;

namespace RalteVik.Companion.Monetization;

/// <summary>
/// Bandwidth sharing through the native Massive client (MassiveClient.dll beside the program).
/// Where the library cannot load, or off Windows, it reports <see cref="IsSupported"/> false and
/// every call is a harmless no-op; it never throws.
/// </summary>
public sealed class WindowsMassiveService : IMassiveService
{
    private readonly object _lock = new();
    private readonly IMassiveNativeApi? _api;

    // Native code keeps only function pointers to these; the fields keep the delegates alive for
    // as long as the service, which outlives its CleanUp.
    private readonly MassiveInitCallback _onInitialized;
    private readonly MassiveCallback _onStartedViaTaskbar;
    private readonly MassiveCallback _onStoppedViaTaskbar;
    private readonly MassiveCallback _onAvailable;
    private readonly MassiveCallback _onUnavailable;

    private volatile bool _supported;
    private bool _initialized;
    private bool _disposed;
    private TaskCompletionSource<bool>? _initializing;

    /// <summary>Over MassiveClient.dll on Windows; unsupported elsewhere.</summary>
    public WindowsMassiveService() : this(OperatingSystem.IsWindows() ? new MassiveNativeApi() : null)
    {
    }

    /// <summary>Over the given binding; null means there is none here.</summary>
    internal WindowsMassiveService(IMassiveNativeApi? api)
    {
        _api = api;
        _supported = api is not null;
        _onInitialized = OnInitialized;
        _onStartedViaTaskbar = _ => StartedChanged?.Invoke(true);
        _onStoppedViaTaskbar = _ => StartedChanged?.Invoke(false);
        _onAvailable = _ => AvailabilityChanged?.Invoke(true);
        _onUnavailable = _ => AvailabilityChanged?.Invoke(false);
        // The first native call: it loads the library, so IsSupported is settled from here on.
        SdkVersion = Native(native => native.GetVersionPtr()) is { } version and not 0
            ? Marshal.PtrToStringUTF8(version) ?? ""
            : "";
    }

    /// <summary>False where MassiveClient.dll cannot load, or off Windows.</summary>
    public bool IsSupported => _supported;

    /// <summary>Supported, not initialized, and no initialization under way.</summary>
    public bool CanRetryInitialize
    {
        get
        {
            lock (_lock)
            {
                return _supported && !_disposed && !_initialized && _initializing is null;
            }
        }
    }

    /// <summary>The native client's version, or empty where it is not loaded.</summary>
    public string SdkVersion { get; }

    /// <summary>Raised by the client's taskbar: true when sharing was started there, false when stopped.</summary>
    public event Action<bool>? StartedChanged;

    /// <summary>Raised by the client: false when its service drops, true when it is back.</summary>
    public event Action<bool>? AvailabilityChanged;

    /// <summary>Raised once initialization succeeded, on the client's thread.</summary>
    public event Action? Initialized;

    /// <summary>Completes from the client's init callback: true on success, which also raises <see cref="Initialized"/>.</summary>
    public Task<bool> InitializeAsync(string apiToken)
    {
        TaskCompletionSource<bool> pending;
        lock (_lock)
        {
            if (_initialized)
            {
                return Task.FromResult(true);
            }
            if (_initializing is not null)
            {
                return _initializing.Task;
            }
            if (!_supported || _disposed)
            {
                return Task.FromResult(false);
            }
            // Continuations run off the native callback's thread.
            pending = _initializing = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        // Sharing ends with the program: consent covers the time the companion runs.
        if (Native(native =>
            {
                native.InitWithApiToken(apiToken, MassiveOptions.StopMassiveOnAppQuit, _onInitialized, 0);
                return true;
            }) is null)
        {
            Finish(false);
        }
        return pending.Task;
    }

    /// <summary>True when sharing runs afterwards, already running included.</summary>
    public bool Start()
    {
        var status = Native(native => native.Start());
        return status == MassiveStatus.AlreadyStarted || Succeeded("start", status);
    }

    /// <summary>True when the client stopped sharing.</summary>
    public bool Stop() => Succeeded("stop", Native(native => native.Stop()));

    /// <summary>Whether sharing runs; null when the client cannot tell (not initialized, no library).</summary>
    public bool? IsStarted()
    {
        var started = false;
        return Succeeded("state query", Native(native => native.IsStarted(out started))) ? started : null;
    }

    /// <summary>Cleans the client up when it was used; later calls do nothing.</summary>
    public void Dispose()
    {
        bool used;
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }
            used = _initialized || _initializing is not null;
        }
        if (used)
        {
            Native(native =>
            {
                native.CleanUp();
                return true;
            });
        }
        lock (_lock)
        {
            _disposed = true;
        }
        Finish(false);
    }

    private void OnInitialized(MassiveStatus status, nint context)
    {
        var succeeded = Succeeded("initialization", status);
        if (succeeded)
        {
            CompanionLog.Info($"Massive initialized (SDK {SdkVersion}).");
            Succeeded("taskbar start callback", Native(native => native.SetStartedViaTaskbarCallback(_onStartedViaTaskbar, 0)));
            Succeeded("taskbar stop callback", Native(native => native.SetStoppedViaTaskbarCallback(_onStoppedViaTaskbar, 0)));
            Succeeded("available callback", Native(native => native.SetServiceAvailableCallback(_onAvailable, 0)));
            Succeeded("unavailable callback", Native(native => native.SetServiceUnavailableCallback(_onUnavailable, 0)));
        }
        Finish(succeeded);
        if (succeeded)
        {
            Initialized?.Invoke();
        }
    }

    private void Finish(bool succeeded)
    {
        TaskCompletionSource<bool>? pending;
        lock (_lock)
        {
            pending = _initializing;
            _initializing = null;
            _initialized |= succeeded;
        }
        pending?.TrySetResult(succeeded);
    }

    /// <summary>OpSuccess; any other status is logged. Null (no library) is already logged.</summary>
    private static bool Succeeded(string what, MassiveStatus? status)
    {
        if (status is { } failed && failed != MassiveStatus.OpSuccess)
        {
            CompanionLog.Info($"Massive {what} failed: {MassiveStatusText.Describe(failed)}");
        }
        return status == MassiveStatus.OpSuccess;
    }

    /// <summary>A native call, or null where there is no library; a library that fails to load turns the service unsupported.</summary>
    private T? Native<T>(Func<IMassiveNativeApi, T> call) where T : struct
    {
        if (_api is null || !_supported || _disposed)
        {
            return null;
        }
        try
        {
            return call(_api);
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException
                                               or BadImageFormatException)
        {
            _supported = false;
            CompanionLog.Info($"Massive unsupported here, MassiveClient.dll did not load: {exception.Message}");
            return null;
        }
    }
}
