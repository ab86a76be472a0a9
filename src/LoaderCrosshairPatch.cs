/*
 * Changes Loader's grapple crosshairs on the client through Harmony patches. A prefix on
 * LoaderHookCrosshairController.Update replaces the serialized range with a predicted full reach
 * from FullRangeMeters. The original range is backed up per controller so it can be put back when
 * the patch stops running or the body lacks authority. Patches on CrosshairManager.UpdateCrosshair
 * give a sprinting Loader its normal crosshair as the sprint override, undone in the finalizer,
 * and afterwards clone the hook indicator onto the charge-fist crosshair. The reach model uses
 * hook projectile data scanned once from ProjectileCatalog and a LoaderRuler config probe cached
 * for half a second.
 */
using System;
using System.Reflection;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace RoR2LatencyMod;

/// <summary>
/// Loader's grapple-range display, in three parts:
///
/// 1. The hook crosshair's range circle shows the predicted maximum reach of a fixed hook
///    (a projectile owned by <see cref="EntityStates.Loader.FireHook"/>):
///    <c>maxTravelDistance * multiplier + collider radius</c>. The multiplier depends on the
///    fly-timeout settings and on LoaderRuler's "Fix Grapple Range" option. Only a crosshair
///    whose body has authority is changed; otherwise the serialized range is restored.
///
/// 2. While the fist is charging, a copy of the vanilla HookIndicatorInRange circle is added
///    to the charge crosshair and driven by a LoaderHookCrosshairController, fed from (1).
///
/// 3. While LoaderBody sprints, CrosshairManager.UpdateCrosshair is handed the body's normal
///    crosshair as its sprint override, and the previous override is restored afterwards.
///    LoaderBody is found through BodyCatalog by name.
/// </summary>
public sealed class LoaderCrosshairPatch : SkillPatch
{
    private const string Tag = "LoaderCrosshair";
    private const string LoaderBodyName = "LoaderBody";
    private const string HookIndicatorChildName = "HookIndicatorInRange";
    /// <summary>
    /// Used both to name the cloned indicator and to find it again in RemoveChargeRangeIndicator,
    /// so the two must stay identical.
    /// </summary>
    private const string ChargeIndicatorName = "LoaderHookRangeIndicator";

    // LoaderRuler - read directly to choose the prediction model. Its "Fixes" section /
    // "Fix Grapple Range" entry (treated as on when the entry is missing).
    private const string LoaderRulerGuid = "dolso.loaderruler";
    private const string LoaderRulerSection = "Fixes";
    /// <summary>
    /// Looked up through the plugin's ConfigFile indexer as a section/key pair; a missing entry
    /// counts as the fix being on.
    /// </summary>
    private const string LoaderRulerKey = "Fix Grapple Range";

    /// <summary>
    /// Set in Install; the static Harmony callbacks read it, and a null value makes them return
    /// early or restore vanilla state.
    /// </summary>
    private static LoaderCrosshairPatch instance;

    /// <summary>
    /// Set only once FindBodyIndex returns something other than BodyIndex.None, so a failed lookup
    /// is retried on the next call.
    /// </summary>
    private static bool loaderBodyIndexResolved;
    private static BodyIndex loaderBodyIndex;

    // Measured hook data (per hook prefab): maxTravelDistance, the projectile's
    // forward speed, and the collider radius.
    private static HookRangeData[] hookRangeData;
    /// <summary>
    /// Time.time before which TryGetHookRangeData will not rescan: one second ahead when the
    /// catalog is empty, five seconds after a failed scan.
    /// </summary>
    private static float nextHookRangeScanTime;
    private static bool hookRangeScanFailureLogged;
    /// <summary>
    /// Makes the reach breakdown log only once, on the first positive reach.
    /// </summary>
    private static bool hookRangeModelLogged;

    // LoaderRuler presence/fix state (probed at most twice a second).
    private static bool rulerProbed;
    private static bool rulerPresent;
    private static bool rulerFixEnabled;
    /// <summary>
    /// Time.time until which the cached LoaderRuler result is reused without looking at the plugin
    /// again.
    /// </summary>
    private static float nextRulerProbeTime;
    private static bool rulerProbeFailureLogged;

    public LoaderCrosshairPatch(Func<bool> isEnabled, DiagLog diag = null)
        : base("LoaderCrosshair", PatchSide.Client, isEnabled, diag)
    {
    }

    protected override bool RequiresRemoteClient => false;

    protected override void Install()
    {
        // AccessTools.Method returns null when a member is not found; both lookups are checked
        // before anything is patched, so a missing member leaves nothing half-installed.
        var updateMethod = AccessTools.Method(typeof(LoaderHookCrosshairController), "Update");
        var updateCrosshair = AccessTools.Method(typeof(CrosshairManager), "UpdateCrosshair");
        if (updateMethod == null || updateCrosshair == null)
        {
            throw new MissingMemberException(
                "LoaderCrosshair members missing: " +
                $"Update={updateMethod != null}, " +
                $"CrosshairManager.UpdateCrosshair={updateCrosshair != null}");
        }

        // Assigned before patching so the callbacks find the instance as soon as Harmony starts
        // calling them.
        instance = this;

        var harmony = new Harmony("com.brirovel.ror2latency." + Name);
        harmony.Patch(
            original: updateMethod,
            prefix: new HarmonyMethod(
                typeof(LoaderCrosshairPatch), nameof(HookCrosshairUpdatePrefix)));
        // Harmony runs the finalizer whether or not UpdateCrosshair throws, so the sprint override
        // set in the prefix is always put back; the postfix runs only on a normal return.
        harmony.Patch(
            original: updateCrosshair,
            prefix: new HarmonyMethod(
                typeof(LoaderCrosshairPatch), nameof(UpdateCrosshairPrefix)),
            postfix: new HarmonyMethod(
                typeof(LoaderCrosshairPatch), nameof(UpdateCrosshairPostfix)),
            finalizer: new HarmonyMethod(
                typeof(LoaderCrosshairPatch), nameof(UpdateCrosshairFinalizer)));

        Diag?.Info("LoaderCrosshair: installed (full hook range, hook indicator while " +
                   "charging fist, no sprint-crosshair override for LoaderBody).");
    }

    // ---- (1) range circle: true max reach ---------------------------------------------

    private static void HookCrosshairUpdatePrefix(LoaderHookCrosshairController __instance)
    {
        LoaderCrosshairPatch self = instance;
        if (__instance == null)
        {
            return;
        }

        // When the patch is off, any backed-up range is written back, so turning the feature off
        // returns the crosshair to its serialized range.
        if (self == null || !self.ShouldRun())
        {
            RestoreOriginalRange(__instance);
            return;
        }

        self.Guard(() =>
        {
            // Only a crosshair whose HudElement targets a body with authority gets the predicted
            // range; every other crosshair is returned to its backup.
            var owner = __instance.GetComponent<HudElement>()?.targetCharacterBody;
            if (owner == null || !owner.hasAuthority)
            {
                RestoreOriginalRange(__instance);
                return;
            }
            RangeBackup backup = originalRanges.GetOrCreateValue(__instance);
            // The backup is taken only on the first frame, so later frames, which see the
            // already-replaced range, never overwrite the vanilla value.
            if (!backup.Captured)
            {
                backup.Value = __instance.range;
                backup.Captured = true;
            }

            float displayMeters = self.FullRangeMeters();
            // A result of 0 means no hook data yet, so the current range is left as it is.
            if (displayMeters > 0f)
            {
                __instance.range = displayMeters;
            }
        });
    }

    private static void RestoreOriginalRange(LoaderHookCrosshairController controller)
    {
        if (controller == null
            || !originalRanges.TryGetValue(controller, out RangeBackup backup))
        {
            return;
        }
        if (backup.Captured)
        {
            controller.range = backup.Value;
        }
        // Dropping the entry means the next authority frame captures the range afresh, which is by
        // then the restored value.
        originalRanges.Remove(controller);
    }

    // ---- (3) sprint crosshair carve-out ------------------------------------------------

    // State for the sprint-override carve-out (LoaderBody only).
    private sealed class SprintOverrideState
    {
        public GameObject Previous;
    }

    private static void UpdateCrosshairPrefix(CharacterBody targetBody, out SprintOverrideState __state)
    {
        // A null state tells the finalizer there is nothing to restore.
        __state = null;
        LoaderCrosshairPatch self = instance;
        if (self == null || targetBody == null || !self.ShouldRun())
        {
            return;
        }

        // Starts false so the override is left alone unless the check below sets it.
        bool wantsNormalCrosshair = false;
        self.Guard(() =>
        {
            // All three must hold: the body is LoaderBody, it is sprinting, and it would otherwise
            // switch to a sprint crosshair.
            wantsNormalCrosshair = IsLoaderBody(targetBody) &&
                                   targetBody.isSprinting &&
                                   targetBody.useSprintCrosshair;
        });
        if (!wantsNormalCrosshair)
        {
            return;
        }

        SprintOverrideState state = null;
        self.Guard(() =>
        {
            GameObject normalPrefab = CrosshairUtils.GetCrosshairPrefabForBody(targetBody);
            if (normalPrefab == null)
            {
                // Without a normal crosshair prefab no state is created, so nothing is changed and
                // nothing is restored.
                return;
            }

            // The previous override is saved before it is overwritten, and state exists only when
            // the override was actually replaced.
            state = new SprintOverrideState
            {
                Previous = targetBody.sprintCrosshairPrefabOverride
            };
            targetBody.sprintCrosshairPrefabOverride = normalPrefab;
        });

        __state = state;
    }

    private static Exception UpdateCrosshairFinalizer(Exception __exception,
        CharacterBody targetBody, SprintOverrideState __state)
    {
        if (__state != null && targetBody != null)
        {
            try
            {
                targetBody.sprintCrosshairPrefabOverride = __state.Previous;
            }
            catch (Exception ex)
            {
                instance?.Diag?.Warning(
                    $"{Tag}: sprint crosshair override restore failed ({ex.GetType().Name}).");
            }
        }

        // Passes the original exception, if any, back to Harmony unchanged, so this finalizer only
        // cleans up and never suppresses an error.
        return __exception;
    }

    // ---- (2) range indicator while charging fist ----------------------------------------

    private static void UpdateCrosshairPostfix(
        CharacterBody targetBody,
        GameObject ___currentCrosshairPrefab,
        CrosshairController ___crosshairController)
    {
        LoaderCrosshairPatch self = instance;
        if (self == null)
        {
            return;
        }

        if (!self.ShouldRun())
        {
            // Turning the patch off removes any indicator added earlier.
            RemoveChargeRangeIndicator(___crosshairController);
            return;
        }

        if (targetBody == null || ___currentCrosshairPrefab == null || ___crosshairController == null)
        {
            return;
        }

        // The triple-underscore parameters are Harmony's access to CrosshairManager's private
        // currentCrosshairPrefab and crosshairController fields.
        self.Guard(() => self.EnsureChargeRangeIndicator(targetBody, ___currentCrosshairPrefab, ___crosshairController));
    }

    private void EnsureChargeRangeIndicator(
        CharacterBody body,
        GameObject prefab,
        CrosshairController controller)
    {
        // Only the charge-fist crosshair prefab gets the indicator; for any other prefab the
        // method returns without removing anything.
        if (prefab != EntityStates.Loader.BaseChargeFist.crosshairOverridePrefab)
        {
            return;
        }

        if (!IsLoaderBody(body) || !body.hasAuthority)
        {
            RemoveChargeRangeIndicator(controller);
            return;
        }

        GameObject root = controller.gameObject;
        // A LoaderHookCrosshairController already on the root marks the indicator as added, so
        // this runs every update without making duplicates.
        if (root.GetComponent<LoaderHookCrosshairController>() != null)
        {
            return;
        }

        // The template is the HookIndicatorInRange child of the body's default crosshair prefab;
        // if it is absent, nothing is added.
        GameObject bodyPrefab = body.defaultCrosshairPrefab;
        Transform template = bodyPrefab != null
            ? bodyPrefab.transform.Find(HookIndicatorChildName)
            : null;
        if (template == null)
        {
            return;
        }

        GameObject indicator = UnityEngine.Object.Instantiate(template.gameObject, root.transform);
        indicator.name = ChargeIndicatorName;

        Image indicatorImage = indicator.GetComponent<Image>();
        // Without an Image the clone cannot be toggled, so it is destroyed; no controller is
        // added, so a later call will try again.
        if (indicatorImage == null)
        {
            UnityEngine.Object.Destroy(indicator);
            return;
        }
        // Hidden until the controller reports the aim is in range.
        indicatorImage.enabled = false;

        var loaderHookCrosshairController = root.AddComponent<LoaderHookCrosshairController>();
        // The added controller gets fresh event instances so the listeners below have something to
        // attach to.
        loaderHookCrosshairController.onAvailable = new UnityEvent();
        loaderHookCrosshairController.onUnavailable = new UnityEvent();
        loaderHookCrosshairController.onEnterRange = new UnityEvent();
        loaderHookCrosshairController.onExitRange = new UnityEvent();

        loaderHookCrosshairController.onEnterRange.AddListener(() =>
        {
            // A destroyed Unity object compares equal to null, so the listeners do nothing once
            // the clone is gone.
            if (indicatorImage != null)
            {
                indicatorImage.enabled = true;
            }
        });
        loaderHookCrosshairController.onExitRange.AddListener(() =>
        {
            if (indicatorImage != null)
            {
                indicatorImage.enabled = false;
            }
        });

        // Sets the starting range; when no hook data is available the added controller keeps its
        // own default.
        float displayMeters = FullRangeMeters();
        if (displayMeters > 0f)
        {
            loaderHookCrosshairController.range = displayMeters;
        }

        Diag?.Info($"{Tag}: charge-fist crosshair now shows the hook range indicator.");
    }

    private static void RemoveChargeRangeIndicator(CrosshairController controller)
    {
        if (controller == null)
        {
            return;
        }

        try
        {
            GameObject root = controller.gameObject;
            Transform indicator = root.transform.Find(ChargeIndicatorName);
            // Returns early when no clone exists, so a controller that this patch did not add is
            // never destroyed.
            if (indicator == null)
            {
                return;
            }

            LoaderHookCrosshairController helper = root.GetComponent<LoaderHookCrosshairController>();
            if (helper != null)
            {
                // Unity's Destroy takes effect at the end of the frame, not immediately.
                UnityEngine.Object.Destroy(helper);
            }

            UnityEngine.Object.Destroy(indicator.gameObject);
        }
        catch (Exception ex)
        {
            instance?.Diag?.Warning($"{Tag}: charge indicator cleanup skipped ({ex.GetType().Name}).");
        }
    }

    // ---- the range model ------------------------------------------------------------------

    /// <summary>
    /// Predicted maximum reach of a fixed hook, in meters, for the range indicator, or 0 when
    /// no hook projectile data is available. It is the largest
    /// <c>maxTravelDistance * multiplier + colliderRadius</c> over the scanned hook prefabs,
    /// with the multiplier taken from the fly-timeout settings and the LoaderRuler state.
    /// </summary>
    private float FullRangeMeters()
    {
        if (!TryGetHookRangeData(out HookRangeData[] data))
        {
            return 0f;
        }

        // Missing config entries fall back to a 0.1 s margin and a 0.15 s extra cap; the smaller
        // of the two is used, which with those defaults is 0.1 s.
        double margin = PatchConfig.FlyTimeoutMargin?.Value ?? 0.1f;
        double extraCap = PatchConfig.FlyTimeoutExtraMaxSeconds?.Value ?? 0.15f;
        double fixedWindow = Math.Min(margin, extraCap);
        bool flyTimeout = LoaderFlyTimeoutPatch.RuntimeActive;
        // Defaults to true when the config entry is missing.
        bool rulerEquivalent = PatchConfig.LoaderRulerEquivalent?.Value ?? true;
        bool rulerFix = ProbeLoaderRulerFix(out bool rulerPresentNow);

        HookRangeData best = default;
        double bestMultiplier = 1.0;
        double bestReach = 0.0;
        // Passed as stuckGraceSeconds for every hook prefab.
        const double HookInteractionWindowSeconds = 0.05;
        // Each scanned hook gets its own multiplier and reach; following the formula in the
        // summary, maxTravelDistance 80, multiplier 1.0 and radius 0.5 would give 80.5 m.
        foreach (HookRangeData d in data)
        {
            double m = PredictionMath.HookTimeoutMultiplier(
                d.MaxTravelDistance,
                d.ForwardSpeed,
                fixedWindow,
                flyTimeout,
                rulerEquivalent,
                rulerFix,
                rulerPresentNow,
                stuckGraceSeconds: HookInteractionWindowSeconds);
            double reach = PredictionMath.HookRangeMeters(
                d.MaxTravelDistance,
                m,
                d.ColliderRadius);
            // Strictly greater, so on a tie the first prefab wins, and a NaN reach never replaces
            // the best.
            if (reach > bestReach)
            {
                bestReach = reach;
                best = d;
                bestMultiplier = m;
            }
        }

        if (!hookRangeModelLogged && bestReach > 0.0)
        {
            hookRangeModelLogged = true;
            Diag?.Info(
                $"{Tag}: reach {bestReach:F2}m = maxTravel {best.MaxTravelDistance:F2}m x " +
                $"multiplier {bestMultiplier:F3} + radius {best.ColliderRadius:F2}m " +
                $"(speed {best.ForwardSpeed:F0} m/s, flyTimeout={flyTimeout}, " +
                $"fixedStuckGrace={HookInteractionWindowSeconds:F2}s, U=excluded, " +
                $"rulerEquivalent={rulerEquivalent}, rulerPresent={rulerPresentNow}, " +
                $"rulerFix={rulerFix}).");
        }

        // Zero, negative, NaN and values beyond the float range all come out as 0, which callers
        // treat as no data.
        return bestReach > 0.0 && bestReach <= float.MaxValue
            ? (float)bestReach
            : 0f;
    }

    private struct HookRangeData
    {
        public float MaxTravelDistance;
        public float ForwardSpeed;
        public float ColliderRadius;
    }

    private bool TryGetHookRangeData(out HookRangeData[] data)
    {
        // Once found, the data is cached for the rest of the session and never rescanned.
        if (hookRangeData != null)
        {
            data = hookRangeData;
            return true;
        }

        data = null;
        float now = Time.time;
        // Throttled so that a failed or early scan is not repeated every frame.
        if (now < nextHookRangeScanTime)
        {
            return false;
        }

        try
        {
            int count = ProjectileCatalog.projectilePrefabCount;
            // An empty catalog is retried after one second, and no failure is logged.
            if (count <= 0)
            {
                nextHookRangeScanTime = now + 1f;
                return false;
            }

            System.Collections.Generic.List<HookRangeData> found =
                new System.Collections.Generic.List<HookRangeData>(2);
            for (int p = 0; p < count; p++)
            {
                GameObject prefab = ProjectileCatalog.GetProjectilePrefab(p);
                if (prefab == null || !IsLoaderHookPrefabName(prefab.name))
                {
                    continue;
                }

                var grapple = prefab.GetComponent<ProjectileGrappleController>();
                if (grapple == null)
                {
                    continue;
                }

                // Only hooks whose owner state is a FireHook count.
                Type ownerState = grapple.ownerHookStateType.stateType;
                // stateType is null when the serialized state type did not resolve;
                // IsAssignableFrom also accepts subclasses of FireHook.
                if (ownerState == null
                    || !typeof(EntityStates.Loader.FireHook).IsAssignableFrom(ownerState))
                {
                    continue;
                }

                var simple = prefab.GetComponent<ProjectileSimple>();
                var collider = prefab.GetComponent<SphereCollider>();
                // A missing ProjectileSimple or SphereCollider gives 0 speed or 0 radius instead
                // of skipping the prefab.
                found.Add(new HookRangeData
                {
                    MaxTravelDistance = grapple.maxTravelDistance,
                    ForwardSpeed = simple != null ? simple.desiredForwardSpeed : 0f,
                    ColliderRadius = collider != null ? collider.radius : 0f
                });
            }

            if (found.Count > 0)
            {
                hookRangeData = found.ToArray();
                data = hookRangeData;
                return true;
            }

            // Neither hook name was found with a FireHook owner; the scan is retried every five
            // seconds.
            LogScanFailureOnce("no LoaderHook/LoaderYankHook projectile found");
            nextHookRangeScanTime = now + 5f;
            return false;
        }
        catch (Exception ex)
        {
            LogScanFailureOnce($"{ex.GetType().Name}: {ex.Message}");
            nextHookRangeScanTime = now + 5f;
            return false;
        }
    }

    private void LogScanFailureOnce(string reason)
    {
        // Only the first failure is logged.
        if (hookRangeScanFailureLogged)
        {
            return;
        }

        hookRangeScanFailureLogged = true;
        Diag?.Warning($"{Tag}: hook projectile scan failed ({reason}); keeping the crosshair's serialized range.");
    }

    private static bool IsLoaderHookPrefabName(string name)
    {
        return name == "LoaderHook" || name == "LoaderYankHook";
    }

    // ---- LoaderRuler presence/fix (for the Ruler-equivalent model) ------------------------

    private static bool ProbeLoaderRulerFix(out bool present)
    {
        float now = Time.time;
        // Within half a second of the last probe the cached result is returned.
        if (rulerProbed && now < nextRulerProbeTime)
        {
            present = rulerPresent;
            return rulerFixEnabled;
        }

        rulerProbed = true;
        nextRulerProbeTime = now + 0.5f;
        // Reset before probing so an exception leaves the plugin reported as absent and its fix as
        // off.
        rulerPresent = false;
        rulerFixEnabled = false;
        try
        {
            // BepInEx's Chainloader.PluginInfos is keyed by plugin GUID.
            if (BepInEx.Bootstrap.Chainloader.PluginInfos
                    .TryGetValue(LoaderRulerGuid, out BepInEx.PluginInfo info))
            {
                rulerPresent = true;
                // A plugin that is registered but has no Instance counts as present with its fix
                // off.
                if (info?.Instance != null)
                {
                    BepInEx.Configuration.ConfigEntryBase entry =
                        info.Instance.Config?[LoaderRulerSection, LoaderRulerKey];
                    // A missing entry counts as on; otherwise only a boxed bool true does, so a
                    // value of any other type reads as off.
                    rulerFixEnabled = entry == null
                        || (entry.BoxedValue is bool b && b);
                }
            }
        }
        catch (Exception ex)
        {
            // Logged only once.
            if (!rulerProbeFailureLogged)
            {
                rulerProbeFailureLogged = true;
                instance?.Diag?.Warning(
                    $"{Tag}: LoaderRuler detection failed ({ex.GetType().Name}: {ex.Message}); " +
                    "assuming its fix is off.");
            }
        }

        present = rulerPresent;
        return rulerFixEnabled;
    }

    // ---- LoaderBody identification --------------------------------------------------------

    private static bool IsLoaderBody(CharacterBody body)
    {
        if (body == null)
        {
            return false;
        }

        // BodyCatalog may not hold the body yet, so the lookup is repeated until it returns a real
        // index.
        if (!loaderBodyIndexResolved)
        {
            loaderBodyIndex = BodyCatalog.FindBodyIndex(LoaderBodyName);
            loaderBodyIndexResolved = loaderBodyIndex != BodyIndex.None;
        }

        return loaderBodyIndexResolved && body.bodyIndex == loaderBodyIndex;
    }

    // Original range per controller (weak-keyed).
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<
        LoaderHookCrosshairController, RangeBackup> originalRanges =
        new System.Runtime.CompilerServices.ConditionalWeakTable<LoaderHookCrosshairController, RangeBackup>();

    /// <summary>
    /// Captured tells an unset backup apart from a stored range of 0.
    /// </summary>
    private sealed class RangeBackup
    {
        public bool Captured;
        public float Value;
    }
}
