/*
 * Client-side core warning effects are built and run here, together with helpers for death events
 * and moving decks. BehemothCoreWarningFx is refreshed by each warning message and tracks the
 * owner body. It builds smoke at once, and arcs and sparks the first time tier 2 is reached. It
 * winds itself down when messages stop or the body dies. BehemothCoreParticles supplies a
 * world-space plume and seeded bursts whose directions come from BehemothRules.LightningHash.
 * BehemothDeathSubscription attaches a death handler by reflection, and BehemothDeckSurface maps
 * positions between successive transforms of a moving platform.
 */
using RoR2;
using System;
using UnityEngine;
using R2API.Networking;
using System.Reflection;
using System.Collections.Generic;

namespace NormeRix.Behemoth.Runtime010 {
    public sealed class BehemothCoreWarningFx : MonoBehaviour {
        uint owner; byte tier; float lastSeen, height, sparkBudget;
        ParticleSystem smoke, sparks; BehemothAudioVoice alarm; LineRenderer[] arcs; bool stopped; Material material;
        internal bool Stopped { get { return stopped; } }
        internal void Refresh(BehemothCoreMessage message) {
            // lastSeen records the time of this refresh; Update stops the effect once it is more
            // than 2 s old.
            owner = message.Owner; height = message.Scale * 34.428566f; lastSeen = Time.time;
            transform.position = message.Position + Vector3.up * height * .56f;
            // The alarm is tied to tier 2 alone, so it is released on any change to another tier
            // and started again on return.
            if (tier != message.Warning) { tier = message.Warning; if (tier != 2 && alarm) { alarm.Release(); alarm = null; } }
            if (tier == 2 && !alarm) alarm = BehemothAudio.Play("CoreAlarm", transform.position, true, transform, .8f, true, 1, 0);
            if (!smoke) {
                // The material is created here and owned by this component, and OnDestroy destroys
                // it.
                BehemothFxSprites.Ensure(); material = BehemothFxMaterials.Create("Behemoth damaged hull smoke", BehemothFxSprites.Cloud.mainTexture, 3040, false);
                smoke = BehemothCoreParticles.Smoke(transform, material, 1);
                var shape = smoke.shape; shape.shapeType = ParticleSystemShapeType.Cone; shape.radius = height * .14f; shape.angle = 16;
                // The seed is the owner id, so each body's first burst has its own fixed pattern.
                BehemothCoreParticles.Burst(smoke, 12, transform.position, height * .3f, 3, new Color(.72f, .015f, .04f, .6f), 6, owner);
            }
            var emission = smoke.emission; emission.enabled = true; emission.rateOverTime = tier == 2 ? 70f : 35f;
            var main = smoke.main; main.startLifetime = new ParticleSystem.MinMaxCurve(6, 9f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(5, 10f); main.startSize = tier == 2 ? height * .45f : height * .3f;
            main.startColor = tier == 2 ? new Color(.85f, .02f, .04f, .7f) : new Color(.65f, .015f, .04f, .55f);
            // Arcs and sparks are built on the first entry into tier 2 and then kept; leaving the
            // tier only hides the arcs and clears the sparks.
            if (tier == 2 && arcs == null) {
                BehemothFx.Prepare(); arcs = new LineRenderer[6]; for (int i = 0; i < arcs.Length; i++) { arcs[i] = BehemothFx.Line(transform, .22f, new Color(3, .015f, .04f), new Color(2, .01f, .03f)); arcs[i].positionCount = 11; }
                sparks = BehemothCoreParticles.Smoke(transform, BehemothFxSprites.Core, .15f); var eSparks = sparks.emission; eSparks.enabled = false;
                var sparkSize = sparks.sizeOverLifetime; sparkSize.size = new ParticleSystem.MinMaxCurve(1, AnimationCurve.Linear(0, 1, 1, 0));
            }
            if (arcs != null) foreach (var arc in arcs) if (arc) arc.enabled = tier == 2;
            if (tier != 2 && sparks) sparks.Clear();
        }
        void Update() {
            if (stopped) return;
            var body = BehemothCoreFx.Body(owner);
            if (body && body.healthComponent && body.healthComponent.alive) transform.position = body.corePosition + Vector3.up * height * .56f;
            // The timeout covers owners with no body found; a found body that is dead or lacks a
            // health component stops the effect at once.
            if (Time.time - lastSeen > 2 || body && (!body.healthComponent || !body.healthComponent.alive)) { Stop(); return; }
            if (tier != 2) return;
            if (arcs != null) for (int i = 0; i < arcs.Length; i++) {
                // Six arcs are spread evenly around the circle, each running from the centre to a
                // point on a ring below it.
                float angle = i * Mathf.PI * 2 / arcs.Length; var target = transform.position + new Vector3(Mathf.Cos(angle) * height * .48f, -height * .42f, Mathf.Sin(angle) * height * .42f);
                // The sine envelope is zero at both ends, so the arc endpoints stay fixed while
                // its middle wanders; the seed changes 18 times a second, which sets the flicker
                // rate.
                for (int j = 0; j < 11; j++) { float t = j / 10f; var jitter = BehemothCoreParticles.Direction(owner + (uint)(Time.time * 18), i * 11 + j) * height * .07f * Mathf.Sin(t * Mathf.PI); arcs[i].SetPosition(j, Vector3.Lerp(transform.position, target, t) + jitter); }
            }
            // The budget keeps fractional particles between frames: at 35 per second, a 0.016 s
            // frame adds 0.56 and emits nothing, and the next frame reaches 1.12, emits 1 and
            // keeps 0.12.
            if (sparks) { sparkBudget += Time.deltaTime * 35; int count = (int)sparkBudget; sparkBudget -= count; if (count > 0) BehemothCoreParticles.Burst(sparks, count, transform.position, height * .025f, height * .7f, new Color(3, .02f, .045f, 1), .65f, owner + (uint)(Time.time * 100)); }
        }
        internal void Stop() {
            if (stopped) return; stopped = true; if (alarm) alarm.Release(); if (arcs != null) foreach (var arc in arcs) if (arc) arc.enabled = false;
            if (sparks) sparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            // Existing smoke particles have their remaining life cut to at most 0.65 s, so the
            // plume fades before the object is destroyed 1 s later.
            if (smoke) { var emission = smoke.emission; emission.enabled = false; var particles = new ParticleSystem.Particle[smoke.particleCount]; int count = smoke.GetParticles(particles); for (int i = 0; i < count; i++) particles[i].remainingLifetime = Mathf.Min(particles[i].remainingLifetime, .65f); smoke.SetParticles(particles, count); }
            UnityEngine.Object.Destroy(gameObject, 1);
        }
        void OnDestroy() { if (alarm) alarm.Release(); if (material) UnityEngine.Object.Destroy(material); }
    }

    static class BehemothCoreParticles {
        internal static ParticleSystem Smoke(Transform parent, Material material, float scale) {
            // The object starts inactive so the system is fully set up before it wakes, then is
            // activated and played at the end.
            var go = new GameObject("Core smoke plume"); go.SetActive(false); go.transform.SetParent(parent, false);
            var particles = go.AddComponent<ParticleSystem>(); particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            // World simulation space leaves particles that have already been emitted where they
            // are when the parent moves.
            var main = particles.main; main.loop = true; main.playOnAwake = false; main.simulationSpace = ParticleSystemSimulationSpace.World; main.maxParticles = 768; main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            main.startLifetime = new ParticleSystem.MinMaxCurve(3.5f, 5.5f); main.startSpeed = new ParticleSystem.MinMaxCurve(2 * scale, 4 * scale); main.startSize = scale; main.startColor = new Color(.25f, .2f, .25f, .3f);
            // The -90 degree turn about x points the cone's emission axis up.
            var shape = particles.shape; shape.shapeType = ParticleSystemShapeType.Cone; shape.angle = 18; shape.radius = scale * .8f; go.transform.localRotation = Quaternion.Euler(-90, 0, 0);
            var size = particles.sizeOverLifetime; size.enabled = true; size.size = new ParticleSystem.MinMaxCurve(1, AnimationCurve.Linear(0, .6f, 1, 4));
            var color = particles.colorOverLifetime; color.enabled = true; var gradient = new Gradient();
            // Alpha fades in to full by 12% of a particle's life, falls to 0.65 by 60%, and
            // reaches 0 at death.
            gradient.SetKeys(new GradientColorKey[] {new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1)}, new GradientAlphaKey[] {new GradientAlphaKey(0, 0), new GradientAlphaKey(1, .12f), new GradientAlphaKey(.65f, .6f), new GradientAlphaKey(0, 1)});
            color.color = gradient; var renderer = particles.GetComponent<ParticleSystemRenderer>(); renderer.sharedMaterial = material; renderer.renderMode = ParticleSystemRenderMode.Billboard; go.SetActive(true); particles.Play(); return particles;
        }
        internal static void Burst(ParticleSystem particles, int count, Vector3 position, float size, float speed, Color tint, float lifetime, uint seed) {
            for (int i = 0; i < count; i++) {
                var direction = Direction(seed, i); float h = BehemothRules.LightningHash(seed, i + 2000);
                // One hash per index varies speed, size and lifetime together: with h = 0.5, speed
                // is 0.65 of the given value, size 0.95 and lifetime 0.85.
                particles.Emit(new ParticleSystem.EmitParams { position = position, velocity = direction * speed * (.3f + h * .7f), startSize = size * (.55f + h * .8f), startColor = tint, startLifetime = lifetime * (.7f + h * .3f) }, 1);
            }
        }
        /// <summary>
        /// Distinct index offsets give the height and the angle separate hash inputs; side is set
        /// so the vector has unit length.
        /// </summary>
        internal static Vector3 Direction(uint seed, int i) { float z = BehemothRules.LightningHash(seed, i) * 2 - 1, angle = BehemothRules.LightningHash(seed, i + 1000) * Mathf.PI * 2, side = Mathf.Sqrt(Mathf.Max(0, 1 - z * z)); return new Vector3(Mathf.Cos(angle) * side, z, Mathf.Sin(angle) * side); }
    }

    sealed class BehemothDeathSubscription : IDisposable {
        System.Reflection.EventInfo source; System.Reflection.FieldInfo field; Action<DamageReport> handler;
        internal static BehemothDeathSubscription Bind(Action<DamageReport> handler) { return Bind(typeof(RoR2.GlobalEventManager), handler); }
        internal static BehemothDeathSubscription Bind(Type type, Action<DamageReport> handler) {
            var names = new[] { "onCharacterDeathServer", "onCharacterDeathGlobal" };
            foreach (var name in names) {
                var evt = type.GetEvent(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                // Names are tried in order, as an event first and then as a static field; only the
                // exact Action<DamageReport> type is accepted.
                if (evt != null && evt.EventHandlerType == typeof(Action<DamageReport>)) { evt.AddEventHandler(null, handler); return new BehemothDeathSubscription { source = evt, handler = handler }; }
                var fieldInfo = type.GetField(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                // For a plain delegate field, the handler is combined with whatever the field
                // already holds, so existing subscribers are kept.
                if (fieldInfo != null && fieldInfo.FieldType == typeof(Action<DamageReport>)) { fieldInfo.SetValue(null, Delegate.Combine(fieldInfo.GetValue(null) as Delegate, handler)); return new BehemothDeathSubscription { field = fieldInfo, handler = handler }; }
            }
            throw new System.MissingMemberException(type.FullName, "supported character death event");
        }
        public void Dispose() {
            if (source != null) source.RemoveEventHandler(null, handler);
            if (field != null) field.SetValue(null, Delegate.Remove(field.GetValue(null) as Delegate, handler));
            // Clearing the references makes a second Dispose do nothing.
            source = null; field = null; handler = null;
        }
    }
    public sealed class BehemothDeckSurface : MonoBehaviour {
        internal BehemothPassengerCarrier Carrier;
        internal Transform Source; internal Rigidbody Platform;
        internal Matrix4x4 Previous;
        /// <summary>
        /// Uses Source's transform when one is set, otherwise this object's own.
        /// </summary>
        internal Matrix4x4 Current { get { return Source ? Source.localToWorldMatrix : transform.localToWorldMatrix; } }
        /// <summary>
        /// Takes the point into the surface's local space from the previous frame, then back out
        /// with the current transform: a pure +2 x move of the deck shifts the point by +2 x.
        /// </summary>
        internal Vector3 Carry(Vector3 position) { var current = Current; return current.MultiplyPoint3x4(Previous.inverse.MultiplyPoint3x4(position)); }
        /// <summary>
        /// The rigidbody is moved to Source's pose only when both are set.
        /// </summary>
        internal void Follow() { if (Source && Platform) { Platform.MovePosition(Source.position); Platform.MoveRotation(Source.rotation); } }
    }
}
