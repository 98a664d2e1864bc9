/*
 * Server-side movement orders for allies, carried out by pointing BaseAI.customTarget at a marker
 * object that SetGoal moves. Tick runs at most every 0.5 s. A non-scout holds a formation spot
 * around an anchor player. A scout chases the enemy it is given; otherwise it heads to the nearest
 * chest no one has claimed, and otherwise to a random grounded point. The chest list, its refresh
 * time and the chest claims are static and shared by all allies, so two living scouts do not
 * pursue the same chest. Bind must succeed before any goal is set, because it creates the marker
 * and resolves the AI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;

namespace NormeRix.Behemoth.Runtime010
{
    public sealed class BehemothAllyOrders : MonoBehaviour
    {
        /// <summary>
        /// Instance ids of chests this ally reached or gave up on; this class only ever adds to it,
        /// so such chests are never chosen again.
        /// </summary>
        private readonly HashSet<int> visited = new HashSet<int>();
        private static RoR2.PurchaseInteraction[] chests = Array.Empty<RoR2.PurchaseInteraction>();
        /// <summary>
        /// Maps each chest to the ally pursuing it; a claim held by a dead ally does not block
        /// others.
        /// </summary>
        private static readonly Dictionary<RoR2.PurchaseInteraction, BehemothAllyOrders> claims =
            new Dictionary<RoR2.PurchaseInteraction, BehemothAllyOrders>();
        private static float cacheAt;
        /// <summary>
        /// Xorshift state; Configure mixes in the instance id so that allies draw different
        /// sequences.
        /// </summary>
        private uint random = 0xBB67AE85u;
        private RoR2.CharacterBody body;
        private BaseAI ai;
        private CharacterMaster owner;
        private CharacterMaster escort;
        private GameObject marker;
        private RoR2.PurchaseInteraction chest;
        private float chooseAt;
        private float expires;
        /// <summary>
        /// Time and position at which the current goal was chosen, used to detect a stuck ally.
        /// </summary>
        private float selectedAt;
        private Vector3 selectedPosition;
        internal bool IsScout { get; private set; }
        /// <summary>
        /// The patrol centre saved when a chase starts and restored when it ends.
        /// </summary>
        private Vector3 routePoint;
        private bool chasing;
        private int formation;

        internal void Configure(CharacterMaster source, bool scout, int slot)
        {
            if (!NetworkServer.active) return;
            owner = source; IsScout = scout; formation = slot;
            random ^= (uint)(GetInstanceID() * 397);
            // A zero time makes the next Tick choose a goal at once.
            chooseAt = 0f;
            escort = null;
        }

        /// <summary>
        /// Lazily resolves body, AI and owner and creates the marker. A false result means the ally
        /// is not ready, and callers stop.
        /// </summary>
        private bool Bind()
        {
            if (!body) body = GetComponent<RoR2.CharacterBody>();
            if (!body || !body.master || !body.teamComponent) return false;
            if (!ai) ai = body.master.GetComponent<BaseAI>();
            if (!ai) return false;
            if (!owner && body.master.minionOwnership) owner = body.master.minionOwnership.ownerMaster;
            if (!marker)
            {
                marker = new GameObject("Behemoth ally ground order");
                marker.hideFlags = HideFlags.DontSave;
            }
            return true;
        }

        private bool Ally(RoR2.CharacterBody candidate) =>
            candidate && candidate.teamComponent && body && body.teamComponent &&
            candidate.teamComponent.teamIndex == body.teamComponent.teamIndex &&
            candidate.healthComponent && candidate.healthComponent.alive;

        /// <summary>
        /// Order of choice: an escort still alive on the same team, then the owner for even slots,
        /// then a player picked by slot, then the owner. With slot 3 and two players, the player at
        /// index 1 is chosen.
        /// </summary>
        private RoR2.CharacterBody Anchor()
        {
            var retained = escort ? escort.GetBody() : null;
            if (Ally(retained)) return retained;
            // Sorting by instance id keeps the choice by slot stable between calls.
            var allies = RoR2.CharacterBody.readOnlyInstancesList.Where(p => p && p.isPlayerControlled && Ally(p)).OrderBy(p => p.GetInstanceID()).ToArray();
            var borrowed = owner ? owner.GetBody() : null;
            // Even formation slots stay with the owner; odd slots escort another player when one is available.
            if (formation % 2 == 0 && Ally(borrowed)) { escort = owner; return borrowed; }
            if (allies.Length > 0)
            {
                var selected = allies[formation % allies.Length];
                escort = selected.master;
                return selected;
            }
            if (Ally(borrowed)) { escort = owner; return borrowed; }
            return null;
        }

        internal float SearchRange(BehemothAllyKind kind) =>
            BehemothAllyOrderRules.SearchRange(kind, IsScout);

        internal bool MayEngage(RoR2.CharacterBody candidate)
        {
            if (IsScout) return true;
            if (!Bind()) return false;
            var anchor = Anchor();
            // A non-scout with no anchor may engage anything; otherwise the rule receives the
            // candidate's distance from the anchor.
            return !anchor || BehemothAllyOrderRules.CanEngage(false,
                (candidate.corePosition - anchor.corePosition).magnitude);
        }

        internal float Score(float ownDistanceSquared, float playerDistanceSquared) =>
            BehemothAllyOrderRules.TargetScore(IsScout, ownDistanceSquared, playerDistanceSquared);

        internal void Tick(RoR2.CharacterBody enemy)
        {
            if (!NetworkServer.active || !RoR2.Run.instance || !Bind() || !body.healthComponent || !body.healthComponent.alive) return;
            if (Time.time < chooseAt) return;
            chooseAt = Time.time + 0.5f;
            if (!IsScout)
            {
                ReleaseChest();
                var anchor = Anchor();
                if (!anchor) { SetGoal(body.footPosition); return; }
                // The bearing grows by about 2.4 rad per slot: slot 0 points along +X, slot 1 at
                // about 2.4 rad, slot 2 at about 4.8 rad. With radii 3 and 2, the 15 units come
                // out below the 18-unit floor, so 18 is used.
                float bearing = formation * 2.39996323f;
                float distance = Mathf.Max(18f, anchor.radius + body.radius + 10f);
                Vector3 raw = anchor.footPosition + new Vector3(Mathf.Cos(bearing) * distance, 0f, Mathf.Sin(bearing) * distance);
                SetGoal(Ground(raw, out Vector3 stable) ? stable : anchor.footPosition);
                return;
            }
            if (enemy)
            {
                if (!chasing)
                {
                    // Preserve the existing patrol centre while chasing.
                    routePoint = marker.transform.position;
                    chasing = true;
                }
                Vector3 target = Ground(enemy.footPosition, out Vector3 stable) ? stable : enemy.footPosition;
                SetGoal(target);
                return;
            }
            if (chasing)
            {
                chasing = false;
                SetGoal(routePoint);
            }
            // Stuck means more than 12 s since the goal was chosen with less than 3 units moved,
            // since 9 is 3 squared.
            bool stuck = Time.time - selectedAt > 12f && (body.footPosition - selectedPosition).sqrMagnitude < 9f;
            // A chest is given up and marked visited when it is gone, reached (marker within 12
            // units), timed out, or the ally is stuck.
            if (chest && (!chest.available || (marker.transform.position - body.footPosition).sqrMagnitude <= 144f || Time.time >= expires || stuck))
            {
                visited.Add(chest.GetInstanceID()); ReleaseChest(); expires = 0f;
            }
            bool arrived = (marker.transform.position - body.footPosition).sqrMagnitude < 100f;
            // The current goal is kept while it has time left, has not been reached and the ally
            // is not stuck.
            if (Time.time < expires && !arrived && !stuck) return;
            if (stuck) ReleaseChest();
            // The shared cache is rebuilt at most every 2 s, whichever ally gets there first.
            if (Time.time >= cacheAt)
            {
                cacheAt = Time.time + 2f;
                chests = FindObjectsOfType<RoR2.PurchaseInteraction>().Where(p => p && p.available && p.GetComponent<RoR2.ChestBehavior>()).ToArray();
            }
            foreach (var candidate in chests.Where(p => p && p.available && !visited.Contains(p.GetInstanceID())).OrderBy(p => (p.transform.position - body.footPosition).sqrMagnitude))
            {
                // Skips chests held by another living ally.
                if (claims.TryGetValue(candidate, out var holder) && holder && holder != this &&
                    holder.body && holder.body.healthComponent && holder.body.healthComponent.alive) continue;
                // A chest beyond 1200 units is skipped but not marked visited, so it can be tried
                // once the ally is closer.
                if ((candidate.transform.position - body.footPosition).sqrMagnitude > 1200f * 1200f) continue;
                // If grounding fails or lands more than 20 units from the chest, the chest is
                // marked visited for good.
                if (!Ground(candidate.transform.position, out Vector3 cheap) || (cheap - candidate.transform.position).sqrMagnitude > 20f * 20f)
                { visited.Add(candidate.GetInstanceID()); continue; }
                ReleaseChest(); chest = candidate; claims[candidate] = this;
                SetGoal(cheap); expires = Time.time + 35f; selectedAt = Time.time; selectedPosition = body.footPosition; return;
            }
            ReleaseChest();
            // Up to 16 random points between 70 and 220 units away are tried; a point is rejected
            // if grounding fails or it lands within 30 units.
            for (int candidate = 0; candidate < 16; candidate++)
            {
                float theta = Next() * Mathf.PI * 2f;
                float distance = 70f + Next() * 150f;
                Vector3 raw = body.footPosition + new Vector3(Mathf.Cos(theta) * distance, 0f, Mathf.Sin(theta) * distance);
                if (!Ground(raw, out Vector3 stable) || (stable - body.footPosition).sqrMagnitude < 30f * 30f) continue;
                SetGoal(stable); expires = Time.time + 20f; selectedAt = Time.time; selectedPosition = body.footPosition; return;
            }
            // When every try fails, the ally holds position and tries again after 3 s.
            expires = Time.time + 3f;
            SetGoal(body.footPosition);
        }

        private float Next()
        {
            random ^= random << 13;
            random ^= random >> 17;
            random ^= random << 5;
            // Keeps the top 24 bits and divides by 2^24, which gives [0,1); the largest result is
            // 16777215/16777216.
            return (random >> 8) / 16777216f;
        }

        /// <summary>
        /// Snaps the point to the nearest ground node for the body's hull when a node graph exists,
        /// then casts a ray down 80 units from 24 units above it. A surface with normal.y below
        /// 0.5, steeper than 60°, is rejected.
        /// </summary>
        private bool Ground(Vector3 requested, out Vector3 result)
        {
            result = requested;
            var scene = SceneInfo.instance;
            var graph = scene ? scene.groundNodes : null;
            if (graph)
            {
                var nearest = graph.FindClosestNode(requested, body.hullClassification, float.PositiveInfinity);
                if (!graph.GetNodePosition(nearest, out result)) return false;
            }
            if (!Physics.Raycast(result + Vector3.up * 24f, Vector3.down,
                    out var hit, 80f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ||
                hit.normal.y < 0.5f)
                return false;
            result = hit.point;
            return true;
        }

        private void SetGoal(Vector3 point)
        {
            // Needs the marker and AI that Bind provides.
            marker.transform.position = point;
            ai.customTarget.gameObject = marker;
        }

        private void ReleaseChest()
        {
            // The claim is removed only if this ally holds it, so another ally's claim is left
            // alone.
            if (chest && claims.TryGetValue(chest, out var holder) && holder == this) claims.Remove(chest);
            chest = null;
        }

        /// <summary>
        /// Resets only the shared static state; each ally's visited set is untouched.
        /// </summary>
        internal static void Clear()
        {
            claims.Clear();
            chests = Array.Empty<RoR2.PurchaseInteraction>();
            cacheAt = 0f;
        }

        private void OnDisable()
        {
            ReleaseChest();
            // The AI target is cleared only if it still points at this marker; Bind makes a new
            // marker if the ally is enabled again.
            if (ai && marker && ai.customTarget.gameObject == marker) ai.customTarget.gameObject = null;
            if (marker) Destroy(marker);
            marker = null;
        }
    }
}
