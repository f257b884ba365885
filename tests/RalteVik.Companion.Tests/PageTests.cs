using System.Diagnostics;
using System.Net;
using System.Text.Json;
using RalteVik.Companion.UiShared;

namespace RalteVik.Companion.Tests;

/// <summary>
/// The embedded page in headless Chromium, with a recorder as its chrome.webview: every message
/// is dispatched to it and every control clicked; the dumped page holds what it showed and posted.
/// </summary>
public sealed class PageTests
{
    private const string Drive = """
        const d = window.__raltevikDispatch, click = (s, i) => document.querySelectorAll(s)[i || 0].click();
        const row = (slot, state, device) => ({ slot, state, device, latencyMs: 12.4, batteryPercent: 80, charging: true, signalLevel: 3 });
        d({ type: 'init', version: '9.8.7', token: 'PAGETOKEN', qrPngBase64: 'iVBORw0KGgo=', hostEndpoint: '192.168.1.20:7777', players: [row(0, 'connected', '10.0.0.9')] });
        d({ type: 'updateSettings', autoUpdate: true });
        d({ type: 'massiveState', supported: true, configured: true, enabled: true, needsNotice: true, sdkVersion: 'SDK-1.5' });
        d({ type: 'updateStatus', state: 'available', version: '9.9.0' });
        d({ type: 'listenerStats', datagrams: 42, port: 7777, lastSource: '10.0.0.9:5000', lastAtUtc: '12:00:00 UTC', localAddresses: '192.168.1.20', phonesHearingUs: '10.0.0.8' });
        d({ type: 'games', games: [
          { id: 'g1', title: 'Playable One', genre: 'Racing', desc: '', artUrl: 'data:,', installed: false, ctaLabel: 'Play', ctaUrl: 'http://127.0.0.1:9/g1', playUrl: 'http://127.0.0.1:9/play' },
          { id: 'g2', title: 'Store Two', genre: '', desc: '', artUrl: 'data:,', installed: false, ctaLabel: 'Get', ctaUrl: 'http://127.0.0.1:9/g2', playUrl: null }] });
        d({ type: 'recentGames', ids: ['g2'] });
        d({ type: 'players', players: [row(0, 'connected', '10.0.0.9'), row(1, 'silent', '10.0.0.10')] });
        click('#copy-token'); click('#disconnect-all'); click('#players button', 1);
        d({ type: 'pairing', token: 'NEWTOKEN', qrPngBase64: null, hostEndpoint: null });
        d({ type: 'listenerStatus', diagnosis: 'The firewall rule is missing.', fixable: true, fixFeature: 'firewall' });
        click('#banner-fix');
        d({ type: 'listenerStatus', diagnosis: 'The driver is missing.', fixable: true, fixFeature: 'driver' });
        click('#banner-fix');
        click('#games .card button', 0); click('#overlay-close'); click('#recent .card button', 0);
        click('#auto-update'); click('#keyboard-mode'); click('#massive'); click('#notice-keep');
        document.getElementById('posted').textContent = JSON.stringify(window.posted);
        """;

    [Fact]
    public void ThePageShowsEveryMessageAndPostsEveryCommand()
    {
        var dir = Directory.CreateTempSubdirectory("raltevik-page-").FullName;
        foreach (var file in new[] { "index.html", "app.js" })
        {
            using var resource = typeof(UiAssets).Assembly.GetManifestResourceStream("webui/" + file)!;
            using var copy = File.Create(Path.Combine(dir, file));
            resource.CopyTo(copy);
        }
        File.WriteAllText(Path.Combine(dir, "drive.js"), Drive);
        File.WriteAllText(Path.Combine(dir, "harness.html"), File.ReadAllText(Path.Combine(dir, "index.html"))
            .Replace("<script src=\"app.js\">", "<script>window.posted = []; window.chrome = { webview: { postMessage: m => window.posted.push(m) } };</script><script src=\"app.js\">")
            .Replace("</body>", "<pre id=\"posted\"></pre><script src=\"drive.js\"></script></body>"));

        var page = DumpDom(dir, "harness.html");
        var text = WebUtility.HtmlDecode(page);
        var posted = JsonDocument.Parse(text.Split("<pre id=\"posted\">")[1].Split("</pre>")[0]).RootElement
            .EnumerateArray().Select(m => m.GetRawText()).ToList();

        Assert.Equal(
        [
            """{"type":"ready"}""", """{"type":"copyToken"}""", """{"type":"disconnect"}""", """{"type":"disconnectPlayer","slot":1}""",
            """{"type":"fixFirewall"}""", """{"type":"installDriver"}""",
            """{"type":"gameLaunched","id":"g1"}""", """{"type":"gameOverlayOpened","id":"g1"}""", """{"type":"gameOverlayClosed"}""",
            """{"type":"gameLaunched","id":"g2"}""", """{"type":"openUrl","url":"http://127.0.0.1:9/g2"}""",
            """{"type":"setAutoUpdate","enabled":false}""", """{"type":"setKeyboardMode","enabled":true}""",
            """{"type":"setMassive","enabled":false}""", """{"type":"massiveNoticeAck","keep":true}""",
        ], posted);
        foreach (var shown in new[] { "v9.8.7", "NEWTOKEN", "10.0.0.10", "silent", "12 ms", "80% ⚡", "Update v9.9.0 available",
                     "The driver is missing.", ">42<", "12:00:00 UTC", "10.0.0.8", "SDK-1.5", "Store Two", "Playable One" })
        {
            Assert.Contains(shown, text);
        }
        Directory.Delete(dir, recursive: true);
    }

    private static string DumpDom(string dir, string file)
    {
        var chromium = new ProcessStartInfo("chromium",
        [
            "--headless", "--no-sandbox", "--disable-gpu", "--no-first-run", "--disable-background-networking",
            "--disable-component-update", "--disable-sync", "--disable-quic", "--user-data-dir=" + Path.Combine(dir, "profile"),
            "--virtual-time-budget=3000", "--dump-dom", new Uri(Path.Combine(dir, file)).AbsoluteUri,
        ])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using var process = Process.Start(chromium)!;
        var output = process.StandardOutput.ReadToEndAsync();
        _ = process.StandardError.ReadToEndAsync();
        Assert.True(process.WaitForExit(60_000));
        return output.Result;
    }
}
