// Each job from the real start: the host stand-in loads the plugins and its Chromium shows the game's web UI.
using FieldGuide.Adapters;
using Xunit;

namespace FieldGuide.Tests;

/// <summary>
/// Runs each plugin behaviour end to end through HostRun, which starts the host process on a fresh
/// temporary game folder and connects Puppeteer to its page. A test may write the plugin's .cfg
/// before launch through the prepare callback. It then drives the host with typed commands such as
/// click, move, key, drag, wait and lang, and checks three things: lines the host prints,
/// JavaScript expressions evaluated in the page, and the .cfg on disk. The `await using` on every
/// run stops the host process when the test ends.
/// </summary>
public class HostTests
{
    private const string Window = "#slfg-window";
    /// <summary>
    /// Frame and Bar are JavaScript expressions, not selectors, so tests append a property and a
    /// comparison and hand the result to Until.
    /// </summary>
    private const string Frame = "document.querySelector('#slfg-window iframe')";
    private const string Bar = "document.querySelector('#slfg-window .slfg-download')";

    /// <summary>
    /// Runs inside the prepare callback, before the host process exists, so the plugin reads these
    /// settings on its first load; the path matches HostRun.Config.
    /// </summary>
    private static void Configure(string game, string text)
    {
        Directory.CreateDirectory(Path.Combine(game, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(game, "BepInEx", "config", "com.dev.survivallog.fieldguide.cfg"), text);
    }

    [Fact]
    public async Task LoadBindsTheSettingsInstallsTheHooksAndRunsTheTicker()
    {
        await using var host = await HostRun.Start();
        // WaitFor returns the whole first line holding the prefix, and that line must name
        // GuideTicker.
        Assert.Contains("GuideTicker", await host.WaitFor("[host] running:"));
        var config = File.ReadAllText(host.Config);
        // The game folder is a new temporary directory with no .cfg in it, so these lines are the
        // defaults the plugin writes when it binds its settings.
        foreach (var line in new[] { "[Window]", "Layout = 0.6,0.08,0.36,0.8", "TextSize = 80", "[Controls]", "Hotkey = Slash",
                     "[Site]", "Source = Auto", "[Interface]", "UiScale = 0" })
            Assert.Contains(line, config);
        var log = File.ReadAllText(Path.Combine(host.Game, "BepInEx", "plugins", "FieldGuide", "FieldGuide.log"));
        Assert.Contains("listening for panel messages", log);
        Assert.Contains("hotkeys are blocked while typing in the Field Guide", log);
        Assert.Contains("clicks over the Field Guide go to it", log);
        // With the toolkit present, the fallback note must not appear; the next test checks the
        // opposite case.
        Assert.DoesNotContain(OptionalLive.MissingNote, host.Output);
    }

    [Fact]
    public async Task WithoutTheToolkitTheFallbackIsLogged()
    {
        await using var host = await HostRun.Start(withToolkit: false);
        await host.WaitFor("[Info: Field Guide] " + OptionalLive.MissingNote);
    }

    [Fact]
    public async Task WithTheToolkitAnEditedUiScaleReachesIt()
    {
        await using var host = await HostRun.Start();
        // Edit only rewrites a line that already starts with "UiScale =", so it relies on the
        // default written at load, and the host keeps running while the file changes.
        host.Edit("UiScale", "120");
        await host.WaitFor("UI size of FieldGuide: 120%");
    }

    [Fact]
    public async Task ThePageScriptIsInstalledAndInstalledAgainAfterAReload()
    {
        await using var host = await HostRun.Start();
        // The optional chaining makes a missing button evaluate to false rather than throw, so
        // Until keeps polling.
        const string labelled = "document.querySelector('#hud [data-act=toggle]')?.textContent === 'Field Guide'";
        await host.Until(labelled);
        await host.Page.ReloadAsync();
        await host.Until("!!window.__slfieldguide && " + labelled);
    }

    [Fact]
    public async Task PageDiagnosticsAndUnknownMessagesAreLogged()
    {
        await using var host = await HostRun.Start();
        // Removing #phone should make the page script report that no phone was found. Of the two
        // messages, the one with the fieldguide prefix but an unknown verb is logged by the
        // plugin, and the other reaches the game.
        await host.Page.EvaluateExpressionAsync("document.getElementById('phone').remove();"
            + "window.vuplex.postMessage('slmod|fieldguide|bogus'); window.vuplex.postMessage('chat|hello')");
        await host.ShowWindow();
        await host.WaitFor("[Info: Field Guide] page: no phone found");
        await host.WaitFor("[Info: Field Guide] unknown page message: slmod|fieldguide|bogus");
        await host.WaitFor("[game] web UI message: chat|hello");
    }

    [Fact]
    public async Task TheHudButtonShowsAndHidesTheWindow()
    {
        await using var host = await HostRun.Start();
        await host.ShowWindow();
        await host.WaitFor("GET guide-data.example/offline/version.json");
        var over = await host.Centre(Window + " .slfg-body");
        host.Send("click " + over);
        // Centre gives "x y" while the host echoes "click x,y", hence the Replace.
        await host.WaitFor($"click {over.Replace(' ', ',')}: web UI");
        await host.Click(Window + " [data-act=max]");
        await host.Until($"document.querySelector('{Window}').getBoundingClientRect().width === innerWidth");
        await host.Click(Window + " [data-act=max]");
        // Restoring puts the window back at the default Layout x of 0.6, and 0.6 of a
        // 1280-pixel-wide view is 768.
        await host.Until($"Math.round(document.querySelector('{Window}').getBoundingClientRect().left) === 768");
        await host.Click("#hud [data-act=toggle]");
        await host.Until($"document.querySelector('{Window}').hidden");
        // Like ShowWindow, this pause lets the plugin hear that the window is hidden before the
        // same point is clicked again.
        host.Send("wait 0.2");
        host.Send("click " + over);
        await host.WaitFor($"click {over.Replace(' ', ',')}: game world");
    }

    [Fact]
    public async Task TheLookupKeyOpensWhatThePointerIsOverAndTogglesOverNothing()
    {
        await using var host = await HostRun.Start();
        // The pointer rests on the iron item, so the key opens that item's page rather than
        // toggling the window.
        host.Send("move " + await host.Centre("[data-item=iron]"));
        host.Send("key Slash");
        await host.Until(Frame + ".src === 'https://guide-site.example/items/iron'");
        await host.WaitFor("GET guide-site.example/items/iron 200");
        await host.Click(Window + " [data-act=home]");
        await host.Until(Frame + ".src === 'https://guide-site.example/'");
        // Home, then back, must return the frame to the item page, so the window keeps its own
        // history.
        await host.Click(Window + " [data-act=back]");
        await host.Until(Frame + ".src === 'https://guide-site.example/items/iron'");

        // Over the window the key belongs to the window.
        host.Send("move " + await host.Centre(Window + " .slfg-body"));
        // Over the window the web UI holds the keyboard, so the next Slash must leave the window
        // open.
        await host.WaitFor("web UI keyboard on");
        await SlashThenMove(host, 600, isHidden: false);
        Assert.Contains("[host] key Slash: web UI", host.Output);

        // The pointer was last moved to the game world at 600,650, where nothing is under it, so
        // this key closes the window.
        host.Send("key Slash");
        await host.Until($"document.querySelector('{Window}').hidden");

        // Not while typing in a text box of the web UI, nor with no key set.
        await host.Click("#chat-box");
        // With the chat box focused, the key must not reopen the window.
        await SlashThenMove(host, 601, isHidden: true);
        // The blur ends typing, so the last case tests only the setting of None.
        await host.Page.EvaluateExpressionAsync("document.activeElement.blur()");
        host.Edit("Hotkey", "None");
        // The button's title losing its key tip shows that the edited Hotkey has been read before
        // the key is tried.
        await host.Until("document.querySelector('#hud [data-act=toggle]').title === 'The Survival Log Database'");
        await SlashThenMove(host, 602, isHidden: true);
    }

    /// <summary>The key, then a move to the game world; by then a look-up would have happened.</summary>
    private static async Task SlashThenMove(HostRun host, int x, bool isHidden)
    {
        host.Send("key Slash");
        // Each call uses a different x because WaitFor returns the first matching line in all
        // output so far; a repeated "move 600,650" would match an earlier line at once.
        host.Send($"move {x} 650");
        await host.WaitFor($"move {x},650: game world");
        // Half a second gives a look-up time to open the window before its hidden state is read.
        await Task.Delay(500);
        Assert.Equal(isHidden, await host.Page.EvaluateExpressionAsync<bool>($"document.querySelector('{Window}').hidden"));
    }

    [Fact]
    public async Task TheViewCarriesTheTipTheBarAndTheLanguage()
    {
        await using var host = await HostRun.Start();
        await host.Until("document.querySelector('#hud [data-act=toggle]').title.includes('press / to look it up')");
        await host.ShowWindow();
        await host.Until(Bar + ".textContent === 'Download for offline (1 MB)'");
        // The title and the download bar switch to Chinese strings, and the size stays in the bar.
        host.Send("lang zh");
        await host.Until($"document.querySelector('{Window} .slfg-title').textContent === '野外指南' && {Bar}.textContent === '下载离线版（1 MB）'");
    }

    [Fact]
    public async Task DraggingAndLargerTextAreSavedAndTheWindowFollows()
    {
        await using var host = await HostRun.Start();
        await host.ShowWindow();
        // Centre rounds and formats with the invariant culture, so each part parses as an int.
        var at = (await host.Centre(Window + " .slfg-title")).Split(' ').Select(int.Parse).ToArray();
        host.Send($"drag {at[0]} {at[1]} {at[0] - 200} {at[1] + 100}");
        // Moved 200 px left and 100 px down, then held on screen: 0.8 high can start no lower than 0.2.
        await host.UntilConfig(",0.2,0.36,0.8\n");
        // Horizontally nothing is clamped: 0.6 − 200/1280 is about 0.444, saved as 0.44.
        Assert.Contains("Layout = 0.44", File.ReadAllText(host.Config));
        // The clamped y of 0.2 of a 720-pixel-high view is 144.
        await host.Until($"Math.round(document.querySelector('{Window}').getBoundingClientRect().top) === 144");

        await host.Click(Window + " [data-act=bigger]");
        // One step of bigger takes TextSize from the default 80 to 90, which the frame shows as a
        // zoom of 0.9.
        await host.UntilConfig("TextSize = 90\n");
        await host.Until(Frame + ".style.zoom === '0.9'");
    }

    [Fact]
    public async Task TheWindowTakesClicksAndKeysOverItAndTheGameGetsThemBack()
    {
        await using var host = await HostRun.Start();
        await host.ShowWindow();
        var over = await host.Centre(Window + " .slfg-body");
        // 600,650 lies outside the window, so the click goes to the game.
        host.Send("click 600 650");
        await host.WaitFor("click 600,650: game world");
        host.Send("move " + over);
        await host.WaitFor("web UI keyboard on");
        await host.WaitFor("IME guard on");
        host.Send("key B");
        host.Send("move 600 650");
        await host.WaitFor("web UI keyboard off");
        // While the pointer was over the window, B went to the web UI and never fired the game's
        // hotkey.
        Assert.Contains("[host] key B: web UI", host.Output);
        Assert.DoesNotContain("[game] hotkey B", host.Output);
        // Hotkeys stay blocked for one frame after the release.
        host.Send("wait 0.1");
        host.Send("key B");
        await host.WaitFor("[game] hotkey B: backpack");
    }

    [Fact]
    public async Task ThePhoneCarriesACompactGuideAndHoldsTheKeyboard()
    {
        await using var host = await HostRun.Start();
        await host.Click("#phone-button");
        // Opening the phone loads the guide into it and takes the keyboard until the phone closes.
        await host.Until("document.querySelector('#phone .slfg-guide iframe')?.src === 'https://guide-site.example/'");
        await host.WaitFor("web UI keyboard on");
        await host.WaitFor("GET guide-data.example/offline/version.json");
        await host.Click("#phone-close");
        await host.WaitFor("web UI keyboard off");
    }

    [Fact]
    public async Task OfflineWithoutACopyAsksForOneAndTheDownloadServesIt()
    {
        // Source is Offline and no offline copy exists, so the window asks for a download.
        await using var host = await HostRun.Start(prepare: game => Configure(game, "[Site]\nSource = Offline\n"));
        await host.ShowWindow();
        await host.Until($"document.querySelector('{Window} .slfg-need').textContent.startsWith('Source is set to Offline')");
        await host.Until(Bar + ".textContent === 'Download for offline (1 MB)'");
        await host.Click(Window + " .slfg-download");
        await host.Until(Bar + ".textContent.startsWith('Downloading ')");
        await host.WaitFor("[Info: Field Guide] offline copy ");
        // Once the copy is on disk, the frame moves to the local server and the bar hides.
        await host.Until(Frame + ".src.startsWith('http://127.0.0.1:') && " + Bar + ".hidden");
        Assert.True(File.Exists(Path.Combine(host.Game, "BepInEx", "plugins", "FieldGuide", "offline", "site", "items", "iron", "index.html")));
    }

    [Fact]
    public async Task TheSourceSettingPicksTheSiteOrTheServedCopy()
    {
        // A copy made by hand, with a version.txt and one page, is written before launch, while
        // Source = Online keeps the live site in use.
        await using var host = await HostRun.Start(prepare: game =>
        {
            var offline = Path.Combine(game, "BepInEx", "plugins", "FieldGuide", "offline");
            Directory.CreateDirectory(Path.Combine(offline, "site"));
            File.WriteAllText(Path.Combine(offline, "version.txt"), "v0");
            File.WriteAllText(Path.Combine(offline, "site", "index.html"), "<p>hand-made copy</p>");
            Configure(game, "[Site]\nSource = Online\n");
        });
        await host.ShowWindow();
        await host.Until(Frame + ".src === 'https://guide-site.example/'");
        // Switching to Auto while the host runs must pick the copy on disk.
        host.Edit("Source", "Auto");
        await host.Until(Frame + ".src.startsWith('http://127.0.0.1:') && "
            + $"document.querySelector('{Window} .slfg-source').textContent === 'Offline copy'");
        // The frame may be listed some time after its src changes, so this polls for up to five
        // seconds.
        for (var i = 0; i < 50 && !host.Page.Frames.Any(f => f.Url.StartsWith("http://127.0.0.1:")); i++) await Task.Delay(100);
        var copy = host.Page.Frames.First(f => f.Url.StartsWith("http://127.0.0.1:"));
        // The served page is the file written above, not a downloaded one.
        Assert.Contains("hand-made copy", await copy.GetContentAsync());
    }
}
