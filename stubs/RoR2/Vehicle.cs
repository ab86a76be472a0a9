// Stand-in for RoR2's VehicleSeat and the Enforcer mod's EnforcerVehicleDashController. A seat
// takes and lets go of a passenger (disabling the passenger's motor while seated when asked,
// forcing the seat's passenger state, and raising onPassengerExit), and keeps the passenger on
// the seat every fixed frame. The controller activates the body's dash vehicle at a point and
// reports the vehicle's state.
using System;
using System.Runtime.CompilerServices;
using EntityStates;
using KinematicCharacterController;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public sealed class VehicleSeat : MonoBehaviour
    {
        public Transform seatPosition;
        public bool disablePassengerMotor;
        public bool handleExitTeleport = true;
        public SerializableEntityStateType passengerState;

        private GameObject passengerBodyObject;

        public event Action<GameObject> onPassengerExit;

        public CharacterBody currentPassengerBody { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetPassenger(GameObject newPassengerBodyObject)
        {
            if (passengerBodyObject == newPassengerBodyObject)
            {
                return;
            }

            GameObject previous = passengerBodyObject;
            CharacterBody previousBody = currentPassengerBody;
            passengerBodyObject = newPassengerBodyObject;
            currentPassengerBody = newPassengerBodyObject ? newPassengerBodyObject.GetComponent<CharacterBody>() : null;
            if (previous)
            {
                previousBody.currentVehicle = null;
                SetMotorEnabled(previous, true);
                onPassengerExit?.Invoke(previous);
            }

            if (currentPassengerBody)
            {
                currentPassengerBody.currentVehicle = this;
                if (disablePassengerMotor)
                {
                    SetMotorEnabled(newPassengerBodyObject, false);
                }

                ForcePassengerState();
            }
        }

        // Puts the passenger's body machine into the seat's passenger state, unless it is already there.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ForcePassengerState()
        {
            EntityStateMachine machine = currentPassengerBody ? EntityStateMachine.FindByCustomName(currentPassengerBody.gameObject, "Body") : null;
            if (machine && passengerState.stateType != null && machine.state?.GetType() != passengerState.stateType)
            {
                machine.SetState(passengerState.Instantiate());
            }
        }

        private void FixedUpdate()
        {
            if (passengerBodyObject && seatPosition)
            {
                UpdatePassengerPosition(seatPosition.position, seatPosition.rotation);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdatePassengerPosition(Vector3 position, Quaternion rotation)
        {
            KinematicCharacterMotor motor = passengerBodyObject.GetComponent<KinematicCharacterMotor>();
            if (motor)
            {
                motor.SetPosition(position);
            }
            else
            {
                passengerBodyObject.transform.position = position;
            }
        }

        private static void SetMotorEnabled(GameObject body, bool value)
        {
            KinematicCharacterMotor motor = body.GetComponent<KinematicCharacterMotor>();
            if (motor)
            {
                motor.enabled = value;
            }
        }
    }

    public sealed class EnforcerVehicleDashController : MonoBehaviour
    {
        // Host side: the vehicle this body dashes in, made on first activation.
        public GameObject vehiclePrefab;
        public NetworkInstanceId currentVehicleID;

        private GameObject currentVehicle { get; set; }

        // Places the body's dash vehicle at the point, making it on first use.
        public void ActivateVehicle(Vector3 position)
        {
            if (!currentVehicle)
            {
                currentVehicle = Instantiate(vehiclePrefab);
            }

            currentVehicle.transform.position = position;
            NetworkIdentity identity = currentVehicle.GetComponent<NetworkIdentity>();
            currentVehicleID = identity ? identity.netId : default;
        }

        public EntityState GetVehicleState()
        {
            EntityStateMachine machine = currentVehicle ? currentVehicle.GetComponent<EntityStateMachine>() : null;
            return machine ? machine.state : null;
        }
    }
}
