/*
 * Shows the current grapple rope length as a HUD readout in metres. Read finds the hook through
 * LoaderHudGrappleProbe and restarts its throttle when the controller instance changes. It
 * recomputes at most once per RefreshSeconds, converting Unity vectors into Vec3 so HookDistance
 * works in doubles, and returns the cached string in between. LoaderHudGrappleEnergy also calls
 * HookDistance for its rope length.
 */
using System;
using System.Globalization;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace RoR2LatencyMod;

// Distance from the body's aim origin to the hook's contact point (the hook position pushed out
// along its up axis by the normal offset), refreshed at its own throttle.
public static class LoaderHudGrappleLengthMath
{
    /// <summary>
    /// All ten inputs must be finite or the result is NaN, which every caller treats as "show
    /// nothing".
    /// </summary>
    public static double HookDistance(Vec3 aimOrigin, Vec3 hookPosition, Vec3 hookUp, double normalOffset)
    {
        bool finite =
            IsFinite(aimOrigin.X) && IsFinite(aimOrigin.Y) && IsFinite(aimOrigin.Z)
            && IsFinite(hookPosition.X) && IsFinite(hookPosition.Y) && IsFinite(hookPosition.Z)
            && IsFinite(hookUp.X) && IsFinite(hookUp.Y) && IsFinite(hookUp.Z)
            && IsFinite(normalOffset);
        if (!finite)
        {
            return double.NaN;
        }

        // Example: a hook at (0,10,0) with up (0,1,0) and offset 0.5 contacts at (0,10.5,0). From
        // an aim origin at (0,2,0) the delta is 8.5, so the result is 8.5, shown as "8.5 m".
        double contactX = hookPosition.X + (hookUp.X * normalOffset);
        double contactY = hookPosition.Y + (hookUp.Y * normalOffset);
        double contactZ = hookPosition.Z + (hookUp.Z * normalOffset);
        double deltaX = contactX - aimOrigin.X;
        double deltaY = contactY - aimOrigin.Y;
        double deltaZ = contactZ - aimOrigin.Z;
        double lengthSquared =
            (deltaX * deltaX)
            + (deltaY * deltaY)
            + (deltaZ * deltaZ);
        // Finite coordinates can still overflow when squared, for example values near 1e200, so
        // the sum is checked again.
        if (!IsFinite(lengthSquared))
        {
            return double.NaN;
        }

        return Math.Sqrt(lengthSquared);
    }

    public static string FormatMeters(double meters)
    {
        // NaN, infinite and negative inputs display as "0.0 m".
        double safe = double.IsNaN(meters) || double.IsInfinity(meters) || meters < 0d ? 0d : meters;
        return safe.ToString("0.0", CultureInfo.InvariantCulture) + " m";
    }

    private static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }
}

public sealed class LoaderHudGrappleLength : LoaderHudElement
{
    private const float RefreshSeconds = 0.1f;

    /// <summary>
    /// The probe's cache, passed by ref to Find. cachedController separately records which
    /// controller the cached text was measured for.
    /// </summary>
    private ProjectileGrappleController hook;
    private ProjectileGrappleController cachedController;
    private string cachedValue;
    private float refreshCountdown;

    private static string Label
    {
        get { return LabelTable.Get("hud.label.grappleLength", LabelLanguageProbe.Current); }
    }

    protected override LoaderHudReadout Read(in LoaderHudContext context)
    {
        ProjectileGrappleController controller = LoaderHudGrappleProbe.Find(context.Body, ref hook);
        CharacterBody body = context.Body;
        // Losing the hook or the body drops the cached text, so a later hook starts with a fresh
        // measurement.
        if (!controller || !body)
        {
            cachedController = null;
            cachedValue = null;
            return LoaderHudReadout.None;
        }

        // Clearing the text and zeroing the countdown forces a measurement on this same frame.
        if (cachedController != controller)
        {
            cachedController = controller;
            cachedValue = null;
            refreshCountdown = 0f;
        }

        refreshCountdown -= context.DeltaSeconds;
        if (cachedValue != null && refreshCountdown > 0f)
        {
            return new LoaderHudReadout(Label, cachedValue);
        }

        Transform hookTransform = controller.transform;
        Vector3 aimOrigin = body.aimOrigin;
        Vector3 hookPosition = hookTransform.position;
        Vector3 hookUp = hookTransform.up;
        double meters = LoaderHudGrappleLengthMath.HookDistance(
            new Vec3(aimOrigin.x, aimOrigin.y, aimOrigin.z),
            new Vec3(hookPosition.x, hookPosition.y, hookPosition.z),
            new Vec3(hookUp.x, hookUp.y, hookUp.z),
            controller.normalOffset);
        // Clearing the cache makes the next frame measure again instead of reusing an older
        // length.
        if (double.IsNaN(meters))
        {
            cachedValue = null;
            return LoaderHudReadout.None;
        }

        cachedValue = LoaderHudGrappleLengthMath.FormatMeters(meters);
        refreshCountdown = RefreshSeconds;
        return new LoaderHudReadout(Label, cachedValue);
    }
}
