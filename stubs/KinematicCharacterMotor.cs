// Stand-in for the kinematic character motor behind RoR2's CharacterMotor
// (KinematicCharacterController): it holds the body's position and base velocity, and each fixed
// frame it asks its controller for BeforeCharacterUpdate. It does not integrate velocity or solve
// collisions.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace KinematicCharacterController
{
    public interface ICharacterController
    {
        void BeforeCharacterUpdate(float deltaTime);
    }

    public sealed class KinematicCharacterMotor : MonoBehaviour
    {
        public Vector3 BaseVelocity;

        public Vector3 TransientPosition => transform.position;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetPosition(Vector3 position, bool bypassInterpolation = true) => transform.position = position;

        private void FixedUpdate() => GetComponent<ICharacterController>()?.BeforeCharacterUpdate(Time.fixedDeltaTime);
    }
}
