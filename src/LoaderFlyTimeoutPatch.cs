/*
 * Harmony hooks on the grapple projectile's FlyState and ReturnState and on the Loader's FireHook
 * skill state limit how long a grapple flight and its skill can last on a lagging client. Install
 * looks up every reflected member first and throws if any is missing, then patches five methods;
 * every callback goes through the single static instance and its Guard wrapper. Each FlyState
 * entry is logged and refreshes the cached LoaderRuler flags. Each FlyState tick either pushes
 * vanilla's duration ahead or switches to ReturnState once the deadline passes. FireHook ticks
 * fill a per-state HookWatch until a latency-scaled timeout sends the skill back to Main.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using EntityStates;
using EntityStates.Loader;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace RoR2LatencyMod
{
    /// <summary>
    /// Stops the Loader grapple from getting stuck under latency.
    ///
    /// On the authority side, FlyState gets a deadline built from the hook's travel time
    /// (MaxTravelDistance over its forward speed), an own extra margin and a stuck-sync grace;
    /// a hook that is still airborne after it is sent to ReturnState. When LoaderRuler is
    /// installed, its "Fix Grapple Range" setting is read so its compensation is not stacked
    /// on top of ours. The owner also watches FireHook and falls back to Main when the hook is
    /// gone or stale past a latency-based timeout, and ReturnState speed can be scaled.
    /// </summary>
    public sealed class LoaderFlyTimeoutPatch : SkillPatch
    {
        /// <summary>
        /// Each setting is kept as a delegate rather than a value, so every tick reads the current
        /// config; Tag, PatchSide.Client, the enable check, the log and the latency estimator go to
        /// the base constructor.
        /// </summary>
        public LoaderFlyTimeoutPatch(Func<bool> isEnabled, Func<bool> provideRulerEquivalent,
            Func<float> flyTimeoutMarginSeconds, Func<float> flyTimeoutExtraMaxSeconds,
            Func<float> loaderHookFallbackMaxSeconds, Func<float> returnSpeedMultiplier,
            DiagLog diag = null, LatencyEstimator latency = null)
            : base(Tag, PatchSide.Client, isEnabled, diag, latency)
        {
            ProvideRulerEquivalent = provideRulerEquivalent;
            FlyTimeoutMarginSeconds = flyTimeoutMarginSeconds;
            FlyTimeoutExtraMaxSeconds = flyTimeoutExtraMaxSeconds;
            LoaderHookFallbackMaxSeconds = loaderHookFallbackMaxSeconds;
            ReturnSpeedMultiplier = returnSpeedMultiplier;
        }

        /// <summary>
        /// RulerEquivalentEnabled treats a null delegate as enabled.
        /// </summary>
        public Func<bool> ProvideRulerEquivalent { get; }
        /// <summary>
        /// EffectiveOwnExtraSeconds treats a null delegate as 0 and clamps negative values to 0.
        /// </summary>
        public Func<float> FlyTimeoutMarginSeconds { get; }
        /// <summary>
        /// Upper bound for the own margin; null falls back to
        /// PredictionMath.MaxFlyTimeoutExtraSeconds, and the bound can never go above that
        /// constant.
        /// </summary>
        public Func<float> FlyTimeoutExtraMaxSeconds { get; }
        /// <summary>
        /// Cap handed to PredictionMath.StuckTimeout for the FireHook fallback; null uses
        /// PredictionMath.MaxStuckTimeoutSeconds.
        /// </summary>
        public Func<float> LoaderHookFallbackMaxSeconds { get; }
        /// <summary>
        /// Passed through PredictionMath.BuffMultiplier, with null meaning 1; ScaleReturnSpeed only
        /// changes ReturnState when the result is above 1.
        /// </summary>
        public Func<float> ReturnSpeedMultiplier { get; }

        /// <summary>
        /// Prefix of every log line, and the name given to the base patch.
        /// </summary>
        private const string Tag = "LoaderFlyTimeout";

        /// <summary>LoaderRuler's plugin GUID.</summary>
        private const string LoaderRulerGuid = "dolso.loaderruler";
        /// <summary>Its config section and key for its grapple range fix.</summary>
        private const string LoaderRulerSection = "Fixes";
        private const string LoaderRulerKey = "Fix Grapple Range";
        /// <summary>Time of the last LoaderRuler config read; it is re-read at most every 0.5 s.</summary>
        private static double lastRulerCheckTime = double.NegativeInfinity;

        /// <summary>
        /// Set only after Install has found every member; the static Harmony callbacks have no
        /// instance of their own, so each reads this field and returns while it is null.
        /// </summary>
        private static LoaderFlyTimeoutPatch instance;
        /// <summary>
        /// Reflected handles filled by Install. Install throws before it sets instance if any of
        /// these is null, so the callbacks use them without further checks.
        /// </summary>
        private static Type flyStateType;
        private static MethodInfo flyOnEnter;
        private static MethodInfo flyFixedUpdateBehavior;
        private static MethodInfo fireHookFixedUpdate;
        private static MethodInfo fireHookOnExit;
        private static FieldInfo durationField;
        private static FieldInfo grappleField;
        private static FieldInfo hookInstanceField;
        private static FieldInfo outerField;
        private static PropertyInfo isAuthorityProperty;
        private static PropertyInfo fixedAgeProperty;
        private static Type returnStateType;
        private static FieldInfo returnSpeedField;
        private static FieldInfo returnAccelerationField;
        /// <summary>
        /// Cached LoaderRuler fix flag. It stays null until the first DetectLoaderRulerFix call,
        /// and only a true value counts in the deadline.
        /// </summary>
        private static bool? loaderRulerFixEnabled;
        /// <summary>True while LoaderRuler is installed.</summary>
        private static bool loaderRulerPresent;

        /// <summary>True while this patch is installed and running.</summary>
        public static bool RuntimeActive =>
            instance != null && instance.ShouldRun();

        /// <summary>
        /// Per-FlyState marker. Forced stops a second SetNextState being issued for the same
        /// flight.
        /// </summary>
        private sealed class FlightWatch
        {
            public bool Forced;
        }

        /// <summary>
        /// Per-FireHook bookkeeping, created on the state's first authority tick and removed in the
        /// OnExit postfix. All times are Time.time seconds.
        /// </summary>
        private sealed class HookWatch
        {
            public bool Started;
            /// <summary>
            /// Time of the first watched tick; the fallback timeout is measured from here.
            /// </summary>
            public double EnterTime;
            /// <summary>
            /// Reset when a new hook object appears or the hook's state changes; used for the grace
            /// check.
            /// </summary>
            public double StateEnterTime;
            /// <summary>
            /// Last time the key went from held to released; starts at EnterTime.
            /// </summary>
            public double ReleasedTime;
            /// <summary>
            /// The previous tick's key state. It starts as held, so a release on the first tick is
            /// recorded.
            /// </summary>
            public bool KeyHeld;
            /// <summary>
            /// SawHook and HookGone each flip only once, so the got-hook and destroyed messages log
            /// once per FireHook.
            /// </summary>
            public double HookSeenTime;
            public bool SawHook;
            public bool HookGone;
            /// <summary>
            /// Set when the fallback fires, so Main is requested only once.
            /// </summary>
            public bool Forced;
            // Diagnostic: which state the hook's own state machine is in, so a report shows
            // whether the hook lingered in flight or was already returning.
            public GameObject HookObject;
            /// <summary>
            /// Cached per hook object; HookStateName holds the last logged state name, with null
            /// meaning none yet.
            /// </summary>
            public EntityStateMachine HookMachine;
            public string HookStateName;
        }

        /// <summary>
        /// Weak keys let entries disappear with their states, so this table does not keep old
        /// states alive. GetOrCreateValue supplies a fresh entry on first use.
        /// </summary>
        private readonly ConditionalWeakTable<object, FlightWatch> flights =
            new ConditionalWeakTable<object, FlightWatch>();
        private readonly ConditionalWeakTable<EntityState, HookWatch> hooks =
            new ConditionalWeakTable<EntityState, HookWatch>();

        /// <summary>
        /// Reports false for the base class's remote-client requirement.
        /// </summary>
        protected override bool RequiresRemoteClient => false;

        /// <summary>
        /// Looks up every member before patching anything. A missing member throws with a full
        /// presence report and leaves instance unset, so nothing is half-installed.
        /// </summary>
        protected override void Install()
        {
            // Predicted EntityState types are nested in RoR2.Projectile.ProjectileGrappleController.
            flyStateType = AccessTools.TypeByName(
                "RoR2.Projectile.ProjectileGrappleController+FlyState");
            if (flyStateType == null)
            {
                throw new MissingMemberException(
                    "RoR2.Projectile.ProjectileGrappleController+FlyState not found");
            }

            flyOnEnter = AccessTools.Method(flyStateType, "OnEnter", Type.EmptyTypes);
            flyFixedUpdateBehavior = AccessTools.Method(flyStateType, "FixedUpdateBehavior", Type.EmptyTypes);
            durationField = AccessTools.Field(flyStateType, "duration");
            grappleField = AccessTools.Field(flyStateType, "grappleController");
            isAuthorityProperty = AccessTools.Property(flyStateType, "isAuthority");
            fixedAgeProperty = AccessTools.Property(flyStateType, "fixedAge");
            // ReturnState is looked up as a non-public type nested beside FlyState; the ?. keeps
            // it null if the declaring type is absent, and the check below then catches it.
            returnStateType = flyStateType.DeclaringType?
                .GetNestedType("ReturnState", BindingFlags.NonPublic);
            // outer is read from the base EntityState type, so the same handle works on any state
            // instance.
            outerField = AccessTools.Field(typeof(EntityState), "outer");
            fireHookFixedUpdate = AccessTools.Method(typeof(FireHook), "FixedUpdate", Type.EmptyTypes);
            fireHookOnExit = AccessTools.Method(typeof(FireHook), "OnExit", Type.EmptyTypes);
            hookInstanceField = AccessTools.Field(typeof(FireHook), "hookInstance");
            returnSpeedField = AccessTools.Field(returnStateType, "returnSpeed");
            returnAccelerationField = AccessTools.Field(returnStateType, "returnSpeedAcceleration");
            var returnOnEnter = AccessTools.Method(returnStateType, "OnEnter", Type.EmptyTypes);

            // Every handle is required. The exception lists whether each one was found.
            if (flyOnEnter == null || flyFixedUpdateBehavior == null || durationField == null
                || grappleField == null || isAuthorityProperty == null || fixedAgeProperty == null
                || returnStateType == null || outerField == null || fireHookFixedUpdate == null
                || fireHookOnExit == null || hookInstanceField == null
                || returnSpeedField == null || returnAccelerationField == null
                || returnOnEnter == null)
            {
                throw new MissingMemberException("FlyTimeout members missing: "
                    + $"FlyState.OnEnter={flyOnEnter != null}, "
                    + $"FixedUpdateBehavior={flyFixedUpdateBehavior != null}, "
                    + $"duration={durationField != null}, grappleController={grappleField != null}, "
                    + $"isAuthority={isAuthorityProperty != null}, fixedAge={fixedAgeProperty != null}, "
                    + $"ReturnState={returnStateType != null}, EntityState.outer={outerField != null}, "
                    + $"FireHook.FixedUpdate={fireHookFixedUpdate != null}, FireHook.OnExit={fireHookOnExit != null}, "
                    + $"FireHook.hookInstance={hookInstanceField != null}, "
                    + $"ReturnState.returnSpeed={returnSpeedField != null}, "
                    + $"ReturnState.returnSpeedAcceleration={returnAccelerationField != null}, "
                    + $"ReturnState.OnEnter={returnOnEnter != null}");
            }

            // instance is set before patching, so a callback that fires right after Patch already
            // finds it.
            instance = this;
            // The Harmony id is a fixed prefix plus the base patch's Name.
            var harmony = new Harmony("com.brirovel.ror2latency." + Name);
            // As a postfix, it logs the values the state holds once OnEnter has finished.
            harmony.Patch(flyOnEnter, postfix: new HarmonyMethod(typeof(LoaderFlyTimeoutPatch),
                nameof(OnEnterPostfix)));
            // A prefix, so EnforceDeadline acts before the vanilla FixedUpdateBehavior body runs
            // in the same tick.
            harmony.Patch(flyFixedUpdateBehavior, prefix: new HarmonyMethod(
                typeof(LoaderFlyTimeoutPatch), nameof(FixedUpdateBehaviorPrefix)));
            harmony.Patch(fireHookFixedUpdate, postfix: new HarmonyMethod(typeof(LoaderFlyTimeoutPatch),
                nameof(FireHookFixedUpdatePostfix)));
            harmony.Patch(fireHookOnExit, postfix: new HarmonyMethod(typeof(LoaderFlyTimeoutPatch),
                nameof(FireHookOnExitPostfix)));
            harmony.Patch(returnOnEnter, postfix: new HarmonyMethod(
                typeof(LoaderFlyTimeoutPatch), nameof(ReturnOnEnterPostfix)));
            Diag?.Info("LoaderFlyTimeout: installed (Ruler-equivalent FlyState deadline, "
                + "Ruler coexistence without double stacking, owner-side FireHook fallback, return speed).");
        }

        /// <summary>
        /// Runs after ReturnState.OnEnter and scales whatever return speed fields the state holds
        /// at that point.
        /// </summary>
        private static void ReturnOnEnterPostfix(EntityState __instance)
        {
            var self = instance;
            if (self == null || !self.ShouldRun())
            {
                return;
            }

            self.Guard(() => self.ScaleReturnSpeed(__instance));
        }

        /// <summary>
        /// Scales speed and acceleration by the same factor. For example, if BuffMultiplier yields
        /// 1.5 and the state has 100 m/s, it becomes 150 m/s, and acceleration is scaled the same
        /// way.
        /// </summary>
        private void ScaleReturnSpeed(EntityState state)
        {
            double multiplier = PredictionMath.BuffMultiplier(
                ReturnSpeedMultiplier != null ? ReturnSpeedMultiplier() : 1f);
            // Non-authority copies and factors of 1 or less are left alone. Because this runs only
            // from OnEnter, each ReturnState is scaled once.
            if (multiplier <= 1.0 || !(bool)isAuthorityProperty.GetValue(state))
            {
                return;
            }

            float baseSpeed = (float)returnSpeedField.GetValue(state);
            float baseAcceleration = (float)returnAccelerationField.GetValue(state);
            returnSpeedField.SetValue(state, (float)(baseSpeed * multiplier));
            returnAccelerationField.SetValue(state, (float)(baseAcceleration * multiplier));
            Diag?.Info(string.Format(
                "{0}: ReturnState speed x{1:F2} ({2:F0} -> {3:F0} m/s).",
                Tag, multiplier, baseSpeed, baseSpeed * multiplier));
        }

        /// <summary>
        /// Only instance is checked here; LogEnter checks ShouldRun itself inside Guard.
        /// </summary>
        private static void OnEnterPostfix(object __instance)
        {
            var self = instance;
            if (self == null)
            {
                return;
            }

            self.Guard(() => self.LogEnter(__instance));
        }

        /// <summary>
        /// Besides logging, this is the only caller of DetectLoaderRulerFix. Each FlyState entry
        /// therefore refreshes the cached LoaderRuler flags that every later deadline reads, at
        /// most once per 0.5 s.
        /// </summary>
        private void LogEnter(object state)
        {
            if (!ShouldRun())
            {
                return;
            }

            var grapple = grappleField.GetValue(state) as ProjectileGrappleController;
            if (grapple == null)
            {
                return; // machine entered Fly without a grapple; our prefix skips it too.
            }

            double baseDuration = BaseDurationSeconds(grapple);
            if (double.IsNaN(baseDuration))
            {
                return; // unknown flight parameters.
            }

            // Refreshed before the deadline below, so that deadline uses this poll's result.
            loaderRulerFixEnabled = DetectLoaderRulerFix();
            bool authority = (bool)isAuthorityProperty.GetValue(state);
            // predicted comes from ProjectileController.isPrediction and marks a client-predicted
            // hook copy.
            bool predicted = grapple.GetComponent<ProjectileController>()?.isPrediction == true;
            string hookName = grapple.gameObject != null ? grapple.gameObject.name : "<null>";
            double ownExtra = EffectiveOwnExtraSeconds();
            double oneWay = CurrentOneWayLatencySeconds();
            double deadline = CurrentFlyDeadlineSeconds(baseDuration);

            var hookSimple = grapple.GetComponent<ProjectileSimple>();
            var netTransform = grapple.GetComponent<ProjectileNetworkTransform>();
            // Interpolation delay is the transmit interval times the interpolation factor; 0.1 s
            // times 2 logs as 200 ms. It is NaN when the hook has no ProjectileNetworkTransform.
            double interpDelay = netTransform != null
                ? netTransform.positionTransmitInterval * netTransform.interpolationFactor
                : double.NaN;
            Diag?.Info($"{Tag}: FlyState enter '{hookName}' predicted={predicted} "
                + $"authority={authority} "
                + $"lifetime={hookSimple?.lifetime ?? float.NaN:F1}s "
                + $"base={baseDuration:F3}s ownExtra={ownExtra:F3}s deadline={deadline:F3}s "
                + $"stuckSyncGrace={PredictionMath.StuckSyncGraceSeconds(oneWay):F3}s "
                + $"rulerEquivalent={(RulerEquivalentEnabled() ? "on" : "off")} "
                + $"rulerPresent={loaderRulerPresent} "
                + $"rulerFix={(loaderRulerFixEnabled == true ? "on" : "off")} "
                + $"interp={(double.IsNaN(interpDelay) ? double.NaN : interpDelay * 1000.0):F0}ms "
                + $"U={(Latency != null && Latency.TryGetOneWayLatency(out double u) ? u * 1000.0 : 0.0):F0}ms "
                + $"{(authority ? "" : "(no authority: deadline inert)")}");
        }

        /// <summary>
        /// A void prefix never skips the vanilla body; it only adjusts the state first.
        /// </summary>
        private static void FixedUpdateBehaviorPrefix(object __instance)
        {
            var self = instance;
            if (self == null || !self.ShouldRun())
            {
                return;
            }

            self.Guard(() => self.EnforceDeadline(__instance));
        }

        /// <summary>Authority only. Once the hook's travel time plus own extra and grace has
        /// passed without the hook sticking, the flight is switched to ReturnState.</summary>
        private void EnforceDeadline(object state)
        {
            if (!(bool)isAuthorityProperty.GetValue(state))
            {
                return; // not the authority copy.
            }

            var grapple = grappleField.GetValue(state) as ProjectileGrappleController;
            if (grapple == null)
            {
                return;
            }

            // Only flights that are still airborne can time out.
            var grappleStick = grapple.GetComponent<ProjectileStickOnImpact>();
            // A grapple without ProjectileStickOnImpact counts as airborne.
            if (grappleStick != null && grappleStick.stuck)
            {
                return;
            }

            // NaN means there is no ProjectileSimple or the speed is not positive; such flights
            // are never forced.
            double baseDuration = BaseDurationSeconds(grapple);
            if (double.IsNaN(baseDuration))
            {
                return;
            }

            double ownExtra = EffectiveOwnExtraSeconds();
            double deadline = CurrentFlyDeadlineSeconds(baseDuration);

            // fixedAge is a float compared against a double deadline. If the deadline works out to
            // 1.0 s, ticks with age under 1.0 only push duration forward, and the first tick at
            // 1.0 or later forces the return.
            float age = (float)fixedAgeProperty.GetValue(state);
            if (age < deadline)
            {
                // Keep vanilla's duration just ahead of the age so its own
                // FixedUpdateBehavior transition does not fire before the deadline.
                float duration = (float)durationField.GetValue(state);
                // With age 0.60 and duration 0.50, duration becomes 0.65. A duration already above
                // age + 0.05 is left alone, so duration is only ever raised.
                float suppressed = age + 0.05f;
                if (duration < suppressed)
                {
                    durationField.SetValue(state, suppressed);
                }
                return;
            }

            // The flight entry is created only after the deadline has passed.
            var flight = flights.GetOrCreateValue(state);
            if (flight.Forced)
            {
                return;
            }

            // The return is forced only while the machine still runs this exact state, so a state
            // the machine has already left is never replaced.
            var machine = outerField.GetValue(state) as EntityStateMachine;
            if (machine == null || machine.state != state)
            {
                return;
            }

            // Forced is set before SetNextState, so a repeat tick on the same state does nothing
            // even before the machine moves on.
            flight.Forced = true;
            // ReturnState is known only by reflection, so it is built through Activator from its
            // parameterless constructor.
            machine.SetNextState((EntityState)Activator.CreateInstance(returnStateType));
            Diag?.Info($"{Tag}: FlyState deadline reached after {age:F3}s "
                + $"(base={baseDuration:F3}s ownExtra={ownExtra:F3}s deadline={deadline:F3}s "
                + $"stuckSyncGrace={PredictionMath.StuckSyncGraceSeconds(CurrentOneWayLatencySeconds()):F3}s "
                + $"rulerPresent={loaderRulerPresent} rulerFix={(loaderRulerFixEnabled == true ? "on" : "off")}, "
                + $"hook never stuck locally) -> ReturnState.");
        }

        /// <summary>Owner-side watch of FireHook: logs the hook's progress and falls back to
        /// Main when the hook is gone or stale past the timeout.</summary>
        private static void FireHookFixedUpdatePostfix(FireHook __instance)
        {
            var self = instance;
            if (self == null || !self.ShouldRun())
            {
                return;
            }

            self.Guard(() => self.WatchFireHook(__instance));
        }

        /// <summary>
        /// Each FireHook tick does three things. First it records hook and key changes. Then it
        /// stops if this FireHook is no longer the current, authoritative state. Finally it
        /// compares the elapsed time with the latency timeout and asks PredictionMath whether to
        /// fall back and why.
        /// </summary>
        private void WatchFireHook(FireHook state)
        {
            // Only the copy with effective authority over its body's network identity is watched.
            if (state.outer == null || !RoR2.Util.HasEffectiveAuthority(state.outer.networkIdentity))
            {
                return;
            }

            var watch = hooks.GetOrCreateValue(state);
            // On the first tick every clock starts now and the key is assumed held.
            if (!watch.Started)
            {
                watch.Started = true;
                watch.EnterTime = Time.time;
                watch.StateEnterTime = watch.EnterTime;
                watch.ReleasedTime = watch.EnterTime;
                watch.KeyHeld = true;
            }

            // The hook reference is read on every tick; the predicted-copy check below may clear
            // it.
            var hookObject = (GameObject)hookInstanceField.GetValue(state);
            // A predicted hook copy is treated as absent; only the replicated hook is watched.
            if (hookObject != null)
            {
                var hookController = hookObject.GetComponent<ProjectileController>();
                if (hookController != null && hookController.isPrediction)
                {
                    hookObject = null;
                }
            }
            if (hookObject != null)
            {
                if (!watch.SawHook)
                {
                    watch.SawHook = true;
                    watch.HookSeenTime = Time.time;
                    Diag?.Info($"{Tag}: FireHook got hookInstance after {watch.HookSeenTime - watch.EnterTime:F2}s "
                        + $"(U={(Latency != null && Latency.TryGetOneWayLatency(out double uNow) ? uNow * 1000.0 : 0.0):F0}ms).");
                }

                // Sample the hook's state machine; a new hook object restarts the state log.
                if (watch.HookObject != hookObject)
                {
                    watch.HookObject = hookObject;
                    watch.HookMachine = hookObject.GetComponent<EntityStateMachine>();
                    watch.HookStateName = null; // re-log the new hook's own state sequence
                    watch.StateEnterTime = Time.time; // fresh hook -> fresh state clock
                }

                // Only the state's type name is compared, so re-entering the same state type logs
                // nothing.
                string currentHookStateName = watch.HookMachine?.state?.GetType().Name;
                if (currentHookStateName != null && currentHookStateName != watch.HookStateName)
                {
                    Diag?.Info($"{Tag}: hook state {watch.HookStateName ?? "none"} -> {currentHookStateName} "
                        + $"after {Time.time - watch.EnterTime:F2}s from FireHook enter "
                        + $"({Time.time - watch.HookSeenTime:F2}s from hookInstance).");
                    watch.HookStateName = currentHookStateName;
                    watch.StateEnterTime = Time.time;
                }
            }
            else if (watch.SawHook && !watch.HookGone)
            {
                // The hook was seen before and is now null, or only a predicted copy is left.
                // HookGone stays set, so this logs once even if a hook shows up again.
                watch.HookGone = true;
                Diag?.Info($"{Tag}: hook destroyed after {Time.time - watch.EnterTime:F2}s from FireHook enter, "
                    + $"{Time.time - watch.HookSeenTime:F2}s after hookInstance.");
            }

            // The key is read on every tick that gets this far, so a release is timestamped even
            // when the tick returns early below.
            bool keyDown = state.IsKeyDownAuthority();
            // Only a held-to-released change updates ReleasedTime; pressing the key again does not
            // reset it.
            if (watch.KeyHeld && !keyDown)
            {
                watch.ReleasedTime = Time.time;
            }

            watch.KeyHeld = keyDown;
            // No fallback once it has been forced, when this FireHook is no longer the current
            // state, when a next state is already queued, or without authority.
            if (watch.Forced || state.outer == null || state.outer.state != state
                || state.outer.HasPendingState()
                || !RoR2.Util.HasEffectiveAuthority(state.outer.networkIdentity))
            {
                return;
            }

            // Fallback once FireHook has outlived a latency-based timeout.
            double elapsed = Time.time - watch.EnterTime;
            // The timeout comes from the timeout round-trip estimate, which is 0 when there is
            // none, with the configured maximum as its cap. Elapsed time runs from the first
            // watched tick, not from any hook change.
            double timeout = PredictionMath.StuckTimeout(TimeoutRttSeconds(),
                LoaderHookFallbackMaxSeconds != null ? LoaderHookFallbackMaxSeconds() : PredictionMath.MaxStuckTimeoutSeconds);
            if (elapsed < timeout)
            {
                return;
            }

            string hookState = watch.HookMachine?.state?.GetType().Name ?? "none";
            bool hookStuck = false;
            bool flyStillLive = false;
            // Stick status and the live-deadline check come only from a non-predicted hook; with
            // none, both stay false.
            if (hookObject != null)
            {
                var hookStick = hookObject.GetComponent<ProjectileStickOnImpact>();
                hookStuck = hookStick != null && hookStick.stuck;
                // Uses the hook's own state machine and the cached LoaderRuler flags, so this
                // check matches the deadline that EnforceDeadline applies.
                flyStillLive = FlyStillWithinDeadline(hookObject, watch.HookMachine);
            }

            // Give a pending stick or return its grace before falling back.
            double graceElapsed = Time.time - watch.StateEnterTime;
            // graceElapsed runs from the last hook or hook-state change, and releaseElapsed from
            // the last key release; PredictionMath uses both to decide whether to keep waiting.
            double releaseElapsed = Time.time - watch.ReleasedTime;
            if (PredictionMath.ReturnFallbackWithinGrace(hookObject != null, hookStuck, keyDown,
                    hookState, graceElapsed, releaseElapsed, timeout))
            {
                return;
            }

            // A null reason means no fallback is called for, so nothing is forced this tick and
            // the check repeats on the next tick.
            string reason = PredictionMath.HookFallbackReason(hookObject != null, watch.SawHook,
                watch.HookGone, hookStuck, keyDown, hookState, flyStillLive);
            if (reason == null)
            {
                return;
            }

            // Set first, so ticks before the state change do not request Main again.
            watch.Forced = true;

            // Sends this FireHook's state machine back to its main state.
            state.outer.SetNextStateToMain();
            Diag?.Warning($"{Tag}: owner fallback -> Main after {elapsed:F2}s (timeout {timeout:F2}s, "
                + $"reason={reason}, "
                + $"hookInstance={(hookObject != null ? "yes" : "no")}, hookState={hookState}, "
                + $"stuck={hookStuck}, "
                + $"keyDown={keyDown}, "
                + $"U={(Latency != null && Latency.TryGetOneWayLatency(out double uTimeout) ? uTimeout * 1000.0 : 0.0):F0}ms).");
        }

        /// <summary>True only if the hook's state machine is in FlyState and that flight has
        /// not reached its deadline yet.</summary>
        private bool FlyStillWithinDeadline(GameObject hook, EntityStateMachine hookMachine)
        {
            // The type must match exactly, so a subclass of FlyState does not count.
            var hookState = hookMachine != null ? hookMachine.state : null;
            if (hookState == null || hookState.GetType() != flyStateType)
            {
                return false;
            }

            var grapple = hook.GetComponent<ProjectileGrappleController>();
            double baseDuration = grapple != null ? BaseDurationSeconds(grapple) : double.NaN;
            if (double.IsNaN(baseDuration))
            {
                return false;
            }

            double deadline = CurrentFlyDeadlineSeconds(baseDuration);
            // The age is the hook's own FlyState fixedAge, compared with the same deadline formula
            // that EnforceDeadline uses.
            return (float)fixedAgeProperty.GetValue(hookState) < deadline;
        }

        /// <summary>
        /// All inputs are read on each call, so config or latency changes apply at once; only the
        /// LoaderRuler flags are cached between polls.
        /// </summary>
        private double CurrentFlyDeadlineSeconds(double baseDuration)
        {
            return PredictionMath.FlyDeadlineWithStuckGrace(
                baseDuration,
                EffectiveOwnExtraSeconds(),
                RulerEquivalentEnabled(),
                loaderRulerFixEnabled == true,
                loaderRulerPresent,
                CurrentOneWayLatencySeconds());
        }

        /// <summary>
        /// Zero when there is no estimator or no estimate yet, so the deadline is then computed as
        /// for zero latency.
        /// </summary>
        private double CurrentOneWayLatencySeconds() =>
            Latency != null && Latency.TryGetOneWayLatency(out double o) ? o : 0.0;

        /// <summary>
        /// Not wrapped in Guard. The entry is removed even while the patch is disabled, only the
        /// log depends on ShouldRun, and any failure is logged by exception type.
        /// </summary>
        private static void FireHookOnExitPostfix(FireHook __instance)
        {
            var self = instance;
            if (self == null)
            {
                return;
            }

            try
            {
                if (self.hooks.TryGetValue(__instance, out var watch))
                {
                    // The entry is removed right away rather than left until its weak key is
                    // collected.
                    self.hooks.Remove(__instance);
                    if (self.ShouldRun())
                    {
                        self.Diag?.Info($"{Tag}: FireHook exit after {Time.time - watch.EnterTime:F2}s "
                            + $"(hookSeen={watch.SawHook}, hookGone={watch.HookGone}, forced={watch.Forced}, "
                            + $"lastHookState={watch.HookStateName ?? "none"}).");
                    }
                }
            }
            catch (Exception e)
            {
                self.Diag?.Warning($"{Tag}: FireHook exit logging skipped ({e.GetType().Name}).");
            }
        }

        /// <summary>
        /// Reads LoaderRuler's BepInEx "Fix Grapple Range" setting through the Chainloader
        /// plugin catalog, without referencing its assembly. Cached; re-read at most every 0.5 s.
        /// </summary>
        private bool DetectLoaderRulerFix()
        {
            // Uses Time.time, so the 0.5 s window is measured in game time.
            double now = Time.time;
            // A cached value younger than 0.5 s is returned without reading the plugin catalog.
            // Calls at 10.0 and 10.3 read it once; a call at 10.6 reads it again.
            if (loaderRulerFixEnabled.HasValue && (now - lastRulerCheckTime) < 0.5)
            {
                return loaderRulerFixEnabled.Value;
            }

            lastRulerCheckTime = now;
            // previous and changedFrom keep the old flag, so a message is logged only on the first
            // poll or when the value flips.
            bool previous = loaderRulerFixEnabled == true;
            var changedFrom = loaderRulerFixEnabled;
            bool present = false;
            bool value = false;
            try
            {
                // The plugin counts as present whenever its GUID is in Chainloader.PluginInfos,
                // even if its Instance is null.
                if (Chainloader.PluginInfos.TryGetValue(LoaderRulerGuid, out var info))
                {
                    present = true;
                    if (info?.Instance != null)
                    {
                        var entry = info.Instance.Config?[LoaderRulerSection, LoaderRulerKey];
                        // A null entry counts as on, and a false or non-bool value counts as off;
                        // a lookup that throws ends in the catch as off.
                        value = entry == null || entry.BoxedValue is bool bv && bv;
                    }
                }
            }
            catch (Exception ex)
            {
                // Optional-dependency detection must not break the patch: assume its fix is
                // off for this poll.
                value = false;
                Diag?.Warning($"{Tag}: LoaderRuler detection failed ({ex.GetType().Name}: "
                    + $"{ex.Message}); assuming its fix is off.");
            }

            // Presence is stored on every poll, even when the flag is unchanged.
            loaderRulerPresent = present;
            // The first poll always logs; later polls log only when the fix flag flips.
            if (!changedFrom.HasValue || previous != value)
            {
                if (present)
                {
                    Diag?.Info($"{Tag}: LoaderRuler detected; 'Fix Grapple Range'={(value ? "on" : "off")}; "
                        + $"our ruler-equivalent compensation={(RulerEquivalentEnabled() ? "on" : "off")}, "
                        + (value
                            ? "the same deadline is enforced once (its +dt/2 is not stacked)."
                            : "its off state is respected: no doubling is added."));
                }
                else
                {
                    Diag?.Info($"{Tag}: LoaderRuler not detected; ruler-equivalent compensation="
                        + $"{(RulerEquivalentEnabled() ? "on" : "off")}, own extra={EffectiveOwnExtraSeconds():F3}s.");
                }
            }

            // The cache is overwritten every time, including with false after a failure, so calls
            // within the next 0.5 s reuse it.
            loaderRulerFixEnabled = value;
            return value;
        }

        /// <summary>
        /// A null delegate means enabled.
        /// </summary>
        private bool RulerEquivalentEnabled() =>
            ProvideRulerEquivalent == null || ProvideRulerEquivalent();

        /// <summary>
        /// Clamps the margin into the range 0 to min(max, MaxFlyTimeoutExtraSeconds). A margin of
        /// 0.3 with a max of 0.2 gives 0.2 when the constant is at least 0.2. A margin of -1 gives
        /// 0, and a negative max forces 0.
        /// </summary>
        private double EffectiveOwnExtraSeconds()
        {
            double rawMargin = FlyTimeoutMarginSeconds != null ? FlyTimeoutMarginSeconds() : 0.0;
            double rawMax = FlyTimeoutExtraMaxSeconds != null ? FlyTimeoutExtraMaxSeconds() : PredictionMath.MaxFlyTimeoutExtraSeconds;
            return Math.Min(Math.Max(0.0, rawMargin), Math.Min(Math.Max(0.0, rawMax), PredictionMath.MaxFlyTimeoutExtraSeconds));
        }

        /// <summary>
        /// Travel time is distance over forward speed, so 80 m at 160 m/s gives 0.5 s. The result
        /// is NaN without ProjectileSimple or with a speed of 0 or below, and every caller then
        /// skips.
        /// </summary>
        private static double BaseDurationSeconds(ProjectileGrappleController grapple)
        {
            var simple = grapple.GetComponent<ProjectileSimple>();
            if (simple == null || simple.desiredForwardSpeed <= 0f)
            {
                return double.NaN;
            }

            return grapple.maxTravelDistance / simple.desiredForwardSpeed;
        }

        /// <summary>
        /// Zero without an estimator or an estimate, so StuckTimeout then gets a round trip of
        /// zero.
        /// </summary>
        private double TimeoutRttSeconds() =>
            Latency != null && Latency.TryGetTimeoutRoundTrip(out double r) ? r : 0.0;
    }
}
