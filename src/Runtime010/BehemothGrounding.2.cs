/*
 * Computes ground support for a tracked body from ten downward sensors and turns it into motor
 * velocity and a model pose. UpdateSupport samples five points along each tread, fits a surface
 * with BehemothRules.TreadSupport, eases the normal toward it and sets the target floor height.
 * Drive then builds a velocity that holds that ride height, or falls under gravity when there is
 * no support. Follow tilts and places the visual model each frame, interpolating the normal
 * between physics steps. Reset makes the next update snap to the ground instead of easing.
 */
using BepInEx;
using R2API;
using RoR2;
using UnityEngine;

namespace NormeRix.Behemoth.Runtime010 {
/// <summary>CharacterMotor grounding from tread sensors: step filtering, slope fitting and ride height.</summary>
internal sealed class BehemothGrounding {
    internal bool HasSupport { get; private set; }
    internal float GroundHeight { get { return targetFloor; } }
    internal Vector3 SurfaceNormal { get { return normal; } }
    internal float SurfaceSpeedLimit { get; private set; }
    private readonly CharacterBody body;
    private readonly Transform modelBase;
    private Vector3 normal = Vector3.up, previousNormal = Vector3.up, lastPosition, driveVelocity;
    private float targetFloor, heading, unsupportedTime, fallVelocity;
    private bool hadPosition, snap = true;
    /// <summary>
    /// Hit buffer reused by Sample. When it fills up, Sample switches to RaycastAll.
    /// </summary>
    private readonly RaycastHit[] hits = new RaycastHit[96];
    /// <summary>
    /// Hull-local x, height and z for each of the ten sensors. The strip holds up to three lateral
    /// samples per sensor.
    /// </summary>
    private readonly float[] xs = new float[10], ys = new float[10], zs = new float[10], strip = new float[3];

    /// <summary>
    /// The starting floor assumes the body's position is the center of a capsule of height Height.
    /// </summary>
    internal BehemothGrounding(CharacterBody body, Transform modelBase) { this.body = body; this.modelBase = modelBase; targetFloor = body.transform.position.y - BehemothConfig.Height * .5f; }

    /// <summary>
    /// With snap set, the next supported update takes the fitted normal outright, and Follow skips
    /// interpolation.
    /// </summary>
    internal void Reset() { snap = true; normal = previousNormal = Vector3.up; unsupportedTime = 0f; HasSupport = false; driveVelocity = Vector3.zero; fallVelocity = 0f; }

    private Vector3 MotorPosition() {
        CharacterMotor motor = body.characterMotor;
        // Prefers the kinematic motor's TransientPosition read through BehemothApi. It falls back
        // to the transform when that value is missing or is not a Vector3.
        return motor && motor.Motor != null && BehemothApi.Get(motor.Motor, "TransientPosition") is Vector3 position ? position : body.transform.position;
    }

    private int CollisionMask() {
        int mask = (int)LayerIndex.world.mask | (int)LayerIndex.defaultLayer.mask;
        CharacterMotor motor = body.characterMotor;
        object value = motor && motor.Motor != null ? BehemothApi.Get(motor.Motor, "CollidableLayers") : null;
        // Adds the motor's collidable layers to world and default, whether they come back as a
        // LayerMask or an int.
        if (value is LayerMask layerMask) mask |= layerMask.value; else if (value is int layerValue) mask |= layerValue;
        return mask;
    }

    /// <summary>
    /// Keeps the nearest qualifying hit below the ray origin. A hit is skipped if it is steeper
    /// than normal.y 0.3, higher than ignoreAboveFoot above the foot, the body's own collider, part
    /// of any character, or a non-kinematic rigidbody. Returns false, with height 0, when nothing
    /// qualifies.
    /// </summary>
    private bool Sample(Vector3 point, float foot, int mask, out float height) {
        float vertical = BehemothConfig.Height + BehemothConfig.Length * .6f;
        Vector3 origin = new Vector3(point.x, foot + vertical, point.z);
        float distance = vertical + BehemothConfig.Height + BehemothConfig.Length * .4f;
        int count = Physics.RaycastNonAlloc(origin, Vector3.down, hits, distance, mask, QueryTriggerInteraction.Ignore);
        RaycastHit[] found = hits;
        // A full buffer may have dropped hits, so every hit is fetched again.
        if (count == hits.Length) { found = Physics.RaycastAll(new Ray(origin, Vector3.down), distance, mask, QueryTriggerInteraction.Ignore); count = found.Length; }
        float best = Mathf.Infinity; height = 0f; bool supported = false;
        float ignoreAboveFoot = BehemothConfig.Height * .5f + BehemothConfig.Length * .25f;
        for (int i = 0; i < count; i++) {
            RaycastHit hit = found[i];
            if (!hit.collider || hit.normal.y < .3f || hit.point.y > foot + ignoreAboveFoot || BehemothTeleportPlacement.OwnCollider(hit.collider, body) ||
                hit.collider.GetComponentInParent<CharacterBody>() || hit.rigidbody && !hit.rigidbody.isKinematic) continue;
            if (hit.distance < best) { best = hit.distance; height = hit.point.y; supported = true; }
        }
        return supported;
    }

    internal void UpdateSupport(float hullHeading, float dt) {
        heading = hullHeading;
        Vector3 motorPosition = MotorPosition();
        // A move of more than twice Height in one step is compared squared against 4·Height². For
        // a Height of 3 that is 6 units, and the move is treated as a teleport that resets easing.
        if (hadPosition && (motorPosition - lastPosition).sqrMagnitude > BehemothConfig.Height * BehemothConfig.Height * 4f) { Reset(); }
        lastPosition = motorPosition; hadPosition = true;
        Quaternion running = Quaternion.Euler(0f, heading, 0f);
        Quaternion support = Quaternion.LookRotation(Vector3.ProjectOnPlane(running * Vector3.forward, normal), normal);
        Quaternion inverseRunning = Quaternion.Inverse(running);
        previousNormal = normal;
        float scale = BehemothConfig.EffectiveScale;
        float foot = motorPosition.y - BehemothConfig.Height * .5f;
        int mask = CollisionMask();
        for (int side = 0; side < 2; side++) for (int offset = 0; offset < 5; offset++) {
            int sensor = side * 5 + offset;
            // Sensors sit at x ±24 and z -36, -16, 4, 24, 44, multiplied by EffectiveScale and
            // laid on the currently tilted hull.
            Vector3 compatible = support * new Vector3((side == 0 ? -24f : 24f) * scale, 0f, (-36f + offset * 20f) * scale);
            // Stored in the hull's heading frame so that TreadSupport fits in hull coordinates.
            Vector3 local = inverseRunning * compatible;
            xs[sensor] = local.x; zs[sensor] = local.z;
            // Sampled ahead by one step of the current drive velocity.
            Vector3 point = motorPosition + compatible + driveVelocity * dt;
            int valid = 0;
            // A three-sample lateral strip; the median keeps one outlying sample from deciding the sensor height.
            for (int sample = -1; sample <= 1; sample++) if (Sample(point + running * Vector3.right * (sample * .8f * scale), foot, mask, out float sampledHeight)) strip[valid++] = sampledHeight;
            if (valid == 3) {
                float low = Mathf.Min(strip[0], Mathf.Min(strip[1], strip[2]));
                float high = Mathf.Max(strip[0], Mathf.Max(strip[1], strip[2]));
                // Sum minus min minus max is the median: samples 1.0, 1.2 and 5.0 give 1.2.
                ys[sensor] = strip[0] + strip[1] + strip[2] - low - high;
            } else if (valid > 0) ys[sensor] = valid == 2 ? Mathf.Max(strip[0], strip[1]) : strip[0];
            else ys[sensor] = float.NaN;
        }
        if (BehemothRules.TreadSupport(xs, ys, zs, Mathf.Tan(.9599311f), out float supportFit, out float slopeX, out float slopeZ)) {
            // The fitted slopes are treated as height gradients along local x and z, then rotated
            // into world space by the heading.
            Vector3 local = new Vector3(-slopeX, 1f, -slopeZ).normalized;
            Vector3 compatible = running * local;
            // Outside a snap, the normal turns at most 45 degrees per second. For example, dt 0.02
            // allows 0.9 degrees per step.
            normal = snap ? compatible : Vector3.RotateTowards(normal, compatible, 45f * Mathf.Deg2Rad * dt, 0f).normalized;
            if (snap) previousNormal = normal;
            Vector3 gradientLocal = Quaternion.Inverse(running) * normal;
            // The gradient is taken from the eased normal rather than the raw fit, so the
            // clearance matches the tilt in use. A 0.05 margin is added on top.
            targetFloor = BehemothRules.TreadClearance(xs, ys, zs, -gradientLocal.x / gradientLocal.y, -gradientLocal.z / gradientLocal.y, supportFit) + .05f;
            HasSupport = true; unsupportedTime = 0f; fallVelocity = 0f;
        } else { unsupportedTime += dt; if (unsupportedTime > .08f) HasSupport = false;
            // When the motor still reports grounded, a single sample under the center restores
            // support.
            if (!HasSupport && body.characterMotor && body.characterMotor.isGrounded && Sample(motorPosition, foot, mask, out float fallback)) { targetFloor = fallback + .05f; HasSupport = true; fallVelocity = 0f; }
        }
    }

    /// <summary>
    /// Extra height for a capsule resting on a slope, with normal.y clamped to at least 0.55. For
    /// radius 2 and normal.y 0.8 this gives 2·(1.25−1) = 0.5.
    /// </summary>
    private float CapsuleLift { get { return BehemothConfig.MotorRadius * (1f / Mathf.Max(.55f, normal.y) - 1f); } }

    internal void Drive(ref Vector3 velocity, Vector3 input, float speed, float dt) {
        // Non-finite input becomes zero and a non-finite speed becomes 0, so nothing non-finite
        // reaches the motor.
        if (!BehemothRules.Finite(input.x) || !BehemothRules.Finite(input.y) || !BehemothRules.Finite(input.z)) input = Vector3.zero;
        SurfaceSpeedLimit = BehemothRules.Finite(speed) ? Mathf.Max(0f, speed) : 0f;
        float magnitude = Mathf.Min(1f, Mathf.Sqrt(input.sqrMagnitude));
        Vector3 horizontal = Vector3.ProjectOnPlane(input, Vector3.up);
        if (horizontal.sqrMagnitude > 1e-5f) horizontal = horizontal.normalized * magnitude;
        // With support, the direction is laid along the surface while keeping the input magnitude,
        // which is capped at 1.
        if (HasSupport && horizontal.sqrMagnitude > 1e-5f) horizontal = Vector3.ProjectOnPlane(horizontal, normal).normalized * magnitude;
        // Drive velocity approaches its target at 12 units/s² while steering and brakes at 20 when
        // input is near zero.
        driveVelocity = Vector3.MoveTowards(driveVelocity, horizontal * SurfaceSpeedLimit, dt * (horizontal.sqrMagnitude > .01f ? 12f : 20f));
        float vertical;
        if (HasSupport) {
            float desired = targetFloor + BehemothConfig.Height * .5f + CapsuleLift;
            // Asks for the velocity that reaches the desired center height within one step,
            // clamped to ±18.
            vertical = Mathf.Clamp((desired - MotorPosition().y) / Mathf.Max(.001f, dt), -18f, 18f);
        } else { fallVelocity += Physics.gravity.y * dt; vertical = fallVelocity; }
        velocity = new Vector3(driveVelocity.x, vertical, driveVelocity.z);
        // The whole vector, including the vertical correction, is scaled down to the surface speed
        // limit.
        if (HasSupport) velocity = LimitSurfaceVelocity(velocity);
    }

    /// <summary>Caps a velocity to the current surface speed limit.</summary>
    internal Vector3 LimitSurfaceVelocity(Vector3 velocity) {
        if (!BehemothRules.Finite(velocity.x) || !BehemothRules.Finite(velocity.y) || !BehemothRules.Finite(velocity.z))
            return Vector3.zero;
        float magnitude = Mathf.Sqrt(velocity.sqrMagnitude);
        // For example, (6, 8, 0) against a limit of 5 has magnitude 10 and scales by 0.5 to (3, 4,
        // 0).
        return magnitude > SurfaceSpeedLimit && magnitude > 1e-5f ? velocity * (SurfaceSpeedLimit / magnitude) : velocity;
    }

    internal void Follow(float hullHeading, float dt) {
        Quaternion running = Quaternion.Euler(0f, hullHeading, 0f);
        // Fraction of the current fixed step already elapsed, from 0 to 1, used to blend the
        // normal for each rendered frame.
        float fixedStep = Mathf.Clamp01((Time.time - Time.fixedTime) / Mathf.Max(.001f, Time.fixedDeltaTime));
        Vector3 render = snap ? normal : Vector3.Slerp(previousNormal, normal, fixedStep).normalized;
        Quaternion support = Quaternion.LookRotation(Vector3.ProjectOnPlane(running * Vector3.forward, render), render);
        modelBase.rotation = support;
        // Same lift formula as CapsuleLift but on the blended normal, and 0 without support.
        float lift = HasSupport ? BehemothConfig.MotorRadius * (1f / Mathf.Max(.55f, render.y) - 1f) : 0f;
        modelBase.position = body.transform.position - Vector3.up * (BehemothConfig.Height * .5f + lift);
        // After the first Follow the pose eases, until Reset sets snap again.
        snap = false;
    }
}
}
