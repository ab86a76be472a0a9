/*
 * Pins PredictionMath, the pure functions the Loader patches use for timeouts, hook reach, aim
 * lead and fallback choices, with table cases that include NaN and negative inputs. It then drives
 * a few patch branches through the game: a FireHook that never gets its hook, a crosshair update
 * that throws, and each aim-lead gate that must leave the ray unchanged. Doubles are compared to
 * nine decimal places. The game-driven tests change shared config, network and aim-assist settings
 * and restore them in finally blocks.
 */
using System;
using System.Linq;
using EntityStates;
using EntityStates.Loader;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace RoR2LatencyMod.Tests;

/// <summary>
/// The rules the Loader jobs rest on (PredictionMath), and the branches of their patches that the
/// job tests do not take.
/// </summary>
public class LoaderRuleTests
{
    /// <summary>
    /// Worked example: RTT 0.5 gives 3 x 0.5 = 1.5, above the 1 s floor and under the 3 s cap. A
    /// NaN cap acts as 3 s, and a negative RTT lands on the floor.
    /// </summary>
    [Theory]
    [InlineData(0.2, 3.0, 1.0)] // 3 x RTT under the 1 s floor
    [InlineData(0.5, 3.0, 1.5)]
    [InlineData(2.0, 3.0, 3.0)] // capped
    [InlineData(0.2, 0.6, 0.6)] // a cap under 1 s beats the floor
    [InlineData(2.0, 0.1, 0.5)] // the cap is held to at least 0.5 s
    [InlineData(2.0, double.NaN, 3.0)]
    [InlineData(-1.0, 3.0, 1.0)]
    public void StuckTimeoutIsThreeRoundTripsFlooredThenCapped(double rtt, double cap, double expected) =>
        Assert.Equal(expected, PredictionMath.StuckTimeout(rtt, cap), 9);

    /// <summary>
    /// Two round trips with a 0.5 s floor: 0.4 gives 0.8, 0.1 gives 0.2 raised to 0.5, and 2.0
    /// gives 4 cut to the 3 s cap.
    /// </summary>
    [Theory]
    [InlineData(0.1, 3.0, 0.5)]
    [InlineData(0.4, 3.0, 0.8)]
    [InlineData(2.0, 3.0, 3.0)]
    public void HoldTimeoutIsTwoRoundTripsFlooredThenCapped(double rtt, double cap, double expected) =>
        Assert.Equal(expected, PredictionMath.HoldTimeout(rtt, cap), 9);

    /// <summary>
    /// The third argument is the cap. Cached 1.0 with RTT 0.8 is replaced by 3 x 0.8 = 2.4. A NaN
    /// cache is replaced by 3 x 0.2 = 0.6 raised to the 1 s floor.
    /// </summary>
    [Theory]
    [InlineData(2.0, 0.2, 2.0)] // never shortened
    [InlineData(1.0, 0.8, 2.4)] // a worse RTT lengthens it
    [InlineData(double.NaN, 0.2, 1.0)]
    public void ExtendStuckTimeoutOnlyGrows(double cached, double rtt, double expected) =>
        Assert.Equal(expected, PredictionMath.ExtendStuckTimeout(cached, rtt, 3.0), 9);

    /// <summary>
    /// Base 1.2 plus extra 0.5 gives 1.7, while doubling gives 2 x 1.2 = 2.4 instead. With
    /// LoaderRuler present, the fourth argument alone decides the doubling; otherwise the third
    /// does. The extra is clamped to 0..4 s.
    /// </summary>
    [Theory]
    [InlineData(1.2, 0.5, true, false, false, 2.4)] // ruler-equivalent doubles the base
    [InlineData(1.2, 0.5, false, false, false, 1.7)]
    [InlineData(1.2, 0.5, true, false, true, 1.7)] // LoaderRuler present: its fix decides
    [InlineData(1.2, 0.5, false, true, true, 2.4)]
    [InlineData(1.0, 9.0, false, false, false, 5.0)] // extra held to 4 s
    [InlineData(1.0, -1.0, false, false, false, 1.0)]
    public void FlyDeadlineAddsTheExtraOrTheRulerDoubling(double baseSeconds, double extra, bool equivalent, bool fix,
        bool present, double expected) =>
        Assert.Equal(expected, PredictionMath.FlyDeadlineSeconds(baseSeconds, extra, equivalent, fix, present), 9);

    /// <summary>
    /// The grace is one-way latency plus a 0.05 s tick, capped at 1 s, and a NaN one-way counts as
    /// 0. It is added to the 1.7 s base-plus-extra flight: 1.7 + 0.13 = 1.83.
    /// </summary>
    [Theory]
    [InlineData(0.08, 0.13, 1.83)]
    [InlineData(2.0, 1.0, 2.7)] // the grace is capped at 1 s
    [InlineData(double.NaN, 0.05, 1.75)]
    public void FlyDeadlineWithStuckGraceAddsOneWayPlusATick(double oneWay, double grace, double deadline)
    {
        Assert.Equal(grace, PredictionMath.StuckSyncGraceSeconds(oneWay), 9);
        Assert.Equal(deadline, PredictionMath.FlyDeadlineWithStuckGrace(1.2, 0.5, false, false, false, oneWay), 9);
    }

    /// <summary>
    /// The base flight is distance over speed, 80 / 40 = 2 s. The trailing 0.1 joins the deadline
    /// before the division, and zero speed yields the neutral multiplier 1.
    /// </summary>
    [Theory]
    [InlineData(80.0, 40.0, true, false, false, 1.3)] // (2 + 0.5 + 0.1) / 2
    [InlineData(80.0, 40.0, true, true, false, 2.05)] // ruler-equivalent: (2 + 2 + 0.1) / 2
    [InlineData(80.0, 0.0, true, true, false, 1.0)]
    [InlineData(80.0, 40.0, false, true, true, 2.0)] // fly timeout off: only LoaderRuler's fix counts
    [InlineData(80.0, 40.0, false, true, false, 1.0)]
    public void HookTimeoutMultiplierIsTheDeadlineOverTheBaseFlight(double distance, double speed, bool flyTimeout,
        bool equivalent, bool present, double expected) =>
        Assert.Equal(expected, PredictionMath.HookTimeoutMultiplier(distance, speed, 0.5, flyTimeout, equivalent, true, present, 0.1), 9);

    /// <summary>
    /// Reach = 80 x max(multiplier, 1) + 0.5, so 80 x 1.3 + 0.5 = 104.5.
    /// </summary>
    [Theory]
    [InlineData(1.3, 104.5)]
    [InlineData(0.5, 80.5)] // the multiplier never shrinks the reach
    public void HookRangeIsTravelTimesMultiplierPlusRadius(double multiplier, double expected) =>
        Assert.Equal(expected, PredictionMath.HookRangeMeters(80.0, multiplier, 0.5), 9);

    /// <summary>
    /// A failed gate gives 0, not a smaller weight; a steady speed with dot 1 and a long enough
    /// span gives the full 1.
    /// </summary>
    [Theory]
    [InlineData(10.0, 8.0, 0.95, 0.2, 0.45)]
    [InlineData(1.5, 1.5, 1.0, 0.2, 1.0)] // the speed gate is inclusive
    [InlineData(1.49, 1.5, 1.0, 0.2, 0.0)]
    [InlineData(10.0, 10.0, 0.8, 0.2, 0.0)] // the direction gate is strict
    [InlineData(10.0, 10.0, 1.0, 0.11, 0.0)] // span under 0.12 s
    [InlineData(10.0, 0.0, 1.0, 0.2, 0.0)]
    [InlineData(10.0, 4.0, 1.0, 0.2, 0.0)] // speed ratio under 0.5
    [InlineData(double.NaN, 10.0, 1.0, 0.2, 0.0)]
    public void AimLeadConfidenceWeighsSpeedAndDirection(double speed, double previous, double dot, double span, double expected) =>
        Assert.Equal(expected, PredictionMath.AimLeadConfidence(speed, previous, dot, span), 9);

    /// <summary>
    /// Lead = speed x (one-way + 0.2 + 0.1) x strength x confidence, capped at speed x cap. In the
    /// second row 10 x 0.35 x 3 = 10.5 is cut to 10 x 0.2 = 2, and in the third 10 x 0.3 = 3 stays
    /// under 10 x 1.
    /// </summary>
    [Theory]
    [InlineData(0.05, 1.0, 0.45, 0.2, 1.575)] // 10 m/s x 0.35 s x 0.45
    [InlineData(0.05, 3.0, 1.0, 0.2, 2.0)] // capped at speed x 0.2 s
    [InlineData(-1.0, 1.0, 2.0, 1.0, 3.0)] // negative latency counts as 0, confidence as at most 1
    public void AimLeadIsWeightedThenCapped(double oneWay, double strength, double confidence, double cap, double expected) =>
        Assert.Equal(expected, PredictionMath.AimLeadCapped(10.0, oneWay, 0.2, 0.1, strength, confidence, cap), 9);

    /// <summary>
    /// Vertical speed is held to 0.35 x |horizontal| and keeps its sign: 6 becomes 3.5 and 2 is
    /// unchanged. Zero horizontal speed allows no vertical speed at all.
    /// </summary>
    [Theory]
    [InlineData(6.0, 10.0, 3.5)]
    [InlineData(-6.0, 10.0, -3.5)]
    [InlineData(2.0, 10.0, 2.0)]
    [InlineData(6.0, -10.0, 3.5)]
    [InlineData(5.0, 0.0, 0.0)]
    public void VerticalSpeedIsHeldToAFractionOfHorizontal(double vertical, double horizontal, double expected) =>
        Assert.Equal(expected, PredictionMath.ClampVerticalSpeed(vertical, horizontal, 0.35), 9);

    /// <summary>
    /// A destroyed hook wins and returns None, then handoff, then FireHook exit. Otherwise Timeout
    /// fires once the age reaches 0.8 s, which equals HoldTimeout(0.4, 3.0). A NaN age never times
    /// out.
    /// </summary>
    [Theory]
    [InlineData(true, true, true, 9.0, PredictedHookDropReason.None)] // already destroyed
    [InlineData(true, true, false, 9.0, PredictedHookDropReason.Handoff)]
    [InlineData(false, true, false, 9.0, PredictedHookDropReason.FireHookExit)]
    [InlineData(false, false, false, 0.8, PredictedHookDropReason.Timeout)]
    [InlineData(false, false, false, 0.79, PredictedHookDropReason.None)]
    [InlineData(false, false, false, double.NaN, PredictedHookDropReason.None)]
    public void PredictedHookDropRanksDestroyedHandoffExitTimeout(bool handedOff, bool exited, bool destroyed, double age,
        PredictedHookDropReason expected) =>
        Assert.Equal(expected, PredictionMath.PredictedHookDrop(handedOff, exited, destroyed, age, 0.4, 3.0));

    /// <summary>
    /// A null result means no fallback is needed; each string is the reason text that the patch
    /// logs, as the J4 test below checks for "never got hookInstance".
    /// </summary>
    [Theory]
    [InlineData(true, true, false, false, false, "ReturnState", false, "ReturnState not destroyed")]
    [InlineData(true, true, false, false, false, "FlyState", true, null)]
    [InlineData(true, true, false, false, false, "FlyState", false, "not stuck and not returning")]
    [InlineData(true, true, false, true, false, "GripState", false, "released while stuck, no return")]
    [InlineData(true, true, false, true, true, "GripState", false, null)]
    [InlineData(false, false, false, false, true, null, false, "never got hookInstance")]
    [InlineData(false, true, true, false, true, null, false, "hook destroyed but FireHook did not exit")]
    [InlineData(false, true, false, false, true, null, false, null)]
    public void HookFallbackReasonNamesWhatWentWrong(bool present, bool saw, bool gone, bool stuck, bool keyHeld, string state,
        bool flyLive, string expected) =>
        Assert.Equal(expected, PredictionMath.HookFallbackReason(present, saw, gone, stuck, keyHeld, state, flyLive));

    /// <summary>
    /// The timeout is the grace window, compared against the state's age in ReturnState and against
    /// the time since release in GripState. An age equal to the timeout is already outside it,
    /// still holding the key in GripState is never within grace, and a NaN timeout never grants
    /// grace.
    /// </summary>
    [Theory]
    [InlineData(false, true, false, "ReturnState", 0.5, 0.5, 1.0, false)]
    [InlineData(true, false, true, "ReturnState", 0.5, 9.0, 1.0, true)] // measured from the state's age
    [InlineData(true, false, true, "ReturnState", 1.0, 0.0, 1.0, false)]
    [InlineData(true, true, false, "GripState", 9.0, 0.5, 1.0, true)] // measured from the release
    [InlineData(true, true, true, "GripState", 0.0, 0.0, 1.0, false)]
    [InlineData(true, true, false, "GripState", 0.0, 0.0, double.NaN, false)]
    public void ReturnFallbackWaitsOutItsGrace(bool present, bool stuck, bool keyHeld, string state, double stateAge,
        double releasedAge, double timeout, bool expected) =>
        Assert.Equal(expected, PredictionMath.ReturnFallbackWithinGrace(present, stuck, keyHeld, state, stateAge, releasedAge, timeout));

    // J4: an owner FireHook whose hook never arrives falls back to Main at max(3 x 0.5 s, 1 s) = 1.5 s.
    [Fact]
    public void FireHookWithoutItsHookFallsBackToMain()
    {
        _ = Host.Plugin;
        CharacterBody loader = World.Loader(true, new Vector3(0f, -3000f, 0f));
        EntityStateMachine hook = EntityStateMachine.FindByCustomName(loader.gameObject, "Hook");
        // An RTT of 0.5 puts the fallback at 1.5 s, so 1.45 s falls just before it and 1.55 s just
        // after.
        Host.Network.filteredClientRttFrame = 0.5;
        // Counting the existing lines lets the assertion skip log output from earlier tests.
        int logged = Host.Lines().Length;
        try
        {
            hook.SetState(new FireHook { projectilePrefab = World.LoaderHook });
            Host.Run(1.45f);
            Assert.IsType<FireHook>(hook.state);
            Host.Run(0.1f);
            Assert.IsType<Idle>(hook.state);
            Assert.Contains(Host.Lines().Skip(logged), line => line.Contains("owner fallback -> Main") && line.Contains("reason=never got hookInstance"));
        }
        finally
        {
            // Resets the RTT for later tests.
            Host.Network.filteredClientRttFrame = 0;
            UnityEngine.Object.Destroy(loader.gameObject);
        }
    }

    // J5: the sprint override is put back even when UpdateCrosshair throws (here: the normal crosshair's Awake).
    [Fact]
    public void SprintOverrideIsRestoredWhenUpdateCrosshairThrows()
    {
        _ = Host.Plugin;
        GameObject normal = LoaderPatchTests.Crosshair("FaultyCrosshair", false);
        // Faulty throws from Awake, so creating the normal crosshair inside UpdateCrosshair raises
        // the exception.
        normal.AddComponent<Faulty>();
        GameObject sprint = LoaderPatchTests.Crosshair("SprintCrosshair", false);
        CharacterBody loader = World.Loader(true, new Vector3(-3000f, 0f, 3000f));
        loader.defaultCrosshairPrefab = normal;
        loader.isSprinting = loader.useSprintCrosshair = true;
        loader.sprintCrosshairPrefabOverride = sprint;
        var hud = new GameObject("HUD").AddComponent<HUD>();
        hud.targetCharacterBody = loader;
        hud.gameObject.AddComponent<CrosshairManager>();
        try
        {
            Assert.Throws<InvalidOperationException>(() => Frame.Step());
            // The exception escapes the frame, yet the sprint override swapped during the update
            // is back in place.
            Assert.Same(sprint, loader.sprintCrosshairPrefabOverride);
        }
        finally
        {
            UnityEngine.Object.Destroy(hud.gameObject);
            UnityEngine.Object.Destroy(loader.gameObject);
        }
    }

    private sealed class Faulty : MonoBehaviour
    {
        private void Awake() => throw new InvalidOperationException("crosshair");
    }

    // J6: every gate that fails leaves the ray as it came.
    [Theory]
    [InlineData("strength 0")]
    [InlineData("cap 0")]
    [InlineData("host")]
    [InlineData("aim assist off")]
    [InlineData("slow projectile")]
    [InlineData("no target")]
    [InlineData("blocked")]
    [InlineData("unsteady")]
    [InlineData("teleport")]
    public void AimLeadGateLeavesTheRay(string gate)
    {
        _ = Host.Plugin;
        (CharacterBody loader, CharacterBody target) = LoaderPatchTests.Aim(new Vector3(3000f, 0f, 3000f), 8f);
        // Gates that move or block the target are built as offsets from its starting position.
        Vector3 at = target.transform.position;
        var snapshots = target.GetComponent<CharacterNetworkTransform>();
        GameObject wall = null;
        switch (gate)
        {
            case "strength 0": PatchConfig.AimLeadStrength.Value = 0f; break;
            case "cap 0": PatchConfig.AimLeadMaxSeconds.Value = 0f; break;
            // The host is one of the gates, so an active server leaves the ray alone.
            case "host": NetworkServer.active = true; break;
            case "aim assist off": TrajectoryAimAssist.aimTrajectoryAssistEnabled.value = false; break;
            case "slow projectile": TrajectoryAimAssist.aimTrajectoryAssistMinProjectileSpeed.value = 100f; break;
            // A 2 m sideways shift takes the target off the forward ray.
            case "no target": target.transform.position = at + new Vector3(2f, 0f, 0f); break;
            case "blocked":
                wall = new GameObject("Wall") { layer = 11 };
                wall.transform.position = at - new Vector3(0f, 0f, 15f);
                wall.AddComponent<BoxCollider>();
                break;
            // One extra snapshot breaks the steady motion that the confidence needs.
            case "unsteady": snapshots.PushSnapshot(10.3f, at + new Vector3(0f, 0f, 1f)); break;
            case "teleport":
                // 20 m sideways per 0.1 s between snapshots.
                snapshots.PushSnapshot(10.3f, at + new Vector3(20f, 0f, 0f));
                snapshots.PushSnapshot(10.4f, at + new Vector3(40f, 0f, 0f));
                break;
        }

        try
        {
            var ray = new Ray(loader.transform.position, Vector3.forward);
            TrajectoryAimAssist.ApplyTrajectoryAimAssist(ref ray, World.LoaderHook, loader.gameObject, 1f);
            // The check is exact equality: a failed gate must leave the direction untouched, not
            // nearly so.
            Assert.Equal(Vector3.forward, ray.direction);
        }
        finally
        {
            // Puts back the gate settings the other aim tests rely on, and EndAim removes both
            // bodies.
            PatchConfig.AimLeadStrength.Value = 1f;
            PatchConfig.AimLeadMaxSeconds.Value = 0.15f;
            TrajectoryAimAssist.aimTrajectoryAssistEnabled.value = true;
            TrajectoryAimAssist.aimTrajectoryAssistMinProjectileSpeed.value = 20f;
            UnityEngine.Object.Destroy(wall);
            LoaderPatchTests.EndAim(loader, target);
        }
    }
}
