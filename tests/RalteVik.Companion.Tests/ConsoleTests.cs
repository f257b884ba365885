using System.Collections.Concurrent;
using System.Diagnostics;
using RalteVik.Companion.Net;

namespace RalteVik.Companion.Tests;

/// <summary>The console program as a user runs it, fed by a phone over loopback.</summary>
public sealed class ConsoleTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("raltevik-console-").FullName;

    public void Dispose() => Directory.Delete(_home, recursive: true);

    [Fact]
    public void ShowsTheQrAddressAndTokenAndKeepsTheTokenButNotAGivenOne()
    {
        var port = TestPhone.FreePort().ToString();
        string stored;
        using (var first = new RunningConsole(_home, "--fake", "--port", port, "--max-players", "3"))
        {
            stored = first.WaitFor("  token:")[10..];
            Assert.Contains($"Listening on UDP port {port} (up to 3 players).", first.Output);
            Assert.Contains(first.Output, line => line.StartsWith("Fake pad connected"));
            Assert.Contains(first.Output, line => line.Contains("█"));
            Assert.Contains(first.Output, line => line.StartsWith("  address: ") && line.Contains($":{port}"));
        }
        using (var given = new RunningConsole(_home, "--fake", "--port", port, "--token", "GIVEN123"))
        {
            Assert.Equal("  token:   GIVEN123", given.WaitFor("  token:"));
        }
        using var again = new RunningConsole(_home, "--fake", "--port", port);
        Assert.Equal(stored, again.WaitFor("  token:")[10..]);
    }

    [Fact]
    public void APairedPhoneShowsAsItsPlayerAndDrivesThePadTrace()
    {
        var port = TestPhone.FreePort();
        using var console = new RunningConsole(_home, "--fake", "--log", "--port", port.ToString(), "--max-players", "1", "--token", "TESTTOKEN");
        console.WaitFor("  token:");
        using TestPhone phone = new(port), second = new(port);

        Assert.True(phone.Pair("TESTTOKEN", "phone"));
        console.WaitFor("P1 connected (127.0.0.1).");
        phone.Send(PacketType.Input, TestPhone.InputPayload(PadButtons.A | PadButtons.DPadUp, leftY: 32767));
        console.WaitFor("[pad] P1 A+DPadUp L(0,32767) R(0,0) LT 0 RT 0");
        Assert.False(second.Pair("TESTTOKEN", "second"));
        console.WaitFor("P1 went silent.");
    }

    [Fact]
    public void WithoutFakeAndWithoutUinputItEndsWithTheUinputMessage()
    {
        if (File.Exists("/dev/uinput") || !OperatingSystem.IsLinux())
        {
            return;
        }
        using var console = new RunningConsole(_home, "--port", TestPhone.FreePort().ToString());

        Assert.True(console.Process.WaitForExit(10_000));
        console.Process.WaitForExit(); // drains the output readers
        Assert.Contains(console.Output, line => line.StartsWith("/dev/uinput does not exist") && line.Contains("modprobe uinput"));
    }

    private sealed class RunningConsole : IDisposable
    {
        private readonly BlockingCollection<string> _lines = [];

        public RunningConsole(string home, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet", ["RalteVik.Companion.dll", .. args])
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.Environment["XDG_CONFIG_HOME"] = home;
            start.Environment["XDG_DATA_HOME"] = home;
            start.Environment["RALTEVIK_BEACON_ADDRESS"] = "127.0.0.1";
            Process = Process.Start(start)!;
            Process.OutputDataReceived += (_, e) => Add(e.Data);
            Process.ErrorDataReceived += (_, e) => Add(e.Data);
            Process.BeginOutputReadLine();
            Process.BeginErrorReadLine();
        }

        public Process Process { get; }
        public ConcurrentQueue<string> Output { get; } = new();

        /// <summary>The first line, from now on, that starts with the text.</summary>
        public string WaitFor(string start)
        {
            var deadline = DateTime.UtcNow.AddSeconds(15);
            while (_lines.TryTake(out var line, deadline - DateTime.UtcNow > TimeSpan.Zero ? deadline - DateTime.UtcNow : TimeSpan.Zero))
            {
                if (line.StartsWith(start, StringComparison.Ordinal))
                {
                    return line;
                }
            }
            throw new TimeoutException($"No line starting \"{start}\" in:\n{string.Join("\n", Output)}");
        }

        public void Dispose()
        {
            if (!Process.HasExited)
            {
                Process.Kill();
            }
            Process.Dispose();
        }

        private void Add(string? line)
        {
            if (line is not null)
            {
                Output.Enqueue(line);
                _lines.Add(line);
            }
        }
    }
}
