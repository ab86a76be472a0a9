// Stand-in for RoR2's entity states (EntityStates): the base state an EntityStateMachine runs,
// with its age, authority and the body components it reaches through its machine.
using System;
using RoR2;
using UnityEngine;

namespace EntityStates
{
    public enum InterruptPriority
    {
        Any,
    }

    public struct SerializableEntityStateType
    {
        public SerializableEntityStateType(Type stateType)
        {
            this.stateType = stateType;
        }

        public Type stateType { get; }

        public static implicit operator SerializableEntityStateType(Type stateType) => new SerializableEntityStateType(stateType);

        internal EntityState Instantiate() => stateType != null ? (EntityState)Activator.CreateInstance(stateType) : null;
    }

    public class EntityState
    {
        public EntityStateMachine outer;

        public float fixedAge { get; protected set; }

        // True when this process has effective authority over the machine's object.
        public bool isAuthority => outer && Util.HasEffectiveAuthority(outer.networkIdentity);

        protected GameObject gameObject => outer.gameObject;
        protected Transform transform => outer.transform;
        protected CharacterBody characterBody => outer.commonComponents.characterBody;
        protected CharacterMotor characterMotor => outer.commonComponents.characterMotor;
        protected InputBankTest inputBank => characterBody ? characterBody.inputBank : null;

        public virtual void OnEnter()
        {
        }

        public virtual void OnExit()
        {
        }

        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;

        // Called on the state being left, with the state that replaces it.
        public virtual void ModifyNextState(EntityState nextState)
        {
        }

        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;

        protected T GetComponent<T>() => outer.GetComponent<T>();

        protected Ray GetAimRay() => inputBank ? inputBank.GetAimRay() : new Ray(transform.position, transform.forward);
    }

    public class BaseState : EntityState
    {
    }

    // A state driven by a held skill key.
    public class BaseSkillState : BaseState
    {
        public bool IsKeyDownAuthority() => isAuthority && inputBank && inputBank.skillHeld;
    }

    // The main state a machine falls back to.
    public class Idle : EntityState
    {
    }
}
