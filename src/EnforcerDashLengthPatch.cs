using System;
using System.Reflection;
using HarmonyLib;
using EntityStates.Enforcer;
using RoR2;
using UnityEngine.Networking;

namespace RoR2LatencyMod
{
    // Local-player-only Enforcer dash-length multiplier. Hooks the base state that prepares the
    // dash state and scales its duration.
    //
    // Hard guard (never scale anyone else): we only act on the owner. When the modified prep
    // state belongs to a NetworkIdentity that does not have effective authority (a remote player or
    // an NPC the local client observes), this is a pure no-op.
    public sealed class EnforcerDashLengthPatch : SkillPatch
    {
        const string Tag = "EnforcerDashLength";

        /// <summary>
        /// Static because Harmony postfixes are static. The postfix reads whichever instance
        /// installed last.
        /// </summary>
        static EnforcerDashLengthPatch instance;

        public EnforcerDashLengthPatch(
            Func<float> lengthMultiplier,
            DiagLog diag = null)
            : base("EnforcerDashLength", PatchSide.Client, () => true, diag)
        {
            LengthMultiplier = lengthMultiplier;
        }

        public Func<float> LengthMultiplier { get; }

        protected override bool RequiresRemoteClient => false;

        protected override void Install()
        {
            MethodInfo target = AccessTools.Method(
                typeof(BaseShieldDashPrepCharge), "ModifyNextState",
                new[] { typeof(EntityStates.EntityState) });
            if (target == null)
                throw new MissingMemberException($"{nameof(BaseShieldDashPrepCharge)}.ModifyNextState not found");

            // Set before patching, so the postfix finds the instance as soon as it can fire.
            instance = this;
            var harmony = new Harmony("com.brirovel.ror2latency." + Name);
            harmony.Patch(target, postfix: new HarmonyMethod(
                typeof(EnforcerDashLengthPatch), nameof(ModifyNextStatePostfix)));
            Diag?.Info($"{Tag}: installed (owner-side dash duration multiplier).");
        }

        /// <summary>
        /// Runs after the game's ModifyNextState, so it scales whatever override the game already
        /// put on the dash state.
        /// </summary>
        static void ModifyNextStatePostfix(EntityStates.EntityState __instance, EntityStates.EntityState nextState)
        {
            EnforcerDashLengthPatch self = instance;
            if (self == null || !self.ShouldRun()) return;

            // Only dash states are affected; every other state transition passes through.
            if (!(nextState is IShieldDashSpeedAndDuration dash)) return;

            self.Guard(() => self.Scale(__instance, dash));
        }

        void Scale(EntityStates.EntityState prep, IShieldDashSpeedAndDuration dash)
        {
            // Any k at or below 1 is treated as neutral and skipped. This patch only lengthens a
            // dash and never shortens one.
            double k = PredictionMath.BuffMultiplier(LengthMultiplier != null ? LengthMultiplier() : 1f);
            NetworkIdentity nid = prep.outer != null ? prep.outer.networkIdentity : null;
            // No-op when neutral, when there is no identity, or when authority is not ours.
            if (k <= 1.0 || nid == null || !Util.HasEffectiveAuthority(nid))
            {
                return;
            }

            // inOverrideDurationFromAuthority is the dash-specific authority duration override.
            float before = dash.inOverrideDurationFromAuthority;
            // Example: a 0.50 s override with k = 1.5 becomes 0.75 s. An override of 0 stays 0.
            dash.inOverrideDurationFromAuthority = (float)(before * k);
            Diag?.Info($"{Tag}: dash duration x{k:F2} ({before:F2}s -> {dash.inOverrideDurationFromAuthority:F2}s).");
        }
    }
}
