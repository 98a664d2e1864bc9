/*
 * Turns server-broadcast effect messages into local visuals and owns the shared meshes, materials
 * and textures those visuals draw with. BehemothFxMessage.Broadcast runs on the server only: it
 * plays the message locally, then sends it to every connection. On each receiver, OnReceived
 * filters by graphics device and cast scope and drops repeats, then BehemothFx.Receive dispatches
 * by kind, either to another handler or by spawning a GameObject with an effect component. Shared
 * assets come lazily from Prepare and BehemothFxSprites.Ensure and are destroyed in Shutdown.
 * ClearTransient destroys spawned objects and resets duplicate tracking between scenes.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace NormeRix.Behemoth.Runtime010 {
    internal static class BehemothFx {
        internal static Material Glow;
        internal static Mesh Octahedron;
        /// <summary>
        /// Keyed by effect id; in this file Flying loses entries only through EndFlying or
        /// ClearTransient, and Charging and StormBolts only through ClearTransient.
        /// </summary>
        private static readonly Dictionary<uint, BehemothFlyingFx> Flying = new Dictionary<uint, BehemothFlyingFx>();
        private static readonly Dictionary<uint, BehemothStormVisual> Charging = new Dictionary<uint, BehemothStormVisual>();
        private static readonly Dictionary<uint, BehemothStormBolt> StormBolts = new Dictionary<uint, BehemothStormBolt>();
        /// <summary>
        /// Every object made by New, so ClearTransient can destroy them all; destroyed entries are
        /// pruned lazily on the next New.
        /// </summary>
        private static readonly List<GameObject> Active = new List<GameObject>();
        private static Camera cached;
        private static int cameraFrame = -1;
        /// <summary>
        /// Reusable buffer for Camera.GetAllCameras, which fills only up to the array length, so it
        /// is grown before use.
        /// </summary>
        private static Camera[] cameras = new Camera[8];

        /// <summary>
        /// Computed at most once per frame. It prefers Camera.main; otherwise it takes the enabled
        /// camera with the highest depth that does not render to a texture. With depths -1 and 0,
        /// the depth 0 camera wins. On equal depths the earlier camera stays, because equal depth
        /// is skipped. The result is null if nothing qualifies.
        /// </summary>
        internal static Camera ViewCamera {
            get {
                if (cameraFrame == Time.frameCount) return cached;
                cameraFrame = Time.frameCount;
                cached = Camera.main;
                if (cached) return cached;
                // For example, 9 cameras grow the buffer from 8 to 16.
                if (Camera.allCamerasCount > cameras.Length) cameras = new Camera[Mathf.NextPowerOfTwo(Camera.allCamerasCount)];
                int count = Camera.GetAllCameras(cameras);
                float depth = float.NegativeInfinity;
                for (int index = 0; index < count; index++) {
                    if (!cameras[index] || !cameras[index].enabled || cameras[index].targetTexture || cameras[index].depth <= depth) continue;
                    cached = cameras[index];
                    depth = cached.depth;
                }
                return cached;
            }
        }

        /// <summary>
        /// Safe to call repeatedly: when both shared assets exist, it only makes sure the sprite
        /// and shell assets exist. Otherwise it rebuilds both, destroying any old Glow first so it
        /// is not leaked.
        /// </summary>
        internal static void Prepare() {
            if (Glow && Octahedron) {
                BehemothFxSprites.Ensure();
                BehemothShellProfile.EnsureMesh();
                return;
            }
            if (Glow) UnityEngine.Object.Destroy(Glow);
            Glow = BehemothFxMaterials.Create("Behemoth FX Glow", Texture2D.whiteTexture, 3000, true);
            // Corners lie on the unit axes and are halved below, so the octahedron spans
            // -0.5..0.5, a unit diameter like a default primitive.
            Vector3[] corners = { Vector3.up, Vector3.right, Vector3.forward, Vector3.left, Vector3.back, Vector3.down };
            int[] triangles = { 0, 2, 1, 0, 3, 2, 0, 4, 3, 0, 1, 4, 5, 1, 2, 5, 2, 3, 5, 3, 4, 5, 4, 1 };
            // Each of the 24 triangle corners gets its own vertex (8 faces × 3).
            // RecalculateNormals therefore gives flat faces instead of averaging normals across
            // shared vertices.
            Vector3[] vertices = new Vector3[triangles.Length];
            int[] indices = new int[triangles.Length];
            Color[] colors = new Color[triangles.Length];
            for (int index = 0; index < triangles.Length; index++) {
                vertices[index] = corners[triangles[index]] * 0.5f;
                indices[index] = index;
                // White vertex colors leave the final color entirely to the per-renderer tint,
                // since the material enables vertex color and alpha.
                colors[index] = Color.white;
            }
            Octahedron = new Mesh { name = "Behemoth Angular Blast", vertices = vertices, triangles = indices, colors = colors };
            Octahedron.RecalculateNormals();
            Octahedron.RecalculateBounds();
            BehemothFxSprites.Ensure();
            BehemothShellProfile.EnsureMesh();
            BehemothPlugin.Log.LogInfo("Behemoth FX ready: shader=" + Glow.shader.name + ", shell/charge/lightning/impact textures loaded.");
        }

        internal static void Receive(BehemothFxMessage m) {
            // Routing relies on the declared order of BehemothFxKind. Inserting a kind inside the
            // TitanPose..TitanLightning or AllyMegaronCharge..AllyMegaronDischarge spans sends it to that handler.
            if (m.Kind >= BehemothFxKind.TitanPose && m.Kind <= BehemothFxKind.TitanLightning) { BehemothTitanFx.Receive(m); return; }
            // Ally kinds are listed one by one rather than as a range, so their declared positions
            // do not matter here.
            if (m.Kind == BehemothFxKind.AllyShot || m.Kind == BehemothFxKind.AllyImpact || m.Kind == BehemothFxKind.AllyDeploy || m.Kind == BehemothFxKind.AllyAim || m.Kind == BehemothFxKind.AllyShellSync) { BehemothAllyFx.Receive(m); return; }
            if (m.Kind >= BehemothFxKind.AllyMegaronCharge && m.Kind <= BehemothFxKind.AllyMegaronDischarge) { BehemothAIMegaronFx.Receive(m); return; }
            // FindActor returns null for owner id 0 or an unspawned object, and owner-dependent
            // kinds below then do nothing.
            GameObject actor = FindActor(m.Owner);
            CharacterBody owner = actor ? actor.GetComponent<CharacterBody>() : null;
            if (m.Kind == BehemothFxKind.CitizenBuild) {
                BehemothCitizenBody citizen = actor ? actor.GetComponent<BehemothCitizenBody>() : null;
                if (citizen) citizen.PlayBuildAnimation();
                return;
            }
            if (m.Kind == BehemothFxKind.ShieldStatus) {
                BehemothShieldEmitter status = actor ? actor.GetComponent<BehemothShieldEmitter>() : null;
                // ShieldStatus carries its payload in the Size and Life fields.
                if (status) status.ReceiveStatus(m.Size, m.Life);
                return;
            }
            // The remaining kinds build geometry from Glow, Octahedron or the sprite assets, so
            // those are created first.
            Prepare();
            if (m.Kind == BehemothFxKind.HubCharge) {
                if (owner) {
                    BehemothHubChargeFx charge = owner.GetComponent<BehemothHubChargeFx>();
                    // An existing component is reused, so a repeated HubCharge restarts the same
                    // effect instead of stacking a second one.
                    if (!charge) charge = owner.gameObject.AddComponent<BehemothHubChargeFx>();
                    charge.Begin(m.Life);
                }
            } else if (m.Kind == BehemothFxKind.ArmorBlock) {
                New("Behemoth side shield absorption").AddComponent<BehemothArmorImpact>().Begin(m.Position);
            } else if (m.Kind == BehemothFxKind.HubLightning) {
                GameObject target = FindActor(m.Target);
                New("Behemoth hub lightning discharge").AddComponent<BehemothHubArc>().Begin(owner, target ? target.GetComponent<CharacterBody>() : null, m.Position, m.End, m.Id);
                // Sound plays only for messages whose Emitter is 0; the config switch picks
                // between the two clip names.
                if (m.Emitter == 0) BehemothAudio.Play(BehemothConfig.ClearAntiAir.Value ? "AntiAirDry" : "AntiAirEcho", m.Position, false, null, 1f, true, 1f, 0f);
            } else if (m.Kind == BehemothFxKind.SupportPulse) {
                New("Behemoth support wave").AddComponent<BehemothSupportWave>().Begin(m.Position, m.Size);
            } else if (m.Kind == BehemothFxKind.Teleport) {
                // One message id yields two distinct seeds: id 5 gives 10 for departure and 11 for
                // arrival. The uint arithmetic wraps for very large ids.
                New("Behemoth lightning departure").AddComponent<BehemothLightningTeleportFx>().Begin(m.Position, m.Size, m.Id * 2u);
                New("Behemoth lightning arrival").AddComponent<BehemothLightningTeleportFx>().Begin(m.End, m.Size, m.Id * 2u + 1u);
                BehemothAudio.Play("Teleport", m.Position, false, null, 1f, false, 1f, 0f);
            }
        }

        /// <summary>
        /// Objects created here are destroyed by ClearTransient. Pruning first relies on Unity's
        /// destroyed-object check, so the list does not grow with dead entries.
        /// </summary>
        internal static GameObject New(string name) {
            Active.RemoveAll(x => !x);
            GameObject result = new GameObject(name);
            Active.Add(result); return result;
        }

        /// <summary>
        /// Id 0 means "no actor". On a host the server-side object is tried before the client-scene
        /// one.
        /// </summary>
        private static GameObject FindActor(uint id) {
            if (id == 0) return null;
            NetworkInstanceId netId = new NetworkInstanceId(id);
            GameObject server = NetworkServer.active ? NetworkServer.FindLocalObject(netId) : null;
            return server ? server : ClientScene.FindLocalObject(netId);
        }
        /// <summary>
        /// Mesh and material stay shared; per-renderer color goes through a property block, so no
        /// material instances are created. Requires Prepare to have built Octahedron and Glow.
        /// </summary>
        internal static MeshRenderer Shape(Transform parent, Color color) {
            GameObject shape = new GameObject("Angular Energy");
            shape.transform.SetParent(parent, false);
            shape.AddComponent<MeshFilter>().sharedMesh = Octahedron;
            MeshRenderer renderer = shape.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = Glow;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            Tint(renderer, color);
            return renderer;
        }

        /// <summary>
        /// All four color names are set because the fallback shaders in BehemothFxMaterials use
        /// different ones; names a shader lacks have no effect.
        /// </summary>
        internal static void Tint(Renderer r, Color color) {
            MaterialPropertyBlock b = new MaterialPropertyBlock();
            b.SetColor("_Color", color); b.SetColor("_TintColor", color);
            b.SetColor("_EmColor", color); b.SetColor("_EmissionColor", color);
            r.SetPropertyBlock(b);
        }

        /// <summary>
        /// Builds a 16-point world-space trail that tapers from width to zero; the caller must fill
        /// the positions, which start at the origin.
        /// </summary>
        internal static LineRenderer Line(Transform parent, float width, Color start, Color end) {
            GameObject obj = new GameObject("Shell Trail"); obj.transform.SetParent(parent, false);
            LineRenderer r = obj.AddComponent<LineRenderer>();
            r.sharedMaterial = Glow; r.useWorldSpace = true; r.startWidth = width; r.endWidth = 0f;
            r.startColor = start; r.endColor = end; r.positionCount = 16; r.numCapVertices = 2;
            r.shadowCastingMode = ShadowCastingMode.Off; return r;
        }

        internal static void EndFlying(uint id) { Flying.Remove(id); }

        /// <summary>
        /// Besides destroying spawned objects, this resets message duplicate tracking, so ids
        /// reused after a scene change are accepted again. It also drops the cached camera so a
        /// destroyed camera is not returned.
        /// </summary>
        internal static void ClearTransient() {
            BehemothAIMegaronFx.Clear();
            BehemothAllyFx.Clear();
            BehemothAllyScaling.Clear();
            foreach (GameObject o in Active) if (o) UnityEngine.Object.Destroy(o);
            Active.Clear();
            Flying.Clear(); Charging.Clear(); StormBolts.Clear();
            BehemothFxMessage.Reset(); BehemothMegaBombFx.ResetScene();
            cached = null; cameraFrame = -1;
        }

        /// <summary>
        /// Prepare and BehemothFxSprites.Ensure rebuild everything destroyed here on their next
        /// call.
        /// </summary>
        internal static void Shutdown() {
            ClearTransient();
            if (Glow) UnityEngine.Object.Destroy(Glow);
            if (Octahedron) UnityEngine.Object.Destroy(Octahedron);
            Glow = null;
            Octahedron = null;
            BehemothFxSprites.Shutdown();
            BehemothShellProfile.Shutdown();
        }
    }

    /// <summary>
    /// A short burst of octahedron puffs that expand outward, rise, turn from white to red, fade,
    /// and then destroy their own GameObject once the duration has passed.
    /// </summary>
    public sealed class BehemothBurstFx : MonoBehaviour {
        private MeshRenderer[] puffs; private Vector3[] directions; private float age, life, radius;
        internal void Begin(Vector3 point, float duration, float size, int count) {
            transform.position = point; life = duration; radius = size; puffs = new MeshRenderer[count]; directions = new Vector3[count];
            for (int index = 0; index < count; index++) {
                // 2.399963 radians is the golden angle (about 137.5°), so successive puffs spread
                // evenly around the circle without lining up.
                float angle = index * 2.399963f;
                // The height factor is pseudo-random in 0..12/13. Index 2 gives 14 % 13 = 1, so y
                // = .2 + .8 / 13 ≈ .26.
                directions[index] = new Vector3(Mathf.Cos(angle), .2f + .8f * (index * 7 % 13 / 13f), Mathf.Sin(angle));
                puffs[index] = BehemothFx.Shape(transform, Color.white);
                puffs[index].transform.localRotation = Quaternion.Euler(index * 33, index * 51, index * 17);
            }
        }
        private void Update() {
            age += Time.deltaTime; if (age >= life) { UnityEngine.Object.Destroy(gameObject); return; }
            // Expansion is the square root of progress × 3, reaching full size at one third of the
            // life. Progress .1 gives √.3 ≈ .55.
            float progress = age / life, expansion = Mathf.Pow(Mathf.Clamp01(progress * 3f), .5f);
            for (int index = 0; index < puffs.Length; index++) {
                // Puffs travel out to 0.7 × radius and drift up by up to 0.35 × radius over the
                // whole life.
                puffs[index].transform.localPosition = directions[index] * radius * expansion * .7f + Vector3.up * progress * radius * .35f;
                // Size cycles with index % 3 through .28, .40 and .52 of the radius.
                puffs[index].transform.localScale = Vector3.one * radius * (.28f + .12f * (index % 3)) * expansion;
                // The color reaches full red at 40% progress. Alpha stays at 1 until progress ≈
                // .286, where (1 − p) × 1.4 drops below 1, then falls linearly to 0.
                Color c = Color.Lerp(Color.white, new Color(1f, .035f, .12f), Mathf.Clamp01(progress * 2.5f));
                c.a = Mathf.Clamp01((1f - progress) * 1.4f); BehemothFx.Tint(puffs[index], c);
            }
        }
    }

    internal static class BehemothFxMaterials {
        /// <summary>
        /// Tries the game's cloud shader, then two built-in fallbacks, and throws if none is
        /// supported. Set writes only properties the chosen shader has, so one list of calls serves
        /// every fallback.
        /// </summary>
        internal static Material Create(string name, Texture texture, int queue, bool additive) {
            Shader shader = LegacyShaderAPI.Find("Hopoo Games/FX/Cloud Remap");
            if (!shader || !shader.isSupported) shader = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
            if (!shader || !shader.isSupported) shader = Shader.Find("Sprites/Default");
            if (!shader || !shader.isSupported) throw new InvalidOperationException("No supported Behemoth particle shader could be loaded.");
            Material material = new Material(shader) { name = name, renderQueue = queue };
            // Unity BlendMode values: SrcAlpha with One gives additive blending; SrcAlpha with
            // OneMinusSrcAlpha gives ordinary alpha blending.
            Set(material, "_SrcBlend", 5f); Set(material, "_DstBlend", additive ? 1f : 10f);
            // No depth writes and no culling, so faces from both sides show and overlapping
            // effects do not hide each other; ZTest 4 is LessEqual.
            Set(material, "_ZWrite", 0f); Set(material, "_Cull", 0f);
            Set(material, "_ZTest", 4f);
            Set(material, "_InvFade", 1f);
            Set(material, "_Boost", 1f); Set(material, "_AlphaBoost", 1f); Set(material, "_AlphaBias", 0f);
            Set(material, "_ExternalAlpha", 1f); Set(material, "_DisableRemapOn", 1f);
            Set(material, "_VertexColorOn", 1f); Set(material, "_VertexAlphaOn", 1f);
            Set(material, "_CloudsOn", 0f); Set(material, "_FadeCloseOn", 0f);
            // Keywords are set to match the toggle floats above, so vertex color and alpha
            // actually drive the shader.
            material.EnableKeyword("DISABLEREMAP"); material.EnableKeyword("VERTEXCOLOR"); material.EnableKeyword("VERTEXALPHA");
            foreach (string keyword in new[] { "USE_CLOUDS", "FADECLOSE", "FRESNEL", "USE_UV1", "CLOUDOFFSET", "SOFTPARTICLES_ON" }) material.DisableKeyword(keyword);
            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture);
            // Base colors are white so that BehemothFx.Tint alone sets each renderer's color.
            foreach (string property in new[] { "_Color", "_TintColor", "_EmColor", "_EmissionColor" }) if (material.HasProperty(property)) material.SetColor(property, Color.white);
            return material;
        }

        private static void Set(Material material, string property, float value) {
            if (material.HasProperty(property)) material.SetFloat(property, value);
        }
    }

    public sealed class BehemothFxMessage : INetMessage, ISerializableObject {
        internal BehemothFxKind Kind; internal uint Id, Owner, Target; internal byte Emitter;
        internal Vector3 Position, End;
        internal float Life, Size;
        internal BehemothCastScope Scope;
        /// <summary>
        /// Keys are (Owner, Kind, Id). A message Broadcast already handled locally and then
        /// delivered again is ignored.
        /// </summary>
        private static readonly HashSet<Tuple<uint, byte, uint>> Received = new HashSet<Tuple<uint, byte, uint>>();
        private static readonly HashSet<string> ReportedFailures = new HashSet<string>();
        private static uint nextId;
        private static bool failureNotice;

        /// <summary>
        /// The field order here must match Deserialize exactly. Kind travels as one byte, so
        /// BehemothFxKind values must fit in 0..255.
        /// </summary>
        public void Serialize(NetworkWriter w) {
            Scope.Write(w); w.Write((byte)Kind); w.Write(Id); w.Write(Owner); w.Write(Position); w.Write(End);
            w.Write(Life); w.Write(Size); w.Write(Target); w.Write(Emitter);
        }
        public void Deserialize(NetworkReader r) {
            Scope = BehemothCastScope.Read(r);
            Kind = (BehemothFxKind)r.ReadByte(); Id = r.ReadUInt32(); Owner = r.ReadUInt32(); Position = r.ReadVector3(); End = r.ReadVector3();
            Life = r.ReadSingle(); Size = r.ReadSingle(); Target = r.ReadUInt32(); Emitter = r.ReadByte();
        }
        public void OnReceived() {
            // Skips all effect work when there is no graphics device, as on a headless server.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
            // Messages cast under a different scope than the current one are dropped.
            if (!Scope.Matches(BehemothCastScope.Current)) return;
            Tuple<uint, byte, uint> key = Tuple.Create(Owner, (byte)Kind, Id);
            if (!Received.Add(key)) return;
            // Bounds memory: past 8192 keys the set restarts with only the current key, so a very
            // late duplicate of an older message could play again.
            if (Received.Count > 8192) { Received.Clear(); Received.Add(key); }
            // Effect errors are caught and reported so message handling and gameplay continue.
            try { BehemothFx.Receive(this); }
            catch (Exception error) { ReportFailure("receive", Kind, error); }
        }

        /// <summary>
        /// Logs each phase/kind/exception-type combination once. The chat notice appears at most
        /// once until Reset, and a failure to show it is only logged as a warning.
        /// </summary>
        private static void ReportFailure(string phase, BehemothFxKind kind, Exception error) {
            string key = phase + "/" + kind + "/" + error.GetType().FullName;
            if (ReportedFailures.Add(key)) BehemothPlugin.Log.LogError("Behemoth FX " + phase + " " + kind + " failed; gameplay continues: " + error);
            if (!failureNotice && SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null) {
                failureNotice = true;
                try { Chat.AddMessage("Behemoth effects failed to load. The full error is in BepInEx/LogOutput.log."); }
                catch (Exception chatError) { BehemothPlugin.Log.LogWarning("Behemoth effect notice unavailable: " + chatError.Message); }
            }
        }

        /// <summary>
        /// Server only; clients get 0. Id 0 allocates the next counter value, starting at 1. An
        /// owner without a NetworkIdentity is sent as 0. The message plays locally before it is
        /// sent, and its id is returned so the caller can refer to it.
        /// </summary>
        internal static uint Broadcast(BehemothFxKind kind, CharacterBody owner, Vector3 from, Vector3 to, float life = 0, float size = 0, uint id = 0, uint target = 0, byte emitter = 0) {
            if (!NetworkServer.active) return 0;
            NetworkIdentity identity = owner ? owner.GetComponent<NetworkIdentity>() : null;
            BehemothFxMessage message = new BehemothFxMessage { Scope = BehemothCastScope.Current, Kind = kind, Id = id == 0 ? ++nextId : id,
                Owner = identity ? identity.netId.Value : 0, Position = from, End = to, Life = life, Size = size, Target = target,
                Emitter = emitter };
            message.OnReceived();
            foreach (NetworkConnection connection in NetworkServer.connections)
                if (connection != null) {
                    // A failing connection is reported without stopping delivery to the remaining
                    // connections.
                    try { message.Send(connection); }
                    catch (Exception error) { ReportFailure("send", kind, error); }
                }
            return message.Id;
        }
        internal static void Reset() { Received.Clear(); ReportedFailures.Clear(); failureNotice = false; }
    }

    [Serializable]
    internal sealed class BehemothFxData {
        public string version;
        public float shellCoreDiameter, shellHeadDiameter, shellHeadHaloScale;
        public float shellParticleSizeMin, shellParticleSizeMax, shellParticleLifetime, shellSmokeLifetime;
        public float shellEmissionPerMeter, shellHeadEmissionPerSecond;
        public float shellTraceLife, shellTraceWidth;
        public float teleportDelay, teleportFlashDuration, teleportArcDuration, teleportPulseRate;
        public float teleportBoltHeightMultiplier, teleportMainBoltWidth, teleportFlareScale;
        public float teleportBranchSpreadMin, teleportBranchSpreadMax;
        public int teleportBranchCount;
        public float[] teleportIntensityPulses;
    }

    internal static class BehemothFxPlan {
        internal static BehemothFxData Data;
        /// <summary>
        /// Throws if the file is missing, the version is rejected, or any checked value is out of
        /// range. Checked values: teleportDelay must be exactly 0, lifetimes and flash duration
        /// must be positive, branch count must be 1..8, and the pulse list must be non-empty. The
        /// version check runs before the null check and receives null when parsing yields nothing.
        /// </summary>
        internal static void Load(string root) {
            Data = JsonUtility.FromJson<BehemothFxData>(System.IO.File.ReadAllText(System.IO.Path.Combine(root, "behemoth_fx.json")));
            BehemothRules.RequirePlanVersion(Data == null ? null : Data.version, "behemoth_fx.json");
            if (Data == null || Data.teleportDelay != 0f
                || Data.shellParticleLifetime <= 0f || Data.shellSmokeLifetime <= 0f || Data.teleportFlashDuration <= 0f || Data.teleportBranchCount < 1 || Data.teleportBranchCount > 8
                || Data.teleportIntensityPulses == null || Data.teleportIntensityPulses.Length == 0) throw new System.IO.InvalidDataException("Invalid Behemoth effect data. Teleport movement must be instant.");
        }
        /// <summary>
        /// Requires a successful Load. For example, flash 0.2 plus arc 0.3 gives a 0.5 second life.
        /// </summary>
        internal static float LightningLife { get { return Data.teleportFlashDuration + Data.teleportArcDuration; } }
        internal static float Hash(uint seed, int index) { return BehemothRules.LightningHash(seed, index); }
    }

    internal static class BehemothFxSprites {
        internal static Material Cloud, Smoke, Core, CoreVeil, Flare, Halo;
        internal static Mesh Quad;
        /// <summary>
        /// Every texture, material and mesh created here, so Shutdown can destroy them all.
        /// </summary>
        private static readonly List<UnityEngine.Object> Owned = new List<UnityEngine.Object>();

        internal static void Ensure() {
            // Smoke is not checked here. If any checked asset is missing, everything owned is
            // destroyed and rebuilt, so old and new assets never mix.
            if (Cloud && Quad && Core && CoreVeil && Flare && Halo) return;
            Shutdown();
            Cloud = CreateMaterial("WhitePlume.png", 3001);
            // Copies Cloud's shader, texture and settings but draws earlier, at queue 2998.
            Smoke = new Material(Cloud) { name = "Behemoth outer smoke", renderQueue = 2998 }; Owned.Add(Smoke);
            Core = CreateMaterial("CoreDot.png", 3002);
            CoreVeil = CreateMaterial("SoftGlow.png", 3003);
            Flare = CreateMaterial("GroundFlare.png", 3002);
            // Halo loads its own copy of the SoftGlow texture and draws before the other sprites.
            Halo = CreateMaterial("SoftGlow.png", 2999);
            Quad = new Mesh { name = "Behemoth FX billboard" };
            // A unit quad centered on the origin in the XY plane, with UVs covering the texture
            // once.
            Quad.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f) };
            Quad.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
            Quad.colors = new[] { Color.white, Color.white, Color.white, Color.white };
            Quad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            Quad.RecalculateNormals(); Quad.RecalculateBounds(); Owned.Add(Quad);
        }

        private static Material CreateMaterial(string filename, int queue) {
            // The 2×2 size is a placeholder; LoadImage resizes the texture to the image. Clamp
            // stops edge pixels wrapping into view.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = filename, wrapMode = TextureWrapMode.Clamp };
            // ReadAllBytes throws for a missing file. If creation fails partway, the assets
            // already made stay in Owned, and the next Ensure destroys and rebuilds them.
            if (!texture.LoadImage(System.IO.File.ReadAllBytes(System.IO.Path.Combine(BehemothAssets.Root, "FX", filename)), false))
                throw new System.IO.InvalidDataException("Could not read Behemoth particle texture " + filename);
            Owned.Add(texture);
            Material material = BehemothFxMaterials.Create("Behemoth " + filename, texture, queue, false);
            Owned.Add(material);
            return material;
        }

        /// <summary>
        /// Calls Ensure itself, so sprites work even if BehemothFx.Prepare has not run.
        /// </summary>
        internal static MeshRenderer Sprite(Transform parent, string name, Material material, Color color) {
            Ensure();
            GameObject sprite = new GameObject(name);
            sprite.transform.SetParent(parent, false);
            sprite.AddComponent<MeshFilter>().sharedMesh = Quad;
            MeshRenderer renderer = sprite.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material; renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
            BehemothFx.Tint(renderer, color);
            return renderer;
        }

        /// <summary>
        /// Destroys everything in Owned and nulls the fields, so the next Ensure rebuilds from
        /// scratch.
        /// </summary>
        internal static void Shutdown() {
            foreach (UnityEngine.Object owned in Owned) if (owned) UnityEngine.Object.Destroy(owned);
            Owned.Clear(); Halo = null; Flare = null; CoreVeil = null; Core = null; Smoke = null; Cloud = null; Quad = null;
        }
    }
}
