// Stand-in for RoR2's character body and its components: the body with its stats and crosshairs,
// health, hurt boxes, the character motor over the kinematic motor, facing, aim input, the model
// and its animator, the network transform's snapshots, and the target and blast searches over the
// hurt boxes in the scene.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using KinematicCharacterController;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public interface IPhysMotor
    {
        Vector3 velocity { get; }
    }

    public class CharacterBody : MonoBehaviour
    {
        public BodyIndex bodyIndex = BodyIndex.None;
        public float baseMoveSpeed = 7f;
        public float sprintingSpeedMultiplier = 1.45f;
        public float moveSpeed = 7f;
        public bool isSprinting;
        public bool useSprintCrosshair;
        public GameObject defaultCrosshairPrefab;
        public GameObject sprintCrosshairPrefabOverride;

        public VehicleSeat currentVehicle { get; internal set; }

        public bool hasAuthority => GetComponent<NetworkIdentity>() is NetworkIdentity identity && identity && identity.hasAuthority;
        public bool hasEffectiveAuthority => Util.HasEffectiveAuthority(GetComponent<NetworkIdentity>());
        /// <summary>
        /// Both positions are the object's own position here. RoR2 reads them from the body's core
        /// and aim-origin transforms.
        /// </summary>
        public Vector3 corePosition => transform.position;
        public Vector3 aimOrigin => transform.position;

        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
    }

    public sealed class HealthComponent : MonoBehaviour
    {
        public float health = 100f;

        public bool alive => health > 0f;
        public CharacterBody body => GetComponent<CharacterBody>();
    }

    public sealed class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;

        private void Awake() => InstanceTracker.Add(this);

        private void OnDestroy() => InstanceTracker.Remove(this);
    }

    public sealed class CharacterMotor : MonoBehaviour, IPhysMotor, ICharacterController
    {
        public Vector3 velocity;
        public Vector3 rootMotion;
        public bool disableAirControlUntilCollision;
        public bool isGrounded;
        public float mass = 100f;
        public float gravityScale = 1f;
        public float gravityMultiplier = 1f;

        public KinematicCharacterMotor Motor => GetComponent<KinematicCharacterMotor>();

        Vector3 IPhysMotor.velocity => velocity;

        // Hands this frame's velocity to the kinematic motor.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeforeCharacterUpdate(float deltaTime)
        {
            KinematicCharacterMotor motor = Motor;
            if (motor)
            {
                motor.BaseVelocity = velocity;
            }
        }
    }

    public sealed class CharacterDirection : MonoBehaviour
    {
        public Vector3 forward { get; set; } = Vector3.forward;
    }

    public sealed class InputBankTest : MonoBehaviour
    {
        public Vector3 aimDirection = Vector3.forward;
        public bool skillHeld;

        public Ray GetAimRay() => new Ray(transform.position, aimDirection);
    }

    public sealed class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;

        public Animator modelAnimator => modelTransform ? modelTransform.GetComponent<Animator>() : null;
    }

    public sealed class CharacterNetworkTransform : MonoBehaviour
    {
        public struct Snapshot
        {
            public float serverTime;
            public Vector3 position;
        }

        // Oldest first, as they arrived.
        private List<Snapshot> snapshots = new List<Snapshot>();

        public float interpolationDelay = 0.1f;

        // Host side: a position update arrives from the server.
        public void PushSnapshot(float serverTime, Vector3 position)
        {
            snapshots.Add(new Snapshot { serverTime = serverTime, position = position });
            if (snapshots.Count > 8)
            {
                snapshots.RemoveAt(0);
            }
        }

        // Whether this client sends the body's position; the stand-in has no server to send to.
        public void SetTransmitUpdatesAuthority(bool value)
        {
        }
    }

    // Hurt boxes in a cone around a direction, nearest first.
    public sealed class BullseyeSearch
    {
        public enum SortMode
        {
            None,
            Distance,
        }

        private List<HurtBox> candidates = new List<HurtBox>();

        public Vector3 searchOrigin;
        public Vector3 searchDirection;
        public float maxDistanceFilter = float.PositiveInfinity;
        public float maxAngleFilter = 180f;
        public SortMode sortMode;
        public TeamMask teamMaskFilter = TeamMask.all;
        public bool filterByLoS = true;

        public void RefreshCandidates()
        {
            // Every tracked hurt box is a candidate here. RoR2's search considers only hurt boxes
            // flagged as bullseyes.
            candidates = InstanceTracker.GetInstancesList<HurtBox>()
                .Where(hurtBox => hurtBox && hurtBox.gameObject.activeInHierarchy && Passes(hurtBox))
                .ToList();
            if (sortMode == SortMode.Distance)
            {
                candidates.Sort((a, b) => Vector3.Distance(searchOrigin, a.transform.position)
                    .CompareTo(Vector3.Distance(searchOrigin, b.transform.position)));
            }
        }

        public IEnumerable<HurtBox> GetResults() => candidates;

        private bool Passes(HurtBox hurtBox)
        {
            Vector3 offset = hurtBox.transform.position - searchOrigin;
            TeamComponent team = hurtBox.healthComponent && hurtBox.healthComponent.body ? hurtBox.healthComponent.body.teamComponent : null;
            bool teamOk = !team || team.teamIndex == TeamIndex.None || teamMaskFilter.HasTeam(team.teamIndex);
            bool inSight = !filterByLoS || !Physics.Raycast(searchOrigin, offset, out _, offset.magnitude, LayerIndex.world.mask);
            return teamOk && offset.magnitude <= maxDistanceFilter && Vector3.Angle(searchDirection, offset) <= maxAngleFilter && inSight;
        }
    }

    // Counts the living hurt boxes of other teams within the radius.
    public sealed class BlastAttack
    {
        public struct Result
        {
            public int hitCount;
        }

        public Vector3 position;
        public float radius;
        public TeamIndex teamIndex = TeamIndex.None;

        /// <summary>
        /// Only counts hits. RoR2's BlastAttack.Fire also applies damage and force to what it hits.
        /// </summary>
        public Result Fire()
        {
            int hits = InstanceTracker.GetInstancesList<HurtBox>().Count(hurtBox =>
                hurtBox && hurtBox.healthComponent && hurtBox.healthComponent.alive
                && Vector3.Distance(hurtBox.transform.position, position) <= radius
                && FriendlyFireManager.ShouldDirectHitProceed(hurtBox.healthComponent, teamIndex));
            return new Result { hitCount = hits };
        }
    }
}
