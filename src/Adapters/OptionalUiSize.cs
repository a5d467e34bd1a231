/*
 * Binds Interface/UiScale and forwards its value to the Toolkit's ModUiSize under the name in Mod.
 * It goes through OptionalLive.Watch, so the value is sent again on every change when live
 * settings work, and only once at start otherwise.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using ExiledToolkit;

namespace FieldGuide.Adapters;

// How big Field Guide's own panels are drawn. On 0 it follows Exiled's Toolkit's
// UI size; from 75 to 200 its own size is used instead. ExiledToolkit.dll is named
// in one method and the call is NoInlining, because without Toolkit the calling
// method must never see those assemblies or load them (a TypeLoadException would
// take this mod down with them).
internal static class OptionalUiSize
{
    public const string Mod = "FieldGuide";
    private static readonly Lazy<ManualLogSource> Log = new Lazy<ManualLogSource>(() =>
        global::BepInEx.Logging.Logger.CreateLogSource(typeof(OptionalUiSize).Assembly.GetName().Name ?? "UiSize"));
    /// <summary>
    /// Set after the first failure; every later Set returns at once.
    /// </summary>
    private static bool _isUnavailable;
    /// <summary>
    /// Records that at least one value reached the Toolkit.
    /// </summary>
    private static bool _hasSent;

    public static void Bind(ConfigFile config)
    {
        OptionalLive.Watch(
            config.Bind("Interface", "UiScale", 0,
                new ConfigDescription("How big Field Guide's own windows, panels and messages are drawn, in percent, from 75 to 200. At 0 they follow the UI size set in Exiled's Toolkit (its UiScale). Needs Exiled's Toolkit 0.11.0 or newer.\nField Guide 自己的窗口、面板和提示的显示大小（百分比），范围 75 到 200。设为 0 时跟随 Exiled's Toolkit 的界面大小设置（它的 UiScale）。需要 Exiled's Toolkit 0.11.0 或更新版本。",
                    new AcceptableValueRange<int>(0, 200))),
            Set);
    }

    private static void Set(int percent)
    {
        // && binds tighter than ||. Set returns early when the Toolkit is unusable or missing, or
        // when the percent is 0 or less and nothing has been sent yet. Example: starting at 0
        // sends nothing. Changing to 120 sends 120, and then changing back to 0 does send 0.
        if (_isUnavailable || !OptionalLive.IsToolkitInstalled || percent <= 0 && !_hasSent) return;
        try
        {
            SetWithToolkit(percent);
            _hasSent = true;
        }
        catch (Exception failure) when (failure is TypeLoadException or MissingMethodException or System.IO.FileNotFoundException or System.IO.FileLoadException or InvalidOperationException)
        {
            _isUnavailable = true;
            Log.Value.LogWarning("UiScale under Interface needs Exiled's Toolkit 0.11.0 or newer, so it does nothing: " + failure.Message);
        }
    }

    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void SetWithToolkit(int percent) { ModUiSize.Set(Mod, percent); }
}
