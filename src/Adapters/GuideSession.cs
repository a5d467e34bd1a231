/*
 * Each frame, Update keeps the page script installed and drains the page's queued messages into
 * Handle. It then feeds the window area and drag state to InputGate, claims or releases the
 * keyboard, and fires the lookup hotkey. At most every quarter second it pushes a view payload to
 * the page if the payload has changed. These steps share the reported area, the time a drag was
 * last heard, the panel flag and the last view sent. A Ready message clears the last view sent, so
 * a reloaded page gets configured again.
 */
namespace FieldGuide.Adapters;

using System;
using FieldGuide.Core;
using UnityEngine;

/// <summary>
/// Drives the guide window from the game's update loop: page messages, input and the page's view.
/// </summary>
internal sealed class GuideSession
{
    private const float ViewCheckSeconds = 0.25f;

    /// <summary>What the player copies: the message, then what asked.</summary>
    private const string DiagPrefix = PageCommand.Prefix + "diag|";

    private readonly WebPage _page;
    private readonly OfflineCopy _offline;
    private readonly LocalServer _server;
    private readonly GuideSettings _settings;
    private readonly Action<string> _log;

    /// <summary>The window's area on screen, as the page last reported it.</summary>
    private readonly ClickArea _area = new();

    private readonly WebKeyboard _keyboard = new();

    /// <summary>
    /// Last reported as it was, so the page is not re-configured every frame. Comparing the whole
    /// payload rather than a version is what catches the language switch: the view is the chrome's
    /// words, and those are in the payload, so a language change alone changes the string.
    /// </summary>
    private string? _sentView;

    private float _nextViewCheckAt;

    /// <summary>The panel is on screen, so a pointer over it is over the panel.</summary>
    private bool _isPhoneOpen;

    private bool _isHoldingKeyboard;

    private readonly Func<bool> _isHotkeyDown;

    /// <summary>
    /// Last heard being dragged, and suppression only while it is fresh, rather than a flag that is
    /// only ever cleared by the release.
    /// </summary>
    /// <remarks>
    /// The release is not always heard, so a flag could stick. A dead game screen beneath a
    /// draggable window is not acceptable. While the pointer is up the flag simply expires.
    /// </remarks>
    private const float DragHolds = 3f;

    private float _dragHeardAt = float.NegativeInfinity;

    public GuideSession(WebPage page, OfflineCopy offline, LocalServer server,
        GuideSettings settings, Action<string> log)
    {
        _page = page;
        _offline = offline;
        _server = server;
        _settings = settings;
        _log = log;
        // The hotkey is read from settings on every call, so a changed config value applies
        // without rebuilding the session.
        _isHotkeyDown = () => Input.GetKeyDown(_settings.Hotkey);
    }

    /// <remarks>
    /// Runs inside the game's own Update loop. Keep it cheap.
    /// </remarks>
    public void Update()
    {
        var now = Time.realtimeSinceStartup;

        _page.KeepInstalled(now);

        while (PageMessages.TryTake(out var command))
            Handle(command, now);

        // A drag is held while the last Dragging message is at most three seconds old. For
        // example, a drag heard at 10.0 still holds at 13.0 and lapses just after.
        var heldDrag = now - _dragHeardAt <= DragHolds;
        InputGate.SetDragging(heldDrag);
        InputGate.SetArea(_area.At(now));
        // Holding the keyboard also shuts out the hotkey check that follows. A Hotkey of None
        // disables that check entirely.
        HoldKeyboard(InputGate.IsPointerOver || _isPhoneOpen || heldDrag);

        // Not while the pointer is over the window, and not while it is in a text box.
        if (!_isHoldingKeyboard && Hotkey.Fires(_settings.Hotkey != KeyCode.None,
                _isHotkeyDown, IsTyping))
            _page.Lookup(GameLanguage.IsChinese());

        SendViewIfChanged(now);
    }

    private void Handle(PageCommand command, float now)
    {
        switch (command)
        {
            // The new page has no view yet, so clearing _sentView makes the next check send the
            // payload even if it is unchanged. The panel flag starts over as closed.
            case PageCommand.Ready:
                // The page's listener is per-page, so a session stops answering the moment the page
                // replaces itself. Now it can be told.
                _sentView = null;
                _isPhoneOpen = false;
                _log("page script ready");
                break;
            // A page without the script gets it installed again, and the panel is treated as
            // closed.
            case PageCommand.NoScript:
                _isPhoneOpen = false;
                _page.Install();
                break;
            case PageCommand.Toggle:
                _page.Toggle(GameLanguage.IsChinese());
                break;
            // Showing records the area together with the time it was heard, ends any held drag,
            // and asks the offline copy to check the site.
            case PageCommand.Shown shown:
                _area.Heard(shown.Area, now);
                _dragHeardAt = float.NegativeInfinity;
                _offline.CheckSite();
                break;
            case PageCommand.Dragging:
                _dragHeardAt = now;
                break;
            // Hiding forgets the area and ends a held drag at once, instead of waiting out the
            // three seconds.
            case PageCommand.Hidden:
                _area.Forget();
                _dragHeardAt = float.NegativeInfinity;
                break;
            // The layout is saved as the page reported it. The text size is clamped as it is
            // saved.
            case PageCommand.Moved moved:
                _settings.SaveLayout(moved.Layout);
                break;
            case PageCommand.TextSized sized:
                _settings.SaveTextSize(sized.Percent);
                break;
            case PageCommand.Download:
                _offline.Download();
                break;
            case PageCommand.Phone phone:
                _isPhoneOpen = phone.IsOpen;

                if (phone.IsOpen) _offline.CheckSite();
                break;
            // Messages with the diagnostic prefix are logged without it. Anything else is logged
            // whole.
            case PageCommand.Unknown { Text: var text }:
                // A message we cannot answer is how a site whose scripts and page get out of step
                // looks like a plugin fault. Every one is logged; the page is allowed to send more.
                if (text.StartsWith(DiagPrefix, StringComparison.Ordinal))
                    _log("page: " + text[DiagPrefix.Length..]);
                else
                    _log("unknown page message: " + text);
                break;
        }
    }

    private void HoldKeyboard(bool wantsKeyboard)
    {
        // Only a change does anything, so Claim and Release strictly alternate and InputGate's
        // hotkey block always matches the hold.
        if (wantsKeyboard == _isHoldingKeyboard) return;

        _isHoldingKeyboard = wantsKeyboard;
        if (wantsKeyboard)
            _keyboard.Claim();
        else
            _keyboard.Release();

        InputGate.BlockHotkeys(wantsKeyboard);
    }

    private void SendViewIfChanged(float now)
    {
        // Throttled: a check at 10.0 sets the next check for 10.25, and calls before then return
        // at once.
        if (now < _nextViewCheckAt) return;
        _nextViewCheckAt = now + ViewCheckSeconds;

        // The payload includes the site base, language, layout, text size, offline state and
        // hotkey name, so a change to any of them causes a re-send.
        var chinese = GameLanguage.IsChinese();
        var json = GuideView.Json(SiteBase(), chinese, _settings.Layout, _settings.TextSize,
            _offline.State, _settings.HotkeyName);
        if (json == _sentView) return;

        // Recorded only once it is sent. A view that was not taken is re-sent a quarter of a second
        // later.
        if (_page.Setup(json, chinese)) _sentView = json;
    }

    /// <summary>
    /// Where the window loads from, as the page sees it.
    /// </summary>
    /// <remarks>
    /// A copy already downloaded is read through the plugin's own loopback server rather than a
    /// <c>file://</c> URL, unless the source is set to Online.
    /// </remarks>
    private string? SiteBase()
    {
        // Each view check starts the local server whenever a copy exists and the source is not
        // Online. The server's base is passed on only when a copy exists.
        var source = _settings.Source;
        var hasCopy = _offline.State.HasCopy;

        if (hasCopy && source != SiteSource.Online)
            _server.Start();

        return Offline.BaseFor(source, hasCopy ? _server.Base : null, OnlineBase);
    }

    private const string OnlineBase = "https://guide-site.example";

    private static readonly Func<bool> IsTyping = OptionalLive.IsTyping;
}
