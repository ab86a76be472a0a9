// Stand-in for RoR2's projectiles (RoR2.Projectile): the catalog, the manager that fires them
// (a client shot of a prefab that allows prediction spawns a predicted copy at once, and the
// authority copy from the server takes over its ghost), the controller, straight flight with a
// lifetime, sticking, the network transform's timing, and the grapple with its own state machine:
// FlyState (returns at its duration unless stuck), GripState, and the non-public ReturnState.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using EntityStates;
using EntityStates.Loader;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2.Projectile
{
    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab;
        public Vector3 position;
        public Quaternion rotation;
        public GameObject owner;
    }

    public static class ProjectileCatalog
    {
        private static GameObject[] prefabs = new GameObject[0];

        public static int projectilePrefabCount => prefabs.Length;

        // Host side: the game's projectile prefabs; each controller learns its index.
        public static void SetProjectilePrefabs(GameObject[] newPrefabs)
        {
            prefabs = newPrefabs;
            for (int i = 0; i < prefabs.Length; i++)
            {
                ProjectileController controller = prefabs[i].GetComponent<ProjectileController>();
                if (controller)
                {
                    controller.catalogIndex = i;
                }
            }
        }

        public static int FindProjectileIndex(string projectileName) =>
            System.Array.FindIndex(prefabs, prefab => prefab && prefab.name == projectileName);

        public static GameObject GetProjectilePrefab(int projectileIndex) =>
            projectileIndex >= 0 && projectileIndex < prefabs.Length ? prefabs[projectileIndex] : null;
    }

    public sealed class ProjectileGhostController : MonoBehaviour
    {
    }

    public sealed class ProjectileController : MonoBehaviour
    {
        public bool allowPrediction;
        public bool isPrediction;
        public ushort predictionId;
        public int catalogIndex = -1;
        public GameObject owner;
        public ProjectileGhostController ghost;

        public bool hasAuthority => Util.HasEffectiveAuthority(GetComponent<NetworkIdentity>());

        private void Awake() => InstanceTracker.Add(this);

        // A ghost is made for each copy; an authority copy with a prediction id reports its
        // arrival to the manager on the client, which hands the predicted ghost over.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            // The ghost here is a new empty object. RoR2 instantiates the controller's ghost
            // prefab instead.
            ghost = new GameObject(gameObject.name + "Ghost").AddComponent<ProjectileGhostController>();
            if (!isPrediction && predictionId != 0 && !NetworkServer.active && ProjectileManager.instance)
            {
                ProjectileManager.instance.OnClientProjectileReceived(this);
            }
        }

        private void OnDestroy()
        {
            InstanceTracker.Remove(this);
            if (ghost)
            {
                Destroy(ghost.gameObject);
            }
        }
    }

    public sealed class ProjectileManager : MonoBehaviour
    {
        private readonly Dictionary<ushort, ProjectileController> predictions = new Dictionary<ushort, ProjectileController>();
        private ushort nextPredictionId;

        public static ProjectileManager instance { get; private set; }

        // Requests sent to the server: the shot and its prediction id (0 when not predicted).
        public List<(FireProjectileInfo Info, ushort PredictionId)> SentToServer { get; } = new List<(FireProjectileInfo, ushort)>();

        private void Awake() => instance = this;

        public void FireProjectile(FireProjectileInfo fireProjectileInfo)
        {
            if (NetworkServer.active)
            {
                Spawn(fireProjectileInfo, false, 0);
            }
            else
            {
                FireProjectileClient(fireProjectileInfo, new NetworkClient(), Time.timeAsDouble);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FireProjectileClient(FireProjectileInfo fireProjectileInfo, NetworkClient client, double fireTime)
        {
            // The client and fireTime arguments are ignored, and the request is only appended to
            // SentToServer. RoR2 sends it to the server as a network message.
            ushort predictionId = 0;
            if (fireProjectileInfo.projectilePrefab.GetComponent<ProjectileController>().allowPrediction)
            {
                predictionId = ++nextPredictionId == 0 ? ++nextPredictionId : nextPredictionId;
                predictions[predictionId] = Spawn(fireProjectileInfo, true, predictionId);
            }

            SentToServer.Add((fireProjectileInfo, predictionId));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnClientProjectileReceived(ProjectileController projectile)
        {
            if (predictions.Remove(projectile.predictionId, out ProjectileController predicted) && predicted)
            {
                if (projectile.ghost)
                {
                    Destroy(projectile.ghost.gameObject);
                }

                projectile.ghost = predicted.ghost;
                predicted.ghost = null;
            }
        }

        // Host side: the copy the server spawned for a shot; isPrediction marks the local predicted copy.
        public static ProjectileController Spawn(FireProjectileInfo info, bool isPrediction, ushort predictionId)
        {
            GameObject projectile = Instantiate(info.projectilePrefab);
            projectile.transform.position = info.position;
            projectile.transform.rotation = info.rotation;
            ProjectileController controller = projectile.GetComponent<ProjectileController>();
            controller.isPrediction = isPrediction;
            controller.predictionId = predictionId;
            controller.owner = info.owner;
            NetworkIdentity identity = projectile.GetComponent<NetworkIdentity>();
            if (identity)
            {
                identity.hasAuthority = !isPrediction && identity.localPlayerAuthority && info.owner
                    && info.owner.GetComponent<NetworkIdentity>() is NetworkIdentity ownerIdentity && ownerIdentity.hasAuthority;
            }

            return controller;
        }
    }

    public sealed class ProjectileSimple : MonoBehaviour
    {
        public float lifetime = 5f;
        public float desiredForwardSpeed = 80f;

        private float stopwatch;

        private void FixedUpdate()
        {
            stopwatch += Time.fixedDeltaTime;
            ProjectileStickOnImpact stick = GetComponent<ProjectileStickOnImpact>();
            if (!stick || !stick.stuck)
            {
                // The transform is moved directly each step. RoR2 sets the rigidbody's velocity
                // along its forward instead.
                transform.position += transform.forward * (desiredForwardSpeed * Time.fixedDeltaTime);
            }

            if (stopwatch > lifetime && GetComponent<ProjectileController>() is ProjectileController controller
                && (controller.isPrediction || controller.hasAuthority))
            {
                Destroy(gameObject);
            }
        }
    }

    public sealed class ProjectileStickOnImpact : MonoBehaviour
    {
        /// <summary>
        /// This is set only from outside, and nothing here detects a hit. RoR2's component sticks
        /// the projectile on impact.
        /// </summary>
        public bool stuck;
    }

    /// <summary>
    /// Only the timing values are held here; nothing sends or smooths the position. RoR2 transmits
    /// the position on this interval.
    /// </summary>
    public sealed class ProjectileNetworkTransform : MonoBehaviour
    {
        public float positionTransmitInterval = 0.03333f;
        public float interpolationFactor = 1f;
    }

    public sealed class ProjectileGrappleController : MonoBehaviour
    {
        public float maxTravelDistance = 80f;
        public float normalOffset = 0.1f;
        public SerializableEntityStateType ownerHookStateType = typeof(FireHook);

        // The owner's hook state machine gets this hook as its hook instance.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AssignHookReferenceToBodyStateMachine()
        {
            GameObject owner = GetComponent<ProjectileController>().owner;
            EntityStateMachine hookMachine = owner ? EntityStateMachine.FindByCustomName(owner, "Hook") : null;
            if (hookMachine && hookMachine.state is FireHook fireHook && ownerHookStateType.stateType.IsInstanceOfType(fireHook))
            {
                fireHook.hookInstance = gameObject;
            }
        }

        private void Start()
        {
            AssignHookReferenceToBodyStateMachine();
            GetComponent<EntityStateMachine>()?.SetState(new FlyState());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FixedUpdate()
        {
        }

        public abstract class BaseState : EntityStates.BaseState
        {
            protected ProjectileGrappleController grappleController;

            public override void OnEnter()
            {
                base.OnEnter();
                grappleController = GetComponent<ProjectileGrappleController>();
            }

            public override void FixedUpdate()
            {
                base.FixedUpdate();
                FixedUpdateBehavior();
            }

            protected virtual void FixedUpdateBehavior()
            {
            }

            protected bool Stuck => GetComponent<ProjectileStickOnImpact>() is ProjectileStickOnImpact stick && stick && stick.stuck;
        }

        // Flies for the time it takes to cover maxTravelDistance, then returns unless it stuck.
        public sealed class FlyState : BaseState
        {
            private float duration;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public override void OnEnter()
            {
                base.OnEnter();
                ProjectileSimple simple = GetComponent<ProjectileSimple>();
                duration = simple && simple.desiredForwardSpeed > 0f ? grappleController.maxTravelDistance / simple.desiredForwardSpeed : 0f;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            protected override void FixedUpdateBehavior()
            {
                if (!isAuthority)
                {
                    return;
                }

                if (Stuck)
                {
                    outer.SetNextState(new GripState());
                }
                else if (fixedAge >= duration)
                {
                    outer.SetNextState(new ReturnState());
                }
            }
        }

        // Holds while the owner keeps the key down, then returns.
        public sealed class GripState : BaseState
        {
            protected override void FixedUpdateBehavior()
            {
                GameObject owner = GetComponent<ProjectileController>().owner;
                EntityStateMachine hookMachine = owner ? EntityStateMachine.FindByCustomName(owner, "Hook") : null;
                if (isAuthority && !(hookMachine && hookMachine.state is FireHook fireHook && fireHook.IsKeyDownAuthority()))
                {
                    outer.SetNextState(new ReturnState());
                }
            }
        }

        // Flies back to the owner, speeding up, and is destroyed on arrival.
        private sealed class ReturnState : BaseState
        {
            private float returnSpeed = 60f;
            private float returnSpeedAcceleration = 240f;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public override void OnEnter() => base.OnEnter();

            protected override void FixedUpdateBehavior()
            {
                GameObject owner = GetComponent<ProjectileController>().owner;
                if (!isAuthority || !owner)
                {
                    return;
                }

                returnSpeed += returnSpeedAcceleration * Time.fixedDeltaTime;
                Vector3 toOwner = owner.transform.position - transform.position;
                float step = returnSpeed * Time.fixedDeltaTime;
                if (toOwner.magnitude <= step)
                {
                    Destroy(gameObject);
                    return;
                }

                transform.position += toOwner.normalized * step;
            }
        }
    }
}
