/*
 * Stand-in for Exiled's Toolkit, the optional BepInEx plugin that other mods lean on: live
 * settings (re-applied whenever their .cfg changes on disk), whether the player is typing in the
 * web UI, and the UI size each mod asks for.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using GameCore.HotUpdate.ReduxUI;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using Vuplex.WebView.Internal;

namespace ExiledToolkit
{
    [BepInPlugin("com.dev.survivallog.exiledtoolkit", "Exiled's Toolkit", "0.12.0")]
    public sealed class ToolkitPlugin : BasePlugin
    {
        internal static ManualLogSource? Logger;

        public override void Load()
        {
            Logger = Log;
            ClassInjector.RegisterTypeInIl2Cpp<LiveSettings.Watcher>();
            AddComponent<LiveSettings.Watcher>();
        }
    }

    public static class LiveSettings
    {
        private static readonly List<(Action Apply, ConfigFile[] Files)> Watched = new();
        private static readonly Dictionary<ConfigFile, DateTime> Written = new();

        /// <summary>Applies now, and again on the game thread after each change of the entries' .cfg on disk.</summary>
        public static void Watch(Action apply, params ConfigEntryBase[] entries)
        {
            apply();
            var files = entries.Select(e => e.ConfigFile).Distinct().ToArray();
            lock (Watched)
            {
                Watched.Add((apply, files));
                foreach (var file in files) Written[file] = File.GetLastWriteTimeUtc(file.ConfigFilePath);
            }
        }

        /// <summary>Looks at the watched files once a frame, reloading each that changed.</summary>
        public sealed class Watcher(IntPtr pointer) : MonoBehaviour(pointer)
        {
            private void Update()
            {
                lock (Watched)
                {
                    var changed = Written.Keys.Where(f => File.GetLastWriteTimeUtc(f.ConfigFilePath) != Written[f]).ToList();
                    foreach (var file in changed)
                    {
                        Written[file] = File.GetLastWriteTimeUtc(file.ConfigFilePath);
                        file.Reload();
                    }
                    foreach (var (apply, files) in Watched)
                        if (files.Any(changed.Contains)) apply();
                }
            }
        }
    }

    public static class Typing
    {
        /// <summary>True while a text box of the game's web UI has focus.</summary>
        public static bool IsActive =>
            ReduxUISystem.IsInstanceCreated
            && ReduxUISystem.Instance.GetWebUILayer()?.canvasWebViewPrefab.WebView is BaseWebView { IsTextInputFocused: true };
    }

    public static class ModUiSize
    {
        /// <summary>Says the size a mod asks for, in percent; 0 follows the Toolkit's own. No UI is drawn to scale.</summary>
        public static void Set(string mod, int percent) => ToolkitPlugin.Logger?.LogInfo($"UI size of {mod}: {percent}%");
    }
}
