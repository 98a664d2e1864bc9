/*
 * Two server and client behaviours live here: one bends the tide's wave meshes and spray particles
 * to follow the terrain, and the other drives a titan ally's targeting, stomp attack, poses, death
 * and stuck recovery. For the tide, Begin swaps readable wave meshes for private clones, and each
 * LateUpdate then shifts every vertex and live particle by the ground height minus the starting
 * height. Ground heights come from Sample's downward raycasts on an 8-unit grid, cached with
 * first-in-first-out eviction and blended bilinearly. For the titan, FixedUpdate runs on the
 * server only: it rescans for the nearest hostile every 0.2 s, starts and ticks the attack,
 * applies stomp damage and broadcasts poses and effects. The skill def and attack state route
 * execution back through CanAttack and TryAttack, while BeginDeath spawns a detached sequence that
 * explodes after a delay unless the titan revives or the run or cast changes.
 */
using UnityEngine;
using UnityEngine.Networking;
using System.Collections.Generic;
using RoR2;
using EntityStates;

namespace NormeRix.Behemoth.Runtime010
{
    /// <summary>
    /// Keeps the tide's visible wave surfaces and spray particles following the
    /// terrain beneath them. Heights come from cached downward raycasts on a
    /// coarse grid and are blended between neighbouring samples.
    /// </summary>
    [DefaultExecutionOrder(200)]
    public sealed class BehemothTerrainWall : MonoBehaviour
    {
        /// <summary>
        /// Basis keeps the clone's vertices as read in Begin, so every frame deforms from the same
        /// undisplaced shape; Output is a reusable buffer of the same length, and Original is what
        /// OnDestroy puts back on the filter.
        /// </summary>
        sealed class Surface
        {
            internal MeshFilter Filter;
            internal Mesh Mesh;
            internal Mesh Original;
            internal Vector3[] Basis;
            internal Vector3[] Output;
        }

        readonly List<Surface> surfaces = new List<Surface>();
        /// <summary>
        /// Cached ground heights keyed by grid node; node (x, z) sits at world (x * 8, z * 8).
        /// </summary>
        readonly Dictionary<Vector2Int, float> heights =
            new Dictionary<Vector2Int, float>();
        /// <summary>
        /// Keys in the order they were first sampled; once it holds more than 8192, the oldest key
        /// is dequeued and its height dropped from the cache.
        /// </summary>
        readonly Queue<Vector2Int> order = new Queue<Vector2Int>();
        ParticleSystem spray;
        ParticleSystem.Particle[] particles;
        /// <summary>
        /// Vertical offset given to each particle last frame, keyed by randomSeed; sprayNext is
        /// filled during the frame and then swapped in, so entries for particles that have died
        /// fall away.
        /// </summary>
        Dictionary<uint, float> sprayOffsets = new Dictionary<uint, float>();
        Dictionary<uint, float> sprayNext = new Dictionary<uint, float>();
        /// <summary>
        /// World height of this object when Begin ran; offsets are ground minus baseline, so
        /// terrain at exactly this height leaves geometry unmoved.
        /// </summary>
        float baseline;
        /// <summary>
        /// Starts at -1 so the first LateUpdate is never taken for a repeat of the current frame.
        /// </summary>
        int frame = -1;

        /// <summary>
        /// Must run before LateUpdate can do anything, because surfaces and the particle buffer
        /// stay empty until then; a path with no readable mesh is simply skipped.
        /// </summary>
        internal void Begin()
        {
            baseline = transform.position.y;
            foreach (string path in new[] {
                "Subtype5_A/Continuous_White_Wave",
                "Subtype5_A/BLAST_COLLAR"
            })
            {
                Transform child = transform.Find(path);
                MeshFilter filter =
                    child ? child.GetComponent<MeshFilter>() : null;
                if (!filter || !filter.sharedMesh || !filter.sharedMesh.isReadable)
                    continue;
                // Instantiate makes a separate mesh so vertex writes only change this object's
                // copy and not the shared asset other renderers may use.
                Mesh mesh = Instantiate(filter.sharedMesh);
                mesh.name = filter.sharedMesh.name + " terrain following";
                if (!mesh.isReadable)
                {
                    Destroy(mesh);
                    continue;
                }
                Vector3[] vertices = mesh.vertices;
                surfaces.Add(new Surface
                {
                    Filter = filter,
                    Mesh = mesh,
                    Original = filter.sharedMesh,
                    Basis = vertices,
                    Output = new Vector3[vertices.Length]
                });
                // From here the filter renders the clone; Original keeps the asset so it can be
                // restored.
                filter.sharedMesh = mesh;
            }
            Transform sprayTransform = transform.Find("Particles/Wave_Spray");
            spray = sprayTransform ? sprayTransform.GetComponent<ParticleSystem>() : null;
            // The buffer is sized from maxParticles at this moment, which caps how many particles
            // GetParticles can return per frame.
            if (spray)
                particles = new ParticleSystem.Particle[spray.main.maxParticles];
        }

        /// <summary>
        /// Returns the cached height for a grid node, or raycasts once and caches the result. The
        /// ray starts 300 above baseline and travels 900, so with baseline 10 it covers heights
        /// from 310 down to -590. Hits whose normal.y is 0.1 or less (near-vertical faces or
        /// undersides) count as a miss, and misses fall back to baseline.
        /// </summary>
        float Sample(int x, int z)
        {
            Vector2Int key = new Vector2Int(x, z);
            if (heights.TryGetValue(key, out float cached))
                return cached;
            Vector3 origin = new Vector3(key.x * 8f, baseline + 300f, key.y * 8f);
            float value = Physics.Raycast(origin, Vector3.down,
                out RaycastHit hit, 900f,
                LayerIndex.world.mask | LayerIndex.defaultLayer.mask,
                QueryTriggerInteraction.Ignore) && hit.normal.y > .1f
                ? hit.point.y : baseline;
            if (float.IsNaN(value) || float.IsInfinity(value)) value = baseline;
            heights[key] = value;
            order.Enqueue(key);
            // A key found in the cache is not re-queued, so eviction follows first sampling rather
            // than last use; an evicted node is raycast again on its next request.
            if (order.Count > 8192) heights.Remove(order.Dequeue());
            return value;
        }

        /// <summary>
        /// Bilinear blend of the four grid nodes around a world position. For x = 12 and z = 20: fx
        /// = 1.5 and fz = 2.5, so ix = 1 and iz = 2. Nodes (1,2) and (2,2) are mixed at 0.5, then
        /// (1,3) and (2,3), then the two results at 0.5. FloorToInt keeps negative coordinates
        /// correct: x = -4 gives ix = -1 with weight 0.5.
        /// </summary>
        float Ground(Vector3 world)
        {
            float fx = world.x / 8f;
            float fz = world.z / 8f;
            int ix = Mathf.FloorToInt(fx);
            int iz = Mathf.FloorToInt(fz);
            float near = Mathf.Lerp(Sample(ix, iz), Sample(ix + 1, iz), fx - ix);
            float far = Mathf.Lerp(Sample(ix, iz + 1), Sample(ix + 1, iz + 1),
                fx - ix);
            return Mathf.Lerp(near, far, fz - iz);
        }

        /// <summary>
        /// Terrain height under a world position, as used by the wave surfaces.
        /// </summary>
        internal float GroundHeight(Vector3 world) => Ground(world);

        /// <summary>
        /// Converts a local point to world space, raises it by the terrain offset and converts it
        /// back, so the result can be written into the owner's local-space data; this needs the
        /// owner's transform to be invertible.
        /// </summary>
        Vector3 Follow(Transform owner, Vector3 point)
        {
            Vector3 world = owner.TransformPoint(point);
            world.y += Ground(world) - baseline;
            return owner.InverseTransformPoint(world);
        }

        /// <summary>
        /// The particle pass offsets each particle from its current position, less the offset it
        /// was last given, so this guard keeps the offset from being added twice within one rendered
        /// frame.
        /// </summary>
        void LateUpdate()
        {
            // Only adjust once per rendered frame. Inverse transforms keep every
            // vertex and particle in its owner's local space.
            if (frame == Time.frameCount) return;
            frame = Time.frameCount;

            foreach (Surface surface in surfaces)
            {
                // A surface whose filter or clone has been destroyed, or whose clone is no longer
                // readable, is skipped rather than written.
                if (!surface.Filter || !surface.Mesh || !surface.Mesh.isReadable)
                    continue;
                // A near-zero scale axis makes InverseTransformPoint degenerate, so such a surface
                // keeps last frame's vertices until its scale recovers.
                Vector3 scale = surface.Filter.transform.lossyScale;
                if (Mathf.Abs(scale.x) < 1e-5f || Mathf.Abs(scale.y) < 1e-5f ||
                    Mathf.Abs(scale.z) < 1e-5f)
                    continue;
                // Vertices are always rebuilt from Basis and never from the mesh's current
                // vertices, so offsets replace each other instead of piling up.
                for (int i = 0; i < surface.Basis.Length; i++)
                    surface.Output[i] = Follow(
                        surface.Filter.transform, surface.Basis[i]);
                surface.Mesh.vertices = surface.Output;
                // Bounds are recomputed so culling sees the displaced shape rather than the flat
                // original.
                surface.Mesh.RecalculateBounds();
            }

            if (spray && particles != null)
            {
                // live is at most the buffer length; only that many entries are valid below.
                int live = spray.GetParticles(particles);
                sprayNext.Clear();
                for (int i = 0; i < live; i++)
                {
                    Vector3 world = spray.transform.TransformPoint(particles[i].position);
                    uint seed = particles[i].randomSeed;
                    // Particle positions persist between frames and still carry last frame's
                    // offset, so it is removed before sampling. With ground 4 above baseline, a
                    // particle at y = 0 becomes 4 in the first frame; in the next it drops back to
                    // 0 and is raised to 4 again, instead of climbing to 8.
                    if (sprayOffsets.TryGetValue(seed, out float applied)) world.y -= applied;
                    float offset = Ground(world) - baseline;
                    world.y += offset;
                    sprayNext[seed] = offset;
                    particles[i].position = spray.transform.InverseTransformPoint(world);
                }
                // After the swap, sprayOffsets holds this frame's values and the old dictionary is
                // cleared at the start of the next pass.
                Dictionary<uint, float> swap = sprayOffsets;
                sprayOffsets = sprayNext;
                sprayNext = swap;
                // Writes back only the live count, so unused buffer slots don't become particles.
                spray.SetParticles(particles, live);
            }
        }

        /// <summary>
        /// The original mesh is restored only while the filter still shows the clone, so a mesh
        /// assigned later by other code is left alone. The clone is then destroyed and the height
        /// caches are emptied.
        /// </summary>
        void OnDestroy()
        {
            foreach (Surface surface in surfaces)
            {
                if (surface.Filter && surface.Filter.sharedMesh == surface.Mesh)
                    surface.Filter.sharedMesh = surface.Original;
                if (surface.Mesh) Destroy(surface.Mesh);
            }
            surfaces.Clear();
            heights.Clear();
            order.Clear();
        }
    }

    /// <summary>
    /// Server-side controller for the titan ally: picks a nearby hostile target,
    /// roars and stomps when in range, drives its pose, handles death and
    /// teleports it next to a player when it stays stuck.
    /// </summary>
    [DefaultExecutionOrder(1600)]
    public sealed class BehemothTitan : MonoBehaviour
    {
        CharacterBody body;
        CharacterBody target;
        BehemothAllyOrders orders;
        RoR2.CharacterAI.BaseAI ai;
        readonly BehemothTitanAttack attack = new BehemothTitanAttack();
        BehemothTitanPose pose;
        /// <summary>
        /// Time.time when the current pose began, moved back by any age passed to SetPose.
        /// </summary>
        float poseSince;
        float scanAt;
        float syncAt;
        /// <summary>
        /// Health at the end of the previous FixedUpdate; a drop of more than 1 below it starts a
        /// flinch.
        /// </summary>
        float lastHealth;
        float flinchUntil;
        float deathAt;
        bool dying;
        /// <summary>
        /// Position at the end of the previous FixedUpdate, used to decide between walking and
        /// idling.
        /// </summary>
        Vector3 last;
        /// <summary>
        /// Anchor for stuck detection; it moves to the current position whenever the titan isn't
        /// trying to move or has strayed 1 unit or more from it.
        /// </summary>
        Vector3 recoveryPosition;
        float stuckAge;
        float recoverAt;

        /// <summary>
        /// Start records the current position and health as the reference points, so the first tick
        /// neither flinches nor counts as movement.
        /// </summary>
        void Start()
        {
            Bind();
            last = recoveryPosition = transform.position;
            lastHealth = body && body.healthComponent ? body.healthComponent.health : 0f;

            // Bind the primary slot to its first variant and to the state machine
            // that variant activates on.
            RoR2.SkillLocator locator = GetComponent<RoR2.SkillLocator>();
            RoR2.GenericSkill primary = locator ? locator.primary : null;
            if (primary && primary.skillFamily && primary.skillFamily.variants != null &&
                primary.skillFamily.variants.Length > 0)
            {
                // Only the first variant is used; SetBaseSkill runs only when the base skill
                // differs from it or no skill def is active yet.
                RoR2.Skills.SkillDef def = primary.skillFamily.variants[0].skillDef;
                BehemothApi.TrySet(primary, "characterBody", body);
                if (def && (primary.baseSkill != def || !primary.skillDef))
                    primary.SetBaseSkill(def);
            }
            // The first state machine whose customName matches the skill's activation machine name
            // is bound, and the search stops there.
            if (primary && primary.skillDef)
                foreach (RoR2.EntityStateMachine machine in GetComponents<RoR2.EntityStateMachine>())
                    if (machine.customName == primary.skillDef.activationStateMachineName)
                    {
                        BehemothApi.TrySet(primary, "stateMachine", machine);
                        break;
                    }

            // Capsule radius and height come from the ally configuration; the last argument of
            // SetCapsuleDimensions is the vertical offset, here 0.
            BehemothAllyUnit config = GetComponent<BehemothAllyUnit>();
            if (config && body && body.characterMotor)
            {
                KinematicCharacterController.KinematicCharacterMotor motor = body.characterMotor.Motor;
                if (motor)
                    motor.SetCapsuleDimensions(config.Radius, config.MotorHeight, 0f);
            }
        }

        /// <summary>
        /// Fills any missing references on demand, so CanAttack and BeginDeath still work if called
        /// before Start has run.
        /// </summary>
        void Bind()
        {
            if (!body) body = GetComponent<CharacterBody>();
            if (!orders) orders = GetComponent<BehemothAllyOrders>();
            if (!ai && body && body.master)
                ai = body.master.GetComponent<RoR2.CharacterAI.BaseAI>();
        }

        /// <summary>
        /// Linear scan for the nearest hostile that the orders allow engaging. Range comes from the
        /// orders or defaults to 600, compared squared (600 gives 360000). Candidates whose core is
        /// more than 27 above or below this body's feet are ignored. A strict less-than keeps the
        /// first of equal distances, and null comes back when none qualify.
        /// </summary>
        CharacterBody Select()
        {
            CharacterBody nearest = null;
            float nearestSq = float.PositiveInfinity;
            float maximum = orders ? orders.SearchRange(BehemothAllyKind.Titan) : 600f;
            for (int i = 0; i < CharacterBody.readOnlyInstancesList.Count; i++)
            {
                CharacterBody candidate = CharacterBody.readOnlyInstancesList[i];
                if (!BehemothAllyTargeting.Hostile(body, candidate)) continue;
                if (orders && !orders.MayEngage(candidate)) continue;
                float squared = (candidate.corePosition - body.corePosition).sqrMagnitude;
                if (squared > maximum * maximum ||
                    Mathf.Abs(candidate.corePosition.y - body.footPosition.y) > 27f)
                    continue;
                if (squared < nearestSq)
                {
                    nearestSq = squared;
                    nearest = candidate;
                }
            }
            return nearest;
        }

        bool InRange(CharacterBody other)
        {
            if (!BehemothAllyTargeting.Hostile(body, other)) return false;
            // Hostile, within 15 m of the body's core and with a clear line.
            return (other.corePosition - body.corePosition).sqrMagnitude <= BehemothTitanRules.Range * BehemothTitanRules.Range &&
                BehemothAllyTargeting.Clear(body, other, body.corePosition, other.corePosition);
        }

        /// <summary>
        /// Server-only gate shared by TryAttack and the skill def: the titan must be alive and not
        /// dying, no attack may be running, the cooldown must have passed, and the current target
        /// must be in range.
        /// </summary>
        internal bool CanAttack
        {
            get
            {
                Bind();
                return NetworkServer.active && !dying && body && body.healthComponent &&
                    body.healthComponent.alive && !attack.Active &&
                    Time.time >= attack.ReadyAt && InRange(target);
            }
        }

        /// <summary>
        /// The roar and the forced Strike pose happen only if attack.Begin accepts the start time.
        /// </summary>
        internal void TryAttack()
        {
            if (!CanAttack) return;
            if (!attack.Begin(Time.time)) return;
            BehemothFxMessage.Broadcast(BehemothFxKind.TitanRoar, body,
                body.corePosition, Vector3.zero, 0f, 0f, 0, 0, 0);
            SetPose(BehemothTitanPose.Strike, 0f, true);
        }

        /// <summary>
        /// Keeps vertical velocity while alive so gravity still acts during an attack; when dying,
        /// all velocity is cleared.
        /// </summary>
        void StopMovement()
        {
            if (body.inputBank)
                body.inputBank.moveVector = Vector3.zero;
            if (body.characterMotor)
            {
                body.characterMotor.moveDirection = Vector3.zero;
                Vector3 velocity = body.characterMotor.velocity;
                body.characterMotor.velocity = new Vector3(0f,
                    dying ? 0f : velocity.y, 0f);
                body.characterMotor.rootMotion = Vector3.zero;
            }
        }

        /// <summary>
        /// The dying flag makes repeat calls do nothing, and the explosion delay is counted by the
        /// detached sequence, not by this component.
        /// </summary>
        internal void BeginDeath()
        {
            Bind();
            if (dying || !NetworkServer.active || !body) return;
            dying = true;
            deathAt = Time.time;
            attack.Die();
            if (ai) ai.enabled = false;
            StopMovement();
            SetPose(BehemothTitanPose.Die, 0f, true);
            BehemothFxMessage.Broadcast(BehemothFxKind.TitanDeath, body,
                body.footPosition, Vector3.zero, 0f, 0f, 0, 0, 0);
            // The delayed explosion lives on its own object so it outlasts the body.
            GameObject detached = new GameObject("Red titan detached death sequence");
            detached.AddComponent<BehemothTitanDeathSequence>().Begin(body);
        }

        /// <summary>
        /// Per tick: handle death or revival, rescan on its timer, let the orders react, start or
        /// advance the attack, update the pose, try stuck recovery, and finally store position and
        /// health as the next tick's reference.
        /// </summary>
        void FixedUpdate()
        {
            if (!NetworkServer.active || !Run.instance) return;
            Bind();
            if (!body || !body.healthComponent) return;
            if (!body.healthComponent.alive)
            {
                BeginDeath();
                StopMovement();
                SetPose(BehemothTitanPose.Die, Time.time - deathAt, false);
                return;
            }
            // dying is still set while health says alive, so the titan has revived: the attack is
            // reset, the AI is re-enabled and the pose returns to Idle.
            if (dying)
            {
                dying = false;
                attack.Revive(Time.time);
                if (ai) ai.enabled = true;
                SetPose(BehemothTitanPose.Idle, 0f, true);
            }

            if (Time.time >= scanAt)
            {
                scanAt = Time.time + .2f;
                target = Select();
                // Keep the AI's enemy in step with the chosen target.
                if (ai)
                {
                    ai.currentEnemy.gameObject = target ? target.gameObject : null;
                    // Attention 2 with a target and 0 without it.
                    ai.enemyAttention = target ? 2 : 0;
                }
            }

            bool hasTarget = InRange(target);
            if (orders) orders.Tick(target, hasTarget || attack.Active);
            if (!attack.Active) TryAttack();
            // Returns true on the tick the stomp should land; Strike applies its damage on that
            // tick only.
            bool strike = attack.Tick(Time.time);
            if (attack.Active || strike)
            {
                StopMovement();
                if (target)
                {
                    Vector3 direction = Vector3.ProjectOnPlane(
                        target.corePosition - body.corePosition, Vector3.up);
                    if (direction.sqrMagnitude > .01f)
                    {
                        if (body.characterDirection)
                            body.characterDirection.moveVector = direction.normalized;
                        // Turns at most 90 degrees per second; with a fixed step of 0.02 s that is
                        // 1.8 degrees per tick.
                        transform.rotation = Quaternion.RotateTowards(transform.rotation,
                            Quaternion.LookRotation(direction),
                            90f * Time.fixedDeltaTime);
                    }
                }
                if (strike) Strike();
                SetPose(attack.Pose(Time.time), attack.PoseAge(Time.time), false);
            }
            else
            {
                // A flinch starts only when health fell by more than 1 since the last tick and the
                // previous flinch window of 1 s has ended.
                if (body.healthComponent.health < lastHealth - 1f &&
                    Time.time >= flinchUntil)
                {
                    flinchUntil = Time.time + 1f;
                    SetPose(BehemothTitanPose.Flinch, 0f, true);
                }
                Vector3 horizontal = Vector3.ProjectOnPlane(
                    transform.position - last, Vector3.up);
                // Moving means a horizontal step whose square is larger than dt² × 0.04, that is,
                // faster than 0.2 units per second; with dt = 0.02 the step must exceed 0.004.
                bool moving = horizontal.sqrMagnitude >
                    Time.fixedDeltaTime * Time.fixedDeltaTime * .04f;
                // An age of -1 leaves an unchanged pose's start time alone; a titan whose motor is
                // off the ground shows Fly, ahead of Walk or Idle.
                if (Time.time >= flinchUntil)
                    SetPose(body.characterMotor && !body.characterMotor.isGrounded ? BehemothTitanPose.Fly :
                        moving ? BehemothTitanPose.Walk : BehemothTitanPose.Idle,
                        -1f, false);
                else
                    SetPose(BehemothTitanPose.Flinch, -1f, false);
            }

            RecoverIfStuck();
            last = transform.position;
            lastHealth = body.healthComponent.health;
        }

        // A titan that wants to move but stays within a metre for eight seconds,
        // or has fallen below -400, is teleported beside the nearest living
        // player of its team. Recovery is attempted at most every ten seconds.
        void RecoverIfStuck()
        {
            // Intent to move means a move input above 0.1 squared, or a target that exists but is
            // out of range. A titan below -400 is moved at once, without waiting out the eight
            // seconds. The 10 s cooldown is set before searching, so a failed search also waits.
            if (attack.Active || !body.characterMotor || Time.time < recoverAt) return;
            bool intendsToMove =
                (body.inputBank && body.inputBank.moveVector.sqrMagnitude > .1f) ||
                (target && !InRange(target));
            if (intendsToMove &&
                (transform.position - recoveryPosition).sqrMagnitude < 1f)
                stuckAge += Time.fixedDeltaTime;
            else
            {
                stuckAge = 0f;
                recoveryPosition = transform.position;
            }
            if (stuckAge < 8f && transform.position.y >= -400f) return;
            stuckAge = 0f;
            recoverAt = Time.time + 10f;
            CharacterBody owner = null;
            float nearest = float.PositiveInfinity;
            for (int i = 0; i < CharacterBody.readOnlyInstancesList.Count; i++)
            {
                CharacterBody candidate = CharacterBody.readOnlyInstancesList[i];
                if (!candidate || !candidate.isPlayerControlled ||
                    !candidate.healthComponent || !candidate.healthComponent.alive ||
                    !candidate.teamComponent || !body.teamComponent ||
                    candidate.teamComponent.teamIndex != body.teamComponent.teamIndex)
                    continue;
                float squared = (candidate.corePosition - body.corePosition).sqrMagnitude;
                if (squared < nearest)
                {
                    owner = candidate;
                    nearest = squared;
                }
            }
            if (!owner) return;
            for (int angle = 0; angle < 12; angle++)
            {
                // Twelve directions 30 degrees apart (0, 30 … 330) on a 32-unit ring around the
                // player's feet; the first spot the placement search accepts is used.
                float radians = angle * Mathf.PI / 6f;
                Vector3 desired = owner.footPosition + new Vector3(
                    Mathf.Cos(radians) * 32f, 0f, Mathf.Sin(radians) * 32f);
                if (!BehemothDeploymentPlacement.Find(owner,
                    BehemothAllyKind.Titan, desired, out Vector3 candidatePosition, false))
                    continue;
                Vector3 source = transform.position;
                BehemothApi.Teleport(body, candidatePosition);
                recoveryPosition = transform.position;
                BehemothFxMessage.Broadcast(BehemothFxKind.Teleport, body,
                    source, candidatePosition, .5f, 3f, 0, 0, 0);
                return;
            }
        }

        /// <summary>
        /// The stomp centre is offset from the feet in the titan's local frame, but hits are picked
        /// with InRange, measured from the body's core.
        /// </summary>
        void Strike()
        {
            Vector3 local = new Vector3(BehemothTitanRules.StompSide, .08f, BehemothTitanRules.StompForward);
            Vector3 center = body.footPosition + transform.TransformDirection(local);
            BehemothFxMessage.Broadcast(BehemothFxKind.TitanStomp, body,
                center, Vector3.zero, .55f, 15f, 0, 0, 0);

            // Every hostile in range is hit once for full body damage; at most
            // twelve of them get a beam effect.
            HashSet<HealthComponent> hit = new HashSet<HealthComponent>();
            int beams = 0;
            for (int i = 0; i < CharacterBody.readOnlyInstancesList.Count; i++)
            {
                CharacterBody candidate = CharacterBody.readOnlyInstancesList[i];
                if (!InRange(candidate) || !hit.Add(candidate.healthComponent)) continue;
                // beams counts every hit target, so only the first twelve found in list order get
                // a lightning effect; the target's netId is sent so clients can find it, or 0
                // without a NetworkIdentity.
                if (beams++ < 12)
                {
                    NetworkIdentity candidateIdentity =
                        candidate.GetComponent<NetworkIdentity>();
                    BehemothFxMessage.Broadcast(BehemothFxKind.TitanLightning,
                        body, center, candidate.corePosition,
                        .55f, 1.1f, 0,
                        candidateIdentity ? candidateIdentity.netId.Value : 0, 0);
                }
                DamageInfo damage = new DamageInfo
                {
                    attacker = gameObject,
                    inflictor = gameObject,
                    damage = body.damage,
                    position = candidate.corePosition,
                    force = (candidate.corePosition - center).normalized * 1200f,
                    procCoefficient = 1f,
                    crit = RoR2.Util.CheckRoll(body.crit, body.master),
                };
                candidate.healthComponent.TakeDamage(damage);
                // Passing the hit to the global event manager lets on-hit and on-all-hit item
                // effects run for each target.
                if (GlobalEventManager.instance)
                {
                    GlobalEventManager.instance.OnHitEnemy(damage, candidate.gameObject);
                    GlobalEventManager.instance.OnHitAll(damage, candidate.gameObject);
                }
            }
        }

        /// <summary>
        /// A changed or forced pose resets poseSince; otherwise a broadcast goes out at most every
        /// 0.25 s. A negative age sends the elapsed time instead: a Walk begun at t = 10 and resent
        /// at t = 12.3 carries 2.3.
        /// </summary>
        void SetPose(BehemothTitanPose next, float age, bool force = false)
        {
            bool changed = pose != next || force;
            if (changed)
            {
                pose = next;
                poseSince = Time.time - Mathf.Max(0f, age);
            }
            if (!changed && Time.time < syncAt) return;
            syncAt = Time.time + .25f;
            BehemothFxMessage.Broadcast(BehemothFxKind.TitanPose, body, body.footPosition,
                Vector3.zero, age < 0f ? Time.time - poseSince : age, 0f, 0, 0,
                (byte)pose);
        }
    }

    /// <summary>
    /// Skill that triggers the titan's stomp; it can only execute while the
    /// titan controller reports that an attack is possible.
    /// </summary>
    public sealed class BehemothTitanSkillDef : RoR2.Skills.SkillDef
    {
        /// <summary>
        /// Each execution starts a new attack state.
        /// </summary>
        protected override EntityStates.EntityState InstantiateNextState(
            RoR2.GenericSkill slot) => new BehemothTitanAttackState();

        /// <summary>
        /// The skill can be executed only when this object has a titan controller whose CanAttack
        /// is true, checked before the base skill's own rules.
        /// </summary>
        public override bool CanExecute(RoR2.GenericSkill slot)
        {
            BehemothTitan behemoth = slot ? slot.GetComponent<BehemothTitan>() : null;
            return behemoth && behemoth.CanAttack && base.CanExecute(slot);
        }

        public override void OnExecute(RoR2.GenericSkill slot)
        {
            if (CanExecute(slot)) base.OnExecute(slot);
        }
    }

    /// <summary>
    /// On the server, entering the state starts the titan's attack; after 0.1 s the authority
    /// returns the machine to its main state.
    /// </summary>
    public sealed class BehemothTitanAttackState : EntityStates.BaseState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            if (!NetworkServer.active) return;
            BehemothTitan behemoth = GetComponent<BehemothTitan>();
            if (behemoth) behemoth.TryAttack();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= .1f && isAuthority) outer.SetNextStateToMain();
        }
    }

    /// <summary>
    /// Calls BeginDeath on the server and keeps the move input at zero. After 9.05 s the authority
    /// hands off to the standard character death; Death priority keeps lower-priority states from
    /// interrupting it.
    /// </summary>
    public sealed class BehemothTitanDeathState : EntityStates.BaseSkillState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            if (NetworkServer.active)
            {
                BehemothTitan behemoth = GetComponent<BehemothTitan>();
                if (behemoth) behemoth.BeginDeath();
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterBody && characterBody.inputBank)
                characterBody.inputBank.moveVector = Vector3.zero;
            if (fixedAge >= 9.05f && isAuthority)
                outer.SetNextState(new EntityStates.GenericCharacterDeath());
        }

        public override EntityStates.InterruptPriority GetMinimumInterruptPriority() =>
            EntityStates.InterruptPriority.Death;
    }

    /// <summary>
    /// Lives on its own object, holds the source body, team and twice the body's damage taken at
    /// Begin, and fires once after BehemothTitanRules.DeathSeconds.
    /// </summary>
    public sealed class BehemothTitanDeathSequence : MonoBehaviour
    {
        CharacterBody source;
        TeamIndex team;
        float damage;
        float age;
        BehemothCastScope scope;
        bool finished;

        internal void Begin(CharacterBody body)
        {
            source = body;
            team = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Player;
            damage = body.damage * 2f;
            transform.position = body.footPosition;
            // The cast scope is stored so the explosion is dropped if the current scope no longer
            // matches.
            scope = BehemothCastScope.Current;
        }

        /// <summary>
        /// Ages the sequence only while the server, the run and the scope all hold and the source
        /// is not alive again. At the deadline it broadcasts the explosion, starts wall damage at
        /// half the stored damage (body damage 20 gives 40 stored and 20 for the wall) and deals
        /// the full stored damage to enemies inside WallRadius.
        /// </summary>
        void FixedUpdate()
        {
            if (finished) return;
            if (!NetworkServer.active || !Run.instance ||
                !scope.Matches(BehemothCastScope.Current) ||
                (source && source.healthComponent && source.healthComponent.alive))
            {
                // The run or cast changed, or the titan is alive again: drop the
                // pending explosion.
                finished = true;
                Destroy(gameObject);
                return;
            }
            age += Time.fixedDeltaTime;
            if (age < BehemothTitanRules.DeathSeconds) return;
            finished = true;
            BehemothFxMessage.Broadcast(BehemothFxKind.TitanExplosion, source,
                transform.position, Vector3.zero,
                BehemothTitanRules.WallSeconds,
                BehemothTitanRules.WallRadius, 0, 0, 0);
            BehemothMegaBombWallDamage.Start(source, transform.position,
                damage * .5f, BehemothMegaBombWallRules.TitanScale, team, false, null);

            HashSet<HealthComponent> seen = new HashSet<HealthComponent>();
            // Loops over a copy so the pass is unaffected if the instance list changes while
            // damage is applied.
            foreach (CharacterBody candidate in new List<CharacterBody>(CharacterBody.readOnlyInstancesList))
            {
                // Skips the titan's own team, Neutral and None, dead bodies, and any health
                // component already hit.
                if (!candidate || !candidate.teamComponent ||
                    candidate.teamComponent.teamIndex == team ||
                    candidate.teamComponent.teamIndex == TeamIndex.Neutral ||
                    candidate.teamComponent.teamIndex == TeamIndex.None ||
                    !candidate.healthComponent || !candidate.healthComponent.alive ||
                    !seen.Add(candidate.healthComponent))
                    continue;
                // The line-of-sight check runs from 1 unit above the blast centre, and only while
                // the source body still exists.
                if ((candidate.corePosition - transform.position).sqrMagnitude >
                        BehemothTitanRules.WallRadius * BehemothTitanRules.WallRadius ||
                    (source && !BehemothAllyTargeting.Clear(source, candidate,
                        transform.position + Vector3.up, candidate.corePosition)))
                    continue;
                // A proc coefficient of 0 means this damage triggers no on-hit procs.
                DamageInfo info = new DamageInfo
                {
                    attacker = source ? source.gameObject : null,
                    damage = damage,
                    position = candidate.corePosition,
                    procCoefficient = 0f
                };
                candidate.healthComponent.TakeDamage(info);
            }
            // The object is destroyed after the one explosion; finished stops any further tick
            // from repeating it.
            Destroy(gameObject);
        }
    }
}
