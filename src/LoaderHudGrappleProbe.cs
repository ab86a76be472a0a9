/*
 * Locates the grapple controller for a body's active hook. The grapple HUD elements share it, each
 * supplying its own ref cache. A controller is returned only while the body's "Hook" state machine
 * is in FireHook. The machine is held in static fields keyed to the last body seen, so alternating
 * bodies causes a fresh search on each switch.
 */
using EntityStates.Loader;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace RoR2LatencyMod;

internal static class LoaderHudGrappleProbe
{
    // Custom name of the loader's hook state machine.
    private const string HookStateMachineName = "Hook";

    private static CharacterBody cachedMachineBody;
    private static EntityStateMachine cachedHookMachine;
    private static float nextMachineSearchTime;

    // While FireHook runs, its hook instance is preferred; otherwise a still-owned cached
    // controller, then any tracked projectile owned by the body, is used.
    internal static ProjectileGrappleController Find(CharacterBody body, ref ProjectileGrappleController cached)
    {
        if (!body)
        {
            cached = null;
            return null;
        }

        // Without a Hook machine, or in any other state, the caller's cache is cleared and null
        // returned.
        if (FindHookStateMachine(body)?.state is FireHook fireHook)
        {
            GameObject instance = fireHook.hookInstance;
            if (instance)
            {
                ProjectileGrappleController fromInstance = instance.GetComponent<ProjectileGrappleController>();
                if (fromInstance)
                {
                    cached = fromInstance;
                    return cached;
                }
            }

            if (IsOwnedBy(cached, body))
            {
                return cached;
            }

            cached = null;
            // This scans every tracked projectile in order. The first one owned by the body that
            // carries a grapple controller wins.
            var projectiles = InstanceTracker.GetInstancesList<ProjectileController>();
            for (int i = 0; i < projectiles.Count; i++)
            {
                ProjectileController projectile = projectiles[i];
                if (!projectile || projectile.owner != body.gameObject)
                {
                    continue;
                }

                ProjectileGrappleController fromTracker = projectile.GetComponent<ProjectileGrappleController>();
                if (fromTracker)
                {
                    cached = fromTracker;
                    return cached;
                }
            }

            return null;
        }

        cached = null;
        return null;
    }

    private static EntityStateMachine FindHookStateMachine(CharacterBody body)
    {
        // A failed lookup is retried at most once per second for the same body.
        if (body == cachedMachineBody)
        {
            // A machine already found is reused for the same body with no further search.
            if (cachedHookMachine)
            {
                return cachedHookMachine;
            }

            if (Time.time < nextMachineSearchTime)
            {
                return null;
            }
        }

        // A new body replaces the cached machine and searches at once, whatever the timer says.
        cachedMachineBody = body;
        cachedHookMachine = EntityStateMachine.FindByCustomName(body.gameObject, HookStateMachineName);
        nextMachineSearchTime = Time.time + 1f;
        return cachedHookMachine;
    }

    private static bool IsOwnedBy(ProjectileGrappleController controller, CharacterBody body)
    {
        if (!controller || !body)
        {
            return false;
        }

        ProjectileController projectile = controller.GetComponent<ProjectileController>();
        // Ownership is decided by comparing the projectile's owner with the body's GameObject.
        return projectile && projectile.owner == body.gameObject;
    }
}
