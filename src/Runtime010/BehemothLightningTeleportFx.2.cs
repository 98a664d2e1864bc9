/*
 * Plays a seeded lightning strike. Begin builds a main bolt plus branches, each a core with a
 * halo, along with five thin strands, five ground arcs, two ground sprites and a point light.
 * Every shape comes from BehemothFxPlan.Hash of the event seed, so equal seeds draw equal strikes.
 * While the flash lasts, Update reshapes the bolts once per pulse index. After the flash it hides
 * them and draws fading arcs, and it destroys the object at LightningLife. Begin must run before
 * the first Update, which uses the arrays it creates.
 */
using UnityEngine;

namespace NormeRix.Behemoth.Runtime010 {
    public sealed class BehemothLightningTeleportFx : MonoBehaviour {
        LineRenderer[] cores, halos, thin, arcs;
        MeshRenderer flare, glow;
        Light lightSource;
        int lastPulse = -1;
        uint seed;
        Vector3 ground;
        float age;
        float radius;
        float height;

        internal void Begin(Vector3 bodyCenter, float halfWidth, uint eventSeed) {
            BehemothFxSprites.Ensure();
            seed = eventSeed;
            radius = halfWidth;
            // Ground sits 0.15 units above the bottom of the body.
            ground = bodyCenter - Vector3.up * (BehemothConfig.Height * 0.5f - 0.15f);
            transform.position = ground + Vector3.up * 2.0f;
            height = 6.446764f * 2f * BehemothFxPlan.Data.teleportBoltHeightMultiplier;
            BehemothFxData data = BehemothFxPlan.Data;
            // Index 0 is the main bolt; the rest are branches.
            int count = data.teleportBranchCount + 1;
            cores = new LineRenderer[count]; halos = new LineRenderer[count];
            for (int b = 0; b < count; b++) {
                // Branch width is the main width times 0.4 plus 0.2 times a seeded hash.
                float widthValue = data.teleportMainBoltWidth * (b == 0 ? 1f : 0.4f + 0.2f * BehemothFxPlan.Hash(seed, b));
                cores[b] = BehemothFx.Line(transform, widthValue, Color.white, Color.white);
                cores[b].positionCount = 9; cores[b].endWidth = widthValue;
                halos[b] = BehemothFx.Line(transform, widthValue * 1.75f, new Color(.69f, .43f, 1f, .52f), new Color(.69f, .43f, 1f, .30f));
                halos[b].sharedMaterial = BehemothFxSprites.Halo;
                halos[b].positionCount = 9; halos[b].endWidth = widthValue * 1.75f;
                if (b > 0) {
                    // Branches start very thin at the ground and widen toward their tips.
                    AnimationCurve curve = new AnimationCurve(new Keyframe(0, .03f), new Keyframe(.18f, .55f), new Keyframe(1, 1.25f));
                    cores[b].widthCurve = curve; cores[b].widthMultiplier = widthValue;
                    halos[b].widthCurve = curve; halos[b].widthMultiplier = widthValue * 1.75f;
                }
            }
            thin = new LineRenderer[5]; arcs = new LineRenderer[5];
            for (int i = 0; i < thin.Length; i++) {
                thin[i] = BehemothFx.Line(transform, .11f, Color.white, new Color(.85f, .7f, 1, .75f)); thin[i].positionCount = 13;
                // Arcs stay hidden until the flash ends.
                arcs[i] = BehemothFx.Line(transform, .13f, Color.white, new Color(.9f, .8f, 1, 1)); arcs[i].positionCount = 13; arcs[i].enabled = false;
            }
            flare = BehemothFxSprites.Sprite(transform, "White ground strike", BehemothFxSprites.Flare, Color.white);
            flare.transform.position = ground + Vector3.up * .05f; flare.transform.rotation = Quaternion.Euler(90, 0, 0);
            flare.transform.localScale = Vector3.one * (radius * 2f * data.teleportFlareScale);
            glow = BehemothFxSprites.Sprite(transform, "Violet ground bloom", BehemothFxSprites.Halo, new Color(.74f, .58f, 1, .8f));
            glow.transform.position = ground + Vector3.up * .04f; glow.transform.rotation = Quaternion.Euler(90, 0, 0);
            glow.transform.localScale = Vector3.one * (radius * 4f);
            lightSource = gameObject.AddComponent<Light>();
            lightSource.type = LightType.Point; lightSource.shadows = LightShadows.None;
            lightSource.color = new Color(.91f, .86f, 1f);
            lightSource.range = Mathf.Max(80f, radius * 6f); lightSource.intensity = 14f;
            // Draws pulse 0 at once, so the strike is visible before the first Update.
            Pulse(0);
        }
        void Pulse(int pulse) {
            BehemothFxData data = BehemothFxPlan.Data;
            // Intensity cycles through the configured table by pulse modulo its length.
            float intensity = data.teleportIntensityPulses[pulse % data.teleportIntensityPulses.Length];
            for (int b = 0; b < cores.Length; b++) {
                // On pulses where pulse % 9 == 5, only the main bolt and the first branch show,
                // which makes the strike flicker.
                cores[b].enabled = halos[b].enabled = (pulse % 9 != 5 || b < 2);
                // The pulse term is dropped for the main bolt, so its direction stays fixed.
                // Branches are re-aimed every pulse.
                float angle = BehemothFxPlan.Hash(seed, b * 19 + 1 + (b == 0 ? 0 : pulse * 307)) * Mathf.PI * 2f;
                // The main bolt's tip stays within 2 units horizontally. Branch reach is a seeded
                // fraction of the height between the spread minimum and maximum.
                float spread = b == 0
                    ? 2f
                    : height * (data.teleportBranchSpreadMin + (data.teleportBranchSpreadMax - data.teleportBranchSpreadMin) * BehemothFxPlan.Hash(seed, b * 19 + 2 + pulse * 31));
                Vector3 end = ground + new Vector3(Mathf.Cos(angle) * spread, height * (b == 0 ? 1f : 0.65f + 0.35f * BehemothFxPlan.Hash(seed, b + 3 + pulse * 13)), Mathf.Sin(angle) * spread);
                for (int i = 0; i < 9; i++) {
                    float t = i / 8f; Vector3 point = Vector3.Lerp(ground, end, t);
                    // Endpoints stay exact. Interior points jitter only horizontally, with the
                    // main bolt at half the branch amplitude.
                    if (i > 0 && i < 8) {
                        float mainJitter = b == 0 ? 0.5f : 1f;
                        point += new Vector3((BehemothFxPlan.Hash(seed, pulse * 137 + b * 21 + i) - 0.5f) * mainJitter, 0, (BehemothFxPlan.Hash(seed, pulse * 233 + b * 23 + i) - 0.5f) * mainJitter);
                    }
                    cores[b].SetPosition(i, point); halos[b].SetPosition(i, point);
                }
                BehemothFx.Tint(cores[b], new Color(intensity * 1.5f, intensity * 1.5f, intensity * 1.5f, 1f));
                BehemothFx.Tint(halos[b], new Color(.9f, .73f, 1f, Mathf.Clamp01(intensity * .55f)));
            }
            for (int i = 0; i < thin.Length; i++) {
                // Strand endpoints depend only on the seed; only interior jitter, up to ±1.5,
                // changes per pulse.
                float angle = BehemothFxPlan.Hash(seed, i + 61) * Mathf.PI * 2f;
                Vector3 end = ground + new Vector3(Mathf.Cos(angle) * height * .34f, height * (.35f + .45f * BehemothFxPlan.Hash(seed, i + 70)), Mathf.Sin(angle) * height * .34f);
                for (int point = 0; point < 13; point++) {
                    float t = point / 12f; Vector3 position = Vector3.Lerp(ground, end, t);
                    if (point > 0 && point < 12) position += new Vector3((BehemothFxPlan.Hash(seed, pulse * 211 + i * 37 + point) - .5f) * 3, 0, (BehemothFxPlan.Hash(seed, pulse * 163 + i * 29 + point) - .5f) * 3);
                    thin[i].SetPosition(point, position);
                }
            }
            lightSource.intensity = 14f * intensity;
            BehemothFx.Tint(flare, Color.white);
        }

        void Update() {
            age += Time.deltaTime;
            BehemothFxData data = BehemothFxPlan.Data;
            if (age >= BehemothFxPlan.LightningLife) { Destroy(gameObject); return; }
            // For example, a pulse rate of 20 and an age of 0.27 give pulse 5.
            int pulse = Mathf.FloorToInt(age * data.teleportPulseRate);
            bool flashing = age < data.teleportFlashDuration;
            if (!flashing) {
                foreach (LineRenderer line in cores) line.enabled = false;
                foreach (LineRenderer line in halos) line.enabled = false;
                foreach (LineRenderer line in thin) line.enabled = false;
            }
            glow.enabled = flare.enabled = lightSource.enabled = flashing;
            if (flashing) {
                // Reshapes only when the index changes, so a frame rate above the pulse rate
                // doesn't redraw every frame.
                if (pulse != lastPulse) { lastPulse = pulse; Pulse(pulse); }
            } else {
                // Alpha falls from 1 at the end of the flash. For example, flash 0.5, arc duration
                // 1 and age 1.0 give 0.5.
                float alpha = 1f - (age - data.teleportFlashDuration) / data.teleportArcDuration;
                for (int i = 0; i < arcs.Length; i++) {
                    arcs[i].enabled = true;
                    float angle = BehemothFxPlan.Hash(seed, i + 80) * Mathf.PI * 2f;
                    // Arc endpoints lie on a circle of 0.65 radius, 2 radians apart, joined by a
                    // sine hump up to 0.36 radius high.
                    Vector3 a = ground + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * radius * .65f;
                    Vector3 b = ground + new Vector3(Mathf.Cos(angle + 2), 0, Mathf.Sin(angle + 2)) * radius * .65f;
                    for (int p = 0; p < 13; p++) {
                        float t = p / 12f;
                        Vector3 point = Vector3.Lerp(a, b, t) + Vector3.up * (Mathf.Sin(t * Mathf.PI) * radius * .36f);
                        if (p > 0 && p < 12) point += new Vector3((BehemothFxPlan.Hash(seed, pulse * 101 + i * 17 + p) - .5f) * .65f, 0, (BehemothFxPlan.Hash(seed, pulse * 131 + i * 19 + p) - .5f) * .65f);
                        arcs[i].SetPosition(p, point);
                    }
                    BehemothFx.Tint(arcs[i], new Color(1, 1, 1, alpha));
                }
            }
        }
    }
}
