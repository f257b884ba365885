using RalteVik.Companion.AvaloniaShell;

namespace RalteVik.Companion.Tests;

/// <summary>The rules that live in the Linux shell: one instance at a time, and the page it loads.</summary>
public sealed class ShellTests
{
    [Fact]
    public async Task ASecondInstanceIsRefusedUntilTheFirstLetsGoWithinTheWait()
    {
        Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", Directory.CreateTempSubdirectory("raltevik-run-").FullName);
        var first = SingleInstanceLock.TryAcquire();
        Assert.NotNull(first);
        Assert.Null(SingleInstanceLock.TryAcquire());

        // An instance restarting after an update waits for the old one to exit.
        var restarted = Task.Run(() => SingleInstanceLock.TryAcquire(TimeSpan.FromSeconds(5)));
        await Task.Delay(300);
        first.Dispose();
        using var second = await restarted;
        Assert.NotNull(second);
    }

    [Fact]
    public void TheWrapperPageLoadsTheShimBeforeTheApp()
    {
        var version = "test-" + Guid.NewGuid().ToString("N");
        var wrapper = WrapperAssets.EnsurePrepared(version);
        try
        {
            var html = File.ReadAllText(wrapper);
            Assert.Contains("<script src=\"cef-shim.js\"></script><script src=\"app.js\">", html);
            Assert.Contains("raltevikHost.postMessage(JSON.stringify(message))",
                File.ReadAllText(Path.Combine(Path.GetDirectoryName(wrapper)!, "cef-shim.js")));
        }
        finally
        {
            Directory.Delete(Path.GetDirectoryName(wrapper)!, recursive: true);
        }
    }

    [Fact]
    public void APageFolderThatTheFirstStartLeftHalfWrittenIsExtractedAgain()
    {
        var version = "test-" + Guid.NewGuid().ToString("N");
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalteVik", "webui", version);
        Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(root, "index.html"), "<!DOCTYPE");
        try
        {
            Assert.Contains("<script src=\"cef-shim.js\"></script><script src=\"app.js\">", File.ReadAllText(WrapperAssets.EnsurePrepared(version)));
            Assert.True(File.Exists(Path.Combine(root, "app.js")));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }
}
