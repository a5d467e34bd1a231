/*
 * Each call builds a JavaScript string and runs it on the web UI layer's WebView; Run returns
 * false when there is no view or execution throws. Call first sets window.__slfieldguideWords to
 * the texts for the language, then calls the method on window.__slfieldguide if it exists, and
 * otherwise posts the same noscript message that KeepInstalled uses. The script text is read from
 * the embedded resource once and cached.
 */
using System;
using System.IO;
using FieldGuide.Core;
using GameCore.HotUpdate.ReduxUI;
using Vuplex.WebView;

namespace FieldGuide.Adapters;

// Talks to the Field Guide's script inside the game's web UI: installs it, checks
// that it is still there and passes it the wording of the current language.
// Everything here runs on the game thread.
internal sealed class WebPage
{
    private const float CheckSeconds = 2;
    private const string ScriptResource = "FieldGuide.page.js";
    private const string NoScriptReply = "window.vuplex&&window.vuplex.postMessage('slmod|fieldguide|noscript')";

    private readonly Action<string> _log;
    private string? _script;
    private float _nextCheckAt;
    private bool _hasReportedRunFailure;

    public WebPage(Action<string> log) { _log = log; }

    // The web UI can lose the page script when it reloads. At most once per
    // CheckSeconds the page is asked whether the script is there; it answers with
    // a noscript message when it is not.
    public void KeepInstalled(float now)
    {
        if (now < _nextCheckAt) return;
        // Example: a check at now = 10.0 puts the next one at 12.0, and earlier calls return at
        // once.
        _nextCheckAt = now + CheckSeconds;
        // The || short-circuits in the page, so nothing is posted while window.__slfieldguide is
        // set.
        Run("window.__slfieldguide||" + NoScriptReply);
    }

    // Sends the page script and logs when it could be sent.
    public void Install()
    {
        if (Run(Script())) _log("page script sent to the web UI");
    }

    /// <summary>
    /// The result only says whether the script could be sent; the page's own return value is not
    /// read because no callback is passed.
    /// </summary>
    public bool Setup(string viewJson, bool isChinese) { return Call("setup(" + viewJson + ")", isChinese); }
    public void Toggle(bool isChinese) { Call("toggle()", isChinese); }
    public void Lookup(bool isChinese) { Call("lookup()", isChinese); }

    private bool Call(string expression, bool isChinese)
    {
        return Run("window.__slfieldguideWords="
            + Texts.Json(isChinese)
            + ";window.__slfieldguide?window.__slfieldguide." + expression + ":" + NoScriptReply);
    }

    private bool Run(string javaScript)
    {
        IWebView? view = GameSingleton.Existing<ReduxUISystem>()?.GetWebUILayer()?.canvasWebViewPrefab?.WebView;
        if (view == null) return false;
        try
        {
            view.ExecuteJavaScript(javaScript, (Il2CppSystem.Action<string>?)null);
            return true;
        }
        catch (Exception failure)
        {
            // Only the first failure is logged, and later failures just return false.
            if (!_hasReportedRunFailure) _log("could not run script in the web UI (reported once): " + failure.Message);
            _hasReportedRunFailure = true;
            return false;
        }
    }

    private string Script()
    {
        // A missing resource throws InvalidOperationException out of Install, and no script is
        // sent.
        if (_script != null) return _script;
        using Stream stream = typeof(WebPage).Assembly.GetManifestResourceStream(ScriptResource)
                              ?? throw new InvalidOperationException(ScriptResource + " is not embedded");
        using StreamReader reader = new StreamReader(stream);
        return _script = reader.ReadToEnd();
    }
}
