/*
 * Plays a short burst of lingering smoke at a cannon muzzle. Begin builds and starts a world-space
 * particle system on a child object; Update keeps the emitter on the anchor while it emits for
 * 0.55 s, then stops emission and destroys everything once the last particles can have faded.
 */
using UnityEngine;

namespace NormeRix.Behemoth.Runtime010;
public sealed class BehemothMuzzleSmokeFx : MonoBehaviour
{
    private Transform anchor;
    private ParticleSystem particles;
    private float age;
    internal void Begin(Vector3 point, Vector3 direction, float width, Transform follow)
    {
        transform.SetPositionAndRotation(point, Quaternion.LookRotation(direction));
        anchor = follow;
        GameObject child = new("Lingering cannon muzzle smoke");
        // Kept inactive while the modules are configured so the system cannot start with default
        // settings.
        child.SetActive(false);
        child.transform.SetParent(transform, false);
        particles = child.AddComponent<ParticleSystem>();
        particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ParticleSystem.MainModule main = particles.main;
        main.playOnAwake = false; main.loop = false; main.duration = .55f;
        // World space keeps released puffs behind as the anchor keeps moving.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        // Size scales with width: for width 2, puffs start between 0.8 and 1.8.
        main.startLifetime = new(1.4f, 2.6f); main.startSize = new(width * .4f, width * .9f);
        main.startSpeed = new(3, 7); main.startRotation = new(0f, Mathf.PI * 2f);
        main.maxParticles = 160;
        main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
        ParticleSystem.EmissionModule emission = particles.emission;
        // 100 per second over the 0.55 s duration gives about 55 particles, well under the 160
        // cap.
        emission.rateOverTime = 100f;
        ParticleSystem.ShapeModule shape = particles.shape;
        shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 16f; shape.radius = width * .3f;
        ParticleSystem.VelocityOverLifetimeModule velocity = particles.velocityOverLifetime;
        velocity.enabled = true; velocity.space = ParticleSystemSimulationSpace.World;
        // Only a gentle upward drift of 0.6 to 1.4 is added on top of the cone speed.
        velocity.x = new(0, 0); velocity.y = new(.6f, 1.4f); velocity.z = new(0, 0);
        ParticleSystem.SizeOverLifetimeModule size = particles.sizeOverLifetime;
        // The size multiplier grows from 0.55 to 2.4 over a particle's life, so the smoke swells
        // as it fades.
        size.enabled = true; size.size = new(1, new AnimationCurve(new Keyframe(0, .55f), new Keyframe(.25f, 1.4f), new Keyframe(1, 2.4f)));
        ParticleSystem.ColorOverLifetimeModule color = particles.colorOverLifetime;
        color.enabled = true;
        Gradient g = new();
        g.SetKeys(new GradientColorKey[] { new(new Color(.9f, .86f, .88f), 0), new(new Color(.38f, .34f, .38f), .4f), new(new Color(.2f, .19f, .22f), 1) },
            new GradientAlphaKey[] { new(.55f, 0), new(.4f, .35f), new(0, 1) });
        color.color = g;
        ParticleSystemRenderer renderer = particles.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = BehemothFxSprites.Smoke;
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        child.SetActive(true);
        particles.Play();
    }
    private void Update()
    {
        age += Time.deltaTime;
        // The emitter follows the anchor only while emitting; if the anchor is destroyed the smoke
        // stays where it was.
        if (anchor && age < .55f) transform.SetPositionAndRotation(anchor.position, anchor.rotation);
        if (age >= .55f && particles.isEmitting) particles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        // 0.55 s of emission plus the 2.6 s longest lifetime is 3.15 s, so 3.3 s lets every
        // particle finish first.
        if (age > 3.3f) Destroy(gameObject);
    }
}
