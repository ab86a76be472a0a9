// Stand-in for RoR2's state machines: EntityStateMachine sets, queues and runs entity states each
// frame and, on the side with authority, hands a new state to the NetworkStateMachine beside it to
// send; NetworkStateMachine lists the machines of its object in the order they were added.
using System;
using System.Runtime.CompilerServices;
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType = typeof(Idle);
        public SerializableEntityStateType mainStateType = typeof(Idle);

        private EntityState nextState;

        public struct CommonComponentCache
        {
            public CharacterBody characterBody;
            public CharacterMotor characterMotor;
            public CharacterDirection characterDirection;
        }

        public EntityState state { get; private set; }
        public NetworkIdentity networkIdentity => GetComponent<NetworkIdentity>();

        /// <summary>
        /// This cache is rebuilt with GetComponent on each read. RoR2 fills it once when the
        /// machine wakes.
        /// </summary>
        public CommonComponentCache commonComponents => new CommonComponentCache
        {
            characterBody = GetComponent<CharacterBody>(),
            characterMotor = GetComponent<CharacterMotor>(),
            characterDirection = GetComponent<CharacterDirection>(),
        };

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            foreach (EntityStateMachine machine in gameObject.GetComponents<EntityStateMachine>())
            {
                if (machine.customName == customName)
                {
                    return machine;
                }
            }

            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetState(EntityState newState)
        {
            nextState = null;
            newState.outer = this;
            EntityState previous = state;
            previous?.ModifyNextState(newState);
            previous?.OnExit();
            state = newState;
            newState.OnEnter();
            NetworkStateMachine networker = GetComponent<NetworkStateMachine>();
            int index = networker ? networker.IndexOf(this) : -1;
            if (index >= 0 && Util.HasEffectiveAuthority(networkIdentity))
            {
                networker.SendSetEntityState(index);
            }
        }

        public void SetNextState(EntityState newNextState) => nextState = newNextState;

        public void SetNextStateToMain() => SetNextState(mainStateType.Instantiate());

        public bool HasPendingState() => nextState != null;

        /// <summary>
        /// With neither a queued nor a current state, the lifted comparison gives false. RoR2 calls
        /// GetMinimumInterruptPriority on that state directly.
        /// </summary>
        public bool CanInterruptState(InterruptPriority interruptPriority) =>
            (nextState ?? state)?.GetMinimumInterruptPriority() <= interruptPriority;

        private void Start()
        {
            if (state == null)
            {
                SetState(initialStateType.Instantiate());
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FixedUpdate()
        {
            if (nextState != null)
            {
                SetState(nextState);
            }

            state?.FixedUpdate();
        }
    }

    public class NetworkStateMachine : NetworkBehaviour
    {
        private EntityStateMachine[] stateMachines = Array.Empty<EntityStateMachine>();

        internal int IndexOf(EntityStateMachine machine) => Array.IndexOf(stateMachines, machine);

        private void Awake() => stateMachines = GetComponents<EntityStateMachine>();

        // Sends the machine's new state to the server; the stand-in has no server, so nothing leaves.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendSetEntityState(int stateMachineIndex)
        {
        }
    }
}
