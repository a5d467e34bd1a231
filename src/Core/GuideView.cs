/*
 * Builds the view payload that the page's setup takes: the site base, the layout, the text size,
 * the tip naming the hotkey and the download bar's words for the offline state, in the game's
 * language.
 */
namespace FieldGuide.Core;

using System;

public static class GuideView
{
    /// <summary>
    /// <c>{"base":…,"layout":…,"textSize":N,"tip":…,"bar":…}</c>. A null base means there is
    /// nothing to read from (Offline without a copy); a null bar hides the download bar.
    /// </summary>
    public static string Json(string? siteBase, bool isChinese, WindowLayout layout, int textSize,
        OfflineState offline, string hotkeyName)
    {
        var tip = hotkeyName == ""
            ? Texts.Get("tipNoKey", isChinese)
            : string.Format(Texts.Get("tip", isChinese), hotkeyName);
        var bar = Bar(offline, isChinese);
        return "{\"base\":" + (siteBase == null ? "null" : JsText.Literal(siteBase))
            + ",\"layout\":" + layout.Json()
            + ",\"textSize\":" + textSize
            + ",\"tip\":" + JsText.Literal(tip)
            + ",\"bar\":" + (bar == null ? "null" : JsText.Literal(bar)) + "}";
    }

    /// <summary>What the download bar offers for this state, or null when the copy is current.</summary>
    private static string? Bar(OfflineState offline, bool isChinese) => offline switch
    {
        OfflineState.Missing { Bytes: > 0 } missing =>
            string.Format(Texts.Get("download", isChinese), Offline.Megabytes(missing.Bytes)),
        OfflineState.Missing => Texts.Get("downloadSize", isChinese),
        OfflineState.Downloading downloading => string.Format(Texts.Get("downloading", isChinese), downloading.Percent),
        OfflineState.Ready { NewerBytes: > 0 } ready =>
            string.Format(Texts.Get("update", isChinese), Offline.Megabytes(ready.NewerBytes)),
        OfflineState.Ready => null,
        OfflineState.Failed => Texts.Get("failed", isChinese),
        _ => throw new ArgumentOutOfRangeException(nameof(offline)),
    };
}
