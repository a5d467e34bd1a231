/*
 * Stand-in for the game: lays out BepInEx/config and BepInEx/plugins under a game folder, starts the
 * guide site stand-in, creates the game's singletons with a Chromium web view in the web UI layer,
 * loads the plugins through the chainloader and runs about 30 frames a second, reading commands on
 * standard input between frames. A click or move asks the layer's ValidateRaycast first (y up):
 * claimed, it goes to the web view, else the game world gets it.
 *
 *   dotnet run --project stubs/Host -- [--without-toolkit] [game folder]
 *   move X Y | click X Y | drag X1 Y1 X2 Y2 | key NAME | type TEXT | lang zh|en | wait S | shot FILE.png | quit
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Show;
using GameCore.HotUpdate.ReduxUI;
using Host;
using UnityEngine;
using Vuplex.WebView;

const int Width = 1280, Height = 720;
const string PanelsScript = "[...document.querySelectorAll('[data-game-panel]')].map(e=>e.getBoundingClientRect())"
    + ".filter(r=>r.width>0).map(r=>[r.left,r.top,r.width,r.height])";
var domKeys = new Dictionary<KeyCode, string>
{
    [KeyCode.Return] = "Enter", [KeyCode.Equals] = "Equal", [KeyCode.LeftBracket] = "BracketLeft",
    [KeyCode.RightBracket] = "BracketRight", [KeyCode.BackQuote] = "Backquote",
};

var withoutToolkit = args.Contains("--without-toolkit");
Paths.GameRootPath = Path.GetFullPath(args.FirstOrDefault(a => !a.StartsWith("--")) ?? "game");
Directory.CreateDirectory(Paths.ConfigPath);
foreach (var plugin in Directory.GetDirectories(Path.Combine(AppContext.BaseDirectory, "plugins")))
{
    var installed = Path.Combine(Paths.PluginPath, Path.GetFileName(plugin));
    if (withoutToolkit && Path.GetFileName(plugin) == "ExiledToolkit")
    {
        if (Directory.Exists(installed)) Directory.Delete(installed, true);
        continue;
    }
    Directory.CreateDirectory(installed);
    foreach (var file in Directory.GetFiles(plugin)) File.Copy(file, Path.Combine(installed, Path.GetFileName(file)), true);
}

var site = GuideSite.Site.Start();
_ = SettingManager.Instance;
var view = await ChromiumWebView.Launch(site.ProxyAddress,
    new Uri(Path.Combine(AppContext.BaseDirectory, "ui", "index.html")).AbsoluteUri, Width, Height);
var mask = new StaticMask(new RectTransform(new Vector2(Width, Height), new Vector2(0.5f, 0.5f), new Vector2(Width / 2f, Height / 2f)));
var layer = new WebUILayer(new CanvasWebViewPrefab(view), mask);
ReduxUISystem.Instance.Layer = layer;
var hotkeys = new HotKeyManager();
Console.WriteLine("[host] browser at " + view.Browser.WebSocketEndpoint);

IL2CPPChainloader.Instance.Load(Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).Select(Assembly.LoadFrom));
Console.WriteLine("[host] running: " + string.Join(", ", PlayerLoop.Components.Select(c => c.GetType().Name)));

var commands = new BlockingCollection<string>();
new Thread(() =>
{
    while (Console.ReadLine() is { } line) commands.Add(line);
    commands.Add("quit");
}) { IsBackground = true }.Start();

while (true)
{
    if (!commands.TryTake(out var command)) await Frames(1);
    else if (!await Run(command.Split(' ', StringSplitOptions.RemoveEmptyEntries))) break;
}
await view.Browser.CloseAsync();
Environment.Exit(0);

async Task Frames(int count)
{
    for (var i = 0; i < count; i++)
    {
        PlayerLoop.RunFrame();
        hotkeys.Update();
        Input.EndFrame();
        await Task.Delay(33);
    }
}

async Task<bool> Claimed(string what, decimal x, decimal y)
{
    var panels = await view.Page.EvaluateExpressionAsync<float[][]>(PanelsScript);
    layer.Panels = panels.Select(p => new Rect(p[0], Height - p[1] - p[3], p[2], p[3])).ToArray();
    var claimed = layer.ValidateRaycast(new Vector2((float)x, Height - (float)y), null);
    Console.WriteLine($"[host] {what} {x},{y}: {(claimed ? "web UI" : "game world")}");
    return claimed;
}

async Task<bool> Run(string[] word)
{
    try
    {
        decimal N(int i) => decimal.Parse(word[i], CultureInfo.InvariantCulture);
        switch (word.FirstOrDefault())
        {
            case "move":
                // A pointer that the game world takes has left the web view.
                if (await Claimed("move", N(1), N(2))) await view.Page.Mouse.MoveAsync(N(1), N(2));
                else await view.Page.Mouse.MoveAsync(-1, -1);
                break;
            case "click":
                if (await Claimed("click", N(1), N(2))) await view.Page.Mouse.ClickAsync(N(1), N(2));
                break;
            case "drag":
                if (!await Claimed("drag", N(1), N(2))) break;
                await view.Page.Mouse.MoveAsync(N(1), N(2));
                await view.Page.Mouse.DownAsync();
                for (var step = 1; step <= 10; step++)
                {
                    await Frames(2);
                    var (x, y) = (N(1) + (N(3) - N(1)) * step / 10, N(2) + (N(4) - N(2)) * step / 10);
                    if (layer.ValidateRaycast(new Vector2((float)x, Height - (float)y), null)) await view.Page.Mouse.MoveAsync(x, y);
                }
                await view.Page.Mouse.UpAsync();
                break;
            case "key":
                var key = Enum.Parse<KeyCode>(word[1], true);
                Input.Press(key);
                // The web UI hears keys only while its layer has the keyboard.
                if (layer.IsKeyboardEnabled)
                    await view.Page.Keyboard.PressAsync(domKeys.GetValueOrDefault(key,
                        key is >= KeyCode.A and <= KeyCode.Z ? "Key" + key : key is >= KeyCode.Alpha0 and <= KeyCode.Alpha9 ? "Digit" + (key - KeyCode.Alpha0) : key.ToString()));
                Console.WriteLine($"[host] key {key}" + (layer.IsKeyboardEnabled ? ": web UI" : ""));
                await Frames(1);
                break;
            case "type":
                await view.Page.Keyboard.TypeAsync(string.Join(' ', word.Skip(1)));
                break;
            case "lang":
                SettingManager.Instance.Language = word[1];
                break;
            case "wait":
                await Frames((int)(N(1) * 30));
                break;
            case "shot":
                await view.Page.ScreenshotAsync(word[1]);
                Console.WriteLine("[host] shot " + word[1]);
                break;
            case "quit":
                return false;
            default:
                Console.WriteLine("[host] commands: move X Y, click X Y, drag X1 Y1 X2 Y2, key NAME, type TEXT, lang zh|en, wait S, shot FILE.png, quit");
                break;
        }
    }
    catch (Exception failure)
    {
        Console.WriteLine($"[host] {string.Join(' ', word)} failed: {failure.Message}");
    }
    return true;
}
