/*
 * Lets the local Loader's grapple hooks be client-predicted by turning on allowPrediction on their
 * catalog prefabs at the first hook shot, then keeps the resulting predicted clones as visuals
 * only. Harmony callbacks, installed together or not at all, share one static instance. The
 * FireProjectileClient prefix resolves and captures the prefabs and flips the flag.
 * ProjectileController.Start records each predicted hook clone in a pending list, and the grapple
 * assignment prefix keeps clones off the body's state machine. Pending clones are handed to
 * PredictionMath for a drop decision when a matching authoritative hook arrives, when the owner's
 * FireHook exits, and on their own grapple FixedUpdate; Run.Awake restores the flags and clears
 * the cache and list.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2LatencyMod
{
    /// <summary>
    /// Client-side SkillPatch; every static Harmony callback below reaches this object through the
    /// static instance field and returns early while that field is null.
    /// </summary>
    public sealed class LoaderHookPredictionPatch : SkillPatch
    {
        // Keyed by ProjectileCatalog name; runtime catalog indexes are resolved at FireProjectileClient.
        private static readonly string[] HookPrefabNames = { "LoaderHook", "LoaderYankHook" };

        /// <summary>
        /// Per-variant state for one hook prefab. Captured means Capture has already run for it;
        /// Unsupported marks a prefab whose flag is never written; OriginalAllowPrediction holds
        /// the flag as read at capture so it can be written back; CatalogIndex stays -1 until
        /// resolved and is how spawned controllers are matched.
        /// </summary>
        private sealed class HookPrefab
        {
            public string Name;
            public GameObject Prefab;
            public ProjectileController Controller;
            public bool Captured;
            public bool Unsupported;
            public bool OriginalAllowPrediction;
            public int CatalogIndex = -1;
        }

        /// <summary>
        /// One predicted hook clone awaiting a drop decision: Owner is what FireHook exit matches,
        /// PredictionId is what an authoritative arrival matches, and CreatedTime (Time.time at
        /// Start) gives its age.
        /// </summary>
        private sealed class PendingPrediction
        {
            public ProjectileController Controller;
            public GameObject Owner;
            public ushort PredictionId;
            public float CreatedTime;
            public string Name;
        }

        /// <summary>
        /// Set in Install before any patch is applied, so the static callbacks find it as soon as
        /// they are live.
        /// </summary>
        private static LoaderHookPredictionPatch instance;
        /// <summary>
        /// Optional; when null, FeedbackCapSeconds falls back to
        /// PredictionMath.MaxStuckTimeoutSeconds.
        /// </summary>
        private readonly Func<float> feedbackFallbackMaxSeconds;

        /// <summary>
        /// Null means not yet resolved from the catalog; Run.Awake resets it so the first hook shot
        /// of each run resolves it again.
        /// </summary>
        private List<HookPrefab> hookPrefabs;
        /// <summary>
        /// Predicted clones not yet dropped; the FixedUpdate and FireHook exit callbacks skip all
        /// work while it is empty.
        /// </summary>
        private readonly List<PendingPrediction> pending = new List<PendingPrediction>();

        public LoaderHookPredictionPatch(Func<bool> isEnabled, DiagLog diag = null, LatencyEstimator latency = null,
            Func<float> feedbackFallbackMaxSeconds = null)
            : base("LoaderHookPrediction", PatchSide.Client, isEnabled, diag, latency)
        {
            this.feedbackFallbackMaxSeconds = feedbackFallbackMaxSeconds;
        }

        /// <summary>
        /// Looks up all eight target methods and throws, naming which were found, before patching
        /// any of them, so a missing member leaves the game fully unpatched rather than half
        /// patched.
        /// </summary>
        protected override void Install()
        {
            var projectileManagerType = AccessTools.TypeByName("RoR2.Projectile.ProjectileManager");
            if (projectileManagerType == null)
            {
                throw new MissingMemberException("RoR2.Projectile.ProjectileManager not found");
            }

            var fireClient = AccessTools.Method(projectileManagerType, "FireProjectileClient",
                new[] { typeof(FireProjectileInfo), typeof(NetworkClient), typeof(double) });
            var clientReceived = AccessTools.Method(projectileManagerType, "OnClientProjectileReceived",
                new[] { typeof(ProjectileController) });
            var fireHookOnEnter = AccessTools.Method(typeof(EntityStates.Loader.FireHook), "OnEnter");
            var runAwake = AccessTools.Method(typeof(Run), "Awake");
            var grappleType = AccessTools.TypeByName("RoR2.Projectile.ProjectileGrappleController");
            // With no grapple type, both grapple methods stay null and surface in the combined
            // check below instead of being looked up on a null type.
            var assignHookReference = grappleType == null
                ? null
                : AccessTools.Method(grappleType, "AssignHookReferenceToBodyStateMachine");
            var grappleFixedUpdate = grappleType == null ? null : AccessTools.Method(grappleType, "FixedUpdate");
            // Tracks each predicted hook clone once its ProjectileController has started.
            var hookCloneStart = AccessTools.Method(typeof(ProjectileController), "Start");
            // Drop already-created predicted visuals the moment the hook body tears the rope down.
            var fireHookOnExit = AccessTools.Method(typeof(EntityStates.Loader.FireHook), "OnExit");
            if (fireClient == null || clientReceived == null || fireHookOnEnter == null || runAwake == null ||
                assignHookReference == null || grappleFixedUpdate == null || hookCloneStart == null || fireHookOnExit == null)
            {
                throw new MissingMemberException(
                    "LoaderHookPrediction members missing: " +
                    $"FireProjectileClient={fireClient != null}, OnClientProjectileReceived={clientReceived != null}, " +
                    $"FireHook.OnEnter={fireHookOnEnter != null}, Run.Awake={runAwake != null}, " +
                    $"AssignHookReferenceToBodyStateMachine={assignHookReference != null}, " +
                    $"ProjectileGrappleController.FixedUpdate={grappleFixedUpdate != null}, " +
                    $"ProjectileController.Start={hookCloneStart != null}, " +
                    $"FireHook.OnExit={fireHookOnExit != null}");
            }

            instance = this;
            var harmony = new Harmony("com.brirovel.ror2latency." + Name);
            harmony.Patch(fireClient,
                prefix: new HarmonyMethod(typeof(LoaderHookPredictionPatch), nameof(FireProjectileClientPrefix)));
            harmony.Patch(clientReceived,
                postfix: new HarmonyMethod(typeof(LoaderHookPredictionPatch), nameof(OnClientProjectileReceivedPostfix)));
            harmony.Patch(fireHookOnEnter,
                postfix: new HarmonyMethod(typeof(LoaderHookPredictionPatch), nameof(FireHookOnEnterPostfix)));
            harmony.Patch(runAwake,
                prefix: new HarmonyMethod(typeof(LoaderHookPredictionPatch), nameof(RunAwakePrefix)));
            harmony.Patch(assignHookReference,
                prefix: new HarmonyMethod(typeof(LoaderHookPredictionPatch), nameof(SkipPredictedHookAssignmentPrefix)));
            harmony.Patch(hookCloneStart,
                postfix: new HarmonyMethod(typeof(LoaderHookPredictionPatch), nameof(TrackPredictedHookPostfix)));
            harmony.Patch(grappleFixedUpdate,
                postfix: new HarmonyMethod(typeof(LoaderHookPredictionPatch), nameof(DropExpiredPredictedHookPostfix)));
            harmony.Patch(fireHookOnExit,
                postfix: new HarmonyMethod(typeof(LoaderHookPredictionPatch), nameof(DropPredictedHookOnFireHookExitPostfix)));
            Diag?.Info("LoaderHookPrediction: installed; allowPrediction is enabled on the first client shot " +
                "(before ProjectileManager reads it) and restored at every Run.Awake so a later host run stays " +
                "vanilla. Predicted hooks are visual-only (hookInstance/rope untouched) and are dropped on handoff, " +
                "on FireHook exit, or at max(2 x RTT, 0.5 s) capped by FeedbackFallbackMaxSeconds.");
        }

        // Fresh run: restore the mutated flags, forget the cached prefabs so they are re-resolved,
        // and drop orphaned predictions.
        private static void RunAwakePrefix(object __instance)
        {
            var self = instance;
            if (self == null)
            {
                return;
            }

            // Restore must come before the cache is nulled: RestoreOriginalIfNeeded finds the
            // mutated prefab controllers only through hookPrefabs, and once it is null the flags
            // left on the shared prefabs could no longer be written back.
            self.RestoreOriginalIfNeeded();
            self.hookPrefabs = null;
            // Entries from the previous run are forgotten here without Destroy being called on
            // them.
            self.pending.Clear();
        }

        // Runs before ProjectileManager reads the fired prefab's prediction flag.
        private static void FireProjectileClientPrefix(FireProjectileInfo fireProjectileInfo)
        {
            var self = instance;
            if (self == null)
            {
                return;
            }

            var firedPrefab = fireProjectileInfo.projectilePrefab;
            if (firedPrefab == null)
            {
                return;
            }

            // Turning the switch off takes effect at the next shot of any projectile: the flags
            // are put back before the fired prefab is even inspected.
            if (!self.ShouldRun())
            {
                self.RestoreOriginalIfNeeded();
                return;
            }

            // With the cache filled, only resolved hook prefabs pass; before that, only prefabs
            // carrying a ProjectileGrappleController pass, so the catalog lookup in Apply is tried
            // for grapple shots and not for every projectile.
            if (self.hookPrefabs != null)
            {
                if (self.FindHookPrefab(firedPrefab) == null)
                {
                    return;
                }
            }
            else if (firedPrefab.GetComponent<ProjectileGrappleController>() == null)
            {
                return;
            }

            self.Guard(() => self.Apply(firedPrefab));
        }

        private void Apply(GameObject firedPrefab)
        {
            if (!ShouldRun())
            {
                RestoreOriginalIfNeeded();
                return;
            }

            if (hookPrefabs == null)
            {
                ResolveHookPrefabs();
            }

            // A grapple prefab matching neither resolved entry returns here with its flag
            // untouched.
            var entry = FindHookPrefab(firedPrefab);
            if (entry == null)
            {
                return;
            }

            // Capture runs once per entry; an Unsupported result holds until Run.Awake discards
            // the cache.
            if (!entry.Captured)
            {
                Capture(entry);
            }

            if (entry.Unsupported || entry.Controller == null)
            {
                return;
            }

            // Written only while false, so the info line is logged once per change and not on
            // every shot.
            if (!entry.Controller.allowPrediction)
            {
                // Enabled on the prefab; restored at run start or when the switch is turned off.
                entry.Controller.allowPrediction = true;
                Diag?.Info($"LoaderHookPrediction: allowPrediction=true on '{entry.Name}' " +
                    $"(was {entry.OriginalAllowPrediction}); predicted hook enabled.");
            }
        }

        /// <summary>
        /// Looks up each name in ProjectileCatalog and keeps only those with a prefab. If neither
        /// resolves, Trip is called and hookPrefabs stays null, so a later grapple shot reaches
        /// this method again.
        /// </summary>
        private void ResolveHookPrefabs()
        {
            var resolved = new List<HookPrefab>(HookPrefabNames.Length);
            foreach (var name in HookPrefabNames)
            {
                var index = ProjectileCatalog.FindProjectileIndex(name);
                // A negative index means the name is unknown, and GetProjectilePrefab is then not
                // called.
                var prefab = index >= 0 ? ProjectileCatalog.GetProjectilePrefab(index) : null;
                if (prefab == null)
                {
                    Diag?.Warning($"LoaderHookPrediction: ProjectileCatalog has no projectile named '{name}' " +
                        $"(index={index}); that variant stays vanilla.");
                    continue;
                }

                resolved.Add(new HookPrefab { Name = name, Prefab = prefab, CatalogIndex = index });
            }

            if (resolved.Count == 0)
            {
                Trip("ProjectileCatalog has neither 'LoaderHook' nor 'LoaderYankHook'; cannot enable Loader " +
                    "hook prediction, staying vanilla.");
                return;
            }

            hookPrefabs = resolved;
            var summary = new List<string>(resolved.Count);
            foreach (var entry in resolved)
            {
                summary.Add($"{entry.Name}@{entry.CatalogIndex}");
            }

            Diag?.Info("LoaderHookPrediction: resolved hook prefabs: " + string.Join(", ", summary) + ".");
        }

        /// <summary>
        /// Matches by prefab identity, for the firing path where only the prefab is at hand;
        /// returns null before resolution.
        /// </summary>
        private HookPrefab FindHookPrefab(GameObject prefab)
        {
            var list = hookPrefabs;
            if (list == null || prefab == null)
            {
                return null;
            }

            foreach (var entry in list)
            {
                if (entry.Prefab == prefab)
                {
                    return entry;
                }
            }

            return null;
        }

        /// <summary>
        /// Matches by catalog index, for spawned controllers identified through their catalogIndex
        /// field; returns null before resolution.
        /// </summary>
        private HookPrefab FindHookPrefab(int catalogIndex)
        {
            var list = hookPrefabs;
            if (list == null)
            {
                return null;
            }

            foreach (var entry in list)
            {
                if (entry.CatalogIndex == catalogIndex)
                {
                    return entry;
                }
            }

            return null;
        }

        /// <summary>
        /// Marks the entry captured first, so a prefab failing a check is not examined again. A
        /// prefab needs a ProjectileController, a NetworkIdentity, and localPlayerAuthority on that
        /// identity; only then is the original flag recorded, and RestoreOriginalIfNeeded skips
        /// every entry that failed.
        /// </summary>
        private void Capture(HookPrefab entry)
        {
            entry.Captured = true;
            entry.Controller = entry.Prefab.GetComponent<ProjectileController>();
            if (entry.Controller == null)
            {
                entry.Unsupported = true;
                Diag?.Warning($"LoaderHookPrediction: prefab '{entry.Name}' has no ProjectileController; staying vanilla.");
                return;
            }

            var identity = entry.Prefab.GetComponent<NetworkIdentity>();
            if (identity == null)
            {
                entry.Unsupported = true;
                Diag?.Warning($"LoaderHookPrediction: prefab '{entry.Name}' has no NetworkIdentity; staying vanilla.");
                return;
            }

            if (!identity.localPlayerAuthority)
            {
                entry.Unsupported = true;
                Diag?.Warning($"LoaderHookPrediction: prefab '{entry.Name}' has NetworkIdentity." +
                    "localPlayerAuthority=false; vanilla prediction handoff is impossible, staying vanilla for " +
                    "this variant.");
                return;
            }

            // Recorded before Apply writes the flag; this is the value RestoreOriginalIfNeeded
            // writes back.
            entry.OriginalAllowPrediction = entry.Controller.allowPrediction;
            Diag?.Info($"LoaderHookPrediction: prefab '{entry.Name}' is prediction-capable " +
                $"(localPlayerAuthority=true, original allowPrediction={entry.OriginalAllowPrediction}).");
        }

        /// <summary>
        /// Called on Run.Awake and whenever ShouldRun is false at a shot; does nothing before
        /// resolution.
        /// </summary>
        private void RestoreOriginalIfNeeded()
        {
            var list = hookPrefabs;
            if (list == null)
            {
                return;
            }

            foreach (var entry in list)
            {
                // Each entry has its own try, so a failure on one variant still lets the other be
                // restored.
                try
                {
                    // Only captured, supported entries whose flag differs from the recorded
                    // original are written.
                    if (!entry.Captured || entry.Unsupported || entry.Controller == null ||
                        entry.Controller.allowPrediction == entry.OriginalAllowPrediction)
                    {
                        continue;
                    }

                    entry.Controller.allowPrediction = entry.OriginalAllowPrediction;
                    Diag?.Info($"LoaderHookPrediction: restored allowPrediction={entry.OriginalAllowPrediction} on " +
                        $"'{entry.Name}' (run start, switch off, or trip); the next shot follows vanilla.");
                }
                catch (Exception ex)
                {
                    Diag?.Warning($"LoaderHookPrediction: restore failed on '{entry.Name}': {ex.Message}");
                }
            }
        }

        // An authoritative hook with a prediction id has arrived: log the handoff and drop the matching
        // predicted visual.
        private static void OnClientProjectileReceivedPostfix(ProjectileController projectile)
        {
            var self = instance;
            if (self == null || projectile == null || self.hookPrefabs == null)
            {
                return;
            }

            // Only hooks of a resolved variant, with a nonzero predictionId and hasAuthority,
            // continue; a predictionId of 0 is skipped.
            var entry = self.FindHookPrefab(projectile.catalogIndex);
            if (entry == null || projectile.predictionId == 0 || !projectile.hasAuthority)
            {
                return;
            }

            self.Guard(() => self.LogHandoff(projectile, entry));
            // Unlike LogHandoff, dropping does not check ShouldRun, so clones made before the
            // switch was turned off are still passed on for dropping at handoff.
            self.Guard(() => self.DropPendingOnHandoff(projectile));
        }

        private void LogHandoff(ProjectileController projectile, HookPrefab entry)
        {
            if (!ShouldRun())
            {
                return;
            }

            Diag?.Throttled("loader-hook-handoff." + entry.Name,
                $"LoaderHookPrediction: '{entry.Name}' handoff predictionId={projectile.predictionId} " +
                $"isPrediction={projectile.isPrediction} ghostHandedOff={projectile.ghost != null}.");
        }

        // Diagnostic only: logs which prefab the locally owned FireHook fires and its current prediction flag.
        private static void FireHookOnEnterPostfix(EntityStates.Loader.FireHook __instance)
        {
            var self = instance;
            if (self == null || !self.ShouldRun() || __instance == null || __instance.outer == null)
            {
                return;
            }

            // Only the FireHook of a body this client has effective authority over is logged.
            if (!Util.HasEffectiveAuthority(__instance.outer.networkIdentity))
            {
                return;
            }

            // Errors while building the log line are caught here and reported by exception type
            // name only.
            try
            {
                var prefab = __instance.projectilePrefab;
                var entry = self.FindHookPrefab(prefab);
                // False both when the prefab is not a resolved hook and when its entry was never
                // captured.
                var allowFlag = entry?.Controller != null && entry.Controller.allowPrediction;
                self.Diag?.Info("LoaderHookPrediction: FireHook enter prefab='" + (prefab != null ? prefab.name : "<null>") + "' " +
                    $"ours={(entry != null ? "yes" : "no")} allowPrediction={allowFlag} " +
                    $"original={(entry != null ? entry.OriginalAllowPrediction.ToString() : "?")}.");
            }
            catch (Exception ex)
            {
                self.Diag?.Warning($"LoaderHookPrediction: FireHook enter logging skipped ({ex.GetType().Name}).");
            }
        }

        // A predicted clone skips the body state machine hook assignment, so the rope stays on the
        // authoritative hook.
        private static bool SkipPredictedHookAssignmentPrefix(ProjectileGrappleController __instance)
        {
            if (__instance == null)
            {
                return true;
            }

            var controller = __instance.GetComponent<ProjectileController>();
            // Harmony runs the original only when a prefix returns true, so the assignment goes
            // ahead for authoritative hooks and objects without a ProjectileController, and is
            // skipped only for a prediction clone.
            return controller == null || !controller.isPrediction;
        }

        private static void TrackPredictedHookPostfix(ProjectileController __instance)
        {
            var self = instance;
            // Start runs for every projectile, so this filter admits only predicted clones with a
            // nonzero id whose catalog index belongs to a resolved hook.
            if (self == null || __instance == null || !__instance.isPrediction || __instance.predictionId == 0 || self.hookPrefabs == null)
            {
                return;
            }

            var entry = self.FindHookPrefab(__instance.catalogIndex);
            if (entry == null)
            {
                return;
            }

            self.Guard(() => self.Track(__instance, entry));
        }

        /// <summary>
        /// CreatedTime uses Time.time, the same clock DropAt measures age with.
        /// </summary>
        private void Track(ProjectileController controller, HookPrefab entry)
        {
            pending.Add(new PendingPrediction
            {
                Controller = controller,
                Owner = controller.owner,
                PredictionId = controller.predictionId,
                CreatedTime = Time.time,
                Name = entry.Name,
            });
            Diag?.Info($"LoaderHookPrediction: predicted '{entry.Name}' visual spawned predictionId={controller.predictionId}; " +
                "hookInstance/rope untouched, waiting for handoff/exit/timeout.");
        }

        // Each FixedUpdate of a predicted hook checks whether its visual has outlived the timeout.
        private static void DropExpiredPredictedHookPostfix(ProjectileGrappleController __instance)
        {
            var self = instance;
            if (self == null || __instance == null || self.pending.Count == 0)
            {
                return;
            }

            var controller = __instance.GetComponent<ProjectileController>();
            if (controller == null || !controller.isPrediction)
            {
                return;
            }

            // Neither handoff nor exit is claimed, so the decision rests on age, round trip and
            // cap; an entry kept now is checked again on the next FixedUpdate.
            self.Guard(() => self.DropPending(controller, handedOff: false, fireHookExited: false));
        }

        // When FireHook exits, drop every pending prediction owned by that body.
        private static void DropPredictedHookOnFireHookExitPostfix(EntityStates.Loader.FireHook __instance)
        {
            var self = instance;
            if (self == null || __instance == null || self.pending.Count == 0)
            {
                return;
            }

            self.Guard(() => self.DropPendingOwnedBy(__instance.outer != null ? __instance.outer.gameObject : null));
        }

        /// <summary>
        /// Matches by prediction id alone, scanning from the newest entry and handling only the
        /// first match; with ids [3, 5, 5] pending, an arrival with id 5 reaches the last 5.
        /// </summary>
        private void DropPendingOnHandoff(ProjectileController authorityProjectile)
        {
            for (var i = pending.Count - 1; i >= 0; i--)
            {
                if (pending[i].PredictionId == authorityProjectile.predictionId)
                {
                    DropAt(i, handedOff: true, fireHookExited: false);
                    return;
                }
            }
        }

        /// <summary>
        /// Matches the exact controller instance, newest first, and handles at most one entry.
        /// </summary>
        private void DropPending(ProjectileController controller, bool handedOff, bool fireHookExited)
        {
            for (var i = pending.Count - 1; i >= 0; i--)
            {
                if (ReferenceEquals(pending[i].Controller, controller))
                {
                    DropAt(i, handedOff, fireHookExited);
                    return;
                }
            }
        }

        /// <summary>
        /// Walks backwards so RemoveAt inside DropAt does not shift entries not yet visited; every
        /// entry of that owner is passed to DropAt with fireHookExited set.
        /// </summary>
        private void DropPendingOwnedBy(GameObject owner)
        {
            for (var i = pending.Count - 1; i >= 0; i--)
            {
                if (ReferenceEquals(pending[i].Owner, owner))
                {
                    DropAt(i, handedOff: false, fireHookExited: true);
                }
            }
        }

        /// <summary>
        /// Asks PredictionMath.PredictedHookDrop for a reason from the handoff and exit flags,
        /// whether the clone is already gone, its age, the current round trip and the cap; a clone
        /// created at Time.time 10.0 and checked at 10.8 is passed an age of 0.8 s.
        /// </summary>
        private void DropAt(int index, bool handedOff, bool fireHookExited)
        {
            var candidate = pending[index];
            // Unity's overloaded == reports destroyed objects as null, so a clone the game already
            // removed is detected here.
            var destroyed = candidate.Controller == null || candidate.Controller.gameObject == null;
            var reason = PredictionMath.PredictedHookDrop(handedOff, fireHookExited, destroyed,
                Time.time - candidate.CreatedTime, CurrentRoundTripSeconds(), FeedbackCapSeconds());
            // An already destroyed clone leaves the list whatever the reason, with no Destroy
            // call.
            if (destroyed)
            {
                pending.RemoveAt(index);
                return;
            }

            // With no reason the entry stays pending for a later check.
            if (reason == PredictedHookDropReason.None)
            {
                return;
            }

            pending.RemoveAt(index);
            // Read before Destroy, while the controller is still intact.
            var ghostAlreadyTransferred = candidate.Controller.ghost == null;
            UnityEngine.Object.Destroy(candidate.Controller.gameObject);
            Diag?.Info($"LoaderHookPrediction: dropped predicted '{candidate.Name}' visual ({reason}) after " +
                $"{Time.time - candidate.CreatedTime:F2}s predictionId={candidate.PredictionId} " +
                $"ghostAlreadyTransferred={ghostAlreadyTransferred}.");
        }

        /// <summary>
        /// Returns 0 when there is no estimator or it yields no round-trip value.
        /// </summary>
        private double CurrentRoundTripSeconds()
        {
            return Latency != null && Latency.TryGetTimeoutRoundTrip(out double roundTrip) ? roundTrip : 0;
        }

        /// <summary>
        /// The delegate is read on each call, so a changed setting applies to the next drop check.
        /// </summary>
        private double FeedbackCapSeconds()
        {
            return feedbackFallbackMaxSeconds != null ? feedbackFallbackMaxSeconds() : PredictionMath.MaxStuckTimeoutSeconds;
        }
    }
}
