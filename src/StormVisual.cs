/*
 * Builds the storm attack effects at run time. BehemothStormVisual charges three anchors with
 * pulsing spheres, sparks and jittering lines linking them in a ring, growing over its duration.
 * BehemothStormBolt draws a flaring, forked bolt shaped from a seed through BehemothRules and,
 * when started with Begin, spawns a BehemothStormImpact burst at the target as its flight ends.
 * StormParticles creates the line renderers and particle systems and tints renderers. Each
 * component destroys its own GameObject after a set time, and the charge visual also does so when
 * an anchor is gone.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace NormeRix.Behemoth
{
    /// <summary>
    /// Begin must run before the first Update, which otherwise finds no tips and destroys the
    /// object.
    /// </summary>
    public sealed class BehemothStormVisual : MonoBehaviour
    {
        private Transform[] tips;
        private MeshRenderer[] cores;
        private ParticleSystem[] sparks;
        private LineRenderer[] bridges;
        private Mesh chargeMesh;
        private float age, duration;

        /// <summary>
        /// anchors needs at least three entries; anchor i is linked to anchor (i + 1) % 3.
        /// </summary>
        public void Begin(Transform[] anchors, float seconds, Material energy, Material cloud)
        {
            tips = anchors;
            duration = seconds;
            cores = new MeshRenderer[3];
            sparks = new ParticleSystem[3];
            bridges = new LineRenderer[3];
            for (int i = 0; i < 3; i++)
            {
                GameObject core = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                Collider collider = core.GetComponent<Collider>();
                // The collider is disabled because Destroy only takes effect at the end of the
                // frame.
                if (collider) { collider.enabled = false; UnityEngine.Object.Destroy(collider); }
                MeshFilter filter = core.GetComponent<MeshFilter>();
                // The sphere mesh is copied once and shared by all three cores; the copy carries
                // white vertex colours and is freed in OnDestroy.
                if (!chargeMesh)
                {
                    chargeMesh = UnityEngine.Object.Instantiate(filter.sharedMesh);
                    chargeMesh.name = "Behemoth white vertex charge sphere";
                    Color[] colors = new Color[chargeMesh.vertexCount];
                    for (int j = 0; j < colors.Length; j++) colors[j] = Color.white;
                    chargeMesh.colors = colors;
                }
                filter.sharedMesh = chargeMesh;
                core.transform.SetParent(transform, false);
                cores[i] = core.GetComponent<MeshRenderer>();
                cores[i].sharedMaterial = energy;
                cores[i].shadowCastingMode = ShadowCastingMode.Off;
                sparks[i] = StormParticles.Create(transform, "Red spike charge", cloud, 2f, 1f, 50f, false);
                bridges[i] = StormParticles.Line(transform, energy, 0.08f, new Color(1f, 0.035f, 0.1f, 1f));
                // 13 points give 12 segments, matching the loop in UpdateGeometry.
                bridges[i].positionCount = 13;
            }
            // Positions are set at once so nothing shows at the parent origin for a frame.
            UpdateGeometry(0f);
        }

        private void Update()
        {
            age += Time.deltaTime;
            // The effect lingers 0.5 s past its duration at full progress before removing itself.
            if (tips == null || age > duration + 0.5f) { UnityEngine.Object.Destroy(gameObject); return; }
            UpdateGeometry(Mathf.Clamp01(age / duration));
        }

        private void OnDestroy()
        {
            // A mesh made by Instantiate is not destroyed with the GameObject, so it is freed
            // here.
            if (chargeMesh) UnityEngine.Object.Destroy(chargeMesh);
        }

        private void UpdateGeometry(float progress)
        {
            for (int i = 0; i < 3; i++)
            {
                // If any anchor or its neighbour has been destroyed, the whole effect goes.
                if (!tips[i] || !tips[(i + 1) % 3]) { UnityEngine.Object.Destroy(gameObject); return; }
                Vector3 point = tips[i].position;
                cores[i].transform.position = point;
                // Scale grows from 0.3 to 1.9 with progress and pulses by 12%, offset by i so the
                // three cores are out of step.
                cores[i].transform.localScale = Vector3.one * (0.3f + progress * 1.6f)
                    * (1f + 0.12f * Mathf.Sin(age * 43f + i));
                // Squared progress keeps the colour deep red until late, then shifts it to pale
                // pink.
                StormParticles.Tint(cores[i], Color.Lerp(new Color(1f, 0f, 0.025f), new Color(1f, 0.7f, 0.8f), progress * progress));
                sparks[i].transform.position = point;
                ParticleSystem.ShapeModule shape = sparks[i].shape; shape.radius = 0.25f + progress * 0.9f;
                ParticleSystem.EmissionModule emission = sparks[i].emission; emission.rateOverTime = 12f + progress * 75f;
                Vector3 next = tips[(i + 1) % 3].position;
                // Links stay hidden for the first 20% of the charge.
                bridges[i].enabled = progress > 0.2f;
                for (int j = 0; j < 13; j++)
                {
                    float fraction = j / 12f;
                    Vector3 value = Vector3.Lerp(point, next, fraction);
                    // End points stay on the tips; interior points wobble with an amplitude rising
                    // from 0.1 to 0.55.
                    if (j > 0 && j < 12) value += new Vector3(
                        Mathf.Sin(j * 13 + age * 64f), Mathf.Sin(j * 7 + age * 51f), Mathf.Cos(j * 17 + age * 57f))
                        * (0.1f + 0.45f * progress);
                    bridges[i].SetPosition(j, value);
                }
                bridges[i].widthMultiplier = 0.06f + 0.16f * progress;
            }
        }
    }

    public sealed class BehemothStormBolt : MonoBehaviour
    {
        /// <summary>
        /// Index 0 is the main bolt and the rest are branches; each halo mirrors its core as a
        /// wider, translucent line.
        /// </summary>
        private LineRenderer[] cores, halos;
        private Vector3 from, to;
        private float age, flight = 0.65f, radius, flare = 8f, pulseRate = 30f;
        private uint seed;
        private bool ended, automaticImpact;
        private Material cloud;
        /// <summary>
        /// Brightness factors cycled one per pulse when no sequence is given.
        /// </summary>
        private static readonly float[] DefaultPulses = { 1f, 0.7f, 1f, 1.22f, 1.34f, 0.44f, 1.1f, 1.05f, 1.35f };
        private float[] intensityPulses;
        private Func<Vector3> sourcePosition, targetPosition;

        /// <summary>
        /// Fixed preset that adds an automatic impact at 0.65 s; BeginFlight alone removes the bolt
        /// at flight + 1 s with no impact.
        /// </summary>
        public void Begin(Vector3 origin, Vector3 target, uint variation, float blastRadius, Material energy, Material particles)
        {
            BeginFlight(origin, target, variation, blastRadius, energy, particles, 0.65f, 8f, 2.2f, 4, 30f, null, null);
            automaticImpact = true;
        }

        public void BeginFlight(Vector3 origin, Vector3 target, uint variation, float blastRadius, Material energy,
            Material particles, float seconds, float spread, float mainWidth = 2.2f, int branchCount = 4,
            float flashesPerSecond = 30f, float[] pulses = null, Material haloMaterial = null)
        {
            from = origin; to = target; seed = variation; radius = blastRadius; cloud = particles;
            flight = seconds; flare = spread; pulseRate = flashesPerSecond;
            intensityPulses = pulses != null && pulses.Length > 0 ? pulses : DefaultPulses;
            // 1 to 8 branches plus the main bolt, so 2 to 9 line pairs.
            int branches = Mathf.Clamp(branchCount, 1, 8) + 1;
            cores = new LineRenderer[branches];
            halos = new LineRenderer[branches];
            for (int i = 0; i < branches; i++)
            {
                // Branch widths are 40% to 60% of the main width, fixed per seed.
                float scale = i == 0 ? 1f : 0.4f + 0.2f * BehemothRules.LightningHash(seed, i);
                float width = mainWidth * scale;
                cores[i] = StormParticles.Line(transform, energy, width, Color.white);
                halos[i] = StormParticles.Line(transform, haloMaterial != null ? haloMaterial : energy,
                    width * 1.75f, new Color(0.69f, 0.43f, 1f, 0.52f));
                cores[i].positionCount = halos[i].positionCount = i == 0 ? 25 : 13;
                if (i > 0)
                {
                    // Branches taper from thin at the origin to 1.25 times their width at the far
                    // end.
                    var fork = new AnimationCurve(new Keyframe(0f, 0.03f), new Keyframe(0.18f, 0.55f), new Keyframe(1f, 1.25f));
                    cores[i].widthCurve = halos[i].widthCurve = fork;
                    cores[i].widthMultiplier = width; halos[i].widthMultiplier = width * 1.75f;
                }
            }
            UpdateBolt();
        }

        /// <summary>
        /// Polled every Update before the shape is rebuilt, so the bolt tracks moving ends; a null
        /// delegate leaves that end fixed.
        /// </summary>
        public void Follow(Func<Vector3> source, Func<Vector3> target)
        {
            sourcePosition = source; targetPosition = target;
        }

        public void Cancel()
        {
            // The ended flag stops a second Destroy and halts Update in the frames before removal.
            if (ended) return;
            ended = true;
            UnityEngine.Object.Destroy(gameObject);
        }

        private void Update()
        {
            if (ended) return;
            age += Time.deltaTime;
            if (sourcePosition != null) from = sourcePosition();
            if (targetPosition != null) to = targetPosition();
            // The impact spawns at the latest target position.
            if (automaticImpact && age >= flight)
            {
                var impact = new GameObject("Storm impact").AddComponent<BehemothStormImpact>();
                impact.Begin(to, radius, cloud);
                Cancel();
            }
            else if (age > flight + 1f) Cancel();
            else UpdateBolt();
        }

        private void UpdateBolt()
        {
            // Builds a frame: axis along the bolt, side horizontal across it, falling back to
            // world right when the bolt is nearly vertical, and normal completing the set.
            Vector3 axis = (to - from).normalized;
            Vector3 side = Vector3.Cross(axis, Vector3.up).normalized;
            if (side.sqrMagnitude < 0.01f) side = Vector3.right;
            Vector3 normal = Vector3.Cross(side, axis).normalized;
            float distance = Vector3.Distance(from, to), reach = BehemothRules.StormReach(age, flight);
            // Jitter is 2.5% of the length, capped at 1.5.
            float buzz = Mathf.Min(1.5f, distance * 0.025f);
            // The pulse changes pulseRate times a second and reseeds the jitter and brightness; at
            // 30 per second, age 0.1 gives pulse 3 and factor 1.22 from DefaultPulses.
            int pulse = Mathf.FloorToInt(age * pulseRate);
            // The seed's low bit picks which way the arc bows.
            float swerve = (seed & 1u) == 0u ? 1 : -1;
            float intensity = intensityPulses[pulse % intensityPulses.Length];
            for (int i = 0; i < cores.Length; i++)
            {
                // On every pulse where pulse % 9 is 5, only the main bolt and first branch stay
                // visible, giving a flicker.
                bool visible = pulse % 9 != 5 || i < 2;
                cores[i].enabled = halos[i].enabled = visible;
                float rotation = BehemothRules.LightningHash(seed, i * 19 + 1 + pulse * 307) * Mathf.PI * 2f;
                for (int j = 0; j < cores[i].positionCount; j++)
                {
                    // u runs from 0 to reach, so the bolt grows out from the origin as StormReach
                    // eases to 1.
                    float u = j / (float)(cores[i].positionCount - 1) * reach;
                    float flareAmount = BehemothRules.StormFlare(u, distance, flare);
                    // The arc bows sideways and rises by 40% of the flare.
                    Vector3 value = Vector3.Lerp(from, to, u) + side * (flareAmount * swerve) + Vector3.up * (flareAmount * 0.4f);
                    // Branches splay further along a per-pulse angle, each later branch by more.
                    if (i > 0) value += (side * Mathf.Cos(rotation) + normal * Mathf.Sin(rotation)) * flareAmount * (0.35f + i * 0.12f);
                    // Interior points jitter by up to plus or minus buzz in the side-normal plane;
                    // end points stay fixed.
                    if (j > 0 && j < cores[i].positionCount - 1) value += (side * (BehemothRules.LightningHash(seed, pulse * 137 + i * 21 + j) - 0.5f)
                        + normal * (BehemothRules.LightningHash(seed, pulse * 233 + i * 23 + j) - 0.5f)) * buzz * 2f;
                    cores[i].SetPosition(j, value); halos[i].SetPosition(j, value);
                }
                // Core brightness is 1.5 times the pulse factor, so it can exceed 1.
                StormParticles.Tint(cores[i], new Color(intensity * 1.5f, intensity * 1.5f, intensity * 1.5f, 1f));
                // Halo alpha is 0.55 times the pulse factor, clamped to [0, 1].
                StormParticles.Tint(halos[i], new Color(0.9f, 0.73f, 1f, Mathf.Clamp01(intensity * 0.55f)));
            }
        }
    }

    /// <summary>
    /// Emits one burst of 64 particles and removes itself after 2.4 s.
    /// </summary>
    public sealed class BehemothStormImpact : MonoBehaviour
    {
        private float age;
        public void Begin(Vector3 point, float radius, Material cloud)
        {
            transform.position = point;
            // Everything scales with the radius; radius 10 gives speeds of 8 to 21 and sizes of 3
            // to 7.5.
            var particles = StormParticles.Create(transform, "Massive white red detonation", cloud, radius * 0.23f, 0.6f, 0f, true);
            var main = particles.main; main.startSpeed = new ParticleSystem.MinMaxCurve(radius * 0.8f, radius * 2.1f);
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.45f, 1.75f); main.startSize = new ParticleSystem.MinMaxCurve(radius * 0.3f, radius * 0.75f);
            particles.Emit(64);
        }
        private void Update() { age += Time.deltaTime; if (age > 2.4f) UnityEngine.Object.Destroy(gameObject); }
    }

    public static class StormParticles
    {
        /// <summary>
        /// Lines use world space, so SetPosition takes world coordinates whatever the parent.
        /// </summary>
        public static LineRenderer Line(Transform parent, Material material, float width, Color color)
        {
            var line = new GameObject("Storm lightning").AddComponent<LineRenderer>();
            line.transform.SetParent(parent, false); line.sharedMaterial = material;
            line.startWidth = line.endWidth = width; line.startColor = line.endColor = color;
            line.shadowCastingMode = ShadowCastingMode.Off; line.receiveShadows = false;
            line.useWorldSpace = true; line.numCapVertices = 2; return line;
        }

        /// <summary>
        /// Sets the colour under several property names so one call covers whichever the shader
        /// reads; the property block leaves the shared material untouched and replaces earlier
        /// overrides.
        /// </summary>
        public static void Tint(Renderer renderer, Color color)
        {
            var block = new MaterialPropertyBlock(); block.SetColor("_Color", color); block.SetColor("_TintColor", color);
            block.SetColor("_EmColor", color); block.SetColor("_EmissionColor", color); renderer.SetPropertyBlock(block);
        }

        public static ParticleSystem Create(Transform parent, string name, Material material, float size,
            float lifetime, float rate, bool burst)
        {
            // The object stays inactive while the system is configured, then is activated and
            // played at the end.
            GameObject go = new GameObject(name);
            go.SetActive(false);
            go.transform.SetParent(parent, false);
            var particles = go.AddComponent<ParticleSystem>();
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = particles.main;
            // Burst systems don't loop and rely on manual Emit calls; looping ones emit at rate.
            main.playOnAwake = false; main.loop = !burst; main.duration = 3f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = lifetime; main.startSize = size;
            main.startSpeed = burst ? 8f : 1.5f; main.maxParticles = 256;
            main.startColor = burst ? Color.white : new Color(1f, 0.6f, 0.7f, 0.85f);
            // AlwaysSimulate keeps particles moving while off screen.
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            var emission = particles.emission; emission.rateOverTime = rate;
            var shape = particles.shape; shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = 0.2f;
            var color = particles.colorOverLifetime; color.enabled = true;
            Gradient gradient = new Gradient();
            // Particles fade from white through red to near black, and alpha falls to 0.
            gradient.SetKeys(new[] {
                new GradientColorKey(Color.white, 0f),
                new GradientColorKey(new Color(1f, 0.05f, 0.1f), 0.55f),
                new GradientColorKey(new Color(0.17f, 0.1f, 0.15f), 1f) },
                new[] { new GradientAlphaKey(0.95f, 0f), new GradientAlphaKey(0.7f, 0.35f), new GradientAlphaKey(0f, 1f) });
            color.color = gradient;
            var size2 = particles.sizeOverLifetime; size2.enabled = true;
            // Particles grow from 25% to full size by 20% of their life and reach 170% at the end.
            size2.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.25f), new Keyframe(0.2f, 1f), new Keyframe(1f, 1.7f)));
            var renderer = particles.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material; renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.shadowCastingMode = ShadowCastingMode.Off; go.SetActive(true); particles.Play();
            return particles;
        }
    }
}
