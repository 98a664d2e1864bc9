/*
 * Drives the tank body each frame. It handles ground support and movement through a wrapper around
 * the kinematic motor's controller, a hull heading that turns toward move input, turret aim on the
 * visual rig, and engine, churn, drive and yaw sound loops. Start reparents the model under the
 * hull, configures the capsule, creates BehemothGrounding and installs the collision filter; on
 * the server it also lifts the body onto any floor found above its bottom. Once the filter
 * replaces the motor's CharacterController, the motor calls BeforeMotor, DriveMotor and
 * AfterMotor. Without the filter, or without effective authority, FixedUpdate updates support
 * instead.
 */
using BepInEx;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using UnityEngine.AddressableAssets;
using System.Linq;
using KinematicCharacterController;
using RoR2.CharacterAI;
using HG;
using RoR2.Projectile;

namespace NormeRix.Behemoth.Runtime010
{
    /// <summary>
    /// Order 1000 runs this component's callbacks after components with the default order within
    /// each phase.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    public sealed class BehemothBodyDriver : MonoBehaviour
    {
        internal CharacterBody Body;
        internal BehemothVisualRig Rig;
        /// <summary>
        /// While set, move input and velocity are zeroed, the driven speed is 0 and the heading
        /// stops turning.
        /// </summary>
        internal bool TeleportLocked;
        private Transform hull;
        private BehemothAudioVoice engine, churn, drive, yawSound;
        private float warmup, lastHullYaw, lastTurretYaw;
        private float heading;
        private float nextSoundCheck;
        private BehemothGrounding grounding;
        private BehemothMotorCollisionFilter collisionFilter;

        internal void ResetGrounding()
        {
            if (grounding != null) grounding.Reset();
        }

        private void InstallCollisionFilter()
        {
            // Called every FixedUpdate, but does nothing once the filter is in place. It returns
            // without change while the motor or its controller cannot be read.
            if (OwnDeckFilterReady || !Body || !Body.characterMotor || Body.characterMotor.Motor == null) return;
            var motor = Body.characterMotor.Motor;
            var original = BehemothApi.Get(motor, "CharacterController") as ICharacterController;
            if (original == null) return;
            // The wrapper keeps the previous controller. Its predicate is true for a null collider
            // or one that BehemothTeleportPlacement.OwnCollider assigns to this body, and the
            // three callbacks run around the motor step.
            collisionFilter = new BehemothMotorCollisionFilter(
                original,
                c => !c || (Body && BehemothTeleportPlacement.OwnCollider(c, Body)),
                BeforeMotor,
                DriveMotor,
                AfterMotor);
            // If the replacement cannot be written, the field is cleared, so OwnDeckFilterReady
            // stays false and FixedUpdate keeps updating support.
            if (!BehemothApi.TrySet(motor, "CharacterController", collisionFilter)) collisionFilter = null;
        }

        /// <summary>
        /// True only while the motor still holds this exact filter. If the controller is replaced,
        /// this turns false and InstallCollisionFilter tries again.
        /// </summary>
        internal bool OwnDeckFilterReady =>
            Body && Body.characterMotor && Body.characterMotor.Motor != null &&
            collisionFilter != null && ReferenceEquals(BehemothApi.Get(Body.characterMotor.Motor, "CharacterController"), collisionFilter);

        private void BeforeMotor(float dt)
        {
            if (grounding != null) grounding.UpdateSupport(heading, dt);
        }

        private void DriveMotor(ref Vector3 velocity, float dt)
        {
            if (grounding == null || !Body || !Body.healthComponent || !Body.healthComponent.alive) return;
            float speed = Body.moveSpeed;
            // Uses the motor's walkSpeed when it reads as a finite float, otherwise the body's
            // moveSpeed.
            if (BehemothApi.Get(Body.characterMotor, "walkSpeed") is float vanilla && BehemothRules.Finite(vanilla)) speed = vanilla;
            Vector3 input = !TeleportLocked && Body.inputBank ? Body.inputBank.moveVector : Vector3.zero;
            // Takes its direction from the motor's moveDirection and its length from the input,
            // capped at 1. An input of length .5 yields length .5 along moveDirection.
            if (input.sqrMagnitude > .001f && BehemothApi.Get(Body.characterMotor, "moveDirection") is Vector3 moveDirection)
                input = moveDirection.normalized * Mathf.Min(1, input.magnitude);
            grounding.Drive(ref velocity, input, TeleportLocked ? 0 : speed, dt);
            Body.characterMotor.velocity = velocity;
            Body.characterMotor.rootMotion = Vector3.zero;
        }

        private void AfterMotor(float dt)
        {
            if (grounding == null || !grounding.HasSupport || !Body || !Body.characterMotor ||
                !Body.healthComponent || !Body.healthComponent.alive)
                return;
            var motor = Body.characterMotor;
            // Reads the kinematic motor's BaseVelocity when available, otherwise
            // CharacterMotor.velocity, and writes the limited result to both so they agree.
            var velocity = BehemothApi.Get(motor.Motor, "BaseVelocity") is Vector3 v ? v : motor.velocity;
            velocity = grounding.LimitSurfaceVelocity(velocity);
            BehemothApi.TrySet(motor.Motor, "BaseVelocity", velocity);
            motor.velocity = velocity;
        }

        private void Start()
        {
            Body = GetComponent<CharacterBody>();
            var model = GetComponent<ModelLocator>();
            hull = model.modelBaseTransform;
            // With automatic model placement and floor normalization off, the hull transform is
            // left to grounding.Follow.
            BehemothApi.TrySet(model, "autoUpdateModelTransform", false);
            BehemothApi.TrySet(model, "normalizeToFloor", false);
            if (model.modelTransform.parent != hull) model.modelTransform.SetParent(hull, false);
            Rig = GetComponent<ModelLocator>().modelTransform.GetComponentInChildren<BehemothVisualRig>();
            if (Rig)
            {
                Rig.Bind();
                Rig.yawDegreesPerSecond = BehemothSupportSettings.HubSpin.Value;
                Rig.pitchDegreesPerSecond = 0;
            }
            BehemothApi.ConfigureCapsule(Body);
            BehemothApi.RefreshCameraZoom();
            heading = hull.eulerAngles.y;
            grounding = new BehemothGrounding(Body, hull);
            InstallCollisionFilter();
            BehemothPlugin.Log.LogInfo("Behemoth motor own-deck query filter: " + OwnDeckFilterReady +
                "; ground controller initialized");
            if (NetworkServer.active)
            {
                // Casts down from half a body height above the origin over two body heights. If
                // the floor is more than .1 above the capsule bottom, the body is raised so its
                // bottom sits .15 above the floor. For example, at height 4 and y 10 the bottom is
                // 8, a floor at 8.5 passes 8.1, and the new y is 10.65.
                float bodyRadius = BehemothConfig.Height * .5f;
                if (BehemothTeleportPlacement.Ground(Body, transform.position + Vector3.up * bodyRadius,
                        BehemothConfig.Height * 2, out var floor) && floor.point.y > transform.position.y - bodyRadius + .1f)
                    BehemothApi.Teleport(Body, new Vector3(transform.position.x, floor.point.y + bodyRadius + .15f, transform.position.z));
            }
            // Loops are skipped with a null graphics device. Churn, drive and yaw start silent and
            // are raised in LateUpdate.
            if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                engine = BehemothAudio.Play("EngineIdle", Body.corePosition, true, transform, 1, false, 1, 0);
                churn = BehemothAudio.Play("EngineChurn", Body.corePosition, true, transform, 1, false, 0, 0);
                drive = BehemothAudio.Play("EngineDrive", Body.corePosition, true, transform, 1, false, 0, 0);
                yawSound = BehemothAudio.Play("TankYaw", Body.corePosition, true, transform, 0.7f, false, 0, 0);
                if (churn) churn.SetAudibility(0);
                if (drive) drive.SetAudibility(0);
                if (yawSound) yawSound.SetAudibility(0);
            }
            lastHullYaw = hull.eulerAngles.y;
            lastTurretYaw = Rig && Rig.turretYaw ? Rig.turretYaw.localEulerAngles.y : 0;
        }

        private void FixedUpdate()
        {
            if (!Body || !Body.healthComponent || !Body.healthComponent.alive) { StopSounds(); return; }
            InstallCollisionFilter();
            // When the motor callbacks are not running, support is updated here on the physics
            // tick instead.
            if (grounding != null && (!Body.hasEffectiveAuthority || !OwnDeckFilterReady))
                grounding.UpdateSupport(heading, Time.fixedDeltaTime);
            if (TeleportLocked)
            {
                if (Body.inputBank) Body.inputBank.moveVector = Vector3.zero;
                if (Body.characterMotor) Body.characterMotor.velocity = Vector3.zero;
            }
        }

        private void LateUpdate()
        {
            if (!Body || !Body.inputBank || !hull || !Rig || grounding == null) return;
            var input = Vector3.ProjectOnPlane(Body.inputBank.moveVector, Vector3.up);
            if (Body.healthComponent && Body.healthComponent.alive)
            {
                var planarVelocity = Body.characterMotor
                    ? Vector3.ProjectOnPlane(Body.characterMotor.velocity, Vector3.up)
                    : Vector3.zero;
                warmup += Time.deltaTime;
                // Feeds EngineGains the warmup progress and the planar speed as a fraction of the
                // configured MoveSpeed, where the divisor is at least 1, producing idle, churn and
                // drive audibility.
                BehemothRules.EngineGains(warmup / BehemothFeatures.Data.engineWarmup,
                    Mathf.Clamp01(planarVelocity.magnitude / Mathf.Max(1, BehemothConfig.MoveSpeed.Value)), out float e, out float c, out float d);
                if (engine) engine.SetAudibility(e); if (churn) churn.SetAudibility(c); if (drive) drive.SetAudibility(d);
            }
            if (!TeleportLocked && input.sqrMagnitude > .01f)
                heading = Mathf.MoveTowardsAngle(heading, Mathf.Atan2(input.x, input.z) * Mathf.Rad2Deg, 70 * Time.deltaTime);
            grounding.Follow(heading, Time.deltaTime);
            // Runs every frame, so renderers added later outside the rig are also hidden.
            HideDonorRenderers();
            // Once per second of real time, recreates any loop voice that has been destroyed.
            if (Time.unscaledTime >= nextSoundCheck) { nextSoundCheck = Time.unscaledTime + 1; EnsureLoops(); }
            Rig.yawDegreesPerSecond = BehemothSupportSettings.HubSpin.Value;
            Rig.AimWorld(Body.inputBank.aimDirection);
            float turret = Rig.turretYaw ? Rig.turretYaw.localEulerAngles.y : 0;
            // The rotation rate is the combined hull and turret yaw change in degrees per second.
            // At 65 or more the yaw sound is at full level, and 32.5 gives .5.
            float changing = (Mathf.Abs(Mathf.DeltaAngle(lastHullYaw, hull.eulerAngles.y)) +
                Mathf.Abs(Mathf.DeltaAngle(lastTurretYaw, turret))) / Mathf.Max(.001f, Time.deltaTime);
            if (yawSound) yawSound.SetAudibility(Mathf.Clamp01(changing / 65));
            lastHullYaw = hull.eulerAngles.y; lastTurretYaw = turret;
        }

        private void HideDonorRenderers()
        {
            var model = GetComponent<ModelLocator>().modelTransform;
            foreach (var r in model.GetComponentsInChildren<Renderer>(true))
                if (!r.transform.IsChildOf(Rig.transform)) { r.enabled = false; r.forceRenderingOff = true; }
        }

        private void EnsureLoops()
        {
            if (!Body || !Body.healthComponent.alive) return;
            if (!engine) engine = BehemothAudio.Play("EngineIdle", Body.corePosition, true, transform, 1, false, 1, 0);
            if (!churn) churn = BehemothAudio.Play("EngineChurn", Body.corePosition, true, transform, 1, false, 0, 0);
            if (!drive) drive = BehemothAudio.Play("EngineDrive", Body.corePosition, true, transform, 1, false, 0, 0);
            if (!yawSound) yawSound = BehemothAudio.Play("TankYaw", Body.corePosition, true, transform, 0.7f, false, 0, 0);
        }

        private void StopSounds()
        {
            if (engine) engine.Release(); if (churn) churn.Release();
            if (drive) drive.Release(); if (yawSound) yawSound.Release();
        }
        /// <summary>
        /// Disabling releases the loops and clears TeleportLocked, so the body is unlocked when it
        /// is re-enabled.
        /// </summary>
        private void OnDisable() { StopSounds(); TeleportLocked = false; }
    }
}
