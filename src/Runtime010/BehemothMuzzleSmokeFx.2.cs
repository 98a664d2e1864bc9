/*
 * Builds a one-shot smoke plume in code on a child object and times its life from Update. For the
 * first 0.55 seconds the object tracks the follow transform and the cone emits. After that,
 * emission stops and the world-space particles drift upward and grow where they are. The object
 * destroys itself at 3.3 seconds, after the last particle (emitted by 0.55, living at most 2.6)
 * has expired.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace NormeRix.Behemoth.Runtime010;

/// <summary>Muzzle smoke that follows the cannon briefly, then drifts and broadens on its own.</summary>
[DisallowMultipleComponent]
public sealed class BehemothMuzzleSmokeFx : MonoBehaviour
{
    Transform anchor;
    ParticleSystem particles;
    float age;

    internal void Begin(Vector3 point, Vector3 direction, float width, Transform follow)
    {
        transform.SetPositionAndRotation(point, Quaternion.LookRotation(direction));
        anchor = follow;
        GameObject root = new("Lingering cannon muzzle smoke");
        // The child is kept inactive while its modules are configured and is switched on only just
        // before Play.
        root.SetActive(false);
        root.transform.SetParent(transform, false);
        particles = root.AddComponent<ParticleSystem>();
        particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ParticleSystem.MainModule main = particles.main;
        main.playOnAwake = false;
        main.loop = false;
        main.duration = 0.55f;
        // World space leaves emitted particles where they were born while the emitter keeps moving
        // with the anchor.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = new ParticleSystem.MinMaxCurve(1.4f, 2.6f);
        // Sizes scale with width: for width 2, start sizes run 0.8 to 1.8 and the cone radius
        // below is 0.6.
        main.startSize = new ParticleSystem.MinMaxCurve(width * 0.4f, width * 0.9f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(3.0f, 7.0f);
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.maxParticles = 160;
        main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
        ParticleSystem.EmissionModule emission = particles.emission;
        emission.rateOverTime = 100f;
        ParticleSystem.ShapeModule shape = particles.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 16f;
        shape.radius = width * 0.3f;
        ParticleSystem.VelocityOverLifetimeModule velocity = particles.velocityOverLifetime;
        velocity.enabled = true;
        velocity.space = ParticleSystemSimulationSpace.World;
        velocity.x = new ParticleSystem.MinMaxCurve(0f, 0f);
        // Only the vertical axis varies, adding 0.6 to 1.4 units per second of upward world drift
        // on top of the cone's start speed.
        velocity.y = new ParticleSystem.MinMaxCurve(0.6f, 1.4f);
        velocity.z = new ParticleSystem.MinMaxCurve(0f, 0f);
        ParticleSystem.SizeOverLifetimeModule sizeOver = particles.sizeOverLifetime;
        sizeOver.enabled = true;
        // The size multiplier goes from 0.55 at birth to 1.4 a quarter through life and 2.4 at
        // death, so puffs broaden as they fade.
        sizeOver.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.55f), new Keyframe(0.25f, 1.4f), new Keyframe(1f, 2.4f)));
        ParticleSystem.ColorOverLifetimeModule colorOver = particles.colorOverLifetime;
        colorOver.enabled = true;
        Gradient gradient = new();
        gradient.SetKeys(
            new[] { new GradientColorKey(new Color(0.9f, 0.86f, 0.88f), 0f), new GradientColorKey(new Color(0.38f, 0.34f, 0.38f), 0.4f), new GradientColorKey(new Color(0.2f, 0.19f, 0.22f), 1f) },
            new[] { new GradientAlphaKey(0.55f, 0f), new GradientAlphaKey(0.4f, 0.35f), new GradientAlphaKey(0f, 1f) });
        colorOver.color = gradient;
        ParticleSystemRenderer renderer = particles.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = BehemothFxSprites.Smoke;
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        root.SetActive(true);
        particles.Play();
    }

    void Update()
    {
        age += Time.deltaTime;
        // Following stops once the anchor is destroyed or 0.55 seconds pass; the smoke then keeps
        // its last pose.
        if (anchor && age < 0.55f) transform.SetPositionAndRotation(anchor.position, anchor.rotation);
        // StopEmitting lets live particles finish their lifetime, unlike the clear at setup; the
        // isEmitting check makes this run once.
        if (age >= 0.55f && particles.isEmitting) particles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        if (age > 3.3f) Destroy(gameObject);
    }
}
