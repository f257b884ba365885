using System.Runtime.Versioning;

namespace RalteVik.Companion.Monetization;

// The real binding: the app never calls the native entry points directly. It
// goes through this surface, so `WindowsMassiveService` can be tested (and, if Massive
// ever ships a different binary, swapped) without touching it.
//
// Windows-only, like the native library it wraps.
[SupportedOSPlatform("windows")]
internal sealed class MassiveNativeApi : IMassiveNativeApi
{
    /// <summary>
    /// Each member forwards to the native call unchanged, so status codes and out values reach the
    /// caller exactly as the library returns them.
    /// </summary>
    public MassiveStatus ShowInstallUI(bool show) => MassiveNative.ShowInstallUI(show);

    public MassiveStatus ShowTrayIcon(bool show) => MassiveNative.ShowTrayIcon(show);

    /// <summary>
    /// No status comes back here; the outcome of initialization arrives later through the callback,
    /// together with userData.
    /// </summary>
    public void InitWithApiToken(string apiToken, MassiveOptions options,
        MassiveInitCallback callback, IntPtr userData)
        => MassiveNative.InitWithApiToken(apiToken, options, callback, userData);

    public MassiveStatus Start() => MassiveNative.Start();

    public MassiveStatus Stop() => MassiveNative.Stop();

    public MassiveStatus IsStarted(out bool isStarted) => MassiveNative.IsStarted(out isStarted);

    public MassiveStatus HideTaskbarUsage() => MassiveNative.HideTaskbarUsage();

    public MassiveStatus IsTaskbarUsageShown(out bool isShown)
        => MassiveNative.IsTaskbarUsageShown(out isShown);

    /// <summary>
    /// Returns the raw native pointer; turning it into a string is left to the caller.
    /// </summary>
    public IntPtr GetVersionPtr() => MassiveNative.GetVersionPtr();

    public void CleanUp() => MassiveNative.CleanUp();

    /// <summary>
    /// Native code keeps only a function pointer to the delegate, so the caller must keep the
    /// delegate reachable for as long as it is registered, or the GC may collect it.
    /// </summary>
    public MassiveStatus SetStartedViaTaskbarCallback(MassiveCallback callback,
        IntPtr context) => MassiveNative.SetStartedViaTaskbarCallback(callback, context);

    public MassiveStatus SetStoppedViaTaskbarCallback(MassiveCallback callback,
        IntPtr context) => MassiveNative.SetStoppedViaTaskbarCallback(callback, context);

    public MassiveStatus SetServiceAvailableCallback(MassiveCallback callback,
        IntPtr context) => MassiveNative.SetServiceAvailableCallback(callback, context);

    public MassiveStatus SetServiceUnavailableCallback(MassiveCallback callback,
        IntPtr context) => MassiveNative.SetServiceUnavailableCallback(callback, context);
}
