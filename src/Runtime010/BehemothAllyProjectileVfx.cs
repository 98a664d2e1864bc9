/*
 * Builds and animates the visuals of one ally projectile, plus one-shot muzzle and impact bursts.
 * Begin attaches a shell mesh, a halo, a red dot, two world-space particle systems and a trail,
 * all sized from a per-kind scale. Tick is called each step with the projectile's velocity. It
 * turns the object along its travel, pulses the halo and, for three kinds, emits smoke and sparks
 * from a distance-based budget spread back along the last step. Release unparents both particle
 * systems so that particles already emitted outlive the projectile. Muzzle and Impact build
 * short-lived effects through the same System helper.
 */
using UnityEngine;

namespace NormeRix.Behemoth.Runtime010
{
    public sealed class BehemothAllyProjectileVfx : MonoBehaviour
    {
        private BehemothAllyKind kind;
        private MeshRenderer shell;
        private MeshRenderer halo;
        private MeshRenderer redDot;
        private ParticleSystem smoke;
        private ParticleSystem sparks;
        /// <summary>
        /// Fractional emission credit carried between Tick calls, so short steps still add up to
        /// whole puffs over time.
        /// </summary>
        private float budget;
        private float age;
        /// <summary>
        /// Per-kind size factor set in Begin; shell, halo, dot, trail width and particle sizes all
        /// multiply it.
        /// </summary>
        private float scale;
        /// <summary>
        /// Counts smoke puffs across all Tick calls; each value seeds a puff's direction and picks
        /// which puffs also emit a spark.
        /// </summary>
        private uint serial;

        internal void Begin(BehemothAllyKind type)
        {
            kind = type;
            // Artillery 1.25, Heavy 0.55, Megaron 0.8, Skirmisher 0.22, any other kind 0.35; e.g.
            // a Heavy shell is scaled to 0.2475 x 0.2475 x 0.825.
            scale = type == BehemothAllyKind.Artillery ? 1.25f
                : type == BehemothAllyKind.Heavy ? 0.55f
                : type == BehemothAllyKind.Megaron ? 0.8f : type == BehemothAllyKind.Skirmisher ? 0.22f : 0.35f;
            shell = BehemothFx.Shape(transform, new Color(5f, 5f, 5f));
            shell.transform.localScale = new Vector3(scale * 0.45f, scale * 0.45f, scale * 1.5f);
            // Megaron swaps in a shared mesh and resets the local scale to one, so the stretched
            // shell scale above does not apply to it.
            if (type == BehemothAllyKind.Megaron)
            {
                shell.GetComponent<MeshFilter>().sharedMesh = BehemothAIMegaronFx.Section;
                shell.transform.localScale = Vector3.one;
                BehemothFx.Tint(shell, new Color(3, 0.025f, 0.015f));
            }
            halo = BehemothFxSprites.Sprite(
                transform,
                "Bright white shell corona",
                BehemothFxSprites.CoreVeil,
                new Color(4, 4, 4, 0.7f));
            halo.transform.localScale = Vector3.one * scale * 3.5f;
            redDot = BehemothFx.Shape(transform, new Color(5, 0.01f, 0.015f));
            redDot.transform.localScale = Vector3.one * scale * 0.28f;
            redDot.transform.localPosition = Vector3.forward * scale * 0.8f;
            smoke = System(transform, BehemothFxSprites.Cloud);
            sparks = System(transform, BehemothFxSprites.Core);
            // Only Heavy and Artillery replace the smoke gradient; other kinds keep the white fade
            // set in System, which emitted start colors then multiply.
            if (type == BehemothAllyKind.Heavy || type == BehemothAllyKind.Artillery)
            {
                var color = smoke.colorOverLifetime;
                var gradient = new Gradient { colorKeys = new[]
                {
                    new GradientColorKey(new Color(1f, 150f / 255f, 150f / 255f), 0),
                    new GradientColorKey(new Color(1, .03f, .06f), 1)
                }, alphaKeys = new[] { new GradientAlphaKey(.65f, 0), new GradientAlphaKey(0, 1) } };
                color.color = new ParticleSystem.MinMaxGradient(gradient);
            }
            // Every call adds another TrailRenderer and another set of child renderers, so Begin
            // is meant to run once per instance.
            var trail = gameObject.AddComponent<TrailRenderer>();
            trail.sharedMaterial = BehemothFxSprites.CoreVeil;
            // Trail length in seconds: Megaron 1.15, Artillery 0.6, Heavy 0.2, otherwise 0.06.
            trail.time = type == BehemothAllyKind.Megaron ? 1.15f
                : type == BehemothAllyKind.Artillery ? 0.6f : type == BehemothAllyKind.Heavy ? 0.2f : 0.06f;
            trail.startWidth = scale;
            trail.endWidth = 0;
            trail.startColor = new Color(3, 2.5f, 2.5f, 0.5f);
            trail.endColor = new Color(1, .01f, .02f, 0);
        }

        /// <summary>
        /// The object is created inactive and the system cleared before setup, so nothing plays
        /// with default settings. Emission rate is zero and shape is off, so particles appear only
        /// through explicit Emit calls. World space keeps them where they were emitted as the
        /// parent moves.
        /// </summary>
        internal static ParticleSystem System(Transform parent, Material material)
        {
            var gameObject = new GameObject("Ally projectile particles");
            gameObject.SetActive(false);
            gameObject.transform.SetParent(parent, false);
            var system = gameObject.AddComponent<ParticleSystem>();
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = system.main;
            main.loop = true;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 768;
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            var emission = system.emission;
            emission.rateOverTime = 0f;
            var shape = system.shape;
            shape.enabled = false;
            var size = system.sizeOverLifetime;
            size.enabled = true;
            // Particle size grows linearly from 0.35 to 2 times its start size over its lifetime.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0, .35f, 1, 2f));
            var color = system.colorOverLifetime;
            color.enabled = true;
            color.color = new Gradient
            {
                colorKeys = new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                alphaKeys = new[] { new GradientAlphaKey(.7f, 0), new GradientAlphaKey(.6f, .15f), new GradientAlphaKey(0, 1) }
            };
            system.GetComponent<ParticleSystemRenderer>().sharedMaterial = material;
            gameObject.SetActive(true);
            system.Play();
            return system;
        }

        /// <summary>
        /// Expected to run after Begin and before Release, because it uses halo, smoke and sparks.
        /// </summary>
        internal void Tick(Vector3 velocity, float dt)
        {
            age += dt;
            // The small threshold keeps LookRotation from getting a near-zero vector when the
            // projectile is almost still.
            if (velocity.sqrMagnitude > 0.001f)
                transform.rotation = Quaternion.LookRotation(velocity);
            var camera = BehemothFx.ViewCamera;
            if (camera && halo) halo.transform.rotation = camera.transform.rotation;
            // The halo scale swings between 2.9 and 3.5 times scale, with age as the phase.
            if (halo) halo.transform.localScale = Vector3.one * scale * (3.2f + 0.3f * Mathf.Sin(age * 18));
            // Only Heavy, Artillery and Megaron leave smoke; other kinds stop after the halo
            // update.
            if (kind != BehemothAllyKind.Heavy && kind != BehemothAllyKind.Artillery
                && kind != BehemothAllyKind.Megaron)
                return;
            // Credit is distance times 4 for Artillery and 5 otherwise; e.g. a Heavy at speed 60
            // with dt 0.02 travels 1.2 units and gains 6 puffs.
            budget += velocity.magnitude * dt * (kind == BehemothAllyKind.Artillery ? 4 : 5);
            // At most 32 puffs per call; whatever is left, including credit above the cap, carries
            // over to later calls.
            int count = Mathf.Min(32, Mathf.FloorToInt(budget));
            budget -= count;
            for (int index = 0; index < count; index++)
            {
                uint seed = ++serial;
                // Spreads puffs back along this step's path at (i+0.5)/count; e.g. count 4 places
                // them 0.125, 0.375, 0.625 and 0.875 of a step behind.
                float fraction = (index + 0.5f) / Mathf.Max(1, count);
                var sample = transform.position - velocity * dt * fraction;
                var direction = BehemothCoreParticles.Direction(seed, 23);
                float life = kind == BehemothAllyKind.Artillery ? 1.6f : 0.42f;
                // Artillery uses a fixed size and lifetime; the others scale size with the shell
                // and live 0.42 s.
                float sizeValue = kind == BehemothAllyKind.Artillery ? 1.15f : scale * 0.8f;
                var c = kind == BehemothAllyKind.Artillery || kind == BehemothAllyKind.Heavy
                    ? new Color(3f, 3f, 3f, 0.65f) : new Color(3f, 2.8f, 2.8f, 0.52f);
                smoke.Emit(new ParticleSystem.EmitParams
                {
                    position = sample + direction * scale * 0.18f,
                    velocity = direction * 0.7f + Vector3.up * 0.6f, startColor = c,
                    startSize = sizeValue, startLifetime = life
                }, 1);
                // A spark goes out on every fifth serial, counted across calls and not per call.
                if (seed % 5 == 0)
                    sparks.Emit(new ParticleSystem.EmitParams { position = sample,
                        velocity = direction * 2, startColor = new Color(5, 4, 4, .8f),
                        startSize = scale * 0.1f, startLifetime = 0.2f }, 1);
            }
        }

        /// <summary>
        /// After this, smoke and sparks are null; the fire trail lingers 2 s and the sparks 0.4 s.
        /// </summary>
        internal void Release()
        {
            Detach(ref smoke, 2f);
            Detach(ref sparks, 0.4f);
        }

        /// <summary>
        /// Stops new emission but keeps live particles, unparents with world position kept, and
        /// destroys the object after life seconds. Nulling the ref makes a second call a no-op.
        /// </summary>
        private static void Detach(ref ParticleSystem particles, float life)
        {
            if (!particles) return;
            particles.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            particles.transform.SetParent(null, true);
            Destroy(particles.gameObject, life);
            particles = null;
        }

        /// <summary>
        /// Twelve puffs grow faster, larger and longer-lived by index; e.g. index 11 has speed 12.4
        /// plus jitter, size factor 0.74 and life 0.332 s. Size base is Artillery 1, Heavy 1.3,
        /// otherwise 0.65.
        /// </summary>
        internal static void Muzzle(Vector3 point, Vector3 direction, BehemothAllyKind kind, uint seed)
        {
            var effect = BehemothFx.New("Ally muzzle flash"); effect.transform.position = point;
            var cloud = System(effect.transform, BehemothFxSprites.Cloud);
            float size = kind == BehemothAllyKind.Artillery ? 1f : kind == BehemothAllyKind.Heavy ? 1.3f : 0.65f;
            for (int index = 0; index < 12; index++)
            {
                var offset = BehemothCoreParticles.Direction(seed, index);
                cloud.Emit(new ParticleSystem.EmitParams { position = point + direction * 0.3f,
                    velocity = direction * (8f + index * 0.4f) + offset * 2,
                    startColor = new Color(4, 3.7f, 3.5f, .6f), startSize = size * (0.3f + index * 0.04f),
                    startLifetime = 0.2f + index * 0.012f }, 1);
            }
            // Only stops further emission; the puffs already emitted play out until the 0.7 s
            // destroy.
            cloud.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            Destroy(effect, 0.7f);
        }

        internal static void Impact(Vector3 point, BehemothAllyKind kind, uint seed)
        {
            var effect = BehemothFx.New("Ally shell white fire and red sparks"); effect.transform.position = point;
            var fire = System(effect.transform, BehemothFxSprites.Cloud);
            // Blast radius is Artillery 5, Heavy 3, otherwise 1.6; both bursts take values from
            // it, e.g. 2.25 and 25 for Artillery.
            float radius = kind == BehemothAllyKind.Artillery ? 5f : kind == BehemothAllyKind.Heavy ? 3f : 1.6f;
            BehemothCoreParticles.Burst(fire, 34, point, radius * 0.45f, radius * 5f,
                new Color(4f, 1.1f, 0.6f, 0.7f), 0.65f, seed);
            fire.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            var lucent = System(effect.transform, BehemothFxSprites.Core);
            // The seed offset of 131 gives the bright burst a different direction pattern from the
            // fire burst at the same impact.
            BehemothCoreParticles.Burst(lucent, 26, point, 0.14f, radius * 7f,
                new Color(5f, 4f, 3f, 1f), 0.5f, seed + 131u);
            lucent.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            Destroy(effect, 1.1f);
        }
    }
}
