/*
 * Checks whether an allied unit can stand at a requested point and returns its spawn position.
 * Evaluate casts down through every world surface under the point, nearest first, and accepts the
 * first one that passes the slope, footprint-support, overlap and wall tests. Each failed surface
 * writes its reason and moves on to the next. Find is the same check with the reason discarded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace NormeRix.Behemoth.Runtime010 {
internal static class BehemothDeploymentPlacement {
  internal static bool Find(RoR2.CharacterBody owner, BehemothAllyKind kind, Vector3 requested, out Vector3 position, bool deployment = true) {
    string ignored; return Evaluate(owner, kind, requested, out position, out ignored, deployment);
  }
  internal static bool Evaluate(RoR2.CharacterBody owner, BehemothAllyKind kind, Vector3 requested, out Vector3 position, out string reason, bool deployment = true) {
    position = Vector3.zero;
    reason = "Aim at supported solid ground.";
    float maximumDistance = BehemothAllyBalance.PlacementRange(kind);
    BehemothAllyModel model;
    if (!owner || !BehemothAllyContent.Ready || !BehemothAllyAssets.Data.TryGetValue(kind, out model)) { reason = "Vehicle assets are not ready; check LogOutput.log."; return false; }
    if (!BehemothRules.Finite(requested.x) || !BehemothRules.Finite(requested.y) || !BehemothRules.Finite(requested.z)) { reason = "Invalid placement point."; return false; }
    // The range check applies only when deployment is true, and it compares squared distances from
    // the body's core.
    if (deployment && (requested - owner.corePosition).sqrMagnitude > maximumDistance * maximumDistance) { reason = "Placement must be within " + maximumDistance.ToString("0") + " m."; return false; }
    bool pad = kind == BehemothAllyKind.DropZone;
    // The search covers from 16 m above the point down to 64 m below it.
    RaycastHit[] groundHits = Physics.RaycastAll(requested + Vector3.up * 16f, Vector3.down, 80f, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
    // RaycastAll returns hits in no set order, so they are sorted nearest first.
    Array.Sort(groundHits, (a, b) => a.distance.CompareTo(b.distance));
    float motorHeight; float motorRadius;
    BehemothAllyGeometry.Motor(model.width, model.height, model.length, out motorRadius, out motorHeight);
    foreach (RaycastHit ground in groundHits) {
      // A normal with y below 0.6 is steeper than about 53°. Hits more than 24 m above or below
      // the aimed height are also skipped.
      if (ground.normal.y < 0.6f || Mathf.Abs(ground.point.y - requested.y) > 24f) { reason = "Choose a less steep solid surface."; continue; }
      if (ground.collider && ground.collider.GetComponentInParent<RoR2.CharacterBody>()) { reason = "Aim at terrain rather than a tank or character."; continue; }
      // The footprint is turned to the owner's facing and tilted onto the surface.
      Quaternion yaw = Quaternion.Euler(0f, owner.transform.eulerAngles.y, 0f);
      Quaternion rotation = Quaternion.FromToRotation(Vector3.up, ground.normal) * yaw;
      HashSet<Collider> floors = new HashSet<Collider>();
      if (ground.collider) floors.Add(ground.collider);
      float clearanceGround = ground.point.y; int supportingProbes = 0;
      // Units probe four points at 32% of half-width and half-length along the axes. Pads add the
      // four diagonal corners, for eight probes in total.
      List<Vector3> probes = new List<Vector3> { Vector3.right * model.width * 0.32f, Vector3.left * model.width * 0.32f, Vector3.forward * model.length * 0.32f, Vector3.back * model.length * 0.32f };
      if (pad) foreach (float x in new[] { -1f, 1f }) foreach (float z in new[] { -1f, 1f }) probes.Add(new Vector3(x * model.width * 0.32f, 0f, z * model.length * 0.32f));
      foreach (Vector3 localProbe in probes) {
        Vector3 horizontal = yaw * localProbe;
        // This is the height of the hit's surface plane at the probe's offset. On flat ground
        // (normal 0,1,0) it equals ground.point.y.
        float expectedY = ground.point.y - (ground.normal.x * horizontal.x + ground.normal.z * horizontal.z) / ground.normal.y;
        RaycastHit support;
        // Pads search from 8 m above over 20 m and allow 6 m of deviation. Units search from 4 m
        // above over 9 m and allow 2.5 m. Characters do not count as support.
        if (Physics.Raycast(new Vector3(ground.point.x + horizontal.x, expectedY + (pad ? 8f : 4f), ground.point.z + horizontal.z), Vector3.down, out support, pad ? 20f : 9f, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore) && support.normal.y > 0.5f && Mathf.Abs(support.point.y - expectedY) <= (pad ? 6f : 2.5f) && (!support.collider || !support.collider.GetComponentInParent<RoR2.CharacterBody>())) { supportingProbes++; clearanceGround = Mathf.Max(clearanceGround, support.point.y); if (support.collider) floors.Add(support.collider); }
      }
      // Units need 3 of their 4 probes supported; pads need only 2 of 8.
      if (supportingProbes < (pad ? 2 : 3)) { reason = "Not enough ground under the footprint; move the circle away from the edge."; continue; }
      Vector3 halfExtents = new Vector3(model.width * 0.42f, model.height * 0.46f, model.length * 0.42f);
      Vector3 center = ground.point + rotation * (Vector3.up * (halfExtents.y + 0.2f));
      // Pads ignore every supporting collider, but units ignore only the hit collider. The box is
      // 84%/92%/84% of the model size and raised 0.2 m.
      bool blocked = Physics.OverlapBox(center, halfExtents, rotation, RoR2.LayerIndex.world.mask | RoR2.LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore).Any(c => c && (pad ? !floors.Contains(c) : c != ground.collider));
      if (blocked) { reason = "The footprint overlaps a vehicle or solid obstacle; move the circle clear."; continue; }
      // For pads, the wall checks run above the highest supported ground plus 0.35 m, and never
      // lower than the model height plus 0.35 m.
      float clearance = Mathf.Max(model.height + 0.35f, clearanceGround - ground.point.y + 0.35f);
      // Units check at 30% and 80% of their height, each plus 0.25 m.
      foreach (float height in pad ? new[] { clearance, clearance + 0.5f } : new[] { model.height * 0.3f + 0.25f, model.height * 0.8f + 0.25f }) {
        Vector3 origin = ground.point + rotation * (Vector3.up * height);
        // Four linecasts run from the centre outward to the box edges; any hit means something
        // crosses the footprint.
        foreach (Vector3 direction in new[] { Vector3.right * halfExtents.x, Vector3.left * halfExtents.x, Vector3.forward * halfExtents.z, Vector3.back * halfExtents.z }) if (Physics.Linecast(origin, origin + rotation * direction, RoR2.LayerIndex.world.mask | RoR2.LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore)) { blocked = true; break; }
        if (blocked) break;
      }
      if (blocked) { reason = "A wall crosses the placement footprint; move the circle clear."; continue; }
      // Position rises straight up from the ground point, not along the normal, by half of
      // motorHeight plus 0.025 m.
      position = ground.point + Vector3.up * (motorHeight * 0.5f + 0.025f);
      reason = "Ready";
      return true;
    }
    // Every surface failed, so the reason from the last one tried is returned. With no hits at
    // all, the default message stays.
    return false;
  }
}
}
