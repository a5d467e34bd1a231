/*
 * The plugin's start. BepInEx's IL2CPP chainloader creates it and calls Load, which only joins the
 * parts: the log, the settings, the offline copy and its server, the hooks, and the ticker
 * component that drives the guide session every frame. Without Exiled's Toolkit it says that
 * settings are read once.
 */
using System.IO;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using FieldGuide.Adapters;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;

namespace FieldGuide;

[BepInPlugin(Guid, "Field Guide", "1.0.0")]
[BepInDependency(OptionalLive.ToolkitGuid, BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BasePlugin
{
    public const string Guid = "com.dev.survivallog.fieldguide";

    public override void Load()
    {
        // Everything of the plugin's own lives in its folder under BepInEx/plugins.
        string folder = Path.Combine(Paths.PluginPath, "FieldGuide");
        Directory.CreateDirectory(folder);
        GuideLog log = new GuideLog(Log, Path.Combine(folder, "FieldGuide.log"));

        GuideSettings settings = new GuideSettings(Config);
        OptionalUiSize.Bind(Config);
        OfflineCopy offline = new OfflineCopy(Path.Combine(folder, "offline"), log.Write);
        LocalServer server = new LocalServer(offline.SiteFolder, log.Write);

        Harmony harmony = new Harmony(Guid);
        PageMessages.Apply(harmony, log.Write);
        InputGate.Apply(harmony, log.Write);

        GuideTicker.Log = log.Write;
        GuideTicker.Session = new GuideSession(new WebPage(log.Write), offline, server, settings, log.Write);
        ClassInjector.RegisterTypeInIl2Cpp<GuideTicker>();
        AddComponent<GuideTicker>();

        if (!OptionalLive.IsToolkitInstalled) log.Write(OptionalLive.MissingNote);
    }
}
