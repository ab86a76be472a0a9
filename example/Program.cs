// The start: plays BepInEx's part and no more. It points the config folder at a folder of its
// own, lists the plug-in in Chainloader.PluginInfos, creates the Plugin component so its Awake
// runs, marks the game as loaded so RoR2Application.onLoad runs, and prints every log line.
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using UnityEngine;

namespace RoR2LatencyMod.Example;

public static class ExampleHost
{
    // Loads the plug-in as BepInEx would, with its config files under bepInExRoot/config.
    public static Plugin Load(string bepInExRoot)
    {
        Paths.ConfigPath = Path.Combine(bepInExRoot, "config");
        BepInPlugin metadata = typeof(Plugin).GetCustomAttribute<BepInPlugin>();
        var info = new PluginInfo { Metadata = metadata, PluginType = typeof(Plugin) };
        Chainloader.PluginInfos[metadata.GUID] = info;
        var plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        info.Instance = plugin;
        return plugin;
    }

    public static void Main()
    {
        BepInEx.Logging.Logger.MessageLogged += Console.WriteLine;
        Load(Path.Combine(AppContext.BaseDirectory, "BepInEx"));
        RoR2Application.FinishLoading();
    }
}
