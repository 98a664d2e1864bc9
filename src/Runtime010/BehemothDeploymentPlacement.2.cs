/*
 * Checks whether an ally of a given kind fits near a requested point and returns the spawn
 * position. It rejects non-finite points and, for deployments, points out of range. It then casts
 * a ray down, sorts the hits nearest first, and accepts the first hit that passes the slope,
 * footing, overlap and side-clearance tests.
 */
using System;
using System.Linq;
using RoR2;
using UnityEngine;
#nullable disable
namespace NormeRix.Behemoth.Runtime010;

internal static class BehemothDeploymentPlacement
{
  internal static bool Find(
    CharacterBody owner,
    BehemothAllyKind kind,
    Vector3 requested,
    out Vector3 position,
    bool deployment = true)
  {
    position = Vector3.zero;
    float range = BehemothAllyBalance.PlacementRange(kind);
    // Compares squared distances. Example: a range of 20 m allows a sqrMagnitude of up to 400 from
    // corePosition. Passing deployment false skips the range test.
    if (!owner || !BehemothAllyContent.Ready || !BehemothRules.Finite(requested.x) || !BehemothRules.Finite(requested.y) || !BehemothRules.Finite(requested.z) || deployment && (double) (requested - owner.corePosition).sqrMagnitude > (double) range * (double) range)
      return false;
    // The ray starts 16 m above the point and covers 80 m, reaching 64 m below it. RaycastAll
    // returns hits in no set order, hence the sort.
    RaycastHit[] raycastHitArray = Physics.RaycastAll(requested + Vector3.up * 16f, Vector3.down, 80f, (int) LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
    Array.Sort<RaycastHit>(raycastHitArray, (Comparison<RaycastHit>) ((a, b) => a.distance.CompareTo(b.distance)));
    BehemothAllyModel model = BehemothAllyAssets.Data[kind];
    BehemothAllyGeometry.Motor(model.width, model.height, model.length, out float _, out float lift);
    foreach (RaycastHit ground in raycastHitArray)
    {
      // A normal.y of at least 0.6 allows slopes up to about 53°. The hit must also lie within 24
      // m of the requested height and not belong to a character body.
      if ((double) ground.normal.y >= 0.60000002384185791 && (double) Mathf.Abs(ground.point.y - requested.y) <= 24.0 && (!(bool) (UnityEngine.Object) ground.collider || !(bool) (UnityEngine.Object) ((Component) ground.collider).GetComponentInParent<CharacterBody>()))
      {
        // Yaw follows the owner's facing; the rotation then tilts that yaw onto the ground normal.
        Quaternion quaternion = Quaternion.Euler(0.0f, ((Component) owner).transform.eulerAngles.y, 0.0f);
        Quaternion rotation = Quaternion.FromToRotation(Vector3.up, ground.normal) * quaternion;
        int supported = 0;
        foreach (Vector3 corner in new Vector3[4]
        {
          Vector3.right * model.width * 0.32f,
          Vector3.left * model.width * 0.32f,
          Vector3.forward * model.length * 0.32f,
          Vector3.back * model.length * 0.32f
        })
        {
          Vector3 offset = quaternion * corner;
          // Solves the ground plane n·(p−p0)=0 for y at the offset. Example: with normal (0, 0.8,
          // 0.6) and an offset of z = 1, footY = y0 − 0.75.
          float footY = ground.point.y - (ground.normal.x * offset.x + ground.normal.z * offset.z) / ground.normal.y;
          RaycastHit hitInfo;
          // Each probe starts 4 m above the plane height and counts when it finds walkable ground
          // within 2.5 m of the plane. At least 3 of the 4 probes must succeed.
          if (Physics.Raycast(new Vector3(ground.point.x + offset.x, footY + 4f, ground.point.z + offset.z), Vector3.down, out hitInfo, 9f, (int) LayerIndex.world.mask, QueryTriggerInteraction.Ignore) && (double) hitInfo.normal.y > 0.5 && (double) Mathf.Abs(hitInfo.point.y - footY) < 2.5)
            ++supported;
        }
        if (supported < 3)
        {
          continue;
        }
        // The box is 84% of the width and length and 92% of the height, raised 0.2 m off the
        // ground. Any collider other than the ground hit rejects the spot.
        Vector3 halfExtents = new Vector3(model.width * 0.42f, model.height * 0.46f, model.length * 0.42f);
        Collider[] overlaps = Physics.OverlapBox(ground.point + rotation * (Vector3.up * (halfExtents.y + 0.2f)), halfExtents, rotation, (int) LayerIndex.world.mask | (int) LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore);
        if (overlaps.Any<Collider>((Func<Collider, bool>) (c => (bool) (UnityEngine.Object) c && (UnityEngine.Object) c != (UnityEngine.Object) ground.collider)))
        {
          continue;
        }
        bool blocked = false;
        // Linecasts run outward from the center to the box half extents at two heights, near the
        // base and near the top.
        foreach (float height in new float[2]
        {
          model.height * 0.3f + 0.25f,
          model.height * 0.8f + 0.25f
        })
        {
          Vector3 origin = ground.point + rotation * (Vector3.up * height);
          foreach (Vector3 direction in new Vector3[4]
          {
            Vector3.right * halfExtents.x,
            Vector3.left * halfExtents.x,
            Vector3.forward * halfExtents.z,
            Vector3.back * halfExtents.z
          })
          {
            if (Physics.Linecast(origin, origin + rotation * direction, (int) LayerIndex.world.mask | (int) LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore))
            {
              blocked = true;
              break;
            }
          }
          if (blocked)
            break;
        }
        if (blocked)
        {
          continue;
        }
        // The position is raised by half the lift from BehemothAllyGeometry.Motor plus 0.025 m
        // above the accepted hit.
        position = ground.point + Vector3.up * (lift * 0.5f + 0.025f);
        return true;
      }
    }
    return false;
  }
}
