/*
 * Plays a one-shot core explosion at the position in a received message. Begin builds everything
 * up front: glowing spheres, line-renderer rings and rays, four particle systems, a point light
 * and a set of debris layers, plus the opening particle bursts. Update then advances one age clock
 * per frame, and each element follows its own fixed timeline against it: growing, fading, then
 * being disabled. Fire and cloud particles are emitted at fixed rates through fractional budgets,
 * and the debris flies under gravity. At 13 s the object destroys itself, and OnDestroy frees the
 * meshes and materials it created. Begin must run before the first Update, which emits into fire
 * and clouds without null checks.
 */
using System.Collections.Generic;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;

namespace NormeRix.Behemoth.Runtime010 {
    public sealed class BehemothCoreExplosionFx : MonoBehaviour {
        /// <summary>
        /// Kept from Begin so Update and EmitCloud can hash from the same Core value every frame.
        /// </summary>
        BehemothCoreMessage snapshot;
        /// <summary>
        /// The budgets hold fractional emission counts carried between frames, and height scales
        /// with the message Scale.
        /// </summary>
        float age, cloudBudget, stemBudget, height;
        MeshRenderer fireball, shockDome;
        LineRenderer ring;
        LineRenderer[] rays;
        LineRenderer[] pressureRings;
        ParticleSystem hot, clouds, shards, fire;
        Light flashLight;
        float fireBudget;
        bool secondSparkBurst;
        /// <summary>
        /// Meshes instanced by Sphere, destroyed in OnDestroy.
        /// </summary>
        readonly List<Mesh> ownedMeshes = new List<Mesh>();
        /// <summary>
        /// One property block reused for every Colorize call, so no allocation happens per frame.
        /// </summary>
        readonly MaterialPropertyBlock tint = new MaterialPropertyBlock();
        Transform debrisRoot;
        Transform[] debris;
        Vector3[] debrisVelocity;
        Material smokeMaterial, hullMaterial, glowMaterial;
        /// <summary>
        /// Shared by the fire loop and EmitCloud, so each particle gets a distinct hash index.
        /// </summary>
        int emitted;
        internal void Begin(BehemothCoreMessage message) {
            snapshot = message;
            height = 34.428566f * message.Scale;
            transform.position = message.Position;
            BehemothFx.Prepare();
            BehemothFxSprites.Ensure();
            fireball = Sphere("White-hot core fireball");
            shockDome = Sphere("Expanding 250 m pressure dome");
            ring = BehemothFx.Line(transform, 6f, new Color(2.8f, 1.8f, 2.4f), Color.white);
            // 97 points at steps of PI/48 span 0 to 2PI, so the last point lands back on the
            // first.
            ring.loop = true; ring.positionCount = 97;
            pressureRings = new LineRenderer[2];
            for (int i = 0; i < pressureRings.Length; i++) {
                pressureRings[i] = BehemothFx.Line(transform, 4f - i, Color.white, new Color(1f, .3f, .6f));
                // Widths are 4 and 3; both rings stay hidden until Update reaches their delay.
                pressureRings[i].loop = true; pressureRings[i].positionCount = 97; pressureRings[i].enabled = false;
            }
            rays = new LineRenderer[40];
            for (int i = 0; i < rays.Length; i++) {
                rays[i] = BehemothFx.Line(transform, 2.7f, Color.white, new Color(2f, .3f, .7f, .95f));
                rays[i].positionCount = 17;
            }
            // This material is created here, so it is destroyed in OnDestroy.
            smokeMaterial = BehemothFxMaterials.Create("Behemoth mushroom cloud", BehemothFxSprites.Cloud.mainTexture, 3040, false);
            hot = System("White pink detonation plasma", BehemothFxSprites.Cloud, 512, true);
            clouds = System("Rising 360 m core cloud", smokeMaterial, 768, false);
            shards = System("Core spark fragments", BehemothFxSprites.Core, 1024, true);
            fire = System("Bright rolling core fire", BehemothFxSprites.Cloud, 512, true);
            var fireColor = fire.colorOverLifetime;
            var fireGradient = new Gradient();
            // Colour values above 1 make the fire read as over-bright, fading from yellow-white to
            // deep red.
            fireGradient.SetKeys(new[] { new GradientColorKey(new Color(3, 2.5f, 1.5f), 0), new GradientColorKey(new Color(2.5f, .8f, .15f), .4f), new GradientColorKey(new Color(1f, .12f, .04f), 1) }, new[] { new GradientAlphaKey(.9f, 0), new GradientAlphaKey(.7f, .5f), new GradientAlphaKey(0, 1) });
            fireColor.color = fireGradient;
            var sparkRenderer = shards.GetComponent<ParticleSystemRenderer>();
            // Stretch mode draws the sparks as streaks along their velocity.
            sparkRenderer.renderMode = ParticleSystemRenderMode.Stretch;
            sparkRenderer.velocityScale = .05f;
            sparkRenderer.lengthScale = 2f;
            BehemothCoreParticles.Burst(hot, 220, message.Position, 26f, 150f, new Color(2.5f, 2.0f, .93f, .95f), 2.3f, message.Core);
            // The Core value is offset by 53 so this burst does not share arguments with the
            // plasma burst.
            BehemothCoreParticles.Burst(shards, 640, message.Position, 1.8f, 360f, new Color(2.5f, 1.4f, 1.9f), 4.5f, message.Core + 53);
            flashLight = gameObject.AddComponent<Light>();
            flashLight.type = LightType.Point; flashLight.range = 1000; flashLight.color = new Color(1f, .65f, .75f); flashLight.shadows = LightShadows.None;
            // Copies of the shared asset materials, so destroying them in OnDestroy leaves the
            // originals intact.
            hullMaterial = new Material(BehemothAssets.BodyMaterial); glowMaterial = new Material(BehemothAssets.GlowMaterial);
            debrisRoot = new GameObject("Exploded supplied bomb layers").transform; debrisRoot.SetParent(transform, false);
            debris = BehemothBombModel.Create(debrisRoot, height * .65f, hullMaterial, glowMaterial);
            debrisVelocity = new Vector3[debris.Length];
            // Debris is forced upward by taking abs(y) plus .45, and speed rises by 6 per layer:
            // layer 0 gets 25, layer 3 gets 43.
            for (int i = 0; i < debris.Length; i++) { Vector3 direction = BehemothCoreParticles.Direction(message.Core, i + 400); direction.y = Mathf.Abs(direction.y) + .45f; debrisVelocity[i] = direction.normalized * (25 + i * 6); }
        }
        /// <summary>
        /// Builds an unlit sphere with no collider and its own white-vertex-coloured mesh copy,
        /// tracked for cleanup.
        /// </summary>
        MeshRenderer Sphere(string name) {
            GameObject sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            sphere.name = name; sphere.transform.SetParent(transform, false);
            // Destroy takes effect only at frame end, so the collider is disabled first to keep it
            // out of physics now.
            Collider col = sphere.GetComponent<Collider>(); if (col) { col.enabled = false; Destroy(col); }
            var filter = sphere.GetComponent<MeshFilter>(); var mesh = Instantiate(filter.sharedMesh);
            var colors = new Color[mesh.vertexCount]; for (int i = 0; i < colors.Length; i++) colors[i] = Color.white; mesh.colors = colors;
            filter.sharedMesh = mesh; ownedMeshes.Add(mesh);
            var renderer = sphere.GetComponent<MeshRenderer>(); renderer.sharedMaterial = BehemothFx.Glow;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
            return renderer;
        }
        /// <summary>
        /// Builds a world-space particle system that never emits by itself; particles come only
        /// from Emit and Burst calls.
        /// </summary>
        ParticleSystem System(string name, Material material, int capacity, bool bright) {
            // Created inactive so playOnAwake and loop are set before the component ever wakes.
            GameObject go = new GameObject(name); go.SetActive(false); go.transform.SetParent(transform, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>(); ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main; main.playOnAwake = false; main.loop = false; main.simulationSpace = ParticleSystemSimulationSpace.World; main.maxParticles = capacity; main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            var emission = ps.emission; emission.enabled = false;
            var rend = ps.GetComponent<ParticleSystemRenderer>(); rend.sharedMaterial = material; rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; rend.receiveShadows = false;
            // Bright systems grow from .6 to 1.8 of start size over their life, smoke from .5 to
            // 2.1.
            var size = ps.sizeOverLifetime; size.enabled = true; size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0, bright ? .6f : .5f, 1, bright ? 1.8f : 2.1f));
            var color = ps.colorOverLifetime; color.enabled = true;
            var gradient = new Gradient();
            gradient.SetKeys(bright ? new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(new Color(1f, .16f, .35f), .5f), new GradientColorKey(new Color(.4f, .04f, .14f), 1) } :
                new[] { new GradientColorKey(new Color(.75f, .6f, .65f), 0), new GradientColorKey(new Color(.20f, .13f, .20f), .4f), new GradientColorKey(new Color(.10f, .08f, .12f), 1) },
                new[] { new GradientAlphaKey(bright ? .9f : .5f, 0), new GradientAlphaKey(bright ? .6f : .35f, .4f), new GradientAlphaKey(0, 1) });
            color.color = gradient;
            go.SetActive(true); ps.Play();
            return ps;
        }
        /// <summary>
        /// Writes the colour under three property names so whichever one the shader reads gets the
        /// tint.
        /// </summary>
        void Colorize(Renderer renderer, Color color) {
            if (!renderer) return;
            tint.SetColor("_Color", color); tint.SetColor("_TintColor", color); tint.SetColor("_EmColor", color);
            renderer.SetPropertyBlock(tint);
        }
        void Update() {
            age += Time.deltaTime;
            // Expansion runs over .85 s and eases out: at p = .5 the radius is 250 * .75 = 187.5.
            float p = Mathf.Clamp01(age / .85f);
            float radius = 250f * (1 - Mathf.Pow(1 - p, 2));
            // The fireball grows from 12 to 350 in .6 s, its alpha reaches zero at 1 s, and it is
            // switched off after 1.05 s.
            if (fireball) { fireball.transform.localScale = Vector3.one * Mathf.Lerp(12, 350, Mathf.Clamp01(age / .6f)); Colorize(fireball, new Color(3, 2.4f, 2.8f, Mathf.Clamp01(1f - age / 1f) * .98f)); if (age > 1.05f) fireball.enabled = false; }
            // Scale is a diameter, hence radius * 2; alpha peaks at .17 and fades out over 1.5 s.
            if (shockDome) { shockDome.transform.localScale = Vector3.one * radius * 2f; Colorize(shockDome, new Color(2.8f, .9f, 1.7f, Mathf.Clamp01(1f - age / 1.5f) * .17f)); if (age > 1.6f) shockDome.enabled = false; }
            if (ring) {
                ring.endColor = ring.startColor = new Color(2.8f, 1.7f, 2.3f, Mathf.Clamp01(1f - age / 1.6f));
                // The ring sits half the height below the centre, at the current blast radius.
                for (int i = 0; i < 97; i++) { float a = i * Mathf.PI / 48f; ring.SetPosition(i, transform.position + new Vector3(Mathf.Cos(a) * radius, -height * .5f + .5f, Mathf.Sin(a) * radius)); }
                if (age > 1.7f) ring.enabled = false;
            }
            if (pressureRings != null)
                for (int r = 0; r < pressureRings.Length; r++) {
                    // Ring r starts (r + 1) * .18 s late, at .18 s and .36 s, and shows for 1.7 s.
                    float ra = age - (r + 1) * .18f; LineRenderer line = pressureRings[r]; line.enabled = ra >= 0 && ra < 1.7f; if (!line.enabled) continue;
                    // Each ring uses the same ease-out curve but reaches the full 250 at ra = 1.1.
                    float rr = 250f * (1f - Mathf.Pow(1f - Mathf.Clamp01(ra / 1.1f), 2f));
                    line.endColor = line.startColor = new Color(2.5f, 1.3f, 1.8f, Mathf.Clamp01(1f - ra / 1.7f) * .85f);
                    // Each later ring sits 4 units higher.
                    for (int w = 0; w < 97; w++) { float a = w * Mathf.PI / 48f; line.SetPosition(w, transform.position + new Vector3(Mathf.Cos(a) * rr, -height * .5f + 2 + r * 4, Mathf.Sin(a) * rr)); }
                }
            // The light decays exponentially: at .2 s the intensity is 80 / e, about 29.4.
            if (flashLight) { flashLight.intensity = 80f * Mathf.Exp(-age * 5f); if (age > 1.8f) flashLight.enabled = false; }
            if (rays != null)
                for (int i = 0; i < rays.Length; i++) {
                    if (age > 1.25f) { rays[i].enabled = false; continue; }
                    float a = i * Mathf.PI * 2 / rays.Length;
                    Vector3 dir = new Vector3(Mathf.Cos(a), .15f + BehemothRules.LightningHash(snapshot.Core, i) * .4f, Mathf.Sin(a));
                    // The jitter seed steps 25 times a second. Sin(q * PI) is zero at q = 0 and q
                    // = 1, so each ray stays pinned at the centre and at its tip.
                    for (int j = 0; j < 17; j++) { float q = j / 16f; Vector3 jitter = BehemothCoreParticles.Direction(snapshot.Core + (uint)(age * 25), i * 17 + j) * 8f * Mathf.Sin(q * Mathf.PI); rays[i].SetPosition(j, transform.position + dir * radius * q + jitter); }
                    rays[i].endColor = rays[i].startColor = new Color(3f, 2.0f, 2.8f, Mathf.Clamp01(1f - age / 1.25f));
                }
            // The flag makes the second spark burst fire once, on the first frame at or after .3
            // s.
            if (!secondSparkBurst && age >= .3f) {
                secondSparkBurst = true;
                BehemothCoreParticles.Burst(shards, 256, transform.position, 1.3f, 260f, new Color(3, 2.6f, 1.5f), 3.4f, snapshot.Core + 99);
            }
            if (age < 2.6f) {
                // Accumulates 100 emissions per second. A .016 s frame adds 1.6, emits one
                // particle and carries .6 over.
                fireBudget += Time.deltaTime * 100f;
                while (fireBudget >= 1f) {
                    fireBudget -= 1f; int i = emitted++;
                    // Spread grows from a 25 base to 150 by 1.8 s, scaled by the square root of a
                    // per-particle hash.
                    float angle = BehemothRules.LightningHash(snapshot.Core, i + 7000) * Mathf.PI * 2; float spread = (25f + Mathf.Clamp01(age / 1.8f) * 125f) * Mathf.Sqrt(BehemothRules.LightningHash(snapshot.Core, i + 9000));
                    fire.Emit(new ParticleSystem.EmitParams { position = transform.position + new Vector3(Mathf.Cos(angle) * spread, 8 + age * 16f, Mathf.Sin(angle) * spread), velocity = new Vector3(Mathf.Cos(angle) * 18f, 24f, Mathf.Sin(angle) * 18f), startSize = 20f + age * 12f, startLifetime = 2.4f, startColor = Color.white, rotation = angle }, 1);
                }
            }
            if (age > .15f && age < 2.7f) {
                // Cap puffs are emitted at 115 per second and stem puffs at 50 per second, only
                // between .15 s and 2.7 s.
                cloudBudget += Time.deltaTime * 115f; stemBudget += Time.deltaTime * 50f;
                while (cloudBudget >= 1f) { cloudBudget--; EmitCloud(false); }
                while (stemBudget >= 1f) { stemBudget--; EmitCloud(true); }
            }
            if (debris != null) for (int i = 0; i < debris.Length; i++) if (debris[i]) {
                    // Gravity of 12 units per second squared bends the debris paths downward.
                    debrisVelocity[i] += Vector3.down * 12f * Time.deltaTime;
                    debris[i].position += debrisVelocity[i] * Time.deltaTime;
                    debris[i].Rotate(new Vector3(55 + i * 9, 35 - i * 4, 19) * Time.deltaTime, Space.Self);
                    // Debris is hidden after 3.5 s but not destroyed; it goes with this object
                    // later.
                    if (age > 3.5f) debris[i].gameObject.SetActive(false);
                }
            // Destroying the object triggers OnDestroy, which frees the owned assets.
            if (age > 13f) Destroy(gameObject);
        }
        /// <summary>
        /// Places one smoke puff. Both the stem and the cap rise toward 360 along a Smooth curve
        /// over 2.3 s.
        /// </summary>
        void EmitCloud(bool stem) {
            int i = emitted++;
            float p = Mathf.Clamp01(age / 2.3f);
            float rise = 360f * BehemothRules.Smooth(p);
            float angle = BehemothRules.LightningHash(snapshot.Core, i + 31) * Mathf.PI * 2;
            float radial = BehemothRules.LightningHash(snapshot.Core, i + 1000);
            // Stem puffs keep a fixed radius of 22; the cap radius widens with the rise up to 210,
            // scaled by the square root of the hash.
            float radius = stem ? 22f : 210f * BehemothRules.Smooth(p) * Mathf.Sqrt(radial);
            // Stem puffs are spread up the column by radial * rise, while cap puffs sit at the
            // rise height offset by (radial - .5) * 22.
            Vector3 position = transform.position + new Vector3(Mathf.Cos(angle) * radius, stem ? rise * radial : rise + (radial - .5f) * 22f, Mathf.Sin(angle) * radius);
            // Stem puffs drift mainly upward at 18; cap puffs spread outward at 10.
            Vector3 velocity = new Vector3(Mathf.Cos(angle) * (stem ? 2 : 10), stem ? 18 : 6, Mathf.Sin(angle) * (stem ? 2 : 10));
            clouds.Emit(new ParticleSystem.EmitParams { position = position, velocity = velocity, startSize = stem ? 24 : 42, startLifetime = 8f + radial * 3f, startColor = new Color(1, 1, 1, 1), rotation = radial * Mathf.PI * 2 }, 1);
        }
        /// <summary>
        /// Frees only the meshes and materials this component instantiated, skipping any that are
        /// already gone.
        /// </summary>
        void OnDestroy() { foreach (var mesh in ownedMeshes) if (mesh) Destroy(mesh); if (smokeMaterial) Destroy(smokeMaterial); if (hullMaterial) Destroy(hullMaterial); if (glowMaterial) Destroy(glowMaterial); }
    }
}
