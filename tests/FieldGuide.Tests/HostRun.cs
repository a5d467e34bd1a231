// Runs the host stand-in with the plugins as its own process, types its commands and reads what it
// prints; a second connection to its Chromium reads the web UI.
using System.Diagnostics;
using System.Globalization;
using PuppeteerSharp;
using Xunit;

namespace FieldGuide.Tests;

internal sealed class HostRun : IAsyncDisposable
{
    private readonly Process _process;
    private readonly List<string> _lines = new();
    private IBrowser? _browser;

    private HostRun(string game, bool withToolkit)
    {
        Game = game;
        var bin = new DirectoryInfo(AppContext.BaseDirectory);
        var root = bin;
        while (!File.Exists(Path.Combine(root.FullName, "FieldGuide.slnx"))) root = root.Parent!;
        var host = Path.Combine(root.FullName, "stubs", "Host", "bin", bin.Parent!.Name, bin.Name, "Host.dll");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(host);
        if (!withToolkit) start.ArgumentList.Add("--without-toolkit");
        start.ArgumentList.Add(game);
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
        _process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public string Game { get; }
    public IPage Page { get; private set; } = null!;
    public string Config => Path.Combine(Game, "BepInEx", "config", "com.dev.survivallog.fieldguide.cfg");
    public string Output { get { lock (_lines) return string.Join("\n", _lines); } }

    /// <summary>Starts the host on a new game folder, which <paramref name="prepare"/> may fill first.</summary>
    public static async Task<HostRun> Start(bool withToolkit = true, Action<string>? prepare = null)
    {
        var game = Directory.CreateTempSubdirectory("fieldguide-game").FullName;
        prepare?.Invoke(game);
        var run = new HostRun(game, withToolkit);
        var endpoint = (await run.WaitFor("[host] browser at ")).Split("browser at ")[1];
        run._browser = await Puppeteer.ConnectAsync(new ConnectOptions { BrowserWSEndpoint = endpoint, DefaultViewport = null });
        run.Page = (await run._browser.PagesAsync()).First(p => p.Url.EndsWith("index.html"));
        await run.WaitFor("page script ready");
        return run;
    }

    public void Send(string command) => _process.StandardInput.WriteLine(command);

    /// <summary>The first line holding the text, waiting for it as long as the host may take.</summary>
    public async Task<string> WaitFor(string text, int seconds = 30)
    {
        for (var i = 0; i < seconds * 10; i++)
        {
            lock (_lines)
                if (_lines.FirstOrDefault(l => l.Contains(text)) is { } line) return line;
            await Task.Delay(100);
        }
        throw new Xunit.Sdk.XunitException($"the host never said \"{text}\":\n{Output}");
    }

    public async Task Until(string script, int seconds = 15)
    {
        for (var i = 0; i < seconds * 10; i++)
        {
            if (await Page.EvaluateExpressionAsync<bool>(script)) return;
            await Task.Delay(100);
        }
        throw new Xunit.Sdk.XunitException($"the page never had {script}:\n{Output}");
    }

    /// <summary>Waits until the plugin's .cfg holds the text.</summary>
    public async Task UntilConfig(string text)
    {
        for (var i = 0; i < 150 && !File.ReadAllText(Config).Contains(text); i++) await Task.Delay(100);
        Assert.Contains(text, File.ReadAllText(Config));
    }

    /// <summary>The centre of the first element that matches, in the page's pixels.</summary>
    public async Task<string> Centre(string selector)
    {
        var r = await Page.EvaluateExpressionAsync<double[]>(
            $"(r => [r.left + r.width / 2, r.top + r.height / 2])(document.querySelector('{selector}').getBoundingClientRect())");
        return string.Join(' ', r.Select(n => Math.Round(n).ToString(CultureInfo.InvariantCulture)));
    }

    public async Task Click(string selector) => Send("click " + await Centre(selector));

    /// <summary>Shows the window with the HUD button; the commands after it come once the plugin has heard where it is.</summary>
    public async Task ShowWindow()
    {
        await Click("#hud [data-act=toggle]");
        await Until("!document.getElementById('slfg-window').hidden");
        Send("wait 0.2");
    }

    /// <summary>Changes a setting in the .cfg on disk, as a player's editor would.</summary>
    public void Edit(string key, string value) => File.WriteAllLines(Config,
        File.ReadAllLines(Config).Select(l => l.StartsWith(key + " =") ? key + " = " + value : l));

    public async ValueTask DisposeAsync()
    {
        _browser?.Disconnect();
        try { Send("quit"); } catch (IOException) { }
        if (!_process.WaitForExit(10_000)) _process.Kill(true);
    }
}
