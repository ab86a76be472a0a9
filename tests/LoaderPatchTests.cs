using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using EntityStates;
using EntityStates.Loader;
using RoR2;
using RoR2.Projectile;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Xunit;

namespace RoR2LatencyMod.Tests;

/// <summary>
/// The four Loader jobs (J3-J6), each driven through the loaded plug-in's patches by the stand-in
/// game calling the patched methods the way the game does.
/// </summary>
public class LoaderPatchTests
{
    // J3: a client shot predicts the hook; the clone goes on handoff, on FireHook exit and on timeout.
    [Fact]
    public void HookPredictionSpawnsACloneAndDropsIt()
    {
        _ = Host.Plugin;
        var prefab = World.LoaderHook.GetComponent<ProjectileController>();
        CharacterBody loader = World.Loader(true, new Vector3(3000f, 0f, 0f));
        EntityStateMachine hook = EntityStateMachine.FindByCustomName(loader.gameObject, "Hook");
        Host.Network.filteredClientRttFrame = 0.4;
        try
        {
            (ProjectileController clone, FireProjectileInfo info) = Shoot(hook);
            Assert.True(prefab.allowPrediction);
            Frame.Step();
            Assert.True(clone);
            Assert.Null(((FireHook)hook.state).hookInstance);
            ProjectileController authority = ProjectileManager.Spawn(info, false, clone.predictionId);
            Frame.Step();
            Assert.False(clone);
            Object.Destroy(authority.gameObject);

            (clone, _) = Shoot(hook);
            Frame.Step();
            hook.SetState(new Idle());
            Assert.False(clone);

            // Timeout: max(2 x 0.4 s, 0.5 s) = 0.8 s after the clone started.
            (clone, _) = Shoot(hook);
            Host.Run(0.78f);
            Assert.True(clone);
            Host.Run(0.05f);
            Assert.False(clone);

            new GameObject("Run").AddComponent<Run>();
            Assert.False(prefab.allowPrediction);
        }
        finally
        {
            Host.Network.filteredClientRttFrame = 0;
            Object.Destroy(loader.gameObject);
            Object.Destroy(Run.instance?.gameObject);
        }
    }

    // Enters FireHook on the Loader's hook machine and returns the predicted clone it spawned.
    internal static (ProjectileController, FireProjectileInfo) Shoot(EntityStateMachine hook)
    {
        hook.SetState(new FireHook { projectilePrefab = World.LoaderHook });
        (FireProjectileInfo info, ushort id) = ProjectileManager.instance.SentToServer[^1];
        ProjectileController clone = InstanceTracker.GetInstancesList<ProjectileController>()
            .SingleOrDefault(c => c && c.isPrediction && c.predictionId == id && id != 0);
        return (clone, info);
    }

    // J4: an authority hook that never sticks returns once, right after its deadline, at scaled speed.
    [Theory]
    [InlineData(null, 2.15f)] // base 1 s + ruler-equivalent 1 s + grace (U 0.1 + 0.05)
    [InlineData(false, 1.25f)] // LoaderRuler's fix off: base 1 s + own extra 0.1 s + grace
    [InlineData(true, 2.15f)]
    public void FlyTimeoutReturnsTheHookOnceAtItsDeadline(bool? rulerFix, float deadline)
    {
        _ = Host.Plugin;
        CharacterBody loader = World.Loader(true, new Vector3(0f, 3000f, 0f));
        EntityStateMachine hookMachine = EntityStateMachine.FindByCustomName(loader.gameObject, "Hook");
        Host.Network.filteredClientRttFrame = 0.2;
        PatchConfig.LoaderReturnSpeedMultiplier.Value = 2f;
        var ruler = new GameObject("LoaderRuler").AddComponent<Ruler>();
        if (rulerFix is bool fix)
        {
            ruler.Config.Bind("Fixes", "Fix Grapple Range", true, "").Value = fix;
            Chainloader.PluginInfos[Ruler.Guid] = new PluginInfo { Instance = ruler };
        }

        int logged = Host.Lines().Length;
        ProjectileController hook = null;
        try
        {
            Host.Run(0.55f); // LoaderRuler is read at most every 0.5 s
            (ProjectileController clone, FireProjectileInfo info) = Shoot(hookMachine);
            hook = ProjectileManager.Spawn(info, false, clone.predictionId);
            EntityStateMachine machine = hook.GetComponent<EntityStateMachine>();
            float lastFlyAge = 0f;
            for (int frame = 0; frame < 240 && machine.state?.GetType().Name != "ReturnState"; frame++)
            {
                Frame.Step();
                lastFlyAge = machine.state is ProjectileGrappleController.FlyState fly ? fly.fixedAge : lastFlyAge;
            }

            Assert.InRange(lastFlyAge, deadline - 1e-4f, deadline + (1f / 60f));
            FieldInfo speed = machine.state.GetType().GetField("returnSpeed", BindingFlags.Instance | BindingFlags.NonPublic);
            Assert.Equal(60f * 2f + (240f * 2f / 60f), (float)speed.GetValue(machine.state), 3);
            Host.Run(0.2f);
            Assert.Single(Host.Lines().Skip(logged), line => line.Contains("FlyState deadline reached"));
        }
        finally
        {
            Chainloader.PluginInfos.Remove(Ruler.Guid);
            PatchConfig.LoaderReturnSpeedMultiplier.Value = 1f;
            Host.Network.filteredClientRttFrame = 0;
            Object.Destroy(loader.gameObject);
            Object.Destroy(hook?.gameObject);
            Object.Destroy(ruler.gameObject);
        }
    }

    [BepInPlugin(Guid, "LoaderRuler", "1.0.0")]
    private sealed class Ruler : BaseUnityPlugin
    {
        public const string Guid = "dolso.loaderruler";
    }

    // J5: the hook crosshair shows the full reach; sprinting keeps it; the charge crosshair gets the indicator.
    [Fact]
    public void CrosshairShowsTheFullHookReach()
    {
        _ = Host.Plugin;
        _ = World.LoaderHook;
        GameObject charge = BaseChargeFist.crosshairOverridePrefab;
        GameObject normal = Crosshair("LoaderCrosshair", true);
        GameObject sprint = Crosshair("SprintCrosshair", false);
        BaseChargeFist.crosshairOverridePrefab = Crosshair("ChargeCrosshair", false);
        CharacterBody loader = World.Loader(true, new Vector3(-3000f, 0f, 0f));
        loader.defaultCrosshairPrefab = normal;
        var hud = new GameObject("HUD").AddComponent<HUD>();
        hud.targetCharacterBody = loader;
        hud.gameObject.AddComponent<CrosshairManager>();
        var wall = new GameObject("Wall") { layer = 11 };
        wall.transform.position = loader.transform.position + new Vector3(0f, 0f, 100f);
        wall.AddComponent<BoxCollider>();
        try
        {
            Host.Run(2f / 60f);
            var range = hud.transform.Find("LoaderCrosshair(Clone)").GetComponent<LoaderHookCrosshairController>();
            // 80 m x (1 s + ruler-equivalent 1 s + 0.05 s) / 1 s + radius 1 m
            Assert.Equal(80f * 2.05f + 1f, range.range, 3);

            loader.isSprinting = loader.useSprintCrosshair = true;
            loader.sprintCrosshairPrefabOverride = sprint;
            Frame.Step();
            Assert.True(range);
            Assert.Same(sprint, loader.sprintCrosshairPrefabOverride);
            loader.isSprinting = false;

            PatchConfig.LoaderCrosshair.Value = false;
            Frame.Step();
            Assert.Equal(40f, range.range);
            PatchConfig.LoaderCrosshair.Value = true;

            EntityStateMachine.FindByCustomName(loader.gameObject, "Body").SetState(new BaseChargeFist());
            Host.Run(3f / 60f);
            Transform root = hud.transform.Find("ChargeCrosshair(Clone)");
            Assert.True(root.Find("LoaderHookRangeIndicator").GetComponent<Image>().enabled);
            Assert.Equal(80f * 2.05f + 1f, root.GetComponent<LoaderHookCrosshairController>().range, 3);

            PatchConfig.LoaderCrosshair.Value = false;
            Frame.Step();
            Assert.Null(root.Find("LoaderHookRangeIndicator"));
            Assert.Null(root.GetComponent<LoaderHookCrosshairController>());
        }
        finally
        {
            PatchConfig.LoaderCrosshair.Value = true;
            BaseChargeFist.crosshairOverridePrefab = charge;
            Object.Destroy(hud.gameObject);
            Object.Destroy(loader.gameObject);
            Object.Destroy(wall);
        }
    }

    // A crosshair prefab; the Loader's has the range circle (40 m) and its HookIndicatorInRange child.
    internal static GameObject Crosshair(string name, bool hookRange)
    {
        var prefab = new GameObject(name).MarkAsPrefab();
        prefab.AddComponent<HudElement>();
        prefab.AddComponent<CrosshairController>();
        if (hookRange)
        {
            prefab.AddComponent<LoaderHookCrosshairController>().range = 40f;
            var indicator = new GameObject("HookIndicatorInRange");
            indicator.AddComponent<Image>();
            indicator.transform.SetParent(prefab.transform, false);
        }

        return prefab;
    }

    // J6: a steady target in the ray's tube turns the ray toward its lead point.
    [Fact]
    public void AimLeadTurnsTheRayTowardTheLeadPoint()
    {
        _ = Host.Plugin;
        PatchConfig.AimLeadMaxSeconds.Value = 0.5f;
        (CharacterBody loader, CharacterBody target) = Aim(new Vector3(0f, 0f, 3000f), 8f);
        try
        {
            var ray = new Ray(loader.transform.position, Vector3.forward);
            TrajectoryAimAssist.ApplyTrajectoryAimAssist(ref ray, World.LoaderHook, loader.gameObject, 1f);
            // 10 m/s x (U 0.1 + interpolation 0.1 + flight 30/80 s) x confidence 0.6 (speeds 8 -> 10) = 3.45 m
            Vector3 expected = new Vector3(3.45f, 0f, 30f).normalized;
            Assert.Equal(expected.x, ray.direction.x, 4);
            Assert.Equal(expected.z, ray.direction.z, 4);
            Assert.Equal(loader.transform.position, ray.origin);
        }
        finally
        {
            PatchConfig.AimLeadMaxSeconds.Value = 0.15f;
            EndAim(loader, target);
        }
    }

    // A client Loader at the origin given, aiming along +z at a target 30 m ahead whose last three
    // snapshots, 0.1 s apart, move it along +x at previousSpeed and then at 10 m/s (RTT 0.2 s).
    internal static (CharacterBody, CharacterBody) Aim(Vector3 origin, float previousSpeed)
    {
        CharacterBody loader = World.Loader(true, origin);
        CharacterBody target = World.Target(origin + new Vector3(0f, 0f, 30f));
        var snapshots = target.GetComponent<CharacterNetworkTransform>();
        Vector3 at = target.transform.position;
        snapshots.PushSnapshot(10f, at - new Vector3(1f + (previousSpeed * 0.1f), 0f, 0f));
        snapshots.PushSnapshot(10.1f, at - new Vector3(1f, 0f, 0f));
        snapshots.PushSnapshot(10.2f, at);
        Host.Network.filteredClientRttFrame = 0.2;
        return (loader, target);
    }

    internal static void EndAim(CharacterBody loader, CharacterBody target)
    {
        Host.Network.filteredClientRttFrame = 0;
        NetworkServer.active = false;
        Object.Destroy(loader.gameObject);
        Object.Destroy(target.gameObject);
    }
}
