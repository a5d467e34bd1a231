/*
 * Holds every chrome string as an English and Chinese pair keyed by name. Get returns one string
 * in the chosen language. Json hands the whole table to the page as a single object literal,
 * quoting every key and value through JsText.Literal, so the page reads the same words the plugin
 * draws.
 */
namespace FieldGuide.Core;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The handful of strings the page's own chrome is built from, in both languages.
/// </summary>
/// <remarks>
/// This is where the plugin picks the language for the buttons it draws itself, so the title bar,
/// Home and the download bar agree with the game. The pages themselves are localised on the site,
/// not translated here.
/// </remarks>
public static class Texts
{
    /// <summary>
    /// Values containing {0} are format strings whose argument the caller fills in: the hotkey
    /// name, the download size or the percentage. Each pair carries the same placeholder in both
    /// languages, so one format call serves either language.
    /// </summary>
    private static readonly Dictionary<string, (string English, string Chinese)> Words = new()
    {
        ["title"] = ("Field Guide", "野外指南"),
        ["tip"] = ("The Survival Log Database. Hover an item or a map location and press {0} to look it up", "生存日志数据库。悬停在物品或地图地点上按 {0} 即可查看"),
        ["tipNoKey"] = ("The Survival Log Database", "生存日志数据库"),
        ["home"] = ("Home", "首页"),
        ["close"] = ("Close", "关闭"),
        ["smaller"] = ("Smaller text", "缩小文字"),
        ["bigger"] = ("Larger text", "放大文字"),
        ["online"] = ("Online", "在线"),
        ["offline"] = ("Offline copy", "离线版"),
        ["download"] = ("Download for offline ({0})", "下载离线版（{0}）"),
        ["downloadSize"] = ("Download for offline", "下载离线版"),
        ["downloading"] = ("Downloading {0}%", "下载中 {0}%"),
        ["update"] = ("Update offline copy ({0})", "更新离线版（{0}）"),
        ["failed"] = ("Download failed, try again", "下载失败，点击重试"),
        ["needCopy"] = ("Source is set to Offline and there is no offline copy yet. Download it here, or set Source to Auto to read the site online.",
            "来源设为 Offline，但还没有离线版。可在此下载，或把 Source 设为 Auto 在线浏览。"),
        ["back"] = ("Back", "返回"),
        ["minimize"] = ("Minimize", "最小化"),
        ["maximize"] = ("Maximize", "最大化"),
        ["restore"] = ("Restore", "还原"),
        ["expand"] = ("Open in the large window", "在大窗口中打开")
    };

    /// <summary>
    /// An unknown key comes back as the key itself rather than throwing, so a misspelt key shows up
    /// on screen as its own name.
    /// </summary>
    public static string Get(string key, bool isChinese) =>
        Words.TryGetValue(key, out var pair) ? isChinese ? pair.Chinese : pair.English : key;

    /// <summary>Every string, as one JavaScript object literal, for the page to read.</summary>
    public static string Json(bool isChinese) =>
        "{" + string.Join(",", Words.Select(pair =>
            JsText.Literal(pair.Key) + ":" + JsText.Literal(isChinese ? pair.Value.Chinese : pair.Value.English))) + "}";
}
