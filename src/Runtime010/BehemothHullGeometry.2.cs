/*
 * Loads a fitted collision profile for the hull model, checks it against the SHA-256 of
 * behemoth_model.bin, and builds two kinds of colliders on the visual rig. Damageable parts get
 * convex trigger hurtboxes. Walkable parts get kinematic deck platforms holding two-sided mesh
 * colliders. Load must succeed before Hurtboxes, which throws while no profile is set. Deck finds
 * its source meshes through Surfaces and builds their collision meshes through Shape. Every
 * generated mesh is kept in a static cache, so Shutdown can destroy them and clear the profile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using RoR2;
using UnityEngine;

namespace NormeRix.Behemoth.Runtime010 {
    internal static class BehemothHullGeometry {
        /// <summary>
        /// Set only after every check in Load passes; it stays null after a failed Load or after
        /// Shutdown.
        /// </summary>
        static BehemothCollisionProfile profile;
        /// <summary>
        /// Keyed by source mesh. An entry whose mesh was destroyed tests false in Shape and is
        /// rebuilt.
        /// </summary>
        static readonly Dictionary<Mesh, Mesh> meshes = new Dictionary<Mesh, Mesh>();
        /// <summary>
        /// Holds every hurtbox mesh made by Hurtboxes, so Shutdown can destroy them.
        /// </summary>
        static readonly List<Mesh> damageMeshes = new List<Mesh>();

        /// <summary>
        /// The profile is cleared first, so a failed load leaves none behind. A binary file takes
        /// priority over JSON when both exist.
        /// </summary>
        internal static void Load(string root) {
            profile = null;
            string binary = Path.Combine(root, "behemoth_collision_profile.bin");
            // When the binary exists this variable holds the binary path, so the error message
            // names whichever file was actually read.
            string json = File.Exists(binary) ? binary : Path.Combine(root, "behemoth_collision_profile.json");
            BehemothCollisionProfile loaded = null;
            try {
                loaded = File.Exists(binary) ? ReadBinary(binary) : JsonUtility.FromJson<BehemothCollisionProfile>(File.ReadAllText(json));
                // Enforces the same 3 to 256 piece range that ReadBinary checks, so JSON input
                // meets the same limit.
                if (loaded == null || loaded.pieces == null || loaded.pieces.Length < 3 || loaded.pieces.Length > 256) throw new InvalidDataException("Expected 3 to 256 fitted collision pieces.");
                using (SHA256 sha = SHA256.Create())
                using (FileStream stream = File.OpenRead(Path.Combine(root, "behemoth_model.bin"))) {
                    // BitConverter gives dash-separated uppercase hex. Dashes are stripped and the
                    // comparison ignores case, so a lowercase hash stored in JSON still matches.
                    string actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                    if (!string.Equals(loaded.modelSha256, actual, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Collision data does not match behemoth_model.bin.");
                }
                foreach (BehemothCollisionPiece piece in loaded.pieces) {
                    // Accepts only the three known part names. Each piece needs 4–126 vertices and
                    // 12–750 triangle indices in whole triangles, which means 4 to 250 faces.
                    if (piece == null || piece.part != "tankbase" && piece.part != "turretbase" && piece.part != "sidearmor" || piece.vertices == null || piece.vertices.Length < 4 || piece.vertices.Length > 126 || piece.triangles == null || piece.triangles.Length < 12 || piece.triangles.Length > 750 || piece.triangles.Length % 3 != 0) throw new InvalidDataException("Invalid Behemoth convex damage piece.");
                    // Index ranges are checked here rather than in ReadBinary, so both formats get
                    // this check.
                    foreach (int index in piece.triangles) if (index < 0 || index >= piece.vertices.Length) throw new InvalidDataException("Invalid damage vertex index.");
                    foreach (Vector3 v in piece.vertices) if (float.IsNaN(v.x) || float.IsNaN(v.y) || float.IsNaN(v.z) || float.IsInfinity(v.x) || float.IsInfinity(v.y) || float.IsInfinity(v.z)) throw new InvalidDataException("Non-finite damage vertex.");
                }
                // Published only after all pieces pass.
                profile = loaded;
            } catch (Exception ex) {
                // Wraps any failure with the path, the version label ("unread" if nothing parsed)
                // and the piece count (0 if absent). For example, a hash mismatch on the binary
                // reports label "binary schema 1".
                throw new InvalidDataException("Behemoth collision load failed at " + json + " (label=" + ((loaded != null ? loaded.version : null) ?? "unread") + ", pieces=" + (loaded == null ? 0 : loaded.pieces?.Length).GetValueOrDefault() + "): " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Expects this layout, little-endian: uint magic, int schema 1, 32 raw hash bytes, int
        /// piece count. Then, for each piece: a kind byte, an int vertex count, an int index count,
        /// three floats per vertex and one int per index.
        /// </summary>
        static BehemothCollisionProfile ReadBinary(string path) {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(path))) {
                if (reader.ReadUInt32() != 0x5043474Du || reader.ReadInt32() != 1) throw new InvalidDataException("Invalid collision binary schema.");
                byte[] hash = reader.ReadBytes(32);
                // ReadBytes returns a short array at end of stream instead of throwing, so the
                // length is checked here.
                if (hash.Length != 32) throw new EndOfStreamException("Missing collision model hash.");
                int pieceCount = reader.ReadInt32();
                if (pieceCount < 3 || pieceCount > 256) throw new InvalidDataException("Invalid collision piece count.");
                // Converts the raw hash to the same dashless hex form that Load computes from the
                // model file.
                BehemothCollisionProfile value = new BehemothCollisionProfile { version = "binary schema 1", modelSha256 = BitConverter.ToString(hash).Replace("-", ""), pieces = new BehemothCollisionPiece[pieceCount] };
                // The kind byte indexes this array, so the order fixes the encoding: 0 = tankbase,
                // 1 = turretbase, 2 = sidearmor.
                string[] parts = { "tankbase", "turretbase", "sidearmor" };
                for (int p = 0; p < pieceCount; p++) {
                    int kind = reader.ReadByte(), vertexCount = reader.ReadInt32(), triangleCount = reader.ReadInt32();
                    // Uses the same dimension limits as Load, so arrays are never allocated from
                    // unchecked counts.
                    if (kind >= parts.Length || vertexCount < 4 || vertexCount > 126 || triangleCount < 12 || triangleCount > 750 || triangleCount % 3 != 0) throw new InvalidDataException("Invalid binary collision piece dimensions.");
                    BehemothCollisionPiece piece = new BehemothCollisionPiece { part = parts[kind], vertices = new Vector3[vertexCount], triangles = new int[triangleCount] };
                    for (int v = 0; v < vertexCount; v++) piece.vertices[v] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    for (int t = 0; t < triangleCount; t++) piece.triangles[t] = reader.ReadInt32();
                    value.pieces[p] = piece;
                }
                // The file must end exactly after the last piece; any extra bytes reject it.
                if (reader.BaseStream.Position != reader.BaseStream.Length) throw new InvalidDataException("Unexpected collision binary trailing data.");
                return value;
            }
        }

        /// <summary>
        /// Includes inactive children. Only filters named exactly "SolidUnderlay" that have a mesh
        /// are kept.
        /// </summary>
        internal static MeshFilter[] Surfaces(Transform model) {
            List<MeshFilter> result = new List<MeshFilter>();
            foreach (MeshFilter filter in model.GetComponentsInChildren<MeshFilter>(true)) if (filter.name == "SolidUnderlay" && filter.sharedMesh) result.Add(filter);
            return result.ToArray();
        }

        /// <summary>
        /// Each result is cached per source mesh, so repeated Deck calls share one collision mesh.
        /// </summary>
        internal static Mesh Shape(Mesh original) {
            if (meshes.TryGetValue(original, out Mesh cached) && cached) return cached;
            Vector3[] vertices = original.vertices;
            Vector3 bounds = original.bounds.center;
            // Recenters the vertices on the bounds center. Deck places the collider at that center
            // in world space, which puts the surface back where the visual is.
            for (int i = 0; i < vertices.Length; i++) vertices[i] -= bounds;
            int[] triangles = original.triangles;
            // Writes each triangle twice, the second time with reversed winding, so both faces
            // collide. For example, triangle (0,1,2) at i=0 fills both[0..5] with 0,1,2,2,1,0, and
            // the next triangle at i=3 starts at j=6.
            int[] both = new int[triangles.Length * 2];
            for (int i = 0; i < triangles.Length; i += 3) {
                int j = i * 2;
                both[j] = triangles[i]; both[j + 1] = triangles[i + 1]; both[j + 2] = triangles[i + 2];
                both[j + 3] = triangles[i + 2]; both[j + 4] = triangles[i + 1]; both[j + 5] = triangles[i];
            }
            Mesh mesh = new Mesh { name = original.name + " precise two-sided collision", vertices = vertices, triangles = both };
            mesh.RecalculateBounds();
            meshes[original] = mesh;
            return mesh;
        }

        /// <summary>
        /// Builds one convex trigger per damage-taking piece, parented to the rig transform with
        /// that part's name. All boxes are registered in the group, and one is picked as bullseye.
        /// </summary>
        internal static HurtBox[] Hurtboxes(GameObject tank, Transform visual, HurtBoxGroup group) {
            if (profile == null) throw new InvalidOperationException("Behemoth collision profile was not loaded.");
            List<HurtBox> boxes = new List<HurtBox>();
            HurtBox target = null;
            float bestDistance = float.PositiveInfinity;
            foreach (BehemothCollisionPiece piece in profile.pieces) {
                // Pieces whose part BehemothCameraRules.TakesDamage rejects get no hurtbox.
                if (!BehemothCameraRules.TakesDamage(piece.part)) continue;
                Transform owner = BehemothVisualRig.Find(visual, piece.part);
                if (!owner) throw new InvalidDataException("Damage part missing: " + piece.part);
                // The center is the vertex average. For example, vertices
                // (0,0,0),(2,0,0),(0,2,0),(0,0,2) give (0.5,0.5,0.5). The mesh is stored relative
                // to it, and localPosition restores it.
                Vector3 center = Vector3.zero;
                foreach (Vector3 vertex in piece.vertices) center += vertex;
                center *= 1f / piece.vertices.Length;
                Vector3[] local = new Vector3[piece.vertices.Length];
                for (int i = 0; i < local.Length; i++) local[i] = piece.vertices[i] - center;
                // Using boxes.Count in the name makes it match indexInGroup.
                Mesh mesh = new Mesh { name = "Behemoth fitted " + piece.part + " " + boxes.Count, vertices = local, triangles = piece.triangles };
                mesh.RecalculateBounds();
                damageMeshes.Add(mesh);
                GameObject child = new GameObject("Behemoth precise " + piece.part + " " + boxes.Count);
                child.layer = LayerIndex.entityPrecise.intVal;
                child.transform.SetParent(owner, false);
                child.transform.localPosition = center;
                MeshCollider collider = child.AddComponent<MeshCollider>();
                // A mesh collider used as a trigger must be convex in Unity.
                collider.sharedMesh = mesh; collider.convex = true; collider.isTrigger = true;
                child.AddComponent<EntityLocator>().entity = tank;
                if (piece.part == "sidearmor") child.AddComponent<BehemothSideArmorTag>();
                HurtBox box = child.AddComponent<HurtBox>();
                box.healthComponent = tank.GetComponent<HealthComponent>();
                // The short cast fits because the profile allows at most 256 pieces.
                box.hurtBoxGroup = group; box.indexInGroup = (short)boxes.Count;
                boxes.Add(box);
                // The main target is the tankbase piece whose center is nearest the point (0,8,0)
                // in profile space, compared by squared distance.
                float distance = (center - new Vector3(0, 8, 0)).sqrMagnitude;
                if (piece.part == "tankbase" && distance < bestDistance) { target = box; bestDistance = distance; }
            }
            // Falls back to the first box if no tankbase piece took damage.
            if (!target && boxes.Count > 0) target = boxes[0];
            if (target) target.isBullseye = true;
            // bullseyeCount is 1 when a target exists and 0 when no boxes were made.
            group.hurtBoxes = boxes.ToArray(); group.mainHurtBox = target; group.bullseyeCount = target ? 1 : 0;
            return group.hurtBoxes;
        }

        /// <summary>
        /// Groups SolidUnderlay meshes by their grandparent. Each grandparent gets one unparented
        /// kinematic platform that copies its world pose and scale. Each mesh becomes a child
        /// non-convex collider that ignores the given own colliders.
        /// </summary>
        internal static List<BehemothDeckSurface> Deck(Transform visual, BehemothPassengerCarrier carrier, Collider[] own) {
            List<BehemothDeckSurface> surfaces = new List<BehemothDeckSurface>();
            Dictionary<Transform, BehemothDeckSurface> byPart = new Dictionary<Transform, BehemothDeckSurface>();
            foreach (MeshFilter source in Surfaces(visual)) {
                // Requires each SolidUnderlay to sit exactly two levels below its part transform.
                Transform part = source.transform.parent.parent;
                if (!byPart.TryGetValue(part, out BehemothDeckSurface deck)) {
                    GameObject platform = new GameObject("Behemoth walkable " + part.name);
                    platform.layer = LayerIndex.collideWithCharacterHullOnly.intVal;
                    platform.transform.SetPositionAndRotation(part.position, part.rotation);
                    // The platform has no parent, so the part's world scale is copied directly.
                    platform.transform.localScale = part.lossyScale;
                    deck = platform.AddComponent<BehemothDeckSurface>();
                    deck.Carrier = carrier; deck.Source = part;
                    deck.Platform = platform.AddComponent<Rigidbody>();
                    deck.Platform.isKinematic = true; deck.Platform.useGravity = false;
                    deck.Platform.interpolation = RigidbodyInterpolation.Interpolate;
                    // Records the part's starting world matrix for the deck surface.
                    deck.Previous = part.localToWorldMatrix;
                    surfaces.Add(deck);
                    byPart.Add(part, deck);
                }
                GameObject child = new GameObject("Walkable " + source.sharedMesh.name);
                child.layer = LayerIndex.collideWithCharacterHullOnly.intVal;
                child.transform.SetParent(deck.transform, false);
                // Placed at the world position of the source bounds center, which offsets the
                // recentering done in Shape.
                child.transform.position = source.transform.TransformPoint(source.sharedMesh.bounds.center);
                child.transform.rotation = source.transform.rotation;
                child.AddComponent<EntityLocator>().entity = carrier.gameObject;
                MeshCollider collider = child.AddComponent<MeshCollider>();
                // Non-convex keeps the exact walkable shape; it is a solid collider, not a
                // trigger.
                collider.sharedMesh = Shape(source.sharedMesh); collider.convex = false;
                // Null entries in own are skipped.
                foreach (Collider ignored in own) if (ignored) Physics.IgnoreCollision(collider, ignored, true);
            }
            return surfaces;
        }

        /// <summary>
        /// After this, Hurtboxes throws until Load runs again.
        /// </summary>
        internal static void Shutdown() {
            foreach (Mesh mesh in meshes.Values) if (mesh) UnityEngine.Object.Destroy(mesh);
            meshes.Clear();
            foreach (Mesh mesh in damageMeshes) if (mesh) UnityEngine.Object.Destroy(mesh);
            damageMeshes.Clear(); profile = null;
        }
    }
}
