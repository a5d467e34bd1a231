/*
 * Stand-in for the game's Vuplex web view: Debian's Chromium, headless, driven through
 * PuppeteerSharp. window.vuplex.postMessage(m) reaches HandleMessageEmitted with m as it was posted,
 * and the view tracks whether a text box of the page has focus.
 */
using PuppeteerSharp;
using Vuplex.WebView;
using Vuplex.WebView.Internal;

namespace Host;

internal sealed class ChromiumWebView : BaseWebView, IWebView
{
    private const string Bridge =
        "window.vuplex={postMessage:m=>window.__hostMessage(String(m))};"
        + "addEventListener('focusin',e=>window.__hostFocus(e.target.matches('input,textarea')));"
        + "addEventListener('focusout',()=>window.__hostFocus(false));";

    private ChromiumWebView(IBrowser browser, IPage page)
    {
        Browser = browser;
        Page = page;
    }

    public IBrowser Browser { get; }
    public IPage Page { get; }

    public static async Task<ChromiumWebView> Launch(string proxy, string url, int width, int height)
    {
        var browser = await Puppeteer.LaunchAsync(new LaunchOptions
        {
            ExecutablePath = "/usr/bin/chromium",
            Headless = true,
            DefaultViewport = new ViewPortOptions { Width = width, Height = height },
            UserDataDir = Directory.CreateTempSubdirectory("host-chromium").FullName,
            Args =
            [
                "--no-sandbox", "--disable-gpu", "--disable-quic", "--no-first-run", "--disable-background-networking",
                "--disable-component-update", "--disable-sync", "--proxy-server=" + proxy, "--ignore-certificate-errors",
            ],
        });
        var view = new ChromiumWebView(browser, (await browser.PagesAsync())[0]);
        await view.Page.ExposeFunctionAsync("__hostMessage", (string message) =>
        {
            view.HandleMessageEmitted(message);
            return true;
        });
        await view.Page.ExposeFunctionAsync("__hostFocus", (bool focused) => view.IsTextInputFocused = focused);
        await view.Page.EvaluateExpressionOnNewDocumentAsync(Bridge);
        await view.Page.GoToAsync(url);
        return view;
    }

    /// <summary>Runs the script as the page's own; a page that is loading just misses it.</summary>
    public void ExecuteJavaScript(string javaScript, Il2CppSystem.Action<string>? resultCallback)
    {
        Page.EvaluateFunctionAsync<string>("s => String((0, eval)(s))", javaScript).ContinueWith(done =>
        {
            if (done.IsCompletedSuccessfully) resultCallback?.Invoke(done.Result);
        });
    }
}
