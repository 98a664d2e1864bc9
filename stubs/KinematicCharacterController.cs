// Stand-in for the kinematic character controller library (KinematicCharacterController) the game's motors run on:
// a plain motor that asks its controller for rotation and velocity each fixed step and keeps the capsule on the ground.
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace KinematicCharacterController
{
    public struct HitStabilityReport { public bool IsStable; }
    public struct CharacterGroundingReport { public bool FoundAnyGround, IsStableOnGround; public Vector3 GroundNormal, GroundPoint; }

    // The ten callbacks the motor makes; SetupCharacterMotor (BaseCharacterController's) is declared here too, with an
    // empty default, because the plugin forwards it through the interface (BehemothMotorCollisionFilter).
    public interface ICharacterController
    {
        void UpdateRotation(ref Quaternion currentRotation, float deltaTime);
        void UpdateVelocity(ref Vector3 currentVelocity, float deltaTime);
        void BeforeCharacterUpdate(float deltaTime);
        void PostGroundingUpdate(float deltaTime);
        void AfterCharacterUpdate(float deltaTime);
        bool IsColliderValidForCollisions(Collider coll);
        void OnGroundHit(Collider hitCollider, Vector3 hitNormal, Vector3 hitPoint, ref HitStabilityReport hitStabilityReport);
        void OnMovementHit(Collider hitCollider, Vector3 hitNormal, Vector3 hitPoint, ref HitStabilityReport hitStabilityReport);
        void ProcessHitStabilityReport(Collider hitCollider, Vector3 hitNormal, Vector3 hitPoint, Vector3 atCharacterPosition, Quaternion atCharacterRotation, ref HitStabilityReport hitStabilityReport);
        void OnDiscreteCollisionDetected(Collider hitCollider);
        void SetupCharacterMotor(KinematicCharacterMotor motor) { }
    }

    public abstract class BaseCharacterController : NetworkBehaviour, ICharacterController
    {
        public KinematicCharacterMotor Motor { get; private set; }
        public virtual void SetupCharacterMotor(KinematicCharacterMotor motor) { Motor = motor; motor.CharacterController = this; }
        public abstract void UpdateRotation(ref Quaternion currentRotation, float deltaTime);
        public abstract void UpdateVelocity(ref Vector3 currentVelocity, float deltaTime);
        public abstract void BeforeCharacterUpdate(float deltaTime);
        public abstract void PostGroundingUpdate(float deltaTime);
        public abstract void AfterCharacterUpdate(float deltaTime);
        public abstract bool IsColliderValidForCollisions(Collider coll);
        public abstract void OnGroundHit(Collider hitCollider, Vector3 hitNormal, Vector3 hitPoint, ref HitStabilityReport hitStabilityReport);
        public abstract void OnMovementHit(Collider hitCollider, Vector3 hitNormal, Vector3 hitPoint, ref HitStabilityReport hitStabilityReport);
        public abstract void ProcessHitStabilityReport(Collider hitCollider, Vector3 hitNormal, Vector3 hitPoint, Vector3 atCharacterPosition, Quaternion atCharacterRotation, ref HitStabilityReport hitStabilityReport);
        public abstract void OnDiscreteCollisionDetected(Collider hitCollider);
    }

    // Each fixed step: BeforeCharacterUpdate, UpdateRotation, UpdateVelocity, move by the velocity, stop on the flat
    // ground at height 0 (the capsule bottom rests there), PostGroundingUpdate, place the transform, AfterCharacterUpdate.
    // Other colliders do not block the capsule.
    public class KinematicCharacterMotor : MonoBehaviour
    {
        public ICharacterController CharacterController;
        public LayerMask CollidableLayers = LayerIndex.world.mask | LayerIndex.defaultLayer.mask;
        /// <summary>
        /// MaxStableSlopeAngle and CollidableLayers are never read by this motor, which grounds
        /// only on the plane at height 0; the library probes real colliders against them.
        /// </summary>
        public float CapsuleRadius = 0.5f, CapsuleHeight = 2f, CapsuleYOffset = 0f, MaxStableSlopeAngle = 60f;
        public Vector3 BaseVelocity;
        public Rigidbody AttachedRigidbody;
        public CharacterGroundingReport GroundingStatus;
        public Vector3 TransientPosition { get; private set; }
        public Quaternion TransientRotation { get; private set; } = Quaternion.identity;
        public Vector3 InitialSimulationPosition { get; private set; }
        Vector3 placed;
        bool hasPlaced;

        void Awake() { Sync(); }

        // A transform moved from outside since the last step is taken as the new position.
        void Sync()
        {
            if (hasPlaced && transform.position == placed) return;
            TransientPosition = placed = transform.position; TransientRotation = transform.rotation; hasPlaced = true;
        }

        public void SetCapsuleDimensions(float radius, float height, float yOffset)
        {
            CapsuleRadius = radius; CapsuleHeight = height; CapsuleYOffset = yOffset;
            var capsule = GetComponent<CapsuleCollider>();
            if (capsule) { capsule.radius = radius; capsule.height = height; capsule.center = new Vector3(0f, yOffset, 0f); }
        }

        /// <summary>
        /// bypassInterpolation is ignored in these setters, because this motor keeps no
        /// interpolation state; the library's motor uses it to skip interpolation.
        /// </summary>
        public void SetPosition(Vector3 position, bool bypassInterpolation = true)
        {
            transform.position = position; TransientPosition = placed = position; hasPlaced = true;
        }

        public void SetRotation(Quaternion rotation, bool bypassInterpolation = true) { transform.rotation = rotation; TransientRotation = rotation; }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation, bool bypassInterpolation = true)
        {
            SetRotation(rotation); SetPosition(position);
        }

        /// <summary>
        /// The motor steps itself in its own FixedUpdate, whereas the library drives motors from
        /// its KinematicCharacterSystem. The five collision callbacks
        /// (IsColliderValidForCollisions, OnGroundHit, OnMovementHit, ProcessHitStabilityReport and
        /// OnDiscreteCollisionDetected) are never called here, unlike in the library's sweeps.
        /// </summary>
        void FixedUpdate()
        {
            var controller = CharacterController;
            if (controller == null || controller is Object o && !o) return;
            float dt = Time.fixedDeltaTime;
            Sync();
            InitialSimulationPosition = TransientPosition;
            controller.BeforeCharacterUpdate(dt);
            var rotation = TransientRotation;
            controller.UpdateRotation(ref rotation, dt);
            var velocity = BaseVelocity;
            controller.UpdateVelocity(ref velocity, dt);
            var position = TransientPosition + velocity * dt;
            float bottom = CapsuleYOffset - CapsuleHeight * 0.5f;
            bool grounded = position.y + bottom <= 0.01f;
            if (position.y + bottom < 0f) position.y = -bottom;
            if (grounded && velocity.y < 0f) velocity.y = 0f;
            BaseVelocity = velocity;
            GroundingStatus = new CharacterGroundingReport
            {
                FoundAnyGround = grounded, IsStableOnGround = grounded, GroundNormal = grounded ? Vector3.up : Vector3.zero,
                GroundPoint = new Vector3(position.x, 0f, position.z)
            };
            controller.PostGroundingUpdate(dt);
            TransientPosition = placed = position; TransientRotation = rotation;
            transform.SetPositionAndRotation(position, rotation);
            controller.AfterCharacterUpdate(dt);
        }
    }
}
