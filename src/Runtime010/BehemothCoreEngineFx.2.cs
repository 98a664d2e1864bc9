/*
 * Builds and animates a charging red energy sphere at an engine socket, placed from the hull pose
 * and scale in a BehemothCoreMessage. The sphere has a glow shell, smoke, sparks, twelve arcs and
 * three orbit rings. Begin must run first: it stores the message and countdown, derives height and
 * creates every part. Each LateUpdate then re-places the socket and drives sizes, colors, emission
 * rates and the light from countdown.Age, ramping over 50 seconds. OnDestroy frees the smoke
 * material and cloned sphere mesh this instance created.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using R2API;
using RoR2;
using RoR2.CharacterSpeech;
using RoR2.ConVar;
using RoR2.Navigation;
using RoR2.Networking;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.Events;

namespace NormeRix.Behemoth.Runtime010
{
    public sealed class BehemothCoreEngineFx : MonoBehaviour
    {
        private BehemothCoreMessage snapshot;
        private BehemothCoreCountdownFx countdown;
        /// <summary>
        /// sparkBudget carries the fractional part of the spark count from one frame to the next.
        /// </summary>
        private float height, sparkBudget;
        /// <summary>
        /// Cloned once by the first Sphere call and shared by core and halo.
        /// </summary>
        private Mesh sphereMesh;
        private MeshRenderer core, halo;
        private Material smokeMaterial;
        private ParticleSystem smoke, sparks;
        private LineRenderer[] arcs;
        private LineRenderer[] orbits;
        private Light engineLight;
        /// <summary>
        /// Reused for every Colorize call, so tinting never creates material instances.
        /// </summary>
        private readonly MaterialPropertyBlock tint = new MaterialPropertyBlock();
        private Vector3 modelOrigin;
        private Quaternion hullRotation;
        internal void Begin(BehemothCoreMessage message, BehemothCoreCountdownFx owner)
        {
            snapshot = message;
            countdown = owner;
            // height is set before ResolveSocket because liftBound reads it; at Scale 1 it is
            // about 34.43.
            height = 34.428566f * message.Scale;
            ResolveSocket();
            BehemothFx.Prepare();
            BehemothFxSprites.Ensure();
            core = Sphere("Charging red engine energy sphere");
            halo = Sphere("Engine sphere outer glow");
            smokeMaterial = BehemothFxMaterials.Create("Rear engine meltdown smoke", BehemothFxSprites.Cloud.mainTexture, 3040, false);
            smoke = BehemothCoreParticles.Smoke(transform, smokeMaterial, 1.5f);
            var shape = smoke.shape;
            shape.radius = height * 0.12f;
            var main = smoke.main;
            main.startColor = new Color(0.75f, 0.015f, 0.04f, 0.65f);
            main.startSize = height * 0.35f;
            var emission = smoke.emission;
            emission.enabled = true;
            // Seeds an initial burst of 16 smoke particles, seeded from message.Core + 10.
            BehemothCoreParticles.Burst(smoke, 16, transform.position, height * 0.28f, 3f, new Color(0.75f, 0.015f, 0.04f, 0.65f), 7f, message.Core + 10);
            sparks = BehemothCoreParticles.Smoke(transform, BehemothFxSprites.Core, 0.2f);
            // Spark emission stays off, so sparks appear only from the manual Burst calls in
            // LateUpdate, capped at 768 alive.
            var disabled = sparks.emission; disabled.enabled = false;
            var sparkMain = sparks.main; sparkMain.maxParticles = 768;
            var sparkSize = sparks.sizeOverLifetime;
            // Each spark shrinks linearly from full size to zero over its lifetime.
            sparkSize.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0f));
            arcs = new LineRenderer[12];
            // 15 positions match the segment loop in LateUpdate; the orbits' 65 match its point
            // loop.
            for (int i = 0; i < arcs.Length; i++) { arcs[i] = BehemothFx.Line(transform, 0.12f, new Color(3f, 0.015f, 0.04f), new Color(2f, 0.01f, 0.03f)); arcs[i].positionCount = 15; }
            orbits = new LineRenderer[3];
            for (int i = 0; i < orbits.Length; i++) { orbits[i] = BehemothFx.Line(transform, 0.1f, new Color(3f, 0.015f, 0.04f), new Color(2f, 0.01f, 0.03f)); orbits[i].loop = true; orbits[i].positionCount = 65; }
            engineLight = gameObject.AddComponent<Light>();
            engineLight.type = LightType.Point;
            engineLight.color = new Color(1f, 0.015f, 0.035f);
            engineLight.shadows = LightShadows.None;
        }
        private void ResolveSocket()
        {
            hullRotation = Quaternion.Euler(snapshot.HullAngles);
            // This is the hull's up vector height, floored at 0.55. A level hull gives 1, so the
            // extra lift term is zero; at y 0.5 the floor gives 0.55 and the lift factor 1/0.55 -
            // 1 ≈ 0.82.
            float pitchCompensation = Mathf.Max(0.55f, (hullRotation * Vector3.up).y);
            // For positive Scale the second term is smaller (8.61 against 17.18 per unit of
            // Scale), so liftBound equals height * 0.25.
            float liftBound = Mathf.Min(85.89091f * snapshot.Scale * 0.2f,
                height * 0.25f);
            modelOrigin = snapshot.Position - Vector3.up * (height * 0.5f + liftBound * (1f / pitchCompensation - 1f));
            transform.SetPositionAndRotation(SourcePoint(BehemothFeatures.Data.engineSocket), hullRotation);
            CharacterBody body = BehemothCoreFx.Body(snapshot.Owner);
            // Only a found body that is dead snaps to its model's EngineCore transform; otherwise
            // the computed socket point stands.
            if (body && body.healthComponent && !body.healthComponent.alive)
            {
                ModelLocator locator = body.GetComponent<ModelLocator>();
                Transform socket = locator && locator.modelTransform
                    ? BehemothVisualRig.Find(locator.modelTransform, "EngineCore") : null;
                if (socket) transform.position = socket.position;
            }
        }
        private Vector3 SourcePoint(Vector3 point)
        {
            // Maps a model-space point to world space: shifted slightly down, multiplied by Scale,
            // rotated by the hull and added to modelOrigin.
            Vector3 visualOrigin = point + Vector3.up * -0.022227049f;
            return modelOrigin + hullRotation * (visualOrigin * snapshot.Scale);
        }
        private MeshRenderer Sphere(string name)
        {
            GameObject obj = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            obj.name = name;
            obj.transform.SetParent(transform, false);
            Collider collider = obj.GetComponent<Collider>();
            // The collider is disabled first so it does nothing before Destroy takes effect at
            // frame end.
            if (collider) { collider.enabled = false; UnityEngine.Object.Destroy(collider); }
            MeshFilter filter = obj.GetComponent<MeshFilter>();
            // The built-in mesh is cloned rather than edited, and given all-white vertex colors;
            // later calls reuse the clone.
            if (!sphereMesh)
            {
                sphereMesh = UnityEngine.Object.Instantiate(filter.sharedMesh);
                Color[] vertexColors = new Color[sphereMesh.vertexCount];
                for (int i = 0; i < vertexColors.Length; i++) vertexColors[i] = Color.white;
                sphereMesh.colors = vertexColors;
            }
            filter.sharedMesh = sphereMesh;
            MeshRenderer renderer = obj.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = BehemothFx.Glow;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return renderer;
        }
        private void Colorize(Renderer renderer, Color color)
        { tint.SetColor("_Color", color); tint.SetColor("_TintColor", color); tint.SetColor("_EmColor", color); renderer.SetPropertyBlock(tint); }
        private void LateUpdate()
        {
            // Does nothing until Begin has run, or once the countdown or spheres are gone.
            if (!countdown || !core || !halo) return;
            ResolveSocket();
            // fraction rises from 0 to 1 over 50 s of age. pulse swings 0..1, its rate rising from
            // 4 to 22 rad/s. Effects mostly use squared, so they build late: at age 25, squared is
            // only 0.25.
            float age = countdown.Age, fraction = Mathf.Clamp01(age / 50f);
            float pulse = 0.5f + 0.5f * Mathf.Sin(age * (4f + fraction * 18f));
            float squared = fraction * fraction;
            // Worked case at Scale 1, age 25, pulse 0: 34.43 * (0.18 + 0.285) ≈ 16.0.
            float diameter = height * (0.18f + 0.57f * fraction) * (1f + squared * pulse * 0.12f);
            // The sphere is lifted so its bottom sits height * 0.12 above the socket.
            Vector3 center = transform.position + transform.up * (height * 0.12f + diameter * 0.5f);
            core.transform.position = halo.transform.position = center;
            core.transform.localScale = Vector3.one * diameter;
            halo.transform.localScale = Vector3.one * diameter * (1.25f + squared * pulse * 0.18f);
            // Base emission climbs from 1.8 to 17.8, and a full pulse at the end multiplies it by
            // up to 1.7.
            float emission = (1.8f + squared * 16f) * (1f + squared * pulse * 0.7f);
            Colorize(core, new Color(emission, emission * (0.012f + 0.07f * squared * pulse), emission * 0.045f, 0.95f));
            Colorize(halo, new Color(emission * 0.65f, 0.01f, 0.12f, 0.065f + squared * 0.13f));
            engineLight.range = height * (3f + fraction * 5f);
            engineLight.intensity = 1.5f + squared * 30f * (0.35f + pulse);
            if (smoke)
            {
                var smokeEmission = smoke.emission;
                smokeEmission.rateOverTime = 25f + squared * 85f;
            }
            // At fraction 0 this is 20 sparks/s. At 60 fps that adds about 0.33 per frame, so one
            // spark leaves roughly every third frame and the remainder carries over.
            sparkBudget += Time.deltaTime * (20f + squared * 160f);
            int sparkCount = (int)sparkBudget;
            sparkBudget -= sparkCount;
            if (sparks && sparkCount > 0)
                BehemothCoreParticles.Burst(sparks, sparkCount, center, height * 0.025f,
                    height * (0.2f + fraction * 0.6f), new Color(3f + squared * 3f, 0.025f, 0.05f, 1f),
                    0.4f + fraction * 0.5f, snapshot.Core + (uint)(age * 100f));
            for (int i = 0; i < arcs.Length; i++)
            {
                // Twelve arcs cycle over seat indices 0 to 3, giving three arcs per seat.
                Vector3 seat = BehemothFeatures.Data.seatPositions[i % 4];
                Vector3 target = SourcePoint(seat) + transform.up * height * 0.04f;
                for (int segment = 0; segment < 15; segment++)
                {
                    float along = segment / 14f;
                    // Jitter is scaled by sin(along * π), so both endpoints stay fixed and the
                    // bend peaks midway. The seed steps 12 to 36 times per second to flicker, and
                    // i * 15 + segment gives each arc point its own index.
                    Vector3 arcOffset = BehemothCoreParticles.Direction(snapshot.Core + (uint)(age * (12f + fraction * 24f)), i * 15 + segment) *
                        height * (0.025f + squared * 0.1f) * Mathf.Sin(along * Mathf.PI);
                    arcs[i].SetPosition(segment, Vector3.Lerp(center, target, along) + arcOffset);
                }
                arcs[i].startWidth = arcs[i].endWidth = height * (0.006f + squared * 0.026f) * (1f + pulse * 0.3f);
                arcs[i].startColor = arcs[i].endColor = new Color(2f + squared * 4f, 0.015f, 0.045f, 0.5f + squared * 0.5f);
            }
            for (int i = 0; i < orbits.Length; i++)
            {
                Quaternion orientation = hullRotation *
                    Quaternion.Euler(35 + i * 50, age * (20f + fraction * 90f), i * 60);
                for (int point = 0; point < 65; point++)
                {
                    // Steps of π/32 span 0 to 2π, so point 64 repeats point 0. The radius is 0.58
                    // of the diameter, just outside the core.
                    float angle = point * Mathf.PI / 32f;
                    orbits[i].SetPosition(point, center + orientation * (new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * diameter * 0.58f));
                }
                // Orbit widths are absolute units, not scaled by height like the arc widths.
                orbits[i].startWidth = orbits[i].endWidth = 0.06f + squared * 0.2f;
                orbits[i].startColor = orbits[i].endColor = new Color(2f + squared * 6f, 0.03f, 0.15f, 0.4f + squared * 0.5f);
            }
        }
        private void OnDestroy()
        {
            // Only assets this instance created are destroyed here; the sphere objects are child
            // GameObjects of this one.
            if (smokeMaterial) UnityEngine.Object.Destroy(smokeMaterial);
            if (sphereMesh) UnityEngine.Object.Destroy(sphereMesh);
        }
    }
}
