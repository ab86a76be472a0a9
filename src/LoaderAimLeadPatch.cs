/*
 * Biases the client's Loader projectile aim toward where a target will be once latency has passed.
 * Install resolves three members by reflection, stores the instance in a static field and hooks a
 * postfix onto the vanilla assist method. The static postfix forwards each fire to ApplyLead.
 * ApplyLead gets the target from TryFindTargetOnRay and its motion from TryEstimateTargetVelocity,
 * then turns that motion into a lead distance with PredictionMath. The reflected members and a
 * lazily cached Loader body index are static state shared by every call, and nothing is led until
 * Install has succeeded.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using RoR2.Networking;
using UnityEngine;

namespace RoR2LatencyMod
{
    // Client-side aim lead for Loader projectiles. Runs after vanilla
    // TrajectoryAimAssist: it finds the first valid enemy on the already-assisted
    // ray, estimates target velocity from the local client's interpolation
    // snapshots, and biases the aim direction toward where the target is after
    // the remaining latency, capped at AimLeadMaxSeconds.
    public sealed class LoaderAimLeadPatch : SkillPatch
    {
        /// <summary>
        /// Catalog name that IsLoaderBody resolves to a BodyIndex; only bodies with that index get
        /// lead.
        /// </summary>
        private const string LoaderBodyName = "LoaderBody";
        private const string DiagKey = "LoaderAimLead.fire";
        /// <summary>
        /// Speed in m/s above which a snapshot-derived velocity is treated as a teleport and lead
        /// is skipped.
        /// </summary>
        private const float MaxTargetSpeed = 100f;
        /// <summary>
        /// Angle filter for the BullseyeSearch cone; candidates that pass it must still fall inside
        /// the tube checked below.
        /// </summary>
        private const float TargetProbeMaxAngleDegrees = 10f;
        /// <summary>
        /// Largest perpendicular distance, in metres, between a hurtbox and the ray for that
        /// hurtbox to count as on the ray.
        /// </summary>
        private const float TargetProbeRadiusMeters = 1f;

        /// <summary>
        /// Static because the Harmony postfix is static; it stays null until Install succeeds, and
        /// the postfix does nothing while it is null.
        /// </summary>
        private static LoaderAimLeadPatch instance;
        /// <summary>
        /// Reflected handle to the private snapshot list of CharacterNetworkTransform, which
        /// TryEstimateTargetVelocity reads.
        /// </summary>
        private static FieldInfo snapshotsField;
        private static MethodInfo shouldUseAimAssistMethod;

        /// <summary>
        /// Only Velocity, Speed and Confidence feed the lead math; PreviousSpeed, DirectionDot and
        /// SpanSeconds are carried only for the diagnostic line.
        /// </summary>
        private struct VelocityEstimate
        {
            public Vector3 Velocity;
            public double Speed;
            public double PreviousSpeed;
            public double DirectionDot;
            public double SpanSeconds;
            public double Confidence;
        }

        /// <summary>
        /// Strength and cap are delegates, and ApplyLead calls them on every fire, so changed
        /// settings apply without reinstalling.
        /// </summary>
        public LoaderAimLeadPatch(Func<bool> isEnabled, Func<float> aimLeadStrength,
            Func<float> aimLeadMaxSeconds, DiagLog diag = null, LatencyEstimator latency = null)
            : base("LoaderAimLead", PatchSide.Client, isEnabled, diag, latency)
        {
            AimLeadStrength = aimLeadStrength;
            AimLeadMaxSeconds = aimLeadMaxSeconds;
        }

        public Func<float> AimLeadStrength { get; }
        public Func<float> AimLeadMaxSeconds { get; }

        protected override void Install()
        {
            // The explicit parameter list, with Ray passed by reference, selects this exact
            // overload.
            var method = AccessTools.Method(typeof(TrajectoryAimAssist), nameof(TrajectoryAimAssist.ApplyTrajectoryAimAssist),
                new[] { typeof(Ray).MakeByRefType(), typeof(GameObject), typeof(GameObject), typeof(float) });
            snapshotsField = AccessTools.Field(typeof(CharacterNetworkTransform), "snapshots");
            shouldUseAimAssistMethod = AccessTools.Method(typeof(TrajectoryAimAssist), nameof(TrajectoryAimAssist.ShouldUseTrajectoryAimAssist),
                new[] { typeof(GameObject) });

            // All three members are required, and the exception names which ones resolved;
            // throwing here leaves instance unset, so the postfix stays inert.
            if (method == null || snapshotsField == null || shouldUseAimAssistMethod == null)
            {
                throw new MissingMemberException(
                    "LoaderAimLead members missing: " +
                    $"ApplyTrajectoryAimAssist={method != null}, " +
                    $"CharacterNetworkTransform.snapshots={snapshotsField != null}, " +
                    $"ShouldUseTrajectoryAimAssist={shouldUseAimAssistMethod != null}");
            }

            // Assigned before patching so that the first postfix call already finds the instance.
            instance = this;
            var harmony = new Harmony("com.brirovel.ror2latency." + Name);
            harmony.Patch(method,
                postfix: new HarmonyMethod(typeof(LoaderAimLeadPatch), nameof(ApplyTrajectoryAimAssistPostfix)));
            Diag?.Info("LoaderAimLead: installed (aim lead after vanilla TrajectoryAimAssist).");
        }

        // Runs after vanilla assist, so the ray is already nudged toward
        // vanilla's read of the target. This lead routine then follows vanilla's
        // own gates: projectile-prefab minimum speed and
        // ShouldUseTrajectoryAimAssist(owner), so it only redirects in the
        // conditions vanilla itself would have assisted. The forward distance
        // used to find the target is vanilla's assist-projectile distance scale.
        private static void ApplyTrajectoryAimAssistPostfix(ref Ray ray, GameObject projectilePrefab, GameObject owner, float radiusMultiplier)
        {
            var patch = instance;
            // Leaves the assisted ray untouched when Install has not run or ShouldRun declines.
            if (patch == null || !patch.ShouldRun())
            {
                return;
            }

            // Ray is a byref struct and closures cannot capture it, so work on a
            // local copy and write it back afterwards.
            Ray adjusted = ray;
            // adjusted is only reassigned when ApplyLead returns, so a call that does not finish
            // leaves it equal to the incoming ray.
            patch.Guard(() => adjusted = patch.ApplyLead(adjusted, projectilePrefab, owner, radiusMultiplier));
            ray = adjusted;
        }

        /// <summary>
        /// Gates run cheapest first, and any failed gate returns the ray unchanged. The target
        /// search, velocity estimate and lead rotation run only after every setting, latency and
        /// vanilla gate passes.
        /// </summary>
        private Ray ApplyLead(Ray ray, GameObject projectilePrefab, GameObject owner, float radiusMultiplier)
        {
            CharacterBody ownerBody = owner ? owner.GetComponent<CharacterBody>() : null;
            if (!ownerBody || !IsLoaderBody(ownerBody))
            {
                return ray;
            }

            // A missing delegate or a non-positive value disables lead.
            float strength = AimLeadStrength != null ? AimLeadStrength() : 0f;
            if (strength <= 0f)
            {
                Diag?.Throttled(DiagKey, "LoaderAimLead: AimLeadStrength=0, vanilla aim.");
                return ray;
            }

            float maxSeconds = AimLeadMaxSeconds != null ? AimLeadMaxSeconds() : 0f;
            if (maxSeconds <= 0f)
            {
                Diag?.Throttled(DiagKey, "LoaderAimLead: AimLeadMaxSeconds=0, vanilla aim.");
                return ray;
            }

            double latency;
            // Latency is one-way and in seconds, as the ×1000 ms formatting in the logs shows;
            // without an estimate there is no lead.
            if (Latency == null || !Latency.TryGetOneWayLatency(out latency))
            {
                return ray;
            }

            // Calls the vanilla gate through reflection and unboxes its bool result.
            if (!(bool)shouldUseAimAssistMethod.Invoke(null, new object[] { owner }))
            {
                Diag?.Throttled(DiagKey, "LoaderAimLead: vanilla trajectory aim assist is off for this owner, vanilla aim.");
                return ray;
            }

            // Only a ProjectileSimple supplies a speed, so a prefab without one keeps 0 and fails
            // the vanilla minimum below.
            float projectileSpeed = 0f;
            if (projectilePrefab)
            {
                var simple = projectilePrefab.GetComponent<ProjectileSimple>();
                if (simple)
                {
                    projectileSpeed = simple.desiredForwardSpeed;
                }
            }

            if (projectileSpeed < TrajectoryAimAssist.aimTrajectoryAssistMinProjectileSpeed.value)
            {
                Diag?.Throttled(DiagKey, $"LoaderAimLead: projectile speed={projectileSpeed:F0} below vanilla minimum, vanilla aim.");
                return ray;
            }

            // The search reach follows projectile speed; for example, a speed of 100 with a scale
            // of 0.5 searches 50 m.
            float distance = projectileSpeed * TrajectoryAimAssist.aimTrajectoryAssistProjectileDistanceScale.value;
            // radiusMultiplier is only checked for being positive here; the search tube uses the
            // fixed probe radius.
            if (radiusMultiplier <= 0f ||
                !TryFindTargetOnRay(ray, owner, distance, out CharacterBody targetBody, out float targetDistance))
            {
                Diag?.Throttled(DiagKey,
                    $"LoaderAimLead: no target within {TargetProbeRadiusMeters:F1}m of ray, vanilla aim " +
                    $"(U={latency * 1000.0:F0}ms, strength={strength:F2}).");
                return ray;
            }

            // A target closer than 0.1 m gives no usable lead geometry.
            if (!targetBody || targetDistance < 0.1f)
            {
                return ray;
            }

            if (!TryEstimateTargetVelocity(targetBody, out VelocityEstimate estimate, out string rejectReason))
            {
                Diag?.Throttled(DiagKey, $"LoaderAimLead: target={targetBody.name} velocity not trusted ({rejectReason}), vanilla aim.");
                return ray;
            }

            // This is the speed over the newest snapshot interval, not an average over both
            // intervals.
            double speed = estimate.Speed;
            if (speed > MaxTargetSpeed)
            {
                Diag?.Throttled(DiagKey, $"LoaderAimLead: target={targetBody.name} speed={speed:F0}m/s looks like a teleport, vanilla aim.");
                return ray;
            }

            // The snapshot buffer can carry a vertical velocity inconsistent with
            // horizontal movement, so clamp the vertical component relative to the
            // observed horizontal speed before using it for lead.
            double horizontalForScale = new Vector2(estimate.Velocity.x, estimate.Velocity.z).magnitude;
            // The clamp uses the horizontal speed and the aim-lead fraction, and its result
            // replaces only the y component.
            double dampenedVertical = PredictionMath.ClampVerticalSpeed(
                estimate.Velocity.y, horizontalForScale, PredictionMath.AimLeadVerticalFraction);
            Vector3 leadVelocity = new Vector3(
                estimate.Velocity.x,
                (float)dampenedVertical,
                estimate.Velocity.z);

            Vector3 originalDirection = ray.direction;
            // vanillaDirection is the input bank's aim ray before assist, and originalDirection is
            // the assisted one; with no input bank both are the assisted direction.
            Vector3 vanillaDirection = ownerBody.inputBank ? ownerBody.inputBank.GetAimRay().direction : originalDirection;
            Vector3 finalDirection = originalDirection;
            // Starts true so that fires where no rotation is attempted log guard=ok.
            bool applied = true;

            CharacterNetworkTransform targetTransform = targetBody.GetComponent<CharacterNetworkTransform>();
            // Uses the target's own interpolation delay when it has a network transform, and
            // otherwise the default.
            double interpolationDelay = targetTransform ? targetTransform.interpolationDelay : PredictionMath.DefaultInterpolationSeconds;
            // Time for the projectile to reach the target, e.g. 30 m at 100 m/s gives 0.3 s.
            double flightSeconds = targetDistance / projectileSpeed;

            // The uncapped value is only used for logging and for the capped flag; leadDistance
            // below is what moves the aim.
            double rawLeadDistance = PredictionMath.AimLead(speed, latency, interpolationDelay, flightSeconds)
                * Math.Max(0d, strength) * estimate.Confidence;
            double leadDistance = PredictionMath.AimLeadCapped(speed, latency, interpolationDelay, flightSeconds,
                strength, estimate.Confidence, maxSeconds);
            // The cap is speed times maxSeconds, e.g. 10 m/s with a 0.25 s cap allows 2.5 m of
            // lead.
            bool capped = rawLeadDistance > speed * maxSeconds;

            // Point on the assisted ray level with the target's distance along it.
            Vector3 hitPoint = ray.origin + (ray.direction * targetDistance);
            if (leadDistance > 0d && leadVelocity.sqrMagnitude > 0.000001f)
            {
                // Aims from the ray origin at the hit point shifted along the target's motion by
                // the lead distance.
                Vector3 leadDirection = hitPoint + (leadVelocity.normalized * (float)leadDistance) - ray.origin;
                if (leadDirection.sqrMagnitude > 0.000001f)
                {
                    leadDirection.Normalize();
                    // The threshold is compared to a dot product of unit vectors, so it is clamped
                    // to the cosine range.
                    float configuredChangeThreshold = Mathf.Clamp(
                        TrajectoryAimAssist.aimTrajectoryAssistMaxChangeThreshold.value,
                        -1f,
                        1f);
                    // The lead direction must stay within vanilla's change limit of the unassisted
                    // aim, e.g. a threshold of 0.9 allows about 25.8°; a degenerate aim direction
                    // always accepts.
                    applied = vanillaDirection.sqrMagnitude < 0.000001f ||
                              Vector3.Dot(vanillaDirection, leadDirection) >= configuredChangeThreshold;
                    if (applied)
                    {
                        finalDirection = leadDirection;
                        // ray is a local copy here, and the postfix writes the returned value back
                        // to the caller.
                        ray.direction = leadDirection;
                    }
                }
            }

            Diag?.Throttled(DiagKey,
                $"LoaderAimLead: target={targetBody.name} dist={targetDistance:F1}m " +
                $"speed={speed:F2}/{estimate.PreviousSpeed:F2}m/s dot={estimate.DirectionDot:F2} " +
                $"span={estimate.SpanSeconds * 1000.0:F0}ms conf={estimate.Confidence:F2} " +
                $"vert={dampenedVertical:F2} (raw {estimate.Velocity.y:F2}, horiz {horizontalForScale:F2}) " +
                $"U={latency * 1000.0:F0}ms interp={interpolationDelay * 1000.0:F0}ms " +
                $"flight={flightSeconds * 1000.0:F0}ms lead={leadDistance:F2}m raw={rawLeadDistance:F2}m " +
                $"cap={maxSeconds:F2}s capped={(capped ? "yes" : "no")} strength={strength:F2} " +
                $"vanillaAdj={Vector3.Angle(vanillaDirection, originalDirection):F2}deg " +
                $"vanillaToFinal={Vector3.Angle(originalDirection, finalDirection):F2}deg " +
                $"rawToFinal={Vector3.Angle(vanillaDirection, finalDirection):F2}deg " +
                $"guard={(applied ? "ok" : "rejected")}");
            return ray;
        }

        // Finds the nearest damageable body along the ray within maxDistance.
        // Candidates from a BullseyeSearch cone are rejected if they are dead,
        // ourselves, friendly-fire blocked, or outside the ray tube
        // (point-to-segment distance, so a target behind the muzzle is ignored);
        // the smallest along-ray torso distance wins. A target blocked by world
        // geometry before that distance is discarded.
        private static bool TryFindTargetOnRay(Ray ray, GameObject owner, float maxDistance, out CharacterBody targetBody, out float targetDistance)
        {
            targetBody = null;
            targetDistance = 0f;
            // A non-positive reach cannot contain a target.
            if (maxDistance <= 0f)
            {
                return false;
            }

            TeamComponent ownerTeam = owner.GetComponent<TeamComponent>();
            // An owner without a TeamComponent is passed to the friendly-fire check as team None.
            TeamIndex attackerTeam = ownerTeam ? ownerTeam.teamIndex : RoR2.TeamIndex.None;

            // The search keeps every team and skips line of sight; team rules come from
            // FriendlyFireManager and occlusion from one raycast after the best hit is chosen.
            var search = new BullseyeSearch
            {
                searchOrigin = ray.origin,
                searchDirection = ray.direction,
                maxDistanceFilter = maxDistance,
                maxAngleFilter = TargetProbeMaxAngleDegrees,
                sortMode = BullseyeSearch.SortMode.Distance,
                teamMaskFilter = TeamMask.all,
                filterByLoS = false,
            };
            search.RefreshCandidates();

            float bestTorsoDistance = float.MaxValue;

            foreach (HurtBox candidate in search.GetResults())
            {
                if (!candidate) continue;
                HealthComponent health = candidate.healthComponent;
                if (!health || !health.alive || !health.body) continue;
                if (health.body.gameObject == owner) continue;
                if (!FriendlyFireManager.ShouldDirectHitProceed(health, attackerTeam)) continue;

                Vector3 toTarget = candidate.transform.position - ray.origin;
                float along = Vector3.Dot(toTarget, ray.direction);
                // A non-positive along distance means the hurtbox is behind or beside the origin;
                // beyond maxDistance the projectile would not be expected to reach it.
                if (along <= 0f || along > maxDistance) continue;
                // For example, a hurtbox 20 m along the ray with a 0.6 m offset passes, and one
                // with a 1.2 m offset is rejected.
                Vector3 perpendicularOffset = toTarget - ray.direction * along;
                if (perpendicularOffset.magnitude > TargetProbeRadiusMeters) continue;

                // Strict comparison, so among equal distances the first result kept wins.
                if (along < bestTorsoDistance)
                {
                    bestTorsoDistance = along;
                    targetBody = health.body;
                }
            }

            if (targetBody == null)
            {
                return false;
            }

            bool blocked;
            // RaycastDistance returning positive infinity means nothing was hit before the target;
            // any finite distance, or an exception, counts as blocked.
            try
            {
                blocked = !double.IsPositiveInfinity(
                    EnforcerStartLeadPatch.RaycastDistance(ray.origin, ray.direction, bestTorsoDistance));
            }
            catch
            {
                blocked = true;
            }

            if (blocked)
            {
                targetBody = null;
                return false;
            }

            targetDistance = bestTorsoDistance;
            return true;
        }


        // Derives target velocity locally from the target's interpolation
        // snapshots (the same positions its visible body is moving toward),
        // using the last three snapshots with interval, speed and direction
        // consistency checks.
        private static bool TryEstimateTargetVelocity(CharacterBody body, out VelocityEstimate estimate, out string reason)
        {
            estimate = new VelocityEstimate();

            CharacterNetworkTransform networkTransform = body.GetComponent<CharacterNetworkTransform>();
            if (!networkTransform || snapshotsField == null)
            {
                reason = "no CharacterNetworkTransform";
                return false;
            }

            // The as cast yields null for an unexpected type, which is rejected together with
            // short lists.
            var snapshots = snapshotsField.GetValue(networkTransform) as List<CharacterNetworkTransform.Snapshot>;
            if (snapshots == null || snapshots.Count < 3)
            {
                reason = "fewer than 3 snapshots";
                return false;
            }

            // Treats the tail of the list as the newest snapshots, giving two consecutive
            // intervals.
            int newest = snapshots.Count - 1;
            CharacterNetworkTransform.Snapshot oldest = snapshots[newest - 2];
            CharacterNetworkTransform.Snapshot middle = snapshots[newest - 1];
            CharacterNetworkTransform.Snapshot latest = snapshots[newest];

            float previousDt = middle.serverTime - oldest.serverTime;
            float latestDt = latest.serverTime - middle.serverTime;
            // Each interval must lie in (0.001, 0.5] seconds of server time, which rejects
            // duplicate, reversed or stale snapshots.
            if (previousDt <= 0.001f || latestDt <= 0.001f || previousDt > 0.5f || latestDt > 0.5f)
            {
                reason = "invalid snapshot interval";
                return false;
            }

            // Finite differences, e.g. moving 1 m over 0.1 s gives 10 m/s.
            Vector3 previousVelocity = (middle.position - oldest.position) / previousDt;
            Vector3 velocity = (latest.position - middle.position) / latestDt;
            double speed = velocity.magnitude;
            double previousSpeed = previousVelocity.magnitude;
            // Cosine between the two velocity directions; it is 0 when either speed is near zero,
            // so direction cannot count as consistent.
            double directionDot = speed > 0.0001 && previousSpeed > 0.0001
                ? Vector3.Dot(previousVelocity / (float)previousSpeed, velocity / (float)speed)
                : 0.0;

            double spanSeconds = previousDt + latestDt;
            // A non-positive confidence rejects the estimate, and a positive one later scales the
            // lead distance.
            double confidence = PredictionMath.AimLeadConfidence(speed, previousSpeed, directionDot, spanSeconds);
            if (confidence <= 0.0)
            {
                reason = $"unstable speed={speed:F2}/{previousSpeed:F2} dot={directionDot:F2} " +
                         $"span={spanSeconds * 1000.0:F0}ms";
                return false;
            }

            estimate.Velocity = velocity;
            estimate.Speed = speed;
            estimate.PreviousSpeed = previousSpeed;
            estimate.DirectionDot = directionDot;
            estimate.SpanSeconds = spanSeconds;
            estimate.Confidence = confidence;
            reason = null;
            return true;
        }

        /// <summary>
        /// Cached catalog index for the Loader body, shared by all calls.
        /// </summary>
        private static BodyIndex loaderBodyIndex = BodyIndex.None;
        private static bool loaderBodyIndexResolved;
        private static bool IsLoaderBody(CharacterBody body)
        {
            if (!loaderBodyIndexResolved)
            {
                loaderBodyIndex = BodyCatalog.FindBodyIndex(LoaderBodyName);
                // The resolved flag stays false while the lookup returns None, so the lookup is
                // retried on later calls until it succeeds.
                loaderBodyIndexResolved = loaderBodyIndex != BodyIndex.None;
            }

            return loaderBodyIndexResolved && body.bodyIndex == loaderBodyIndex;
        }
    }
}
