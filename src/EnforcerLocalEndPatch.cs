/*
 * Lets a client with authority end an Enforcer shield-dash vehicle ride when its locally predicted
 * ghost motion ends, instead of waiting for the host's exit. Four Harmony hooks (SetState,
 * CharacterMotor.BeforeCharacterUpdate, OnPassengerExitAuthority and ForcePassengerState), plus
 * the internal entry points, feed a per-motor Latch. The latch is armed from
 * EnforcerGhostDashPatch's status and fired once motion is done or the trigger time plus a
 * watchdog passes. Firing ejects the body from its seat locally. Any later vanilla exit state is
 * absorbed if it matches the latch, or a short per-body history entry, by vehicle object or
 * network id. The hooks share static reflection handles and the static instance, which is set only
 * at the end of Install; until then every hook passes through.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using EntityStates;
using EntityStates.Enforcer;
using HarmonyLib;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2LatencyMod
{
    /// <summary>
    /// Lets the ghost dash end at its own motion time instead of waiting
    /// for the host's exit. The normal vanilla exit is absorbed when it
    /// arrives after that local end.
    /// </summary>
    public sealed class EnforcerLocalEndPatch : SkillPatch
    {
        /// <summary>
        /// Log prefix used by a few of the messages below; the others spell out the patch name
        /// inline.
        /// </summary>
        private const string Tag = "EnforcerLocalEnd";
        /// <summary>
        /// Extra wait past the predicted trigger time before firing even though the ghost does not
        /// yet report motion done. With a trigger of 10.40 s, firing happens once Time.time reaches
        /// 10.55 s.
        /// </summary>
        private const double WatchdogSeconds = 0.15;
        /// <summary>
        /// Set only after all four patches are applied; while it is null, every static hook returns
        /// its pass-through default.
        /// </summary>
        private static EnforcerLocalEndPatch instance;

        /// <summary>
        /// Reflection handles resolved once in Install. BaseVelocity is looked up on the type of
        /// the motor's Motor property, so it stays null when Motor is not found.
        /// </summary>
        private static PropertyInfo motorProperty;
        private static FieldInfo baseVelocityField;
        private static FieldInfo seatPassengerField;
        private static FieldInfo exitPassengerField;
        private static FieldInfo exitAnimationPlayedField;
        private static MethodInfo setPassengerMethod;
        private static MethodInfo exitAuthorityMethod;
        private static PropertyInfo controllerVehicleProperty;
        private static FieldInfo vehicleIdField;

        /// <summary>
        /// One latch per CharacterMotor. The weak table lets a destroyed motor drop its entry
        /// without explicit cleanup.
        /// </summary>
        private readonly ConditionalWeakTable<CharacterMotor, Latch> latches =
            new ConditionalWeakTable<CharacterMotor, Latch>();
        /// <summary>
        /// Per-body record of the last local end. It outlives the latch, so an exit state arriving
        /// within its window can still be matched and absorbed.
        /// </summary>
        private readonly ConditionalWeakTable<CharacterBody, LocalEndHistory> history =
            new ConditionalWeakTable<CharacterBody, LocalEndHistory>();

        /// <summary>
        /// Registered as a client-side patch; the enable callback, log and latency estimator are
        /// passed through to the base class.
        /// </summary>
        public EnforcerLocalEndPatch(Func<bool> isEnabled, DiagLog diag = null,
                                     LatencyEstimator latency = null)
            : base("EnforcerLocalEnd", PatchSide.Client, isEnabled, diag, latency)
        { }

        /// <summary>
        /// Resolves every member first and throws before patching if a required one is missing, so
        /// no partial set of hooks is ever applied. vehicleIdField is not required:
        /// ReadVehicleNetId returns 0 when it is null.
        /// </summary>
        protected override void Install()
        {
            motorProperty = typeof(CharacterMotor).GetProperty("Motor");
            if (motorProperty != null)
                baseVelocityField = motorProperty.PropertyType.GetField("BaseVelocity");
            seatPassengerField = AccessTools.Field(typeof(VehicleSeat), "passengerBodyObject");
            exitPassengerField = AccessTools.Field(typeof(VehicleShieldDashExit), "passengerBody");
            exitAnimationPlayedField = AccessTools.Field(
                typeof(VehicleShieldDashExit), "hasPlayedExitAnimation");
            setPassengerMethod = AccessTools.Method(
                typeof(VehicleSeat), "SetPassenger", new[] { typeof(GameObject) });
            exitAuthorityMethod = AccessTools.Method(
                typeof(VehicleShieldDashExit), "OnPassengerExitAuthority",
                new[] { typeof(GameObject) });
            // currentVehicle is a non-public instance property, so it needs explicit binding
            // flags.
            controllerVehicleProperty = typeof(EnforcerVehicleDashController).GetProperty(
                "currentVehicle", BindingFlags.Instance | BindingFlags.NonPublic);
            vehicleIdField = typeof(EnforcerVehicleDashController).GetField("currentVehicleID");

            var stateSet = AccessTools.Method(typeof(EntityStateMachine),
                                              nameof(EntityStateMachine.SetState),
                                              new[] { typeof(EntityState) });
            var motorUpdate = AccessTools.Method(typeof(CharacterMotor),
                                                 nameof(CharacterMotor.BeforeCharacterUpdate),
                                                 new[] { typeof(float) });
            var exitAuthority = AccessTools.Method(typeof(VehicleShieldDashExit),
                                                   "OnPassengerExitAuthority",
                                                   new[] { typeof(GameObject) });
            var forcedState = AccessTools.Method(typeof(VehicleSeat),
                                                 "ForcePassengerState",
                                                 Type.EmptyTypes);
            // The exception message lists each member as true or false, so a log shows exactly
            // which lookup failed.
            if (motorProperty == null || baseVelocityField == null ||
                seatPassengerField == null ||
                exitPassengerField == null || exitAnimationPlayedField == null ||
                setPassengerMethod == null ||
                exitAuthority == null ||
                controllerVehicleProperty == null ||
                stateSet == null || motorUpdate == null || forcedState == null)
            {
                throw new MissingMemberException(
                    "EnforcerLocalEnd members missing: " +
                    $"Motor={motorProperty != null}, BaseVelocity={baseVelocityField != null}, " +
                    $"passengerBodyObject={seatPassengerField != null}, passengerBody={exitPassengerField != null}, " +
                    $"hasPlayedExitAnimation={exitAnimationPlayedField != null}, " +
                    $"SetPassenger={setPassengerMethod != null}, " +
                    $"OnPassengerExitAuthority={exitAuthority != null}, " +
                    $"currentVehicle={controllerVehicleProperty != null}, " +
                    $"SetState={stateSet != null}, " +
                    $"BeforeCharacterUpdate={motorUpdate != null}, " +
                    $"ForcePassengerState={forcedState != null}");
            }

            // The Harmony id is unique per patch name, keeping these hooks separate from those of
            // other patches.
            var harmony = new Harmony("com.brirovel.ror2latency." + Name);
            harmony.Patch(stateSet,
                          prefix: new HarmonyMethod(typeof(EnforcerLocalEndPatch), nameof(StateSetPrefix)));
            harmony.Patch(motorUpdate,
                          postfix: new HarmonyMethod(typeof(EnforcerLocalEndPatch), nameof(MotorPostfix)));
            harmony.Patch(exitAuthority,
                          prefix: new HarmonyMethod(typeof(EnforcerLocalEndPatch), nameof(ExitAuthorityPrefix)));
            harmony.Patch(forcedState,
                          prefix: new HarmonyMethod(typeof(EnforcerLocalEndPatch), nameof(ForcePassengerStatePrefix)));
            // Assigned last, so the hooks cannot reach a half-installed patch.
            instance = this;
            Diag?.Info("EnforcerLocalEnd: installed (fire at ghost motion end, local eject, idempotent vanilla-exit absorb).");
        }

        /// <summary>
        /// Runs after other postfixes on the motor update, so the tick sees motor state after they
        /// have changed it.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void MotorPostfix(CharacterMotor __instance)
        {
            var self = instance;
            if (self == null || __instance == null) return;
            self.Guard(() => self.TickMotor(__instance));
        }

        /// <summary>
        /// Returns ControlSeat's verdict for this seat, or false when the patch is not installed or
        /// the call is guarded out.
        /// </summary>
        internal static bool TryControlSeat(VehicleSeat seat)
        {
            var self = instance;
            if (self == null) return false;
            bool suppress = false;
            self.Guard(() => suppress = self.ControlSeat(seat));
            return suppress;
        }

        /// <summary>
        /// True while a latch exists for this body and no vanilla exit has arrived before the local
        /// end.
        /// </summary>
        internal static bool OwnsGhost(CharacterBody body)
        {
            var self = instance;
            if (self == null || body == null) return false;
            bool owns = false;
            self.Guard(() => owns = self.OwnsGhostCore(body));
            return owns;
        }

        /// <summary>
        /// Reports whether a vanilla dash-exit state belongs to a local end handled here, so its
        /// exit smoothing can be skipped.
        /// </summary>
        internal static bool SuppressesExitSmoothing(VehicleShieldDashExit exit)
        {
            var self = instance;
            if (self == null || exit == null) return false;
            bool suppress = false;
            self.Guard(() => suppress = self.SuppressExitSmoothingCore(exit));
            return suppress;
        }

        /// <summary>
        /// Marks the exit animation as played on a fired latch and, within its window, on the
        /// body's history entry. A later absorbed exit then sets hasPlayedExitAnimation and does
        /// not replay it.
        /// </summary>
        internal static void NotifyExitAnimationPlayed(CharacterBody body)
        {
            var self = instance;
            if (self == null || body == null) return;
            self.Guard(() =>
            {
                var latch = self.FindLatch(body);
                if (latch != null && latch.Fired)
                    latch.AnimPlayed = true;
                if (self.history.TryGetValue(body, out var entry) &&
                    UnityEngine.Time.time <= entry.FiredAt + entry.WindowSeconds)
                {
                    entry.AnimPlayed = true;
                }
            });
        }

        /// <summary>
        /// Per-tick driver: with no latch it tries to arm; once fired it watches for a new dash or
        /// for expiry; while armed it fires only after the body has left its vehicle.
        /// </summary>
        private void TickMotor(CharacterMotor motor)
        {
            if (!latches.TryGetValue(motor, out var latch))
            {
                TryArm(motor);
                return;
            }

            if (latch.Fired)
            {
                // The ghost now reports a different dash state than the one latched, so a new dash
                // began; the old latch is replaced rather than left waiting to expire.
                if (EnforcerGhostDashPatch.TryGetLocalEndStatus(motor, out var fired) &&
                    fired.Found && !ReferenceEquals(fired.BodyState, latch.DashState))
                {
                    Remove(latch, "new dash");
                    TryArm(motor);
                    return;
                }
                CheckExpiry(latch);
                return;
            }

            if (!ShouldRun()) { Remove(latch, "disabled"); return; }
            if (!Alive(latch.Body)) { Remove(latch, "death"); return; }
            if (latch.VanillaExitSeen) { Remove(latch, "vanilla exit first"); return; }

            // While the body is still seated, ControlSeat drives firing; this path only handles
            // the case with no vehicle.
            var currentVehicle = latch.Body.currentVehicle;
            if (currentVehicle != null)
                return;

            // No status means the ghost has already stopped, so nothing is left to end early.
            if (!EnforcerGhostDashPatch.TryGetLocalEndStatus(motor, out var status))
            {
                Remove(latch, "ghost stopped before local end");
                return;
            }
            ValidateAndFire(latch, status, "motor");
        }

        /// <summary>
        /// Arms only for a found ghost with a recorded lead, no handoff and a dash state still
        /// active, on a live body with effective authority. It snapshots the timing values and the
        /// vehicle identity into the latch.
        /// </summary>
        private Latch TryArm(CharacterMotor motor)
        {
            if (!ShouldRun()) return null;
            if (!EnforcerGhostDashPatch.TryGetLocalEndStatus(motor, out var status))
                return null;
            if (!status.Found || !status.LeadRecorded ||
                status.Handoff || status.StateExited)
            {
                return null;
            }

            var body = status.Body;
            if (!Alive(body) || !body.hasEffectiveAuthority)
                return null;

            var latch = new Latch
            {
                Body = body,
                Motor = motor,
                BodyMachine = status.BodyMachine,
                DashState = status.BodyState,
                Vehicle = FindVehicle(body),
                VehicleNetId = ReadVehicleNetId(body),
                StartTime = status.StartTime,
                MotionSeconds = status.MotionSeconds,
                Duration = status.Duration,
                PredictedTravel = status.PredictedTravel,
                OneWay = status.OneWay,
            };
            // ConditionalWeakTable.Add throws on an existing key, so any old entry is removed
            // first.
            latches.Remove(motor);
            latches.Add(motor, latch);
            Diag?.Info("EnforcerLocalEnd: latch armed state=" +
                       $"{status.BodyState.GetType().Name} motion={status.MotionSeconds:F2}s " +
                       $"predicted={status.PredictedTravel:F2}m U={status.OneWay:F3}s.");
            return latch;
        }

        /// <summary>
        /// An exit state belongs to the previous dash when this latch has not fired, the body's
        /// history matches the vehicle within its window, and the current ghost has not yet seen
        /// its own vehicle state. The previous entry's animation flag is passed out so the stale
        /// exit can skip replaying the animation.
        /// </summary>
        private bool ExitPredatesCurrentDash(Latch latch, GameObject vehicleRoot,
                                             out bool previousAnimationPlayed)
        {
            previousAnimationPlayed = false;
            if (latch == null || latch.Fired ||
                !HistoryMatches(vehicleRoot, latch.Body, out var entry))
            {
                return false;
            }

            previousAnimationPlayed = entry.AnimPlayed;
            return EnforcerGhostDashPatch.TryGetLocalEndStatus(latch.Motor, out var status) &&
                   status.Found && !status.VehicleStateSeen;
        }

        private bool ExitPredatesCurrentDash(Latch latch, GameObject vehicleRoot)
            => ExitPredatesCurrentDash(latch, vehicleRoot, out _);

        /// <summary>
        /// True when the body's machine has moved to a different dash proxy state, so the latch
        /// belongs to an earlier dash.
        /// </summary>
        private static bool SupersededByNewDash(Latch latch)
        {
            if (latch == null || latch.BodyMachine == null) return false;
            var state = latch.BodyMachine.state;
            return state != null && !ReferenceEquals(state, latch.DashState) &&
                   EnforcerGhostDashPatch.IsDashProxyState(state);
        }

        /// <summary>
        /// Takes over a seat whose passenger is the local authority body. It returns true when the
        /// fired latch ejected the body, or while the dash is still tracked. It returns false,
        /// handing back to vanilla, on any mismatch or when the latch is cleared.
        /// </summary>
        private bool ControlSeat(VehicleSeat seat)
        {
            if (!ShouldRun() || seat == null || seat.seatPosition == null)
                return false;
            var passenger = seatPassengerField.GetValue(seat) as GameObject;
            var body = passenger != null ? passenger.GetComponent<CharacterBody>() : null;
            if (body == null || !body.hasEffectiveAuthority)
                return false;
            var motor = body.characterMotor;
            if (motor == null)
                return false;

            if (!latches.TryGetValue(motor, out var latch))
            {
                latch = TryArm(motor);
                if (latch == null) return false;
            }
            else if (SupersededByNewDash(latch))
            {
                Remove(latch, "new dash state");
                latch = TryArm(motor);
                if (latch == null) return false;
            }

            // A latch armed before the vehicle was known binds it here: first to this seat if the
            // body rides it, otherwise to the controller's current vehicle.
            if (latch.Vehicle == null && latch.VehicleNetId == 0)
            {
                if (body.currentVehicle == seat)
                    latch.Vehicle = seat.gameObject;
                else
                {
                    var vehicle = FindVehicle(body);
                    if (vehicle != null) latch.Vehicle = vehicle;
                }
            }
            RefreshLatchVehicleId(latch);
            // A seat other than the latched vehicle means this latch is for another ride, so it is
            // dropped.
            if (!VehicleMatches(seat.gameObject, latch))
            {
                Remove(latch, "seat changed");
                return false;
            }

            // Already fired but still seated, for example after an eject that did not take; the
            // eject is retried on each call.
            if (latch.Fired)
            {
                bool ejected = EjectLocally(seat, latch);
                if (ejected)
                {
                    ClearEjectedVelocity(body);
                    EnableAuthorityMotion(body);
                }
                return ejected;
            }
            if (latch.VanillaExitSeen)
            {
                Remove(latch, "vanilla exit first");
                return false;
            }
            if (!Alive(body))
            {
                Remove(latch, "death");
                return false;
            }

            // With the passenger motor disabled, the ghost is advanced here by the frame delta;
            // otherwise its status is only read.
            if (seat.disablePassengerMotor)
            {
                if (!EnforcerGhostDashPatch.StepLocalEndGhost(
                        motor, UnityEngine.Time.deltaTime, out var status))
                {
                    Remove(latch, "ghost stopped while seated");
                    return false;
                }
                ValidateAndFire(latch, status, "seat");
            }
            else if (EnforcerGhostDashPatch.TryGetLocalEndStatus(motor, out var checkedStatus))
            {
                ValidateAndFire(latch, checkedStatus, "seat-motor");
            }
            else
            {
                Remove(latch, "ghost stopped while seated");
                return false;
            }
            // True here means the dash is still tracked, whether or not ValidateAndFire fired on
            // this call.
            return true;
        }

        /// <summary>
        /// Fires only for the latched dash state with a recorded lead and no handoff or exit. It
        /// fires when the ghost reports motion done, or when Time.time reaches the trigger time
        /// plus WatchdogSeconds.
        /// </summary>
        private void ValidateAndFire(Latch latch,
                                     EnforcerGhostDashPatch.LocalEndGhostStatus status,
                                     string source)
        {
            if (latch.Fired || latch.VanillaExitSeen || !status.Found ||
                !ReferenceEquals(status.BodyState, latch.DashState) ||
                !status.LeadRecorded || status.Handoff || status.StateExited)
            {
                return;
            }

            // The trigger time comes from the dash start, motion length, one-way latency and full
            // duration.
            double trigger = PredictionMath.LocalEndTriggerTime(
                status.StartTime, status.MotionSeconds, status.OneWay,
                status.Duration);
            if (!status.MotionDone && UnityEngine.Time.time < trigger + WatchdogSeconds)
                return;

            Fire(latch, status, source);
        }

        /// <summary>
        /// Rechecks every condition at the moment of firing. On a host (NetworkServer.active) the
        /// latch is dropped, so this path runs only on remote clients.
        /// </summary>
        private bool Fire(Latch latch,
                          EnforcerGhostDashPatch.LocalEndGhostStatus status,
                          string source)
        {
            if (!ShouldRun()) { Remove(latch, "disabled"); return false; }
            var body = latch.Body;
            if (!Alive(body)) { Remove(latch, "death"); return false; }
            if (!body.hasEffectiveAuthority)
            {
                Remove(latch, "lost authority"); return false;
            }
            if (NetworkServer.active)
            {
                Remove(latch, "host"); return false;
            }
            var machine = latch.BodyMachine;
            if (machine == null || !ReferenceEquals(machine.state, latch.DashState))
            {
                Remove(latch, "dash state exited"); return false;
            }

            var seat = body.currentVehicle;
            // A seat that is not the latched vehicle means the body has moved to another ride
            // since arming.
            if (seat != null && !VehicleMatches(seat.gameObject, latch))
            {
                Remove(latch, "current vehicle changed"); return false;
            }

            // The expiry window is based on the round trip of 2 × OneWay. With OneWay at 0.06 s,
            // LocalEndLatchSeconds receives 0.12 s.
            latch.Fired = true;
            latch.PredictedTravel = status.PredictedTravel;
            latch.ExpireAt = UnityEngine.Time.time +
                             PredictionMath.LocalEndLatchSeconds(2.0 * latch.OneWay);
            // The ghost is stopped before the eject, so it no longer moves the body after the
            // local end.
            EnforcerGhostDashPatch.StopLocalEndGhost(latch.Motor, "local early end");

            if (seat != null)
            {
                // A failed eject rolls back Fired and ExpireAt and drops the latch, so the vanilla
                // seat lock and exit carry on unchanged.
                if (!EjectLocally(seat, latch))
                {
                    latch.Fired = false;
                    latch.ExpireAt = 0;
                    Remove(latch, "local eject failed; vanilla exit resumes");
                    return false;
                }
                ClearEjectedVelocity(body);
            }
            else if (ReferenceEquals(machine.state, latch.DashState) &&
                     machine.CanInterruptState(InterruptPriority.Any))
            {
                machine.SetNextStateToMain();
            }
            // Re-enables air control and makes the network transform send updates with authority,
            // so the client's position after the local end is sent onward.
            EnableAuthorityMotion(body);

            // The net id may have been unknown at arming, so it is read again from the controller
            // and then from the bound vehicle.
            if (latch.VehicleNetId == 0)
                latch.VehicleNetId = ReadVehicleNetId(body);
            RefreshLatchVehicleId(latch);
            // Recorded last, so the history carries the final net id and animation flag.
            RecordHistory(body, latch);

            Diag?.Info($"{Tag}: local end fired source={source} t={UnityEngine.Time.time - latch.StartTime:F2}s " +
                       $"motion={latch.MotionSeconds:F2}s predicted={latch.PredictedTravel:F2}m " +
                       $"U={latch.OneWay:F3}s seat={(seat != null ? "yes" : "none")} " +
                       $"pos=({body.transform.position.x:F2},{body.transform.position.z:F2}).");
            return true;
        }

        /// <summary>
        /// Clears the seat only on a client and only when this body is the seat's passenger.
        /// handleExitTeleport is turned off for the SetPassenger(null) call and restored in
        /// finally, even if the call throws. Success means the passenger field reads null
        /// afterwards. A failure is logged once per latch.
        /// </summary>
        private bool EjectLocally(VehicleSeat seat, Latch latch)
        {
            if (NetworkServer.active || setPassengerMethod == null ||
                seat == null || latch == null || latch.Body == null)
            {
                return false;
            }
            if (!ReferenceEquals(seatPassengerField.GetValue(seat),
                                 latch.Body.gameObject))
            {
                return false;
            }

            bool handleExit = seat.handleExitTeleport;
            seat.handleExitTeleport = false;
            try
            {
                setPassengerMethod.Invoke(seat, new object[] { null });
            }
            catch (Exception exception)
            {
                if (!latch.EjectFailureLogged)
                {
                    latch.EjectFailureLogged = true;
                    var ex = exception.GetBaseException();
                    Diag?.Warning($"EnforcerLocalEnd: local eject failed ({ex.GetType().Name}: " +
                                  $"{ex.Message}); vanilla seat lock/exit path remains.");
                }
                return false;
            }
            finally
            {
                seat.handleExitTeleport = handleExit;
            }

            return seatPassengerField.GetValue(seat) as GameObject == null;
        }

        /// <summary>
        /// Zeroes velocity, root motion and the inner motor's BaseVelocity, so no dash speed
        /// carries over after the body leaves the seat.
        /// </summary>
        private void ClearEjectedVelocity(CharacterBody body)
        {
            var motor = body != null ? body.characterMotor : null;
            if (motor == null) return;
            motor.velocity = Vector3.zero;
            motor.rootMotion = Vector3.zero;
            var kinematicMotor = motorProperty.GetValue(motor);
            if (kinematicMotor != null && baseVelocityField != null)
                baseVelocityField.SetValue(kinematicMotor, Vector3.zero);
        }

        /// <summary>
        /// Restores normal movement for the authority body: air control is enabled and the network
        /// transform transmits updates with authority.
        /// </summary>
        private void EnableAuthorityMotion(CharacterBody body)
        {
            if (body == null) return;
            var motor = body.characterMotor;
            if (motor != null)
                motor.disableAirControlUntilCollision = false;
            var networkTransform = body.GetComponent<CharacterNetworkTransform>();
            if (networkTransform != null)
                networkTransform.SetTransmitUpdatesAuthority(true);
        }

        /// <summary>
        /// A fired latch lives until ExpireAt; the reason logged shows whether an exit was absorbed
        /// in that time.
        /// </summary>
        private void CheckExpiry(Latch latch)
        {
            if (UnityEngine.Time.time <= latch.ExpireAt) return;
            Remove(latch, latch.ExitHandled
                ? "exit handled"
                : "exit state never arrived");
        }

        /// <summary>
        /// Drops only the latch; any history entry stays, so late exit states can still be
        /// absorbed.
        /// </summary>
        private void Remove(Latch latch, string reason)
        {
            if (latch == null) return;
            if (latch.Motor != null) latches.Remove(latch.Motor);
            Diag?.Info($"EnforcerLocalEnd: latch cleared ({reason}).");
        }

        /// <summary>
        /// Returns the motor's latch only if it was armed for this same body.
        /// </summary>
        private Latch FindLatch(CharacterBody body)
        {
            if (body == null) return null;
            var motor = body.characterMotor;
            return motor != null && latches.TryGetValue(motor, out var latch) &&
                   ReferenceEquals(latch.Body, body)
                ? latch : null;
        }

        private bool OwnsGhostCore(CharacterBody body)
        {
            if (!ShouldRun()) return false;
            var latch = FindLatch(body);
            return latch != null && !latch.VanillaExitSeen;
        }

        /// <summary>
        /// Smoothing is suppressed for an exit from the previous dash, or for an exit that a fired
        /// latch would absorb. With no matching latch, a matching history entry within its window
        /// suppresses it.
        /// </summary>
        private bool SuppressExitSmoothingCore(VehicleShieldDashExit exit)
        {
            if (!ShouldRun()) return false;
            var body = exitPassengerField.GetValue(exit) as CharacterBody;
            var vehicle = ExitVehicle(exit);
            var latch = FindLatch(body);
            if (latch != null && VehicleMatches(vehicle, latch))
            {
                return ExitPredatesCurrentDash(latch, vehicle) ||
                       (latch.Fired && ShouldAbsorbExit(exit, latch));
            }
            return HistoryMatches(vehicle, body, out _);
        }

        /// <summary>
        /// Always returns true, so SetState itself is never blocked; it only observes transitions
        /// into VehicleShieldDashExit.
        /// </summary>
        private static bool StateSetPrefix(EntityStateMachine __instance, EntityState newState)
        {
            var self = instance;
            if (self == null || newState == null) return true;
            var exit = newState as VehicleShieldDashExit;
            if (exit == null) return true;

            self.Guard(() => self.OnVanillaExitState(__instance, exit));
            return true;
        }

        /// <summary>
        /// Sorts an incoming vanilla exit: a stale exit from the previous dash, an exit before the
        /// local end (which falls back to vanilla), an exit after the local end, or one matched
        /// only through history. In each absorb case it copies the animation-played flag onto the
        /// exit.
        /// </summary>
        private void OnVanillaExitState(EntityStateMachine machine, VehicleShieldDashExit exit)
        {
            if (!ShouldRun() || machine == null) return;
            var body = exitPassengerField.GetValue(exit) as CharacterBody;
            var latch = FindLatch(body);
            var machineVehicle = machine.gameObject;
            if (latch != null && VehicleMatches(machineVehicle, latch))
            {
                if (ExitPredatesCurrentDash(latch, machineVehicle, out bool previousAnimPlayed))
                {
                    if (previousAnimPlayed)
                        exitAnimationPlayedField.SetValue(exit, true);
                    Diag?.Info("EnforcerLocalEnd: previous dash exit absorbed before this dash's vehicle state.");
                    return;
                }

                // Exit before the local fire: the flag makes TickMotor and ControlSeat drop the
                // latch, and vanilla handles the exit.
                if (!latch.Fired)
                {
                    latch.VanillaExitSeen = true;
                    Diag?.Info("EnforcerLocalEnd: vanilla exit arrived before local end; falling back to vanilla.");
                    return;
                }
                if (latch.AnimPlayed)
                    exitAnimationPlayedField.SetValue(exit, true);
                Diag?.Info($"{Tag}: vanilla exit state seen; absorb={ShouldAbsorbExit(exit, latch)} " +
                           $"animPlayed={latch.AnimPlayed} residual={ResidualMeters(exit, latch.Body):F2}m.");
                return;
            }

            if (HistoryMatches(machineVehicle, body, out var entry))
            {
                if (entry.AnimPlayed)
                    exitAnimationPlayedField.SetValue(exit, true);
                Diag?.Info("EnforcerLocalEnd: stale local-end exit state seen; keeping its absorb.");
            }
        }

        /// <summary>
        /// Returning false skips ForcePassengerState when the body's fired latch matches this seat,
        /// so the seat cannot force the already-ejected passenger back into its state.
        /// </summary>
        private static bool ForcePassengerStatePrefix(VehicleSeat __instance)
        {
            var self = instance;
            if (self == null || __instance == null) return true;
            bool suppress = false;
            self.Guard(() => suppress = self.SuppressForcedState(__instance));
            return !suppress;
        }

        private bool SuppressForcedState(VehicleSeat seat)
        {
            if (!ShouldRun()) return false;
            var passenger = seatPassengerField.GetValue(seat) as GameObject;
            var body = passenger != null ? passenger.GetComponent<CharacterBody>() : null;
            var latch = FindLatch(body);
            return latch != null && latch.Fired && VehicleMatches(seat.gameObject, latch);
        }

        /// <summary>
        /// Skips OnPassengerExitAuthority when the exit is absorbed here.
        /// </summary>
        private static bool ExitAuthorityPrefix(VehicleShieldDashExit __instance)
        {
            var self = instance;
            if (self == null || __instance == null) return true;
            bool suppress = false;
            self.Guard(() => suppress = self.SuppressExitAuthority(__instance));
            return !suppress;
        }

        /// <summary>
        /// Three absorb cases: a stale exit from the previous dash, absorbed without restoring
        /// motion; an exit after the local fire that passes ShouldAbsorbExit, absorbed with motion
        /// restored and ExitHandled marked; and a history match with no matching latch, absorbed as
        /// stale.
        /// </summary>
        private bool SuppressExitAuthority(VehicleShieldDashExit exit)
        {
            if (!ShouldRun()) return false;
            var body = exitPassengerField.GetValue(exit) as CharacterBody;
            var vehicle = ExitVehicle(exit);
            var latch = FindLatch(body);
            if (latch != null && VehicleMatches(vehicle, latch))
            {
                if (ExitPredatesCurrentDash(latch, vehicle, out bool previousAnimPlayed))
                {
                    ApplyExitAbsorb(exit, latch.Body, previousAnimPlayed, false);
                    return true;
                }
                if (!latch.Fired || !ShouldAbsorbExit(exit, latch))
                    return false;

                ApplyExitAbsorb(exit, latch.Body, latch.AnimPlayed, true);
                latch.ExitHandled = true;
                return true;
            }

            // ExitVehicle resolves the same object as vehicle; HistoryMatches checks the body's
            // entry against its net id.
            if (HistoryMatches(ExitVehicle(exit), body, out var entry))
            {
                ApplyExitAbsorb(exit, body, entry.AnimPlayed, false);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Absorbing detaches the exit's handler from the seat, marks the animation as played if it
        /// already was, and restores motion only for the current dash's exit.
        /// </summary>
        private void ApplyExitAbsorb(VehicleShieldDashExit exit,
                                     CharacterBody body,
                                     bool animPlayed,
                                     bool restoreMotion)
        {
            var seat = exit.outer != null ? exit.outer.gameObject.GetComponent<VehicleSeat>() : null;
            if (seat != null)
                Unsubscribe(seat, exit);
            if (animPlayed)
                exitAnimationPlayedField.SetValue(exit, true);
            if (restoreMotion)
                EnableAuthorityMotion(body);
            Diag?.Info("EnforcerLocalEnd: vanilla exit absorbed: no snap, no replay " +
                       $"(residual={ResidualMeters(exit, body):F2}m anim={animPlayed} " +
                       $"stale={!restoreMotion}).");
        }

        /// <summary>
        /// Builds a delegate for the same exit instance and method; delegate removal matches by
        /// target and method, so this drops the existing subscription if there is one. Any
        /// exception leaves the subscription in place.
        /// </summary>
        private void Unsubscribe(VehicleSeat seat, VehicleShieldDashExit exit)
        {
            if (exitAuthorityMethod == null) return;
            try
            {
                var callback = (Action<GameObject>)Delegate.CreateDelegate(
                    typeof(Action<GameObject>), exit, exitAuthorityMethod);
                seat.onPassengerExit -= callback;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Passes the fired flag, whether the exit's passenger is the latched body, the residual
        /// distance and the predicted travel to PredictionMath.ShouldAbsorbVanillaExit.
        /// </summary>
        private bool ShouldAbsorbExit(VehicleShieldDashExit exit, Latch latch)
        {
            if (latch == null || latch.Body == null || exitPassengerField == null)
                return false;
            bool sameBody = ReferenceEquals(exitPassengerField.GetValue(exit), latch.Body);
            return PredictionMath.ShouldAbsorbVanillaExit(
                latch.Fired, sameBody, ResidualMeters(exit, latch.Body), latch.PredictedTravel);
        }

        /// <summary>
        /// Horizontal distance between the body and the exit's vehicle authority position, with
        /// height ignored; -1 for a null body. With body (3, 5, 4) and authority (0, 1, 0), the
        /// delta is (3, 0, 4), giving 5 m.
        /// </summary>
        private double ResidualMeters(VehicleShieldDashExit exit, CharacterBody body)
        {
            if (body == null) return -1;
            var delta = body.transform.position - exit.vehicleAuthorityPosition;
            delta.y = 0;
            return delta.magnitude;
        }

        /// <summary>
        /// Matching order: the bound vehicle object, then the net id, then a fresh controller
        /// lookup that also binds the latch. A latch with no vehicle known in any way matches any
        /// vehicle.
        /// </summary>
        private bool VehicleMatches(GameObject vehicleRoot, Latch latch)
        {
            if (vehicleRoot == null || latch == null) return false;
            if (latch.Vehicle != null) return latch.Vehicle == vehicleRoot;
            if (latch.VehicleNetId != 0)
            {
                var identity = vehicleRoot.GetComponent<NetworkIdentity>();
                return identity != null && identity.netId.Value == latch.VehicleNetId;
            }
            var fallback = FindVehicle(latch.Body);
            if (fallback != null)
            {
                latch.Vehicle = fallback;
                RefreshLatchVehicleId(latch);
                return fallback == vehicleRoot;
            }
            return true;
        }

        /// <summary>
        /// Fills the net id from the bound vehicle only when the id is still 0, so an id that is
        /// already known is never overwritten.
        /// </summary>
        private static void RefreshLatchVehicleId(Latch latch)
        {
            if (latch == null || latch.VehicleNetId != 0 || latch.Vehicle == null)
                return;
            var identity = latch.Vehicle.GetComponent<NetworkIdentity>();
            if (identity != null)
                latch.VehicleNetId = identity.netId.Value;
        }

        /// <summary>
        /// Replaces any earlier entry, so only the latest local end of each body is kept. The
        /// window uses the same round-trip length as the latch expiry.
        /// </summary>
        private void RecordHistory(CharacterBody body, Latch latch)
        {
            if (body == null) return;
            history.Remove(body);
            history.Add(body, new LocalEndHistory
            {
                VehicleNetId = latch.VehicleNetId,
                FiredAt = UnityEngine.Time.time,
                WindowSeconds = PredictionMath.LocalEndLatchSeconds(2.0 * latch.OneWay),
                AnimPlayed = latch.AnimPlayed,
            });
        }

        /// <summary>
        /// Matches only with a nonzero net id, while within the window and when the vehicle's
        /// NetworkIdentity carries that id. FiredAt 12.0 with a 0.3 s window matches up to
        /// Time.time 12.3 inclusive.
        /// </summary>
        private bool HistoryMatches(GameObject vehicleRoot, CharacterBody body,
                                    out LocalEndHistory entry)
        {
            entry = null;
            if (vehicleRoot == null || body == null ||
                !history.TryGetValue(body, out var recorded))
            {
                return false;
            }
            if (recorded.VehicleNetId == 0 ||
                UnityEngine.Time.time > recorded.FiredAt + recorded.WindowSeconds)
            {
                return false;
            }
            var identity = vehicleRoot.GetComponent<NetworkIdentity>();
            if (identity == null || identity.netId.Value != recorded.VehicleNetId)
                return false;
            entry = recorded;
            return true;
        }

        /// <summary>
        /// Returns 0 when the field, the controller or a NetworkInstanceId value is missing; 0 is
        /// treated as unknown everywhere else.
        /// </summary>
        private static uint ReadVehicleNetId(CharacterBody body)
        {
            if (body == null || vehicleIdField == null) return 0;
            var controller = body.GetComponent<EnforcerVehicleDashController>();
            if (controller == null) return 0;
            var raw = vehicleIdField.GetValue(controller);
            return raw is NetworkInstanceId id ? id.Value : 0;
        }

        /// <summary>
        /// The exit state's vehicle is the GameObject of the state machine that runs it.
        /// </summary>
        private static GameObject ExitVehicle(VehicleShieldDashExit exit)
            => exit != null && exit.outer != null ? exit.outer.gameObject : null;

        /// <summary>
        /// Returns null when the property, the controller or a GameObject value is missing.
        /// </summary>
        private static GameObject FindVehicle(CharacterBody body)
        {
            if (body == null || controllerVehicleProperty == null) return null;
            var controller = body.GetComponent<EnforcerVehicleDashController>();
            return controller != null
                ? controllerVehicleProperty.GetValue(controller) as GameObject
                : null;
        }

        /// <summary>
        /// Alive requires a health component reporting alive; a missing component counts as dead.
        /// </summary>
        private static bool Alive(CharacterBody body)
            => body != null && body.healthComponent != null && body.healthComponent.alive;

        /// <summary>
        /// Per-dash record, from arming to removal, of the body, motor, state machine, dash state
        /// and vehicle identity, with the timing snapshot and the firing flags.
        /// </summary>
        private sealed class Latch
        {
            public CharacterBody Body;
            public CharacterMotor Motor;
            public EntityStateMachine BodyMachine;
            /// <summary>
            /// Compared by reference to tell this dash apart from a later one.
            /// </summary>
            public EntityState DashState;
            public GameObject Vehicle;
            /// <summary>
            /// 0 means not yet known.
            /// </summary>
            public uint VehicleNetId;
            public double StartTime;
            public double MotionSeconds;
            public double Duration;
            public double PredictedTravel;
            public double OneWay;
            public bool Fired;
            public bool AnimPlayed;
            /// <summary>
            /// Set when a vanilla exit arrived before the local fire; the latch is then removed and
            /// vanilla handles the exit.
            /// </summary>
            public bool VanillaExitSeen;
            public bool ExitHandled;
            /// <summary>
            /// Only meaningful after Fired; CheckExpiry removes the latch once Time.time passes it.
            /// </summary>
            public double ExpireAt;
            public bool EjectFailureLogged;
        }

        /// <summary>
        /// Kept per body after a local end so that exit states arriving within WindowSeconds of
        /// FiredAt can be matched by vehicle net id.
        /// </summary>
        private sealed class LocalEndHistory
        {
            public uint VehicleNetId;
            public double FiredAt;
            public double WindowSeconds;
            public bool AnimPlayed;
        }
    }
}
