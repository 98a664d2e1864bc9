/*
 * Loads a fitted collision profile for the Behemoth, checks it, and builds hurtboxes and walkable
 * deck colliders from it and from the visual model. Load reads the binary profile if one exists
 * and JSON otherwise. It checks counts, sizes, indices and finite vertices, and compares the
 * stored SHA-256 with behemoth_model.bin before keeping the profile in shared static state.
 * Hurtboxes needs that stored profile, and Deck builds kinematic platforms from "SolidUnderlay"
 * meshes using cached two-sided copies from Shape. Shutdown destroys the meshes it tracks and
 * clears the profile, so Load must run again before Hurtboxes.
 */
namespace NormeRix.Behemoth.Runtime010
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Security.Cryptography;
    using RoR2;
    using UnityEngine;
    internal static class BehemothHullGeometry
    {
        /// <summary>
        /// Cache of two-sided collision copies made by Shape, keyed by source mesh, so repeated
        /// Deck calls share one copy per source; Shutdown destroys the values.
        /// </summary>
        private static readonly Dictionary<Mesh, Mesh> meshes =
            new Dictionary<Mesh, Mesh>();
        /// <summary>
        /// Every mesh Hurtboxes creates is added here so Shutdown can destroy it; nothing is
        /// reused, so each Hurtboxes call adds a fresh set.
        /// </summary>
        private static readonly List<Mesh> damageMeshes =
            new List<Mesh>();
        /// <summary>
        /// Set only after every check in Load passes; null means not loaded, and Hurtboxes throws
        /// in that state.
        /// </summary>
        private static BehemothCollisionProfile profile;
        internal static void Load(string root)
        {
            // Cleared first so a failed load leaves no earlier profile in use.
            profile = null;
            string path = Path.Combine(
                root,
                "behemoth_collision_profile.bin");
            // When the binary file exists this variable holds the binary path, so the error
            // message below names whichever file was actually chosen.
            string jsonPath = File.Exists(path)
                ? path
                : Path.Combine(
                    root,
                    "behemoth_collision_profile.json");
            BehemothCollisionProfile candidate = null;
            try
            {
                candidate = File.Exists(path)
                    ? ReadBinary(path)
                    : JsonUtility.FromJson<BehemothCollisionProfile>(
                        File.ReadAllText(jsonPath));
                // Repeats the 3 to 256 piece bound that ReadBinary enforces, so JSON input meets
                // the same limit and a JSON result without a pieces array fails here.
                if (candidate == null
                    || candidate.pieces == null
                    || candidate.pieces.Length < 3
                    || candidate.pieces.Length > 256)
                {
                    throw new InvalidDataException(
                        "Expected 3 to 256 fitted collision pieces.");
                }
                // The whole model file is hashed; if it is missing, OpenRead throws and the catch
                // below wraps that failure.
                using (SHA256 sha = SHA256.Create())
                using (FileStream stream = File.OpenRead(
                    Path.Combine(root, "behemoth_model.bin")))
                {
                    // BitConverter.ToString gives dash-separated hex pairs, so removing the dashes
                    // leaves 64 hex characters; the case-insensitive compare accepts either letter
                    // case in the profile.
                    string fingerprint = BitConverter.ToString(
                        sha.ComputeHash(stream)).Replace("-", "");
                    if (!string.Equals(
                        candidate.modelSha256,
                        fingerprint,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException(
                            "Collision data does not match " +
                            "behemoth_model.bin.");
                    }
                }
                foreach (BehemothCollisionPiece piece
                    in candidate.pieces)
                {
                    // These limits match ReadBinary: 4 to 126 vertices, and 12 to 750 indices in
                    // multiples of 3 (4 to 250 triangles). The part must be one of the three
                    // names.
                    if (piece == null
                        || (piece.part != "tankbase"
                            && piece.part != "turretbase"
                            && piece.part != "sidearmor")
                        || piece.vertices == null
                        || piece.vertices.Length < 4
                        || piece.vertices.Length > 126
                        || piece.triangles == null
                        || piece.triangles.Length < 12
                        || piece.triangles.Length > 750
                        || piece.triangles.Length % 3 != 0)
                    {
                        throw new InvalidDataException(
                            "Invalid Behemoth convex damage piece.");
                    }
                    foreach (int index in piece.triangles)
                    {
                        // Each index must address an existing vertex; with 8 vertices, indices 0
                        // to 7 pass and 8 fails.
                        if (index < 0
                            || index >= piece.vertices.Length)
                        {
                            throw new InvalidDataException(
                                "Invalid damage vertex index.");
                        }
                    }
                    foreach (Vector3 vertex in piece.vertices)
                    {
                        // Rejects NaN and infinity so the centroid and mesh bounds computed in
                        // Hurtboxes stay finite.
                        if (float.IsNaN(vertex.x)
                            || float.IsNaN(vertex.y)
                            || float.IsNaN(vertex.z)
                            || float.IsInfinity(vertex.x)
                            || float.IsInfinity(vertex.y)
                            || float.IsInfinity(vertex.z))
                        {
                            throw new InvalidDataException(
                                "Non-finite damage vertex.");
                        }
                    }
                }
                // Reached only after every piece passes; on any throw the candidate is dropped and
                // profile stays null.
                profile = candidate;
            }
            catch (Exception error)
            {
                // Every failure, including a hash mismatch or a missing file, becomes one
                // InvalidDataException that wraps the original. The label and piece count show how
                // far reading got, or "unread" and 0 when nothing parsed.
                throw new InvalidDataException(
                    "Behemoth collision load failed at " + jsonPath +
                    " (label=" + (candidate?.version ?? "unread") +
                    ", pieces=" + (candidate == null
                        ? 0
                        : candidate.pieces?.Length ?? 0) +
                    "): " + error.Message,
                    error);
            }
        }
        /// <summary>
        /// Expects a uint32 marker, int32 schema 1, 32 raw hash bytes and an int32 piece count.
        /// Each piece is then a part byte, a vertex count, an index count, three floats per vertex
        /// and one int32 per index, read little-endian by BinaryReader.
        /// </summary>
        private static BehemothCollisionProfile ReadBinary(string path)
        {
            using (BinaryReader reader = new BinaryReader(
                File.OpenRead(path)))
            {
                if (reader.ReadUInt32() != 0x5042484Du
                    || reader.ReadInt32() != 1)
                {
                    throw new InvalidDataException(
                        "Invalid collision binary schema.");
                }
                // ReadBytes returns fewer bytes at end of stream instead of throwing, hence the
                // explicit length check.
                byte[] hash = reader.ReadBytes(32);
                if (hash.Length != 32)
                {
                    throw new EndOfStreamException(
                        "Missing collision model hash.");
                }
                int pieces = reader.ReadInt32();
                if (pieces < 3 || pieces > 256)
                {
                    throw new InvalidDataException(
                        "Invalid collision piece count.");
                }
                // The hash is formatted exactly as Load formats the model hash, so the two strings
                // compare directly.
                BehemothCollisionProfile profile =
                    new BehemothCollisionProfile
                    {
                        version = "binary schema 1",
                        modelSha256 = BitConverter.ToString(hash)
                            .Replace("-", ""),
                        pieces = new BehemothCollisionPiece[pieces]
                    };
                string[] names =
                {
                    "tankbase", "turretbase", "sidearmor"
                };
                for (int i = 0; i < pieces; ++i)
                {
                    // ReadByte is unsigned, so only the upper bound against names needs checking.
                    int part = reader.ReadByte();
                    int vertexCount = reader.ReadInt32();
                    int indexCount = reader.ReadInt32();
                    // Counts are checked before the arrays are allocated, so a corrupt count
                    // cannot request a huge allocation; Load checks index ranges afterwards.
                    if (part >= names.Length
                        || vertexCount < 4 || vertexCount > 126
                        || indexCount < 12 || indexCount > 750
                        || indexCount % 3 != 0)
                    {
                        throw new InvalidDataException(
                            "Invalid binary collision piece dimensions.");
                    }
                    BehemothCollisionPiece piece =
                        new BehemothCollisionPiece
                        {
                            part = names[part],
                            vertices = new Vector3[vertexCount],
                            triangles = new int[indexCount]
                        };
                    for (int vertex = 0; vertex < vertexCount; ++vertex)
                    {
                        piece.vertices[vertex] = new Vector3(
                            reader.ReadSingle(),
                            reader.ReadSingle(),
                            reader.ReadSingle());
                    }
                    for (int index = 0; index < indexCount; ++index)
                    {
                        piece.triangles[index] = reader.ReadInt32();
                    }
                    profile.pieces[i] = piece;
                }
                // Any leftover byte fails. A file that is too short instead throws
                // EndOfStreamException from the reader.
                if (reader.BaseStream.Position != reader.BaseStream.Length)
                {
                    throw new InvalidDataException(
                        "Unexpected collision binary trailing data.");
                }
                return profile;
            }
        }
        /// <summary>
        /// Includes inactive children and keeps only filters named SolidUnderlay that have a mesh
        /// assigned.
        /// </summary>
        internal static MeshFilter[] Surfaces(Transform model)
        {
            List<MeshFilter> result = new List<MeshFilter>();
            foreach (MeshFilter filter
                in model.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.name == "SolidUnderlay" && filter.sharedMesh)
                {
                    result.Add(filter);
                }
            }
            return result.ToArray();
        }
        /// <summary>
        /// Returns the cached copy unless Unity has destroyed it. Otherwise it builds a copy
        /// recentred on the source bounds centre, with each triangle added again in reverse winding
        /// so both faces collide.
        /// </summary>
        internal static Mesh Shape(Mesh original)
        {
            Mesh result;
            if (meshes.TryGetValue(original, out result) && result)
            {
                return result;
            }
            // Mesh.vertices returns a copy, so recentring here leaves the original mesh untouched.
            Vector3[] vertices = original.vertices;
            Vector3 center = original.bounds.center;
            for (int i = 0; i < vertices.Length; ++i)
            {
                vertices[i] -= center;
            }
            int[] triangles = original.triangles;
            // Each source triangle fills six slots: (0,1,2) at i=0 writes 0,1,2,2,1,0 into slots 0
            // to 5, and the triangle at i=3 writes slots 6 to 11.
            int[] doubled = new int[triangles.Length * 2];
            for (int i = 0; i < triangles.Length; i += 3)
            {
                int index = i * 2;
                doubled[index] = triangles[i];
                doubled[index + 1] = triangles[i + 1];
                doubled[index + 2] = triangles[i + 2];
                doubled[index + 3] = triangles[i + 2];
                doubled[index + 4] = triangles[i + 1];
                doubled[index + 5] = triangles[i];
            }
            result = new Mesh
            {
                name = original.name + " precise two-sided collision",
                vertices = vertices,
                triangles = doubled
            };
            result.RecalculateBounds();
            meshes[original] = result;
            return result;
        }
        /// <summary>
        /// Builds one convex trigger hurtbox for each damage-taking piece, fills the group in
        /// creation order and picks a single main bullseye box.
        /// </summary>
        internal static HurtBox[] Hurtboxes(
            GameObject tank,
            Transform visual,
            HurtBoxGroup group)
        {
            if (profile == null)
            {
                throw new InvalidOperationException(
                    "Behemoth collision profile was not loaded.");
            }
            List<HurtBox> boxes =
                new List<HurtBox>();
            HurtBox main = null;
            float closest = float.PositiveInfinity;
            foreach (BehemothCollisionPiece piece in profile.pieces)
            {
                // Pieces whose part takes no damage are skipped and get no group index.
                if (!BehemothCameraRules.TakesDamage(piece.part))
                {
                    continue;
                }
                Transform part = BehemothVisualRig.Find(visual, piece.part);
                if (!part)
                {
                    throw new InvalidDataException(
                        "Damage part missing: " + piece.part);
                }
                // The centroid is the mean of the vertices; for (0,0,0), (2,0,0), (0,2,0) and
                // (0,0,2) it is (0.5,0.5,0.5). The mesh is shifted by it and its owner placed at
                // it, so the collider lands where the profile put it.
                Vector3 center = Vector3.zero;
                foreach (Vector3 vertex in piece.vertices)
                {
                    center += vertex;
                }
                center *= 1f / piece.vertices.Length;
                Vector3[] localVertices = new Vector3[piece.vertices.Length];
                for (int i = 0; i < localVertices.Length; ++i)
                {
                    localVertices[i] = piece.vertices[i] - center;
                }
                Mesh mesh = new Mesh
                {
                    name = "Behemoth fitted " + piece.part + " " +
                        boxes.Count,
                    vertices = localVertices,
                    triangles = piece.triangles
                };
                mesh.RecalculateBounds();
                damageMeshes.Add(mesh);
                GameObject owner = new GameObject(
                    "Behemoth precise " + piece.part + " " +
                    boxes.Count);
                owner.layer = LayerIndex.entityPrecise.intVal;
                owner.transform.SetParent(part, false);
                owner.transform.localPosition = center;
                MeshCollider collider =
                    owner.AddComponent<MeshCollider>();
                collider.sharedMesh = mesh;
                collider.convex = true;
                collider.isTrigger = true;
                // Hits on this collider resolve back to the tank root object.
                owner.AddComponent<EntityLocator>().entity = tank;
                if (piece.part == "sidearmor")
                {
                    owner.AddComponent<BehemothSideArmorTag>();
                }
                HurtBox box = owner.AddComponent<HurtBox>();
                box.healthComponent = tank.GetComponent<HealthComponent>();
                box.hurtBoxGroup = group;
                // The index equals the box's position in group.hurtBoxes; at most 256 pieces fit
                // easily in a short.
                box.indexInGroup = (short)boxes.Count;
                boxes.Add(box);
                // Squared distance to (0,8,0) in the part's local space keeps the same ordering as
                // true distance without a square root; because the test is strict, the first
                // tankbase piece wins a tie.
                float centralDistance =
                    (center - new Vector3(0f, 8f, 0f)).sqrMagnitude;
                if (piece.part == "tankbase" && centralDistance < closest)
                {
                    main = box;
                    closest = centralDistance;
                }
            }
            // Falls back to the first box when no tankbase piece qualifies. With no boxes at all,
            // main stays null and the bullseye count is 0.
            if (!main && boxes.Count > 0) main = boxes[0];
            if (main) main.isBullseye = true;
            group.hurtBoxes = boxes.ToArray();
            group.mainHurtBox = main;
            group.bullseyeCount = main ? 1 : 0;
            return group.hurtBoxes;
        }
        /// <summary>
        /// Groups SolidUnderlay filters by their grandparent part. Each part gets one root-level
        /// kinematic Rigidbody platform at its world pose and scale. Each filter gets a child
        /// collider built from Shape, set to ignore the tank's own colliders.
        /// </summary>
        internal static List<BehemothDeckSurface> Deck(
            Transform visual,
            BehemothPassengerCarrier carrier,
            Collider[] own)
        {
            List<BehemothDeckSurface> results =
                new List<BehemothDeckSurface>();
            Dictionary<Transform,
                BehemothDeckSurface> platforms =
                    new Dictionary<Transform,
                        BehemothDeckSurface>();
            MeshFilter[] surfaces = Surfaces(visual);
            for (int index = 0; index < surfaces.Length; ++index)
            {
                MeshFilter filter = surfaces[index];
                // Assumes every filter sits two levels below its part; a filter lacking a
                // grandparent throws here.
                Transform part = filter.transform.parent.parent;
                BehemothDeckSurface platform;
                if (!platforms.TryGetValue(part, out platform))
                {
                    GameObject platformObject = new GameObject(
                        "Behemoth walkable " + part.name);
                    platformObject.layer =
                        LayerIndex.collideWithCharacterHullOnly.intVal;
                    platformObject.transform.SetPositionAndRotation(
                        part.position,
                        part.rotation);
                    platformObject.transform.localScale =
                        part.lossyScale;
                    platform = platformObject.AddComponent<
                        BehemothDeckSurface>();
                    platform.Carrier = carrier;
                    platform.Source = part;
                    platform.Platform =
                        platformObject.AddComponent<Rigidbody>();
                    platform.Platform.isKinematic = true;
                    platform.Platform.useGravity = false;
                    platform.Platform.interpolation =
                        RigidbodyInterpolation.Interpolate;
                    // Records the part's world matrix at creation for BehemothDeckSurface.
                    platform.Previous =
                        part.localToWorldMatrix;
                    results.Add(platform);
                    platforms.Add(part, platform);
                }
                GameObject walkable = new GameObject(
                    "Walkable " + filter.sharedMesh.name)
                {
                    layer = LayerIndex.collideWithCharacterHullOnly
                        .intVal
                };
                // Parenting uses local values, so the world position and rotation are set after
                // parenting and are not changed by it.
                walkable.transform.SetParent(platform.transform, false);
                // Shape recentred the vertices on the bounds centre, so placing the collider at
                // that centre in world space lines it up with the visual mesh.
                walkable.transform.position = filter.transform.TransformPoint(
                    filter.sharedMesh.bounds.center);
                walkable.transform.rotation = filter.transform.rotation;
                walkable.AddComponent<EntityLocator>().entity = carrier.gameObject;
                MeshCollider collider = walkable.AddComponent<MeshCollider>();
                collider.sharedMesh = Shape(filter.sharedMesh);
                // Non-convex is needed to keep the exact two-sided shape, and Unity allows it here
                // because the platform Rigidbody is kinematic.
                collider.convex = false;
                for (int ownIndex = 0; ownIndex < own.Length; ++ownIndex)
                {
                    Collider ownCollider = own[ownIndex];
                    // Null or destroyed entries are skipped.
                    if (ownCollider)
                    {
                        Physics.IgnoreCollision(collider, ownCollider, true);
                    }
                }
            }
            return results;
        }
        /// <summary>
        /// After this, Hurtboxes throws until Load succeeds again.
        /// </summary>
        internal static void Shutdown()
        {
            foreach (Mesh mesh in meshes.Values)
            {
                if (mesh) UnityEngine.Object.Destroy(mesh);
            }
            meshes.Clear();
            foreach (Mesh mesh in damageMeshes)
            {
                if (mesh) UnityEngine.Object.Destroy(mesh);
            }
            damageMeshes.Clear();
            profile = null;
        }
    }

    /// <summary>
    /// Blocks input while a selection is open, on the frame it closes, and afterwards until a later
    /// frame sees the buttons released. After Close(10), Blocked(10) is true;
    /// ObserveButtons(10,false) keeps the latch; ObserveButtons(12,false) clears it, so Blocked(12)
    /// is false.
    /// </summary>
    internal sealed class BehemothInputGate
    {
        private bool selecting;
        private bool releaseLatch;
        /// <summary>
        /// Starts at -1 so ordinary non-negative frame numbers do not match before the first Close.
        /// </summary>
        private int closedFrame = -1;
        internal bool Blocked(int frame)
        {
            return selecting || releaseLatch
                || frame == closedFrame;
        }
        internal void Open()
        {
            selecting = true;
        }
        internal void Close(int frame)
        {
            selecting = false;
            releaseLatch = true;
            closedFrame = frame;
        }
        internal void ObserveButtons(int frame, bool held)
        {
            // A release seen on the closing frame itself does not count; the buttons must be
            // released on a later frame.
            if (releaseLatch && !held && frame != closedFrame)
            {
                releaseLatch = false;
            }
        }
    }

    /// <summary>
    /// Keeps the interactor's reach at the configured value and resizes a small trigger box to the
    /// hull's padded footprint, refreshing every 0.1 seconds.
    /// </summary>
    public sealed class BehemothInteractionReach : MonoBehaviour
    {
        private CharacterBody body;
        private BoxCollider pickup;
        private Transform hull;
        private float next;

        private void Start()
        {
            body = GetComponent<CharacterBody>();
            ModelLocator locator = GetComponent<ModelLocator>();
            hull = locator ? locator.modelBaseTransform : null;
            BoxCollider[] boxes = GetComponents<BoxCollider>();
            for (int i = 0; i < boxes.Length; ++i)
            {
                BoxCollider candidate = boxes[i];
                // Takes the first trigger box under 4 units tall; if none exists, only the
                // interaction reach is kept up to date.
                if (!candidate.isTrigger) continue;
                if (candidate.size.y < 4f)
                {
                    pickup = candidate;
                    break;
                }
            }
            UpdateReach();
        }
        private void Update()
        {
            // Unscaled time keeps the refresh running when time scale is slowed or zero.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 0.1f;
            UpdateReach();
        }
        private void UpdateReach()
        {
            if (!body) return;
            Interactor interactor = GetComponent<Interactor>();
            if (interactor)
            {
                interactor.maxInteractionDistance =
                    BehemothConfig.InteractionReach;
            }
            if (!pickup || !hull) return;
            // DeltaAngle yields the hull's yaw relative to this object, in the range -180 to 180.
            float heading = Mathf.DeltaAngle(
                transform.eulerAngles.y, hull.eulerAngles.y);
            float padding =
                BehemothSupportSettings.PickupPadding.Value;
            float rightExtent;
            float upExtent;
            float forwardExtent;
            // Padding is added on both sides, so a width of 10 with padding 1 becomes 12.
            BehemothSupportRules.PickupExtents(
                BehemothConfig.Width + padding * 2f,
                BehemothConfig.Length + padding * 2f,
                heading,
                hull.eulerAngles.x,
                hull.eulerAngles.z,
                out rightExtent,
                out upExtent,
                out forwardExtent);
            Quaternion corrected = Quaternion.Euler(0f, heading, 0f);
            // The footprint offset is turned by the relative heading, and the centre is lowered by
            // half the height minus 1.2.
            pickup.center = corrected * BehemothConfig.FootprintOffset +
                Vector3.down * (
                    BehemothConfig.Height * 0.5f - 1.2f);
            // The extents are half sizes, so they are doubled for BoxCollider.size.
            pickup.size = new Vector3(
                rightExtent * 2f, upExtent * 2f,
                forwardExtent * 2f);
        }
    }
}
