/*
 * Decides whether a teleport destination can hold the character and where it would stand. FromAim
 * or MapGround turns an aim ray or map click into a ground point; Evaluate then checks range,
 * finds ground, rejects steep slopes, computes a tilted pose and tests a capsule for overlap. The
 * returned BehemothPlacement carries a Code naming the failed check. Queries exclude the owner's
 * colliders, its deck and riders tied to it through OwnCollider, and landing ground also excludes
 * other characters.
 */
using KinematicCharacterController;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace NormeRix.Behemoth.Runtime010 {
    internal enum BehemothPlacementCode {
        Fits, NoGround, TooSteep, Unsupported, Blocked, OutOfRange, TooClose, InvalidPoint
    }
    /// <summary>
    /// Surface is the ground point, or the input point when no ground was found; Position is the
    /// capsule centre above it. HasGround is set once walkable ground is found, even if a later
    /// check fails.
    /// </summary>
    internal struct BehemothPlacement {
        internal BehemothPlacementCode Code;
        internal bool Fits => Code == BehemothPlacementCode.Fits;
        internal Vector3 Position, Surface;
        internal Quaternion Rotation;
        internal bool HasGround;
        internal string Message {
            get {
                switch (Code) {
                case BehemothPlacementCode.Fits: return "READY — grounded landing; hull and track overhang allowed";
                case BehemothPlacementCode.NoGround: return "BLOCKED — no solid ground";
                case BehemothPlacementCode.TooSteep: return "BLOCKED — ground too steep";
                case BehemothPlacementCode.Unsupported: return "BLOCKED — no landing surface";
                case BehemothPlacementCode.Blocked: return "BLOCKED — the movement capsule cannot fit here";
                case BehemothPlacementCode.OutOfRange: return "BLOCKED — outside teleport range";
                case BehemothPlacementCode.TooClose: return "BLOCKED — destination too close";
                default: return "BLOCKED — invalid destination";
                }
            }
        }
    }

    internal static class BehemothTeleportPlacement {
        internal const int Columns = 3, Rows = 3;
        internal const float Headroom = 2f, Margin = 0.15f;
        /// <summary>
        /// World and default layers plus the motor's collidable layers; a value that isn't a
        /// LayerMask is ignored.
        /// </summary>
        internal static int GroundMask(CharacterBody owner) {
            int mask = (int)LayerIndex.world.mask | (int)LayerIndex.defaultLayer.mask;
            if (owner && owner.characterMotor) {
                object layers = BehemothApi.Get(owner.characterMotor.Motor, "CollidableLayers");
                if (layers is LayerMask) mask |= ((LayerMask)layers).value;
            }
            return mask;
        }
        /// <summary>
        /// Shared buffer for Ground; hits beyond 48 are dropped.
        /// </summary>
        private static readonly RaycastHit[] GroundHits = new RaycastHit[48];
        /// <summary>
        /// Landing ground must belong to neither the owner nor any character.
        /// </summary>
        private static bool LandingCollider(Collider collider, CharacterBody owner) {
            return collider && !OwnCollider(collider, owner)
                && !collider.GetComponentInParent<CharacterBody>();
        }
        internal static bool OwnCollider(Collider collider, CharacterBody owner) {
            // A null collider counts as own, so callers skip it.
            if (!collider) return true;
            if (!owner) return false;
            if (collider.transform.IsChildOf(owner.transform)
                || BehemothPassengerCarrier.IsOwnDeck(collider, owner)) return true;
            BehemothPassengerRider rider = collider.GetComponentInParent<BehemothPassengerRider>();
            NetworkIdentity identity = owner.GetComponent<NetworkIdentity>();
            return rider && identity && rider.TankId == identity.netId.Value;
        }
        internal static bool RaycastExternal(CharacterBody owner, Ray ray, float distance, int mask, out RaycastHit nearest) {
            nearest = default;
            float best = float.PositiveInfinity;
            RaycastHit[] hits = Physics.RaycastAll(ray, distance, mask, QueryTriggerInteraction.Ignore);
            // RaycastAll returns hits in no fixed order, so the nearest non-own hit is picked by
            // distance.
            for (int i = 0; i < hits.Length; i++) if (!OwnCollider(hits[i].collider, owner) && hits[i].distance < best) { nearest = hits[i]; best = hits[i].distance; }
            return best < float.PositiveInfinity;
        }
        internal static bool Ground(CharacterBody owner, Vector3 start, float distance, out RaycastHit nearest) {
            nearest = default;
            float best = Mathf.Infinity;
            int count = Physics.RaycastNonAlloc(start, Vector3.down, GroundHits, distance, GroundMask(owner), QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++) if (LandingCollider(GroundHits[i].collider, owner) && GroundHits[i].distance < best) { nearest = GroundHits[i]; best = nearest.distance; }
            return best < float.PositiveInfinity;
        }
        internal static bool MapGround(CharacterBody body, Vector3 start, float distance, out RaycastHit nearest) {
            nearest = default(RaycastHit);
            float best = Mathf.Infinity;
            // Half the configured height below the owner's transform. With owner y 10 and Height 4
            // this is 8, so between walkable hits at 30 and 7 the one at 7 wins, choosing the
            // floor nearest the character over a roof above it.
            float center = body.transform.position.y - BehemothConfig.Height * 0.5f;
            RaycastHit[] hits = Physics.RaycastAll(new Ray(start, Vector3.down), distance, GroundMask(body), QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits.Length; i++) {
                // A normal y below 0.55 (steeper than about 56.6°) is not walkable, the same limit
                // Evaluate and FromAim use.
                if (!LandingCollider(hits[i].collider, body) || hits[i].normal.y < 0.55f) continue;
                float offset = Mathf.Abs(hits[i].point.y - center);
                if (offset < best) { best = offset; nearest = hits[i]; }
            }
            return best < Mathf.Infinity;
        }

        internal static BehemothPlacement Evaluate(CharacterBody body, Vector3 selected) {
            // InvalidPoint is the default for a missing body or non-finite coordinates.
            var result = new BehemothPlacement { Code = BehemothPlacementCode.InvalidPoint, Surface = selected, Position = selected, Rotation = Quaternion.identity };
            if (!body || !BehemothRules.Finite(selected.x) || !BehemothRules.Finite(selected.y) || !BehemothRules.Finite(selected.z)) return result;
            ModelLocator locator = body.GetComponent<ModelLocator>();
            // Facing comes from the model base when present, so the landing pose keeps the visible
            // heading.
            Quaternion yaw = Quaternion.Euler(0, locator && locator.modelBaseTransform ? locator.modelBaseTransform.eulerAngles.y : body.transform.eulerAngles.y, 0);
            float range = BehemothConfig.TeleportRange.Value;
            Vector3 selectedOffset = selected - body.transform.position;
            // The raw point is checked first, so a far click fails quickly without physics
            // queries.
            if (!BehemothRules.InSphere(selectedOffset.x, selectedOffset.y, selectedOffset.z, range)) { result.Code = BehemothPlacementCode.OutOfRange; return result; }
            RaycastHit hit;
            // Starts 0.5 m above the point so a point on the surface still hits; with Height 4 the
            // probe is 7 m long.
            if (!Ground(body, selected + Vector3.up * 0.5f, BehemothConfig.Height * 1.5f + 1f, out hit)) { result.Code = BehemothPlacementCode.NoGround; return result; }
            result.Surface = hit.point;
            if (hit.normal.y < 0.55f) { result.Code = BehemothPlacementCode.TooSteep; return result; }
            result.HasGround = true;
            float height = BehemothConfig.Height;
            // The upright axis leans toward the ground normal by at most 0.9599311 rad (55°).
            Vector3 normal = Vector3.RotateTowards(Vector3.up, hit.normal, 0.9599311f, 0).normalized;
            result.Rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(yaw * Vector3.forward, normal), normal);
            // Extra lift so the motor's edge clears a tilted slope: normal y 0.866 (30°) gives
            // 1/0.866 − 1 ≈ 0.155, which is 0.31 m for radius 2.
            float tiltRise = BehemothConfig.MotorRadius * (1f / Mathf.Max(0.55f, normal.y) - 1f);
            // Half height plus tilt lift plus 0.05 m clearance above the ground point.
            result.Position = hit.point + Vector3.up * (height * 0.5f + tiltRise + 0.05f);
            Vector3 centerOffset = result.Position - body.transform.position;
            // Checked again because lifting the centre can push it outside the sphere.
            if (!BehemothRules.InSphere(centerOffset.x, centerOffset.y, centerOffset.z, range)) { result.Code = BehemothPlacementCode.OutOfRange; return result; }
            // A centre less than 1 m from the current position counts as too close.
            if (centerOffset.sqrMagnitude < 1f) { result.Code = BehemothPlacementCode.TooClose; return result; }
            // Slightly smaller than the motor radius (at least 0.1) so touching a surface isn't an
            // overlap; half is the segment length from centre to each hemisphere centre.
            float capsuleRadius = Mathf.Max(0.1f,
                BehemothConfig.MotorRadius - 0.025f);
            float half = Mathf.Max(0f, height * 0.5f - BehemothConfig.MotorRadius);
            Vector3 bottom = result.Position - Vector3.up * half, top = result.Position + Vector3.up * half;
            // Use the player's own hull+world layers, not the broader map
            // overview/camera mask: hitbox, trigger, and particle colliders are
            // photographed by the map camera but must not reject real landings.
            int blocking = GroundMask(body) | (int)LayerIndex.collideWithCharacterHullOnly.mask;
            Collider[] blockers = Physics.OverlapCapsule(bottom, top, capsuleRadius, blocking, QueryTriggerInteraction.Ignore);
            // Any collider that isn't the owner's blocks, including other characters.
            for (int i = 0; i < blockers.Length; i++) if (!OwnCollider(blockers[i], body)) { result.Code = BehemothPlacementCode.Blocked; return result; }
            result.Code = BehemothPlacementCode.Fits;
            return result;
        }

        internal static BehemothPlacement FromAim(CharacterBody body, Ray aim) {
            RaycastHit hit;
            // Aim casts reach only as far as the teleport range.
            if (!RaycastExternal(body, aim, BehemothConfig.TeleportRange.Value, GroundMask(body), out hit)) return new BehemothPlacement { Code = BehemothPlacementCode.NoGround, Rotation = Quaternion.identity };
            Vector3 basePoint = hit.point;
            // A steep hit is treated as a wall: step 0.5 m out along its horizontal normal and
            // probe down for a floor.
            if (hit.normal.y < 0.55f) {
                basePoint += new Vector3(hit.normal.x, 0f, hit.normal.z) * 0.5f;
                // With Height 4 the probe starts 2.6 m up and reaches 3.6 m; the cap is 8 m. If no
                // walkable floor is found, the wall point goes to Evaluate unchanged.
                float probeDistance = Mathf.Min(8f, BehemothConfig.Height * 0.65f);
                float mapSnapDistance = probeDistance + 1f;
                RaycastHit floor;
                if (Ground(body, basePoint + Vector3.up * probeDistance, mapSnapDistance, out floor) && floor.normal.y >= 0.55f) basePoint = floor.point;
            }
            return Evaluate(body, basePoint);
        }
    }
}
