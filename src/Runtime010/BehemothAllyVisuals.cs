/*
 * Drives allied Behemoth units: a client-side shell visual that flies projectiles under gravity
 * and blends toward server snapshots, an entity state that turns player or AI input into motor
 * movement, and a server-side order component that places a goal marker for the unit's AI. The
 * order component runs on a half-second tick: with an enemy, non-artillery units move to a
 * standoff or strafing point; otherwise non-scouts hold a formation slot around an anchor body,
 * while scouts claim chests or wander. Scouts share a static chest cache and claim map, so two
 * scouts avoid heading for the same chest.
 */
namespace NormeRix.Behemoth.Runtime010 {
    using System;
    using System.Linq;
    using System.Collections.Generic;
    using global::R2API.Networking;
    using global::R2API.Networking.Interfaces;
    using RoR2;
    using RoR2.Navigation;
    using RoR2.Audio;
    using RoR2.CharacterAI;
    using RoR2.HudOverlay;
    using RoR2.Projectile;
    using RoR2.UI;
    using UnityEngine;
    using UnityEngine.Audio;
    using UnityEngine.Networking;
    using EntityStates;
    using KinematicCharacterController;
    using UnityEngine.AddressableAssets;
    using HG;
    /// <summary>
    /// Moves a shell locally between server snapshots and owns its flight sound and trail effect.
    /// </summary>
    public sealed class BehemothAllyShellVisual : MonoBehaviour {
        private Vector3 velocity, correction;
        private float gravity, age, lastSnapshot = -1f;
        private BehemothAllyKind kind;
        private BehemothAudioVoice flight;
        private BehemothAllyProjectileVfx vfx;
        /// <summary>
        /// The timed Destroy (26 s or 8.2 s) is a backstop slightly later than the age check in
        /// Update (25 s or 8 s).
        /// </summary>
        internal void Begin(Vector3 point, Vector3 speed, float g, BehemothAllyKind type) {
            transform.position = point; velocity = speed; gravity = g; kind = type;
            string loop = BehemothAllyBalance.FlightCue(type);
            if (loop != null) flight = BehemothAudio.Play(loop, point, true, transform, 0.32f);
            vfx = gameObject.AddComponent<BehemothAllyProjectileVfx>(); vfx.Begin(type);
            Destroy(gameObject, type == BehemothAllyKind.Artillery ? 26f : 8.2f);
        }
        internal void Snapshot(Vector3 position, Vector3 speed, float serverAge) {
            // Drops snapshots older than the last accepted one; lastSnapshot starts at -1 so the
            // first snapshot at age 0 is accepted.
            if (serverAge < lastSnapshot) return;
            lastSnapshot = serverAge; age = serverAge; velocity = speed;
            // An error over 12 units (144 is 12 squared) snaps the shell at once; a smaller error
            // is stored and eased away in Update.
            if ((position - transform.position).sqrMagnitude > 144f) { transform.position = position; correction = Vector3.zero; }
            else correction = position - transform.position;
        }
        private void Update() {
            float delta = Time.deltaTime; age += delta;
            // Constant-acceleration step: the drop adds half g dt² before velocity changes, e.g. g
            // 20 and dt 0.1 add 0.1 units of fall on top of velocity times 0.1.
            transform.position += velocity * delta + Vector3.down * (gravity * delta * delta * .5f);
            velocity += Vector3.down * (gravity * delta);
            if (correction.sqrMagnitude > .00001f) {
                // Closes a fraction min(1, dt*18) of the remaining error each frame; at 60 fps
                // that is about 30 percent, and at dt of 1/18 s or longer it closes fully.
                Vector3 step = correction * Mathf.Min(1f, delta * 18f);
                transform.position += step; correction -= step;
            }
            if (vfx) vfx.Tick(velocity, delta);
            if (age > (kind == BehemothAllyKind.Artillery ? 25 : 8)) Destroy(gameObject);
        }
        private void OnDestroy() {
            if (flight) flight.Release();
            if (vfx) vfx.Release();
            BehemothAllyFx.Prune();
        }
    }
    /// <summary>
    /// Authority-only movement: a steering rig turns the hull and drives along its forward,
    /// otherwise input moves the body directly.
    /// </summary>
    public sealed class BehemothAllyMainState : EntityStates.BaseState {
        public override void FixedUpdate() {
            base.FixedUpdate();
            if (!isAuthority || !inputBank) return;
            BehemothAllyRig rig = outer ? outer.GetComponent<BehemothAllyRig>() : null;
            if (rig && rig.Steers) {
                BehemothPilotSeat occupant = outer.GetComponent<BehemothPilotSeat>();
                // With a steering rig, facing comes from the hull, so the direction move vector is
                // zeroed to stop input from turning the body.
                float speed = rig.Steer(inputBank.moveVector, GetDeltaTime(), occupant && occupant.Driven);
                if (characterMotor) characterMotor.moveDirection = rig.HullForward * speed;
                if (characterDirection) { characterDirection.moveVector = Vector3.zero; characterDirection.forward = rig.HullForward; }
            } else {
                if (characterMotor) characterMotor.moveDirection = inputBank.moveVector;
                if (characterDirection) characterDirection.moveVector = inputBank.moveVector;
            }
            if (inputBank.skill1.down && skillLocator && skillLocator.primary) skillLocator.primary.ExecuteIfReady();
        }
    }
    public sealed class BehemothAllyOrders : MonoBehaviour {
        private CharacterBody body;
        private BaseAI ai;
        private CharacterMaster owner, escort;
        private UnityEngine.GameObject marker;
        private readonly HashSet<int> visited = new HashSet<int>();
        private PurchaseInteraction chest;
        internal bool IsScout { get; private set; }
        /// <summary>
        /// Xorshift state, mixed per instance in Configure so units draw different wander points.
        /// </summary>
        private uint random = 0xbb67a2d5;
        private float chooseAt, expires, selectedAt;
        private Vector3 selectedPosition, routePoint;
        private bool chasing;
        private int formation;
        internal void Configure(CharacterMaster source, bool scout, int slot) {
            if (!NetworkServer.active) return;
            owner = source; IsScout = scout; formation = slot;
            random ^= (uint)(GetInstanceID() * 397);
            chooseAt = 0f; escort = null;
        }
        /// <summary>
        /// Static state shared by all instances: a chest list refreshed at most every 2 seconds,
        /// and a map from each chest to the scout that claimed it.
        /// </summary>
        private static PurchaseInteraction[] chests = Array.Empty<PurchaseInteraction>();
        private static readonly Dictionary<PurchaseInteraction, BehemothAllyOrders> claims = new Dictionary<PurchaseInteraction, BehemothAllyOrders>();
        private static float cacheAt;
        /// <summary>
        /// Lazily resolves body, AI and owner, and creates the hidden marker object used as the
        /// AI's custom target; returns false until body, master, team and AI exist.
        /// </summary>
        private bool Bind() {
            if (!body) body = GetComponent<CharacterBody>();
            if (!body || !body.master || !body.teamComponent) return false;
            if (!ai) ai = body.master.GetComponent<BaseAI>();
            if (!ai) return false;
            if (!owner && body.master.minionOwnership) owner = body.master.minionOwnership.ownerMaster;
            if (!marker) { marker = new UnityEngine.GameObject("Behemoth ally ground order"); marker.hideFlags = HideFlags.DontSave; }
            return true;
        }
        private bool Ally(CharacterBody candidate) {
            return candidate && candidate.teamComponent && body && body.teamComponent
                && candidate.teamComponent.teamIndex == body.teamComponent.teamIndex && candidate.healthComponent && candidate.healthComponent.alive;
        }
        /// <summary>
        /// Keeps the current escort while it is a living ally. Otherwise even slots take the owner;
        /// other slots pick a living player by slot modulo player count, sorted by instance ID,
        /// e.g. slot 3 with two players takes the second. The owner is the last fallback.
        /// </summary>
        private CharacterBody Anchor() {
            CharacterBody kept = escort ? escort.GetBody() : null;
            if (Ally(kept)) return kept;
            CharacterBody[] players = CharacterBody.readOnlyInstancesList.Where(p => p && p.isPlayerControlled && Ally(p)).OrderBy(p => p.GetInstanceID()).ToArray();
            var owned = owner ? owner.GetBody() : null;
            if (formation % 2 == 0 && Ally(owned)) { escort = owner; return owned; }
            if (players.Length > 0) { kept = players[formation % players.Length]; escort = kept.master; return kept; }
            if (Ally(owned)) { escort = owner; return owned; }
            return null;
        }
        internal float SearchRange(BehemothAllyKind kind) { return BehemothAllyOrderRules.SearchRange(kind, IsScout); }
        /// <summary>
        /// Non-scouts engage only targets the rules allow for their distance from the anchor; with
        /// no anchor, any target is allowed.
        /// </summary>
        internal bool MayEngage(CharacterBody candidate) {
            if (IsScout) return true;
            if (!Bind()) return false;
            CharacterBody anchor = Anchor();
            return !anchor || BehemothAllyOrderRules.CanEngage(false, (candidate.corePosition - anchor.corePosition).magnitude);
        }
        internal float Score(float ownDistanceSquared, float playerDistanceSquared) { return BehemothAllyOrderRules.TargetScore(IsScout, ownDistanceSquared, playerDistanceSquared); }
        internal void Tick(CharacterBody enemy, bool firingPosition = false) {
            // Runs only on the server, for a living bound unit, at most every 0.5 s.
            if (!NetworkServer.active || !Run.instance || !Bind() || !body.healthComponent || !body.healthComponent.alive || Time.time < chooseAt) return;
            chooseAt = Time.time + .5f;
            if (enemy) {
                if (!IsScout) ReleaseChest();
                BehemothAllyUnit self = GetComponent<BehemothAllyUnit>();
                BehemothAllyKind kind = self ? self.Kind : BehemothAllyKind.Medium;
                if (kind != BehemothAllyKind.Artillery) {
                    // Remembers the goal held before a chase so a scout can return to its route
                    // afterwards.
                    if (!chasing) { routePoint = marker.transform.position; chasing = true; }
                    Vector3 desired = enemy.footPosition; Vector3 away = body.footPosition - enemy.footPosition; away.y = 0f;
                    // Standoff radius: Titans keep 5 units; others keep at least 20, or four times
                    // the height gap, e.g. 10 units higher gives 40.
                    float hold = kind == BehemothAllyKind.Titan ? 5f : Mathf.Max(20f, Mathf.Abs(body.corePosition.y - enemy.corePosition.y) * 4f);
                    // Too close: push out to the standoff radius along the away direction, or
                    // along world forward when both stand on the same spot.
                    if (away.sqrMagnitude < hold * hold) desired += away.sqrMagnitude > .01f ? away.normalized * hold : Vector3.forward * hold;
                    else if (kind != BehemothAllyKind.Titan && !firingPosition) {
                        Vector3 toEnemy = enemy.corePosition - body.corePosition;
                        if (toEnemy.sqrMagnitude < BehemothAllyCombatRules.Range(kind) * BehemothAllyCombatRules.Range(kind)) {
                            // Strafes 24 units sideways, perpendicular to the enemy line; the side
                            // flips every 8 seconds and differs between odd and even slots.
                            float side = ((formation + (int)(Time.time / 8f)) % 2 == 0) ? 1f : -1f;
                            desired += new Vector3(away.z, 0f, -away.x).normalized * (24f * side);
                        }
                    }
                    SetGoal(firingPosition ? body.footPosition : Ground(desired, out Vector3 groundPoint) ? groundPoint : desired);
                    return;
                }
            }
            // Artillery with an enemy skips the chase block and reaches here too, keeping
            // formation or scouting.
            if (!IsScout) {
                ReleaseChest();
                CharacterBody anchor = Anchor();
                if (!anchor) { SetGoal(body.footPosition); return; }
                // Slots step by the golden angle (about 137.5 degrees) so neighbours spread
                // evenly; the radius is at least 18 and grows with both body radii.
                float angle = formation * 2.39996323f, radius = Mathf.Max(18f, anchor.radius + body.radius + 10f);
                Vector3 point = anchor.footPosition + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                SetGoal(Ground(point, out Vector3 groundPoint) ? groundPoint : anchor.footPosition);
                return;
            }
            if (chasing) { chasing = false; SetGoal(routePoint); }
            // Stalled means more than 12 s since the goal was chosen while moving less than 3
            // units.
            bool stalled = Time.time - selectedAt > 12f && (body.footPosition - selectedPosition).sqrMagnitude < 9f;
            // A chest is finished when it is gone, within 12 units, past its deadline or stalled;
            // it is marked visited so it is never picked again.
            if (chest && (!chest.available || (marker.transform.position - body.footPosition).sqrMagnitude <= 144f || Time.time >= expires || stalled)) { visited.Add(chest.GetInstanceID()); ReleaseChest(); expires = 0f; }
            bool arrived = (marker.transform.position - body.footPosition).sqrMagnitude < 10f * 10f;
            // Keeps the current goal until its deadline, arrival within 10 units, or a stall.
            if (Time.time < expires && !arrived && !stalled) return;
            if (stalled) ReleaseChest();
            if (Time.time >= cacheAt) { cacheAt = Time.time + 2f; chests = FindObjectsOfType<PurchaseInteraction>().Where(p => p && p.available && p.GetComponent<ChestBehavior>()).ToArray(); }
            foreach (PurchaseInteraction candidate in chests.Where(p => p && p.available && !visited.Contains(p.GetInstanceID())).OrderBy(p => (p.transform.position - body.footPosition).sqrMagnitude)) {
                // Skips chests held by another living scout; claims left by dead or destroyed
                // scouts are taken over.
                if (claims.TryGetValue(candidate, out BehemothAllyOrders owner) && owner && owner != this && owner.body && owner.body.healthComponent && owner.body.healthComponent.alive) continue;
                if ((candidate.transform.position - body.footPosition).sqrMagnitude > 1200f * 1200f) continue;
                // Chests whose grounded point lies more than 20 units away are treated as
                // unreachable and marked visited.
                if (!Ground(candidate.transform.position, out Vector3 result) || (result - candidate.transform.position).sqrMagnitude > 20f * 20f) { visited.Add(candidate.GetInstanceID()); continue; }
                ReleaseChest(); chest = candidate; claims[candidate] = this; SetGoal(result); expires = Time.time + 35f; selectedAt = Time.time; selectedPosition = body.footPosition;
                return;
            }
            ReleaseChest();
            // Wanders to one of up to 16 random points 70 to 220 units away, grounded and at least
            // 30 units off; if all fail, it waits 3 s in place.
            for (int attempt = 0; attempt < 16; attempt++) {
                float angle = Next() * Mathf.PI * 2f, range = 70f + Next() * 150f;
                Vector3 point = body.footPosition + new Vector3(Mathf.Cos(angle) * range, 0f, Mathf.Sin(angle) * range);
                if (Ground(point, out Vector3 result) && (result - body.footPosition).sqrMagnitude >= 30f * 30f) { SetGoal(result); expires = Time.time + 20f; selectedAt = Time.time; selectedPosition = body.footPosition; return; }
            }
            expires = Time.time + 3f; SetGoal(body.footPosition);
        }
        /// <summary>
        /// Xorshift with shifts 13, 17 and 5; the top 24 bits over 2^24 give a value in [0, 1).
        /// </summary>
        private float Next() { random ^= random << 13; random ^= random >> 17; random ^= random << 5; return (random >> 8) / 16777216f; }
        /// <summary>
        /// Snaps to the nearest ground node for the unit's hull when the scene has a node graph,
        /// then casts 80 units down from 24 above; slopes whose normal y is below 0.5 (steeper than
        /// 60 degrees) fail.
        /// </summary>
        private bool Ground(Vector3 requested, out Vector3 result) {
            result = requested;
            SceneInfo scene = RoR2.SceneInfo.instance;
            NodeGraph nodes = scene ? scene.groundNodes : null;
            if (nodes) {
                NodeGraph.NodeIndex node = nodes.FindClosestNode(requested, body.hullClassification);
                if (!nodes.GetNodePosition(node, out result)) return false;
            }
            if (!Physics.Raycast(result + Vector3.up * 24f, Vector3.down, out RaycastHit hit, 80f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) || hit.normal.y < .5f) return false;
            result = hit.point; return true;
        }
        private void SetGoal(Vector3 point) { marker.transform.position = point; ai.customTarget.gameObject = marker; }
        private void ReleaseChest() {
            // Removes the claim only when this unit holds it, so another scout's claim survives.
            if (chest && claims.TryGetValue(chest, out BehemothAllyOrders owner) && owner == this) claims.Remove(chest);
            chest = null;
        }
        /// <summary>
        /// Resets the shared statics, dropping all claims and the chest cache and forcing a refresh
        /// on the next scout tick.
        /// </summary>
        internal static void Clear() { claims.Clear(); chests = Array.Empty<PurchaseInteraction>(); cacheAt = 0f; }
        private void OnDisable() {
            ReleaseChest();
            // Clears the AI target only if it still points at this marker, then destroys the
            // marker.
            if (ai && marker && ai.customTarget.gameObject == marker) ai.customTarget.gameObject = null;
            if (marker) UnityEngine.Object.Destroy(marker);
            marker = null;
        }
    }
}
