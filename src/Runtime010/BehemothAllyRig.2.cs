/*
 * Poses an ally vehicle model on the ground and aims its turret. Bind must run first: it finds the
 * vehicle, turret yaw, gun pitch, muzzle and wheel transforms by name, measures each wheel's
 * radius, then calls Ground and Apply. On each call, Ground puts the chassis on terrain and tilts
 * it to an averaged surface normal. It also turns the hull toward horizontal movement and rolls
 * the wheels by the distance moved since the last call. Aim steps the stored turret yaw and pitch
 * toward a direction at per-kind rates, and Apply writes them into the model.
 */
using RoR2;
using System;
using System.Linq;
using UnityEngine;

namespace NormeRix.Behemoth.Runtime010;

public sealed class BehemothAllyRig : MonoBehaviour
{
    CharacterBody body;
    ModelLocator locator;
    BehemothAllyModel data;
    BehemothAllyKind kind;
    Transform[] wheels = Array.Empty<Transform>();
    float[] wheelRadius = Array.Empty<float>();
    float[] wheelAngle = Array.Empty<float>();
    Vector3 wheelLast;
    Transform visual, yaw, pitch, muzzle;
    float motorHeight, currentYaw, currentPitch, hullYaw;

    internal bool Ready => visual && yaw && pitch && muzzle;
    /// <summary>
    /// Falls back to the body's core position, then to this object's position, when no muzzle was
    /// found.
    /// </summary>
    internal Vector3 Muzzle => muzzle ? muzzle.position : body ? body.corePosition : transform.position;
    /// <summary>
    /// Direction from the pitch pivot to the muzzle; zero when either transform is missing.
    /// </summary>
    internal Vector3 Barrel => muzzle && pitch ? (muzzle.position - pitch.position).normalized : Vector3.zero;
    internal static BehemothAllyPoint Point(Vector3 p) => new(p.x, p.y, p.z);
    internal static Vector3 Vector(BehemothAllyPoint p) => new(p.X, p.Y, p.Z);

    internal void Bind(CharacterBody owner, ModelLocator model, BehemothAllyModel payload, BehemothAllyKind role, float height)
    {
        body = owner;
        locator = model;
        data = payload;
        kind = role;
        motorHeight = height;
        // The hull starts facing this object's current yaw; after that only Ground changes it.
        hullYaw = transform.eulerAngles.y;
        if (!locator) return;
        visual = BehemothVisualRig.Find(locator.modelTransform, "AllyVehicleModel");
        if (!visual) return;
        yaw = BehemothVisualRig.Find(visual, "AllyTurretYaw");
        pitch = BehemothVisualRig.Find(visual, "AllyGunPitch");
        muzzle = BehemothVisualRig.Find(visual, "AllyMuzzle");
        // Every descendant, including inactive ones, whose name starts with "wheels" in any letter
        // case.
        wheels = visual.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("wheels", StringComparison.OrdinalIgnoreCase)).ToArray();
        // Each wheel's radius is the largest mesh half-height among wheels with the same name
        // within 0.01 units of the same local position, with a minimum of .08. Every matched
        // transform must carry a MeshFilter with a mesh, because the lookup reads both.
        wheelRadius = wheels.Select(t => Mathf.Max(.08f, wheels.Where(w => w.name == t.name && (w.localPosition - t.localPosition).sqrMagnitude < .0001f)
            .Max(w => w.GetComponent<MeshFilter>().sharedMesh.bounds.extents.y))).ToArray();
        wheelAngle = new float[wheels.Length];
        wheelLast = transform.position;
        // Starts the pitch at the elevation the model's barrel already has, so the first Apply
        // does not change the gun's elevation.
        currentPitch = BehemothAllyCombatRules.Elevation(Point(data.barrelForward));
        Ground();
        Apply();
    }

    internal void Ground()
    {
        if (!visual || !body) return;
        // The expected ground level is half the motor height below the object; the ray starts 8
        // units up and reaches motorHeight plus 48.
        Vector3 feet = transform.position - Vector3.up * (motorHeight * .5f), normal = Vector3.up, chassis = feet;
        bool exactBase = kind == BehemothAllyKind.CommandTank || kind == BehemothAllyKind.DropZone;
        // Only surfaces with normal.y above .45, roughly 63 degrees of slope or less, are
        // accepted. Except for CommandTank and DropZone, the hit must also lie within 4 units of
        // the expected ground level. Otherwise the chassis stays at that level with an upright
        // normal.
        if (Physics.Raycast(transform.position + Vector3.up * 8, Vector3.down, out var hit, motorHeight + 48, LayerIndex.world.mask,
            QueryTriggerInteraction.Ignore) && hit.normal.y > .45f && (exactBase || Mathf.Abs(hit.point.y - feet.y) < 4))
        {
            chassis = new Vector3(transform.position.x, hit.point.y + .025f, transform.position.z);
            normal = hit.normal;
            var sum = normal;
            int samples = 1;
            // Four extra probes at 32% of the width and length, turned by the hull yaw. The final
            // normal averages the centre hit and each steep-free probe hit: with the centre and
            // two probes, it is their sum divided by 3.
            foreach (var offset in new[] { Vector3.right * data.width * .32f, Vector3.left * data.width * .32f,
                Vector3.forward * data.length * .32f, Vector3.back * data.length * .32f })
                if (Physics.Raycast(chassis + Quaternion.Euler(0, hullYaw, 0) * offset + Vector3.up * 3, Vector3.down, out var wheel,
                    6, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) && wheel.normal.y > .45f)
                { sum += wheel.normal; ++samples; }
            normal = (sum / samples).normalized;
        }
        var motion = transform.position - wheelLast;
        // Fixed bases never turn. Steps over 5 units (25 squared) are treated as jumps and
        // ignored. The turn runs at 75% of the turret yaw rate, over the time moveSpeed needs to
        // cover the distance; the .1 floor keeps a zero speed from dividing by zero.
        if (!exactBase && motion.sqrMagnitude > .00001f && motion.sqrMagnitude < 25)
        {
            var flat = motion; flat.y = 0;
            if (flat.sqrMagnitude > .001f) hullYaw = BehemothAllyCombatRules.StepAngle(hullYaw,
                Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg, BehemothAllyCombatRules.YawRate(kind) * .75f,
                motion.magnitude / Mathf.Max(.1f, body.moveSpeed));
        }
        var heading = Quaternion.Euler(0, hullYaw, 0) * Vector3.forward;
        // Flattening the heading onto the surface plane lets the hull pitch and roll with the
        // slope.
        heading = Vector3.ProjectOnPlane(heading, normal).normalized;
        visual.position = chassis;
        visual.rotation = Quaternion.LookRotation(heading.sqrMagnitude > .001f ? heading : Vector3.forward, normal);
        // Signed distance along the hull, so reversing turns the wheels backwards. It must be read
        // before wheelLast is updated.
        float travel = Vector3.Dot(transform.position - wheelLast, visual.forward);
        wheelLast = transform.position;
        if (Mathf.Abs(travel) < 5) for (int index = 0; index < wheels.Length; ++index)
        {
            // Arc length over radius gives radians: travel .5 on a .25 radius wheel adds 2
            // radians, about 114.6 degrees.
            wheelAngle[index] += travel / wheelRadius[index] * Mathf.Rad2Deg;
            wheels[index].localRotation = Quaternion.Euler(wheelAngle[index], 0, 0);
        }
    }

    internal void Aim(Vector3 velocity, float delta)
    {
        if (!Ready || velocity.sqrMagnitude < .001f) return;
        // Works in chassis space, so turret angles stay relative to the tilted hull.
        var local = visual.InverseTransformDirection(velocity); var desired = Point(local);
        currentYaw = BehemothAllyCombatRules.StepAngle(currentYaw, BehemothAllyCombatRules.Yaw(desired),
            BehemothAllyCombatRules.YawRate(kind), delta);
        currentPitch = BehemothAllyCombatRules.StepPitch(currentPitch, BehemothAllyCombatRules.Elevation(desired), BehemothAllyCombatRules.PitchRate(kind), delta);
        Apply();
    }

    internal void Apply()
    {
        if (!Ready) return;
        yaw.localRotation = Quaternion.Euler(0, currentYaw, 0);
        var actual = Quaternion.Euler(-currentPitch, 0, 0) * Vector3.forward;
        // Rotates the model's own barrel axis onto the direction with the current elevation,
        // whatever axis the mesh was built along.
        pitch.localRotation = Quaternion.FromToRotation(data.barrelForward, actual);
    }

    /// <summary>
    /// Uses chassis space when the vehicle transform exists and the raw direction otherwise.
    /// </summary>
    internal float MechanicalElevation(Vector3 desired) => BehemothAllyCombatRules.Elevation(Point(visual ? visual.InverseTransformDirection(desired) : desired));
    internal bool Aligned(Vector3 desired) => Ready && BehemothAllyCombatRules.Aligned(Point(Barrel), Point(desired));
}
