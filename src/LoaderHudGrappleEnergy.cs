/*
 * Estimates the energy of a grappling body, in joules, and shows it only while the hook is stuck
 * to a surface. Read gets the hook from LoaderHudGrappleProbe and resets its state when the hook
 * object changes. It hides whenever the body, motor, hook, stuck flag, velocity sample or rope
 * length is unavailable. Otherwise, once per RefreshSeconds, it passes mass, sampled speed, ground
 * height, rope length, gravity and slam acceleration to LoaderGrappleEnergyMath.Estimate, which
 * floors the height and clamps the result before FormatJoules picks a unit. Frames between
 * refreshes reuse the cached text.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using EntityStates.Loader;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace RoR2LatencyMod;

public static class LoaderGrappleEnergyMath
{
    /// <summary>
    /// ClampJoules pins anything at or above this to it, so FormatJoules shows at most "1000.00
    /// MJ".
    /// </summary>
    public const double MaximumDisplayJoules = 1e9;

    private const double MinimumHeightMeters = 0.5d;

    // Heights that are not finite or lie below the floor are raised to the floor.
    public static double SafeHeight(double heightMeters)
    {
        // GroundHeight returns NaN when its ray finds no ground, and that lands here as the 0.5 m
        // floor.
        if (double.IsNaN(heightMeters) || double.IsInfinity(heightMeters))
        {
            return MinimumHeightMeters;
        }

        // For example, 0.2 becomes 0.5 and 3 stays 3.
        return Math.Max(MinimumHeightMeters, heightMeters);
    }

    public static double Estimate(
        double mass,
        double speed,
        double heightMeters,
        double ropeLengthMeters,
        double gravityAcceleration,
        double slamAcceleration)
    {
        // The height is floored before the energy formula runs, and the result is clamped to the
        // range 0 to 1e9.
        return ClampJoules(LoaderHudMath.GrappleEnergy(
            mass,
            speed,
            SafeHeight(heightMeters),
            ropeLengthMeters,
            gravityAcceleration,
            slamAcceleration));
    }

    public static double ClampJoules(double joules)
    {
        // NaN, zero and negative energies all show as 0 J. Positive infinity is at least the cap,
        // so it becomes 1e9.
        if (double.IsNaN(joules) || joules <= 0d)
        {
            return 0d;
        }

        return joules >= MaximumDisplayJoules ? MaximumDisplayJoules : joules;
    }

    public static string FormatJoules(double joules)
    {
        double value = ClampJoules(joules);
        // The unit is chosen from the clamped value: 2,345,678 gives "2.35 MJ", 12,340 gives "12.3
        // kJ" and 999.4 gives "999 J".
        if (value >= 1e6)
        {
            return (value / 1e6).ToString("0.00", CultureInfo.InvariantCulture) + " MJ";
        }

        if (value >= 1e3)
        {
            return (value / 1e3).ToString("0.0", CultureInfo.InvariantCulture) + " kJ";
        }

        return value.ToString("0", CultureInfo.InvariantCulture) + " J";
    }
}

public sealed class LoaderHudGrappleEnergy : LoaderHudElement
{
    private const float RefreshSeconds = 0.1f;

    private string cachedValue = "0 J";
    private ProjectileGrappleController cachedGrapple;
    private GameObject cachedStickObject;
    private ProjectileStickOnImpact stick;
    /// <summary>
    /// Passed by ref to LoaderHudMotion.TryGetVelocity on each stuck frame. It is cleared to
    /// default when the hook object changes, when the hook is not stuck, and in OnHidden.
    /// </summary>
    private LoaderHudMotionSample motion;
    private bool valueValid;
    private float refreshCountdown;

    private static string Label
    {
        get { return LabelTable.Get("hud.label.grappleEnergy", LabelLanguageProbe.Current); }
    }

    /// <summary>
    /// Dropping the sample and validity means the next visible frame samples afresh and computes
    /// immediately.
    /// </summary>
    protected override void OnHidden()
    {
        motion = default;
        valueValid = false;
        refreshCountdown = 0f;
    }

    protected override LoaderHudReadout Read(in LoaderHudContext context)
    {
        CharacterBody body = context.Body;
        if (body == null || body.characterMotor is null)
        {
            valueValid = false;
            return LoaderHudReadout.None;
        }

        ProjectileGrappleController grapple = LoaderHudGrappleProbe.Find(body, ref cachedGrapple);
        if (grapple == null)
        {
            valueValid = false;
            return LoaderHudReadout.None;
        }

        // A different hook object fetches its stick component again and zeroes the countdown, so
        // the first frame on the new hook computes at once.
        if (cachedStickObject != grapple.gameObject)
        {
            cachedStickObject = grapple.gameObject;
            stick = grapple.GetComponent<ProjectileStickOnImpact>();
            motion = default;
            valueValid = false;
            refreshCountdown = 0f;
        }

        // A hook that is still flying, or has no stick component, shows nothing.
        if (stick == null || !stick.stuck)
        {
            motion = default;
            valueValid = false;
            return LoaderHudReadout.None;
        }

        if (!LoaderHudMotion.TryGetVelocity(
                body,
                ref motion,
                context.DeltaSeconds,
                out Vector3 visualVelocity))
        {
            valueValid = false;
            return LoaderHudReadout.None;
        }

        // With RefreshSeconds at 0.1, a 60 fps game reuses the cached text for about six frames
        // between estimates.
        refreshCountdown -= context.DeltaSeconds;
        if (valueValid && refreshCountdown > 0f)
        {
            return new LoaderHudReadout(Label, cachedValue);
        }

        // Skip the estimate when the rope length cannot be measured rather than echo stale input.
        double ropeLength = RopeLength(body, grapple);
        // HookDistance returns NaN when any position, axis or offset component is not finite.
        if (double.IsNaN(ropeLength))
        {
            valueValid = false;
            return LoaderHudReadout.None;
        }

        CharacterMotor motor = body.characterMotor;
        // This is the magnitude of effective vertical gravity. For example, a y of -30 with both
        // factors at 1 gives 30.
        double gravity = Math.Abs(Physics.gravity.y * motor.gravityScale * motor.gravityMultiplier);
        double slamAcceleration = SlamAcceleration(gravity);
        double joules = LoaderGrappleEnergyMath.Estimate(
            motor.mass,
            visualVelocity.magnitude,
            GroundHeight(body),
            ropeLength,
            gravity,
            slamAcceleration);
        cachedValue = LoaderGrappleEnergyMath.FormatJoules(joules);
        refreshCountdown = RefreshSeconds;
        valueValid = true;
        return new LoaderHudReadout(Label, cachedValue);
    }

    private static double GroundHeight(CharacterBody body)
    {
        // The ray starts 0.1 above the core position, and the height is measured from that raised
        // point.
        Vector3 position = body.corePosition + (Vector3.up * 0.1f);
        if (Physics.Raycast(
                position,
                Vector3.down,
                out RaycastHit hit,
                10000f,
                LayerIndex.world.mask,
                QueryTriggerInteraction.Ignore))
        {
            // With a hit, the height is the vertical gap from the ray start to the hit point,
            // never negative.
            return Math.Max(0f, position.y - hit.point.y);
        }

        return double.NaN;
    }

    private static double RopeLength(CharacterBody body, ProjectileGrappleController controller)
    {
        // This uses the same contact-point distance that LoaderHudGrappleLength displays.
        Transform hookTransform = controller.transform;
        Vector3 aimOrigin = body.aimOrigin;
        Vector3 hookPosition = hookTransform.position;
        Vector3 hookUp = hookTransform.up;
        return LoaderHudGrappleLengthMath.HookDistance(
            new Vec3(aimOrigin.x, aimOrigin.y, aimOrigin.z),
            new Vec3(hookPosition.x, hookPosition.y, hookPosition.z),
            new Vec3(hookUp.x, hookUp.y, hookUp.z),
            controller.normalOffset);
    }

    // The game's own slam constant when it is a finite positive magnitude; gravity otherwise.
    private static double SlamAcceleration(double gravity)
    {
        // The sign of the game constant is dropped. A zero, NaN or infinite value falls back to
        // gravity.
        double tuned = Math.Abs(GroundSlam.verticalAcceleration);
        return IsFinite(tuned) && tuned > 0d ? tuned : gravity;
    }

    private static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
