using System.Globalization;
using HarmonyLib;
using RoR2.Projectile;
using UnityEngine;

namespace RoR2LatencyMod;

// The grapple's remaining lifetime countdown. ProjectileSimple.stopwatch is private and is read
// through a Harmony field reference.
public static class LoaderHudGrappleDurationMath
{
    // Under 1/3 of max flight time the hook is about to return — the element flips red.
    public const double DangerFraction = 1d / 3d;

    // Fraction in [0, 1] of the flight time left, given the real flight length and how long the
    // flight has run. A non-positive or infinite lifetime yields 0 (nothing to count down).
    public static double RemainingFraction(double lifetimeSeconds, double elapsedSeconds)
    {
        // The negated comparison also sends NaN to 0.
        if (!(lifetimeSeconds > 0d) || double.IsInfinity(lifetimeSeconds))
        {
            return 0d;
        }

        return LoaderHudMath.RemainingSeconds(lifetimeSeconds, elapsedSeconds) / lifetimeSeconds;
    }

    // Boundary: exactly the danger fraction is already safe; NaN/negative are safe (never flip
    // on a bad stopwatch read).
    public static bool IsDanger(double remainingFraction)
    {
        return remainingFraction >= 0d && remainingFraction < DangerFraction;
    }

    // "S.SSs" ETA — the clock the player acts on.
    public static string FormatSeconds(double seconds)
    {
        // Invariant culture keeps the dot separator on every locale. For example, 1.234 gives
        // "1.23s", and NaN or a negative gives "0.00s".
        double safe = double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0d ? 0d : seconds;
        return safe.ToString("0.00", CultureInfo.InvariantCulture) + "s";
    }
}

public sealed class LoaderHudGrappleDuration : LoaderHudElement
{
    /// <summary>
    /// The field accessor is resolved once for the type and reused for every read.
    /// </summary>
    private static readonly AccessTools.FieldRef<ProjectileSimple, float> ReadStopwatch =
        AccessTools.FieldRefAccess<ProjectileSimple, float>("stopwatch");

    private const float RefreshSeconds = 0.05f;

    private ProjectileGrappleController hook;
    private ProjectileSimple hookSimple;

    // Short-throttle cache: the ETA text only changes in 0.01s steps and the red inversion only
    // when the danger boundary is crossed, so one rebuild per RefreshSeconds is enough.
    private string cachedValue;
    private Color cachedColor;
    private bool cachedDanger;
    private float refreshCountdown;

    private static string Label
    {
        get { return LabelTable.Get("hud.label.grappleDuration", LabelLanguageProbe.Current); }
    }

    protected override LoaderHudReadout Read(in LoaderHudContext context)
    {
        // Unity's bool conversion also treats a destroyed hook as absent.
        ProjectileGrappleController controller = LoaderHudGrappleProbe.Find(context.Body, ref hook);
        if (!controller)
        {
            hookSimple = null;
            ResetReadoutCache();
            return LoaderHudReadout.None;
        }

        // A different hook object needs its own ProjectileSimple, and the previous hook's
        // countdown must not carry over.
        if (!hookSimple || hookSimple.gameObject != controller.gameObject)
        {
            hookSimple = controller.GetComponent<ProjectileSimple>();
            ResetReadoutCache();
        }

        if (!hookSimple)
        {
            ResetReadoutCache();
            return LoaderHudReadout.None;
        }

        refreshCountdown -= context.DeltaSeconds;
        // A null cachedValue forces a read on the first frame after any reset.
        if (cachedValue != null && refreshCountdown > 0f)
        {
            // Valid cache: hand back the held value and colour unchanged.
            return new LoaderHudReadout(Label, cachedValue, cachedColor, cachedDanger, 1f);
        }

        float elapsed = ReadStopwatch(hookSimple);
        double remainingFraction = LoaderHudGrappleDurationMath.RemainingFraction(hookSimple.lifetime, elapsed);
        // Danger, colour and text are refreshed together, so they always describe the same
        // stopwatch read.
        cachedDanger = LoaderHudGrappleDurationMath.IsDanger(remainingFraction);
        if (cachedDanger)
        {
            Color textColor = Config.TextColor.Value;
            RgbColor current = LoaderHudMath.RemainingTimeColor(
                new RgbColor(textColor.r, textColor.g, textColor.b),
                remainingFraction);
            // This uses the same alpha rule as LoaderHudText.ApplyColor, so the red value matches
            // the label's opacity.
            float alpha = Mathf.Clamp01(textColor.a * Config.Opacity.Value);
            cachedColor = new Color((float)current.R, (float)current.G, (float)current.B, alpha);
        }
        else
        {
            // Outside danger there is no override colour, and the value uses the configured text
            // colour.
            cachedColor = default;
        }

        double remainingSeconds = LoaderHudMath.RemainingSeconds(hookSimple.lifetime, elapsed);
        cachedValue = LoaderHudGrappleDurationMath.FormatSeconds(remainingSeconds);
        refreshCountdown = RefreshSeconds;
        return new LoaderHudReadout(Label, cachedValue, cachedColor, cachedDanger, 1f);
    }

    private void ResetReadoutCache()
    {
        cachedValue = null;
        cachedColor = default;
        cachedDanger = false;
        refreshCountdown = 0f;
    }
}
