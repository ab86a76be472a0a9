/*
 * Predicts the local client's own Enforcer shield dash before the host confirms it. A prefix on
 * EntityStateMachine.SetState arms a GhostState, keyed by the body's CharacterMotor, when a proxy
 * dash state is about to be entered. A postfix on CharacterMotor.BeforeCharacterUpdate then steps
 * that ghost each fixed frame, and the first step (or an earlier lead query) reads the dash
 * constants from the state. EnforcerStartLeadPatch must report the start lead through SetGhostLead
 * before the first step; without it the ghost stops. Travel covers the lead at constant speed and
 * then the curve-scaled dash speed, writing the motor position directly. Once the body sits in the
 * seat, the step and the UpdatePassengerPosition prefix drive a hold-then-blend handoff, and Stop
 * removes the ghost.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using EntityStates;
using EntityStates.Enforcer;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace RoR2LatencyMod
{
    // Renders the LOCAL client's own Enforcer ShieldDash ahead of the
    // host-authoritative result: a client-only ghost advancing along the aim track
    // using the measured start lead plus the *_Vehicle passenger state's forward
    // velocity curve, then handing off to the vehicle seat once the body enters it.
    //
    // Ghost owns only the motor position while active:
    //   * SetPosition(position, true) on the kinematic motor each fixed frame,
    //     from a postfix on CharacterMotor.BeforeCharacterUpdate for the local body.
    //   * No velocity ever set; no state exit/entry; no request or RPC is sent.
    //
    // Wall rule: a forward raycast from the body's core that falls short of the
    // desired step limits that step and stops further advance (the ghost holds
    // its position until handoff/timeout).
    //
    // Seat handoff (LOCAL ghost only): UpdatePassengerPosition is patched as a
    // PREFIX that skips vanilla's seat snap for the local body while the ghost is
    // handing off. The body is held at the handoff position until the seat has
    // caught up (or a hold timeout passes), then blended to the seat; at the end
    // of the blend the ghost stops and vanilla snapping resumes. A seat too far
    // away (teleport/respawn) ends the ghost at once.
    //
    // Side selection: Client role only; the ghost arms only on a live body with
    // effective authority that is not already in a vehicle.
    public sealed class EnforcerGhostDashPatch : SkillPatch
    {
        /// <summary>
        /// Prefix for every diagnostic line and throttle key written by this class.
        /// </summary>
        private const string Tag = "EnforcerGhostDash";
        // A seat at most this far from the ghost counts as already handed off.
        private const float MinHandoffMeters = 0.05f;
        // A motor position further than this from the ghost's last write means
        // another writer moved the body.
        private const float TeleportSlackMeters = 2.5f;

        // Proxy dash state -> the vehicle passenger state it drives.
        private static readonly Dictionary<Type, Type> ProxyToVehicleState
            = new Dictionary<Type, Type>
            {
                { typeof(ProxyShieldDashHeavy), typeof(VehicleShieldDashHeavy) },
                { typeof(ProxyShieldDashLight), typeof(VehicleShieldDashLight) }
            };

        /// <summary>
        /// Published only at the end of Install, after all three Harmony patches are applied; every
        /// static hook and entry point returns early while it is null, so the hooks stay inert
        /// until installation has fully succeeded.
        /// </summary>
        private static EnforcerGhostDashPatch instance;
        /// <summary>
        /// These reflection handles are resolved once in Install, which throws
        /// MissingMemberException if any is absent. The rest of the class therefore uses them
        /// without null checks; FindVehicle is the one place that still tests for null.
        /// </summary>
        private static PropertyInfo motorProperty;              // CharacterMotor.Motor
        private static PropertyInfo transientPositionProperty;  // KinematicCharacterMotor.TransientPosition
        private static MethodInfo setPositionMethod;            // SetPosition(Vector3, bool)
        private static FieldInfo seatPassengerField;            // VehicleSeat.passengerBodyObject
        private static PropertyInfo controllerVehicleProperty;  // EnforcerVehicleDashController.currentVehicle
        /// <summary>
        /// Count of armed ghosts. BeginGhost raises it only when the motor had no entry, and Stop
        /// lowers it with a floor of 0. While it is 0, the BeforeCharacterUpdate and seat hooks
        /// skip the table lookup entirely.
        /// </summary>
        private int activeStates;

        // The predicted travel distance the ghost last simulated, and when.
        const double PredictedTravelFreshSeconds = 2.0;
        /// <summary>
        /// Shared across all bodies: the last value written by RememberPredictedTravel from any
        /// ghost, with the Time.time of that write. The recorded flag separates "never written"
        /// from a genuinely recorded 0.
        /// </summary>
        static double lastPredictedTravelMeters;
        static double lastPredictedTravelTime = double.NegativeInfinity;
        static bool lastPredictedTravelRecorded;

        /// <summary>
        /// Read on every use, so a configuration change takes effect mid-dash. A value above 0
        /// selects the fixed timeout; 0, a negative value or a null delegate selects the adaptive
        /// one.
        /// </summary>
        private readonly Func<float> fixedTimeoutSeconds;
        /// <summary>
        /// Cap passed to the adaptive stuck and hold timeouts; a null delegate falls back to
        /// PredictionMath.MaxStuckTimeoutSeconds.
        /// </summary>
        private readonly Func<float> timeoutMaxSeconds;

        // The predicted dash travel the ghost was last simulating; 0 when stale
        // or unrecorded.
        internal static double RecentPredictedTravelMeters()
        {
            if (!lastPredictedTravelRecorded)
            {
                return 0.0;
            }
            // A negative age (clock earlier than the record) or a NaN fails the negated
            // comparisons and yields 0. Example: 12.0 m recorded at t=100.0 is returned at
            // t=101.5, but a call at t=102.5 returns 0.
            double age = UnityEngine.Time.time - lastPredictedTravelTime;
            return !(age >= 0.0) || !(age <= PredictedTravelFreshSeconds)
                ? 0.0
                : lastPredictedTravelMeters;
        }

        /// <summary>
        /// Called on every step once the ending checks pass, and on every Stop, so the stored value
        /// follows whichever ghost stepped or stopped last. A ghost whose dash constants were never
        /// resolved records 0.
        /// </summary>
        static void RememberPredictedTravel(GhostState ghost)
        {
            lastPredictedTravelMeters = ghost.Initialized ? ghost.PredictedTravel : 0.0;
            lastPredictedTravelTime = UnityEngine.Time.time;
            lastPredictedTravelRecorded = true;
        }

        /// <summary>
        /// Field handles for each proxy state type, filled in Install for each entry of
        /// ProxyToVehicleState. BeginGhost and InitializeGhost index them with the state's exact
        /// runtime type. That type is always a key, because StateSetPrefix arms only for those
        /// exact types.
        /// </summary>
        readonly Dictionary<Type, FieldInfo> vehicleEnteredByType = new Dictionary<Type, FieldInfo>();
        readonly Dictionary<Type, FieldInfo> forwardRotationByType = new Dictionary<Type, FieldInfo>();
        readonly Dictionary<Type, FieldInfo> aimOffsetByType = new Dictionary<Type, FieldInfo>();
        readonly Dictionary<Type, FieldInfo> speedBoostByType = new Dictionary<Type, FieldInfo>();
        /// <summary>
        /// Curve cache keyed by vehicle state type. A null curve is cached as well, so a missing
        /// curve is looked up once and is afterwards treated as constant 1.0.
        /// </summary>
        readonly Dictionary<Type, AnimationCurve> curvesByVehicleType = new Dictionary<Type, AnimationCurve>();
        readonly Dictionary<Type, string> curveSourceByVehicleType = new Dictionary<Type, string>();

        // Weak keys: a body that dies without exiting drops its entry once its
        // motor is collected.
        readonly ConditionalWeakTable<CharacterMotor, GhostState> states
            = new ConditionalWeakTable<CharacterMotor, GhostState>();

        /// <summary>
        /// Registers as a client-side patch. The two timeout delegates are stored rather than
        /// evaluated, so each timeout computation reads the current configuration.
        /// </summary>
        public EnforcerGhostDashPatch(Func<bool> isEnabled, Func<float> fixedTimeoutSeconds,
            Func<float> timeoutMaxSeconds, DiagLog diag = null, LatencyEstimator latency = null)
            : base("EnforcerGhostDash", PatchSide.Client, isEnabled, diag, latency)
        {
            this.fixedTimeoutSeconds = fixedTimeoutSeconds;
            this.timeoutMaxSeconds = timeoutMaxSeconds;
        }

        /// <summary>
        /// Resolves every reflected member before patching anything. A missing member therefore
        /// throws before any hook is applied. The instance is published only after all three
        /// Harmony patches are in place.
        /// </summary>
        protected override void Install()
        {
            motorProperty = typeof(CharacterMotor).GetProperty("Motor");
            seatPassengerField = AccessTools.Field(typeof(VehicleSeat), "passengerBodyObject");
            // currentVehicle is a non-public instance property, so it needs explicit binding
            // flags; the AccessTools lookups search non-public members on their own.
            controllerVehicleProperty = typeof(EnforcerVehicleDashController)
                .GetProperty("currentVehicle", BindingFlags.Instance | BindingFlags.NonPublic);
            MethodInfo stateSet = AccessTools.Method(typeof(EntityStateMachine), "SetState", new Type[] { typeof(EntityState) });
            MethodInfo beforeUpdate = AccessTools.Method(typeof(CharacterMotor), "BeforeCharacterUpdate", new Type[] { typeof(float) });
            MethodInfo seatUpdate = AccessTools.Method(typeof(VehicleSeat), "UpdatePassengerPosition", new Type[] { typeof(Vector3), typeof(Quaternion) });
            if (motorProperty == null || seatPassengerField == null || controllerVehicleProperty == null
                || stateSet == null || beforeUpdate == null || seatUpdate == null)
            {
                throw new MissingMemberException(
                    "EnforcerGhostDash members missing: "
                    + $"Motor={motorProperty != null}, passengerBodyObject={seatPassengerField != null}, "
                    + $"controller.currentVehicle={controllerVehicleProperty != null}, "
                    + $"EntityStateMachine.SetState={stateSet != null}, "
                    + $"BeforeCharacterUpdate={beforeUpdate != null}, "
                    + $"VehicleSeat.UpdatePassengerPosition={seatUpdate != null}");
            }

            // The kinematic motor's concrete type is taken from the declared type of the Motor
            // property, and its position members are looked up by name on that type.
            Type motorType = motorProperty.PropertyType;
            transientPositionProperty = motorType.GetProperty("TransientPosition");
            setPositionMethod = motorType.GetMethod("SetPosition",
                new Type[] { typeof(Vector3), typeof(bool) });
            if (transientPositionProperty == null || setPositionMethod == null)
            {
                throw new MissingMemberException(
                    $"{motorType.FullName} members missing: TransientPosition={transientPositionProperty != null}, "
                    + $"SetPosition={setPositionMethod != null}");
            }

            // Each proxy type must expose all four fields, searched up its base-type chain. A
            // single missing field aborts installation before any Harmony patch is applied.
            foreach (KeyValuePair<Type, Type> pair in ProxyToVehicleState)
            {
                FieldInfo entered = FindField(pair.Key, "vehicleEnteredState");
                FieldInfo forward = FindField(pair.Key, "forwardRotation");
                FieldInfo aimOffset = FindField(pair.Key, "aimRotationOffsetFromAuthority");
                FieldInfo speedBoost = FindField(pair.Key, "normalizedBoostFromSpeedItems");
                if (entered == null || forward == null || aimOffset == null || speedBoost == null)
                {
                    throw new MissingMemberException(
                        $"{pair.Key.FullName} members missing: vehicleEnteredState={entered != null}, "
                        + $"forwardRotation={forward != null}, aimRotationOffsetFromAuthority={aimOffset != null}, "
                        + $"normalizedBoostFromSpeedItems={speedBoost != null}");
                }

                vehicleEnteredByType[pair.Key] = entered;
                forwardRotationByType[pair.Key] = forward;
                aimOffsetByType[pair.Key] = aimOffset;
                speedBoostByType[pair.Key] = speedBoost;
            }

            // The wall raycast is shared with the start-lead patch.
            EnforcerStartLeadPatch.ResolveRaycast();

            // The Harmony id includes this patch's name, so these three hooks are registered under
            // their own id.
            Harmony harmony = new Harmony("com.brirovel.ror2latency." + this.Name);
            harmony.Patch(stateSet, prefix: new HarmonyMethod(typeof(EnforcerGhostDashPatch), nameof(StateSetPrefix)));
            harmony.Patch(beforeUpdate, postfix: new HarmonyMethod(typeof(EnforcerGhostDashPatch), nameof(BeforeCharacterUpdatePostfix)));
            harmony.Patch(seatUpdate, prefix: new HarmonyMethod(typeof(EnforcerGhostDashPatch), nameof(UpdatePassengerPositionPrefix)));
            instance = this;
            Diag?.Info("EnforcerGhostDash: installed (local dash ghost on ProxyShieldDash entry, lead + full dash curve, "
                + "seat-snap suppression for the local ghost only, hold-until-caught-up then 0.1-0.2s blend).");
        }

        // Lead inputs for EnforcerStartLeadPatch: false until the ghost for this
        // state is armed and initialized.
        internal static bool TryGetGhostLeadInputs(EntityState state, out Vector3 origin, out Vector3 direction, out double speed)
        {
            // The outputs are zeroed first, so a false return never carries stale values.
            origin = default;
            direction = default;
            speed = 0.0;
            EnforcerGhostDashPatch self = instance;
            if (self == null || state?.outer == null)
            {
                return false;
            }
            if (!self.ShouldRun())
            {
                return false;
            }
            // The (object) cast compares the reference directly, bypassing Unity's
            // destroyed-object equality.
            CharacterMotor characterMotor = state.outer.commonComponents.characterMotor;
            if ((object)characterMotor == null || !self.states.TryGetValue(characterMotor, out GhostState ghost))
            {
                return false;
            }
            // The query must come from the same machine and the exact state instance this ghost
            // was armed for. Otherwise a newer dash state could read inputs from a ghost armed for
            // an earlier one.
            if (ghost.Machine != state.outer || ghost.BodyState != state)
            {
                return false;
            }
            if (!ghost.Initialized)
            {
                // Initializes ahead of the first step, so the lead patch can get origin, direction
                // and speed on the frame the state is entered. A failed initialization stops the
                // ghost itself. If the guarded call does not complete, ok stays false and nothing
                // is reported.
                bool ok = false;
                self.Guard(() => { ok = self.InitializeGhost(ghost); });
                if (!ok)
                {
                    return false;
                }
            }

            origin = ghost.Origin;
            direction = ghost.Direction;
            // A curve that starts below zero is reported as speed 0 rather than as a negative
            // speed.
            speed = Math.Max(0.0, ghost.InitialSpeed);
            return true;
        }

        // Records the measured start lead (seconds and distance) for the state's
        // ghost; the dash curve starts after the lead.
        internal static void SetGhostLead(EntityState state, double leadSeconds, double leadDistance)
        {
            EnforcerGhostDashPatch self = instance;
            if (self == null)
            {
                return;
            }
            // Forwards to ApplyGhostLead inside Guard; before installation the call does nothing.
            self.Guard(() => self.ApplyGhostLead(state, leadSeconds, leadDistance));
        }

        // Dash-proxy state recognition only: does not touch the ghost or the
        // latency estimator.
        internal static bool IsDashProxyState(EntityState state)
        {
            return state != null && ProxyToVehicleState.ContainsKey(state.GetType());
        }

        // The body's ghost status as a snapshot; does not step the ghost.
        internal static bool TryGetLocalEndStatus(CharacterMotor motor, out LocalEndGhostStatus status)
        {
            status = default;
            EnforcerGhostDashPatch self = instance;
            if (self == null || (object)motor == null || !self.ShouldRun())
            {
                // A snapshot is refused while ShouldRun is false, even if a ghost entry still
                // exists.
                return false;
            }
            if (!self.states.TryGetValue(motor, out GhostState ghost))
            {
                return false;
            }
            status = Snapshot(ghost);
            return true;
        }

        // Steps the body's ghost once (guarded) and returns the post-step snapshot;
        // false when the ghost ended during the step.
        internal static bool StepLocalEndGhost(CharacterMotor motor, float deltaTime, out LocalEndGhostStatus status)
        {
            // Returns the snapshot taken after the step, so callers see MotionDone and Handoff as
            // they stand after this frame's movement.
            status = default;
            EnforcerGhostDashPatch self = instance;
            if (self == null || (object)motor == null || !self.ShouldRun())
            {
                return false;
            }
            if (!self.states.TryGetValue(motor, out GhostState ghost))
            {
                return false;
            }
            self.Guard(() => self.StepGhost(ghost, deltaTime));
            // Body death / external moves / state exit stop the ghost inside
            // StepGhost.
            if (!self.states.TryGetValue(motor, out ghost))
            {
                return false;
            }
            status = Snapshot(ghost);
            return true;
        }

        // Ends the body's ghost on behalf of the local-end owner.
        internal static void StopLocalEndGhost(CharacterMotor motor, string reason)
        {
            // Unlike the status and step entry points, this does not consult ShouldRun, so a ghost
            // can be ended while the patch is switched off.
            EnforcerGhostDashPatch self = instance;
            if (self == null || (object)motor == null)
            {
                return;
            }
            if (self.states.TryGetValue(motor, out GhostState ghost))
            {
                self.Guard(() => self.Stop(ghost, reason));
            }
        }

        /// <summary>
        /// Copies values out of the ghost, plus two derived flags. MotionDone uses the same test as
        /// StepGhost's hold branch: a wall stop, or TraveledSeconds within 1e-6 s of MotionSeconds.
        /// StateExited is true once the machine is gone or has moved to another state. Example:
        /// LeadSeconds 0.1 and Duration 0.5 give MotionSeconds 0.6, so TraveledSeconds 0.5999995
        /// already counts as done.
        /// </summary>
        static LocalEndGhostStatus Snapshot(GhostState ghost)
        {
            return new LocalEndGhostStatus
            {
                Found = true,
                Body = ghost.Body,
                BodyMachine = ghost.Machine,
                BodyState = ghost.BodyState,
                StartTime = ghost.StartTime,
                MotionSeconds = ghost.MotionSeconds,
                Duration = ghost.Duration,
                TraveledSeconds = ghost.TraveledSeconds,
                PredictedTravel = ghost.PredictedTravel,
                OneWay = ghost.OneWay,
                LeadRecorded = ghost.LeadRecorded,
                Handoff = ghost.Handoff,
                MotionDone = ghost.WallStopped
                    || ghost.TraveledSeconds >= ghost.MotionSeconds - 1E-06,
                StateExited = ghost.Machine == null || ghost.Machine.state != ghost.BodyState,
                VehicleStateSeen = ghost.VehicleStateSeen
            };
        }

        void ApplyGhostLead(EntityState state, double leadSeconds, double leadDistance)
        {
            // The lead applies only to the ghost armed for this exact state instance; a lead for
            // any other state is dropped silently.
            CharacterMotor characterMotor = state?.outer?.commonComponents.characterMotor;
            if ((object)characterMotor == null
                || !states.TryGetValue(characterMotor, out GhostState ghost)
                || ghost.BodyState != state)
            {
                return;
            }
            // One lead per ghost, and only before any travel or handoff. This keeps the lead
            // timing from shifting under travel that has already been integrated.
            if (ghost.LeadRecorded || ghost.TraveledSeconds > 0.0 || ghost.Handoff)
            {
                Diag?.Warning($"{Tag}: duplicate lead ignored (already moving/handed off).");
                return;
            }
            ghost.LeadRecorded = true;
            ghost.LeadDistance = Math.Max(0.0, leadDistance);
            // A lead of 1 mm or less counts as no lead: LeadSeconds is zeroed so the dash curve
            // starts at once, instead of the ghost waiting out a lead it barely moves in. Example:
            // 0.12 s / 0.0005 m gives LeadSeconds 0 and MotionSeconds equal to Duration.
            ghost.LeadSeconds = ghost.LeadDistance > 0.001 ? Math.Max(0.0, leadSeconds) : 0.0;
            Diag?.Info($"{Tag}: lead recorded for ghost: {ghost.LeadSeconds:F3}s / {ghost.LeadDistance:F2}m "
                + $"(dash curve adds {ghost.DashDistance:F2}m, total predicted {ghost.PredictedTravel:F2}m).");
        }

        // Prefix on EntityStateMachine.SetState: arms a ghost when a machine is
        // about to enter a proxy dash state.
        static void StateSetPrefix(EntityStateMachine __instance, EntityState newState)
        {
            // As a prefix, this runs before the new state's OnEnter, when its authority overrides
            // are not yet populated. BeginGhost therefore records only position and latency, and
            // InitializeGhost resolves speed and direction later.
            EnforcerGhostDashPatch self = instance;
            if (self == null || newState == null || !ProxyToVehicleState.ContainsKey(newState.GetType()))
            {
                return;
            }
            self.Guard(() => self.BeginGhost(__instance, newState));
        }

        // Postfix on CharacterMotor.BeforeCharacterUpdate: steps the body's ghost
        // each fixed frame.
        static void BeforeCharacterUpdatePostfix(CharacterMotor __instance, float deltaTime)
        {
            EnforcerGhostDashPatch self = instance;
            // The activeStates test reduces the common case, with no ghost armed anywhere, to one
            // integer check per motor update.
            if (self == null || self.activeStates == 0 || !self.states.TryGetValue(__instance, out GhostState ghost))
            {
                return;
            }
            self.Guard(() => self.StepGhost(ghost, deltaTime));
        }

        // Vanilla snaps the passenger's position to the seat every update; while
        // the local ghost hands off to this seat, that snap is skipped. Every
        // other seat and passenger is untouched.
        static bool UpdatePassengerPositionPrefix(VehicleSeat __instance)
        {
            // A false return makes Harmony skip vanilla UpdatePassengerPosition; a true return
            // lets it run.
            EnforcerGhostDashPatch self = instance;
            if (self == null)
            {
                return true;
            }
            // A seat controlled by the local-end owner skips vanilla's snap too.
            if (EnforcerLocalEndPatch.TryControlSeat(__instance))
            {
                // This check comes before the activeStates test, so a seat controlled by the
                // local-end owner skips vanilla's snap even when no ghost is armed.
                return false;
            }
            if (self.activeStates == 0)
            {
                return true;
            }
            bool skip = false;
            // If the guarded decision does not complete, skip stays false and the vanilla snap
            // runs.
            self.Guard(() => skip = self.ShouldSkipSeatSnap(__instance));
            return !skip;
        }

        void BeginGhost(EntityStateMachine machine, EntityState state)
        {
            if (!ShouldRun())
            {
                return;
            }
            EntityStateMachine.CommonComponentCache components = machine.commonComponents;
            CharacterBody body = components.characterBody;
            CharacterMotor motor = components.characterMotor;
            // The ghost only starts on a live body with effective authority that is
            // not already riding a vehicle.
            if (body == null || (object)motor == null || body.healthComponent == null || !body.healthComponent.alive)
            {
                return;
            }
            // HasEffectiveAuthority limits arming to the side that drives this body. A body
            // already in a vehicle would go straight to the seat, so no ghost is armed for it.
            if (!Util.HasEffectiveAuthority(machine.networkIdentity) || body.currentVehicle != null)
            {
                return;
            }
            // Without a positive one-way latency, there is no delay to predict ahead of, so no
            // ghost is armed.
            if (Latency == null || !Latency.TryGetOneWayLatency(out double oneWay) || oneWay <= 0.0)
            {
                Diag?.Throttled($"{Tag}.nolatency", $"{Tag}: no ghost, one-way latency unavailable (host or no RTT sample).");
                return;
            }

            // The kinematic motor is held as an untyped object and is accessed only through the
            // reflection handles from Install.
            object motorValue = motorProperty.GetValue(motor);
            if (motorValue == null)
            {
                return;
            }

            Vector3 start = (Vector3)transientPositionProperty.GetValue(motorValue);
            // Origin, Position and LastApplied all start at the motor's transient position, so
            // MovedExternally measures drift from this point until the first write. CoreOffset is
            // captured once, so each wall raycast starts at core height above the ghost's current
            // position rather than at its feet.
            GhostState ghost = new GhostState
            {
                Body = body,
                CharacterMotor = motor,
                Motor = motorValue,
                Machine = machine,
                BodyState = state,
                VehicleEnteredField = vehicleEnteredByType[state.GetType()],
                ForwardRotationField = forwardRotationByType[state.GetType()],
                AimOffsetField = aimOffsetByType[state.GetType()],
                Origin = start,
                Position = start,
                LastApplied = start,
                CoreOffset = body.corePosition - body.transform.position,
                StartTime = UnityEngine.Time.time,
                OneWay = oneWay
            };
            // The timeout RTT and the timeout are computed once, at arming. StepGhost may extend
            // the adaptive timeout each frame, but these cached values are not overwritten.
            ghost.TimeoutRttCached = TimeoutRttSeconds();
            ghost.TimeoutSecondsCached = TimeoutSeconds(ghost.TimeoutRttCached);
            // ConditionalWeakTable.Add throws on an existing key, so any entry is removed first.
            // Re-arming a motor that already has a ghost replaces it without raising the count and
            // without calling Stop on the old ghost.
            bool replaced = states.TryGetValue(motor, out _);
            states.Remove(motor);
            states.Add(motor, ghost);
            if (!replaced)
            {
                activeStates++;
            }

            Diag?.Info($"{Tag}: ghost armed state={state.GetType().Name} "
                + $"pos=({start.x:F2},{start.y:F2},{start.z:F2}) U={oneWay:F3}s RTT={2.0 * oneWay:F3}s "
                + $"cap={PredictionMath.StartLeadCapSeconds:F2}s "
                + $"timeout={ghost.TimeoutSecondsCached:F2}s timeoutRTT={ghost.TimeoutRttCached:F3}s {Latency.Describe()} "
                + $"speed/direction resolved on first step (after ModifyNextState/OnEnter).");
        }

        // Resolves the dash constants from the authority overrides, which the new
        // state's OnEnter has populated by the first step. The direction of travel
        // mirrors the vehicle's own projection (forwardRotation, then the aim
        // offset), flattened to the horizontal plane.
        bool InitializeGhost(GhostState ghost)
        {
            // Each failure path stops the ghost and returns false: a state without the interface,
            // a non-positive duration or coefficient, a zero forwardRotation, or a straight up or
            // down aim.
            if (!(ghost.BodyState is IShieldDashSpeedAndDuration shield))
            {
                Stop(ghost, "state does not expose IShieldDashSpeedAndDuration");
                return false;
            }
            float duration = shield.inOverrideDurationFromAuthority;
            float overrideCoefficient = shield.inOverrideSpeedCoefficientFromAuthority;
            if (duration <= 0f || overrideCoefficient <= 0f)
            {
                Stop(ghost, $"invalid duration={duration:F2}s coefficient={overrideCoefficient:F2}");
                return false;
            }
            Vector3 forwardRotation = (Vector3)ghost.ForwardRotationField.GetValue(ghost.BodyState);
            Quaternion aimOffset = (Quaternion)ghost.AimOffsetField.GetValue(ghost.BodyState);
            if (forwardRotation.sqrMagnitude < 1E-06f)
            {
                Stop(ghost, "forwardRotation is zero");
                return false;
            }

            // forwardRotation is a direction, turned into a rotation; the authority aim offset is
            // applied to it and the result is taken as the look direction. Only its horizontal
            // part is kept. Its length before normalizing becomes DirectionScale, which scales the
            // speed, so a dash aimed 30 degrees up covers ground at cos 30, about 0.87, of the
            // full speed.
            Vector3 direction = Quaternion.LookRotation(forwardRotation, Vector3.up) * aimOffset * Vector3.forward;
            Vector3 horizontal = new Vector3(direction.x, 0f, direction.z);
            float horizontalScale = horizontal.magnitude;
            if (horizontalScale < 0.0001f)
            {
                Stop(ghost, "aim direction is vertical");
                return false;
            }
            horizontal /= horizontalScale;

            float speedBoost = (float)speedBoostByType[ghost.BodyState.GetType()].GetValue(ghost.BodyState);
            float baseMove = ghost.Body.baseMoveSpeed;
            float sprintMultiplier = ghost.Body.sprintingSpeedMultiplier;
            // Base sprint speed is floored at 1, so the ratio below never divides by zero or by a
            // tiny value.
            float baseSprintSpeed = Mathf.Max(baseMove * sprintMultiplier, 1f);
            float moveRatio = ghost.Body.moveSpeed / baseSprintSpeed;
            Type vehicleStateType = ProxyToVehicleState[ghost.BodyState.GetType()];

            // normalizedBoostFromSpeedItems blends between no boost (factor 1) and the full ratio
            // of current move speed to base sprint speed. Example: override 20, moveSpeed 14 and
            // base sprint 7 × 1.45 = 10.15 give a ratio of about 1.38. With boost 0.5, the factor
            // is about 1.19 and the coefficient about 23.8 m/s.
            float speedCoefficient = overrideCoefficient * Mathf.Lerp(1f, moveRatio, speedBoost);
            AnimationCurve curve = GetCurve(vehicleStateType, out string curveSource);

            ghost.Direction = horizontal;
            ghost.AimOffset = aimOffset;
            ghost.DirectionScale = horizontalScale;
            ghost.SpeedCoefficient = speedCoefficient;
            ghost.Duration = duration;
            ghost.Curve = curve;
            ghost.CurveSource = curveSource;
            // InitialSpeed is the horizontal ground speed at the curve's start; a missing curve
            // counts as a constant 1.
            ghost.InitialSpeed = (curve != null ? curve.Evaluate(0f) : 1f) * speedCoefficient * horizontalScale;
            // DashDistance is the mean curve value × duration × coefficient × horizontal scale.
            // Example: mean 0.75, duration 0.6 s, coefficient 20 and scale 1 give 9 m.
            // FollowSteering can later change the scale without updating this prediction.
            ghost.DashDistance = MeanCurveValue(curve) * duration * speedCoefficient * horizontalScale;
            ghost.Initialized = true;

            // Pitch in degrees, used only for the log line.
            float pitch = Mathf.Asin(Mathf.Clamp(direction.y, -1f, 1f)) * Mathf.Rad2Deg;
            Diag?.Info($"{Tag}: ghost init state={ghost.BodyState.GetType().Name} "
                + $"dir=({horizontal.x:F2},{horizontal.z:F2}) horizontalScale={horizontalScale:F3} "
                + $"pitch={pitch:F1}deg speedCoeff={speedCoefficient:F2}m/s initialSpeed={ghost.InitialSpeed:F2}m/s "
                + $"overrideCoeff={overrideCoefficient:F2} duration={duration:F2}s dashDistance={ghost.DashDistance:F2}m "
                + $"curve={curveSource} assumptions: horizontal-only motion, local moveSpeed stat, curve evaluated at "
                + $"t=elapsed/duration.");
            return true;
        }

        /// <summary>
        /// Midpoint rule with 16 samples at t = 0.03125, 0.09375, and so on up to 0.96875 over [0,
        /// 1]. A null curve means constant 1, matching the fallback used by InitializeGhost and
        /// StepGhost.
        /// </summary>
        static double MeanCurveValue(AnimationCurve curve)
        {
            if (curve == null)
            {
                return 1.0;
            }
            const int Samples = 16;
            double total = 0.0;
            for (int i = 0; i < Samples; i++)
            {
                total += curve.Evaluate((i + 0.5f) / Samples);
            }
            return total / Samples;
        }

        // Recomputes the horizontal heading from the body's current facing and the
        // dash's aim offset.
        static void FollowSteering(GhostState ghost)
        {
            // Builds the heading the same way as InitializeGhost, with the body's current facing
            // in place of forwardRotation. It also updates DirectionScale, so turning the aim
            // steeper mid-dash slows the ghost's ground speed. A near-zero facing or a vertical
            // result keeps the previous heading and scale.
            CharacterBody body = ghost.Body;
            CharacterDirection direction = body.characterDirection;
            // Unity's bool conversion is its destroyed-object test, so a destroyed direction
            // component leaves the heading unchanged.
            if (!direction || direction.forward.sqrMagnitude < 1E-06f)
            {
                return;
            }

            Vector3 flatDirection = Quaternion.LookRotation(direction.forward, Vector3.up)
                * ghost.AimOffset * Vector3.forward;
            Vector3 horizontal = new Vector3(flatDirection.x, 0f, flatDirection.z);
            float horizontalScale = horizontal.magnitude;
            if (horizontalScale < 0.0001f)
            {
                return;
            }
            ghost.Direction = horizontal / horizontalScale;
            ghost.DirectionScale = horizontalScale;
        }

        // Per-fixed-frame ghost step: ending checks, handoff, holding, and travel
        // integration along the aim track.
        void StepGhost(GhostState ghost, float deltaTime)
        {
            // The ending checks run before anything is written, in this order: patch off, body
            // gone or motor swapped, death, lost authority, state exited. Each one ends the ghost
            // without a final write, leaving the motor where the last step put it.
            CharacterBody body = ghost.Body;
            if (!ShouldRun())
            {
                Stop(ghost, "config off / host / tripped");
                return;
            }
            if (body == null || body.characterMotor != ghost.CharacterMotor)
            {
                Stop(ghost, "body lost");
                return;
            }
            if (body.healthComponent == null || !body.healthComponent.alive)
            {
                Stop(ghost, "death");
                return;
            }
            if (!body.hasEffectiveAuthority)
            {
                Stop(ghost, "lost authority");
                return;
            }
            if (ghost.Machine == null || ghost.Machine.state != ghost.BodyState)
            {
                Stop(ghost, "dash state exited");
                return;
            }
            // On the first step after arming, the state's OnEnter has run, so its overrides can be
            // read here; a failed initialization has already stopped the ghost.
            if (!ghost.Initialized && !InitializeGhost(ghost))
            {
                return;
            }
            RememberPredictedTravel(ghost);

            // Order requirement: SetGhostLead must have run for this state before the first step
            // that passes the checks above, or the ghost ends here.
            if (!ghost.LeadRecorded)
            {
                // A failed/disabled lead abandons the ghost rather than animate a
                // false lead.
                Stop(ghost, "StartLead did not report a start (disabled/failed); no ghost");
                return;
            }

            // Once handoff has begun, travel integration is over. From then on the handoff
            // advances here and also from the seat prefix.
            if (ghost.Handoff)
            {
                AdvanceHandoff(ghost);
                return;
            }

            // Wall-clock time since arming, including the lead. It drives the timeout and the
            // logs, while travel uses TraveledSeconds.
            double elapsed = UnityEngine.Time.time - ghost.StartTime;
            // Logged once, for diagnostics only; it does not change the ghost's motion.
            if (!ghost.VehicleStateSeen && VehicleStateSeen(ghost))
            {
                ghost.VehicleStateSeen = true;
                Diag?.Info($"{Tag}: vehicle state seen after {elapsed:F2}s (U={ghost.OneWay:F3}s); "
                    + $"ghost=({ghost.Position.x:F2},{ghost.Position.z:F2}) "
                    + $"vehicle={VehiclePositionText(ghost.Body)} gap={VehicleGap(ghost):F2}m; "
                    + $"traveled={ghost.TraveledSeconds:F2}s/{ghost.MotionSeconds:F2}s, still simulating.");
            }

            // The body has entered the vehicle seat: hand off, unless the local-end
            // owner already owns this ghost.
            if (body.currentVehicle != null && !EnforcerLocalEndPatch.OwnsGhost(body))
            {
                VehicleSeat target = body.currentVehicle;
                // BeginHandoff may stop the ghost (seat already at the ghost, or teleport), or
                // decline without changes (passenger mismatch). When it declines, Handoff stays
                // false and this frame ends with no position write.
                BeginHandoff(ghost, target);
                if (ghost.Handoff)
                {
                    AdvanceHandoff(ghost);
                }
                return;
            }

            // Security timeout: without a vehicle, the ghost ends once the timeout
            // elapses. A configured fixed value wins; otherwise the adaptive timeout
            // is extended, capped by the configured maximum.
            double timeoutSeconds = ghost.TimeoutSecondsCached;
            if (!(fixedTimeoutSeconds?.Invoke() > 0f))
            {
                // The extended value is used for this frame only. TimeoutSecondsCached keeps its
                // armed value and is passed in again each frame.
                timeoutSeconds = PredictionMath.ExtendStuckTimeout(timeoutSeconds,
                    TimeoutRttSeconds(), timeoutMaxSeconds?.Invoke() ?? PredictionMath.MaxStuckTimeoutSeconds);
            }
            // The vehicle test matters when the body is already seated but the local-end owner
            // owns the ghost; in that case the timeout does not end it here.
            if (body.currentVehicle == null && elapsed >= timeoutSeconds)
            {
                Stop(ghost, $"timeout after {elapsed:F2}s (timeout {timeoutSeconds:F2}s), vehicle never arrived");
                return;
            }

            // External position change while ghosting: another writer moved the
            // body; the ghost leaves it to vanilla.
            if (MovedExternally(ghost))
            {
                Stop(ghost, "position moved externally while ghosting");
                return;
            }

            // Motion completed (or stopped at a wall): hold the resting position
            // while waiting for the seat.
            if (ghost.WallStopped || ghost.TraveledSeconds >= ghost.MotionSeconds - 1E-06)
            {
                if (!ghost.MotionDoneLogged)
                {
                    ghost.MotionDoneLogged = true;
                    Diag?.Info($"{Tag}: ghost motion done at t={elapsed:F2}s (motion={ghost.MotionSeconds:F2}s, "
                        + $"predicted={ghost.PredictedTravel:F2}m, wall={ghost.WallStopped}); holding for the seat.");
                }
                // The resting position is written again every frame, so the motor and LastApplied
                // stay on the ghost's point while it waits.
                ApplyPosition(ghost, ghost.Position);
                return;
            }

            // The step length comes from PredictionMath.GhostStepSeconds, given the frame delta,
            // the travel time so far and the total motion time. A non-positive step re-applies the
            // position unchanged.
            double step = PredictionMath.GhostStepSeconds(deltaTime, ghost.TraveledSeconds, ghost.MotionSeconds);
            if (step <= 0.0)
            {
                ApplyPosition(ghost, ghost.Position);
                return;
            }

            // The frame covers travel time [traveled0, traveled1]. It is split into the part
            // inside the lead window [0, LeadSeconds] and the part inside the dash window
            // [LeadSeconds, LeadSeconds + Duration]. Example: lead 0.1 s, duration 0.5 s,
            // traveled0 0.08 and step 0.04 give leadOverlap 0.02 and dashOverlap 0.02.
            double traveled0 = ghost.TraveledSeconds;
            double traveled1 = traveled0 + step;
            double leadOverlap = Overlap(traveled0, traveled1, 0.0, ghost.LeadSeconds);
            double dashLow = ghost.LeadSeconds;
            double dashHigh = ghost.LeadSeconds + ghost.Duration;
            double dashOverlap = Overlap(traveled0, traveled1, dashLow, dashHigh);
            // The lead is covered at its average speed, since only its total distance and time are
            // known. A zero-length lead gives speed 0.
            double frameLeadSpeed = ghost.LeadSeconds > 1E-06 ? ghost.LeadDistance / ghost.LeadSeconds : 0.0;

            // Dash progress p runs over the dash window only (after the lead).
            float p = Mathf.Clamp((float)((Math.Max(dashLow, Math.Min(traveled1, dashHigh)) - dashLow)
                / ghost.Duration), 0f, 1f);
            float curveValue = ghost.Curve != null ? ghost.Curve.Evaluate(p) : 1f;
            // Steering follows the body's facing while the frame overlaps the dash.
            if (dashOverlap > 0.0)
            {
                FollowSteering(ghost);
            }
            double dashSpeed = curveValue * ghost.SpeedCoefficient * ghost.DirectionScale;
            // Example: a lead of 1.2 m over 0.1 s is 12 m/s, so with a dash speed of 20 m/s,
            // desired = 12 × 0.02 + 20 × 0.02 = 0.64 m.
            double desired = frameLeadSpeed * leadOverlap + dashSpeed * dashOverlap;

            // Wall stop: a forward raycast from the core limits the step.
            double wallDistance = double.PositiveInfinity;
            // Steps of 1 cm or less skip the raycast. Otherwise the cast runs along the heading
            // from core height and reaches 1 cm past the desired step.
            if (desired > 0.01)
            {
                wallDistance = EnforcerStartLeadPatch.RaycastDistance(
                    ghost.Position + ghost.CoreOffset, ghost.Direction, (float)(desired + 0.01));
            }
            // The allowed movement comes from GhostStepWallLimit. A shortfall of more than 1 mm
            // against a real hit sets WallStopped, so this is the last step that moves, and later
            // frames hold.
            double movement = PredictionMath.GhostStepWallLimit(desired, wallDistance);
            if (!double.IsPositiveInfinity(wallDistance) && movement < desired - 0.001)
            {
                ghost.WallStopped = true;
                Diag?.Info($"{Tag}: wall stop at t={elapsed:F2}s wallDistance={wallDistance:F2}m "
                    + $"desired={desired:F3}m applied={movement:F3}m pos=({ghost.Position.x:F2},{ghost.Position.z:F2}); "
                    + $"holding position until handoff/timeout.");
            }

            // Only x and z change: the ghost keeps the height of its arming position throughout
            // travel.
            Vector3 next = ghost.Position + ghost.Direction * (float)movement;
            ApplyPosition(ghost, next);
            // TraveledSeconds advances by the full step even on a wall stop; from then on,
            // WallStopped alone ends the motion.
            ghost.TraveledSeconds += step;

            if (!ghost.LoggedFirstStep)
            {
                ghost.LoggedFirstStep = true;
                Diag?.Info($"{Tag}: first step t={elapsed:F2}s curve={curveValue:F2} speed={dashSpeed:F2}m/s "
                    + $"lead={frameLeadSpeed * leadOverlap:F3}m dash={dashSpeed * dashOverlap:F3}m "
                    + $"step={movement:F3}m pos=({next.x:F2},{next.z:F2}).");
            }
            else
            {
                Diag?.Throttled($"{Tag}.step",
                    $"{Tag}: ghost t={elapsed:F2}s curve={curveValue:F2} speed={dashSpeed:F2}m/s "
                    + $"traveled={ghost.TraveledSeconds:F2}s/{ghost.MotionSeconds:F2}s "
                    + $"pos=({next.x:F2},{next.z:F2}) U={ghost.OneWay:F3}s.");
            }
        }

        // Seconds of [low, high] covered by the frame's traveled window [start, end].
        static double Overlap(double start, double end, double low, double high)
        {
            // Example: [0.08, 0.12] against [0, 0.1] gives 0.02. Windows that do not meet give 0
            // rather than a negative value.
            return Math.Max(0.0, Math.Min(end, high) - Math.Max(start, low));
        }

        // Starts the hold-then-blend handoff once the seat really holds the local
        // body as its passenger and the body still has authority. A seat this close
        // counts as already handed off; a seat too far away is a teleport/respawn
        // and leaves the ending to vanilla.
        void BeginHandoff(GhostState ghost, VehicleSeat seat)
        {
            if (ghost.Handoff || seat == null || seat.seatPosition == null || ghost.Body == null)
            {
                return;
            }
            // The seat's own passenger field must name this body, and the body must list this seat
            // as its vehicle. A seat holding someone else, or a disagreement between the two
            // sides, starts nothing.
            GameObject passengerObject = seatPassengerField.GetValue(seat) as GameObject;
            if (passengerObject == null || passengerObject != ghost.Body.gameObject
                || !ghost.Body.hasEffectiveAuthority || ghost.Body.currentVehicle != seat)
            {
                return;
            }
            // When called from the seat prefix before any step, this is where the dash constants
            // are first resolved.
            if (!ghost.Initialized && !InitializeGhost(ghost))
            {
                return;
            }

            // Distances use the motor's actual position rather than ghost.Position, so any drift
            // since the last write is included.
            Vector3 ghostPosition = (Vector3)transientPositionProperty.GetValue(ghost.Motor);
            Vector3 seatPosition = seat.seatPosition.position;
            float gap = Vector3.Distance(ghostPosition, seatPosition);
            double elapsed = UnityEngine.Time.time - ghost.StartTime;
            double along = AlongTrack(ghostPosition, seatPosition, ghost.Direction, out double lateral);

            // Example: a seat 3 cm away is within MinHandoffMeters, so the ghost stops at once and
            // vanilla snapping finishes the remaining gap.
            if (gap <= MinHandoffMeters)
            {
                Stop(ghost, $"seat already at ghost, gap={gap:F2}m");
                return;
            }
            if (PredictionMath.HandoffIsTeleport(gap, ghost.PredictedTravel))
            {
                Diag?.Info($"{Tag}: seat too far, gap={gap:F2}m > limit "
                    + $"{PredictionMath.HandoffDistanceLimit(ghost.PredictedTravel):F1}m "
                    + $"(predicted={ghost.PredictedTravel:F1}m); ghost ends, vanilla seat snap.");
                Stop(ghost, "seat too far (teleport/respawn)");
                return;
            }

            // HoldFrom is where the body is pinned while it waits, and HoldTimeoutSeconds bounds
            // that wait. LastApplied is set to the actual motor position, so MovedExternally
            // starts from here. StartBlend sets BlendFrom again.
            ghost.Handoff = true;
            ghost.Blending = false;
            ghost.Seat = seat;
            ghost.HoldFrom = ghostPosition;
            ghost.HoldStartTime = UnityEngine.Time.time;
            ghost.BlendFrom = ghostPosition;
            ghost.LastApplied = ghostPosition;
            ghost.HoldTimeoutSeconds = PredictionMath.HoldTimeout(TimeoutRttSeconds(), timeoutMaxSeconds?.Invoke() ?? PredictionMath.MaxStuckTimeoutSeconds);

            Diag?.Info($"{Tag}: handoff begin after {elapsed:F2}s (U={ghost.OneWay:F3}s) "
                + $"ghost=({ghostPosition.x:F2},{ghostPosition.z:F2}) seat=({seatPosition.x:F2},{seatPosition.z:F2}) "
                + $"gap={gap:F2}m along={along:F2}m lateral={lateral:F2}m "
                + $"traveled={ghost.TraveledSeconds:F2}s/{ghost.MotionSeconds:F2}s "
                + $"predicted={ghost.PredictedTravel:F2}m holdTimeout={ghost.HoldTimeoutSeconds:F2}s "
                + $"vehicleStateSeen={ghost.VehicleStateSeen} disablePassengerMotor={seat.disablePassengerMotor} "
                + $"vehicle={VehiclePositionText(ghost.Body)}.");

            // If the seat has already caught up, the blend starts in this same call; otherwise
            // AdvanceHandoff holds the body until it catches up.
            if (PredictionMath.HandoffCaughtUp(along, lateral))
            {
                StartBlend(ghost, ghostPosition, seatPosition);
            }
        }

        // Advances the held-then-blend handoff: the body is held at HoldFrom until
        // the seat has caught up (or the hold times out), then blended to the seat.
        // A target that jumps too far ends the ghost instead.
        void AdvanceHandoff(GhostState ghost)
        {
            if (!ghost.Handoff)
            {
                return;
            }
            if (ghost.Body == null || ghost.Body.healthComponent == null || !ghost.Body.healthComponent.alive)
            {
                Stop(ghost, "death during handoff");
                return;
            }
            if (!ghost.Body.hasEffectiveAuthority)
            {
                Stop(ghost, "lost authority during handoff");
                return;
            }
            // The body must still be in the same seat. An ejection, or a switch to a different
            // seat, ends the ghost.
            if (ghost.Body.currentVehicle != ghost.Seat || ghost.Seat == null || ghost.Seat.seatPosition == null)
            {
                Stop(ghost, "seat lost during handoff (ejection)");
                return;
            }
            Vector3 ghostPosition = (Vector3)transientPositionProperty.GetValue(ghost.Motor);
            Vector3 seatPosition = ghost.Seat.seatPosition.position;
            float gap = Vector3.Distance(ghostPosition, seatPosition);
            double along = AlongTrack(ghostPosition, seatPosition, ghost.Direction, out double lateral);

            // Checked before any write this frame, comparing against the last hold or blend
            // position written.
            if (MovedExternally(ghost))
            {
                Stop(ghost, "position moved externally during handoff");
                return;
            }

            double now = UnityEngine.Time.time;
            if (!ghost.Blending)
            {
                if (PredictionMath.HandoffCaughtUp(along, lateral))
                {
                    StartBlend(ghost, ghostPosition, seatPosition);
                }
                else
                {
                    double holdElapsed = now - ghost.HoldStartTime;
                    if (holdElapsed < ghost.HoldTimeoutSeconds)
                    {
                        // HoldFrom is re-written every frame of the hold, so the body stays where
                        // the handoff began even if the game moves it slightly.
                        ApplyPosition(ghost, ghost.HoldFrom);
                        Diag?.Throttled($"{Tag}.hold", $"{Tag}: holding for seat {holdElapsed:F2}s/{ghost.HoldTimeoutSeconds:F2}s "
                            + $"gap={gap:F2}m along={along:F2}m lateral={lateral:F2}m "
                            + $"seat=({seatPosition.x:F2},{seatPosition.z:F2}) ghost=({ghostPosition.x:F2},{ghostPosition.z:F2}).");
                        return;
                    }
                    // After the hold times out, a seat too far away ends the ghost for vanilla to
                    // snap; a seat within the limit is blended to anyway.
                    if (PredictionMath.HandoffIsTeleport(gap, ghost.PredictedTravel))
                    {
                        Diag?.Info($"{Tag}: hold timeout {holdElapsed:F2}s, gap={gap:F2}m too far to blend "
                            + $"(limit {PredictionMath.HandoffDistanceLimit(ghost.PredictedTravel):F1}m); vanilla seat snap.");
                        Stop(ghost, "hold timeout, target too far");
                        return;
                    }
                    Diag?.Info($"{Tag}: hold timeout {holdElapsed:F2}s, blending to seat anyway "
                        + $"(gap={gap:F2}m along={along:F2}m lateral={lateral:F2}m).");
                    StartBlend(ghost, ghostPosition, seatPosition);
                }
            }

            // This branch also runs in the call that starts the blend, so the first blend position
            // is written in that same call.
            if (ghost.Blending)
            {
                // The teleport limit is checked on every blend frame, since the seat can jump
                // after the blend has started.
                if (PredictionMath.HandoffIsTeleport(gap, ghost.PredictedTravel))
                {
                    Stop(ghost, $"blend target jumped to {gap:F2}m (teleport/respawn)");
                    return;
                }
                double blendElapsed = now - ghost.BlendStartTime;
                double alpha = PredictionMath.InterpolationAlpha(blendElapsed, ghost.BlendDuration);
                // Lerps from the fixed BlendFrom to the seat's current position, so a moving seat
                // is followed while the start point stays put. Example: from (0,0,0) to a seat at
                // (0,0,1) with alpha 0.5, the write is (0,0,0.5).
                Vector3 position = Vector3.Lerp(ghost.BlendFrom, seatPosition, (float)alpha);
                ApplyPosition(ghost, position);
                // The final position is written before Stop, so the body is already on the seat
                // when vanilla snapping resumes.
                if (alpha >= 1.0)
                {
                    Diag?.Info($"{Tag}: handoff done in {blendElapsed:F2}s (blend {ghost.BlendDuration:F2}s) "
                        + $"residual={Vector3.Distance(position, seatPosition):F2}m; vanilla seat snap resumes.");
                    Stop(ghost, "handoff complete");
                }
            }
        }

        void StartBlend(GhostState ghost, Vector3 from, Vector3 target)
        {
            ghost.Blending = true;
            ghost.BlendFrom = from;
            ghost.BlendStartTime = UnityEngine.Time.time;
            // The blend duration comes from the one-way latency through
            // ClampInterpolationDuration, and is fixed for the whole blend.
            ghost.BlendDuration = (float)PredictionMath.ClampInterpolationDuration(ghost.OneWay);
            Diag?.Info($"{Tag}: caught up after {UnityEngine.Time.time - ghost.HoldStartTime:F2}s; blend to seat "
                + $"from=({from.x:F2},{from.z:F2}) to=({target.x:F2},{target.z:F2}) "
                + $"gap={Vector3.Distance(from, target):F2}m duration={ghost.BlendDuration:F2}s.");
        }

        // Decides for the UpdatePassengerPosition prefix: true (skip the vanilla
        // snap) ONLY while this seat's passenger ghost is handing off to this seat.
        bool ShouldSkipSeatSnap(VehicleSeat seat)
        {
            // The ghost is found through the seat's passenger: the passenger object, its
            // CharacterBody and that body's motor. The ghost found must belong to that same body.
            if (seat == null)
            {
                return false;
            }
            GameObject passengerObject = seatPassengerField.GetValue(seat) as GameObject;
            CharacterBody passengerBody = passengerObject != null ? passengerObject.GetComponent<CharacterBody>() : null;
            CharacterMotor passengerMotor = passengerBody != null ? passengerBody.characterMotor : null;
            if ((object)passengerMotor == null || !states.TryGetValue(passengerMotor, out GhostState ghost) || ghost.Body != passengerBody)
            {
                return false;
            }

            // If the patch is switched off mid-handoff, the ghost ends and vanilla snaps on this
            // update.
            if (!ShouldRun())
            {
                Stop(ghost, "config off / host / tripped during handoff");
                return false;
            }
            if (ghost.Handoff && ghost.Seat != seat)
            {
                Stop(ghost, "seat changed during handoff");
                return false;
            }

            // The seat can update before the body's next step. Starting the handoff here lets even
            // the first seat update be suppressed, instead of snapping the body once.
            if (!ghost.Handoff)
            {
                if (ghost.Machine == null || ghost.Machine.state != ghost.BodyState)
                {
                    Stop(ghost, "stale ghost, dash state already exited");
                    return false;
                }
                BeginHandoff(ghost, seat);
            }
            // The return value is true only if the ghost is still handing off to this seat after
            // AdvanceHandoff. Stop clears Handoff on the object, so a ghost that ended in this
            // call, for example on blend completion, lets vanilla snap right away.
            AdvanceHandoff(ghost);
            return ghost.Handoff && ghost.Seat == seat;
        }

        /// <summary>
        /// Projects the horizontal offset from the ghost to the seat onto the heading. along is
        /// signed and negative when the seat is behind; lateral is the sideways remainder. Example:
        /// heading (1,0,0) and offset (3,2,4) give along 3 and lateral 4, and the 2 in y is
        /// ignored.
        /// </summary>
        static double AlongTrack(Vector3 from, Vector3 to, Vector3 direction, out double lateral)
        {
            Vector3 delta = to - from;
            delta.y = 0f;
            float along = Vector3.Dot(delta, direction);
            lateral = (delta - direction * along).magnitude;
            return along;
        }

        // Whether the proxy state reports that the *_Vehicle passenger state has
        // been entered. Reflection read with a never-throws guard; an unreadable
        // value reads as "not seen".
        static bool VehicleStateSeen(GhostState ghost)
        {
            try
            {
                // The pattern match treats a null or non-bool value as false.
                return ghost.VehicleEnteredField != null
                    && ghost.VehicleEnteredField.GetValue(ghost.BodyState) is bool flag
                    && flag;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // True once the motor position no longer matches what the ghost last wrote:
        // some other writer (teleport, position setter) ran against this motor.
        bool MovedExternally(GhostState ghost)
        {
            // Example: the ghost last wrote (0,0,0); a motor now at (3,0,0) is 3 m away, beyond
            // the 2.5 m slack, so it counts as moved. Smaller offsets are tolerated.
            Vector3 now = (Vector3)transientPositionProperty.GetValue(ghost.Motor);
            return Vector3.Distance(now, ghost.LastApplied) > TeleportSlackMeters;
        }

        static void ApplyPosition(GhostState ghost, Vector3 position)
        {
            // Passes true as the second argument of the motor's SetPosition. Position and
            // LastApplied then both equal the written point, which MovedExternally compares
            // against.
            setPositionMethod.Invoke(ghost.Motor, new object[] { position, true });
            ghost.Position = position;
            ghost.LastApplied = position;
        }

        // Security timeout: the configured fixed value when set, else the adaptive
        // PredictionMath.StuckTimeout.
        double TimeoutSeconds(double rtt)
        {
            // A configured value above 0 wins outright; otherwise the adaptive timeout is derived
            // from the given RTT and the configured or default cap.
            float configured = fixedTimeoutSeconds?.Invoke() ?? 0f;
            return configured > 0f ? configured : PredictionMath.StuckTimeout(rtt, timeoutMaxSeconds?.Invoke() ?? PredictionMath.MaxStuckTimeoutSeconds);
        }

        // The estimator's timeout round trip, or 0 without one.
        double TimeoutRttSeconds()
        {
            // Without an estimator or a sample, this returns 0, and the timeout helpers receive
            // that 0.
            return Latency != null && Latency.TryGetTimeoutRoundTrip(out double rtt) ? rtt : 0.0;
        }

        void Stop(GhostState ghost, string reason)
        {
            // Records the travel before the flags are cleared, so RecentPredictedTravelMeters
            // reflects the ghost as it ended.
            RememberPredictedTravel(ghost);
            bool wasHandoff = ghost.Handoff;
            double blendElapsed = ghost.Blending ? UnityEngine.Time.time - ghost.BlendStartTime : 0.0;
            // Handoff and Blending are cleared on the object itself, not only removed from the
            // table, so a caller still holding this ghost sees it as finished. No position is
            // restored: the body stays where the last write put it.
            ghost.Handoff = false;
            ghost.Blending = false;
            states.Remove(ghost.CharacterMotor);
            activeStates = Math.Max(0, activeStates - 1);
            Diag?.Info($"{Tag}: ghost stopped: {reason}; pos=({ghost.Position.x:F2},{ghost.Position.z:F2}) "
                + $"elapsed={UnityEngine.Time.time - ghost.StartTime:F2}s handoff={wasHandoff} "
                + $"blendElapsed={blendElapsed:F2}s traveled={ghost.TraveledSeconds:F2}s/"
                + $"{ghost.MotionSeconds:F2}s predicted={ghost.PredictedTravel:F2}m.");
        }

        // The vehicle passenger state's forwardVelocityCurve, read from a sample
        // instance and cached per type; null (constant 1.0) when unavailable.
        AnimationCurve GetCurve(Type vehicleStateType, out string source)
        {
            // Both the curve and its source text are cached per type, so repeated dashes reuse the
            // first lookup, including a failed one.
            if (curvesByVehicleType.TryGetValue(vehicleStateType, out AnimationCurve cached))
            {
                source = curveSourceByVehicleType[vehicleStateType];
                return cached;
            }

            AnimationCurve curve = null;
            // Unlike FindField, this lookup does not walk base types for non-public fields
            // declared there.
            FieldInfo field = vehicleStateType.GetField("forwardVelocityCurve",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            try
            {
                // A throwaway instance is created through the parameterless constructor just to
                // read the curve the type sets up. Any exception leaves the curve null and is
                // recorded in the source text.
                EntityState sample = (EntityState)Activator.CreateInstance(vehicleStateType);
                curve = field?.GetValue(sample) as AnimationCurve;
                source = curve != null
                    ? $"{vehicleStateType.Name}.forwardVelocityCurve"
                    : $"{vehicleStateType.Name} curve missing -> constant 1.0";
            }
            catch (Exception exception)
            {
                source = $"{vehicleStateType.Name} curve unavailable ({exception.GetType().Name}) -> constant 1.0";
            }
            curvesByVehicleType[vehicleStateType] = curve;
            curveSourceByVehicleType[vehicleStateType] = source;
            return curve;
        }

        // Never-throws status text for the trace lines; "none"/"error" when the
        // vehicle cannot be located.
        static string VehiclePositionText(CharacterBody body)
        {
            // Used only inside log text, so every failure becomes a short marker rather than an
            // exception.
            try
            {
                GameObject vehicle = FindVehicle(body);
                if (vehicle == null)
                {
                    return "none";
                }
                Vector3 p = vehicle.transform.position;
                return $"({p.x:F2},{p.y:F2},{p.z:F2})";
            }
            catch (Exception)
            {
                return "error";
            }
        }

        /// <summary>
        /// Distance from the ghost's last written point to the vehicle object, or -1 when no
        /// vehicle is found or the read fails; used only in logs.
        /// </summary>
        static float VehicleGap(GhostState ghost)
        {
            try
            {
                GameObject vehicle = FindVehicle(ghost.Body);
                return vehicle != null ? Vector3.Distance(ghost.Position, vehicle.transform.position) : -1f;
            }
            catch (Exception)
            {
                return -1f;
            }
        }

        /// <summary>
        /// Reads the controller's non-public currentVehicle; null when the body, the controller or
        /// the property handle is missing.
        /// </summary>
        static GameObject FindVehicle(CharacterBody body)
        {
            EnforcerVehicleDashController controller = body != null
                ? body.GetComponent<EnforcerVehicleDashController>() : null;
            return controller != null && controllerVehicleProperty != null
                ? controllerVehicleProperty.GetValue(controller) as GameObject
                : null;
        }

        /// <summary>
        /// Walks from the type up through its base types and returns the most derived declaration.
        /// Static fields are included in the search too.
        /// </summary>
        static FieldInfo FindField(Type type, string name)
        {
            for (Type current = type; current != null; current = current.BaseType)
            {
                FieldInfo field = current.GetField(name,
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                if (field != null)
                {
                    return field;
                }
            }
            return null;
        }

        /// <summary>
        /// Per-body record of one dash prediction. At most one entry per motor is in the table at a
        /// time, and it is removed by Stop.
        /// </summary>
        sealed class GhostState
        {
            public CharacterBody Body;
            public CharacterMotor CharacterMotor;
            /// <summary>
            /// The kinematic motor, held untyped and reached only through the reflection handles.
            /// </summary>
            public object Motor;
            public EntityStateMachine Machine;
            public EntityState BodyState;
            public FieldInfo VehicleEnteredField;
            public FieldInfo ForwardRotationField;
            public FieldInfo AimOffsetField;

            /// <summary>
            /// Initialized and the fields from Direction to Curve are filled by InitializeGhost.
            /// Origin, Position, LastApplied and CoreOffset are set at arming.
            /// </summary>
            public bool Initialized;
            public Vector3 Origin;
            public Vector3 Position;
            /// <summary>
            /// Equal to Position after each ApplyPosition call. BeginHandoff sets it to the motor's
            /// actual position instead.
            /// </summary>
            public Vector3 LastApplied;
            public Vector3 Direction;
            public Quaternion AimOffset;
            public Vector3 CoreOffset;
            public float DirectionScale;
            public float SpeedCoefficient;
            public float Duration;
            public double InitialSpeed;
            public double DashDistance;
            // Measured start lead; the dash curve's timing starts after LeadSeconds.
            public double LeadSeconds;
            public double LeadDistance;
            public bool LeadRecorded;
            public AnimationCurve Curve;
            public string CurveSource;

            public double StartTime;
            /// <summary>
            /// Total travel time is the lead plus the dash. PredictedTravel sums the measured lead
            /// distance and the curve-integrated dash distance, for example 1.2 m + 9 m = 10.2 m.
            /// </summary>
            public double MotionSeconds { get { return LeadSeconds + Duration; } }
            public double PredictedTravel { get { return LeadDistance + DashDistance; } }
            /// <summary>
            /// Simulated travel time, advanced by each step's length; it can differ from wall time
            /// since arming, which also counts frames with no step.
            /// </summary>
            public double TraveledSeconds;
            public double OneWay;
            public double TimeoutSecondsCached;
            public double TimeoutRttCached;
            public bool WallStopped;
            public bool VehicleStateSeen;

            /// <summary>
            /// Handoff state: Seat is the target, the Hold fields bound the wait, and the Blend
            /// fields define the interpolation toward the seat.
            /// </summary>
            public bool Handoff;
            public bool Blending;
            public VehicleSeat Seat;
            public Vector3 HoldFrom;
            public double HoldStartTime;
            public double HoldTimeoutSeconds;
            public Vector3 BlendFrom;
            public double BlendStartTime;
            public float BlendDuration;
            /// <summary>
            /// Once-only flags, so the first step and the end of motion are each logged a single
            /// time.
            /// </summary>
            public bool LoggedFirstStep;
            public bool MotionDoneLogged;
        }

        // Snapshot of a body's ghost for the local-end owner (never mutates the ghost).
        internal struct LocalEndGhostStatus
        {
            /// <summary>
            /// True in every snapshot returned by Snapshot; a default instance, as returned on
            /// failure, leaves it false.
            /// </summary>
            public bool Found;
            public CharacterBody Body;
            public EntityStateMachine BodyMachine;
            public EntityState BodyState;
            public double StartTime;
            public double MotionSeconds;
            public double Duration;
            public double TraveledSeconds;
            public double PredictedTravel;
            public double OneWay;
            public bool LeadRecorded;
            public bool Handoff;
            public bool MotionDone;
            public bool StateExited;
            public bool VehicleStateSeen;
        }
    }
}
