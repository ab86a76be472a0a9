// Stand-in for the Loader's skill states (EntityStates.Loader): FireHook fires the grapple hook
// (through trajectory aim assist and the projectile manager) and ends once its hook is gone; the
// fist charge requests its crosshair; the charged swing launches the body and raises a global event
// for each hit; GroundSlam detonates a blast once the body is grounded.
using System;
using System.Runtime.CompilerServices;
using RoR2;
using RoR2.Projectile;
using RoR2.UI;
using UnityEngine;

namespace EntityStates.Loader
{
    public class FireHook : BaseSkillState
    {
        public GameObject projectilePrefab;
        public GameObject hookInstance;

        private bool hadHook;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            if (!isAuthority || !projectilePrefab)
            {
                return;
            }

            Ray aimRay = GetAimRay();
            TrajectoryAimAssist.ApplyTrajectoryAimAssist(ref aimRay, projectilePrefab, gameObject, 1f);
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = projectilePrefab,
                position = aimRay.origin,
                rotation = Quaternion.LookRotation(aimRay.direction, Vector3.up),
                owner = gameObject,
            });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            hadHook |= hookInstance;
            if (isAuthority && hadHook && !hookInstance)
            {
                outer.SetNextStateToMain();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnExit() => base.OnExit();
    }

    public class BaseChargeFist : BaseSkillState
    {
        public static GameObject crosshairOverridePrefab;

        public override void OnEnter()
        {
            base.OnEnter();
            CrosshairUtils.RequestOverrideForBody(characterBody, crosshairOverridePrefab);
        }

        public override void OnExit()
        {
            CrosshairUtils.RemoveOverrideForBody(characterBody);
            base.OnExit();
        }
    }

    public class BaseSwingChargedFist : BaseSkillState
    {
        public static event Action<BaseSwingChargedFist> onHitAuthorityGlobal;

        public float punchSpeed;

        // Launches the body along its aim at punchSpeed.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            if (isAuthority && characterMotor && inputBank && punchSpeed > 0f)
            {
                characterMotor.velocity = inputBank.aimDirection.normalized * punchSpeed;
            }
        }

        // Host side: the swing's attack hit something on the authority.
        public void OnMeleeHitAuthority() => onHitAuthorityGlobal?.Invoke(this);
    }

    public class GroundSlam : BaseSkillState
    {
        public static float verticalAcceleration = -100f;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && characterMotor && characterMotor.isGrounded)
            {
                DetonateAuthority();
                outer.SetNextStateToMain();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected BlastAttack.Result DetonateAuthority()
        {
            TeamComponent team = characterBody.teamComponent;
            return new BlastAttack
            {
                position = characterBody.corePosition,
                radius = 10f,
                teamIndex = team ? team.teamIndex : TeamIndex.None,
            }.Fire();
        }
    }
}
