/*
 * Declares the entry points of the native Massive client, all with the cdecl calling convention,
 * so the rest of the app can start, stop and query it and register for its notifications. Most
 * calls return a MassiveStatus code. Query results come back through out flags. The static
 * constructor installs a library resolver before any of these calls can run, so each one binds to
 * MassiveClient.dll in the application's base directory.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace RalteVik.Companion.Monetization;

// P/Invoke declarations for the native Massive client (MassiveClient.dll).
// Windows-only, like the library itself.
[SupportedOSPlatform("windows")]
internal static class MassiveNative
{
    // Resolved through the import resolver below rather than the default search,
    // which would not necessarily look in the application's own directory.
    private const string DllName = "MassiveClient";

    /// <summary>
    /// The token is marshalled as a UTF-8 C string. The callback is passed as a function pointer,
    /// so the caller must keep the delegate referenced for as long as native code may invoke it.
    /// </summary>
    [DllImport(DllName, EntryPoint = "MassiveInitWithAPIToken", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void InitWithApiToken(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string apiToken,
        MassiveOptions options,
        MassiveInitCallback callback,
        IntPtr userData);

    [DllImport(DllName, EntryPoint = "MassiveCleanUp", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void CleanUp();

    /// <summary>
    /// Returns a raw pointer rather than a string, so the marshaller will not try to free native
    /// memory as it would for a returned string. The caller reads the text from this pointer.
    /// </summary>
    [DllImport(DllName, EntryPoint = "MassiveGetVersion", CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr GetVersionPtr();

    /// <summary>
    /// U1 makes the bool a single byte. Default bool marshalling would pass a four-byte Win32 BOOL.
    /// </summary>
    [DllImport(DllName, EntryPoint = "MassiveShowInstallUI", CallingConvention = CallingConvention.Cdecl)]
    internal static extern MassiveStatus ShowInstallUI(
        [MarshalAs(UnmanagedType.U1)] bool show);

    [DllImport(DllName, EntryPoint = "MassiveShowTrayIcon", CallingConvention = CallingConvention.Cdecl)]
    internal static extern MassiveStatus ShowTrayIcon(
        [MarshalAs(UnmanagedType.U1)] bool show);

    [DllImport(DllName, EntryPoint = "MassiveStart", CallingConvention = CallingConvention.Cdecl)]
    internal static extern MassiveStatus Start();

    [DllImport(DllName, EntryPoint = "MassiveStop", CallingConvention = CallingConvention.Cdecl)]
    internal static extern MassiveStatus Stop();

    /// <summary>
    /// The answer arrives in the one-byte out flag. The return value reports only whether the query
    /// itself worked.
    /// </summary>
    [DllImport(DllName, EntryPoint = "MassiveIsStarted", CallingConvention = CallingConvention.Cdecl)]
    internal static extern MassiveStatus IsStarted(
        [MarshalAs(UnmanagedType.U1)] out bool isStarted);

    [DllImport(DllName, EntryPoint = "MassiveShowTaskbarUsage", CallingConvention = CallingConvention.Cdecl)]
    internal static extern MassiveStatus ShowTaskbarUsage();

    [DllImport(DllName, EntryPoint = "MassiveHideTaskbarUsage", CallingConvention = CallingConvention.Cdecl)]
    internal static extern MassiveStatus HideTaskbarUsage();

    [DllImport(DllName, EntryPoint = "MassiveIsTaskbarUsageShown", CallingConvention = CallingConvention.Cdecl)]
    internal static extern MassiveStatus IsTaskbarUsageShown(
        [MarshalAs(UnmanagedType.U1)] out bool isShown);

    /// <summary>
    /// As with initialization, the delegate must stay referenced while registered. The context
    /// pointer is passed through to the native side with the callback.
    /// </summary>
    [DllImport(DllName, EntryPoint = "MassiveStoppedViaTaskbarCallback", CallingConvention = CallingConvention.Cdecl)]
    internal static extern MassiveStatus SetStoppedViaTaskbarCallback(
        MassiveCallback callback, IntPtr context);

    [DllImport(DllName, EntryPoint = "MassiveStartedViaTaskbarCallback", CallingConvention = CallingConvention.Cdecl)]
    internal static extern MassiveStatus SetStartedViaTaskbarCallback(
        MassiveCallback callback, IntPtr context);

    [DllImport(DllName, EntryPoint = "MassiveSetServiceUnavailableCallback", CallingConvention = CallingConvention.Cdecl)]
    internal static extern MassiveStatus SetServiceUnavailableCallback(
        MassiveCallback callback, IntPtr context);

    [DllImport(DllName, EntryPoint = "MassiveSetServiceAvailableCallback", CallingConvention = CallingConvention.Cdecl)]
    internal static extern MassiveStatus SetServiceAvailableCallback(
        MassiveCallback callback, IntPtr context);

    // Assembly-wide: every [DllImport("MassiveClient")] in this assembly resolves
    // through it, loading the DLL from the application's base directory. Registered
    // on first use of this type, before any of its P/Invokes runs.
    static MassiveNative()
    {
        // Any other library name, or a failed load, returns IntPtr.Zero, which sends the runtime
        // back to its default probing. A resolver can be set only once per assembly.
        NativeLibrary.SetDllImportResolver(typeof(MassiveNative).Assembly, (name, _, _) =>
            name == DllName && NativeLibrary.TryLoad(
                Path.Combine(AppContext.BaseDirectory, "MassiveClient.dll"),
                out var handle)
                ? handle
                : IntPtr.Zero);
    }
}
