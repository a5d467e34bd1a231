/*
 * Stand-in for the game's own classes that the plugin touches: its lazy singletons, the settings
 * manager's language, the web UI layer (its web view, static mask, keyboard and raycast claim), the
 * hotkey manager and the IME guard. The host program creates them and prints what the game would
 * do, so a run shows where clicks and keys went.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Vuplex.WebView;

namespace GameCore.HotUpdate
{
    /// <summary>A singleton created by the first read of Instance.</summary>
    public abstract class BaseSingleton<T> where T : BaseSingleton<T>, new()
    {
        private static T? _instance;

        public static bool IsInstanceCreated => _instance != null;

        public static T Instance => _instance ??= new T();
    }

    public sealed class SettingManager : BaseSingleton<SettingManager>
    {
        /// <summary>"zh" or "en"; the host's <c>lang</c> command sets it.</summary>
        public string Language { get; set; } = "en";

        public bool IsChinese() => Language == "zh";
    }
}

namespace GameCore.HotUpdate.ReduxUI
{
    public sealed class ReduxUISystem : GameCore.HotUpdate.BaseSingleton<ReduxUISystem>
    {
        public WebUILayer? Layer { get; set; }

        public WebUILayer? GetWebUILayer() => Layer;
    }

    public sealed class StaticMask(RectTransform rect)
    {
        public RectTransform Rect { get; } = rect;
    }

    /// <summary>The layer that shows the game's web UI over the whole screen.</summary>
    public sealed class WebUILayer(CanvasWebViewPrefab prefab, StaticMask mask)
    {
        public CanvasWebViewPrefab canvasWebViewPrefab = prefab;
        public StaticMask? cachedStaticMask = mask;

        /// <summary>Where the game's own panels are on screen (pixels, y up); the host keeps it current.</summary>
        public IReadOnlyList<Rect> Panels { get; set; } = Array.Empty<Rect>();

        public bool IsKeyboardEnabled { get; private set; }

        public void SetKeyboardEnabled(bool enabled)
        {
            if (enabled != IsKeyboardEnabled) Console.WriteLine("[game] web UI keyboard " + (enabled ? "on" : "off"));
            IsKeyboardEnabled = enabled;
        }

        /// <summary>The game's own claim: true over its own panels.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ValidateRaycast(Vector2 screenPoint, Camera? eventCamera) => Panels.Any(p => p.Contains(screenPoint));
    }
}

namespace GameCore.HotUpdate.Battle.Show
{
    /// <summary>The game's hotkeys, read once a frame.</summary>
    public sealed class HotKeyManager
    {
        private static readonly (KeyCode Key, string Does)[] Keys = [(KeyCode.B, "backpack"), (KeyCode.M, "map"), (KeyCode.Escape, "menu")];

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            foreach (var (key, does) in Keys)
                if (Input.GetKeyDown(key)) Console.WriteLine($"[game] hotkey {key}: {does}");
        }
    }
}

namespace GameCore.Scripts
{
    /// <summary>Keeps the game's IME from swallowing text meant for the web UI.</summary>
    public static class ImeGuard
    {
        public static bool IsEnabled { get; private set; }

        public static void SetEnabled(bool enabled)
        {
            if (enabled != IsEnabled) Console.WriteLine("[game] IME guard " + (enabled ? "on" : "off"));
            IsEnabled = enabled;
        }
    }
}

namespace Vuplex.WebView
{
    public interface IWebView
    {
        void ExecuteJavaScript(string javaScript, Il2CppSystem.Action<string>? resultCallback);
    }

    public sealed class CanvasWebViewPrefab(IWebView webView)
    {
        public IWebView WebView { get; } = webView;
    }
}

namespace Vuplex.WebView.Internal
{
    /// <summary>A web view's shared part: the page's messages arrive here.</summary>
    public abstract class BaseWebView
    {
        /// <summary>Whether a text box of the page has focus.</summary>
        public bool IsTextInputFocused { get; protected set; }

        /// <summary>The game's own handler: the messages that reach it are printed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleMessageEmitted(string serializedMessage) => Console.WriteLine("[game] web UI message: " + serializedMessage);
    }
}
