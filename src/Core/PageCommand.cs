/*
 * Turns web view messages posted by the page into typed command records, validating each payload
 * before a record is built. Parse checks the shared prefix, strips it, splits the rest on '|' and
 * matches the command name together with its field count. Rect payloads go through TryRect, and
 * moved rects and text sizes pass through their clamps first. Every path returns a record, so
 * malformed or foreign input becomes Unknown rather than an exception.
 */
using System;
using System.Globalization;

namespace FieldGuide.Core;

/// <summary>The command protocol between the page and the plugin over web view messages.
/// Page → plugin travels messages posted with <c>vuplex.postMessage</c>; plugin → page
/// travels JS evaluation.
///
/// Kept separate from <c>WindowLayout</c> deliberately: that type is the window
/// arithmetic; this one is the page's vocabulary and answers only to these messages.
///
/// Kept permissive for forward compatibility: the messages are an open surface, so an
/// Unknown parses to a value and is dropped, never thrown on — an unrecognised sending
/// site must not take the window down.</summary>
public abstract record PageCommand
{
    /// <summary>Every command is namespaced, so the game's own web UI messages cannot be
    /// mistaken for ours.</summary>
    public const string Prefix = "slmod|fieldguide|";

    /// <summary>
    /// The private constructor lets only the nested records derive, so outside code cannot add
    /// cases the switch does not know.
    /// </summary>
    private PageCommand() { }

    /// <summary>True for anything carrying the prefix, recognised or not.</summary>
    public static bool IsOurs(string message) =>
        message != null && message.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>The command carried by a web view message: always non-null — anything
    /// of ours that is not recognised is Unknown.</summary>
    public static PageCommand Parse(string message)
    {
        // Messages without the prefix, including null, still yield a record: an Unknown carrying
        // the original text.
        if (!IsOurs(message)) return new Unknown(message);
        // For "slmod|fieldguide|textsize|120" the body is "textsize|120".
        var body = message[Prefix.Length..];
        // Split never returns an empty array, so fields[0] always exists; an empty body gives [""],
        // which falls to Unknown. The field count is part of the match, so "ready|x" is Unknown,
        // while ["textsize","120"] reaches the textsize arm.
        var fields = body.Split('|');
        // An unparseable number parses to Unknown, never to a value and never to a
        // throw — the messages are an open surface.
        return (fields[0], fields.Length) switch
        {
            ("ready", 1) => new Ready(),
            ("noscript", 1) => new NoScript(),
            ("toggle", 1) => new Toggle(),
            ("shown", 2) when TryRect(fields[1], out var area) => new Shown(area),
            ("dragging", 1) => new Dragging(),
            ("hidden", 1) => new Hidden(),
            // Clamped on the way in: a layout either fits on screen or it never existed.
            ("moved", 2) when TryRect(fields[1], out var rect) => new Moved(WindowLayout.Clamp(rect)),
            ("textsize", 2) when int.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture, out var percent) =>
                // One clamp on the way in holds the size to one that can be set.
                new TextSized(TextSize.Clamp(percent)),
            ("download", 1) => new Download(),
            ("phone", 2) when fields[1] is "1" or "0" => new Phone(fields[1] == "1"),
            _ => new Unknown(message),
        };
    }

    /// <summary>Four culture-invariant decimal numbers, comma-separated. Any part that is
    /// not a finite number makes the whole rect invalid.</summary>
    public static bool TryRect(string text, out NormalRect rect)
    {
        // Assigned first so the out value is set on every false return; callers must ignore it
        // then.
        rect = default;
        var parts = text.Split(',');
        // Exactly four parts: "0.1,0.2,0.5" or a fifth value fails the whole rect.
        if (parts.Length != 4) return false;
        var numbers = new double[4];
        for (var i = 0; i < 4; i++)
        {
            // NumberStyles.Float allows a sign, surrounding whitespace, a decimal point and an
            // exponent but no thousands separators; the invariant culture accepts "NaN" and
            // "Infinity" text, which the explicit checks reject.
            if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out numbers[i])
                || double.IsNaN(numbers[i]) || double.IsInfinity(numbers[i])) return false;
        }
        // The four values go to NormalRect in the order they arrived.
        rect = new NormalRect(numbers[0], numbers[1], numbers[2], numbers[3]);
        return true;
    }

    /// <summary>The page's bridge has started.</summary>
    public sealed record Ready : PageCommand;
    /// <summary>The page has lost its script, which is sent again.</summary>
    public sealed record NoScript : PageCommand;
    /// <summary>Show/hide gesture on the page.</summary>
    public sealed record Toggle : PageCommand;
    /// <summary>The visible window's normal-coordinates rect.</summary>
    public sealed record Shown(NormalRect Area) : PageCommand;
    /// <summary>A titlebar drag has begun.</summary>
    public sealed record Dragging : PageCommand;
    /// <summary>The window has been hidden.</summary>
    public sealed record Hidden : PageCommand;
    /// <summary>The window's new layout, clamped on the way in.</summary>
    public sealed record Moved(WindowLayout Layout) : PageCommand;
    /// <summary>The download bar: the message carries no payload, the plugin fetches the
    /// offline copy itself.</summary>
    public sealed record Download : PageCommand;
    /// <summary>The window's text size changed, in whole percent, clamped by
    /// <c>TextSize.Clamp</c>.</summary>
    public sealed record TextSized(int Percent) : PageCommand;
    /// <summary>The phone's open/closed state.</summary>
    public sealed record Phone(bool IsOpen) : PageCommand;
    /// <summary>Any other message: dropped by the host, kept so the set stays open and
    /// nothing's failure mode is a throw.</summary>
    public sealed record Unknown(string Text) : PageCommand;
}
