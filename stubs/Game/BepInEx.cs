/*
 * Stand-in for BepInEx 6's IL2CPP loader, as far as plugins call it: the plugin attributes, Paths,
 * the log sources, BasePlugin and the chainloader that finds [BepInPlugin] types in the assemblies
 * it is given, loads soft dependencies first and calls each plugin's Load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency(string DependencyGUID,
        BepInDependency.DependencyFlags Flags = BepInDependency.DependencyFlags.HardDependency) : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; } = DependencyGUID;
        public DependencyFlags Flags { get; } = Flags;
    }

    /// <summary>The folders under the game's root; the host sets the root.</summary>
    public static class Paths
    {
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    }

    public sealed class PluginInfo(BepInPlugin metadata, object instance)
    {
        public BepInPlugin Metadata { get; } = metadata;
        public object Instance { get; } = instance;
    }
}

namespace BepInEx.Logging
{
    /// <summary>A named log: each line goes to the console as "[Level: Source] text".</summary>
    public class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level}: {SourceName}] {data}");
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
    }
}

namespace BepInEx.Unity.IL2CPP
{
    /// <summary>A plugin: its log and its own .cfg (BepInEx/config/GUID.cfg) are ready before Load.</summary>
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>()!;
            Log = Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();

        /// <summary>Adds a component to the player loop; its type must be registered with IL2CPP first.</summary>
        public T AddComponent<T>() where T : MonoBehaviour
        {
            lock (ClassInjector.Registered)
                if (!ClassInjector.Registered.Contains(typeof(T)))
                    throw new InvalidOperationException(typeof(T).FullName + " is not registered in IL2CPP");
            var component = (T)Activator.CreateInstance(typeof(T), IntPtr.Zero)!;
            PlayerLoop.Components.Add(component);
            return component;
        }
    }

    public sealed class IL2CPPChainloader
    {
        public static IL2CPPChainloader Instance { get; } = new();

        private readonly ManualLogSource _log = Logger.CreateLogSource("BepInEx");

        public Dictionary<string, PluginInfo> Plugins { get; } = new();

        /// <summary>Loads every [BepInPlugin] type in these assemblies, each after the plugins it depends on.</summary>
        public void Load(IEnumerable<Assembly> assemblies)
        {
            var found = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(BasePlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null)
                .ToDictionary(t => t.GetCustomAttribute<BepInPlugin>()!.GUID);
            foreach (var guid in found.Keys.ToList()) LoadWithDependencies(guid, found);
        }

        private void LoadWithDependencies(string guid, Dictionary<string, Type> found)
        {
            if (Plugins.ContainsKey(guid) || !found.Remove(guid, out var type)) return;
            foreach (var dependency in type.GetCustomAttributes<BepInDependency>())
                LoadWithDependencies(dependency.DependencyGUID, found);
            var metadata = type.GetCustomAttribute<BepInPlugin>()!;
            _log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
            try
            {
                var plugin = (BasePlugin)Activator.CreateInstance(type)!;
                Plugins[guid] = new PluginInfo(metadata, plugin);
                plugin.Load();
            }
            catch (Exception failure)
            {
                _log.LogError($"Error loading [{metadata.Name}]: {failure}");
            }
        }
    }
}
