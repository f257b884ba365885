/*
 * Holds interfaces, enums and interop structs shared by the diagnostics, emulation, monetization,
 * networking, pairing and update code, in separate namespace blocks. The emulation seams accept
 * keyboard, mouse, virtual-pad and game-key output. Below them sit a uinput event sink and
 * Linux-only libc P/Invoke declarations whose structs follow kernel layouts. Monetization pairs an
 * internal native interface that returns MassiveStatus codes with a public IMassiveService that
 * exposes plain booleans and events. The flags enums give each value its own bit, so values can be
 * combined with bitwise OR.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace RalteVik.Companion.Diagnostics
{
    public interface IDriverRepair
    {
        /// <summary>
        /// Asynchronous because an install can take time; the outcome distinguishes success, a
        /// needed reboot and the ways the attempt can fail.
        /// </summary>
        System.Threading.Tasks.Task<DriverRepairOutcome> TryInstallAsync(System.Threading.CancellationToken cancellation = default);
    }
}
namespace RalteVik.Companion.Diagnostics
{
    public interface IFirewallRepair
    {
        bool TryRepair();
    }
}
namespace RalteVik.Companion.Emulation
{
    public interface IKeyboardOutput
    {
        /// <summary>
        /// Takes a code point as an int, so a character beyond the 16-bit range fits in one call.
        /// </summary>
        void TypeCharacter(int codepoint);
        void PressSpecial(SpecialKey key);
        void SetCtrl(bool down);
    }
}
namespace RalteVik.Companion.Emulation
{
    public interface IMouseOutput
    {
        void Move(int dx, int dy);
        /// <summary>
        /// Takes a set of buttons, so Left | Right (3) covers both at once.
        /// </summary>
        void SetButtons(MouseButtons buttons);
        void Scroll(int delta);
    }
}
namespace RalteVik.Companion.Emulation
{
    public interface IVirtualPad
    {
        void Connect();
        void SetState(Session.PadState state);
        void Neutral();
    }
}
namespace RalteVik.Companion.Emulation
{
    public interface IVirtualPadFactory
    {
        IVirtualPad Create();
    }
}
namespace RalteVik.Companion.Emulation
{
    /// <summary>
    /// Left and Right use separate bits, and None (0) means no button is set.
    /// </summary>
    [Flags]
    public enum MouseButtons : ushort
    {
        None = 0,
        Left = 1,
        Right = 2,
    }
}
namespace RalteVik.Companion.Emulation
{
    /// <summary>
    /// Numbering starts at 1, so default(SpecialKey), which is zero, names no key.
    /// </summary>
    public enum SpecialKey : ushort
    {
        Backspace = 1,
        Enter = 2,
    }
}
namespace RalteVik.Companion.Emulation.GameKeys
{
    public enum GameKey
    {
        Up = 0,
        Down = 1,
        Left = 2,
        Right = 3,
        Action = 4,
        Confirm = 5,
    }
}
namespace RalteVik.Companion.Emulation.GameKeys
{
    /// <summary>
    /// Each bit is 1 shifted left by the matching GameKey value; for example, Confirm is 5 there
    /// and 1 &lt;&lt; 5 = 32 here. Converting between the two enums can therefore shift instead of
    /// switch.
    /// </summary>
    [Flags]
    public enum GameKeys
    {
        None = 0,
        Up = 1,
        Down = 2,
        Left = 4,
        Right = 8,
        Action = 16,
        Confirm = 32,
    }
}
namespace RalteVik.Companion.Emulation.GameKeys
{
    public interface IGameKeyOutput
    {
        /// <summary>
        /// Sets one key per call, pressed or released as the flag says.
        /// </summary>
        void SetKey(GameKey key, bool down);
    }
}
namespace RalteVik.Companion.Emulation.Uinput
{
    public interface IUinputEventSink
    {
        /// <summary>
        /// The type, code and value arguments match the fields of a Linux input_event.
        /// </summary>
        void Emit(ushort type, ushort code, int value);
        void Sync();
    }
}
namespace RalteVik.Companion.Emulation.Uinput
{
    /// <summary>
    /// The six ints follow the field order of the kernel input_absinfo struct, which the sequential
    /// struct layout preserves.
    /// </summary>
    public struct InputAbsInfo
    {
        public int Value;
        public int Minimum;
        public int Maximum;
        public int Fuzz;
        public int Flat;
        public int Resolution;
    }
}
namespace RalteVik.Companion.Emulation.Uinput
{
    /// <summary>
    /// Four 16-bit fields in the order of the kernel input_id struct.
    /// </summary>
    public struct InputId
    {
        public ushort Bustype;
        public ushort Vendor;
        public ushort Product;
        public ushort Version;
    }
}
namespace RalteVik.Companion.Emulation.Uinput
{
    /// <summary>
    /// SupportedOSPlatform makes the platform analyzer warn about calls from code not guarded for
    /// Linux.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("linux")]
    internal static class Libc
    {
        private const string LibcName = "libc";
        internal const int O_WRONLY = 1;
        internal const int O_NONBLOCK = 2048;
        internal const int EPERM = 1;
        internal const int ENOENT = 2;
        internal const int EACCES = 13;

        /// <summary>
        /// With SetLastError, errno can be read after a failed call with
        /// Marshal.GetLastPInvokeError and compared with EPERM, ENOENT or EACCES.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(LibcName, EntryPoint = "open", SetLastError = true)]
        internal static extern int Open(string path, int flags);

        [System.Runtime.InteropServices.DllImport(LibcName, EntryPoint = "close")]
        internal static extern int Close(int fd);

        /// <summary>
        /// These three overloads share the ioctl entry point; by-ref structs pass their address to
        /// the kernel.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(LibcName, EntryPoint = "ioctl", SetLastError = true)]
        internal static extern int Ioctl(int fd, nuint request, nint arg);

        [System.Runtime.InteropServices.DllImport(LibcName, EntryPoint = "ioctl", SetLastError = true)]
        internal static extern int Ioctl(int fd, nuint request, ref UinputSetup setup);

        [System.Runtime.InteropServices.DllImport(LibcName, EntryPoint = "ioctl", SetLastError = true)]
        internal static extern int Ioctl(int fd, nuint request, ref UinputAbsSetup abs);

        /// <summary>
        /// The count is in bytes; the result is the number of bytes written, or -1 on failure.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(LibcName, EntryPoint = "write", SetLastError = true)]
        internal static extern nint Write(int fd, ref InputEvent inputEvent, nuint count);
    }
}
namespace RalteVik.Companion.Emulation.Uinput
{
    public struct UinputAbsSetup
    {
        public ushort Code;
        /// <summary>
        /// Makes the two alignment bytes explicit, so AbsInfo sits at offset 4 as it does in the
        /// kernel uinput_abs_setup struct.
        /// </summary>
        private readonly ushort _padding;
        public InputAbsInfo AbsInfo;
    }
}
namespace RalteVik.Companion.Emulation.Uinput
{
    public struct UinputSetup
    {
        /// <summary>
        /// Id, Name and FfEffectsMax follow the field order of the kernel uinput_setup struct.
        /// </summary>
        public InputId Id;
        public DeviceName Name;
        public uint FfEffectsMax;
    }
}
namespace RalteVik.Companion.Monetization
{
    internal interface IMassiveNativeApi
    {
        MassiveStatus ShowInstallUI(bool show);
        MassiveStatus ShowTrayIcon(bool show);
        /// <summary>
        /// Returns nothing, so the initialization status can arrive only through the
        /// MassiveInitCallback argument. Delegates given to native code must stay referenced for as
        /// long as it may call them, or the garbage collector can collect them.
        /// </summary>
        void InitWithApiToken(string apiToken, MassiveOptions options, MassiveInitCallback callback, nint userData);
        MassiveStatus Start();
        MassiveStatus Stop();
        MassiveStatus IsStarted(out bool isStarted);
        MassiveStatus HideTaskbarUsage();
        MassiveStatus IsTaskbarUsageShown(out bool isShown);
        nint GetVersionPtr();
        void CleanUp();
        MassiveStatus SetStartedViaTaskbarCallback(MassiveCallback callback, nint context);
        MassiveStatus SetStoppedViaTaskbarCallback(MassiveCallback callback, nint context);
        MassiveStatus SetServiceAvailableCallback(MassiveCallback callback, nint context);
        MassiveStatus SetServiceUnavailableCallback(MassiveCallback callback, nint context);
    }
}
namespace RalteVik.Companion.Monetization
{
    public interface IMassiveService : IDisposable
    {
        bool IsSupported { get; }
        bool CanRetryInitialize { get; }
        string SdkVersion { get; }
        System.Threading.Tasks.Task<bool> InitializeAsync(string apiToken);
        bool Start();
        bool Stop();
        /// <summary>
        /// Nullable, so a third answer is possible besides started and stopped.
        /// </summary>
        bool? IsStarted();
        event Action<bool> StartedChanged;
        event Action<bool> AvailabilityChanged;
        event Action Initialized;
    }
}
namespace RalteVik.Companion.Monetization
{
    /// <summary>
    /// Cdecl must match the native side; context carries the pointer registered along with the
    /// callback.
    /// </summary>
    [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
    internal delegate void MassiveCallback(nint context);
}
namespace RalteVik.Companion.Monetization
{
    public static class MassiveDefaults
    {
        public const string ApiToken = "YOUR_MASSIVE_API_TOKEN";
    }
}
namespace RalteVik.Companion.Monetization
{
    [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
    internal delegate void MassiveInitCallback(MassiveStatus status, nint context);
}
namespace RalteVik.Companion.Monetization
{
    [Flags]
    internal enum MassiveOptions
    {
        None = 0,
        /// <summary>
        /// StopMassiveOnAppQuit is bit 0, so None | StopMassiveOnAppQuit equals 1.
        /// </summary>
        StopMassiveOnAppQuit = 1,
    }
}
namespace RalteVik.Companion.Monetization
{
    internal enum MassiveStatus
    {
        OpSuccess = 0,
        InvalidArgs = 1,
        UninitializedService = 2,
        InitializingService = 3,
        AlreadyStarted = 4,
        CorruptedInstallation = 5,
        /// <summary>
        /// InternalError (255) lies outside the 1 to 5 range of the other failure codes.
        /// </summary>
        InternalError = 255,
    }
}
namespace RalteVik.Companion.Net
{
    /// <summary>
    /// Byte-backed, so a packet's type fits in one byte; the values run from 1 to 13, and 0 is not
    /// named.
    /// </summary>
    public enum PacketType : byte
    {
        Input = 1,
        Heartbeat = 2,
        Pairing = 3,
        Mouse = 4,
        Scroll = 5,
        Key = 6,
        Status = 7,
        Ping = 8,
        DiscoveryProbe = 9,
        DiscoveryResponse = 10,
        Beacon = 11,
        Feedback = 12,
        FreezeFeedback = 13,
    }
}
namespace RalteVik.Companion.Net
{
    /// <summary>
    /// Fifteen bits are in use, with Guide at 1 &lt;&lt; 14; for example, pressing A and Start
    /// gives 1 | 128 = 129.
    /// </summary>
    [Flags]
    public enum PadButtons : ushort
    {
        None = 0,
        A = 1,
        B = 2,
        X = 4,
        Y = 8,
        LB = 16,
        RB = 32,
        Back = 64,
        Start = 128,
        LS = 256,
        RS = 512,
        DPadUp = 1024,
        DPadDown = 2048,
        DPadLeft = 4096,
        DPadRight = 8192,
        Guide = 16384,
    }
}
namespace RalteVik.Companion.Pairing
{
    public interface ITokenStore
    {
        PairingToken Load();
        void Save(PairingToken token);
        /// <summary>
        /// The stored token, or a new one that is saved before it is returned.
        /// </summary>
        PairingToken GetOrCreate();
    }
}
namespace RalteVik.Companion.Updates
{
    /// <summary>
    /// Explicit values fix the numbers even if members are reordered.
    /// </summary>
    public enum ApplyResult
    {
        AppliedAwaitingRestart = 0,
        LaunchingInstallerWillExit = 1,
        NotifyOnly = 2,
        Failed = 3,
    }
}
namespace RalteVik.Companion.Updates
{
    public interface IApplyGate
    {
        /// <summary>
        /// The gate offers both a current flag and an event, so a caller can check CanApplyNow and
        /// otherwise wait for BecameIdle.
        /// </summary>
        bool CanApplyNow { get; }
        event Action BecameIdle;
    }
}
namespace RalteVik.Companion.Updates
{
    public interface IAuthenticodeInspector
    {
        /// <summary>
        /// The caller supplies the subject fragments to match.
        /// </summary>
        bool IsSignedBySubject(string filePath, IReadOnlyList<string> subjectFragments);
    }
}
namespace RalteVik.Companion.Updates
{
    public interface IProcessLauncher
    {
        /// <summary>
        /// Reports only whether the process started; no process handle is returned.
        /// </summary>
        bool Start(string fileName, string arguments);
    }
}
namespace RalteVik.Companion.Updates
{
    public interface IUpdateApplier
    {
        /// <summary>
        /// Takes a file path that the parameter name marks as already verified.
        /// </summary>
        System.Threading.Tasks.Task<ApplyResult> ApplyAsync(string verifiedPath, Version version, System.Threading.CancellationToken cancellation);
    }
}
namespace RalteVik.Companion.Updates
{
    public interface IUpdateDownloader
    {
        /// <summary>
        /// Returns the file path of the download as a string.
        /// </summary>
        System.Threading.Tasks.Task<string> DownloadVerifiedAsync(AvailableUpdate update, System.Threading.CancellationToken cancellation = default);
    }
}
namespace RalteVik.Companion.Updates
{
    public enum UpdateState
    {
        Idle = 0,
        Checking = 1,
        Downloading = 2,
        PendingApply = 3,
        Applied = 4,
        Failed = 5,
        /// <summary>
        /// ReadyToRestart comes after Failed in numeric order, so comparing values numerically does
        /// not follow the update lifecycle.
        /// </summary>
        ReadyToRestart = 6,
    }
}
