using RalteVik.Companion;
using RalteVik.Companion.Diagnostics;
using RalteVik.Companion.Emulation;
using RalteVik.Companion.Emulation.Uinput;
using RalteVik.Companion.Pairing;

// RalteVik Companion — console MVP. Default: every paired phone drives its own
// virtual Xbox 360 controller, over a LAN UDP transport.
//
//   --fake           development escape hatch: fake pad (neither the ViGEm nor
//                    the uinput driver needed); auto-on off Windows/Linux
//   --port <n>       UDP port (default 7777)
//   --token <v>      use a fixed pairing token
//   --max-players <n> 1..4 (default 4): each occupies one Xbox 360 slot and
//                    shows as its own controller in the game
//   --log            trace virtual-pad output to stdout
CompanionLog.Initialize(CompanionLog.DefaultPath);

// Flags are matched anywhere in args by exact text, so order does not matter and a repeated flag
// counts once.
var fake = args.Contains("--fake");
var log = args.Contains("--log");
// An unparsable or missing --port value falls back to the default port; no range check is made
// here.
var port = ParsePort(args) ?? CompanionHost.DefaultPort;

ITokenStore tokenStore = OperatingSystem.IsWindows()
    ? new RegistryTokenStore()
    : new FileTokenStore();
// A --token value takes precedence over the stored token and is not written back to the store
// here.
var token = ParseToken(args) ?? tokenStore.GetOrCreate();
// Out-of-range values (below 1 or above 4) fall back to the default rather than failing.
var maxPlayers = ParseMaxPlayers(args) ?? CompanionHost.DefaultMaxPlayers;

IVirtualPadFactory padFactory;
if (fake)
{
    padFactory = new FakePadFactory();
}
else if (OperatingSystem.IsWindows())
{
    padFactory = new ViGEmPadFactory();
}
else if (OperatingSystem.IsLinux())
{
    padFactory = new UinputPadFactory();
}
else
{
    // Platforms other than Windows and Linux always get the fake pad, even without --fake.
    padFactory = new FakePadFactory();
}

if (log)
{
    // Wrapping after the platform choice means --log traces whichever pad the host will really
    // drive, fake or not.
    padFactory = new LoggingPadFactory(padFactory, Console.Out);
}

// Must mirror the factory choice above so the startup banner never claims a real controller while
// the fake pad is in use.
var usingVirtualPad = !fake && (OperatingSystem.IsWindows() || OperatingSystem.IsLinux());

// Defaults stay fake on other platforms or with --fake; only the branches below swap in real
// devices.
IMouseOutput mouse = new FakeMouse();
IKeyboardOutput keyboard = new FakeKeyboard();

CompanionHost host;
try
{
    // Inside the try: the uinput devices are made here, and a missing or unwritable
    // /dev/uinput must end the program with its message like any other construction failure.
    if (!fake && OperatingSystem.IsWindows())
    {
        mouse = new Win32Mouse();
        keyboard = new Win32Keyboard();
    }
    else if (!fake && OperatingSystem.IsLinux())
    {
        mouse = new UinputMouse();
        keyboard = new UinputKeyboard();
    }

    host = new CompanionHost(
        padFactory, 
        port, 
        token, 
        mouse,
        keyboard,
        maxPlayers,
        tokenStore,
        advertiseDiscovery: true);
}
catch (InvalidOperationException e)
{
    // Construction failures are logged and end the program before anything is printed or run.
    CompanionLog.Error(e.Message);
    return;
}

// Disposing the host neutrals every pad, so a game never sees a stuck input after the console
// exits.
using (host)
{
    Console.WriteLine(
        usingVirtualPad 
            ? "Virtual Xbox 360 controller connected." 
            : "Fake pad connected (no driver) — for development and testing only.");

    Console.WriteLine($"Listening on UDP port {port} (up to {maxPlayers} players).");
    // Handlers are attached before RunBlocking, which never returns until the listener stops.
    host.PlayerPaired += (slot, remote) => Console.WriteLine($"P{slot + 1} connected ({remote.Address}).");
    host.PlayerDisconnected += slot => Console.WriteLine($"P{slot + 1} went silent.");
    host.PlayerReconnected += (slot, remote) => Console.WriteLine($"P{slot + 1} resumed ({remote.Address}).");

    // Printed after the handlers are attached and before RunBlocking, which blocks this thread.
    PrintPairingPayload(host);
    host.RunBlocking();
}

static void PrintPairingPayload(CompanionHost host)
{
    // UTF-8 so the QR modules are not mangled by a non-UTF-8 stdout (e.g. a
    // Windows cmd.exe at a legacy code page). Harmless if the terminal ignores it.
    try { Console.OutputEncoding = System.Text.Encoding.UTF8; }
    catch (IOException) { /* no console buffer (e.g. redirected) */ }

    var payload = host.BuildPairingPayload();
    if (payload is null)
    {
        Console.WriteLine("No LAN address found — connect manually once networking is up.");
        Console.WriteLine("Pairing token: " + host.Token.Value);
        return;
    }

    // Re-queried for the manual lines; it may differ from the list the payload was built from if
    // the network changed in between.
    var addresses = RalteVik.Companion.Net.LanAddressLocator.Candidates();
    Console.WriteLine();
    Console.WriteLine("Scan with the RalteVik app to connect:");
    Console.WriteLine();
    Console.WriteLine(ConsoleQr.Render(payload));
    Console.WriteLine("Or connect manually:");
    Console.WriteLine("  address: " + string.Join("   ", addresses.Select(a => $"{a}:{host.Port}")));
    Console.WriteLine("  token:   " + host.Token.Value);
}

static int? ParsePort(string[] args)
{
    var i = Array.IndexOf(args, "--port");
    // A flag given as the last argument has no value and is treated as absent.
    if (i < 0 || i + 1 >= args.Length)
    {
        return null;
    }
    return int.TryParse(args[i + 1], out var p) ? p : null;
}

static int? ParseMaxPlayers(string[] args)
{
    var i = Array.IndexOf(args, "--max-players");
    if (i < 0 || i + 1 >= args.Length)
    {
        return null;
    }
    if (!int.TryParse(args[i + 1], out var n) || n < 1 || n > 4)
    {
        return null;
    }
    return n;
}

static PairingToken? ParseToken(string[] args)
{
    var i = Array.IndexOf(args, "--token");
    if (i < 0 || i + 1 >= args.Length)
    {
        return null;
    }
    return PairingToken.FromValue(args[i + 1]);
}
