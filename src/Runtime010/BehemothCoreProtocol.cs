/*
 * Server-side health watching is turned into sequenced network messages that drive client visuals
 * and audio. BehemothCoreMonitor samples its body's health each physics step and broadcasts
 * warning, heartbeat and pylon-crash messages through BehemothCoreMessage.Broadcast. Broadcast
 * numbers each message, runs it locally, then sends it to clients. Each receiver checks the fields
 * and drops repeated sequences before handing the message to BehemothCoreFx. BehemothCorePlan
 * checks the JSON plan against the constants in BehemothCoreRules, and BehemothCoreClock turns
 * elapsed time into one-shot voice, blast and completion events.
 */
using RoR2;
using System;
using UnityEngine;
using UnityEngine.Networking;
using System.Collections.Generic;
using UnityEngine.SceneManagement;
using R2API.Networking;
using R2API.Networking.Interfaces;

namespace NormeRix.Behemoth.Runtime010 {
    public sealed class BehemothCoreMessage : INetMessage {
        /// <summary>
        /// received holds sequence numbers already handled, so each message runs at most once per
        /// process; errors holds keys already logged, so each kind of failure is logged only once.
        /// </summary>
        static readonly HashSet<uint> received = new HashSet<uint>(); static readonly HashSet<string> errors = new HashSet<string>(); static uint nextSequence; internal BehemothCoreKind Kind; internal uint Sequence, Core, Owner; internal byte Warning; internal string Scene; internal Vector3 Position, HullAngles; internal float Scale, Age, TurretYaw, GunPitch, HubSpeed;
        /// <summary>
        /// The write order must match the read order in Deserialize field for field; a null Scene
        /// goes out as an empty string, which then fails the scene check on arrival.
        /// </summary>
        public void Serialize(NetworkWriter w) { w.Write((byte)Kind); w.Write(Scene ?? ""); w.Write(Sequence); w.Write(Core); w.Write(Owner); w.Write(Warning); w.Write(Position); w.Write(HullAngles); w.Write(Scale); w.Write(Age); w.Write(TurretYaw); w.Write(GunPitch); w.Write(HubSpeed); }
        public void Deserialize(NetworkReader r) { Kind = (BehemothCoreKind)r.ReadByte(); Scene = r.ReadString(); Sequence = r.ReadUInt32(); Core = r.ReadUInt32(); Owner = r.ReadUInt32(); Warning = r.ReadByte(); Position = r.ReadVector3(); HullAngles = r.ReadVector3(); Scale = r.ReadSingle(); Age = r.ReadSingle(); TurretYaw = r.ReadSingle(); GunPitch = r.ReadSingle(); HubSpeed = r.ReadSingle(); }
        public void OnReceived() {
            // Messages for another scene or with out-of-range fields are dropped silently, for
            // example Scale 9 or a NaN position coordinate.
            if (Scene != SceneManager.GetActiveScene().name || (byte)Kind > 5 || Sequence == 0 || Warning > 3 || !Finite(Scale) || Scale <= 0 || Scale > 8f || !Finite(Age) || Age < 0 ||
                !Finite(HubSpeed) || HubSpeed < 0 || HubSpeed > 100f ||
                !Finite(Position.x) || !Finite(Position.y) || !Finite(Position.z) || !Finite(HullAngles.x) || !Finite(HullAngles.y) || !Finite(HullAngles.z)) return;
            // A Null graphics device means nothing can be shown, and that check comes before
            // received.Add, so a headless process records no sequences.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || !received.Add(Sequence)) return;
            // The set is cleared once it grows past 16384 entries to bound memory, keeping the
            // current sequence so an immediate repeat is still caught.
            if (received.Count > 16384) { received.Clear(); received.Add(Sequence); }
            try { BehemothCoreFx.Receive(this); }
            catch (Exception e) { if (errors.Add(Kind + "/" + e.GetType().FullName)) BehemothPlugin.Log.LogError("Behemoth core visuals/audio failed; server countdown continues: " + e); }
        }
        internal static void Broadcast(BehemothCoreMessage message) {
            if (!NetworkServer.active) return;
            if (message.Scene == null) message.Scene = SceneManager.GetActiveScene().name;
            // Sequences start at 1 because OnReceived rejects 0; a second delivery of the same
            // number in this process is dropped by the received set.
            message.Sequence = ++nextSequence;
            // Running the message locally first lets the server show its own effects even when the
            // send below throws.
            message.OnReceived();
            try { message.Send(NetworkDestination.Clients); }
            catch (Exception e) { if (errors.Add("send/" + e.GetType().FullName)) BehemothPlugin.Log.LogError("Behemoth core transport failed; server countdown continues: " + e); }
        }
        static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        internal static void Reset() { received.Clear(); errors.Clear(); }
    }

    public sealed class BehemothCoreMonitor : MonoBehaviour {
        CharacterBody body; BehemothCoreWarning warning; float heartbeat;
        internal uint DeathCore; bool armed;
        void Awake() { body = GetComponent<CharacterBody>(); }
        /// <summary>
        /// Returns true only for the first caller until the flag is cleared, either by Unlatch or
        /// by any FixedUpdate step while the body is alive.
        /// </summary>
        internal bool Latch() { if (armed) return false; armed = true; return true; }
        internal void Unlatch() { armed = false; }
        internal void ClearWarning() { warning = BehemothCoreWarning.Healthy; if (body) BehemothCoreMessage.Broadcast(WarningMessage()); }
        BehemothCoreMessage WarningMessage() {
            var identity = GetComponent<NetworkIdentity>();
            return new BehemothCoreMessage { Kind = BehemothCoreKind.Warning, Owner = identity ? identity.netId.Value : 0, Warning = (byte)warning, Position = body.corePosition, Scale = BehemothConfig.EffectiveScale };
        }
        private readonly BehemothPylonLatch pylon = new BehemothPylonLatch();
        void FixedUpdate() {
            if (!NetworkServer.active || !Run.instance || !body || !body.healthComponent) return;
            // A dead body reports a fraction of 0, so the pylon latch still sees the drop on the
            // step the body dies.
            if (pylon.Observe(body.healthComponent.alive ? body.healthComponent.combinedHealthFraction : 0))
            { var message = WarningMessage(); message.Kind = BehemothCoreKind.PylonCrash; BehemothCoreMessage.Broadcast(message); }
            // While the body is dead this returns before clearing armed, so a latch taken during
            // death stays held.
            if (!body.healthComponent.alive) { BehemothCoreManager.BeginDeath(body); return; }
            armed = false;
            var next = BehemothCoreRules.Warning(warning, body.healthComponent.combinedHealthFraction); heartbeat += Time.fixedDeltaTime;
            // Messages go out when the tier changes, and every 0.75 s while the tier is not
            // Healthy; those repeats keep client warning effects alive, because they stop after 2
            // s without a refresh.
            if (next != warning || (next != BehemothCoreWarning.Healthy && heartbeat >= .75f)) { warning = next; heartbeat = 0; BehemothCoreMessage.Broadcast(WarningMessage()); }
        }
    }

    /// <summary>
    /// JsonUtility fills these public fields by name, so they must match the keys in
    /// behemoth_core.json.
    /// </summary>
    [Serializable] sealed class BehemothCoreData { public string version, bombSourceSha256; public float lowHealthFraction, lowClearFraction, criticalHealthFraction, criticalClearFraction, countdownSeconds, voiceSeconds, aftermathSeconds, damageCoefficient, blastRadius; public int bombVertexCount, bombSurfaceCount; }
    static class BehemothCorePlan {
        internal static BehemothCoreData Data;
        /// <summary>
        /// The plan is accepted only if each value exactly equals the compiled constant or expected
        /// count, and voiceSeconds lies in (0, 10]; any mismatch or a missing file throws, so the
        /// plan cannot change gameplay numbers.
        /// </summary>
        internal static void Load(string root) { Data = JsonUtility.FromJson<BehemothCoreData>(System.IO.File.ReadAllText(System.IO.Path.Combine(root, "behemoth_core.json"))); BehemothRules.RequirePlanVersion(Data == null ? null : Data.version, "behemoth_core.json"); if (Data == null || Data.countdownSeconds != BehemothCoreRules.Countdown || Data.damageCoefficient != BehemothCoreRules.DamageCoefficient || Data.blastRadius != BehemothCoreRules.Radius || Data.lowHealthFraction != .2f || Data.lowClearFraction != .2f || Data.criticalHealthFraction != .1f || Data.criticalClearFraction != .1f || Data.aftermathSeconds != BehemothCoreRules.Aftermath || Data.voiceSeconds <= 0 || Data.voiceSeconds > 10 || Data.bombVertexCount != 1126 || Data.bombSurfaceCount != 8) throw new System.IO.InvalidDataException("Invalid Behemoth meltdown plan."); }
    }

    static class BehemothCoreRules {
        internal const float Countdown = 50f, DamageCoefficient = 500f, Radius = 250f, Aftermath = 3f;
        /// <summary>
        /// Non-finite input keeps the previous tier; otherwise the lowest matching threshold wins,
        /// so 0.15 gives Smoke and 0.31 gives Healthy.
        /// </summary>
        internal static BehemothCoreWarning Warning(BehemothCoreWarning previous, float fraction) { if (float.IsNaN(fraction) || float.IsInfinity(fraction)) return previous; if (fraction <= .1f) return BehemothCoreWarning.Critical; if (fraction <= .2f) return BehemothCoreWarning.Smoke; if (fraction <= .3f) return BehemothCoreWarning.Damaged; return BehemothCoreWarning.Healthy; }
        /// <summary>
        /// Multiplies in double and caps the result at float.MaxValue / 1024, so 10 gives 5000 and
        /// a huge value cannot become infinity; NaN, infinite or negative input gives 0.
        /// </summary>
        internal static float Damage(float value) { return float.IsNaN(value) || float.IsInfinity(value) || value < 0 ? 0 : (float)Math.Min(float.MaxValue / 1024f, value * (double)DamageCoefficient); }
        /// <summary>
        /// The arguments are an offset from the blast centre, and the boundary counts as inside.
        /// </summary>
        internal static bool InBlast(float x, float y, float z) { return x * x + y * y + z * z <= Radius * Radius; }
        internal static float DistanceToSafety(float x, float y, float z) {
            if (float.IsNaN(x) || float.IsNaN(y) || float.IsNaN(z) || float.IsInfinity(x) || float.IsInfinity(y) || float.IsInfinity(z)) return float.NaN;
            if (!InBlast(x, y, z)) return 0;
            // Returns the distance still to travel outward, plus a 0.1 margin: an offset of (0, 0,
            // 100) gives 150.1, and a point on the boundary gives 0.1.
            double d = Math.Sqrt((double)x * x + (double)y * y + (double)z * z); return (float)Math.Max(.1, Radius - d + .1);
        }
        /// <summary>
        /// Gives the radius of the sphere's horizontal slice at a height offset: height 150 gives
        /// 200, and heights of 250 or more give 0.
        /// </summary>
        internal static float HorizontalRadius(float height) { return (float)Math.Sqrt(Math.Max(0, Radius * Radius - (double)height * height)); }
    }

    sealed class BehemothCoreClock {
        internal readonly float BlastAt, CompleteAt; internal float Age { get; private set; } internal bool VoiceSent { get; private set; } internal bool BlastSent { get; private set; } internal bool Complete { get; private set; }
        /// <summary>
        /// With voiceSeconds 4, the blast comes at 54 s and completion at 57 s.
        /// </summary>
        internal BehemothCoreClock(float voiceSeconds) { if (float.IsNaN(voiceSeconds) || float.IsInfinity(voiceSeconds) || voiceSeconds <= 0 || voiceSeconds > 10) throw new ArgumentOutOfRangeException("voiceSeconds"); BlastAt = BehemothCoreRules.Countdown + voiceSeconds; CompleteAt = BlastAt + BehemothCoreRules.Aftermath; }
        internal BehemothCoreEvents Advance(float dt) {
            // Invalid steps are ignored rather than moving the clock backward or poisoning Age;
            // once Complete, nothing more is reported.
            if (Complete || float.IsNaN(dt) || float.IsInfinity(dt) || dt < 0) return BehemothCoreEvents.None; Age += dt; var events = BehemothCoreEvents.None;
            // The 1E-4 tolerance absorbs float rounding from summing many small steps; each flag
            // fires once, and one large step can return several events together.
            if (!VoiceSent && Age + 1E-4f >= BehemothCoreRules.Countdown) { VoiceSent = true; events |= BehemothCoreEvents.Voice; }
            if (!BlastSent && Age + 1E-4f >= BlastAt) { BlastSent = true; events |= BehemothCoreEvents.Blast; }
            if (!Complete && Age + 1E-4f >= CompleteAt) { Complete = true; events |= BehemothCoreEvents.Complete; }
            return events;
        }
    }
}
