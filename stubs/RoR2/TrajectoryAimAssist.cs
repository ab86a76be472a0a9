// Stand-in for RoR2's trajectory aim assist: its console variables and the assist a skill applies
// to its aim ray before firing. The stand-in's own assist leaves the ray as it is.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public static class TrajectoryAimAssist
    {
        public static readonly BoolConVar aimTrajectoryAssistEnabled = new BoolConVar(true);
        public static readonly FloatConVar aimTrajectoryAssistMinProjectileSpeed = new FloatConVar(20f);
        public static readonly FloatConVar aimTrajectoryAssistProjectileDistanceScale = new FloatConVar(1f);
        public static readonly FloatConVar aimTrajectoryAssistMaxChangeThreshold = new FloatConVar(0.9f);

        public static bool ShouldUseTrajectoryAimAssist(GameObject owner) => aimTrajectoryAssistEnabled.value && owner;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ApplyTrajectoryAimAssist(ref Ray ray, GameObject projectilePrefab, GameObject owner, float radiusMultiplier)
        {
            if (!ShouldUseTrajectoryAimAssist(owner))
            {
                return;
            }
        }
    }
}
