/*
 * Adds the Loader readouts to every game HUD and drives them once per frame. Initialize runs at
 * startup and patches HUD.Awake with a Harmony postfix, but only when at least one readout is
 * enabled. For each HUD, the postfix builds a root object under the HUD's main container with one
 * child component per configured readout. A LoaderHudRoot on that root then calls Tick from its
 * Update. Tick builds one shared context, checks whether the HUD's target is a living Loader, and
 * hands both to every readout, catching each readout's exceptions on their own. StoodDown is
 * shared by all HUDs: once Tick sets it, setup and ticking stop everywhere until restart.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using UnityEngine;

namespace RoR2LatencyMod;

/// <summary>
/// Puts the Loader readouts on every game HUD and ticks them each frame. Nothing is hooked when
/// every readout is off at startup, and the module stands down for good once every readout has
/// been switched off while running.
/// </summary>
public static class LoaderHudModule
{
    /// <summary>
    /// IsLiveLoader looks this name up in BodyCatalog on every call. If the catalog has no such
    /// body, no target counts as a Loader.
    /// </summary>
    private const string LoaderBodyName = "LoaderBody";

    private static ManualLogSource log;
    /// <summary>
    /// Set only after a successful patch, so a second Initialize does not patch HUD.Awake twice. A
    /// failed method lookup leaves it false, so a later call tries again.
    /// </summary>
    private static bool installed;

    /// <summary>
    /// Only Tick sets this, and nothing here clears it.
    /// </summary>
    internal static bool StoodDown { get; private set; }

    public static void Initialize(ManualLogSource logger)
    {
        // The logger is stored before the installed check, so a repeat call still replaces it.
        log = logger;
        if (installed)
        {
            return;
        }

        // Enabled values are read only at this point. If all are off, no postfix exists, so no HUD
        // ever gets a root to show a readout turned on later.
        if (!AnyEnabled())
        {
            log?.LogInfo("[LoaderHud] every HUD readout is off at startup; no HUD hook installed (enabling one needs a restart).");
            return;
        }

        // AccessTools.Method also finds non-public methods, and gives null rather than throwing
        // when HUD has no such method.
        var hudAwake = AccessTools.Method(typeof(HUD), "Awake");
        if (hudAwake == null)
        {
            log?.LogWarning("[LoaderHud] HUD.Awake not found; the Loader HUD stays off.");
            return;
        }

        // The postfix runs after every HUD.Awake, and Harmony passes the HUD being woken as
        // __instance.
        new Harmony("com.brirovel.ror2latency.LoaderHud").Patch(hudAwake,
            postfix: new HarmonyMethod(typeof(LoaderHudModule), nameof(HudAwakePostfix)));
        installed = true;
        log?.LogInfo("[LoaderHud] installed: readouts are added to each HUD as it is created.");
    }

    private static void HudAwakePostfix(HUD __instance)
    {
        // mainContainer is the parent Attach needs, so a HUD without one gets no readouts.
        if (StoodDown || __instance == null || __instance.mainContainer == null)
        {
            return;
        }

        // Catching here keeps a failure in building the readouts from propagating out of the
        // patched HUD.Awake call.
        try
        {
            Attach(__instance);
        }
        catch (Exception exception)
        {
            log?.LogWarning($"[LoaderHud] HUD setup skipped: {exception.GetType().Name}: {exception.Message}");
        }
    }

    // One root stretched over the HUD's main container, with one child per readout.
    private static void Attach(HUD hud)
    {
        // Anchors at 0 and 1 with zero offsets make the root fill its parent exactly, whatever the
        // container's size.
        var rootObject = new GameObject("RoR2LatencyMod.LoaderHud", typeof(RectTransform));
        var rootRect = (RectTransform)rootObject.transform;
        rootRect.SetParent(hud.mainContainer.transform, false);
        rootRect.anchorMin = Vector2.zero;
        rootRect.anchorMax = Vector2.one;
        rootRect.offsetMin = Vector2.zero;
        rootRect.offsetMax = Vector2.zero;

        var elements = new List<LoaderHudElement>();
        // The order of LoaderHuds sets the child order and the order readouts are ticked. Keys
        // ElementType does not know get no child.
        foreach (LoaderHudConfig config in PatchConfig.LoaderHuds)
        {
            Type elementType = ElementType(config.Key);
            if (elementType == null)
            {
                continue;
            }

            var child = new GameObject(config.Key, typeof(RectTransform));
            child.transform.SetParent(rootRect, false);
            // Every type ElementType returns must derive from LoaderHudElement, or this cast
            // throws and the postfix logs it.
            var element = (LoaderHudElement)child.AddComponent(elementType);
            element.Bind(config);
            elements.Add(element);
        }

        // Added last, so Update starts ticking only once every element has been bound.
        rootObject.AddComponent<LoaderHudRoot>().Attach(hud, elements);
    }

    /// <summary>
    /// Ordinal, case-sensitive match on the config key. Any other key gives null.
    /// </summary>
    private static Type ElementType(string key)
    {
        switch (key)
        {
            case "GrappleDuration": return typeof(LoaderHudGrappleDuration);
            case "GrappleLength": return typeof(LoaderHudGrappleLength);
            case "SpeedText": return typeof(LoaderHudSpeedText);
            case "PunchRecord": return typeof(LoaderHudPunchRecord);
            case "VelocityIcon": return typeof(LoaderHudVelocityIcon);
            case "GrappleEnergy": return typeof(LoaderHudGrappleEnergy);
            default: return null;
        }
    }

    // One context per frame for every element; an element that throws stops alone.
    internal static void Tick(HUD hud, List<LoaderHudElement> elements)
    {
        if (StoodDown)
        {
            return;
        }

        // The HUD may have no target, so body, and then bodyVisible, can be null and false.
        CharacterBody body = hud != null ? hud.targetCharacterBody : null;
        // All readouts get the same frame's delta time.
        var context = new LoaderHudContext(hud, body, Time.deltaTime);
        // Computed once for all readouts. A Loader whose health has reached 0 gives false, as does
        // any other body.
        bool bodyVisible = IsLiveLoader(body);
        foreach (LoaderHudElement element in elements)
        {
            // A destroyed element compares equal to null under Unity's rules and is skipped
            // without stopping the others.
            if (element == null)
            {
                continue;
            }

            try
            {
                element.Tick(context, bodyVisible);
            }
            catch (Exception exception)
            {
                // The element handles its own fault with the shared log, and the loop goes on to
                // the next one.
                element.Fault(exception, log);
            }
        }

        // The last tick above has hidden every readout.
        if (!AnyEnabled())
        {
            // Set only after the loop, so on this frame every element has already been ticked with
            // its switched-off setting.
            StoodDown = true;
            log?.LogInfo("[LoaderHud] every readout was switched off; the HUD module stands down until restart.");
        }
    }

    private static bool IsLiveLoader(CharacterBody body)
    {
        // A missing health component counts the same as a dead body.
        if (body == null || body.healthComponent == null || !body.healthComponent.alive)
        {
            return false;
        }

        // The None check matters: if the catalog lacks the name and the body's index is also None,
        // both would be None and would otherwise match.
        BodyIndex loader = BodyCatalog.FindBodyIndex(LoaderBodyName);
        return loader != BodyIndex.None && body.bodyIndex == loader;
    }

    private static bool AnyEnabled()
    {
        foreach (LoaderHudConfig config in PatchConfig.LoaderHuds)
        {
            // An entry whose Enabled is null counts as off.
            if (config.Enabled != null && config.Enabled.Value)
            {
                return true;
            }
        }

        return false;
    }
}

/// <summary>
/// Sits on the module's root under a HUD and ticks its readouts once per frame.
/// </summary>
internal sealed class LoaderHudRoot : MonoBehaviour
{
    /// <summary>
    /// Set once by Attach. Before that, Update does nothing.
    /// </summary>
    private HUD hud;
    private List<LoaderHudElement> elements;

    internal void Attach(HUD owner, List<LoaderHudElement> readouts)
    {
        hud = owner;
        elements = readouts;
    }

    /// <summary>
    /// Each HUD has its own root, so with two HUDs Tick runs twice a frame, once per HUD with its
    /// own readout list.
    /// </summary>
    private void Update()
    {
        if (elements != null)
        {
            LoaderHudModule.Tick(hud, elements);
        }
    }
}
