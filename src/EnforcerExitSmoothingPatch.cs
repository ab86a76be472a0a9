/*
 * Smooths the end of an Enforcer shield-dash exit for the locally owned body instead of letting it
 * jump straight to the vehicle's authority position. A Harmony prefix on OnPassengerExitAuthority
 * captures the motor's current position and the target before the original runs. The postfix then
 * puts the motor back at that start and registers a SmoothState for its CharacterMotor. A postfix
 * on CharacterMotor.BeforeCharacterUpdate steps each registered state, interpolating toward the
 * target until Duration is used up. Every exit path goes through RemoveState, which keeps the
 * states table and activeCount in step.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using EntityStates.Enforcer;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace RoR2LatencyMod
{
    // Enforcer VehicleShieldDashExit end smoothing. Replaces the state's instantaneous
    // Motor.SetPosition(vehicleAuthorityPosition) with a short wall-clock local interpolation.
    //
    // Safety: owner-only (hasEffectiveAuthority), skips exits suppressed by EnforcerLocalEndPatch,
    // skips characters already seated in a new vehicle, aborts on any authority / validity loss or
    // teleport, only writes the transient motor position during the interval, and keeps the hard
    // snap when the position delta exceeds the limit derived from the distance recently predicted
    // by the ghost-dash path.
    public sealed class EnforcerExitSmoothingPatch : SkillPatch
    {
        const string Tag = "EnforcerExitSmoothing";
        /// <summary>
        /// Exits whose start-to-target distance is at or below this are left to the vanilla snap,
        /// because CaptureExit returns null.
        /// </summary>
        const float MinSmoothMeters = 0.05f;
        /// <summary>
        /// Passed to ExitSmoothingIsTeleport; the hard-snap log reports it as the limit when no
        /// ghost-dash distance has been predicted.
        /// </summary>
        const float MaxSmoothMeters = 10.0f;
        /// <summary>
        /// Used by the per-update teleport check in Step. The allowed jump is this slack plus motor
        /// speed times deltaTime, measured from the last position this patch wrote.
        /// </summary>
        const float TeleportSlackMeters = 2.5f;

        /// <summary>
        /// Static because Harmony calls static patch methods. It is set only after both patches are
        /// applied, so hooks that fire before then return early.
        /// </summary>
        static EnforcerExitSmoothingPatch instance;
        /// <summary>
        /// These reflection handles are resolved once in Install. The motor's TransientPosition and
        /// SetPosition are looked up on the runtime type of the CharacterMotor.Motor property.
        /// </summary>
        static FieldInfo passengerBodyField;
        static PropertyInfo motorProperty;
        static PropertyInfo transientPositionProperty;
        static MethodInfo setPositionMethod;
        static FieldInfo characterMotorVelocityField;

        /// <summary>
        /// Mirrors the number of entries in states, so the per-motor update postfix can return
        /// before a table lookup when nothing is smoothing.
        /// </summary>
        int activeCount;
        /// <summary>
        /// Keyed weakly by CharacterMotor, so an entry does not keep a destroyed motor alive. Each
        /// motor has at most one entry.
        /// </summary>
        readonly ConditionalWeakTable<CharacterMotor, SmoothState> states =
            new ConditionalWeakTable<CharacterMotor, SmoothState>();

        /// <summary>
        /// Created by CaptureExit before the original exit method runs, then stored by
        /// BeginSmoothing after it.
        /// </summary>
        sealed class SmoothState
        {
            public CharacterBody Body;
            public CharacterMotor CharacterMotor;
            /// <summary>
            /// The value of CharacterMotor.Motor. Its position is only read and written by
            /// reflection.
            /// </summary>
            public object Motor;
            public Vector3 Start;
            public Vector3 Target;
            public float Duration;
            public float Elapsed;
            /// <summary>
            /// The position this patch last wrote, used as the baseline for the teleport check.
            /// </summary>
            public Vector3 LastApplied;
            /// <summary>
            /// Wall-clock capture time, used by the stale check independently of the summed
            /// deltaTime.
            /// </summary>
            public float WallStart;
            public double OneWay;
        }

        public EnforcerExitSmoothingPatch(
            Func<bool> isEnabled,
            Func<float> exitSmoothSeconds,
            DiagLog diag = null,
            LatencyEstimator latency = null)
            : base("EnforcerExitSmoothing", PatchSide.Client, isEnabled, diag, latency)
        {
            ExitSmoothSeconds = exitSmoothSeconds;
        }

        public Func<float> ExitSmoothSeconds { get; }

        protected override void Install()
        {
            passengerBodyField = AccessTools.Field(typeof(VehicleShieldDashExit), "passengerBody");
            motorProperty = typeof(CharacterMotor).GetProperty("Motor");
            characterMotorVelocityField = typeof(CharacterMotor).GetField(
                "velocity", BindingFlags.Public | BindingFlags.Instance);
            MethodInfo exitAuthorityTarget = AccessTools.Method(
                typeof(VehicleShieldDashExit), "OnPassengerExitAuthority", new[] { typeof(GameObject) });
            MethodInfo updateTarget = AccessTools.Method(
                typeof(CharacterMotor), nameof(CharacterMotor.BeforeCharacterUpdate), new[] { typeof(float) });
            if (passengerBodyField == null || motorProperty == null || characterMotorVelocityField == null
                || exitAuthorityTarget == null || updateTarget == null)
            {
                throw new MissingMemberException(
                    $"{Tag} members missing: passengerBody={passengerBodyField != null}, " +
                    $"Motor={motorProperty != null}, " +
                    $"velocity={characterMotorVelocityField != null}, " +
                    $"OnPassengerExitAuthority={exitAuthorityTarget != null}, " +
                    $"BeforeCharacterUpdate={updateTarget != null}");
            }

            Type motorType = motorProperty.PropertyType;
            transientPositionProperty = motorType.GetProperty("TransientPosition");
            // The SetPosition overload taking a Vector3 and a bool; every write in this class
            // passes true.
            setPositionMethod = motorType.GetMethod("SetPosition", new[] { typeof(Vector3), typeof(bool) });
            if (transientPositionProperty == null || setPositionMethod == null)
            {
                throw new MissingMemberException(
                    $"{motorType.FullName} members missing: " +
                    $"TransientPosition={transientPositionProperty != null}, " +
                    $"SetPosition={setPositionMethod != null}");
            }

            // The Harmony id is built from the patch name.
            var harmony = new Harmony("com.brirovel.ror2latency." + Name);
            harmony.Patch(exitAuthorityTarget,
                prefix: new HarmonyMethod(typeof(EnforcerExitSmoothingPatch), nameof(OnPassengerExitAuthorityPrefix)),
                postfix: new HarmonyMethod(typeof(EnforcerExitSmoothingPatch), nameof(OnPassengerExitAuthorityPostfix)));
            harmony.Patch(updateTarget,
                postfix: new HarmonyMethod(typeof(EnforcerExitSmoothingPatch), nameof(BeforeCharacterUpdatePostfix)));
            instance = this;
            Diag?.Info(
                $"{Tag}: installed. 退场跳变来源 VehicleShieldDashExit.cs:124-144" +
                "（private OnPassengerExitAuthority，:138 Motor.SetPosition(vehicleAuthorityPosition) 硬贴；" +
                "客户端 :78-122 OnEnter 订阅座位 :915 onPassengerExit）" +
                "→ 改为 0.1–0.2s 本地插值。");
        }

        // private void OnPassengerExitAuthority(GameObject passengerGameObject) — capture-only prefix.
        static void OnPassengerExitAuthorityPrefix(
            VehicleShieldDashExit __instance,
            out SmoothState __state)
        {
            // A null __state tells the postfix that nothing was captured and the vanilla snap
            // should stand.
            __state = null;
            EnforcerExitSmoothingPatch self = instance;
            if (self == null)
            {
                return;
            }

            SmoothState captured = null;
            // This runs before the original, so the motor's transient position is still the
            // pre-snap position.
            self.Guard(() => captured = self.CaptureExit(__instance));
            __state = captured;
        }

        static void OnPassengerExitAuthorityPostfix(SmoothState __state)
        {
            EnforcerExitSmoothingPatch self = instance;
            if (self == null || __state == null)
            {
                return;
            }

            // By now the original has already snapped the motor to the target; BeginSmoothing
            // rewinds it to the captured start.
            self.Guard(() => self.BeginSmoothingSafe(__state));
        }

        /// <summary>
        /// On failure the registration is dropped and one attempt is made to land on the target.
        /// The exception from that attempt is swallowed so the original exception is rethrown.
        /// </summary>
        void BeginSmoothingSafe(SmoothState state)
        {
            try
            {
                BeginSmoothing(state);
            }
            catch
            {
                RemoveState(state);
                try { SetMotorPosition(state.Motor, state.Target); }
                catch { }
                throw;
            }
        }

        static void BeforeCharacterUpdatePostfix(CharacterMotor __instance, float deltaTime)
        {
            EnforcerExitSmoothingPatch self = instance;
            // This postfix runs for every motor on every update, so an activeCount of zero skips
            // the table lookup.
            if (self == null || self.activeCount == 0)
            {
                return;
            }

            if (!self.states.TryGetValue(__instance, out SmoothState state))
            {
                return;
            }

            self.Guard(() => self.StepSafe(state, deltaTime));
        }

        /// <summary>
        /// Mirrors BeginSmoothingSafe: on an exception the state is removed, the target is written
        /// as a best effort, and the exception is rethrown.
        /// </summary>
        void StepSafe(SmoothState state, float deltaTime)
        {
            try
            {
                Step(state, deltaTime);
            }
            catch
            {
                RemoveState(state);
                try { SetMotorPosition(state.Motor, state.Target); }
                catch { }
                throw;
            }
        }

        /// <summary>
        /// Returns null whenever the vanilla hard snap should be kept.
        /// </summary>
        SmoothState CaptureExit(VehicleShieldDashExit exitState)
        {
            if (exitState == null || !ShouldRun())
            {
                return null;
            }

            CharacterBody body = passengerBodyField.GetValue(exitState) as CharacterBody;
            // The body must be owned, alive, have a motor, and not already be seated in another
            // vehicle.
            if (body is null || !body.hasEffectiveAuthority || body.characterMotor is null
                || body.healthComponent == null || !body.healthComponent.alive
                || body.currentVehicle != null)
            {
                return null;
            }

            if (EnforcerLocalEndPatch.SuppressesExitSmoothing(exitState))
            {
                return null;
            }

            // A missing setting or a value of zero or less disables smoothing for this exit.
            double smoothSeconds = ExitSmoothSeconds != null ? ExitSmoothSeconds() : 0.0;
            if (smoothSeconds <= 0.0)
            {
                return null;
            }

            object motor = motorProperty.GetValue(body.characterMotor);
            if (motor == null)
            {
                return null;
            }

            Vector3 target = exitState.vehicleAuthorityPosition;
            // This is read before the original runs, so it is where the body is before the snap.
            Vector3 start = (Vector3)transientPositionProperty.GetValue(motor);
            float distance = Vector3.Distance(start, target);
            // For example, a 0.04 m gap returns null and the snap stands.
            if (distance <= MinSmoothMeters)
            {
                return null;
            }

            // Whether the distance counts as a teleport is decided by PredictionMath from the
            // recent ghost-dash prediction and MaxSmoothMeters.
            double predicted = EnforcerGhostDashPatch.RecentPredictedTravelMeters();
            if (PredictionMath.ExitSmoothingIsTeleport(
                distance, predicted, MaxSmoothMeters))
            {
                Diag?.Info(
                    $"{Tag}: hard snap, distance={distance:F2}m, predicted={predicted:F2}m, " +
                    $"limit={(predicted > 0.0 ? PredictionMath.HandoffDistanceLimit(predicted) : MaxSmoothMeters):F1}m " +
                    "(teleport/respawn, not dash-end drift)");
                return null;
            }

            double oneWay = 0.0;
            if (Latency != null && Latency.TryGetOneWayLatency(out double measuredOneWay))
            {
                oneWay = measuredOneWay;
            }

            // Duration is the configured seconds after ClampInterpolationDuration; Elapsed starts
            // at 0.
            return new SmoothState
            {
                Body = body,
                CharacterMotor = body.characterMotor,
                Motor = motor,
                Start = start,
                Target = target,
                Duration = (float)PredictionMath.ClampInterpolationDuration(smoothSeconds),
                LastApplied = start,
                WallStart = Time.time,
                OneWay = oneWay
            };
        }

        void BeginSmoothing(SmoothState state)
        {
            CharacterBody body = state.Body;
            // These checks repeat the ones in CaptureExit because the original exit method ran in
            // between.
            if (body == null || !body.hasEffectiveAuthority || body.characterMotor is null
                || body.currentVehicle != null)
            {
                // Never install if ownership/seat state is already unsafe; vanilla SetPosition stands.
                return;
            }

            // Undoes the snap the original method just made, so interpolation starts from where
            // the body was.
            SetMotorPosition(state.Motor, state.Start);
            // Removing first makes a repeat exit on the same motor replace the old entry instead
            // of failing in ConditionalWeakTable.Add on a duplicate key. It also keeps activeCount
            // from double-counting.
            RemoveState(state);
            states.Add(state.CharacterMotor, state);
            activeCount++;
            // OneWay is latency telemetry only; duration is the configured, clamped wall interval.
            Diag?.Info(
                $"{Tag}: start distance={Vector3.Distance(state.Start, state.Target):F2}m " +
                $"duration={state.Duration:F2}s U={state.OneWay:F3}s " +
                $"start=({state.Start.x:F2},{state.Start.y:F2},{state.Start.z:F2}) " +
                $"target=({state.Target.x:F2},{state.Target.y:F2},{state.Target.z:F2})");
        }

        void Step(SmoothState state, float deltaTime)
        {
            // A zero or negative step makes no progress and skips all checks.
            if (deltaTime <= 0.0f)
            {
                return;
            }

            // For example, with Duration 0.15 s the state is dropped once more than 1.15 s of wall
            // time has passed. No snap to the target is made in that case.
            if (Time.time - state.WallStart > state.Duration + 1.0f)
            {
                RemoveState(state);
                Diag?.Info($"{Tag}: abort reason=stale at elapsed={state.Elapsed:F3}s");
                return;
            }

            if (!ShouldRun())
            {
                RemoveState(state);
                // Keep correctness if the runtime toggle flips mid-smooth: the handoff target must land.
                SetMotorPosition(state.Motor, state.Target);
                Diag?.Info($"{Tag}: abort reason=disabled at elapsed={state.Elapsed:F3}s (snapped to target)");
                return;
            }

            // These aborts leave the motor wherever it currently is, without snapping to the
            // target.
            CharacterBody body = state.Body;
            if (body == null)
            {
                RemoveState(state);
                Diag?.Info($"{Tag}: abort reason=destroyed at elapsed={state.Elapsed:F3}s");
                return;
            }

            if (!body.hasEffectiveAuthority)
            {
                RemoveState(state);
                Diag?.Info($"{Tag}: abort reason=authority-lost at elapsed={state.Elapsed:F3}s");
                return;
            }

            if (body.healthComponent == null || !body.healthComponent.alive)
            {
                RemoveState(state);
                Diag?.Info($"{Tag}: abort reason=death at elapsed={state.Elapsed:F3}s");
                return;
            }

            if (body.currentVehicle != null)
            {
                RemoveState(state);
                Diag?.Info($"{Tag}: abort reason=new-vehicle at elapsed={state.Elapsed:F3}s");
                return;
            }

            // For example, with the 2.5 m slack, 10 m/s velocity and deltaTime 0.02, any jump over
            // 2.7 m from LastApplied aborts.
            Vector3 currentMotorPos = GetMotorPosition(state.Motor);
            float teleportMoved = (currentMotorPos - state.LastApplied).magnitude;
            Vector3 motorVelocity = (Vector3)characterMotorVelocityField.GetValue(state.CharacterMotor);
            float teleportLimit = TeleportSlackMeters + motorVelocity.magnitude * deltaTime;
            if (teleportMoved > teleportLimit)
            {
                RemoveState(state);
                Diag?.Info($"{Tag}: abort reason=teleport moved={teleportMoved:F2}m at elapsed={state.Elapsed:F3}s");
                return;
            }

            // Progress is the sum of update deltas, not wall time. The final update writes the
            // exact target.
            state.Elapsed += deltaTime;
            if (state.Elapsed >= state.Duration)
            {
                RemoveState(state);
                SetMotorPosition(state.Motor, state.Target);
                Diag?.Info(
                    $"{Tag}: done elapsed={state.Elapsed:F3}s duration={state.Duration:F2}s " +
                    $"distance={Vector3.Distance(state.Start, state.Target):F2}m");
                return;
            }

            // The easing comes from PredictionMath; LerpUnclamped does no clamping of its own, so
            // the curve is used as returned.
            double alpha = PredictionMath.InterpolationAlpha(state.Elapsed, state.Duration);
            Vector3 position = Vector3.LerpUnclamped(state.Start, state.Target, (float)alpha);
            SetMotorPosition(state.Motor, position);
            state.LastApplied = position;
        }

        void RemoveState(SmoothState state)
        {
            // Decrements only when an entry existed, so removing the same state twice cannot push
            // activeCount below the table size.
            if (states.Remove(state.CharacterMotor))
            {
                activeCount--;
            }
        }

        static Vector3 GetMotorPosition(object motor)
        {
            return (Vector3)transientPositionProperty.GetValue(motor);
        }

        static void SetMotorPosition(object motor, Vector3 position)
        {
            setPositionMethod.Invoke(motor, new object[] { position, true });
        }
    }
}
