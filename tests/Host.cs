using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.Networking;
using RoR2.Projectile;
using RoR2LatencyMod;
using RoR2LatencyMod.Example;
using UnityEngine;
using Xunit;

// Harmony patches and the patches' static instances are process-wide, so every test shares the
// one plug-in that Host loads, and no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RoR2LatencyMod.Tests;

/// <summary>
/// The plug-in loaded once, the way the example loads it, into a stand-in game that has a network
/// manager (a client, RTT 0 until a test sets it), a projectile manager and RiskOfOptions
/// installed. The config file is written before the load as a user would edit it: every Loader
/// HUD readout is on.
/// </summary>
internal static class Host
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "ror2latency-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly string ConfigPath = Path.Combine(Root, "config", Plugin.PluginGuid + ".cfg");
    public static readonly List<string> Log = new List<string>();
    public static readonly Plugin Plugin;
    public static readonly NetworkManagerSystem Network;

    static Host()
    {
        BepInEx.Logging.Logger.MessageLogged += line =>
        {
            lock (Log)
            {
                Log.Add(line);
            }
        };
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        var preset = new List<string> { "[Loader HUD]" };
        foreach (string hud in new[] { "GrappleDuration", "GrappleLength", "SpeedText", "PunchRecord", "VelocityIcon", "GrappleEnergy" })
        {
            preset.Add($"HUD_{hud}_Enabled = true");
        }

        File.WriteAllLines(ConfigPath, preset);
        Chainloader.PluginInfos["com.rune580.riskofoptions"] = new PluginInfo
        {
            Metadata = new BepInPlugin("com.rune580.riskofoptions", "RiskOfOptions", "2.8.2"),
        };
        Network = new GameObject("NetworkManager").AddComponent<NetworkManagerSystem>();
        new GameObject("ProjectileManager").AddComponent<ProjectileManager>();
        Plugin = ExampleHost.Load(Root);
        RoR2Application.FinishLoading();
    }

    public static string[] Lines()
    {
        lock (Log)
        {
            return Log.ToArray();
        }
    }

    // Runs frames of the stand-in game for at least the given time.
    public static void Run(float seconds, float frame = 1f / 60f)
    {
        for (float elapsed = 0f; elapsed < seconds - 1e-5f; elapsed += frame)
        {
            Frame.Step(frame);
        }
    }
}
