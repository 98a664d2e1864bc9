/*
 * Draws a red lightning-style bolt between two points that are read from delegates every frame, so
 * its ends follow moving objects. Begin builds one core line and one wider halo line per branch
 * and draws at once. LateUpdate then ages the bolt and destroys its GameObject when its lifetime
 * or a requested release fade runs out; otherwise it redraws. Render jitters the inner points with
 * seeded offsets that step with a pulse counter, and scales alpha by remaining life, power and
 * release fade.
 */
using System;
using UnityEngine;

namespace NormeRix.Behemoth.Runtime010
{
    [DefaultExecutionOrder(1600)]
    public sealed class BehemothRedBolt : MonoBehaviour
    {
        private Func<Vector3> source;
        private Func<Vector3> target;
        private LineRenderer[] cores;
        private LineRenderer[] halos;
        /// <summary>
        /// releaseAge stays at -1 until Release is called; a life of zero or less means the bolt
        /// lasts until it is released or destroyed.
        /// </summary>
        private float age, life, width, releaseAge = -1f, releaseSeconds, power = 1f;
        private uint seed;
        private bool smooth, allyTether;
        internal void SetAllyTether() { allyTether = true; }
        internal void SetPower(float value) { power = Mathf.Clamp01(value); }
        internal void Release(float seconds)
        {
            // Only the first Release counts, so a later call cannot restart or lengthen a fade
            // already under way.
            if (releaseAge >= 0f) return;
            releaseAge = age;
            releaseSeconds = Mathf.Max(0.01f, seconds);
        }

        internal void Begin(Func<Vector3> from, Func<Vector3> to, float meters, float seconds, uint variation, bool continuous = false)
        {
            source = from; target = to; width = meters; life = seconds; seed = variation; smooth = continuous;
            BehemothFx.Prepare();
            // A continuous bolt has only the main line; otherwise it has the configured number of
            // side branches plus the main line at index 0.
            int branches = continuous ? 1 : BehemothFxPlan.Data.teleportBranchCount + 1;
            cores = new LineRenderer[branches]; halos = new LineRenderer[branches];
            for (int i = 0; i < branches; i++)
            {
                float scale = i == 0 ? 1f : (0.4f + 0.2f * BehemothFxPlan.Hash(seed, i));
                cores[i] = BehemothFx.Line(transform, width * scale, new Color(3f, .018f, .04f), new Color(2f, .01f, .025f));
                cores[i].endWidth = width * scale; cores[i].positionCount = 25;
                halos[i] = BehemothFx.Line(transform, width * scale * 1.75f, new Color(1f, .015f, .05f, .45f), new Color(1f, .01f, .04f, .3f));
                halos[i].sharedMaterial = BehemothFxSprites.Halo; halos[i].endWidth = width * scale * 1.75f; halos[i].positionCount = 25;
            }
            Render();
        }

        private void LateUpdate()
        {
            age += Time.deltaTime;
            // && binds tighter than ||, so the bolt ends either when a positive life has elapsed
            // or when a release fade has fully run.
            if (life > 0f && age >= life || releaseAge >= 0f && age - releaseAge >= releaseSeconds) { Destroy(gameObject); return; }
            Render();
        }

        private void Render()
        {
            if (source == null || target == null || cores == null) return;
            Vector3 a = source(), b = target(), delta = b - a;
            // When the bolt is nearly vertical its cross product with up is tiny, so a fixed right
            // axis keeps the sideways basis usable.
            Vector3 across = Vector3.Cross(delta.normalized, Vector3.up); if (across.sqrMagnitude < .01f) across = Vector3.right; across.Normalize();
            Vector3 third = Vector3.Cross(across, delta.normalized);
            int pulse = Mathf.FloorToInt(age * BehemothFxPlan.Data.teleportPulseRate);
            float intensity = smooth ? .9f + .1f * Mathf.Sin(age * 6f) : BehemothFxPlan.Data.teleportIntensityPulses[pulse % BehemothFxPlan.Data.teleportIntensityPulses.Length];
            // A finite life fades out over its last 0.12 seconds; for example, life 1 at age 0.94
            // gives alpha 0.5.
            float alpha = life <= 0f ? 1f : Mathf.Clamp01((life - age) / .12f);
            float spread = Mathf.Min(8f, delta.magnitude * .15f);
            alpha *= power;
            // The release fade applies smoothstep to the remaining fraction; halfway through,
            // inverse 0.5 gives 0.25 × 2 = 0.5.
            if (releaseAge >= 0f) { float f = Mathf.Clamp01((age - releaseAge) / releaseSeconds); float inverse = 1f - f; alpha *= inverse * inverse * (3f - 2f * inverse); }
            for (int branch = 0; branch < cores.Length; branch++)
            {
                cores[branch].enabled = halos[branch].enabled = alpha > 0.0001f;
                // The branch direction changes only when the pulse index steps, so side branches
                // jump between poses rather than drift.
                float angle = BehemothFxPlan.Hash(seed, pulse * 31 + branch * 19) * Mathf.PI * 2f;
                for (int point = 0; point < 25; point++)
                {
                    float t = point / 24f; float envelope = Mathf.Sin(t * Mathf.PI);
                    Vector3 position = Vector3.Lerp(a, b, t);
                    if (branch > 0) position += (across * Mathf.Cos(angle) + third * Mathf.Sin(angle)) * envelope * spread * (.3f + branch * .12f);
                    // The first and last points stay on the source and target; inner points are
                    // jittered, scaled by the sine envelope, which is zero at both ends.
                    if (point > 0 && point < 24)
                        position += BehemothCoreParticles.Direction(seed + (uint)pulse, branch * 25 + point)
                            * envelope * Mathf.Min(2.5f, delta.magnitude * .025f);
                    cores[branch].SetPosition(point, position); halos[branch].SetPosition(point, position);
                }
                // Ally tethers use a faint fixed tint instead of the pulsing intensity.
                BehemothFx.Tint(cores[branch], allyTether ? new Color(.45f, 0.015f, .02f, alpha * .055f) : new Color(3f * intensity, .018f, .04f, alpha));
                BehemothFx.Tint(halos[branch], allyTether ? new Color(.25f, .01f, .015f, alpha * .018f) : new Color(1.3f, .01f, .04f, alpha * .45f));
            }
        }
    }
}
