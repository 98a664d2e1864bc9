/*
 * Wraps an existing character controller and forwards every callback to it, adding three things:
 * colliders that owns accepts are excluded from collisions, an optional drive adjusts velocity
 * after the original has set it, and optional hooks run after the original's before-update and
 * after-update. Original stays reachable so callers can get back to the wrapped controller.
 */
using KinematicCharacterController;
using System;
using UnityEngine;

namespace NormeRix.Behemoth.Runtime010;
internal sealed class BehemothMotorCollisionFilter(ICharacterController original, Func<Collider, bool> owns,
    Action<float> before = null, BehemothMotorVelocity drive = null, Action<float> after = null) : ICharacterController
{
    internal readonly ICharacterController Original = original;
    private readonly Func<Collider, bool> ownedCollider = owns;
    private readonly Action<float> before = before, after = after;
    private readonly BehemothMotorVelocity drive = drive;

    /// <summary>
    /// The owned test runs first and short-circuits, so the original is never asked about owned
    /// colliders.
    /// </summary>
    public bool IsColliderValidForCollisions(Collider collider) => !ownedCollider(collider) && Original.IsColliderValidForCollisions(collider);
    public void SetupCharacterMotor(KinematicCharacterMotor motor) => Original.SetupCharacterMotor(motor);
    public void UpdateRotation(ref Quaternion rotation, float dt) => Original.UpdateRotation(ref rotation, dt);
    /// <summary>
    /// drive runs after the original, so it sees and can change the velocity the original produced.
    /// </summary>
    public void UpdateVelocity(ref Vector3 velocity, float dt) { Original.UpdateVelocity(ref velocity, dt); drive?.Invoke(ref velocity, dt); }
    public void BeforeCharacterUpdate(float dt) { Original.BeforeCharacterUpdate(dt); before?.Invoke(dt); }
    public void PostGroundingUpdate(float dt) => Original.PostGroundingUpdate(dt);
    public void AfterCharacterUpdate(float dt) { Original.AfterCharacterUpdate(dt); after?.Invoke(dt); }
    public void OnGroundHit(Collider c, Vector3 normal, Vector3 point, ref HitStabilityReport report) => Original.OnGroundHit(c, normal, point, ref report);
    public void OnMovementHit(Collider c, Vector3 normal, Vector3 point, ref HitStabilityReport report) => Original.OnMovementHit(c, normal, point, ref report);
    public void ProcessHitStabilityReport(Collider c, Vector3 normal, Vector3 point, Vector3 position, Quaternion rotation, ref HitStabilityReport report)
        => Original.ProcessHitStabilityReport(c, normal, point, position, rotation, ref report);
    public void OnDiscreteCollisionDetected(Collider c) => Original.OnDiscreteCollisionDetected(c);
}
