/*
 * A MonoBehaviour that, once Begin is given a core message and its countdown, builds the engine
 * meltdown visuals: two spheres, smoke and spark particle systems, 12 arcs, 3 orbit rings and a
 * point light. The per-frame animation lives in LateUpdate. ResolveSocket places the object at the
 * hull's engine socket from the message's position, angles and scale. Once the owner's body is
 * dead, it moves the object to the model's EngineCore transform when one is found.
 */
using RoR2;
using RoR2.Networking;
using RoR2.ContentManagement;
using UnityEngine;

namespace NormeRix.Behemoth.Runtime010
{
    public sealed partial class BehemothCoreEngineFx : MonoBehaviour
    {
        private const float CoreHeight = 34.428566f;
        private const float CountdownSeconds = 50f;
        private const float SourceDepthOffset = -0.022227049f;

        /// <summary>
        /// Kept as given. ResolveSocket re-reads it every frame.
        /// </summary>
        private BehemothCoreMessage snapshot;
        private BehemothCoreCountdownFx countdown;
        private float height;
        /// <summary>
        /// Holds the fractional spark count carried from one frame to the next.
        /// </summary>
        private float sparkBudget;
        private Mesh sphereMesh;
        private MeshRenderer core;
        private MeshRenderer halo;
        private Material smokeMaterial;
        private ParticleSystem smoke;
        private ParticleSystem sparks;
        private LineRenderer[] arcs;
        private LineRenderer[] orbits;
        private Light engineLight;
        private Vector3 modelOrigin;
        private Quaternion hullRotation;
        private readonly MaterialPropertyBlock tint = new MaterialPropertyBlock();

        internal void Begin(BehemothCoreMessage message, BehemothCoreCountdownFx owner)
        {
            snapshot = message;
            countdown = owner;
            // Must be set before ResolveSocket, which reads height.
            height = CoreHeight * message.Scale;
            ResolveSocket();

            // Runs before the spheres and smoke use the shared Glow material and sprites.
            BehemothFx.Prepare();
            BehemothFxSprites.Ensure();
            core = Sphere("Charging red engine energy sphere");
            halo = Sphere("Engine sphere outer glow");

            smokeMaterial = BehemothFxMaterials.Create(
                "Rear engine meltdown smoke", BehemothFxSprites.Cloud.mainTexture, 3040, false);
            smoke = BehemothCoreParticles.Smoke(transform, smokeMaterial, 1.5f);
            var smokeShape = smoke.shape;
            smokeShape.radius = height * 0.12f;
            var smokeMain = smoke.main;
            smokeMain.startColor = new Color(0.75f, 0.015f, 0.04f, 0.65f);
            smokeMain.startSize = height * 0.35f;
            var smokeEmission = smoke.emission;
            smokeEmission.enabled = true;
            // Sixteen smoke particles are emitted at once when the effect starts, with a seed
            // offset from the arcs'.
            BehemothCoreParticles.Burst(smoke, 16, transform.position, height * 0.28f, 3f,
                new Color(0.75f, 0.015f, 0.04f, 0.65f), 7f, message.Core + 10U);
            sparks = BehemothCoreParticles.Smoke(transform, BehemothFxSprites.Core, 0.2f);
            var sparkEmission = sparks.emission;
            // Sparks come only from the Burst calls in LateUpdate. The 768 cap bounds how many
            // live at once.
            sparkEmission.enabled = false;
            var sparkMain = sparks.main;
            sparkMain.maxParticles = 768;
            var sparkSize = sparks.sizeOverLifetime;
            // Sparks shrink linearly to nothing over their lifetime.
            sparkSize.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0f));

            arcs = new LineRenderer[12];
            for (var i = 0; i < arcs.Length; i++)
            {
                arcs[i] = BehemothFx.Line(transform, 0.12f,
                    new Color(3f, 0.015f, 0.04f), new Color(2f, 0.01f, 0.03f));
                // Must match the 15-point loop in LateUpdate. Likewise, 65 below must match the
                // ring loop.
                arcs[i].positionCount = 15;
            }
            orbits = new LineRenderer[3];
            for (var i = 0; i < orbits.Length; i++)
            {
                orbits[i] = BehemothFx.Line(transform, 0.10f,
                    new Color(3f, 0.015f, 0.04f), new Color(2f, 0.01f, 0.03f));
                orbits[i].loop = true;
                orbits[i].positionCount = 65;
            }
            engineLight = gameObject.AddComponent<Light>();
            engineLight.type = LightType.Point;
            engineLight.color = new Color(1f, 0.015f, 0.035f);
            engineLight.shadows = LightShadows.None;
        }

        private void ResolveSocket()
        {
            hullRotation = Quaternion.Euler(snapshot.HullAngles);
            // The clamp to 0.55 caps 1/tilt − 1 at about 0.82. An upright hull gives 0, so there
            // is no compensation.
            var tilt = Mathf.Max(0.55f, (hullRotation * Vector3.up).y);
            // Capped at a quarter of height.
            var liftCompensation = Mathf.Min(85.89091f * snapshot.Scale * 0.2f, height * 0.25f);
            // Example: tilt 0.8 lowers the origin by half the height plus a quarter of
            // liftCompensation.
            modelOrigin = snapshot.Position
                - Vector3.up * (height * 0.5f + liftCompensation * (1f / tilt - 1f));
            transform.SetPositionAndRotation(SourcePoint(BehemothFeatures.Data.engineSocket), hullRotation);
            var body = BehemothCoreFx.Body(snapshot.Owner);
            // Only a body whose health component exists and is not alive goes on to the rig
            // lookup.
            if (!body || !body.healthComponent || body.healthComponent.alive)
                return;
            var locator = body.GetComponent<ModelLocator>();
            var socket = locator && locator.modelTransform
                ? BehemothVisualRig.Find(locator.modelTransform, "EngineCore") : null;
            // Only the position is overridden; the rotation stays hullRotation.
            if (socket)
                transform.position = socket.position;
        }
    }
}
