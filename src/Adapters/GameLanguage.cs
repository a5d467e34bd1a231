/*
 * Reads the game's language without forcing any game singleton into being. GameSingleton hands
 * back an instance only if one already exists, and GameLanguage uses that to report whether the UI
 * is Chinese.
 */
namespace FieldGuide.Adapters;

using System;
using GameCore.HotUpdate;

/// <summary>The game's settings, already loaded and already the language the whole UI is in.</summary>
internal static class GameLanguage
{
    public static bool IsChinese()
    {
        try
        {
            // Having no settings manager yet, or any exception from it, yields English. The
            // plugin's own chrome therefore starts in English before the game has loaded its
            // settings.
            return GameSingleton.Existing<SettingManager>()?.IsChinese() ?? false;
        }
        catch (Exception)
        {
            return false;
        }
    }
}

/// <summary>
/// Reaching a game singleton without creating it.
/// </summary>
/// <remarks>
/// Every singleton in the game's <c>HotUpdate</c> code has a public static property that
/// lazy-initialises the instance, and constructing one may run loading code that assumes a real
/// session exists. Anything the plugin reads out of the game asks
/// <see cref="BaseSingleton{T}.IsInstanceCreated"/> first and only touches the instance once it
/// exists.
/// </remarks>
internal static class GameSingleton
{
    /// <summary>The singleton, or <see langword="null"/> if nothing has created it yet.</summary>
    public static T? Existing<T>() where T : BaseSingleton<T>, new() =>
        BaseSingleton<T>.IsInstanceCreated ? BaseSingleton<T>.Instance : null;
}
