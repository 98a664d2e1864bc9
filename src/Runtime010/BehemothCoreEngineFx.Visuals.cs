/*
 * Builds and animates a charging engine effect. Each late update reads the countdown age, turns it
 * into a 0–1 charge and a pulse, and drives the spheres' size and colour, the light, the smoke
 * rate, spark bursts, lightning arcs and spinning rings from them. ResolveSocket is called first,
 * so SourcePoint and the arc targets use the current modelOrigin and hullRotation. OnDestroy frees
 * the mesh copy and the smoke material created here and in Begin.
 */
using RoR2;
using RoR2.Networking;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Rendering;

namespace NormeRix.Behemoth.Runtime010
{
    public sealed partial class BehemothCoreEngineFx
    {

        private Vector3 SourcePoint(Vector3 point)
        {
            // Lifts the model-space point by SourceDepthOffset, scales it by snapshot.Scale,
            // rotates it by hullRotation, then offsets it by modelOrigin. It needs ResolveSocket
            // to have set both fields.
            return modelOrigin + hullRotation
                * ((point + Vector3.up * SourceDepthOffset) * snapshot.Scale);
        }


        private MeshRenderer Sphere(string name)
        {
            var sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            sphere.name = name;
            sphere.transform.SetParent(transform, false);
            var collider = sphere.GetComponent<Collider>();
            if (collider)
            {
                // Destroy is deferred to the end of the frame, so disabling first takes the
                // collider out of physics at once.
                collider.enabled = false;
                Destroy(collider);
            }
            var filter = sphere.GetComponent<MeshFilter>();
            if (!sphereMesh)
            {
                // The first call copies the primitive mesh and writes white vertex colours into
                // the copy, leaving the built-in mesh untouched. Later calls reuse the copy, so
                // core and halo share this one mesh.
                sphereMesh = Instantiate(filter.sharedMesh);
                var white = new Color[sphereMesh.vertexCount];
                for (var i = 0; i < white.Length; i++)
                    white[i] = Color.white;
                sphereMesh.colors = white;
            }
            filter.sharedMesh = sphereMesh;
            var renderer = sphere.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = BehemothFx.Glow;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return renderer;
        }

        private void Colorize(Renderer renderer, Color color)
        {
            // One shared property block is filled and applied per renderer. All three colour names
            // are set, so whichever one the material reads gets the colour.
            tint.SetColor("_Color", color);
            tint.SetColor("_TintColor", color);
            tint.SetColor("_EmColor", color);
            renderer.SetPropertyBlock(tint);
        }

        private void LateUpdate()
        {
            // Nothing runs until Begin has created these objects, or after any of them is
            // destroyed.
            if (!countdown || !core || !halo)
            {
                return;
            }
            ResolveSocket();
            var age = countdown.Age;
            // Example: age 25 s of 50 gives charge 0.5 and meltdown 0.25. Clamping holds both at 1
            // past the countdown.
            var charge = Mathf.Clamp01(age / CountdownSeconds);
            // Pulse swings between 0 and 1. Its angular speed rises from 4 to 22 rad/s as charge
            // goes from 0 to 1.
            var pulse = 0.5f + 0.5f * Mathf.Sin(age * (4f + charge * 18f));
            var meltdown = charge * charge;
            // Example: charge 0.5 with pulse 1 gives 0.465·height × 1.03 ≈ 0.48·height.
            var diameter = height * (0.18f + 0.57f * charge)
                * (1f + meltdown * pulse * 0.12f);
            // Adding the radius keeps the sphere's bottom at 0.12·height above the socket as it
            // grows.
            var origin = transform.position + transform.up * (height * 0.12f + diameter * 0.5f);
            core.transform.position = halo.transform.position = origin;
            core.transform.localScale = Vector3.one * diameter;
            halo.transform.localScale = Vector3.one * diameter * (1.25f + meltdown * pulse * 0.18f);
            // Glow rises from 1.8 to 17.8, and to about 30.3 at full charge on a pulse peak, so
            // colour channels go far above 1.
            var glow = (1.8f + meltdown * 16f) * (1f + meltdown * pulse * 0.7f);
            Colorize(core, new Color(glow, glow * (0.012f + 0.07f * meltdown * pulse), glow * 0.045f, 0.95f));
            Colorize(halo, new Color(glow * 0.65f, 0.01f, 0.12f, 0.065f + meltdown * 0.13f));
            engineLight.range = height * (3f + charge * 5f);
            engineLight.intensity = 1.5f + meltdown * 30f * (0.35f + pulse);
            if (smoke)
            {
                var emission = smoke.emission;
                emission.rateOverTime = 25f + meltdown * 85f;
            }
            // Fractional sparks carry over between frames. At 20 per second and 60 fps, 0.33 is
            // added each frame, so one spark goes out every third frame.
            sparkBudget += Time.deltaTime * (20f + meltdown * 160f);
            var count = (int)sparkBudget;
            sparkBudget -= count;
            if (sparks && count > 0)
                BehemothCoreParticles.Burst(sparks, count, origin, height * 0.025f,
                    height * (0.2f + charge * 0.6f),
                    new Color(3f + meltdown * 3f, 0.025f, 0.05f, 1f),
                    0.4f + charge * 0.5f, snapshot.Core + (uint)(age * 100f));
            for (var arc = 0; arc < arcs.Length; arc++)
            {
                // 12 arcs over 4 seats, three per seat, told apart by the arc * 15 + point seed.
                var source = BehemothFeatures.Data.seatPositions[arc % 4];
                var target = SourcePoint(source) + transform.up * height * 0.04f;
                for (var point = 0; point < 15; point++)
                {
                    // Sin(t·π) is zero at t = 0 and t = 1, so each arc stays pinned to origin and
                    // target while its middle bows out.
                    var t = point / 14f;
                    // The seed steps forward 12 to 36 times a second, so the jitter re-rolls in
                    // discrete jumps.
                    var direction = BehemothCoreParticles.Direction(
                        snapshot.Core + (uint)(age * (12f + charge * 24f)), arc * 15 + point);
                    arcs[arc].SetPosition(point,
                        Vector3.Lerp(origin, target, t)
                        + direction * height * (0.025f + meltdown * 0.1f)
                        * Mathf.Sin(t * Mathf.PI));
                }
                var width = height * (0.006f + meltdown * 0.026f) * (1f + pulse * 0.3f);
                arcs[arc].startWidth = arcs[arc].endWidth = width;
                arcs[arc].startColor = arcs[arc].endColor
                    = new Color(2f + meltdown * 4f, 0.015f, 0.045f, 0.5f + meltdown * 0.5f);
            }
            for (var orbit = 0; orbit < orbits.Length; orbit++)
            {
                // Rings are tilted 35°, 85° and 135° about x and 0°, 60° and 120° about z. They
                // spin about y faster as charge rises.
                var rotation = hullRotation * Quaternion.Euler(
                    35f + orbit * 50f, age * (20f + charge * 90f), orbit * 60f);
                for (var point = 0; point < 65; point++)
                {
                    // 65 points spaced π/32 apart span a full turn, so the last point repeats the
                    // first.
                    var angle = point * Mathf.PI / 32f;
                    var ring = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                    // A radius of 0.58·diameter puts the rings just outside the sphere surface,
                    // which sits at 0.5.
                    orbits[orbit].SetPosition(point, origin + rotation * (ring * diameter * 0.58f));
                }
                // Unlike the arc width, this width is absolute and not scaled by height.
                var width = 0.06f + meltdown * 0.2f;
                orbits[orbit].startWidth = orbits[orbit].endWidth = width;
                orbits[orbit].startColor = orbits[orbit].endColor
                    = new Color(2f + meltdown * 6f, 0.03f, 0.15f, 0.4f + meltdown * 0.5f);
            }
        }

        private void OnDestroy()
        {
            if (smokeMaterial)
                Destroy(smokeMaterial);
            if (sphereMesh)
                Destroy(sphereMesh);
        }
    }
}
