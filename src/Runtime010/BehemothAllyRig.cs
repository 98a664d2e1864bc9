/*
 * Places an ally vehicle's visual model on its physics body and poses its turret. Bind caches the
 * body, model data and kind, finds the vehicle, turret yaw, gun pitch, muzzle and wheel transforms
 * by name, then grounds and poses once. Ground runs each step and follows terrain with raycasts,
 * turning the hull toward its motion. When tank steering is on it hands off to GroundTank, which
 * uses the hull yaw from Steer, or a client-side prediction, and adds a smoothed four-corner tilt;
 * both paths spin the wheels by the distance travelled. Aim, AimAt and Rest step the turret angles
 * toward a goal at per-kind rates, and Apply writes those angles into the turret transforms.
 */
using System;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace NormeRix.Behemoth.Runtime010
{
    public sealed class BehemothAllyRig : MonoBehaviour
    {
        private CharacterBody body;
        private ModelLocator locator;
        private BehemothAllyModel data;
        private BehemothAllyKind kind;
        private Transform[] wheels = Array.Empty<Transform>();
        private float[] wheelRadius = Array.Empty<float>();
        private float[] wheelAngle = Array.Empty<float>();
        /// <summary>
        /// Body position at the last grounding; both grounding paths take travel and wheel spin
        /// from the difference.
        /// </summary>
        private Vector3 wheelLast;
        private Transform visual;
        private Transform yaw;
        private Transform pitch;
        private Transform muzzle;
        private float motorHeight;
        private float currentYaw;
        private float currentPitch;
        private float hullYaw;
        /// <summary>
        /// Set by Steer and cleared by GroundTank, so GroundTank's client prediction runs only on
        /// steps with no Steer call.
        /// </summary>
        private bool steeredThisStep;
        private bool tiltReady;
        /// <summary>
        /// The first tilt snaps straight to its target; later tilts are smoothed toward it.
        /// </summary>
        private Quaternion tiltRotation = Quaternion.identity;

        internal bool Ready => visual && yaw && pitch && muzzle;

        /// <summary>
        /// Needs the config switch on and a body. Kind 0 and DropZone are excluded, and Ground
        /// treats both as airborne. An object that also has BehemothTitan is excluded too.
        /// </summary>
        internal bool Steers =>
            BehemothConfig.TankSteering != null && BehemothConfig.TankSteering.Value &&
            body && kind != BehemothAllyKind.DropZone && kind != 0 &&
            !GetComponent<BehemothTitan>();

        internal Vector3 HullForward => BehemothTankSteering.Forward(hullYaw);

        /// <summary>
        /// Returns the throttle from the tank step and marks the step steered, so GroundTank does
        /// not step the yaw a second time.
        /// </summary>
        internal float Steer(Vector3 move, float dt, bool allowReverse)
        {
            var step = BehemothTankSteering.Step(hullYaw, move,
                BehemothAllyCombatRules.YawRate(kind), dt, allowReverse);
            hullYaw = step.Yaw;
            steeredThisStep = true;
            return step.Throttle;
        }

        /// <summary>
        /// With no visual found, falls back to half the motor height below the body.
        /// </summary>
        internal Vector3 GroundPoint =>
            visual ? visual.position : transform.position - Vector3.up * (motorHeight * 0.5f);

        internal Vector3 Muzzle => muzzle ? muzzle.position : (body ? body.corePosition : transform.position);

        /// <summary>
        /// Medium and Megaron use the pitch transform's forward axis; other kinds use the
        /// pivot-to-muzzle line. It is zero when those transforms are missing.
        /// </summary>
        internal Vector3 Barrel => muzzle && pitch
            ? kind == BehemothAllyKind.Medium || kind == BehemothAllyKind.Megaron
                ? pitch.rotation * Vector3.forward
                : (muzzle.position - pitch.position).normalized
            : Vector3.zero;

        /// <summary>
        /// Converts between Unity vectors and the plain point type that the combat rule functions
        /// take.
        /// </summary>
        internal static BehemothAllyPoint Point(Vector3 p) => new BehemothAllyPoint(p.x, p.y, p.z);
        internal static Vector3 Vector(BehemothAllyPoint p) => new Vector3(p.X, p.Y, p.Z);

        /// <summary>
        /// Each early return leaves Ready false and the wheel arrays empty, so the turret methods
        /// do nothing; Ground still exits when visual is missing.
        /// </summary>
        internal void Bind(CharacterBody owner, ModelLocator model,
            BehemothAllyModel payload, BehemothAllyKind role, float height)
        {
            body = owner;
            locator = model;
            data = payload;
            kind = role;
            motorHeight = height;
            hullYaw = transform.eulerAngles.y;
            if (!locator) return;
            visual = BehemothVisualRig.Find(locator.modelTransform, "AllyVehicleModel");
            if (!visual) return;
            yaw = BehemothVisualRig.Find(visual, "AllyTurretYaw");
            pitch = BehemothVisualRig.Find(visual, "AllyGunPitch");
            muzzle = BehemothVisualRig.Find(visual, "AllyMuzzle");
            // Wheels are every descendant, inactive ones included, whose name starts with "wheels"
            // in any letter case.
            wheels = visual.GetComponentsInChildren<Transform>(true)
                .Where(t => t.name.StartsWith("wheels", StringComparison.OrdinalIgnoreCase)).ToArray();
            // Radius is the largest mesh y-extent among same-named wheels within 0.01 of the same
            // local position, with a floor of 0.08 to keep spin finite. Each match must have a
            // MeshFilter with a mesh.
            wheelRadius = wheels.Select(t => Mathf.Max(0.08f,
                wheels.Where(w => w.name == t.name && (w.localPosition - t.localPosition).sqrMagnitude < 0.0001f)
                    .Max(w => w.GetComponent<MeshFilter>().sharedMesh.bounds.extents.y))).ToArray();
            wheelAngle = new float[wheels.Length];
            wheelLast = transform.position;
            // The turret starts at the model's neutral barrel direction, the same pose that Rest
            // returns to.
            currentYaw = BehemothAllyCombatRules.Yaw(Point(data.barrelForward));
            currentPitch = BehemothAllyCombatRules.Elevation(Point(data.barrelForward));
            Ground();
            Apply();
        }

        internal void Ground()
        {
            if (!visual || !body) return;
            if (Steers) { GroundTank(); return; }
            // Defaults to half the motor height below the body when no usable ground is hit.
            Vector3 origin = transform.position - Vector3.up * (motorHeight * 0.5f);
            Vector3 normal = Vector3.up;
            Vector3 rayOrigin = transform.position + Vector3.up * 8;
            var layers = LayerIndex.world.mask;
            // Casts from 8 units above; a normal y above 0.45 rejects surfaces steeper than about
            // 63 degrees.
            if (Physics.Raycast(rayOrigin, Vector3.down, out var hit, motorHeight + 48, layers,
                    QueryTriggerInteraction.Ignore) && hit.normal.y > 0.45f)
            {
                bool air = kind == 0 || kind == BehemothAllyKind.DropZone;
                // Airborne kinds snap to any hit, while ground kinds snap only within 4 units of
                // their expected ground height.
                if (air || Mathf.Abs(hit.point.y - origin.y) < 4)
                {
                    origin = new Vector3(transform.position.x, hit.point.y + 0.025f, transform.position.z);
                    normal = hit.normal;
                    Vector3 sum = normal;
                    int samples = 1;
                    // Four probes at 0.32 of width and length, turned by hull yaw, are averaged
                    // with the centre normal; e.g. with all five hitting, the sum is divided by 5.
                    foreach (var offset in new[] { Vector3.right * data.width * 0.32f, Vector3.left * data.width * 0.32f,
                        Vector3.forward * data.length * 0.32f, Vector3.back * data.length * 0.32f })
                        if (Physics.Raycast(origin + Quaternion.Euler(0, hullYaw, 0) * offset + Vector3.up * 3,
                                Vector3.down, out var guess, 6, layers, QueryTriggerInteraction.Ignore)
                            && guess.normal.y > 0.45f) { sum += guess.normal; samples++; }
                    normal = (sum / samples).normalized;
                }
            }
            var delta = transform.position - wheelLast;
            bool airKind = kind == 0 || kind == BehemothAllyKind.DropZone;
            // Moves of 5 units or more are treated as jumps and do not turn the hull.
            if (!airKind && delta.sqrMagnitude > 1e-5f && delta.sqrMagnitude < 25)
            {
                var flat = delta; flat.y = 0;
                if (flat.sqrMagnitude > 0.001f)
                    hullYaw = BehemothAllyCombatRules.StepAngle(hullYaw,
                        Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg,
                        BehemothAllyCombatRules.YawRate(kind) * 0.75f, delta.magnitude / Mathf.Max(0.1f, body.moveSpeed));
            }
            var facing = Quaternion.Euler(0, hullYaw, 0) * Vector3.forward;
            // Projecting onto the ground plane makes the model pitch with the slope while it keeps
            // the hull heading.
            facing = Vector3.ProjectOnPlane(facing, normal).normalized;
            visual.position = origin;
            visual.rotation = Quaternion.LookRotation(facing.sqrMagnitude > 0.001f ? facing : Vector3.forward, normal);
            // Signed travel along the model forward spins wheels backward in reverse; e.g. 0.5
            // units on a 0.25 radius adds 2 rad, about 114.6 degrees.
            float travel = Vector3.Dot(transform.position - wheelLast, visual.forward);
            wheelLast = transform.position;
            if (Mathf.Abs(travel) < 5)
                for (int index = 0; index < wheels.Length; index++)
                { wheelAngle[index] += travel / wheelRadius[index] * Mathf.Rad2Deg;
                  wheels[index].localRotation = Quaternion.Euler(wheelAngle[index], 0, 0); }
        }

        private void GroundTank()
        {
            Vector3 point = transform.position - Vector3.up * (motorHeight * 0.5f);
            float dt = Time.inFixedTimeStep ? Time.fixedDeltaTime : Time.deltaTime;
            // On clients, when Steer was not called, yaw is predicted from input and then pulled
            // toward the observed velocity; deltas of 5 units or more are skipped.
            if (!steeredThisStep && !NetworkServer.active)
            {
                if (body.inputBank)
                    hullYaw = BehemothTankSteering.Step(hullYaw, body.inputBank.moveVector,
                        BehemothAllyCombatRules.YawRate(kind), dt, false).Yaw;
                var delta = transform.position - wheelLast;
                if (dt > 0f && delta.sqrMagnitude < 25f)
                    hullYaw = BehemothTankSteering.Observe(hullYaw, delta / dt, dt);
            }
            steeredThisStep = false;
            if (Physics.Raycast(transform.position + Vector3.up * 8, Vector3.down, out var hit,
                    motorHeight + 48, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                && hit.normal.y > 0.45f && Mathf.Abs(hit.point.y - point.y) < 4)
                point = new Vector3(transform.position.x, hit.point.y + 0.025f, transform.position.z);

            // A null SlopeTilt config means a factor of 1, and zero or below turns tilting off.
            float tilt = BehemothConfig.SlopeTilt != null ? BehemothConfig.SlopeTilt.Value : 1f;
            Quaternion roll = Quaternion.Euler(0, hullYaw, 0);
            // Corner heights are sampled over 0.9 of the vehicle's length and width.
            if (tilt > 0f && BehemothTankSteering.Corners(point, hullYaw,
                    data.length * 0.9f, data.width * 0.9f, 3f + data.height * 0.5f, 4f,
                    LayerIndex.world.mask, point.y, out float fl, out float fr, out float rl, out float rr,
                    out int samples, null))
            {
                roll = BehemothTankSteering.Tilt(hullYaw, fl, fr, rl, rr,
                    data.length * 0.9f, data.width * 0.9f, tilt, 35f);
                float mean = (fl + fr + rl + rr) * 0.25f;
                // The hull rises to the mean corner height only when within 2 units, and this
                // never lowers it.
                if (Mathf.Abs(mean - point.y) < 2f) point.y = Mathf.Max(point.y, mean);
            }

            var yawOnly = Quaternion.Euler(0, hullYaw, 0);
            // The tilt is stored relative to yaw, so a new hull yaw applies at once while only the
            // tilt eases; factor 1-exp(-14dt) is about 0.208 at dt 1/60.
            var target = Quaternion.Inverse(yawOnly) * roll;
            if (!tiltReady) { tiltRotation = target; tiltReady = true; }
            else tiltRotation = Quaternion.Slerp(tiltRotation, target, 1f - Mathf.Exp(-14f * Mathf.Max(0f, dt)));
            visual.position = point;
            visual.rotation = yawOnly * tiltRotation;

            float travel = Vector3.Dot(transform.position - wheelLast, visual.forward);
            wheelLast = transform.position;
            if (Mathf.Abs(travel) < 5)
                for (int index = 0; index < wheels.Length; index++)
                {
                    wheelAngle[index] += travel / wheelRadius[index] * Mathf.Rad2Deg;
                    wheels[index].localRotation = Quaternion.Euler(wheelAngle[index], 0, 0);
                }
        }

        /// <summary>
        /// Velocity is read in the vehicle frame, so the turret angles stay relative to the hull.
        /// </summary>
        internal void Aim(Vector3 velocity, float delta)
        {
            if (!Ready || velocity.sqrMagnitude < 0.001f) return;
            var local = Point(visual.InverseTransformDirection(velocity));
            currentYaw = BehemothAllyCombatRules.StepAngle(currentYaw,
                BehemothAllyCombatRules.Yaw(local), BehemothAllyCombatRules.YawRate(kind), delta);
            currentPitch = BehemothAllyCombatRules.StepPitch(currentPitch,
                BehemothAllyCombatRules.Elevation(local), BehemothAllyCombatRules.PitchRate(kind), delta);
            Apply();
        }

        /// <summary>
        /// Kinds other than Medium and Megaron aim along the launch direction from the combat
        /// rules.
        /// </summary>
        internal void AimAt(Vector3 goal, float delta)
        {
            if (!Ready) return;
            var launch = BehemothAllyCombatRules.Launch(kind, Point(Muzzle), Point(goal));
            var mechanical = Vector(launch);
            if (kind != BehemothAllyKind.Medium && kind != BehemothAllyKind.Megaron) { Aim(mechanical, delta); return; }

            // Medium aims 1.5*t^2 above the goal, with t the distance over 180 and at least 0.03;
            // e.g. 90 units gives t 0.5 and 0.375 up.
            float time = Mathf.Max(0.03f, (goal - Muzzle).magnitude / 180f);
            var relative = visual.InverseTransformDirection(
                goal + Vector3.up * ((kind == BehemothAllyKind.Medium ? 1.5f : 0f) * time * time)
                     - visual.position) - data.gunPivot;
            var hinge = data.muzzle - data.gunPivot;
            double horizontal = relative.x * relative.x + relative.z * relative.z;
            // When the goal lies inside the muzzle's sideways offset circle there is no yaw
            // solution, so the launch direction is used.
            if (horizontal <= hinge.x * hinge.x + 1e-5) { Aim(mechanical, delta); return; }
            double range = Math.Sqrt(horizontal);
            double along = Math.Sqrt(horizontal - hinge.x * hinge.x);
            double distance = Math.Sqrt(relative.y * relative.y + along * along);
            // Subtracting asin(offset/range) turns the gun so that the offset muzzle line, not the
            // pivot line, passes through the goal; pitch does the same with the vertical offset.
            float yawGoal = (float)((Math.Atan2(relative.x, relative.z)
                - Math.Asin(Math.Max(-1, Math.Min(1, hinge.x / range))))
                * 180 / Math.PI);
            float pitchGoal = (float)((Math.Atan2(relative.y, along)
                - Math.Asin(Math.Max(-1, Math.Min(1, hinge.y / distance))))
                * 180 / Math.PI);
            currentYaw = BehemothAllyCombatRules.StepAngle(currentYaw, yawGoal,
                BehemothAllyCombatRules.YawRate(kind), delta);
            currentPitch = BehemothAllyCombatRules.StepPitch(currentPitch, pitchGoal,
                BehemothAllyCombatRules.PitchRate(kind), delta);
            Apply();
        }

        /// <summary>
        /// Medium and Megaron take plain angles. Other kinds yaw relative to the neutral barrel
        /// yaw, and pitch is the rotation from the model barrel to the aimed direction, so the
        /// neutral pose gives no rotation.
        /// </summary>
        internal void Apply()
        {
            if (!Ready) return;
            if (kind == BehemothAllyKind.Medium || kind == BehemothAllyKind.Megaron)
            {
                yaw.localRotation = Quaternion.Euler(0, currentYaw, 0);
                pitch.localRotation = Quaternion.Euler(-currentPitch, 0, 0);
                return;
            }
            float neutral = BehemothAllyCombatRules.Yaw(Point(data.barrelForward));
            yaw.localRotation = Quaternion.Euler(0, currentYaw - neutral, 0);
            var direction = Quaternion.Euler(0, neutral, 0)
                * (Quaternion.Euler(-currentPitch, 0, 0) * Vector3.forward);
            pitch.localRotation = Quaternion.FromToRotation(data.barrelForward, direction);
        }

        internal void Rest(float delta)
        {
            if (!Ready) return;
            currentYaw = BehemothAllyCombatRules.StepAngle(currentYaw,
                BehemothAllyCombatRules.Yaw(Point(data.barrelForward)),
                BehemothAllyCombatRules.YawRate(kind), delta);
            currentPitch = BehemothAllyCombatRules.StepPitch(currentPitch,
                BehemothAllyCombatRules.Elevation(Point(data.barrelForward)),
                BehemothAllyCombatRules.PitchRate(kind), delta);
            Apply();
        }

        /// <summary>
        /// Uses the vehicle frame when a visual exists and world space otherwise.
        /// </summary>
        internal float MechanicalElevation(Vector3 desired)
            => BehemothAllyCombatRules.Elevation(Point(visual ? visual.InverseTransformDirection(desired) : desired));

        internal bool Aligned(Vector3 desired) => Ready && BehemothAllyCombatRules.Aligned(Point(Barrel), Point(desired));
    }
}
