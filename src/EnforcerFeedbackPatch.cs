/*
 * Plays Enforcer's Shield Tackle enter feedback on the local client as soon as a proxy dash body
 * state is entered, not when the server's vehicle state arrives, and then stops that later arrival
 * from playing it a second time. Harmony hooks on EntityStateMachine.SetState,
 * EntityStateMachine.FixedUpdate and VehicleSeat.SetPassenger forward into instance methods
 * through the static instance. That instance is set only after every hook is in place. Per-state
 * data lives in a weak table keyed by the body state object. Enter records timing and plays
 * feedback; each fixed update then either suppresses the vanilla repeat or, if arrival never comes
 * within a timeout, sends the machine to Main. Leaving the proxy state replays the
 * ShieldTackleExit animation unless vanilla's exit already covered it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using EntityStates;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2LatencyMod
{
    // Cosmetic-important part of Shield Tackle feedback: play the sound +
    // muzzle flash at input time instead of waiting for the state machine to
    // swap to the Vehicle* state.
    public sealed class EnforcerFeedbackPatch : SkillPatch
    {
        /// <summary>
        /// Maps each proxy body dash state to the vehicle state expected for it. Its keys are also
        /// the test for whether the local body is in a dash, and Install copies its values into
        /// vehicleDashStateTypes.
        /// </summary>
        private static readonly Dictionary<Type, Type> BodyToVehicleState =
            new Dictionary<Type, Type>
            {
                { typeof(EntityStates.Enforcer.ProxyShieldDashHeavy), typeof(EntityStates.Enforcer.VehicleShieldDashHeavy) },
                { typeof(EntityStates.Enforcer.ProxyShieldDashLight), typeof(EntityStates.Enforcer.VehicleShieldDashLight) }
            };

        private const string Tag = "EnforcerFeedback";
        /// <summary>
        /// Animator layer looked up by name with GetLayerIndex; if the layer is missing, only a
        /// warning is logged.
        /// </summary>
        private const string FullBodyOverrideLayer = "FullBody, Override";
        private static readonly int ShieldTackleLoopStateHash = Animator.StringToHash("ShieldTackleLoop");
        private static readonly int ShieldTackleExitStateHash = Animator.StringToHash("ShieldTackleExit");
        /// <summary>
        /// These reflected private members may be null if absent, and both places that use them
        /// check for null before reading.
        /// </summary>
        private static readonly FieldInfo exitPassengerBodyField = typeof(EntityStates.Enforcer.VehicleShieldDashExit).GetField("passengerBody", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly PropertyInfo controllerVehicleProperty = typeof(EnforcerVehicleDashController).GetProperty("currentVehicle", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Set as the last step of Install, so every trampoline returns early until all three hooks
        /// are patched; if Install throws, it stays null.
        /// </summary>
        private static EnforcerFeedbackPatch instance;
        /// <summary>
        /// One counter is shared by the vehicle state and seat arrival logs, so the numbers show
        /// the order in which both kinds of arrival were seen.
        /// </summary>
        private static int arrivalSequence;
        /// <summary>
        /// Keyed by the body state object itself; the weak table does not keep a finished state
        /// alive, and entries are also removed explicitly when the proxy state exits.
        /// </summary>
        private readonly ConditionalWeakTable<EntityStates.EntityState, StateTracking> tracking = new ConditionalWeakTable<EntityStates.EntityState, StateTracking>();
        /// <summary>
        /// Filled per proxy body type in Install; when a lookup misses, the core methods return
        /// quietly.
        /// </summary>
        private readonly Dictionary<Type, MethodInfo> feedbackByType = new Dictionary<Type, MethodInfo>();
        private readonly Dictionary<Type, FieldInfo> vehicleEnteredByType = new Dictionary<Type, FieldInfo>();
        private readonly Dictionary<Type, FieldInfo> referencerByType = new Dictionary<Type, FieldInfo>();
        private readonly HashSet<Type> vehicleDashStateTypes = new HashSet<Type>();

        public EnforcerFeedbackPatch(
            Func<bool> isEnabled,
            Func<float> feedbackFallbackSeconds,
            Func<float> feedbackFallbackMaxSeconds,
            DiagLog diag = null,
            LatencyEstimator latency = null)
            : base("EnforcerFeedback", PatchSide.Client, isEnabled, diag, latency)
        {
            // The fallback settings are stored as delegates and invoked on each use, so a changed
            // setting applies from the next check. A null delegate means 0 (automatic timeout) or,
            // for the maximum, PredictionMath.MaxStuckTimeoutSeconds.
            FeedbackFallbackSeconds = feedbackFallbackSeconds;
            FeedbackFallbackMaxSeconds = feedbackFallbackMaxSeconds;
        }

        public Func<float> FeedbackFallbackSeconds { get; }
        public Func<float> FeedbackFallbackMaxSeconds { get; }

        protected override void Install()
        {
            // Resolve missing members and hook targets before touching statics.
            foreach (var mapping in BodyToVehicleState)
            {
                var bodyType = mapping.Key;
                var method = AccessTools.Method(bodyType, "OnVehicleEnteredState", Type.EmptyTypes);
                var entered = FindField(bodyType, "vehicleEnteredState");
                var referencer = FindField(bodyType, "referencerToVehicle");
                if (method == null || entered == null || referencer == null)
                {
                    throw new MissingMemberException(
                        bodyType.FullName + " members missing: " +
                        "OnVehicleEnteredState=" + (method != null) + ", " +
                        "vehicleEnteredState=" + (entered != null) + ", " +
                        "referencerToVehicle=" + (referencer != null));
                }
                feedbackByType[bodyType] = method;
                vehicleEnteredByType[bodyType] = entered;
                referencerByType[bodyType] = referencer;
                vehicleDashStateTypes.Add(mapping.Value);
            }

            // Exact overloads are requested by parameter types, so a same-named overload is not
            // hooked by mistake.
            var machineSetState = AccessTools.Method(typeof(EntityStateMachine), "SetState", new[] { typeof(EntityStates.EntityState) });
            var machineFixedUpdate = AccessTools.Method(typeof(EntityStateMachine), "FixedUpdate", Type.EmptyTypes);
            var setPassenger = AccessTools.Method(typeof(VehicleSeat), "SetPassenger", new[] { typeof(GameObject) });
            if (machineSetState == null || machineFixedUpdate == null || setPassenger == null)
            {
                throw new MissingMemberException(
                    "Hooks missing: EntityStateMachine.SetState=" + (machineSetState != null) + ", " +
                    "EntityStateMachine.FixedUpdate=" + (machineFixedUpdate != null) + ", " +
                    "VehicleSeat.SetPassenger=" + (setPassenger != null));
            }

            var harmony = new Harmony("com.brirovel.ror2latency." + Name);
            // SetState is hooked on both sides: the prefix still sees the outgoing state in
            // __instance.state, and the postfix sees the newly set one.
            harmony.Patch(
                original: machineSetState,
                prefix: new HarmonyMethod(typeof(EnforcerFeedbackPatch), nameof(VehicleStateArrivalPrefix)),
                postfix: new HarmonyMethod(typeof(EnforcerFeedbackPatch), nameof(BodyStateEnterPostfix)));
            // The FixedUpdate prefix runs before the state's own update, so the entered flag can
            // be set before vanilla reacts to the arrived vehicle state. The postfix checks the
            // stuck timeout after the update has run.
            harmony.Patch(
                original: machineFixedUpdate,
                prefix: new HarmonyMethod(typeof(EnforcerFeedbackPatch), nameof(SuppressDuplicateFeedbackPrefix)),
                postfix: new HarmonyMethod(typeof(EnforcerFeedbackPatch), nameof(MachineFixedUpdatePostfix)));
            harmony.Patch(
                original: setPassenger,
                postfix: new HarmonyMethod(typeof(EnforcerFeedbackPatch), nameof(SeatPassengerPostfix)));
            instance = this;
            Diag?.Info("EnforcerFeedback: installed (early local feedback, stuck fallback, arrival-order logging).");
        }

        // ---- Harmony trampolines -------------------------------------------

        private static void BodyStateEnterPostfix(EntityStateMachine __instance)
        {
            // Each trampoline reads the static instance and filters by state type before entering
            // Guard, so unrelated machines pay only a dictionary lookup.
            var self = instance;
            if (self == null) return;
            var state = __instance.state;
            if (state == null || !BodyToVehicleState.ContainsKey(state.GetType())) return;
            self.Guard(() => self.OnBodyStateEnter(state));
        }

        private static void SuppressDuplicateFeedbackPrefix(EntityStateMachine __instance)
        {
            var self = instance;
            if (self == null) return;
            var state = __instance.state;
            if (!IsBodyDashState(state)) return;
            self.Guard(() => self.SuppressDuplicateFeedback(state));
        }

        private static void MachineFixedUpdatePostfix(EntityStateMachine __instance)
        {
            var self = instance;
            if (self == null) return;
            var state = __instance.state;
            if (!IsBodyDashState(state)) return;
            self.Guard(() => self.OnMachineFixedUpdate(__instance, state));
        }

        private static bool IsBodyDashState(EntityStates.EntityState state)
        {
            return state != null && BodyToVehicleState.ContainsKey(state.GetType());
        }

        // SetState(vehicle dash state) executes on the client as the arrival
        // event.
        private static void VehicleStateArrivalPrefix(EntityStateMachine __instance, EntityStates.EntityState newState)
        {
            var self = instance;
            if (self == null || newState == null) return;
            var newType = newState.GetType();
            // Dash arrivals are logged, and an exit arrival is also checked against the local
            // body's current vehicle.
            bool isDash = self.vehicleDashStateTypes.Contains(newType);
            bool isExit = newState is EntityStates.Enforcer.VehicleShieldDashExit;
            if (isDash || isExit)
            {
                self.Guard(() =>
                {
                    self.LogVehicleStateArrival(__instance, newState);
                    if (isExit) self.MarkVanillaExitIfNeeded(__instance, newState);
                });
            }
            // Runs for every SetState, not only vehicle states, and outside Guard with its own
            // catch. As a prefix it still sees the outgoing state in __instance.state.
            self.SafeRestoreAfterStateExit(__instance, newState);
        }

        private static void SeatPassengerPostfix(VehicleSeat __instance, GameObject newPassengerBodyObject)
        {
            var self = instance;
            if (self == null || newPassengerBodyObject == null) return;
            self.Guard(() => self.LogSeatArrival(__instance, newPassengerBodyObject));
        }

        // ---- Core logic ----------------------------------------------------

        private void OnBodyStateEnter(EntityStates.EntityState state)
        {
            if (!ShouldRun()) return;
            if (!IsLocalAuthority(state)) return;
            var stateType = state.GetType();
            if (!BodyToVehicleState.ContainsKey(stateType)) return;

            // An existing entry for the same state object is reused and its timing overwritten,
            // because ConditionalWeakTable.Add throws on a duplicate key.
            float now = Time.time;
            if (!tracking.TryGetValue(state, out var entry))
            {
                entry = new StateTracking();
                tracking.Add(state, entry);
            }
            entry.EnterTime = now;
            // Body is kept for the animator reset, which may run after the state has already left
            // its machine.
            entry.Body = state.outer != null ? state.outer.commonComponents.characterBody : null;

            // The enter is recorded before the timeout round trip is sampled
            // and before the early feedback is played.
            Latency?.Measured?.ObserveEnter(now);
            // The timeout is fixed here from the round trip at enter. With a configured fallback
            // above 0 it is exactly that value; otherwise it is PredictionMath.StuckTimeout of the
            // round trip and the maximum.
            entry.TimeoutRtt = TimeoutRttSeconds();
            entry.TimeoutSeconds = EffectiveFallbackSeconds(entry.TimeoutRtt);

            // state.vehicleEnteredState is false here (it only flips true
            // after the server's arrival), so the feedback is played now
            // instead of at arrival time.
            if (!feedbackByType.TryGetValue(stateType, out var enter)) return;
            // EarlyFeedbackTime leaves its NegativeInfinity sentinel only here, and both duplicate
            // suppression and the exit animation reset require it to be set.
            entry.EarlyFeedbackTime = now;
            // Invokes the resolved parameterless OnVehicleEnteredState on the body state through
            // reflection.
            enter.Invoke(state, null);

            double oneWay = OneWaySeconds();
            Diag?.Throttled(
                "EnforcerFeedback.enter." + stateType.Name,
                Tag + ": early local feedback on enter (" + stateType.Name + ") " +
                "U=" + oneWay.ToString("F3") + "s " + Latency?.Describe());
        }

        // Once early feedback has played, the arriving VehicleShieldDash*
        // state would make vanilla call feedback again; mark it as entered so
        // it plays exactly once.
        private void SuppressDuplicateFeedback(EntityStates.EntityState state)
        {
            if (!ShouldRun()) return;
            var stateType = state.GetType();
            if (!BodyToVehicleState.TryGetValue(stateType, out var vehicleType)) return;
            if (!IsLocalAuthority(state)) return;
            if (!tracking.TryGetValue(state, out var entry)) return;
            // Only states that actually played early feedback are touched; all others keep vanilla
            // behaviour.
            if (double.IsNegativeInfinity(entry.EarlyFeedbackTime)) return;
            if (!vehicleEnteredByType.TryGetValue(stateType, out var enteredField)) return;
            if ((bool)enteredField.GetValue(state)) return; // arrival already handled
            if (!referencerByType.TryGetValue(stateType, out var refField)) return;
            var ctrl = refField.GetValue(state) as EnforcerVehicleDashController;
            // The flag is set only once the controller reports a vehicle state of the mapped type;
            // for example, ProxyShieldDashLight needs a VehicleShieldDashLight. Any other or
            // missing vehicle state leaves vanilla alone on this tick, and the check repeats on
            // the next FixedUpdate.
            var vehicleState = ctrl != null ? ctrl.GetVehicleState() : null;
            if (vehicleState == null || !vehicleType.IsInstanceOfType(vehicleState)) return;
            // Once the flag is true, later ticks return at the earlier flag check, so this
            // assignment and its log happen at most once per state.
            enteredField.SetValue(state, true);
            Diag?.Info(Tag + ": early feedback already played; vanilla OnVehicleEnteredState suppressed when " +
                       vehicleState.GetType().Name + " arrived for " + stateType.Name + ".");
        }

        private void OnMachineFixedUpdate(EntityStateMachine machine, EntityStates.EntityState state)
        {
            var stateType = state.GetType();
            if (!ShouldRun()) return;
            if (!IsLocalAuthority(state)) return;
            if (!tracking.TryGetValue(state, out var entry)) return;
            if (entry.FallbackFired) return;
            if (!vehicleEnteredByType.TryGetValue(stateType, out var enteredField)) return;
            if ((bool)enteredField.GetValue(state)) return; // arrival already happened

            // A pending next state means a transition is already queued, so no timeout is applied
            // on this tick.
            if (machine.HasPendingState()) return;

            float now = Time.time;
            double elapsed = now - entry.EnterTime;
            double timeoutSeconds = entry.TimeoutSeconds;
            // A configured value of 0, a negative value or NaN all select the automatic mode.
            float configuredFallback = FeedbackFallbackSeconds?.Invoke() ?? 0f;
            bool autoTimeout = !(configuredFallback > 0f);
            if (autoTimeout)
            {
                // In automatic mode, the cached timeout is passed again with the current round
                // trip and the maximum on every tick, so a round trip that changes after enter can
                // move the deadline. A positive configured value keeps the cached timeout.
                timeoutSeconds = PredictionMath.ExtendStuckTimeout(
                    timeoutSeconds,
                    TimeoutRttSeconds(),
                    FeedbackFallbackMaxSeconds?.Invoke() ?? PredictionMath.MaxStuckTimeoutSeconds);
            }
            // Example: with enter at Time.time 10.0 and a timeout of 0.6 s, the fallback fires on
            // the first FixedUpdate at or after 10.6.
            if (elapsed < timeoutSeconds) return;

            // Set before anything else, so the fallback runs only once per state even if a later
            // step throws.
            entry.FallbackFired = true;
            // Restored before the switch to Main. If the reset succeeds here,
            // SafeRestoreAfterStateExit later finds AnimationResetDone set and does not repeat it.
            TryRestoreExitAnimation(entry, "stuck fallback -> Main");
            machine.SetNextStateToMain();
            double oneWay = OneWaySeconds();
            Diag?.Info(Tag + ": stuck fallback -> Main after " + elapsed.ToString("F2") +
                       "s (timeout " + timeoutSeconds.ToString("F2") + "s" +
                       ", cached=" + entry.TimeoutSeconds.ToString("F2") +
                       "s, timeoutRTT=" + entry.TimeoutRtt.ToString("F3") + "s" +
                       ", U=" + oneWay.ToString("F3") + "s " + Latency?.Describe() +
                       "); vehicleEnteredState=false, " +
                       "vehicleState=" + VehicleStateName(state) + ", pending=false; " +
                       "reason=vehicle state never observed");
        }

        // Never suppress these transitions; only tag/describe them.
        private void LogVehicleStateArrival(EntityStateMachine machine, EntityStates.EntityState newState)
        {
            if (!ShouldRun()) return;
            if (!vehicleDashStateTypes.Contains(newState.GetType())) return; // exit/disengage: leave quiet
            int seq = ++arrivalSequence;
            double oneWay = OneWaySeconds();
            var seat = machine.GetComponent<VehicleSeat>();
            var passengerBody = seat != null ? seat.currentPassengerBody : null;
            string late = "";
            // Only the local player's own passenger body is checked for a late arrival.
            if (passengerBody != null && passengerBody.hasEffectiveAuthority)
            {
                // The local body is no longer in a dash state when the
                // vehicle state arrives.
                var bodyMachine = EntityStateMachine.FindByCustomName(passengerBody.gameObject, "Body");
                var bodyState = bodyMachine != null ? bodyMachine.state : null;
                // If the body has already left its proxy dash state, for instance after the stuck
                // fallback sent it to Main, the arrival is tagged late with the body's current
                // state name.
                if (bodyState == null || !BodyToVehicleState.ContainsKey(bodyState.GetType()))
                    late = " late=local bodyState=" + (bodyState != null ? bodyState.GetType().Name : "none");
            }
            Diag?.Info(Tag + ": arrival #" + seq + " t=" + Time.time.ToString("F3") +
                       " vehicleState=" + newState.GetType().Name +
                       " object=" + machine.gameObject.name +
                       " U=" + oneWay.ToString("F3") + "s " + Latency?.Describe() + late);
        }

        private void LogSeatArrival(VehicleSeat seat, GameObject passenger)
        {
            if (!ShouldRun()) return;
            // Passengers without an EnforcerVehicleDashController are ignored, and they do not
            // advance the arrival counter.
            if (passenger.GetComponent<EnforcerVehicleDashController>() == null) return;
            int seq = ++arrivalSequence;
            double oneWay = OneWaySeconds();
            var characterBody = passenger.GetComponent<CharacterBody>();
            string measured = "";
            // For the local body only, Time.time is passed to TryConsumeArrival. When that returns
            // a sample, the sample, the current median and the sample count are appended to the
            // log line.
            if (characterBody != null && characterBody.hasEffectiveAuthority &&
                Latency?.Measured != null && Latency.Measured.TryConsumeArrival(Time.time, out var sample))
            {
                Latency.Measured.TryGetMedian(out var med);
                measured = " measuredSample=" + sample.ToString("F3") +
                           "s median=" + med.ToString("F3") + "s " +
                           "n=" + Latency.Measured.SampleCount;
            }
            Diag?.Info(Tag + ": arrival #" + seq + " t=" + Time.time.ToString("F3") +
                       " seatPassenger=" + Util.GetBestBodyName(passenger) +
                       " vehicle=" + seat.gameObject.name +
                       " U=" + oneWay.ToString("F3") + "s " + Latency?.Describe() + measured);
        }

        /// <summary>
        /// Log helper: returns "unknown" when the state type has no mapped referencer field, and
        /// "none" when there is no controller or it reports no vehicle state.
        /// </summary>
        private string VehicleStateName(EntityStates.EntityState state)
        {
            if (!referencerByType.TryGetValue(state.GetType(), out var refField)) return "unknown";
            var ctrl = refField.GetValue(state) as EnforcerVehicleDashController;
            var vehicle = ctrl != null ? ctrl.GetVehicleState() : null;
            return vehicle != null ? vehicle.GetType().Name : "none";
        }

        /// <summary>
        /// Example: a configured 0.75 returns 0.75 whatever the round trip. A configured 0 returns
        /// PredictionMath.StuckTimeout(rtt, max), with max from the maximum setting, or
        /// PredictionMath.MaxStuckTimeoutSeconds when that delegate is null.
        /// </summary>
        private double EffectiveFallbackSeconds(double rtt)
        {
            float configured = FeedbackFallbackSeconds?.Invoke() ?? 0f;
            if (configured > 0f) return configured;
            double max = FeedbackFallbackMaxSeconds?.Invoke() ?? PredictionMath.MaxStuckTimeoutSeconds;
            return PredictionMath.StuckTimeout(rtt, max);
        }

        private double TimeoutRttSeconds()
        {
            // Returns 0.0 when there is no estimator or it reports no round trip.
            return Latency != null && Latency.TryGetTimeoutRoundTrip(out var roundTrip)
                ? roundTrip
                : 0.0;
        }

        // If the vanilla exit was observed for the local body's current
        // vehicle, its own playback stays authoritative and the local
        // ShieldTackleExit reset is skipped.
        private void MarkVanillaExitIfNeeded(EntityStateMachine vehicleMachine, EntityStates.EntityState newState)
        {
            if (!(newState is EntityStates.Enforcer.VehicleShieldDashExit)) return;
            var passengerBody = exitPassengerBodyField != null
                ? exitPassengerBodyField.GetValue(newState) as CharacterBody : null;
            // Only exits carrying the local player's own body matter.
            if (passengerBody == null || !passengerBody.hasEffectiveAuthority) return;
            var bodyMachine = EntityStateMachine.FindByCustomName(passengerBody.gameObject, "Body");
            var bodyState = bodyMachine != null ? bodyMachine.state : null;
            // The body's current state must be a tracked one, meaning a proxy dash state that went
            // through OnBodyStateEnter.
            if (bodyState == null || !tracking.TryGetValue(bodyState, out var entry)) return;
            var controller = passengerBody.GetComponent<EnforcerVehicleDashController>();
            var currentVehicle = controller != null && controllerVehicleProperty != null
                ? controllerVehicleProperty.GetValue(controller) as GameObject : null;
            // The exit must belong to the vehicle the controller currently points at, so the exit
            // of an older vehicle does not mark the current dash.
            if (currentVehicle == null || vehicleMachine == null || currentVehicle != vehicleMachine.gameObject) return;
            entry.VanillaExitSeen = true;
            Diag?.Info(Tag + ": vanilla exit animation seen for " + bodyState.GetType().Name +
                       "; local ShieldTackleExit reset will not run again.");
        }

        private void SafeRestoreAfterStateExit(EntityStateMachine machine, EntityStates.EntityState newState)
        {
            // There is no ShouldRun check here, so a state tracked while the patch was enabled
            // still gets its cleanup and reset. The local catch keeps a failure from propagating
            // out of the SetState prefix.
            try
            {
                // Called from a SetState prefix, so machine.state is still the outgoing state.
                var oldState = machine.state;
                if (oldState == null || !BodyToVehicleState.ContainsKey(oldState.GetType())) return;
                // A switch from one proxy dash state to another does not count as leaving: the
                // entry is neither removed nor restored.
                if (BodyToVehicleState.ContainsKey(newState.GetType())) return;
                if (!tracking.TryGetValue(oldState, out var entry)) return;

                // The entry is removed before the remaining checks, so each state is handled at
                // most once, even when no reset is needed or the reset throws.
                tracking.Remove(oldState);
                if (entry.AnimationResetDone || entry.VanillaExitSeen || double.IsNegativeInfinity(entry.EarlyFeedbackTime)) return;
                TryRestoreExitAnimation(entry, "proxy state exited -> " + newState.GetType().Name);
            }
            catch (Exception exception)
            {
                Diag?.Warning(Tag + ": exit animation reset skipped (" + exception.GetType().Name + ": " + exception.Message + ").");
            }
        }

        // Restore at frame 0 in FullBody/Override for this one transition.
        // A duplicate restore after natural replay is harmless.
        private void TryRestoreExitAnimation(StateTracking entry, string reason)
        {
            // Nothing is restored unless early feedback was played, and the reset is done at most
            // once per entry.
            if (entry == null || entry.AnimationResetDone || double.IsNegativeInfinity(entry.EarlyFeedbackTime)) return;
            if (entry.VanillaExitSeen)
            {
                entry.AnimationResetDone = true;
                return;
            }
            var animator = entry.Body != null && entry.Body.modelLocator != null
                ? entry.Body.modelLocator.modelAnimator : null;
            // When the animator or the layer is missing, AnimationResetDone stays false, so a
            // later call for the same entry can try again.
            if (animator == null)
            {
                Diag?.Warning(Tag + ": exit animation reset skipped: model animator unavailable (" + reason + ").");
                return;
            }
            int layerIndex = animator.GetLayerIndex(FullBodyOverrideLayer);
            if (layerIndex < 0)
            {
                Diag?.Warning(Tag + ": exit animation reset skipped: layer '" + FullBodyOverrideLayer + "' missing.");
                return;
            }
            // Read before the change, and used only for the log line.
            int beforeHash = animator.GetCurrentAnimatorStateInfo(layerIndex).shortNameHash;
            // Speed is forced to 1 and a zero-delta Update is applied before PlayInFixedTime
            // starts ShieldTackleExit at time 0 on the layer.
            animator.speed = 1f;
            animator.Update(0f);
            animator.PlayInFixedTime(ShieldTackleExitStateHash, layerIndex, 0f);
            entry.AnimationResetDone = true;
            EnforcerLocalEndPatch.NotifyExitAnimationPlayed(entry.Body);
            Diag?.Info(Tag + ": animation reset " + FullBodyOverrideLayer + "=ShieldTackleExit reason=" + reason +
                       "; before=" + HashLabel(beforeHash) + "; duplicates are harmless, vanilla exit may replay it later.");
        }

        private static string HashLabel(int hash)
        {
            // Only the two tackle states get names; any other hash is logged as its number.
            if (hash == ShieldTackleLoopStateHash) return "ShieldTackleLoop";
            if (hash == ShieldTackleExitStateHash) return "ShieldTackleExit";
            return hash.ToString();
        }

        private double OneWaySeconds()
        {
            // Stays 0 when there is no estimator; otherwise the value written by
            // TryGetOneWayLatency is returned.
            double oneWay = 0;
            Latency?.TryGetOneWayLatency(out oneWay);
            return oneWay;
        }

        private static bool IsLocalAuthority(EntityStates.EntityState state)
        {
            // Returns false when the state has no machine or the machine has no NetworkIdentity.
            var networkIdentity = state.outer != null ? state.outer.networkIdentity : null;
            return networkIdentity != null && Util.HasEffectiveAuthority(networkIdentity);
        }

        private static FieldInfo FindField(Type type, string name)
        {
            // Walks up the base types because GetField on a derived type does not return private
            // fields declared in a base class.
            for (var current = type; current != null; current = current.BaseType)
            {
                var field = current.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                if (field != null) return field;
            }
            return null;
        }

        /// <summary>
        /// One instance per tracked proxy dash state object; it holds the body, the timing values
        /// and the one-shot flags.
        /// </summary>
        private sealed class StateTracking
        {
            public CharacterBody Body;
            public double EnterTime;
            public double TimeoutSeconds;
            public double TimeoutRtt;
            public bool FallbackFired;
            public bool VanillaExitSeen;
            public bool AnimationResetDone;
            /// <summary>
            /// NegativeInfinity means early feedback has not played, and every check of this field
            /// uses double.IsNegativeInfinity.
            /// </summary>
            public double EarlyFeedbackTime = double.NegativeInfinity;
        }
    }
}
