// The plugin's adapters, through the host API stand-ins: settings, log, ticker, offline copy and its server.
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using FieldGuide.Adapters;
using FieldGuide.Core;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FieldGuide.Tests;

/// <summary>
/// The assembly turns off test parallelization, which these tests depend on: GuideTicker.Log,
/// Console.Out, the one Site per process and its PublishedSha256 are all shared process-wide.
/// </summary>
public class AdapterTests
{
    /// <summary>
    /// Each call makes a new temporary subdirectory, so no test sees another's files; none of them
    /// are deleted afterwards.
    /// </summary>
    private static string TempFolder() => Directory.CreateTempSubdirectory("fieldguide-test").FullName;

    private static async Task Until(Func<bool> condition)
    {
        // Polls at most 200 times, 100 ms apart (about 20 seconds), and then asserts once more, so
        // a timeout fails the test instead of hanging it.
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition());
    }

    private static string Ask(LocalServer server, string request)
    {
        // Base is only set after Start, so the server must be started before this. A new
        // connection is opened for every request.
        using var client = new TcpClient("127.0.0.1", new Uri(server.Base!).Port);
        client.GetStream().Write(Encoding.ASCII.GetBytes(request));
        using var reader = new StreamReader(client.GetStream());
        // ReadToEnd returns only when the server closes the connection, so each call relies on one
        // answer per connection.
        return reader.ReadToEnd();
    }

    [Fact]
    public void GuideSettingsClampWhatTheFileHoldsAndWhatIsSaved()
    {
        var path = Path.Combine(TempFolder(), "guide.cfg");
        // TextSize is above its ceiling. In the layout, x plus w and y plus h both go past 1, and
        // h is below its floor.
        File.WriteAllText(path, "[Window]\nTextSize = 200\nLayout = 0.9,0.95,0.3,0.01\n");
        var settings = new GuideSettings(new ConfigFile(path, false));
        Assert.Equal(150, settings.TextSize);
        // Layout 0.9,0.95,0.3,0.01 becomes 0.7,0.8,0.3,0.2: h is raised to 0.2, then x is pulled
        // to 1 - 0.3 and y to 1 - 0.2. The hotkey is absent from the file and comes back as Slash.
        Assert.Equal(new WindowLayout(0.7, 0.8, 0.3, 0.2), settings.Layout);
        Assert.Equal(KeyCode.Slash, settings.Hotkey);

        // Saved values are clamped too: x 0.95 with w 0.3 is stored as 0.7, and text size 10 is
        // stored as 50. The second ConfigFile shows they reached the file.
        settings.SaveLayout(new WindowLayout(0.95, 0.1, 0.3, 0.5));
        settings.SaveTextSize(10);
        var reread = new GuideSettings(new ConfigFile(path, false));
        Assert.Equal(new WindowLayout(0.7, 0.1, 0.3, 0.5), reread.Layout);
        Assert.Equal(50, reread.TextSize);
    }

    [Fact]
    public void GuideLogRaisesHookFailuresToErrorsAndKeepsEveryLineInItsFile()
    {
        var path = Path.Combine(TempFolder(), "FieldGuide.log");
        var console = new StringWriter();
        var before = Console.Out;
        // Console output is captured to read the log source's lines, and it is restored in finally
        // so that a throw does not leave later tests writing into this StringWriter.
        Console.SetOut(console);
        try
        {
            var log = new GuideLog(new ManualLogSource("Field Guide"), path);
            log.Write("could not hook panel messages, the HUD button and the window will do nothing: gone");
            log.Write("listening for panel messages");
        }
        finally { Console.SetOut(before); }
        // The hook-failure line comes out at Error level and the other at Info. Both also land in
        // the file, each after a prefix.
        Assert.Contains("[Error: Field Guide] could not hook panel messages", console.ToString());
        Assert.Contains("[Info: Field Guide] listening for panel messages", console.ToString());
        var lines = File.ReadAllLines(path);
        Assert.Equal(2, lines.Length);
        Assert.EndsWith(" listening for panel messages", lines[1]);
    }

    [Fact]
    public void GuideTickerReportsEachDistinctFailureOnceAndGoesQuietAfterTwenty()
    {
        var lines = new List<string>();
        GuideTicker.Log = lines.Add;
        // ReportFailure is private and static, so it is reached by reflection.
        var report = typeof(GuideTicker).GetMethod("ReportFailure", BindingFlags.NonPublic | BindingFlags.Static)!;
        for (var i = 0; i < 25; i++)
        for (var again = 0; again < 2; again++)
            report.Invoke(null, [new InvalidOperationException("failure " + i)]);
        // 25 distinct messages sent twice each make 50 calls. The result is the first 20 messages
        // once each plus one closing notice; repeats and failures 20 to 24 add nothing.
        Assert.Equal(21, lines.Count);
        Assert.Contains("failure 19", lines[19]);
        Assert.Equal("20 distinct update failures reported; further ones are not logged", lines[20]);
    }

    [Fact]
    public void LocalServerAnswersFilesFoldersMissesAndRefusals()
    {
        var folder = TempFolder();
        var root = Path.Combine(folder, "site");
        Directory.CreateDirectory(Path.Combine(root, "items", "iron"));
        // secret.txt sits beside the site root, outside it, as the target of the traversal request
        // below.
        File.WriteAllText(Path.Combine(folder, "secret.txt"), "secret");
        File.WriteAllText(Path.Combine(root, "index.html"), "home");
        File.WriteAllText(Path.Combine(root, "404.html"), "missing");
        File.WriteAllText(Path.Combine(root, "style.css"), "b{}");
        File.WriteAllText(Path.Combine(root, "items", "iron", "index.html"), "iron");
        var server = new LocalServer(root, _ => { });
        server.Start();

        var css = Ask(server, "GET /style.css HTTP/1.1\r\nHost: x\r\n\r\n");
        Assert.StartsWith("HTTP/1.1 200 OK\r\n", css);
        // The length 3 is the byte count of b{}.
        Assert.Contains("Content-Type: text/css; charset=utf-8\r\nContent-Length: 3\r\n", css);
        Assert.EndsWith("\r\n\r\nb{}", css);
        Assert.EndsWith("home", Ask(server, "GET / HTTP/1.1\r\n\r\n"));
        // A folder asked for without a trailing slash serves its index.html.
        Assert.EndsWith("iron", Ask(server, "GET /items/iron HTTP/1.1\r\n\r\n"));
        var miss = Ask(server, "GET /items/gold HTTP/1.1\r\n\r\n");
        Assert.StartsWith("HTTP/1.1 404 Not Found", miss);
        // A miss returns 404 with the site's own 404.html as the body.
        Assert.EndsWith("missing", miss);
        // The percent-encoded dots are refused with 403, not answered with 404.
        Assert.StartsWith("HTTP/1.1 403 Forbidden", Ask(server, "GET /%2E%2E/secret.txt HTTP/1.1\r\n\r\n"));
        Assert.StartsWith("HTTP/1.1 405 Method Not Allowed", Ask(server, "POST / HTTP/1.1\r\n\r\n"));
        // A method other than GET or HEAD gets 405, and a request line that cannot be read gets
        // 400.
        Assert.StartsWith("HTTP/1.1 400 Bad Request", Ask(server, "hello\r\n\r\n"));
        var head = Ask(server, "HEAD /style.css HTTP/1.1\r\n\r\n");
        Assert.Contains("Content-Length: 3\r\n", head);
        // HEAD returns the same Content-Length as GET but no body.
        Assert.EndsWith("\r\n\r\n", head);
    }

    [Fact]
    public async Task OfflineCopyDownloadsFromTheSiteAndKeepsItsCopyWhenAChecksumFails()
    {
        var site = GuideSite.Site.Start();
        var folder = TempFolder();
        var copy = new OfflineCopy(folder, _ => { });
        copy.Download();
        await Until(() => copy.State is OfflineState.Ready);
        // The version is the first 12 hex digits of the zip's SHA-256, as version.json publishes
        // it, and 0 means there is no newer bundle pending.
        Assert.Equal(new OfflineState.Ready(site.Sha256[..12], 0), copy.State);
        Assert.True(File.Exists(Path.Combine(folder, "site", "items", "iron", "index.html")));

        // Publishes a checksum that does not match the zip, so this download fails verification.
        site.PublishedSha256 = new string('0', 64);
        try
        {
            // A new OfflineCopy over the same folder starts from the copy that the first download
            // left.
            var again = new OfflineCopy(folder, _ => { });
            again.Download();
            await Until(() => again.State is OfflineState.Failed);
            Assert.True(((OfflineState.Failed)again.State).KeptCopy);
            var server = new LocalServer(again.SiteFolder, _ => { });
            server.Start();
            // The kept copy is still served, even with a trailing slash on the folder.
            Assert.StartsWith("HTTP/1.1 200 OK", Ask(server, "GET /items/iron/ HTTP/1.1\r\n\r\n"));
        }
        finally { site.PublishedSha256 = null; }
    }
}
