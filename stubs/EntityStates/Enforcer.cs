// Stand-in for the Enforcer mod's shield dash states (EntityStates.Enforcer). The body runs a
// ProxyShieldDash while its dash vehicle, a seat with its own state machine, runs a
// VehicleShieldDash (moving along forwardVelocityCurve where it has authority) and then
// VehicleShieldDashExit, which snaps its authority passenger to the vehicle's position when the
// seat lets the passenger go (a client receives the exit with the passenger and the position the
// server sent). The proxy plays its feedback once the vehicle's dash state is seen and returns to
// Main once the seat has let it go; the prep charge hands its dash timing to the next dash state.
using System.Runtime.CompilerServices;
using RoR2;
using UnityEngine;

namespace EntityStates.Enforcer
{
    public interface IShieldDashSpeedAndDuration
    {
        float inOverrideDurationFromAuthority { get; set; }
        float inOverrideSpeedCoefficientFromAuthority { get; set; }
    }

    public abstract class ProxyShieldDash : BaseState, IShieldDashSpeedAndDuration
    {
        public Vector3 positionFromAuthority;
        private bool vehicleEnteredState;
        private EnforcerVehicleDashController referencerToVehicle;
        private Vector3 forwardRotation;
        private Quaternion aimRotationOffsetFromAuthority = Quaternion.identity;
        private float normalizedBoostFromSpeedItems;

        public float inOverrideDurationFromAuthority { get; set; } = 0.5f;
        public float inOverrideSpeedCoefficientFromAuthority { get; set; } = 10f;

        protected abstract System.Type VehicleStateType { get; }

        public override void OnEnter()
        {
            base.OnEnter();
            referencerToVehicle = GetComponent<EnforcerVehicleDashController>();
            if (isAuthority)
            {
                positionFromAuthority = transform.position;
                CharacterDirection direction = outer.commonComponents.characterDirection;
                forwardRotation = direction ? direction.forward : transform.forward;
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            EntityState vehicleState = referencerToVehicle ? referencerToVehicle.GetVehicleState() : null;
            if (!vehicleEnteredState && VehicleStateType.IsInstanceOfType(vehicleState))
            {
                vehicleEnteredState = true;
                OnVehicleEnteredState();
            }

            if (isAuthority && vehicleEnteredState && !characterBody.currentVehicle)
            {
                outer.SetNextStateToMain();
            }
        }

        // The dash's sound and loop animation.
        protected void OnVehicleEnteredState() => ShieldDashAnimation.Play(characterBody, "ShieldTackleLoop");
    }

    public sealed class ProxyShieldDashHeavy : ProxyShieldDash
    {
        protected override System.Type VehicleStateType => typeof(VehicleShieldDashHeavy);
    }

    public sealed class ProxyShieldDashLight : ProxyShieldDash
    {
        protected override System.Type VehicleStateType => typeof(VehicleShieldDashLight);
    }

    public abstract class VehicleShieldDash : BaseState
    {
        public float duration = 0.5f;
        public float speedCoefficient = 10f;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority)
            {
                return;
            }

            float speed = ForwardVelocityCurve.Evaluate(fixedAge / duration) * speedCoefficient;
            transform.position += transform.forward * (speed * Time.fixedDeltaTime);
            if (fixedAge >= duration)
            {
                outer.SetNextState(new VehicleShieldDashExit());
            }
        }

        protected abstract AnimationCurve ForwardVelocityCurve { get; }
    }

    public sealed class VehicleShieldDashHeavy : VehicleShieldDash
    {
        private AnimationCurve forwardVelocityCurve = new AnimationCurve(new Keyframe(0f, 1.2f), new Keyframe(1f, 0.4f));

        protected override AnimationCurve ForwardVelocityCurve => forwardVelocityCurve;
    }

    public sealed class VehicleShieldDashLight : VehicleShieldDash
    {
        private AnimationCurve forwardVelocityCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 1f));

        protected override AnimationCurve ForwardVelocityCurve => forwardVelocityCurve;
    }

    public sealed class VehicleShieldDashExit : BaseState
    {
        public Vector3 vehicleAuthorityPosition;
        private CharacterBody passengerBody;
        private bool hasPlayedExitAnimation;

        public VehicleShieldDashExit()
        {
        }

        // Host side: the exit as a client receives it, with the passenger and the vehicle position
        // the server sent.
        public VehicleShieldDashExit(CharacterBody passengerBody, Vector3 vehicleAuthorityPosition)
        {
            this.passengerBody = passengerBody;
            this.vehicleAuthorityPosition = vehicleAuthorityPosition;
        }

        public override void OnEnter()
        {
            base.OnEnter();
            VehicleSeat seat = GetComponent<VehicleSeat>();
            if (!passengerBody)
            {
                vehicleAuthorityPosition = transform.position;
                passengerBody = seat ? seat.currentPassengerBody : null;
            }

            if (!passengerBody)
            {
                return;
            }

            if (!hasPlayedExitAnimation)
            {
                hasPlayedExitAnimation = true;
                ShieldDashAnimation.Play(passengerBody, "ShieldTackleExit");
            }

            if (passengerBody.hasEffectiveAuthority)
            {
                seat.onPassengerExit += OnPassengerExitAuthority;
            }
        }

        // The seat let the passenger go: put it where the vehicle is.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnPassengerExitAuthority(GameObject passengerBodyObject)
        {
            GetComponent<VehicleSeat>().onPassengerExit -= OnPassengerExitAuthority;
            CharacterMotor motor = passengerBody.characterMotor;
            motor.Motor.SetPosition(vehicleAuthorityPosition, true);
            motor.velocity = Vector3.zero;
        }
    }

    public class BaseShieldDashPrepCharge : BaseSkillState
    {
        public float dashDuration = 0.5f;
        public float dashSpeedCoefficient = 10f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ModifyNextState(EntityState nextState)
        {
            base.ModifyNextState(nextState);
            if (nextState is IShieldDashSpeedAndDuration dash)
            {
                dash.inOverrideDurationFromAuthority = dashDuration;
                dash.inOverrideSpeedCoefficientFromAuthority = dashSpeedCoefficient;
            }
        }
    }

    internal static class ShieldDashAnimation
    {
        internal static void Play(CharacterBody body, string stateName)
        {
            Animator animator = body && body.modelLocator ? body.modelLocator.modelAnimator : null;
            int layer = animator ? animator.GetLayerIndex("FullBody, Override") : -1;
            if (layer >= 0)
            {
                animator.Play(stateName, layer);
            }
        }
    }
}
