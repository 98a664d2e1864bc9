/*
 * Keeps fortress pieces on clients in step with the server. Two network messages carry a scoped,
 * sequenced count of fortresses and hubs, and the pose, power and shield coverage of one piece.
 * Clients drop out-of-range values and stale sequence numbers before storing either message. An
 * accepted piece state is applied at once if its body id resolves to a body with a fortress piece;
 * otherwise it stays pending and is discarded once older than ten seconds. The piece component
 * pins itself to its pose every late update, builds a gate barrier or hub dome, and drives power
 * visuals and audio. A gate trigger removes hostile projectiles and bodies on the server.
 */
using System;
using System.IO;
using System.Linq;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace NormeRix.Behemoth.Runtime010
{
    public sealed class BehemothFortressBudgetState : INetMessage
    {
        internal BehemothCastScope Scope;
        internal uint Sequence;
        internal byte Fortresses, Hubs;
        /// <summary>
        /// Newest budget accepted on this client, shared by all instances; null until the first
        /// valid message arrives or after Clear.
        /// </summary>
        static BehemothFortressBudgetState latest;
        public void Serialize(NetworkWriter w) { Scope.Write(w); w.Write(Sequence); w.Write(Fortresses); w.Write(Hubs); }
        public void Deserialize(NetworkReader r) { Scope = BehemothCastScope.Read(r); Sequence = r.ReadUInt32(); Fortresses = r.ReadByte(); Hubs = r.ReadByte(); }
        /// <summary>
        /// Only clients store budgets, and only for the current scope, at most 3 fortresses and 4
        /// hubs, and a nonzero sequence. Within the same scope, a sequence equal to or below the
        /// stored one is ignored, so a late duplicate cannot roll the counts back.
        /// </summary>
        public void OnReceived() { if (NetworkServer.active || !Scope.Matches(BehemothCastScope.Current) || Fortresses > 3 || Hubs > 4 || Sequence == 0) return; if (latest != null && latest.Scope.Matches(Scope) && latest.Sequence >= Sequence) return; latest = this; }
        /// <summary>
        /// Reports zeros when nothing is stored or the stored budget belongs to a different scope,
        /// so a budget left from an earlier scope is never read.
        /// </summary>
        internal static void Counts(out int f, out int h) { f = h = 0; if (latest != null && latest.Scope.Matches(BehemothCastScope.Current)) { f = latest.Fortresses; h = latest.Hubs; } }
        internal static void Clear() { latest = null; }
    }

    public sealed class BehemothFortressState : INetMessage
    {
        internal BehemothCastScope Scope;
        internal uint Body, Sequence;
        internal Vector3 Position, Size;
        internal Quaternion Rotation;
        internal bool Powered;
        internal float Radius, RoofHeight, WallHeight;
        internal Vector3[] Footprint;
        /// <summary>
        /// Unscaled time at acceptance; Consume uses it to drop entries still unresolved after ten
        /// seconds.
        /// </summary>
        float arrived;
        /// <summary>
        /// Accepted states waiting for their body, keyed by body id; holds at most one, the newest,
        /// per body.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<uint, BehemothFortressState> pending = new();
        /// <summary>
        /// Last sequence applied per body id, so older or repeated states are rejected after the
        /// pending entry is removed.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<uint, uint> applied = new();
        /// <summary>
        /// The footprint length goes out as a single byte; Deserialize refuses more than 16 points,
        /// and CoverageValid only accepts exactly 0 or 16.
        /// </summary>
        public void Serialize(NetworkWriter w) { Scope.Write(w); w.Write(Body); w.Write(Sequence); w.Write(Position); w.Write(Rotation); w.Write(Size); w.Write(Powered); w.Write(Radius); w.Write(RoofHeight); w.Write(WallHeight); w.Write((byte)(Footprint?.Length ?? 0)); if (Footprint != null) foreach (var p in Footprint) w.Write(p); }
        public void Deserialize(NetworkReader r) { Scope = BehemothCastScope.Read(r); Body = r.ReadUInt32(); Sequence = r.ReadUInt32(); Position = r.ReadVector3(); Rotation = r.ReadQuaternion(); Size = r.ReadVector3(); Powered = r.ReadBoolean(); Radius = r.ReadSingle(); RoofHeight = r.ReadSingle(); WallHeight = r.ReadSingle(); int count = r.ReadByte(); if (count > 16) throw new InvalidDataException("Invalid fortress shield footprint count."); Footprint = new Vector3[count]; for (int i = 0; i < count; i++) Footprint[i] = r.ReadVector3(); }
        /// <summary>
        /// Rejects the message on the server, for id or sequence 0, a foreign scope, invalid
        /// position or size points, or a size outside (0,800] x (0,600] x (0,256]. The rotation
        /// must be finite with a squared length between 0.5 and 1.5, so a near-zero quaternion is
        /// refused. A sequence at or below both the applied and pending ones is dropped. Once
        /// pending reaches 512 entries it is emptied before the new one is added.
        /// </summary>
        public void OnReceived() { if (NetworkServer.active || Body == 0 || Sequence == 0 || !Scope.Matches(BehemothCastScope.Current) || !BehemothFortressRules.PointValid(BehemothAllyRig.Point(Position)) || !BehemothFortressRules.PointValid(BehemothAllyRig.Point(Size)) || Size.x <= 0 || Size.y <= 0 || Size.z <= 0 || Size.x > 800 || Size.y > 600 || Size.z > 256 || !BehemothFortressRules.Finite(Rotation.x) || !BehemothFortressRules.Finite(Rotation.y) || !BehemothFortressRules.Finite(Rotation.z) || !BehemothFortressRules.Finite(Rotation.w) || Rotation.x * Rotation.x + Rotation.y * Rotation.y + Rotation.z * Rotation.z + Rotation.w * Rotation.w < 0.5f || Rotation.x * Rotation.x + Rotation.y * Rotation.y + Rotation.z * Rotation.z + Rotation.w * Rotation.w > 1.5f) return; if (!CoverageValid()) return; if (applied.TryGetValue(Body, out uint previous) && Sequence <= previous || pending.TryGetValue(Body, out BehemothFortressState current) && Sequence <= current.Sequence) return; arrived = Time.unscaledTime; if (pending.Count >= 512) pending.Clear(); pending[Body] = this; Consume(); }
        /// <summary>
        /// Two shapes are allowed. With no footprint, the radius is 0 (no shield) or 25 to 70. With
        /// a footprint, there must be exactly 16 points, radius 0, a positive roof, and each point
        /// within 600 units of the piece. In both, the wall height is at least 0 and no higher than
        /// the roof, which is at most 600.
        /// </summary>
        bool CoverageValid() { if (!BehemothFortressRules.Finite(Radius) || !BehemothFortressRules.Finite(RoofHeight) || !BehemothFortressRules.Finite(WallHeight) || WallHeight < 0 || RoofHeight < WallHeight || RoofHeight > 600f) return false; if (Footprint == null || Footprint.Length == 0) return Radius == 0 || (Radius >= 25f && Radius <= 70f); if (Footprint.Length != 16 || Radius != 0 || RoofHeight <= 0) return false; foreach (Vector3 p in Footprint) if (!BehemothFortressRules.PointValid(BehemothAllyRig.Point(p)) || (p - Position).sqrMagnitude > 600f * 600f) return false; return true; }
        /// <summary>
        /// Iterates over a copy so entries can be removed mid-loop. Coverage is set before
        /// Configure, so a rebuilt dome and recalculated health use the new shape. An entry whose
        /// body is not found, or lacks a fortress piece, is kept for a later call until it expires.
        /// </summary>
        internal static void Consume() { foreach (System.Collections.Generic.KeyValuePair<uint, BehemothFortressState> kv in pending.ToArray()) { BehemothFortressState s = kv.Value; if (!s.Scope.Matches(BehemothCastScope.Current) || Time.unscaledTime - s.arrived > 10) { pending.Remove(kv.Key); continue; } CharacterBody body = BehemothPilotingManager.Find(s.Body); BehemothFortressPiece piece = body ? body.GetComponent<BehemothFortressPiece>() : null; if (piece) { piece.SetCoverage(s.Radius, s.Footprint, s.RoofHeight, s.WallHeight); piece.Configure(s.Position, s.Rotation, s.Size, s.Powered); applied[s.Body] = s.Sequence; pending.Remove(kv.Key); } } if (applied.Count > 1024) applied.Clear(); }
        internal static void Clear() { pending.Clear(); applied.Clear(); }
    }

    /// <summary>
    /// The high execution order runs this component's LateUpdate after scripts with lower order, so
    /// Hold has the final say on the pose each frame.
    /// </summary>
    [DefaultExecutionOrder(900)]
    public sealed class BehemothFortressPiece : MonoBehaviour
    {
        public BehemothFortressKind Kind;
        internal CharacterBody Body;
        internal bool Powered, Configured;
        internal Vector3 Position, Size;
        internal Quaternion Rotation;
        internal float ShieldRadius, ShieldHeight, ShieldWallHeight;
        internal Vector3[] ShieldRing;
        /// <summary>
        /// One edge per footprint point, closing back to the first; null for circular or empty
        /// coverage.
        /// </summary>
        BehemothFortressEdge[] coverageEdges;
        Transform visual, hubSpin;
        BoxCollider barrier;
        GameObject field, dome;
        Material fieldMaterial;
        Texture2D fieldTexture;
        Mesh domeMesh;
        BehemothAudioVoice hum;
        /// <summary>
        /// onlineSound stops the hum from restarting every frame; presentationWarning limits the
        /// presentation failure log to one line per piece.
        /// </summary>
        bool onlineSound, presentationWarning;
        Renderer[] glow;
        void Awake() { Body = GetComponent<CharacterBody>(); }
        /// <summary>
        /// Hides the model until the first Configure, so an unplaced piece is not drawn at its
        /// spawn pose.
        /// </summary>
        void Start() { ModelLocator model = GetComponent<ModelLocator>(); visual = model ? model.modelTransform : null; if (visual && !Configured) visual.gameObject.SetActive(false); }
        internal void SetCoverage(float radius, Vector3[] ring, float roofHeight, float wallHeight)
        {
            // Only hubs carry shield coverage; other kinds ignore the call entirely.
            if (Kind != BehemothFortressKind.Hub) return;
            // A change in any height, the radius or the point count forces a rebuild. Otherwise
            // each point is compared with a tolerance of 0.000001 squared distance (0.001 units),
            // so float noise from the network does not rebuild the dome.
            bool polygon = ring != null && ring.Length == 16; bool replacement = ShieldRadius != radius || ShieldHeight != roofHeight || ShieldWallHeight != wallHeight || (ShieldRing?.Length ?? 0) != (ring?.Length ?? 0); if (!replacement && ring != null) for (int i = 0; i < ring.Length; i++) if ((ring[i] - ShieldRing[i]).sqrMagnitude > 0.000001f) { replacement = true; break; }
            if (replacement)
            {
                // Copies the ring so later changes to the message's array cannot change the stored
                // shape.
                ShieldRadius = radius; ShieldHeight = roofHeight; ShieldWallHeight = wallHeight; ShieldRing = ring == null ? null : (Vector3[]) ring.Clone();
                coverageEdges = polygon ? new BehemothFortressEdge[ring.Length] : null;
                // The modulo wraps the last edge back to point 0; for 16 points, edge 15 runs from
                // point 15 to point 0.
                if (coverageEdges != null) for (int i = 0; i < ring.Length; i++) coverageEdges[i] = new BehemothFortressEdge(BehemothAllyRig.Point(ring[i]), BehemothAllyRig.Point(ring[(i + 1) % ring.Length]), true);
            }
            // Health depends on kind and on whether a polygon footprint is used. Zeroing level
            // health keeps it from growing with level, and only an actual change triggers
            // RecalculateStats. The dome is rebuilt only when it already exists, because
            // EnsureField builds it on first power-up.
            if (!Body) Body = GetComponent<CharacterBody>(); float health = BehemothFortressRules.Health(Kind, polygon); if (Body && !Mathf.Approximately(Body.baseMaxHealth, health)) { Body.baseMaxHealth = health; Body.levelMaxHealth = 0; Body.RecalculateStats(); } if (replacement && Configured && dome) RebuildDome();
        }
        /// <summary>
        /// Without a ring, this is a 3D sphere test that is false for radius 0. With a ring, it
        /// defers to the polygon edges and the roof and wall heights.
        /// </summary>
        internal bool Contains(Vector3 point) { if (ShieldRing == null || ShieldRing.Length == 0) return ShieldRadius >= 25f && (point - Position).sqrMagnitude <= ShieldRadius * ShieldRadius; return BehemothFortressRules.Covered(coverageEdges, BehemothAllyRig.Point(Position), BehemothAllyRig.Point(point), ShieldHeight, ShieldWallHeight); }
        internal void Configure(Vector3 point, Quaternion rotation, Vector3 size, bool powered)
        {
            Position = point; Rotation = rotation; Size = size; Configured = true;
            if (!Body) Body = GetComponent<CharacterBody>();
            ModelLocator model = GetComponent<ModelLocator>();
            if (!visual && model) visual = model.modelTransform;
            if (visual)
            {
                visual.gameObject.SetActive(true);
                // Hubs scale uniformly by size.y; gates and other kinds stretch to the full size
                // vector.
                visual.localScale = Kind == BehemothFortressKind.Hub ? Vector3.one * size.y : size;
                if (Kind == BehemothFortressKind.Hub && !hubSpin) hubSpin = visual.Find("FortressVisual");
            }
            Hold();
            if (Kind == BehemothFortressKind.Gate)
            {
                if (!barrier) { Transform t = BehemothAssets.Child(transform, "Fortress gate contact", Vector3.zero); barrier = t.gameObject.AddComponent<BoxCollider>(); barrier.isTrigger = true; t.gameObject.AddComponent<BehemothFortressGateContact>().Piece = this; }
                // The box runs from the base up to 0.67 of the height. For size (10, 6, 2): center
                // y 2.01, box 6.8 x 4.02 x 0.7, with the 0.5 floor on depth unused.
                barrier.center = new Vector3(0, size.y * 0.335f, 0); barrier.size = new Vector3(size.x * 0.68f, size.y * 0.67f, Mathf.Max(0.5f, size.z * 0.35f)); barrier.enabled = powered;
            }
            // Presentation runs only when power actually changes, so repeated identical states do
            // not replay sounds.
            if (powered != Powered) { Powered = powered; PresentPower(); }
        }
        /// <summary>
        /// Pins both the transform and a kinematic rigidbody, so physics cannot move a placed
        /// piece.
        /// </summary>
        void Hold() { if (!Configured) return; transform.SetPositionAndRotation(Position, Rotation); Rigidbody rigidbody = GetComponent<Rigidbody>(); if (rigidbody) { rigidbody.isKinematic = true; rigidbody.position = Position; rigidbody.rotation = Rotation; } }
        /// <summary>
        /// Starts at -1 so the first comparison with Time.time passes before any power-up.
        /// </summary>
        float activationAt = -1f;
        void LateUpdate()
        {
            // A dead piece is powered down, hidden and stripped of every collider, including
            // inactive ones, on every frame.
            Hold(); if (Body && Body.healthComponent && !Body.healthComponent.alive) { if (Powered) { Powered = false; PresentPower(); } if (visual) visual.gameObject.SetActive(false); foreach (Collider c in GetComponentsInChildren<Collider>(true)) c.enabled = false; return; }
            // Headless instances keep the pose and death handling but skip all presentation.
            if (!Configured || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
            if (hubSpin && Powered) hubSpin.localRotation = Quaternion.Euler(0, Time.time * BehemothSupportSettings.HubSpin.Value, 0);
            // Plays once per power-up, after SwitchPower resets onlineSound. The hum's sphere uses
            // the shield radius, or the hub height when there is no radius.
            if (Powered && Kind == BehemothFortressKind.Hub && Time.time >= activationAt && !onlineSound) { onlineSound = true; hum = BehemothAudio.Play("FortressHum", Position, true, transform, 0.2f, false, 0, 0); if (hum) hum.SphereRadius = ShieldRadius > 0 ? ShieldRadius : Size.y; BehemothAudio.Play("FortressActive", Position, false, transform, 0.45f, false, 1, 0); }
            // Hubs fade in over two seconds: one second after activation, wake is 0.5. Gates jump
            // straight to 1, and unpowered pieces stay at 0.
            float wake = Powered ? (Kind == BehemothFortressKind.Hub ? Mathf.Clamp01((Time.time - activationAt) / 2f) : 1) : 0;
            if (hum) hum.SetAudibility(wake);
            if (fieldMaterial) { foreach (string property in new[] { "_TintColor", "_Color" }) if (fieldMaterial.HasProperty(property)) fieldMaterial.SetColor(property, new Color(1, 0.025f, 0.035f, 0.16f * wake)); fieldMaterial.mainTextureOffset = new Vector2(Time.time * 0.04f, Time.time * 0.12f); }
            // Emission runs from 0.08 when dark to 1.15 at full wake.
            if (glow != null) foreach (Renderer r in glow) if (r) { MaterialPropertyBlock block = new MaterialPropertyBlock(); block.SetFloat("_EmPower", 0.08f + wake * 1.07f); r.SetPropertyBlock(block); }
        }
        /// <summary>
        /// Power has already been stored before this runs, so a texture or audio failure leaves the
        /// barrier and state intact.
        /// </summary>
        void PresentPower() { try { SwitchPower(); } catch (Exception e) { if (!presentationWarning) { presentationWarning = true; BehemothPlugin.Log.LogWarning("Fortress visual/audio presentation failed; server structure remains active: " + e); } } }
        void SwitchPower()
        {
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
            // Glow renderers are gathered at hub power-up, and EnsureField builds the shared
            // material the first time.
            if (Powered) { activationAt = Time.time; onlineSound = false; if (Kind == BehemothFortressKind.Hub) { BehemothAudio.Play("FortressPickup", Position, false, null, 1f, false, 1f, 0f); glow = visual ? visual.GetComponentsInChildren<Renderer>(true) : null; } EnsureField(); }
            else { if (hum) hum.Release(); hum = null; onlineSound = false; if (Kind == BehemothFortressKind.Hub) BehemothAudio.Play("FortressDisconnect", Position, false, null, 0.4f, false, 1f, 0f); }
            if (field) field.SetActive(Powered); if (dome) dome.SetActive(Powered);
        }
        /// <summary>
        /// Builds the material only once per piece. A failed image load throws, which PresentPower
        /// catches and logs.
        /// </summary>
        void EnsureField() { if (Kind == default(BehemothFortressKind) || fieldMaterial) return; fieldTexture = new Texture2D(2, 2, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat }; if (!ImageConversion.LoadImage(fieldTexture, File.ReadAllBytes(Path.Combine(BehemothAssets.Root, "B1_SHIELD_01.PNG")))) throw new InvalidDataException("Missing fortress shield flow texture"); fieldMaterial = BehemothFxMaterials.Create("Fortress flowing red forcefield", fieldTexture, 3012, true);
            // The gate field quad matches the barrier's face: 0.68 of the width by 0.67 of the
            // height.
            if (Kind == BehemothFortressKind.Gate) { field = BehemothFortressAssets.Clone("Field", transform); field.name = "Powered fortress gate field"; field.transform.localPosition = Vector3.zero; field.transform.localScale = new Vector3(Size.x * 0.68f, Size.y * 0.67f, 1); foreach (Renderer r in field.GetComponentsInChildren<Renderer>()) r.sharedMaterial = fieldMaterial; }
            else RebuildDome();
        }
        void RebuildDome()
        {
            if (!dome) { dome = new GameObject("Support hub forcefield"); dome.transform.SetParent(transform, false); dome.AddComponent<MeshFilter>(); dome.AddComponent<MeshRenderer>(); }
            // Frees the previous mesh before replacing it, because each build allocates a new one.
            if (domeMesh) Destroy(domeMesh);
            if (ShieldRing == null || ShieldRing.Length == 0)
            {
                // The sphere primitive is one unit across, so scaling by twice the radius gives
                // the shield radius.
                GameObject template = GameObject.CreatePrimitive(PrimitiveType.Sphere); template.SetActive(false); domeMesh = Instantiate(template.GetComponent<MeshFilter>().sharedMesh); Destroy(template); dome.transform.localScale = Vector3.one * ShieldRadius * 2;
            }
            else
            {
                // With 16 points: 13 rows of 17 vertices, since the seam column repeats for UV
                // wrap, plus an apex gives 222 vertices. That yields (12*16*2 + 16)*3 = 1200
                // triangle indices.
                int slices = ShieldRing.Length, levels = 13;
                Vector3[] vertices = new Vector3[levels * (slices + 1) + 1]; Vector2[] uv = new Vector2[vertices.Length];
                int[] tris = new int[((levels - 1) * slices * 2 + slices) * 3]; Quaternion inverse = Quaternion.Inverse(Rotation); int t = 0;
                // Row 0 is the footprint itself. Rows 1 to 12 follow the canopy at fractions 0
                // through 11/12. Each vertex is moved into the piece's local frame, because the
                // dome child inherits the piece's position and rotation.
                for (int level = 0; level < levels; level++) for (int slice = 0; slice <= slices; slice++) { Vector3 source = ShieldRing[slice % slices]; Vector3 world = level == 0 ? source : BehemothAllyRig.Vector(BehemothFortressRules.CanopyPoint(BehemothAllyRig.Point(Position), BehemothAllyRig.Point(source), (level - 1) / (float)(levels - 1), ShieldHeight, ShieldWallHeight)); vertices[level * (slices + 1) + slice] = inverse * (world - Position); uv[level * (slices + 1) + slice] = new Vector2(slice / (float)slices * 4, level / (float)levels * 3); }
                // The apex sits at roof height along the piece's local up, closing the top.
                int apex = vertices.Length - 1; vertices[apex] = Vector3.up * ShieldHeight; uv[apex] = new Vector2(2, 3);
                // Each quad between adjacent rows becomes two triangles.
                for (int level = 0; level < levels - 1; level++) for (int slice = 0; slice < slices; slice++) { int a = level * (slices + 1) + slice, b = a + slices + 1; tris[t++] = a; tris[t++] = b; tris[t++] = a + 1; tris[t++] = a + 1; tris[t++] = b; tris[t++] = b + 1; }
                // A fan joins the top row to the apex.
                for (int slice = 0; slice < slices; slice++) { tris[t++] = (levels - 1) * (slices + 1) + slice; tris[t++] = apex; tris[t++] = (levels - 1) * (slices + 1) + slice + 1; }
                domeMesh = new Mesh { name = "Fortress footprint canopy", vertices = vertices, uv = uv, triangles = tris }; domeMesh.RecalculateNormals(); domeMesh.RecalculateBounds(); dome.transform.localScale = Vector3.one;
            }
            // Every vertex gets white vertex color.
            Color[] colour = new Color[domeMesh.vertexCount]; for (int i = 0; i < colour.Length; i++) colour[i] = Color.white; domeMesh.colors = colour;
            dome.GetComponent<MeshFilter>().sharedMesh = domeMesh; dome.GetComponent<Renderer>().sharedMaterial = fieldMaterial; dome.SetActive(Powered);
        }
        /// <summary>
        /// The material, texture and mesh are created per piece, so they are destroyed with it.
        /// </summary>
        void OnDestroy() { if (hum) hum.Release(); if (fieldMaterial) Destroy(fieldMaterial); if (fieldTexture) Destroy(fieldTexture); if (domeMesh) Destroy(domeMesh); }
    }

    public sealed class BehemothFortressGateContact : MonoBehaviour
    {
        internal BehemothFortressPiece Piece;
        void OnTriggerEnter(Collider other)
        {
            // Acts only on the server, and only while the gate is powered and its body alive.
            if (!NetworkServer.active || !Piece || !Piece.Powered || !Piece.Body || !Piece.Body.healthComponent || !Piece.Body.healthComponent.alive || !other) return;
            RoR2.Projectile.ProjectileController projectile = other.GetComponentInParent<RoR2.Projectile.ProjectileController>();
            // Projectiles are removed only when their owner is hostile. Any projectile then
            // returns here, so it never reaches the body check.
            if (projectile) { CharacterBody owner = projectile.owner ? projectile.owner.GetComponent<CharacterBody>() : null; if (owner && BehemothSupport.Hostile(Piece.Body, owner)) NetworkServer.Destroy(projectile.gameObject); return; }
            // Hostile bodies touching the barrier are killed, with the gate credited as both
            // killer and inflictor.
            CharacterBody enemy = other.GetComponentInParent<CharacterBody>(); if (BehemothSupport.Hostile(Piece.Body, enemy)) enemy.healthComponent.Suicide(Piece.gameObject, Piece.gameObject);
        }
    }
}
