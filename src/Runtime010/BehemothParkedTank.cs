/*
 * Holds a character body fixed in place. It turns off its motors, zeroes its velocities, makes the
 * rigidbody kinematic and sets the driver's teleport lock. After Anchor gives it a pose, HoldPose
 * writes that pose back every FixedUpdate and LateUpdate. Execution order 900 runs these hooks
 * after scripts with the default order, so any movement they make in the same phase is
 * overwritten.
 */
using RoR2;
using UnityEngine;

namespace NormeRix.Behemoth.Runtime010
{
    [DefaultExecutionOrder(900)]
    public sealed class BehemothParkedTank : MonoBehaviour
    {
        CharacterBody body;
        bool anchored;
        Vector3 position;
        Quaternion rotation;

        /// <summary>
        /// Returns the anchored pose once Anchor has run, and the live transform before that.
        /// </summary>
        internal Vector3 Position => anchored ? position : transform.position;

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            FreezeMotion();
        }

        void Start()
        {
            // Freezing again in Start catches components that were not ready during Awake.
            FreezeMotion();
        }

        void FreezeMotion()
        {
            // The body is looked up again because it may not have been found in Awake.
            if (!body)
                body = GetComponent<CharacterBody>();
            if (!body)
                return;

            if (body.inputBank)
                body.inputBank.moveVector = Vector3.zero;
            CharacterMotor motor = body.characterMotor;
            if (motor)
            {
                motor.velocity = Vector3.zero;
                motor.rootMotion = Vector3.zero;
                motor.enabled = false;
                if (motor.Motor)
                {
                    BehemothApi.TrySet(motor.Motor, "BaseVelocity", Vector3.zero);
                    motor.Motor.enabled = false;
                }
            }
            Rigidbody rigidbody = GetComponent<Rigidbody>();
            if (rigidbody)
            {
                // Velocities are cleared only while the body is still dynamic, just before it is
                // switched to kinematic.
                if (!rigidbody.isKinematic)
                {
                    rigidbody.velocity = Vector3.zero;
                    rigidbody.angularVelocity = Vector3.zero;
                }
                rigidbody.isKinematic = true;
            }
            BehemothBodyDriver driver = GetComponent<BehemothBodyDriver>();
            if (driver)
                driver.TeleportLocked = true;
        }

        internal void Anchor(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
            anchored = true;
            HoldPose();
        }

        /// <summary>
        /// Motion is frozen on every call, even before Anchor runs; the position and rotation are
        /// set only once the tank is anchored.
        /// </summary>
        void HoldPose()
        {
            FreezeMotion();
            if (!anchored || !body)
                return;

            CharacterMotor motor = body.characterMotor;
            if (motor && motor.Motor)
                motor.Motor.SetPositionAndRotation(position, rotation, true);
            transform.position = position;
            transform.rotation = rotation;
            Rigidbody rigidbody = GetComponent<Rigidbody>();
            if (rigidbody)
            {
                rigidbody.position = position;
                rigidbody.rotation = rotation;
            }
        }

        void FixedUpdate()
        {
            HoldPose();
        }

        void LateUpdate()
        {
            HoldPose();
        }
    }
}
