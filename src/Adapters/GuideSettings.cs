/*
 * Binds four entries in the plugin's own BepInEx config file and exposes them as typed values:
 * window layout, text size, hotkey and page source. Layout is clamped when read. Text size is
 * clamped both when read and when saved, so a hand-edited or out-of-range value never reaches the
 * window.
 */
namespace FieldGuide.Adapters;

using System;
using BepInEx.Configuration;
using FieldGuide.Core;
using UnityEngine;

/// <summary>The plugin's settings, in the player's own CFG file rather than one the game owns.</summary>
internal sealed class GuideSettings(ConfigFile config)
{
    /// <summary>
    /// Stored as the text Format produces and read back with Parse, so the entry's default is the
    /// default layout's own formatted text.
    /// </summary>
    private readonly ConfigEntry<string> _layout = config.Bind("Window", "Layout",
        WindowLayout.Default.Format(),
        """
        Where the window sits and its size, as fractions of the screen: left, top, width, height. Saved when you move or resize the window.
        窗口的位置和大小，以屏幕比例表示：左、上、宽、高。移动或调整窗口大小时自动保存。
        """);

    /// <summary>
    /// BepInEx also constrains this entry to the TextSize range, on top of the clamps below.
    /// </summary>
    private readonly ConfigEntry<int> _textSize = config.Bind("Window", "TextSize",
        Core.TextSize.Default,
        new ConfigDescription(
            """
            How big the site's text is in the window, in percent. The A- and A+ buttons on the title bar change it and save it here.
            窗口中网站文字的大小（百分比）。标题栏的 A- 和 A+ 按钮会调整并保存此值。
            """,
            new AcceptableValueRange<int>(Core.TextSize.Min, Core.TextSize.Max)));

    /// <summary>
    /// The default key is looked up by its enum name at run time.
    /// </summary>
    private readonly ConfigEntry<KeyCode> _hotkey = config.Bind("Controls", "Hotkey",
        Enum.Parse<KeyCode>("Slash"),
        """
        Opens the Field Guide on whatever the pointer is over (an item in the backpack, on a trade shelf or in a workbench, or a place on the map), or opens and closes the window when it is over nothing. Ignored while the pointer is over the window or while you type in a text box. Set to None to use only the HUD button.
        打开指针所指之物的野外指南页面（背包、交易货架或工作台里的物品，地图上的地点）；未指向任何物品时打开或关闭窗口。指针在窗口上或在输入框里打字时不生效。设为 None 则只用 HUD 按钮。
        """);

    private readonly ConfigEntry<SiteSource> _source = config.Bind("Site", "Source",
        SiteSource.Auto,
        """
        Where pages come from. Auto uses the offline copy once it is downloaded and the website before that. Online always uses the website. Offline only uses the downloaded copy.
        页面来源。Auto 在下载离线版后使用离线版，之前使用网站。Online 始终使用网站。Offline 只使用已下载的离线版。
        """);

    /// <summary>Slash by default.</summary>
    public KeyCode Hotkey => _hotkey.Value;

    /// <summary>
    /// The key's enum name, passed through Hotkey.Name before it goes into the page's view payload.
    /// </summary>
    public string HotkeyName => Core.Hotkey.Name(_hotkey.Value.ToString());

    public SiteSource Source => _source.Value;

    /// <summary>Read fresh every time, and clamped on the way out, so a hand-edited file cannot
    /// open the window off-screen.</summary>
    public WindowLayout Layout => WindowLayout.Parse(_layout.Value);

    /// <summary>
    /// Clamped on read as well as on save, so a hand-edited 200 reads as 150 and 10 reads as 50.
    /// </summary>
    public int TextSize => Core.TextSize.Clamp(_textSize.Value);

    public void SaveTextSize(int percent) => _textSize.Value = Core.TextSize.Clamp(percent);

    /// <summary>
    /// Stored as given; the Layout property clamps it when it is read back.
    /// </summary>
    public void SaveLayout(WindowLayout layout) => _layout.Value = layout.Format();
}
