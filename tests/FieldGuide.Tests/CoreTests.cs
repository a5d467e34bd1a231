// The rules the jobs rest on, in FieldGuide.Core.
using FieldGuide.Core;
using Xunit;

namespace FieldGuide.Tests;

/// <summary>
/// Pure rules, checked with no files, sockets or frames.
/// </summary>
public class CoreTests
{
    /// <summary>
    /// Each command with its expected arguments maps to its own type. Anything else becomes
    /// Unknown: a known word with an extra part, a non-numeric size, NaN in a rectangle, a phone
    /// flag other than 0 or 1, or text without the prefix.
    /// </summary>
    [Theory]
    [InlineData("slmod|fieldguide|ready", typeof(PageCommand.Ready))]
    [InlineData("slmod|fieldguide|noscript", typeof(PageCommand.NoScript))]
    [InlineData("slmod|fieldguide|toggle", typeof(PageCommand.Toggle))]
    [InlineData("slmod|fieldguide|shown|0.1,0.2,0.3,0.4", typeof(PageCommand.Shown))]
    [InlineData("slmod|fieldguide|dragging", typeof(PageCommand.Dragging))]
    [InlineData("slmod|fieldguide|hidden", typeof(PageCommand.Hidden))]
    [InlineData("slmod|fieldguide|moved|0.1,0.2,0.3,0.4", typeof(PageCommand.Moved))]
    [InlineData("slmod|fieldguide|textsize|120", typeof(PageCommand.TextSized))]
    [InlineData("slmod|fieldguide|download", typeof(PageCommand.Download))]
    [InlineData("slmod|fieldguide|phone|1", typeof(PageCommand.Phone))]
    [InlineData("slmod|fieldguide|ready|x", typeof(PageCommand.Unknown))]
    [InlineData("slmod|fieldguide|textsize|big", typeof(PageCommand.Unknown))]
    [InlineData("slmod|fieldguide|shown|0.1,0.2,NaN,0.4", typeof(PageCommand.Unknown))]
    [InlineData("slmod|fieldguide|phone|2", typeof(PageCommand.Unknown))]
    [InlineData("someone else's message", typeof(PageCommand.Unknown))]
    public void PageCommandParsesEachCommandAndTurnsTheRestIntoUnknown(string message, Type expected) =>
        Assert.IsType(expected, PageCommand.Parse(message));

    [Fact]
    public void PageCommandClampsWhatItCarries()
    {
        // Text size 400 is clamped to 150. Moved 0.9,-1,0.3,0.5 becomes x 0.7 (1 - 0.3) and y 0.
        Assert.Equal(new PageCommand.TextSized(150), PageCommand.Parse("slmod|fieldguide|textsize|400"));
        Assert.Equal(new PageCommand.Moved(new WindowLayout(0.7, 0, 0.3, 0.5)), PageCommand.Parse("slmod|fieldguide|moved|0.9,-1,0.3,0.5"));
        Assert.Equal(new PageCommand.Phone(false), PageCommand.Parse("slmod|fieldguide|phone|0"));
    }

    [Fact]
    public void SitePathFindsFilesAndFoldersAndRefusesTraversal()
    {
        var files = new HashSet<string> { "index.html", "items/iron/index.html", "style.css" };
        // The resolver checks membership only through the given predicate, using relative paths
        // with forward slashes.
        SiteFile Resolve(string target) => SitePath.Resolve(target, files.Contains);
        Assert.Equal(new SiteFile.Found("index.html"), Resolve("/"));
        Assert.Equal(new SiteFile.Found("items/iron/index.html"), Resolve("/items/iron/"));
        // The root and folder paths resolve to index.html, and the query string is dropped before
        // lookup.
        Assert.Equal(new SiteFile.Found("items/iron/index.html"), Resolve("/items/iron?x=1"));
        Assert.Equal(new SiteFile.Found("style.css"), Resolve("/style.css"));
        Assert.IsType<SiteFile.NotFound>(Resolve("/items/gold"));
        Assert.IsType<SiteFile.Refused>(Resolve("/../secret"));
        Assert.IsType<SiteFile.Refused>(Resolve("/%2E%2E/secret"));
        // Raw dots, percent-encoded dots and encoded slashes are all refused, so decoding has to
        // happen before the traversal check.
        Assert.IsType<SiteFile.Refused>(Resolve("/items%2F..%2F..%2Fsecret"));
    }

    [Fact]
    public void WindowLayoutParsesClampsAndFormats()
    {
        // Text that does not parse falls back to Default. Surrounding spaces are accepted.
        Assert.Equal(WindowLayout.Default, WindowLayout.Parse("not a layout"));
        Assert.Equal(new WindowLayout(0.7, 0.8, 0.3, 0.2), WindowLayout.Parse(" 0.9,0.95,0.3,0.01 "));
        // -2,-2,5,5 clamps to 0,0,1,1: the size is capped at 1, then the position is pulled into
        // range.
        Assert.Equal(new WindowLayout(0, 0, 1, 1), WindowLayout.Clamp(new NormalRect(-2, -2, 5, 5)));
        // Format writes comma-separated numbers, and Json writes the same four values under the
        // keys x, y, w and h.
        Assert.Equal("0.6,0.08,0.36,0.8", WindowLayout.Default.Format());
        Assert.Equal("{\"x\":0.6,\"y\":0.08,\"w\":0.36,\"h\":0.8}", WindowLayout.Default.Json());
    }

    [Fact]
    public void OfflineStateTakesThePublishedBundleAndOfflinePicksTheBase()
    {
        var bundle = new BundleInfo("v2", 3_000_000, "ab");
        // Missing takes the published size of 3,000,000 bytes. Ready under a different version
        // takes it as an update size. Ready under the same version keeps 0. Downloading is left
        // unchanged.
        Assert.Equal(new OfflineState.Missing(3_000_000), new OfflineState.Missing(0).WithSiteBundle(bundle));
        Assert.Equal(new OfflineState.Ready("v1", 3_000_000), new OfflineState.Ready("v1", 0).WithSiteBundle(bundle));
        Assert.Equal(new OfflineState.Ready("v2", 0), new OfflineState.Ready("v2", 0).WithSiteBundle(bundle));
        Assert.Equal(new OfflineState.Downloading(5, false), new OfflineState.Downloading(5, false).WithSiteBundle(bundle));
        // HasCopy is true for a failure that kept its copy and false for a download that had none.
        Assert.True(new OfflineState.Failed("x", true).HasCopy);
        Assert.False(new OfflineState.Downloading(5, false).HasCopy);

        // Auto prefers the local base and falls back to online. Online ignores the local copy.
        // Offline with no local copy gives null.
        Assert.Equal("local", Offline.BaseFor(SiteSource.Auto, "local", "online"));
        Assert.Equal("online", Offline.BaseFor(SiteSource.Auto, null, "online"));
        Assert.Equal("online", Offline.BaseFor(SiteSource.Online, "local", "online"));
        Assert.Null(Offline.BaseFor(SiteSource.Offline, null, "online"));
        // 300,000 bytes shows as 1 MB and 2,500,000 as 2 MB.
        Assert.Equal("1 MB", Offline.Megabytes(300_000));
        Assert.Equal("2 MB", Offline.Megabytes(2_500_000));
        // Percent stops at 99 even when the download is complete, and a total of 0 gives 0 rather
        // than a division by zero.
        Assert.Equal(99, Offline.Percent(1000, 1000));
        Assert.Equal(0, Offline.Percent(10, 0));
    }

    [Fact]
    public void GuideViewNamesTheHotkeyAndWordsTheBarForEachState()
    {
        // Fixes the base, the default layout and text size 80, so only the state, the language and
        // the key name vary.
        string View(OfflineState state, bool chinese = false, string key = "/") =>
            GuideView.Json("https://site", chinese, WindowLayout.Default, 80, state, key);
        // Ready with nothing pending gives a null bar and a tip that names the key.
        Assert.Equal("{\"base\":\"https://site\",\"layout\":{\"x\":0.6,\"y\":0.08,\"w\":0.36,\"h\":0.8},\"textSize\":80,"
            + "\"tip\":\"The Survival Log Database. Hover an item or a map location and press / to look it up\",\"bar\":null}",
            View(new OfflineState.Ready("v", 0)));
        // An empty key name drops the hover sentence from the tip.
        Assert.Contains("\"tip\":\"The Survival Log Database\"", View(new OfflineState.Ready("v", 0), key: ""));
        Assert.Contains("\"bar\":\"Download for offline (3 MB)\"", View(new OfflineState.Missing(3_000_000)));
        // The size appears only when it is known, so Missing(0) gives the bar without a size.
        Assert.Contains("\"bar\":\"Download for offline\"", View(new OfflineState.Missing(0)));
        Assert.Contains("\"bar\":\"Downloading 42%\"", View(new OfflineState.Downloading(42, false)));
        Assert.Contains("\"bar\":\"Update offline copy (3 MB)\"", View(new OfflineState.Ready("v", 3_000_000)));
        Assert.Contains("\"bar\":\"Download failed, try again\"", View(new OfflineState.Failed("x", false)));
        Assert.Contains("\"bar\":\"下载中 42%\"", View(new OfflineState.Downloading(42, false), chinese: true));
        Assert.Contains("按 / 即可查看", View(new OfflineState.Missing(0), chinese: true));
        // A null base is written as JSON null.
        Assert.StartsWith("{\"base\":null,", GuideView.Json(null, false, WindowLayout.Default, 80, new OfflineState.Missing(0), "/"));
    }

    [Fact]
    public void NormalRectTakesAPointFromACentredPivotWithYUp()
    {
        // The rectangle spans 0.6 to 0.9 across and 0.1 to 0.6 down, measured from the top.
        var right = new NormalRect(0.6, 0.1, 0.3, 0.5);
        // A 1000 x 500 mask with its pivot in the middle: (250, 100) is 0.75 across and 0.3 down.
        Assert.True(right.ContainsLocalPoint(250, 100, 1000, 500, 0.5, 0.5));
        // Local y -100 lies 150 above the bottom, which is 0.7 down and below the rectangle's 0.6
        // edge.
        Assert.False(right.ContainsLocalPoint(250, -100, 1000, 500, 0.5, 0.5));
        // Local x -250 is 250 pixels from the left edge, or 0.25 across, which is left of 0.6.
        Assert.False(right.ContainsLocalPoint(-250, 100, 1000, 500, 0.5, 0.5));
    }

    [Fact]
    public void ClickAreaLapsesAfterItsHoldAndOnForget()
    {
        var area = new ClickArea();
        var rect = new NormalRect(0, 0, 1, 1);
        Assert.Null(area.At(0));
        area.Heard(rect, 10);
        // Heard at time 10, the area still holds at 13 and is gone at 13.1, so the hold lasts 3
        // seconds and includes its end.
        Assert.Equal(rect, area.At(13));
        Assert.Null(area.At(13.1f));
        area.Heard(rect, 20);
        // Forget clears the area even inside its hold.
        area.Forget();
        Assert.Null(area.At(20));
    }

    [Fact]
    public void HotkeyAsksOnlyWhatItMustAndNamesKeysForTheTip()
    {
        // The throwing lambdas show that a key that is not down skips the third check and a
        // disabled hotkey skips the key check. When the key is down, a true third check stops it
        // from firing.
        Assert.False(Hotkey.Fires(true, () => false, () => throw new InvalidOperationException("asked while up")));
        Assert.False(Hotkey.Fires(false, () => throw new InvalidOperationException("asked while disabled"), () => false));
        Assert.False(Hotkey.Fires(true, () => true, () => true));
        Assert.True(Hotkey.Fires(true, () => true, () => false));
        // Names follow the key's character: None becomes empty, Slash becomes /, Alpha7 becomes 7
        // and LeftBracket becomes [, while F1 keeps its name.
        Assert.Equal(["", "/", "7", "[", "F1"], new[] { "None", "Slash", "Alpha7", "LeftBracket", "F1" }.Select(Hotkey.Name));
    }

    [Fact]
    public void RequestLineReadsMethodAndTarget()
    {
        Assert.True(RequestLine.TryParse("HEAD /a HTTP/1.1", out var head));
        Assert.Equal("/a", head.Target);
        // HEAD is both readable and marked as head. POST parses but is not readable.
        Assert.True(head.IsHead && head.IsReadable);
        Assert.True(RequestLine.TryParse("POST /a HTTP/1.0", out var post));
        Assert.False(post.IsReadable);
        // Null, empty, two parts, a non-HTTP version and a double space all fail to parse.
        Assert.All(new[] { null, "", "GET /a", "GET /a FTP/1", "GET  /a HTTP/1.1" }, line => Assert.False(RequestLine.TryParse(line, out _)));
    }

    [Fact]
    public void BundleInfoReadsVersionJsonAndRefusesAnythingElse()
    {
        Assert.True(BundleInfo.TryParse("{\"version\":\"v1\",\"bytes\":12,\"sha256\":\"ab\"}", out var info));
        Assert.Equal(new BundleInfo("v1", 12, "ab"), info);
        // All three fields must be present with the right JSON types. A missing bytes field, a
        // numeric version, a quoted bytes value, an array or text that is not JSON is rejected.
        Assert.All(new[] { "{\"version\":\"v1\",\"sha256\":\"ab\"}", "{\"version\":1,\"bytes\":12,\"sha256\":\"ab\"}",
            "{\"version\":\"v1\",\"bytes\":\"12\",\"sha256\":\"ab\"}", "[1]", "not json" },
            json => Assert.False(BundleInfo.TryParse(json, out _)));
    }

    [Fact]
    public void JsTextEscapesWhatWouldEndOrBreakTheLiteral() =>
        Assert.Equal("\"a\\\"b\\\\c\\nd\\u2028e\\u0001\"", JsText.Literal("a\"b\\c\nd\u2028e\u0001"));
}
