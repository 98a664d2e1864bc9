/*
 * Builds and animates the visuals for an ally projectile and the one-shot muzzle and impact bursts
 * around it. Begin must run before Tick: it attaches a glowing shell, a camera-facing corona, a
 * red nose dot, two world-space particle systems and a trail, all sized by a per-kind scale. Tick
 * is called with the projectile's velocity and step time; it points the shell along the flight
 * path, pulses the corona, and for Heavy and Artillery lays smoke and sparks along the distance
 * covered. Release unparents the particle systems so their particles outlive the projectile.
 * Muzzle and Impact each build their own root object, which is destroyed after a fixed time, and
 * all of these use System to create the particle systems.
 */
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using System;
using UnityEngine;

namespace NormeRix.Behemoth.Runtime010;

public sealed class BehemothAllyProjectileVfx : MonoBehaviour
{
    BehemothAllyKind kind;
    MeshRenderer shell, halo, redDot;
    ParticleSystem smoke, sparks;
    float budget, age, scale;
    uint serial;

    internal void Begin(BehemothAllyKind type)
    {
        kind = type;
        // Per-kind size factor that every later size reads: Heavy .55, Artillery 1.25, Skirmisher
        // .22, any other kind .35.
        scale = type == BehemothAllyKind.Heavy ? .55f : type == BehemothAllyKind.Artillery ? 1.25f : type == BehemothAllyKind.Skirmisher ? .22f : .35f;
        shell = BehemothFx.Shape(transform, new Color(5, 5, 5));
        // Stretched along local z, the axis Tick turns toward the velocity: for Artillery this is
        // 0.5625 by 0.5625 by 1.875.
        shell.transform.localScale = new(scale * .45f, scale * .45f, scale * 1.5f);
        halo = BehemothFxSprites.Sprite(transform, "Bright white shell corona", BehemothFxSprites.CoreVeil, new(4, 4, 4, 0.7f));
        halo.transform.localScale = Vector3.one * scale * 3.5f;
        redDot = BehemothFx.Shape(transform, new Color(5, .01f, .015f));
        redDot.transform.localScale = Vector3.one * scale * .28f;
        // Placed ahead along local forward, so the dot sits at the nose once Tick aligns forward
        // with the flight path.
        redDot.transform.localPosition = Vector3.forward * scale * .8f;
        smoke = System(transform, BehemothFxSprites.Cloud);
        sparks = System(transform, BehemothFxSprites.Core);
        // Heavy and Artillery smoke tints from pale red to deep red and fades from .65 alpha to
        // nothing, replacing the white gradient that System set up.
        if (type == BehemothAllyKind.Heavy || type == BehemothAllyKind.Artillery)
        {
            var color = smoke.colorOverLifetime;
            Gradient gradient = new();
            gradient.SetKeys(new[] { new GradientColorKey(new(1, .5882353f, .5882353f), 0), new(new(1, .03f, .06f), 1) }, new[] { new GradientAlphaKey(.65f, 0), new(0, 1) });
            color.color = gradient;
        }
        var line = gameObject.AddComponent<TrailRenderer>();
        line.sharedMaterial = BehemothFxSprites.CoreVeil;
        // Trail length in seconds: .6 for Artillery, .2 for Heavy and .06 for the rest.
        line.time = type == BehemothAllyKind.Artillery ? .6f : type == BehemothAllyKind.Heavy ? .2f : .06f;
        line.startWidth = scale;
        line.endWidth = 0;
        line.startColor = new(3, 2.5f, 2.5f, 0.5f);
        line.endColor = new(1, .01f, .02f, 0);
    }

    /// <summary>
    /// Returns a looping world-space system with zero emission rate, so it shows only what callers
    /// add through Emit. The object stays inactive and the system is stopped and cleared while the
    /// modules are set, then it is activated and played. World space keeps emitted particles where
    /// they were spawned while the parent moves, and AlwaysSimulate keeps them ageing when off
    /// screen.
    /// </summary>
    internal static ParticleSystem System(Transform parent, Material material)
    {
        var gameObject = new GameObject("Ally projectile particles");
        gameObject.SetActive(false);
        gameObject.transform.SetParent(parent, false);
        var value = gameObject.AddComponent<ParticleSystem>();
        value.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = value.main;
        main.loop = true;
        main.playOnAwake = false;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 768;
        main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
        var emission = value.emission;
        emission.rateOverTime = 0;
        var shape = value.shape;
        shape.enabled = false;
        var size = value.sizeOverLifetime;
        size.enabled = true;
        // Particles grow from .35 to 2 times their start size over their lifetime.
        size.size = new(1, AnimationCurve.Linear(0, .35f, 1, 2));
        var color = value.colorOverLifetime;
        color.enabled = true;
        Gradient gradient = new();
        gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0), new(Color.white, 1) },
            new[] { new GradientAlphaKey(.7f, 0), new(.6f, .15f), new(0, 1) });
        color.color = gradient;
        value.GetComponent<ParticleSystemRenderer>().sharedMaterial = material;
        gameObject.SetActive(true);
        value.Play();
        return value;
    }

    internal void Tick(Vector3 velocity, float dt)
    {
        age += dt;
        if (velocity.sqrMagnitude > .001f) transform.rotation = Quaternion.LookRotation(velocity);
        var camera = BehemothFx.ViewCamera;
        if (camera && halo) halo.transform.rotation = camera.transform.rotation;
        if (halo) halo.transform.localScale = Vector3.one * scale * (3.2f + .3f * Mathf.Sin(age * 18));
        if (kind != BehemothAllyKind.Heavy && kind != BehemothAllyKind.Artillery) return;
        // Accumulates a fractional particle count from distance flown: 5 per unit for Heavy and 4
        // for Artillery. At speed 60 with dt .02, Heavy adds 6.
        budget += velocity.magnitude * dt * (kind == BehemothAllyKind.Artillery ? 4 : 5);
        // At most 32 particles per call; the whole part is taken from the budget and the rest
        // carries over to the next call.
        int count = Mathf.Min(32, Mathf.FloorToInt(budget));
        budget -= count;
        for (int index = 0; index < count; ++index)
        {
            uint seed = ++serial;
            // Spreads the particles evenly back along this step's path. With count 4, alpha is
            // .125, .375, .625 and .875 of the step behind the current position, so fast shells
            // leave an unbroken smoke line.
            float alpha = (index + .5f) / Mathf.Max(1, count);
            Vector3 point = transform.position - velocity * dt * alpha;
            Vector3 direction = BehemothCoreParticles.Direction(seed, 23);
            smoke.Emit(new() { position = point + direction * scale * .18f, velocity = direction * .7f + Vector3.up * .6f,
                startColor = kind == BehemothAllyKind.Artillery || kind == BehemothAllyKind.Heavy ? new Color(3, 3, 3, .65f) : new(3, 2.8f, 2.8f, .52f),
                startSize = kind == BehemothAllyKind.Artillery ? 1.15f : scale * .8f,
                startLifetime = kind == BehemothAllyKind.Artillery ? 1.6f : .42f }, 1);
            // The serial keeps rising across calls, so every fifth smoke particle also gets a
            // spark.
            if (seed % 5 == 0) sparks.Emit(new() { position = point, velocity = direction * 2,
                startColor = new Color(5, 4, 4, .8f), startSize = scale * .1f, startLifetime = .2f }, 1);
        }
    }

    internal void Release()
    {
        // Smoke is given 2 seconds to fade and sparks .4 seconds, matching their longest start
        // lifetimes of 1.6 and .2.
        Detach(ref smoke, 2);
        Detach(ref sparks, .4f);
    }

    /// <summary>
    /// Stops new emission but lets live particles finish. It unparents the system while keeping its
    /// world position, so destroying the projectile does not take the system with it. The field is
    /// cleared through ref, so a second call does nothing.
    /// </summary>
    static void Detach(ref ParticleSystem particle, float life)
    {
        if (!particle) return;
        particle.Stop(false, ParticleSystemStopBehavior.StopEmitting);
        particle.transform.SetParent(null, true);
        UnityEngine.Object.Destroy(particle.gameObject, life);
        particle = null;
    }

    internal static void Muzzle(Vector3 point, Vector3 direction, BehemothAllyKind kind, uint seed)
    {
        var root = BehemothFx.New("Ally muzzle flash");
        root.transform.position = point;
        var particle = System(root.transform, BehemothFxSprites.Cloud);
        // Flash size factor: Heavy 1.3, Artillery 1, others .65.
        float scale = kind == BehemothAllyKind.Heavy ? 1.3f : kind == BehemothAllyKind.Artillery ? 1 : .65f;
        // Twelve particles that grow with the index: speed along the barrel goes from 8 to 12.4,
        // size factor from .3 to .74, and life from .2 to .332 seconds. Each gets a per-index
        // sideways push from the seed.
        for (int index = 0; index < 12; ++index)
        {
            var side = BehemothCoreParticles.Direction(seed, index);
            particle.Emit(new ParticleSystem.EmitParams { position = point + direction * .3f,
                velocity = direction * (8 + index * .4f) + side * 2, startColor = new Color(4, 3.7f, 3.5f, .6f),
                startSize = scale * (.3f + index * .04f), startLifetime = .2f + index * .012f }, 1);
        }
        // Stopping emission keeps the particles already emitted. The root lives .7 seconds, which
        // outlasts the longest particle.
        particle.Stop(false, ParticleSystemStopBehavior.StopEmitting);
        UnityEngine.Object.Destroy(root, .7f);
    }

    internal static void Impact(Vector3 point, BehemothAllyKind kind, uint seed)
    {
        var root = BehemothFx.New("Ally shell white fire and red sparks");
        root.transform.position = point;
        var white = System(root.transform, BehemothFxSprites.Cloud);
        // Burst size factor: Artillery 5, Heavy 3, others 1.6.
        float scale = kind == BehemothAllyKind.Artillery ? 5 : kind == BehemothAllyKind.Heavy ? 3 : 1.6f;
        BehemothCoreParticles.Burst(white, 34, point, scale * .45f, scale * 5, new(4, 1.1f, .6f, .7f), .65f, seed);
        white.Stop(false, ParticleSystemStopBehavior.StopEmitting);
        var red = System(root.transform, BehemothFxSprites.Core);
        // The seed is offset so the red burst does not reuse the white burst's seed.
        BehemothCoreParticles.Burst(red, 26, point, .14f, scale * 7, new(5, 4, 3, 1), .5f, seed + 131);
        red.Stop(false, ParticleSystemStopBehavior.StopEmitting);
        // The root and both systems are destroyed after 1.1 seconds.
        UnityEngine.Object.Destroy(root, 1.1f);
    }
}
