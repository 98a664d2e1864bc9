/*
 * Wraps a kinematic character controller so the motor ignores one set of colliders, while every
 * other callback still reaches the wrapped controller unchanged. Three optional hooks run after
 * the wrapped controller's own step: before each character update, on velocity, and after each
 * update.
 */
using KinematicCharacterController;
using UnityEngine;

namespace NormeRix.Behemoth.Runtime010;

sealed class BehemothMotorCollisionFilter(ICharacterController original, System.Func<Collider, bool> owns, System.Action<float> before = null, BehemothMotorVelocity drive = null, System.Action<float> after = null) : ICharacterController
{
    internal readonly ICharacterController Original = original;
    readonly System.Func<Collider, bool> ownedCollider = owns;
    readonly System.Action<float> before = before;
    readonly BehemothMotorVelocity drive = drive;
    readonly System.Action<float> after = after;
    /// <summary>
    /// A collider passes only if the owns predicate rejects it and the wrapped controller also
    /// accepts it; because of the short-circuit, owned colliders never reach the wrapped check.
    /// </summary>
    public bool IsColliderValidForCollisions(Collider collider) => !ownedCollider(collider) && Original.IsColliderValidForCollisions(collider);
    public void SetupCharacterMotor(KinematicCharacterMotor motor) => Original.SetupCharacterMotor(motor);
    public void UpdateRotation(ref Quaternion rotation, float dt) => Original.UpdateRotation(ref rotation, dt);
    /// <summary>
    /// The wrapped controller sets velocity first, then drive adjusts that same ref value, so drive
    /// sees and can override its result.
    /// </summary>
    public void UpdateVelocity(ref Vector3 velocity, float dt) { Original.UpdateVelocity(ref velocity, dt); drive?.Invoke(ref velocity, dt); }
    public void BeforeCharacterUpdate(float dt) { Original.BeforeCharacterUpdate(dt); before?.Invoke(dt); }
    public void PostGroundingUpdate(float dt) => Original.PostGroundingUpdate(dt);
    /// <summary>
    /// As in BeforeCharacterUpdate, the hook runs after the wrapped call, so it sees the state the
    /// wrapped controller left.
    /// </summary>
    public void AfterCharacterUpdate(float dt) { Original.AfterCharacterUpdate(dt); after?.Invoke(dt); }
    public void OnGroundHit(Collider c, Vector3 normal, Vector3 point, ref HitStabilityReport report) => Original.OnGroundHit(c, normal, point, ref report);
    public void OnMovementHit(Collider c, Vector3 normal, Vector3 point, ref HitStabilityReport report) => Original.OnMovementHit(c, normal, point, ref report);
    public void ProcessHitStabilityReport(Collider c, Vector3 normal, Vector3 point, Vector3 position, Quaternion rotation, ref HitStabilityReport report) => Original.ProcessHitStabilityReport(c, normal, point, position, rotation, ref report);
    public void OnDiscreteCollisionDetected(Collider c) => Original.OnDiscreteCollisionDetected(c);
}
