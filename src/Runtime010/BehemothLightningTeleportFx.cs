/*
 * Draws a short lightning strike at the ground below a body. Begin must run first: it builds a
 * main bolt and its branches, five thin bolts, five hidden ground arcs, two flat ground sprites
 * and a point light, then draws pulse 0. Update counts age and redraws whenever the pulse index
 * changes during the flash. After the flash it hides the bolts, sprites and light and animates
 * fading arcs, and it destroys the object once age reaches LightningLife. Every random choice
 * comes from BehemothFxPlan.Hash keyed by the event seed and a per-line, per-pulse number.
 */
namespace NormeRix.Behemoth.Runtime010
{
    using UnityEngine;
    public sealed class BehemothLightningTeleportFx :
        MonoBehaviour
    {
        private LineRenderer[] cores;
        private LineRenderer[] halos;
        private LineRenderer[] thin;
        private LineRenderer[] arcs;
        private MeshRenderer flare;
        private MeshRenderer glow;
        private Light lightSource;
        private uint seed;
        private Vector3 ground;
        private float age;
        private float radius;
        private float height;
        /// <summary>
        /// Begin draws pulse 0 without recording it here, so the first flashing Update draws pulse
        /// 0 a second time.
        /// </summary>
        private int lastPulse = -1;
        internal void Begin(
            Vector3 bodyCenter,
            float halfWidth,
            uint eventSeed)
        {
            BehemothFxSprites.Ensure();
            seed = eventSeed;
            radius = halfWidth;
            // The ground point sits 0.15 above the bottom of a body Height tall centred on
            // bodyCenter.
            ground = bodyCenter - Vector3.up * (
                BehemothConfig.Height * 0.5f - 0.15f);
            // The light on this object ends up 2 units above that ground point.
            transform.position = ground + Vector3.up * 2f;
            height = 12.893528f *
                BehemothFxPlan.Data
                    .teleportBoltHeightMultiplier;
            BehemothFxData data = BehemothFxPlan.Data;
            // Slot 0 is the main bolt and the rest are branches.
            int count = data.teleportBranchCount + 1;
            cores = new LineRenderer[count];
            halos = new LineRenderer[count];
            for (int i = 0; i < count; ++i)
            {
                // Branches get 0.4 plus 0.2 times a hash of the main width; a hash of 0.5 gives
                // 0.5 times the main width.
                float width = data.teleportMainBoltWidth *
                    (i == 0 ? 1f : 0.4f +
                        0.2f * BehemothFxPlan.Hash(seed, i));
                cores[i] = BehemothFx.Line(
                    transform, width, Color.white, Color.white);
                cores[i].positionCount = 9;
                cores[i].endWidth = width;
                halos[i] = BehemothFx.Line(
                    transform, width * 1.75f,
                    new Color(.69f,.43f,1f,.52f),
                    new Color(.69f,.43f,1f,.30f));
                halos[i].sharedMaterial =
                    BehemothFxSprites.Halo;
                halos[i].positionCount = 9;
                halos[i].endWidth = width * 1.75f;
                if (i > 0)
                {
                    // Points run from ground to sky, so this curve keeps branches thin at the
                    // ground (0.03) and widest at the top (1.25).
                    AnimationCurve curve =
                        new AnimationCurve(
                            new Keyframe(0f, .03f),
                            new Keyframe(.18f, .55f),
                            new Keyframe(1f, 1.25f));
                    cores[i].widthCurve = curve;
                    cores[i].widthMultiplier = width;
                    halos[i].widthCurve = curve;
                    halos[i].widthMultiplier = width * 1.75f;
                }
            }
            thin = new LineRenderer[5];
            arcs = new LineRenderer[5];
            for (int i = 0; i < thin.Length; ++i)
            {
                thin[i] = BehemothFx.Line(
                    transform, .11f, Color.white,
                    new Color(.85f,.70f,1f,.75f));
                thin[i].positionCount = 13;
                arcs[i] = BehemothFx.Line(
                    transform, .13f, Color.white,
                    new Color(.9f,.8f,1f,1f));
                arcs[i].positionCount = 13;
                arcs[i].enabled = false;
            }
            flare = BehemothFxSprites.Sprite(
                transform, "White ground strike",
                BehemothFxSprites.Flare, Color.white);
            flare.transform.position = ground +
                Vector3.up * 0.05f;
            flare.transform.rotation = Quaternion.Euler(90f, 0, 0);
            // The flare lies flat through its 90-degree x rotation and scales with the footprint:
            // radius 4 and scale 1.5 give 12.
            flare.transform.localScale = Vector3.one *
                (radius * 2f *
                    data.teleportFlareScale);
            glow = BehemothFxSprites.Sprite(
                transform, "Violet ground bloom",
                BehemothFxSprites.Halo,
                new Color(.74f,.58f,1f,.80f));
            glow.transform.position = ground +
                Vector3.up * 0.04f;
            glow.transform.rotation = Quaternion.Euler(90f, 0, 0);
            glow.transform.localScale = Vector3.one *
                (radius * 4f);
            lightSource = gameObject.AddComponent<Light>();
            lightSource.type = LightType.Point;
            lightSource.shadows = LightShadows.None;
            lightSource.color = new Color(.91f,.86f,1f);
            // The range never drops below 80 and grows past 80 once radius exceeds about 13.3.
            lightSource.range = Mathf.Max(
                80f, radius * 6f);
            lightSource.intensity = 14f;
            Pulse(0);
        }
        private void Pulse(int pulse)
        {
            BehemothFxData data = BehemothFxPlan.Data;
            // Intensity cycles through the pulse table by modulo, so pulses past the table's end
            // repeat it.
            float intensity = data.teleportIntensityPulses[pulse %
                data.teleportIntensityPulses.Length];
            for (int i = 0; i < cores.Length; ++i)
            {
                // On pulses where pulse % 9 is 5 (for example 5 and 14), only the main bolt and
                // the first branch stay lit.
                cores[i].enabled = halos[i].enabled =
                    pulse % 9 != 5 || i < 2;
                // The main bolt's key has no pulse term and its spread is only 2, so it barely
                // moves between pulses while branches re-aim on every pulse.
                float angle = BehemothFxPlan.Hash(
                    seed, i * 19 + 1 +
                    (i == 0 ? 0 : pulse * 307)) *
                    Mathf.PI * 2f;
                float spread = i == 0 ? 2f :
                    height * (data.teleportBranchSpreadMin +
                    (data.teleportBranchSpreadMax -
                        data.teleportBranchSpreadMin) *
                    BehemothFxPlan.Hash(
                        seed, i * 19 + 2 + pulse * 31));
                // The main bolt reaches the full height; each branch top sits at 0.65 plus 0.35
                // times a hash of it.
                Vector3 sky = ground + new Vector3(
                    Mathf.Cos(angle) * spread,
                    height * (i == 0 ? 1f :
                        0.65f + 0.35f *
                            BehemothFxPlan.Hash(
                                seed, i + 3 + pulse * 13)),
                    Mathf.Sin(angle) * spread);
                // The nine points split ground-to-sky into eight steps; the ends stay exact and
                // the seven inner points jitter sideways, the main bolt half as much as branches.
                for (int vertex = 0; vertex < 9; ++vertex)
                {
                    float t = vertex / 8f;
                    Vector3 point = Vector3.Lerp(
                        ground, sky, t);
                    if (vertex > 0 && vertex < 8)
                    {
                        float amount = i == 0
                            ? 0.5f : 1f;
                        point += new Vector3(
                            (BehemothFxPlan.Hash(
                                seed,
                                pulse * 137 + i * 21 +
                                    vertex) - 0.5f) *
                                amount,
                            0,
                            (BehemothFxPlan.Hash(
                                seed,
                                pulse * 233 + i * 23 +
                                    vertex) - 0.5f) *
                                amount);
                    }
                    cores[i].SetPosition(vertex, point);
                    halos[i].SetPosition(vertex, point);
                }
                // Core brightness is 1.5 times intensity per channel and may go above 1.
                BehemothFx.Tint(cores[i], new Color(
                    intensity * 1.5f,
                    intensity * 1.5f,
                    intensity * 1.5f, 1f));
                BehemothFx.Tint(halos[i], new Color(
                    .9f,.73f,1f,
                    Mathf.Clamp01(intensity * .55f)));
            }
            for (int i = 0; i < thin.Length; ++i)
            {
                // Thin bolt direction and height ignore the pulse, so they keep their place while
                // their jitter changes every pulse.
                float angle = BehemothFxPlan.Hash(
                    seed, i + 61) * Mathf.PI * 2f;
                Vector3 to = ground + new Vector3(
                    Mathf.Cos(angle) * height * .34f,
                    height * (.35f + .45f *
                        BehemothFxPlan.Hash(
                            seed, i + 70)),
                    Mathf.Sin(angle) * height * .34f);
                for (int vertex = 0; vertex < 13; ++vertex)
                {
                    float t = vertex / 12f;
                    Vector3 point = Vector3.Lerp(ground, to, t);
                    if (vertex > 0 && vertex < 12)
                    {
                        point += new Vector3(
                            (BehemothFxPlan.Hash(
                                seed,
                                pulse * 211 + i * 37 +
                                    vertex) - .5f) * 3f,
                            0,
                            (BehemothFxPlan.Hash(
                                seed,
                                pulse * 163 + i * 29 +
                                    vertex) - .5f) * 3f);
                    }
                    thin[i].SetPosition(vertex, point);
                }
            }
            // The light follows the pulse intensity, and each pulse resets the flare tint to
            // white.
            lightSource.intensity = 14f * intensity;
            BehemothFx.Tint(flare, Color.white);
        }
        private void Update()
        {
            age += Time.deltaTime;
            BehemothFxData data = BehemothFxPlan.Data;
            if (age >= BehemothFxPlan.LightningLife)
            {
                Destroy(gameObject);
                return;
            }
            // With a pulse rate of 20 and an age of 0.12, the pulse index is 2.
            int pulse = Mathf.FloorToInt(
                age * data.teleportPulseRate);
            bool flashing = age < data.teleportFlashDuration;
            // Past the flash window the bolts are hidden every frame, and only the arcs below keep
            // updating.
            if (!flashing)
            {
                for (int i = 0; i < cores.Length; ++i)
                {
                    cores[i].enabled = false;
                    halos[i].enabled = false;
                }
                for (int i = 0; i < thin.Length; ++i)
                {
                    thin[i].enabled = false;
                }
            }
            flare.enabled = glow.enabled =
                lightSource.enabled = flashing;
            if (flashing)
            {
                if (pulse != lastPulse)
                {
                    lastPulse = pulse;
                    Pulse(pulse);
                }
                return;
            }
            // Falls linearly from 1 at the end of the flash over the arc duration; with a flash of
            // 0.3, an arc of 0.6 and an age of 0.6, fade is 0.5.
            float fade = 1f - (age -
                data.teleportFlashDuration) /
                data.teleportArcDuration;
            for (int i = 0; i < arcs.Length; ++i)
            {
                arcs[i].enabled = true;
                // Each arc spans 2 radians of a circle 0.65 times the radius around the ground
                // point, and its endpoints are fixed by the seed.
                float angle = BehemothFxPlan.Hash(
                    seed, i + 80) * Mathf.PI * 2f;
                Vector3 from = ground +
                    new Vector3(
                        Mathf.Cos(angle), 0,
                        Mathf.Sin(angle)) *
                        radius * .65f;
                Vector3 to = ground +
                    new Vector3(
                        Mathf.Cos(angle + 2f), 0,
                        Mathf.Sin(angle + 2f)) *
                        radius * .65f;
                for (int vertex = 0; vertex < 13; ++vertex)
                {
                    float t = vertex / 12f;
                    // A sine bump lifts the arc to 0.36 times the radius at its midpoint, and the
                    // pulse-keyed jitter keeps changing it as age advances.
                    Vector3 point = Vector3.Lerp(from, to, t) +
                        Vector3.up * Mathf.Sin(
                            t * Mathf.PI) * radius * .36f;
                    if (vertex > 0 && vertex < 12)
                    {
                        point += new Vector3(
                            (BehemothFxPlan.Hash(
                                seed,
                                pulse * 101 + i * 17 +
                                    vertex) - .5f) * .65f,
                            0,
                            (BehemothFxPlan.Hash(
                                seed,
                                pulse * 131 + i * 19 +
                                    vertex) - .5f) * .65f);
                    }
                    arcs[i].SetPosition(vertex, point);
                }
                BehemothFx.Tint(arcs[i],
                    new Color(1, 1, 1, fade));
            }
        }
    }
}
