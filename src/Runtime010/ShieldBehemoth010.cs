/*
 * Loads and checks a JSON feature plan, then uses it to place named marker transforms (engine,
 * storm spikes, passenger seats) on a Behemoth model. It also animates one flying shell: a glowing
 * core, camera-facing sprites, three particle emitters, three trailing lines and a looping
 * whistle, which settle into a fading tail once the flight ends. It also builds fortress model
 * templates, either from per-kind JSON mesh files or from the loaded Behemoth model's turret base.
 * BehemothFeatures.Load must run before the marker methods, because they index the plan arrays.
 * BehemothFortressAssets caches one inactive template per kind and records every object it
 * creates, so Shutdown can destroy them together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace NormeRix.Behemoth.Runtime010;

/// <summary>
/// Static holder for the feature plan. AddMarkers and Spikes read Data without null checks, so Load
/// must have succeeded first.
/// </summary>
internal static class BehemothFeatures
{
    /// <summary>
    /// Null until Load runs. It is assigned before validation, so after a failed Load it still
    /// holds the rejected plan.
    /// </summary>
    internal static BehemothFeatureData Data;

    /// <summary>
    /// Reads behemoth_features.json from root; a missing file throws from File.ReadAllText before
    /// any check runs.
    /// </summary>
    internal static void Load(string root)
    {
        Data = JsonUtility.FromJson<BehemothFeatureData>(File.ReadAllText(Path.Combine(root, "behemoth_features.json")));
        // The version check runs before the shape checks and receives null when the JSON parsed to
        // nothing.
        BehemothRules.RequirePlanVersion((Data == null) ? null : Data.version, "behemoth_features.json");
        // The plan needs exactly three spike tips and four seat positions with four yaws, matching
        // the fixed loop counts in AddMarkers and Spikes. Ranges must equal exactly 200 and 250.
        // Charge, warmup, flight time and body size multiplier must be positive. The engine socket
        // needs a finite positive y and a negative z.
        if (Data == null || Data.spikeTips == null || Data.spikeTips.Length != 3 || Data.seatPositions == null || Data.seatPositions.Length != 4 || Data.seatYaw == null || Data.seatYaw.Length != 4 || Data.antiAirRange != 200f || Data.radarRange != 250f || Data.antiAirCharge <= 0f || Data.engineWarmup <= 0f || Data.antiAirFlightSeconds <= 0f || Data.bodySizeMultiplier <= 0f || !BehemothRules.Finite(Data.engineSocket.y) || Data.engineSocket.y <= 0f || Data.engineSocket.z >= 0f)
        {
            throw new InvalidDataException("Invalid Behemoth feature plan.");
        }
    }

    /// <summary>
    /// Every marker is first created under GroundOffset at its plan position. The spikes are then
    /// moved under GunRecoil so they follow the turret.
    /// </summary>
    internal static void AddMarkers(Transform model)
    {
        Transform groundOffset = BehemothVisualRig.Find(model, "GroundOffset");
        BehemothAssets.Child(groundOffset, "EngineCore", Data.engineSocket);
        Transform turret = BehemothVisualRig.Find(model, "GunRecoil");
        for (int i = 0; i < 3; i++)
        {
            // Passing true to SetParent keeps the world position the spike got under GroundOffset.
            // Its local offset is then recomputed relative to GunRecoil.
            BehemothAssets.Child(groundOffset, "StormSpike" + i, Data.spikeTips[i]).SetParent(turret, true);
        }
        for (int j = 0; j < 4; j++)
        {
            // Seats turn only about Y, by yaw in degrees. For example, a yaw of 90 turns a seat's
            // forward from +Z to +X.
            BehemothAssets.Child(groundOffset, "PassengerSeat" + j, Data.seatPositions[j]).localRotation = Quaternion.Euler(0f, Data.seatYaw[j], 0f);
        }
    }

    /// <summary>
    /// Finds the spikes by the names AddMarkers gave them, so AddMarkers must already have run on
    /// this model.
    /// </summary>
    internal static Transform[] Spikes(Transform model)
    {
        Transform[] spikes = new Transform[3];
        for (int i = 0; i < 3; i++)
        {
            spikes[i] = BehemothVisualRig.Find(model, "StormSpike" + i);
        }
        return spikes;
    }
}

/// <summary>
/// Immutable seconds value; the constructor accepts any float, including zero or negative.
/// </summary>
internal sealed class BehemothFixedCooldown
{
    internal float Value { get; }

    internal BehemothFixedCooldown(float seconds)
    {
        Value = seconds;
    }
}

/// <summary>
/// Visual for one shell in flight. Begin builds every child part. Update then either moves the
/// shell or fades the tail after EndFlight. The object destroys itself once the tail smoke has had
/// time to die out.
/// </summary>
public sealed class BehemothFlyingFx : MonoBehaviour
{
    private BehemothFxMessage message;

    private MeshRenderer redCore;

    private MeshRenderer coreVeil;

    private MeshRenderer headHalo;

    private MeshRenderer plumeShell;

    private ParticleSystem head;

    private ParticleSystem wake;

    private ParticleSystem smoke;

    private LineRenderer[] traces;

    /// <summary>
    /// Seconds of flight since Begin. EndFlight can move it forward to the impact time but never
    /// back.
    /// </summary>
    private float age;

    /// <summary>
    /// Seconds since EndFlight. It drives both the trace fade and self-destruction.
    /// </summary>
    private float tailAge;

    /// <summary>
    /// Set once by EndFlight. It switches Update into tail mode and makes later EndFlight calls do
    /// nothing.
    /// </summary>
    private bool ended;

    /// <summary>
    /// Up reference for orienting the shell, replaced by world up when the given vector is near
    /// zero.
    /// </summary>
    private Vector3 shellUp;

    private BehemothAudioVoice whistle;

    /// <summary>
    /// Samples per trace line, with index 0 the newest. Update spaces samples by trace life / 48,
    /// so with a life of 0.48 s each point lags the previous one by 0.01 s and point 48 by 0.48 s.
    /// </summary>
    private const int TracePoints = 49;

    /// <summary>
    /// Must be called once after the component is added; Update does nothing while message is null.
    /// </summary>
    internal void Begin(BehemothFxMessage m, Vector3 up)
    {
        BehemothFxSprites.Ensure();
        message = m;
        transform.position = m.Position;
        BehemothFxData data = BehemothFxPlan.Data;
        shellUp = up;
        // A squared length of 0.001 or less, that is a length under about 0.032, counts as no
        // direction.
        if (shellUp.sqrMagnitude <= 0.001f)
        {
            shellUp = Vector3.up;
        }
        // Ratio between the shell profile width and the configured core diameter, used to scale
        // wake particles and trace widths. The Max guard stops division by zero. Example: width
        // 0.5 and diameter 0.25 give 2, doubling both.
        float widthScale = BehemothShellProfile.Width / Mathf.Max(0.01f, data.shellCoreDiameter);
        redCore = Section("Full barrel-section red shell", new Color(3f, 0.025f, 0.015f, 1f), 1f);
        // The veil is 4.5 % larger than the core so it encloses it.
        coreVeil = Section("Thin white veil over barrel-section shell", new Color(1f, 1f, 1f, 0.075f), 1.045f);
        headHalo = BehemothFxSprites.Sprite(transform, "White head glow", BehemothFxSprites.Halo, new Color(1f, 1f, 1f, 0.2f));
        headHalo.transform.localScale = Vector3.one * (BehemothShellProfile.Width * data.shellHeadHaloScale);
        plumeShell = BehemothFxSprites.Sprite(transform, "Irregular white smoke envelope", BehemothFxSprites.Cloud, new Color(2.8f, 2.8f, 2.8f, 0.76f));
        plumeShell.transform.localScale = Vector3.one * (BehemothShellProfile.Width * 3.6f);
        // Seeds Id+1 to Id+3 give each emitter of a shell its own particle pattern, and repeat
        // that pattern for the same Id.
        head = Emitter("Flashing white smoke around red shell", local: true, BehemothShellProfile.Width * 2.1f, BehemothShellProfile.Width * 3.5f, 0.075f, 0.16f, 0f, data.shellHeadEmissionPerSecond, new Color(1.8f, 1.8f, 1.8f, 0.88f), grey: false, m.Id + 1);
        wake = Emitter("Dense white pink cannon wake", local: false, data.shellParticleSizeMin * widthScale, data.shellParticleSizeMax * widthScale, data.shellParticleLifetime * 0.65f, data.shellParticleLifetime, data.shellEmissionPerMeter, 0f, Color.white, grey: false, m.Id + 2);
        // Wake and smoke start half a shell length behind the centre, at the shell's tail.
        wake.transform.localPosition = Vector3.back * (BehemothShellProfile.Length * 0.5f);
        smoke = Emitter("Soft white outer wake", local: false, BehemothShellProfile.Width * 0.9f, BehemothShellProfile.Width * 1.8f, data.shellSmokeLifetime * 0.7f, data.shellSmokeLifetime, 0.4f, 0f, new Color(0.9f, 0.9f, 0.94f, 0.38f), grey: true, m.Id + 3);
        smoke.transform.localPosition = wake.transform.localPosition;
        traces = new LineRenderer[3];
        for (int i = 0; i < traces.Length; i++)
        {
            // The centre trace gets full width and the two side traces 55 % of it.
            traces[i] = BehemothFx.Line(transform, data.shellTraceWidth * widthScale * ((i == 0) ? 1f : 0.55f), new Color(2f, 0.1f, 0.08f, 0.85f), new Color(1f, 0f, 0.03f, 0f));
            traces[i].positionCount = TracePoints;
            Gradient gradient = new Gradient();
            gradient.SetKeys(new GradientColorKey[3]
            {
                new GradientColorKey(new Color(1f, 0.7f, 0.75f), 0f),
                new GradientColorKey(new Color(1f, 0.03f, 0.02f), 0.16f),
                new GradientColorKey(new Color(0.7f, 0f, 0.02f), 1f)
            }, new GradientAlphaKey[3]
            {
                new GradientAlphaKey(0.85f, 0f),
                new GradientAlphaKey(0.55f, 0.35f),
                new GradientAlphaKey(0f, 1f)
            });
            traces[i].colorGradient = gradient;
            // Every point starts at the launch tail position, so the line begins collapsed instead
            // of stretching from the world origin.
            for (int j = 0; j < TracePoints; j++)
            {
                traces[i].SetPosition(j, TraceAt(0f));
            }
        }
        // Orients the shell and sprites before the first rendered frame.
        AlignBillboards();
        // The whistle is parented to this transform so it moves with the shell.
        whistle = BehemothAudio.Play("ShellWhistle", m.Position, loop: true, transform, 0.65f);
    }

    /// <summary>
    /// Adds a child using the shared shell mesh and Glow material, scaled by EffectiveScale times
    /// the given factor, with shadows off, and tints only this renderer.
    /// </summary>
    private MeshRenderer Section(string name, Color color, float scale)
    {
        BehemothShellProfile.EnsureMesh();
        GameObject section = new GameObject(name);
        section.transform.SetParent(transform, false);
        section.transform.localScale = Vector3.one * (BehemothConfig.EffectiveScale * scale);
        section.AddComponent<MeshFilter>().sharedMesh = BehemothShellProfile.Mesh;
        MeshRenderer meshRenderer = section.AddComponent<MeshRenderer>();
        meshRenderer.sharedMaterial = BehemothFx.Glow;
        meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
        meshRenderer.receiveShadows = false;
        BehemothFx.Tint(meshRenderer, color);
        return meshRenderer;
    }

    /// <summary>
    /// The object stays inactive while being set up, then is activated and played. The system is
    /// stopped and cleared first because Unity only allows randomSeed to be changed while stopped.
    /// </summary>
    private ParticleSystem Emitter(string name, bool local, float sizeMin, float sizeMax, float lifeMin, float lifeMax, float perMeter, float perSecond, Color color, bool grey, uint seed)
    {
        GameObject emitterObject = new GameObject(name);
        emitterObject.SetActive(false);
        emitterObject.transform.SetParent(transform, false);
        ParticleSystem particles = emitterObject.AddComponent<ParticleSystem>();
        particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        particles.useAutoRandomSeed = false;
        particles.randomSeed = seed;
        ParticleSystem.MainModule main = particles.main;
        main.playOnAwake = false;
        main.loop = true;
        main.duration = 8f;
        // The local head emitter keeps its particles on the moving shell. World-space wake and
        // smoke particles stay behind where they were emitted.
        main.simulationSpace = local ? ParticleSystemSimulationSpace.Local : ParticleSystemSimulationSpace.World;
        main.startLifetime = new ParticleSystem.MinMaxCurve(lifeMin, lifeMax);
        main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, (float)Math.PI * 2f);
        main.startSpeed = (local ? new ParticleSystem.MinMaxCurve(0f) : new ParticleSystem.MinMaxCurve(0.1f, 0.6f));
        main.startColor = color;
        main.maxParticles = (local ? 64 : 1024);
        main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
        ParticleSystem.EmissionModule emission = particles.emission;
        // Callers set one of the two rates: the head emits per second, while wake and smoke emit
        // per metre travelled.
        emission.rateOverTime = perSecond;
        emission.rateOverDistance = perMeter;
        ParticleSystem.ShapeModule shape = particles.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = (local ? 0.04f : 0.12f);
        ParticleSystem.SizeOverLifetimeModule sizeOverLifetime = particles.sizeOverLifetime;
        sizeOverLifetime.enabled = true;
        // Local particles start at 80 % size and world ones at 35 %. All reach full size at 22 %
        // of their life and then grow to 150 %, or 190 % for grey smoke.
        sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, local ? 0.8f : 0.35f), new Keyframe(0.22f, 1f), new Keyframe(1f, grey ? 1.9f : 1.5f)));
        ParticleSystem.ColorOverLifetimeModule colorOverLifetime = particles.colorOverLifetime;
        colorOverLifetime.enabled = true;
        Gradient gradient = new Gradient();
        gradient.SetKeys(grey ? new GradientColorKey[2]
        {
            new GradientColorKey(Color.white, 0f),
            new GradientColorKey(new Color(0.65f, 0.65f, 0.7f), 1f)
        } : new GradientColorKey[3]
        {
            new GradientColorKey(Color.white, 0f),
            new GradientColorKey(Color.white, 0.48f),
            new GradientColorKey(new Color(0.85f, 0.85f, 0.9f), 1f)
        }, new GradientAlphaKey[3]
        {
            new GradientAlphaKey(local ? 0.55f : (grey ? 0.9f : 0.65f), 0f),
            new GradientAlphaKey(local ? 0.3f : (grey ? 0.58f : 0.2f), 0.5f),
            new GradientAlphaKey(0f, 1f)
        });
        colorOverLifetime.color = new ParticleSystem.MinMaxGradient(gradient);
        ParticleSystemRenderer particleRenderer = particles.GetComponent<ParticleSystemRenderer>();
        // Grey emitters use the Smoke sprite material; the others use Cloud.
        particleRenderer.sharedMaterial = (grey ? BehemothFxSprites.Smoke : BehemothFxSprites.Cloud);
        particleRenderer.renderMode = ParticleSystemRenderMode.Billboard;
        particleRenderer.sortingOrder = 1;
        particleRenderer.shadowCastingMode = ShadowCastingMode.Off;
        particleRenderer.receiveShadows = false;
        emitterObject.SetActive(true);
        particles.Play();
        if (local)
        {
            // The local head emitter is given three particles at once so it is not empty on its
            // first frame.
            particles.Emit(3);
        }
        return particles;
    }

    private Vector3 At(float t)
    {
        // Position along the flight at t seconds, computed from the message's start and End.
        return BehemothShellFlight.At(message.Position, message.End, t);
    }

    private Vector3 DirectionAt(float t)
    {
        // The result does not depend on t, so the shell's forward stays the same for the whole
        // flight.
        return message.End.normalized;
    }

    private Vector3 TraceAt(float t)
    {
        // Tail of the shell, half a length behind its centre along the flight direction.
        return At(t) - DirectionAt(t) * (BehemothShellProfile.Length * 0.5f);
    }

    /// <summary>
    /// If shellUp is parallel to forward, its projection vanishes and world forward projected onto
    /// the plane is used instead. The halo and plume face the camera. The plume spins 137 degrees
    /// per second plus a per-Id offset: Id 5 gives 5 × 37 = 185 degrees. Pulse varies the plume's
    /// size between 3.3 and 3.65 widths and also varies its brightness.
    /// </summary>
    private void AlignBillboards()
    {
        Vector3 forward = DirectionAt(age);
        Vector3 upwards = Vector3.ProjectOnPlane(shellUp, forward);
        if (upwards.sqrMagnitude < 0.001f)
        {
            upwards = Vector3.ProjectOnPlane(Vector3.forward, forward);
        }
        transform.rotation = Quaternion.LookRotation(forward, upwards);
        Camera viewCamera = BehemothFx.ViewCamera;
        if (viewCamera)
        {
            Quaternion facing = Quaternion.LookRotation(-viewCamera.transform.forward, viewCamera.transform.up);
            headHalo.transform.rotation = facing;
            plumeShell.transform.rotation = facing * Quaternion.Euler(0f, 0f, age * 137f + (float)(message.Id % 31 * 37));
        }
        float pulse = BehemothShellFlight.PlumePulse(age, message.Id);
        plumeShell.transform.localScale = Vector3.one * (BehemothShellProfile.Width * (3.3f + pulse * 0.35f));
        BehemothFx.Tint(plumeShell, new Color(2.8f * pulse, 2.8f * pulse, 2.8f * pulse, 0.6f + 0.16f * pulse));
    }

    /// <summary>
    /// Runs in two phases. In flight, it moves the shell and redraws the traces each frame. After
    /// EndFlight, it only fades the traces and counts down to destruction.
    /// </summary>
    private void Update()
    {
        if (message == null)
        {
            return;
        }
        if (ended)
        {
            tailAge += Time.deltaTime;
            // Example: with a trace life of 0.4 s, alpha is 0.5 after 0.2 s of tail and 0 from 0.4
            // s on.
            float fade = Mathf.Clamp01(1f - tailAge / BehemothFxPlan.Data.shellTraceLife);
            foreach (LineRenderer trace in traces)
            {
                BehemothFx.Tint(trace, new Color(1f, 1f, 1f, fade));
            }
            // Destruction waits for the smoke lifetime plus 0.05 s, so world-space wake and smoke
            // particles can finish first.
            if (tailAge > BehemothFxPlan.Data.shellSmokeLifetime + 0.05f)
            {
                Destroy(gameObject);
            }
        }
        else
        {
            age += Time.deltaTime;
            if (age >= message.Life)
            {
                // At the end of its life, the shell ends at its final position, and the return
                // skips the rest of this frame's motion.
                EndFlight(At(message.Life));
                return;
            }
            if (!whistle)
            {
                // Recreates the looping whistle whenever the previous voice no longer exists.
                whistle = BehemothAudio.Play("ShellWhistle", transform.position, loop: true, transform, 0.65f);
            }
            transform.position = At(age);
            AlignBillboards();
            // Horizontal vector perpendicular to the flight, used to offset the side traces. A
            // near-vertical flight makes it vanish, so world right is used instead.
            Vector3 side = Vector3.Cross(message.End.normalized, Vector3.up).normalized;
            if (side.sqrMagnitude < 0.01f)
            {
                side = Vector3.right;
            }
            for (int j = 0; j < traces.Length; j++)
            {
                for (int k = 0; k < TracePoints; k++)
                {
                    // Sample k lies k × life / 48 seconds in the past, clamped at launch. Early in
                    // the flight the older points therefore pile up at the start.
                    float t = Mathf.Max(0f, age - k * BehemothFxPlan.Data.shellTraceLife / 48f);
                    // Trace 0 runs through the centre; traces 1 and 2 sit 0.3 widths to either
                    // side.
                    float offset = j switch
                    {
                        0 => 0f,
                        1 => -BehemothShellProfile.Width * 0.3f,
                        _ => BehemothShellProfile.Width * 0.3f,
                    };
                    traces[j].SetPosition(k, TraceAt(t) + side * offset);
                }
            }
        }
    }

    /// <summary>
    /// Called from Update at the end of the flight or from elsewhere with an impact point. It
    /// rebuilds the traces ending at the impact, hides the shell, and stops emission.
    /// </summary>
    internal void EndFlight(Vector3 impact)
    {
        if (ended)
        {
            return;
        }
        // Projects the impact onto the flight direction, divides by the End length, and clamps the
        // result to 0..Life. Example: an impact 50 units along an End of length 100 gives 0.5.
        float impactAge = Mathf.Clamp(Vector3.Dot(impact - message.Position, message.End.normalized) / Mathf.Max(1f, message.End.magnitude), 0f, message.Life);
        age = Mathf.Max(age, impactAge);
        Vector3 side = Vector3.Cross(DirectionAt(age), Vector3.up).normalized;
        if (side.sqrMagnitude < 0.01f)
        {
            side = Vector3.right;
        }
        for (int i = 0; i < traces.Length; i++)
        {
            for (int j = 0; j < TracePoints; j++)
            {
                float t = Mathf.Max(0f, age - j * BehemothFxPlan.Data.shellTraceLife / 48f);
                float offset = i switch
                {
                    0 => 0f,
                    1 => -BehemothShellProfile.Width * 0.3f,
                    _ => BehemothShellProfile.Width * 0.3f,
                };
                // Point 0 is snapped exactly to the impact; older points keep their sampled
                // positions.
                traces[i].SetPosition(j, ((j == 0) ? impact : TraceAt(t)) + side * offset);
            }
        }
        // Head particles are cleared at once. Wake and smoke only stop emitting, so their existing
        // particles fade during the tail.
        ended = true;
        transform.position = impact;
        if (redCore)
        {
            redCore.enabled = false;
        }
        if (coreVeil)
        {
            coreVeil.enabled = false;
        }
        if (headHalo)
        {
            headHalo.enabled = false;
        }
        if (plumeShell)
        {
            plumeShell.enabled = false;
        }
        if (head)
        {
            head.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
        if (wake)
        {
            wake.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }
        if (smoke)
        {
            smoke.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }
        if (whistle)
        {
            whistle.Release();
        }
        // OnDestroy also calls EndFlying, so one Id can be reported here and again on destruction.
        BehemothFx.EndFlying(message.Id);
    }

    /// <summary>
    /// Covers destruction before EndFlight ran: it still releases the whistle and reports the Id.
    /// </summary>
    private void OnDestroy()
    {
        if (whistle)
        {
            whistle.Release();
        }
        if (message != null)
        {
            BehemothFx.EndFlying(message.Id);
        }
    }
}

/// <summary>
/// One mesh surface read by JsonUtility, so field names must match the JSON keys. Vertices, normals
/// and uv are parallel arrays, and indices is a triangle list into them.
/// </summary>
[Serializable]
internal sealed class FortressSurface
{
    public string name;

    public string texture;

    public string emissionTexture;

    public Vector3[] vertices;

    public Vector3[] normals;

    public Vector2[] uv;

    public int[] indices;

    public bool fullBright;
}

/// <summary>
/// Parsed fortress file; Model accepts only schema 1 with at least one surface.
/// </summary>
[Serializable]
internal sealed class FortressModel
{
    public int schema;

    public string kind;

    public Vector3 sourceSize;

    public FortressSurface[] surfaces;
}

/// <summary>
/// Caches one template per kind in models. Every texture, mesh, material and template it creates
/// goes into owned so Shutdown can destroy them.
/// </summary>
internal static class BehemothFortressAssets
{
    private static readonly Dictionary<string, GameObject> models = new Dictionary<string, GameObject>();

    private static readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();

    /// <summary>
    /// Lets other code add objects to be destroyed by Shutdown.
    /// </summary>
    internal static void Keep(UnityEngine.Object asset)
    {
        owned.Add(asset);
    }

    /// <summary>
    /// Returns the cached template if present. Hub is built from the Behemoth model; any other kind
    /// is built from Fortress/&lt;kind&gt;.json. Templates are inactive and kept across scene
    /// loads; Clone makes the active copies.
    /// </summary>
    internal static GameObject Model(string kind)
    {
        if (models.TryGetValue(kind, out var value))
        {
            return value;
        }
        if (kind == "Hub")
        {
            return HubModel();
        }
        string directory = Path.Combine(BehemothAssets.Root, "Fortress");
        FortressModel fortressModel = JsonUtility.FromJson<FortressModel>(File.ReadAllText(Path.Combine(directory, kind + ".json")));
        if (fortressModel == null || fortressModel.schema != 1 || fortressModel.surfaces == null || fortressModel.surfaces.Length == 0)
        {
            throw new InvalidDataException("Invalid fortress source model " + kind);
        }
        GameObject template = new GameObject("TU fortress " + kind);
        template.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(template);
        owned.Add(template);
        FortressSurface[] surfaces = fortressModel.surfaces;
        foreach (FortressSurface fortressSurface in surfaces)
        {
            // 32-bit indices let a surface use more than 65535 vertices.
            Mesh mesh = new Mesh
            {
                name = kind + " " + fortressSurface.name,
                indexFormat = IndexFormat.UInt32,
                vertices = fortressSurface.vertices,
                normals = fortressSurface.normals,
                uv = fortressSurface.uv
            };
            mesh.SetTriangles(fortressSurface.indices, 0);
            mesh.RecalculateBounds();
            owned.Add(mesh);
            // Every vertex gets white as its colour.
            Color[] colors = new Color[fortressSurface.vertices.Length];
            for (int j = 0; j < colors.Length; j++)
            {
                colors[j] = Color.white;
            }
            mesh.colors = colors;
            // Each tangent is the cross of world up with the normal, or world right when the
            // normal is nearly vertical, with w = 1. Example: normal (0,0,1) gives (1,0,0).
            Vector4[] tangents = new Vector4[fortressSurface.normals.Length];
            for (int k = 0; k < tangents.Length; k++)
            {
                Vector3 normal = fortressSurface.normals[k];
                Vector3 normalized = Vector3.Cross((Mathf.Abs(normal.y) < 0.99f) ? Vector3.up : Vector3.right, normal).normalized;
                tangents[k] = new Vector4(normalized.x, normalized.y, normalized.z, 1f);
            }
            mesh.tangents = tangents;
            // Textures are loaded per surface without caching, so a file named twice becomes two
            // separate textures.
            Texture2D texture = Texture(Path.Combine(directory, fortressSurface.texture));
            Texture2D emission = Texture(Path.Combine(directory, fortressSurface.emissionTexture));
            Material material = ((!(kind == "Hub") || !fortressSurface.name.Equals("glow", StringComparison.OrdinalIgnoreCase)) ? BehemothAllyTextureMaterial.Create("Fortress original " + fortressSurface.name, texture, emission, Color.white, Color.white, fortressSurface.fullBright, BehemothAssets.BodyMaterial) : BehemothFxMaterials.Create("Fortress hub original glow", texture, 3005, true));
            owned.Add(material);
            Transform obj = BehemothAssets.Child(template.transform, fortressSurface.name, Vector3.zero);
            obj.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            obj.gameObject.AddComponent<MeshRenderer>().sharedMaterial = material;
        }
        // The template is cached only after every surface is built. If a surface throws, the
        // objects already made stay in owned, but the kind is rebuilt on the next call.
        models.Add(kind, template);
        return template;
    }

    /// <summary>
    /// Collects all child mesh vertices in turret-base space into one bounds and clones the turret
    /// base. It scales the clone to unit height and places it with its base centred at the origin.
    /// Example: a height of 4, min y of -1 and centre x of 0.5 give scale 0.25 and local position
    /// (-0.125, 0.25, -centre z × 0.25).
    /// </summary>
    private static GameObject HubModel()
    {
        if (!BehemothAssets.Model)
        {
            throw new InvalidOperationException("The original Behemoth hub template is unavailable.");
        }
        Transform turretBase = BehemothVisualRig.Find(BehemothAssets.Model.transform, "turretbase");
        if (!turretBase)
        {
            throw new InvalidDataException("The original Behemoth HUB node is unavailable.");
        }
        Bounds bounds = default(Bounds);
        bool empty = true;
        MeshFilter[] meshFilters = turretBase.GetComponentsInChildren<MeshFilter>(true);
        foreach (MeshFilter meshFilter in meshFilters)
        {
            if (!meshFilter.sharedMesh)
            {
                continue;
            }
            Vector3[] vertices = meshFilter.sharedMesh.vertices;
            foreach (Vector3 vertex in vertices)
            {
                Vector3 point = turretBase.InverseTransformPoint(meshFilter.transform.TransformPoint(vertex));
                if (empty)
                {
                    bounds = new Bounds(point, Vector3.zero);
                    empty = false;
                }
                else
                {
                    bounds.Encapsulate(point);
                }
            }
        }
        if (empty || bounds.size.y <= 0.001f)
        {
            throw new InvalidDataException("The original Behemoth HUB mesh is empty.");
        }
        GameObject hub = new GameObject("Original Behemoth support hub");
        hub.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(hub);
        owned.Add(hub);
        GameObject obj = UnityEngine.Object.Instantiate<GameObject>(turretBase.gameObject, hub.transform, false);
        obj.name = "ExactBehemothHub";
        float scale = 1f / bounds.size.y;
        obj.transform.localScale = Vector3.one * scale;
        obj.transform.localRotation = Quaternion.identity;
        obj.transform.localPosition = new Vector3(-bounds.center.x, -bounds.min.y, -bounds.center.z) * scale;
        obj.SetActive(true);
        string directory = Path.Combine(BehemothAssets.Root, "Fortress");
        Texture2D stripes = Texture(Path.Combine(directory, "PlacedHubStripes.png"));
        Texture2D mask = Texture(Path.Combine(directory, "PlacedHubMask.png"));
        // Each original material maps to one red copy, so renderers that shared a material still
        // share its replacement.
        Dictionary<Material, Material> recoloured = new Dictionary<Material, Material>();
        Renderer[] renderers = obj.GetComponentsInChildren<Renderer>(true);
        foreach (Renderer hubRenderer in renderers)
        {
            Material[] sharedMaterials = hubRenderer.sharedMaterials;
            for (int j = 0; j < sharedMaterials.Length; j++)
            {
                Material original = sharedMaterials[j];
                if (original)
                {
                    if (!recoloured.TryGetValue(original, out var value))
                    {
                        value = BehemothPlacedHubMaterials.Red(original, stripes, mask);
                        recoloured.Add(original, value);
                        owned.Add(value);
                    }
                    sharedMaterials[j] = value;
                }
            }
            hubRenderer.sharedMaterials = sharedMaterials;
        }
        models.Add("Hub", hub);
        return hub;
    }

    private static Texture2D Texture(string path)
    {
        // The 2×2 size is only a placeholder; LoadImage resizes the texture to the image. The
        // texture has mipmaps and repeats.
        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
        texture.wrapMode = TextureWrapMode.Repeat;
        if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path)))
        {
            // The exception message is just the path of the image that failed to decode.
            throw new InvalidDataException(path);
        }
        owned.Add(texture);
        return texture;
    }

    /// <summary>
    /// Instantiates with the local transform kept under parent and activates the copy, because
    /// templates are stored inactive.
    /// </summary>
    internal static GameObject Clone(string kind, Transform parent)
    {
        GameObject obj = UnityEngine.Object.Instantiate<GameObject>(Model(kind), parent, false);
        obj.SetActive(true);
        return obj;
    }

    /// <summary>
    /// Destroys every owned object that still exists and empties both collections, so a later Model
    /// call builds its template again. Unity's Destroy takes effect at the end of the frame.
    /// </summary>
    internal static void Shutdown()
    {
        foreach (UnityEngine.Object item in owned)
        {
            if (item)
            {
                UnityEngine.Object.Destroy(item);
            }
        }
        owned.Clear();
        models.Clear();
    }
}
