/*
 * Wraps every optional call into Exiled's Toolkit so the plugin works with or without it. Watch
 * hands config entries to the Toolkit's LiveSettings, or applies them once. IsTyping asks the
 * Toolkit's Typing.IsActive. Whether the Toolkit is present is decided by its plugin GUID in
 * BepInEx's chainloader. An older Toolkit shows up as a load or missing-member exception thrown
 * from a NoInlining wrapper, which is caught and turned into the fallback.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using ExiledToolkit;

namespace FieldGuide.Adapters;

// Everything Exiled's Toolkit is needed for, and nothing else. ExiledToolkit.dll is
// only named inside the two NoInlining methods below, so without the Toolkit
// nothing else here loads it.
internal static class OptionalLive
{
    public const string ToolkitGuid = "com.dev.survivallog.exiledtoolkit";
    public const string MissingNote = "Exiled's Toolkit is not installed, so settings are read once at start. Install Toolkit 0.4.0 or newer to change settings in game without a restart.";

    private static readonly Lazy<ManualLogSource> Log = new Lazy<ManualLogSource>(() =>
        global::BepInEx.Logging.Logger.CreateLogSource(typeof(OptionalLive).Assembly.GetName().Name ?? "Settings"));

    /// <summary>
    /// Once false, it stays false for the session, so later calls neither throw nor log again.
    /// </summary>
    private static bool _canAskTyping = true;

    public static bool IsToolkitInstalled
    {
        get { return IL2CPPChainloader.Instance.Plugins.ContainsKey(ToolkitGuid); }
    }

    // Calls apply with entry's value, as the Watch below.
    public static void Watch<T>(ConfigEntry<T> entry, Action<T> apply)
    {
        // entry.Value is read each time apply runs, so every run sees the current setting.
        Watch(() => apply(entry.Value), entry);
    }

    // With Toolkit 0.4.0 or newer the Toolkit watches these entries and runs apply.
    // Without it, or with an older Toolkit, apply runs once now and the setting
    // waits for the next game start.
    public static void Watch(Action apply, params ConfigEntryBase[] entries)
    {
        // The && short-circuits, so without the Toolkit TryWatchWithToolkit is never called and
        // ExiledToolkit.dll is never touched.
        if (IsToolkitInstalled && TryWatchWithToolkit(apply, entries))
            return;
        ApplyOnce(apply);
    }

    private static bool TryWatchWithToolkit(Action apply, ConfigEntryBase[] entries)
    {
        try
        {
            WatchWithToolkit(apply, entries);
            return true;
        }
        catch (Exception failure) when (failure is TypeLoadException or MissingMethodException or System.IO.FileNotFoundException or System.IO.FileLoadException)
        {
            Log.Value.LogWarning("Exiled's Toolkit is older than 0.4.0, so settings are read once at start: " + failure.Message);
            return false;
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void WatchWithToolkit(Action apply, ConfigEntryBase[] entries)
    {
        LiveSettings.Watch(apply, entries);
    }

    // True while the user types in a text box, as Exiled's Toolkit 0.12.0 or newer
    // reports it. Without such a Toolkit the answer is always false.
    public static bool IsTyping()
    {
        // Fast path after the first failed or unavailable check.
        if (!_canAskTyping) return false;
        if (!IsToolkitInstalled)
        {
            _canAskTyping = false;
            return false;
        }
        // MissingMemberException also covers a missing method or field.
        try { return AskToolkitTyping(); }
        catch (Exception failure) when (failure is TypeLoadException or MissingMemberException or System.IO.FileNotFoundException or System.IO.FileLoadException)
        {
            _canAskTyping = false;
            Log.Value.LogWarning("Exiled's Toolkit is older than 0.12.0, so the look-up key also works while typing in a text box: " + failure.Message);
            return false;
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool AskToolkitTyping()
    {
        return Typing.IsActive;
    }

    private static void ApplyOnce(Action apply)
    {
        // A setting that throws is logged rather than rethrown, so one bad setting does not stop
        // the others from binding.
        try { apply(); }
        catch (Exception failure) { Log.Value.LogError("could not apply a setting: " + failure); }
    }
}
