using System;

namespace RoR2LatencyMod
{
    /// <summary>
    /// Stateless math over plain doubles. Most entry points turn NaN or infinite input into zero or
    /// a fixed fallback, so one bad sample cannot spread into a timeout, range or lead.
    /// </summary>
    public static class PredictionMath
    {
        public const double DefaultInterpolationSeconds = 0.2;
        // Cap the dash start head-start below vanilla's ~0.33s travel so red cannot catch
        // its own target on even the shortest dash, which would split the displayed dash.
        public const double StartLeadCapSeconds = 0.25;
        public const double MinAimLeadSpeedMetersPerSecond = 1.5;
        public const double MinAimLeadSpanSeconds = 0.12;
        public const double MinAimLeadDirectionDot = 0.8;
        public const double MinAimLeadSpeedRatio = 0.5;
        public const double AimLeadVerticalFraction = 0.35;
        public const double MinStuckTimeoutSeconds = 1.0;
        public const double MinStuckTimeoutCapSeconds = 0.5;
        public const double MaxStuckTimeoutSeconds = 3.0;
        public const double MinInterpolationSeconds = 0.1;
        public const double MaxInterpolationSeconds = 0.2;
        public const double MaxFlyTimeoutExtraSeconds = 4.0;
        public const double MaxBuffMultiplier = 10.0;
        public const double WallSafetyMarginMeters = 0.5;
        public const double StuckSyncTickSeconds = 0.05;
        public const double MaxStuckSyncGraceSeconds = 1.0;

        // Handoff/exit retarget cap from the *authored* dash, not the live rig. Clones run their own
        // de-synced animation clock (shared origin, different start elapsed-time). The ghost's
        // moving rig (HorizontalMotion in Update) and the position
        // the handoff snap finishes at (rig.position the instant red enters its dodge) both ride
        // that clone clock, so their distances from the shared start disagree unpredictably (a
        // complete handoff showed a 5.5 m gap = two opposite drifts). The authored length is the
        // one clock-free, deterministic distance both ends know. 30 m is the fixed backstop for
        // unbounded dashes (grip-to-autoaim).
        public const double MaxHandoffDistanceMeters = 30.0;
        // Slack beyond the authored distance so the ghost's calibrated sync clock (ghostDashTime's
        // firmer rewind after the pointer jump) may ride a touch further between snaps, while a
        // one-way-latency glide-in overshoot (ghost at both ends but still mid-dash when red enters,
        // seen up to 23 m) forces the handoff back to the red authoritative position in one frame.
        public const double HandoffMarginMeters = 2.5;

        // Handoff catch-up (green advanced onto red's start spot behind it) measures
        // overtake as signed distance along the dash: distanceToTarget minus traveled. A rig still
        // clipping the terminal obstacle and not yet swept by the dash animation reads ~0.2 m past the
        // authored target without ever physically crossing the spot red started from; exactly 0 slips on
        // float/distance mismatch. 2 m tolerance tolerates that without any real overshoot.
        public const double HandoffCatchUpToleranceMeters = 2.0;
        // Lateral gate at the catch-up moment: green must also actually be near red's spot, not just out front of it.
        public const double MaxHandoffLateralMeters = 2.5;
        // A routed climb end also flips hookState to idle locally; without a floor the
        // remote hook can clear that next frame and drop right before the top. Scale with RTT,
        // like the drop late catch-up net, and honor vanilla only once it reports the hook gone.
        // Measured fall-off-wall: 0.415/0.490/0.730/0.738/0.798 s; 1.05-1.27 s
        // on late-dash ledges. 2.5 s clears both bands; the 3 s cap
        // bounds spurious floors, which the consumer's own expiry and telemetry close out anyway.
        public const double MinLocalEndLatchSeconds = 2.5;

        /// <summary>
        /// A non-finite request means no buff (1.0). Otherwise the result is clamped to [1, 10], so
        /// a value below 1 never weakens anything. For example, 0.5 gives 1 and 25 gives 10.
        /// </summary>
        public static double BuffMultiplier(double requested)
        {
            if (double.IsNaN(requested) || double.IsInfinity(requested))
            {
                return 1.0;
            }

            return Math.Min(Math.Max(1.0, requested), MaxBuffMultiplier);
        }

        /// <summary>
        /// This is the uncapped, unsanitized lead. For example, 10 m/s * (0.05 + 0.2 + 0.1 s) = 3.5
        /// m. AimLeadCapped is the clamped, confidence-weighted form.
        /// </summary>
        public static double AimLead(
            double targetSpeed,
            double oneWayLatencySeconds,
            double interpolationSeconds,
            double flightSeconds)
        {
            return targetSpeed * (oneWayLatencySeconds + interpolationSeconds + flightSeconds);
        }

        /// <summary>
        /// Latency is clamped to [0, StartLeadCapSeconds]. For example, 20 m/s with 0.4 s one-way
        /// gives 20 * 0.25 = 5 m, and negative latency gives 0.
        /// </summary>
        public static double StartLead(double dashSpeed, double oneWayLatencySeconds)
        {
            return dashSpeed * Math.Min(Math.Max(0.0, oneWayLatencySeconds), StartLeadCapSeconds);
        }

        public static double StuckTimeout(double roundTripSeconds)
        {
            return StuckTimeout(roundTripSeconds, MaxStuckTimeoutSeconds);
        }

        /// <summary>
        /// This is 3x RTT with a 1 s floor, then the sanitized cap. The cap is applied last, so a
        /// cap between 0.5 and 1 s beats the floor. For example, RTT 0.5 gives 1.5 s, RTT 0.2 gives
        /// 1.0 s, and RTT 2 gives 6, which the default cap turns into 3 s.
        /// </summary>
        public static double StuckTimeout(double roundTripSeconds, double maxSeconds)
        {
            return Math.Min(
                Math.Max(3.0 * Math.Max(0.0, roundTripSeconds), MinStuckTimeoutSeconds),
                SanitizeCap(maxSeconds));
        }

        /// <summary>
        /// This is 2x RTT with a 0.5 s floor under the same cap. For example, RTT 0.1 gives 0.5 s
        /// and RTT 0.4 gives 0.8 s.
        /// </summary>
        public static double HoldTimeout(double roundTripSeconds, double maxSeconds)
        {
            return Math.Min(
                Math.Max(2.0 * Math.Max(0.0, roundTripSeconds), 0.5),
                SanitizeCap(maxSeconds));
        }

        /// <summary>
        /// A non-finite cap falls back to 3 s. Any other cap is forced into [0.5, 60] s.
        /// </summary>
        private static double SanitizeCap(double maxSeconds)
        {
            if (double.IsNaN(maxSeconds) || double.IsInfinity(maxSeconds))
            {
                return MaxStuckTimeoutSeconds;
            }

            return Math.Min(Math.Max(maxSeconds, MinStuckTimeoutCapSeconds), 60.0);
        }

        /// <summary>
        /// A cached timeout is never shortened, but a worse RTT can lengthen it. A non-finite cache
        /// counts as 0.
        /// </summary>
        public static double ExtendStuckTimeout(double cachedSeconds, double roundTripSeconds, double maxSeconds)
        {
            return Math.Max(FiniteOrZero(cachedSeconds), StuckTimeout(roundTripSeconds, maxSeconds));
        }

        /// <summary>
        /// Order matters here. An already destroyed hook reports None even when handed off, a
        /// handoff outranks a FireHook exit, and both outrank the timeout. A non-finite age counts
        /// as 0 and so never times out.
        /// </summary>
        public static PredictedHookDropReason PredictedHookDrop(
            bool handedOff,
            bool fireHookExited,
            bool alreadyDestroyed,
            double ageSeconds,
            double roundTripSeconds,
            double maxSeconds)
        {
            if (alreadyDestroyed)
            {
                return PredictedHookDropReason.None;
            }

            if (handedOff)
            {
                return PredictedHookDropReason.Handoff;
            }

            if (fireHookExited)
            {
                return PredictedHookDropReason.FireHookExit;
            }

            return FiniteOrZero(ageSeconds) >= HoldTimeout(roundTripSeconds, maxSeconds)
                ? PredictedHookDropReason.Timeout
                : PredictedHookDropReason.None;
        }

        /// <summary>
        /// DefaultInterpolationSeconds sits on the upper bound of this range.
        /// </summary>
        public static double ClampInterpolationDuration(double requestedSeconds)
        {
            return Math.Min(Math.Max(requestedSeconds, MinInterpolationSeconds), MaxInterpolationSeconds);
        }

        /// <summary>
        /// If loaderRulerPresent, loaderRulerFixEnabled decides; otherwise provideRulerEquivalent
        /// does. With the ruler on, extra is at least the base, so the deadline at least doubles.
        /// For example, base 1.2 s with extra 0.5 s gives 2.4 s with the ruler and 1.7 s without.
        /// Extra is held to [0, 4] s.
        /// </summary>
        public static double FlyDeadlineSeconds(
            double baseFlySeconds,
            double ownExtraSeconds,
            bool provideRulerEquivalent,
            bool loaderRulerFixEnabled,
            bool loaderRulerPresent)
        {
            var baseSeconds = FiniteOrZero(baseFlySeconds);
            var extra = Math.Min(Math.Max(0.0, FiniteOrZero(ownExtraSeconds)), MaxFlyTimeoutExtraSeconds);
            var ruler = loaderRulerPresent ? loaderRulerFixEnabled : provideRulerEquivalent;
            if (ruler)
            {
                extra = Math.Max(baseSeconds, extra);
            }

            return baseSeconds + extra;
        }

        /// <summary>
        /// The result expresses the deadline as a multiple of the base flight time. Non-positive
        /// distance or speed returns 1.0 before the division. For example, 80 m at 40 m/s gives a 2
        /// s base; adding 0.5 s extra, no ruler and 0.1 s grace gives 2.6 / 2 = 1.3.
        /// </summary>
        public static double HookTimeoutMultiplier(
            double maxTravelDistanceMeters,
            double forwardSpeedMetersPerSecond,
            double ownExtraSeconds,
            bool flyTimeoutEnabled,
            bool provideRulerEquivalent,
            bool loaderRulerFixEnabled,
            bool loaderRulerPresent,
            double stuckGraceSeconds)
        {
            var distance = Math.Max(0.0, FiniteOrZero(maxTravelDistanceMeters));
            var speed = FiniteOrZero(forwardSpeedMetersPerSecond);
            if (distance <= 0.0 || speed <= 0.0)
            {
                return 1.0;
            }

            var baseFly = distance / speed;
            // With the fly timeout off, only a present and enabled ruler fix changes the result.
            // Its 2.0 matches the extra = base doubling above.
            if (!flyTimeoutEnabled)
            {
                return loaderRulerPresent && loaderRulerFixEnabled ? 2.0 : 1.0;
            }

            var flyDeadline = FlyDeadlineSeconds(
                                  baseFly,
                                  ownExtraSeconds,
                                  provideRulerEquivalent,
                                  loaderRulerFixEnabled,
                                  loaderRulerPresent)
                              + Math.Max(0.0, FiniteOrZero(stuckGraceSeconds));
            return flyDeadline / baseFly;
        }

        /// <summary>
        /// The multiplier is floored at 1, so the range never falls below the travel distance. For
        /// example, 80 * 1.3 + 0.5 = 104.5 m.
        /// </summary>
        public static double HookRangeMeters(
            double maxTravelDistanceMeters,
            double timeoutMultiplier,
            double colliderRadiusMeters)
        {
            return Math.Max(0.0, FiniteOrZero(maxTravelDistanceMeters)) * Math.Max(1.0, FiniteOrZero(timeoutMultiplier))
                + Math.Max(0.0, FiniteOrZero(colliderRadiusMeters));
        }

        /// <summary>
        /// This is one-way latency plus one 0.05 s tick, capped at 1 s. For example, 0.08 s gives
        /// 0.13 s.
        /// </summary>
        public static double StuckSyncGraceSeconds(double oneWayLatencySeconds)
        {
            return Math.Min(
                Math.Max(0.0, FiniteOrZero(oneWayLatencySeconds)) + StuckSyncTickSeconds,
                MaxStuckSyncGraceSeconds);
        }

        public static double FlyDeadlineWithStuckGrace(
            double baseFlySeconds,
            double ownExtraSeconds,
            bool provideRulerEquivalent,
            bool loaderRulerFixEnabled,
            bool loaderRulerPresent,
            double oneWayLatencySeconds)
        {
            return FlyDeadlineSeconds(
                       baseFlySeconds,
                       ownExtraSeconds,
                       provideRulerEquivalent,
                       loaderRulerFixEnabled,
                       loaderRulerPresent)
                   + StuckSyncGraceSeconds(oneWayLatencySeconds);
        }

        /// <summary>
        /// Null means no fallback is needed; any other value is the logged reason. ReturnState is
        /// checked before the stuck state, so a hook that is still returning always reports. The
        /// comparison is ordinal, and a null state name simply does not match.
        /// </summary>
        public static string HookFallbackReason(
            bool hookPresent,
            bool sawHook,
            bool hookGone,
            bool stuck,
            bool keyHeld,
            string hookStateName,
            bool flyWithinDeadline)
        {
            if (hookPresent)
            {
                if (hookStateName == "ReturnState")
                {
                    return "ReturnState not destroyed";
                }

                if (!stuck)
                {
                    return flyWithinDeadline ? null : "not stuck and not returning";
                }

                if (!keyHeld)
                {
                    return "released while stuck, no return";
                }

                return null;
            }

            if (!sawHook)
            {
                return "never got hookInstance";
            }

            return hookGone ? "hook destroyed but FireHook did not exit" : null;
        }

        /// <summary>
        /// This is true only while a present hook is inside the fallback grace. ReturnState
        /// measures from the state's age, while a stuck hook with the key released measures from
        /// the release.
        /// </summary>
        public static bool ReturnFallbackWithinGrace(
            bool hookPresent,
            bool stuck,
            bool keyHeld,
            string hookStateName,
            double hookStateAgeSeconds,
            double releasedAgeSeconds,
            double fallbackTimeoutSeconds)
        {
            if (!hookPresent)
            {
                return false;
            }

            var grace = Math.Max(0.0, FiniteOrZero(fallbackTimeoutSeconds));
            if (hookStateName == "ReturnState")
            {
                return FiniteOrZero(hookStateAgeSeconds) < grace;
            }

            return stuck && !keyHeld && FiniteOrZero(releasedAgeSeconds) < grace;
        }

        /// <summary>
        /// Any non-finite input or failed gate gives 0. The speed gate is inclusive at 1.5 m/s, but
        /// the direction gate is strict, so a dot of exactly 0.8 gives 0. For example, speeds 8 and
        /// 10 give ratio 0.8 and speed confidence 0.6; a dot of 0.95 gives 0.75; the result is
        /// 0.45.
        /// </summary>
        public static double AimLeadConfidence(
            double speed,
            double previousSpeed,
            double directionDot,
            double sampleSpanSeconds)
        {
            if (!IsFiniteNumber(speed)
                || !IsFiniteNumber(previousSpeed)
                || !IsFiniteNumber(directionDot)
                || !IsFiniteNumber(sampleSpanSeconds)
                || speed < MinAimLeadSpeedMetersPerSecond
                || previousSpeed <= 0.0
                || sampleSpanSeconds < MinAimLeadSpanSeconds
                || directionDot <= MinAimLeadDirectionDot)
            {
                return 0.0;
            }

            // The gates above ensure both speeds are positive, so the denominator is never zero.
            var speedRatio = Math.Min(speed, previousSpeed) / Math.Max(speed, previousSpeed);
            var speedConfidence = Clamp01((speedRatio - MinAimLeadSpeedRatio) / (1.0 - MinAimLeadSpeedRatio));
            var directionConfidence = Clamp01(
                (directionDot - MinAimLeadDirectionDot) / (1.0 - MinAimLeadDirectionDot));
            return Clamp01(speedConfidence * directionConfidence);
        }

        /// <summary>
        /// Vertical speed is kept within +/- fraction * |horizontal|. For example, horizontal 10
        /// with fraction 0.35 limits vertical 6 to 3.5. Zero horizontal speed forces vertical speed
        /// to 0.
        /// </summary>
        public static double ClampVerticalSpeed(double verticalSpeed, double horizontalSpeed, double maxFraction)
        {
            var max = Math.Abs(FiniteOrZero(horizontalSpeed)) * Clamp01(FiniteOrZero(maxFraction));
            return Math.Min(Math.Max(FiniteOrZero(verticalSpeed), -max), max);
        }

        /// <summary>
        /// The cap is seconds of target travel. For example, at 10 m/s with 0.35 s summed, the lead
        /// is 3.5 m; strength 1 and confidence 0.45 give 1.575 m, which is under the 2 m cap from
        /// 0.2 s.
        /// </summary>
        public static double AimLeadCapped(
            double targetSpeed,
            double oneWayLatencySeconds,
            double interpolationSeconds,
            double flightSeconds,
            double strength,
            double confidence,
            double capSeconds)
        {
            var speed = Math.Max(0.0, targetSpeed);
            var lead = speed * (
                Math.Max(0.0, oneWayLatencySeconds)
                + Math.Max(0.0, interpolationSeconds)
                + Math.Max(0.0, flightSeconds));
            return Math.Min(
                lead * Math.Max(0.0, strength) * Clamp01(confidence),
                speed * Math.Max(0.0, capSeconds));
        }

        private static double FiniteOrZero(double value)
        {
            return IsFiniteNumber(value) ? value : 0.0;
        }

        private static bool IsFiniteNumber(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        private static double Clamp01(double value)
        {
            return Math.Min(Math.Max(FiniteOrZero(value), 0.0), 1.0);
        }

        /// <summary>
        /// The lead stays 0.5 m short of the wall. For example, a wall at 3 m allows at most 2.5 m,
        /// and a wall within 0.5 m allows 0.
        /// </summary>
        public static double StartLeadWithWall(double dashSpeed, double oneWayLatencySeconds, double wallDistanceMeters)
        {
            var maxBeforeWall = Math.Max(0.0, wallDistanceMeters - WallSafetyMarginMeters);
            return Math.Max(0.0, Math.Min(StartLead(dashSpeed, oneWayLatencySeconds), maxBeforeWall));
        }

        /// <summary>
        /// A duration of zero or less finishes at once rather than dividing by zero.
        /// </summary>
        public static double InterpolationAlpha(double elapsedSeconds, double durationSeconds)
        {
            if (durationSeconds <= 0.0)
            {
                return 1.0;
            }

            return Math.Min(Math.Max(elapsedSeconds / durationSeconds, 0.0), 1.0);
        }

        /// <summary>
        /// The step is cut so traveled time never passes the cap. For example, delta 0.02 s,
        /// traveled 0.24 s and cap 0.25 s give 0.01 s; once past the cap, the step is 0.
        /// </summary>
        public static double GhostStepSeconds(double deltaSeconds, double traveledSeconds, double capSeconds)
        {
            var remaining = Math.Max(0.0, capSeconds) - Math.Max(0.0, traveledSeconds);
            return Math.Max(0.0, Math.Min(Math.Max(0.0, deltaSeconds), Math.Max(0.0, remaining)));
        }

        /// <summary>
        /// This uses the same 0.5 m wall margin as StartLeadWithWall, and negative desired steps
        /// become 0.
        /// </summary>
        public static double GhostStepWallLimit(double desiredMeters, double wallDistanceMeters)
        {
            var maxBeforeWall = Math.Max(0.0, wallDistanceMeters - WallSafetyMarginMeters);
            return Math.Max(0.0, Math.Min(Math.Max(0.0, desiredMeters), maxBeforeWall));
        }

        // Ghost-to-authority handoff. Green arrives at red's start spot behind it, so distanceToTarget
        // alone would sit at travel distance and never catch up. Overtake clears the authored end by
        // the tolerance and the rig is still near red's travel line. Lateral uses red's start spot, not
        // the target snapshot: a stale mid-dash target would never let a behind-and-up green catch up.
        public static bool HandoffCaughtUp(double alongMeters, double lateralMeters)
        {
            // For example, along = -1.5 m passes and -2.5 m fails. Both gates must hold.
            return alongMeters >= -HandoffCatchUpToleranceMeters
                && lateralMeters <= MaxHandoffLateralMeters;
        }

        // Both handoffs retarget green to a red-authoritative destination captured one-way
        // latency earlier. The snap must fit that one-way window at peak red speed, so the gate
        // scales off the authored dash; raw distance+margin let a 16.8 m SearchState catch-up through at 19.8 m/s
        // (0.84 s, never in band) and leave a rubberband. The margin covers late handoffs: if catch-up
        // runs a hair behind the authored dash, this snap still rides the ghost's faster synced clock.
        public static double HandoffDistanceLimit(double predictedTravelMeters)
        {
            // The limit is capped at 30 m, and negative predictions count as 0. For example, 10 m
            // predicted gives 12.5 m and 40 m predicted gives 30 m.
            return Math.Min(
                MaxHandoffDistanceMeters,
                Math.Max(0.0, predictedTravelMeters) + HandoffMarginMeters);
        }

        public static bool HandoffIsTeleport(double distanceMeters, double predictedTravelMeters)
        {
            return distanceMeters > HandoffDistanceLimit(predictedTravelMeters);
        }

        // A confirmed ghost still chasing red's start spot at the vanilla-exit moment must glide to
        // that spot, not snap. Against a fresh mid-dash prediction (dashTravelFor guards to 0.3 s)
        // the honest catch-up distance falsely reads as a teleport and hard-snaps to the very spot
        // the glide sits beside. Judge against the confirmed prediction when present, and fall back
        // to the conservative authored bound only when there is none.
        public static bool ExitSmoothingIsTeleport(
            double distanceMeters,
            double predictedTravelMeters,
            double fallbackLimitMeters)
        {
            // A non-finite or non-positive prediction counts as no confirmed prediction.
            if (!IsFiniteNumber(predictedTravelMeters) || predictedTravelMeters <= 0.0)
            {
                return distanceMeters > fallbackLimitMeters;
            }

            return HandoffIsTeleport(distanceMeters, predictedTravelMeters);
        }

        // End of the prediction window. Vanilla's animation is only a fallback; red's authoritative
        // consumer answers. A measured 0.50 s motion beats the padded 0.08 + 0.45 + 0.08 estimate.
        public static double LocalEndTriggerTime(
            double startTime,
            double motionSeconds,
            double oneWaySeconds,
            double dashSeconds)
        {
            // A positive measured motion replaces the estimate entirely. For example, start 10
            // with 0.5 s measured gives 10.5; with no measurement, 0.08 s one-way + 0.45 s dash
            // gives 10.53.
            var measured = FiniteOrZero(motionSeconds);
            if (measured > 0.0)
            {
                return startTime + measured;
            }

            return startTime + Math.Max(0.0, FiniteOrZero(oneWaySeconds)) + Math.Max(0.0, FiniteOrZero(dashSeconds));
        }

        // On the grip-to-landing-zone target class red's authoritative dash tends to end
        // short of green's animated end, and vanilla then snaps green onto red's authoritative
        // end -- a visible rubberband back. Red measures just over one one-way latency whenever its
        // dash out-travels green's predicted length, so the divergence itself is the signal: the
        // bound is the predicted dash itself (which rode this exact dash's clock) plus the handoff
        // margin.
        public static bool ShouldAbsorbVanillaExit(bool localEndFired, bool bodyMatches, double residualMeters, double predictedTravelMeters)
        {
            // Absorbing requires that the local end has fired on the same body. A negative or
            // non-finite residual is never absorbed.
            if (!localEndFired || !bodyMatches || !IsFiniteNumber(residualMeters) || residualMeters < 0.0)
            {
                return false;
            }

            return !HandoffIsTeleport(residualMeters, predictedTravelMeters);
        }

        // Floor for the authoritative answer to our grip Begin. A locally-routed climb end
        // drops clipped hookState to idle on the very first FireHook frame; without a floor the
        // forwarded predicted end lies whenever red's derived remote hook clears. One-way latency is a 30-90 ms hair and
        // the handoff may legitimately take a beat to confirm over a clean path. Scaled by RTT
        // (like the drop timeout) so slower links get the same headroom; the 3 s max bounds a
        // marginal case just past RTT/3 where the prediction then confirms inside a few frames
        // instead of ruling an unconfirmed rubberband.
        public static double LocalEndLatchSeconds(double roundTripSeconds)
        {
            // The 2.5 s floor and 3 s cap mean RTT matters only between about 0.83 and 1 s. For
            // example, RTT 0.1 gives 2.5 s, RTT 0.9 gives 2.7 s, and RTT 2 gives 3 s.
            return Math.Min(MaxStuckTimeoutSeconds, Math.Max(MinLocalEndLatchSeconds, 3.0 * Math.Max(0.0, FiniteOrZero(roundTripSeconds))));
        }
    }
}
