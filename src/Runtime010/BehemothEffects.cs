/*
 * Builds the particle materials, the shared billboard quad and a terrain-hugging landing ring for
 * Behemoth effects, and loads and checks the effect tuning JSON. BehemothFxMaterials.Create takes
 * the first supported shader from a fallback chain and applies one fixed vertex-colored blend
 * setup. BehemothFxSprites uses it to build textures and materials on first use, records each
 * created object in Owned, and Shutdown destroys them all. BehemothFxPlan.Load must succeed before
 * LightningLife or any reader of Data, because Data stays null until then. BehemothGroundMarker
 * rebuilds its ring mesh on every Show call by raycasting points around the landing surface.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using KinematicCharacterController;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace NormeRix.Behemoth.Runtime010 {
/// <summary>Shader configuration for the Cloud Remap particle materials.</summary>
internal static class BehemothFxMaterials {
    /// <summary>
    /// Tries the Cloud Remap shader first, then two fallbacks, and throws if none is supported, so
    /// callers get a usable material or an exception, never null. Every property goes through Set,
    /// which skips properties the chosen shader lacks, so a fallback shader takes only what it
    /// supports.
    /// </summary>
    internal static Material Create(string name, Texture texture, int queue, bool additive) {
        Shader shader = RoR2.LegacyShaderAPI.Find("Hopoo Games/FX/Cloud Remap");
        if (!shader || !shader.isSupported) shader = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
        if (!shader || !shader.isSupported) shader = Shader.Find("Sprites/Default");
        if (!shader || !shader.isSupported) throw new InvalidOperationException("No supported Behemoth particle shader could be loaded.");
        Material material = new Material(shader) { name = name, renderQueue = queue };
        Set(material, "_SrcBlend", 5f);
        // The additive flag changes only the destination blend factor. The landing ring passes
        // true and every sprite material passes false.
        Set(material, "_DstBlend", additive ? 1 : 10);
        Set(material, "_ZWrite", 0f);
        Set(material, "_Cull", 0f);
        Set(material, "_ZTest", 4f);
        Set(material, "_InvFade", 1f);
        Set(material, "_Boost", 1f);
        Set(material, "_AlphaBoost", 1f);
        Set(material, "_AlphaBias", 0f);
        Set(material, "_ExternalAlpha", 1f);
        Set(material, "_DisableRemapOn", 1f);
        Set(material, "_VertexColorOn", 1f);
        Set(material, "_VertexAlphaOn", 1f);
        Set(material, "_CloudsOn", 0f);
        Set(material, "_FadeCloseOn", 0f);
        // These keywords match the float toggles above: remapping and clouds off, vertex color and
        // vertex alpha on. Appearance then comes from mesh and renderer colors.
        material.EnableKeyword("DISABLEREMAP");
        material.EnableKeyword("VERTEXCOLOR");
        material.EnableKeyword("VERTEXALPHA");
        foreach (string keyword in new[] { "USE_CLOUDS", "FADECLOSE", "FRESNEL", "USE_UV1", "CLOUDOFFSET", "SOFTPARTICLES_ON" }) material.DisableKeyword(keyword);
        if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture);
        // The material's tint colors are forced to white, so color is set per renderer or per
        // vertex instead of per material.
        foreach (string property in new[] { "_Color", "_TintColor", "_EmColor", "_EmissionColor" }) if (material.HasProperty(property)) material.SetColor(property, Color.white);
        return material;
    }

    static void Set(Material material, string property, float value) { if (material.HasProperty(property)) material.SetFloat(property, value); }
}

/// <summary>Effect tuning data read from behemoth_fx.json.</summary>
[Serializable]
internal sealed class BehemothFxData {
    /// <summary>
    /// Load compares this against one exact string and rejects the file on any mismatch.
    /// </summary>
    public string version;
    public float shellCoreDiameter, shellHeadDiameter, shellHeadHaloScale, shellParticleSizeMin, shellParticleSizeMax, shellParticleLifetime, shellSmokeLifetime, shellEmissionPerMeter, shellHeadEmissionPerSecond;
    public float shellTraceLife, shellTraceWidth, teleportDelay, teleportFlashDuration, teleportArcDuration, teleportPulseRate, teleportBoltHeightMultiplier;
    public float teleportMainBoltWidth, teleportFlareScale, teleportBranchSpreadMin, teleportBranchSpreadMax;
    public int teleportBranchCount;
    public float[] teleportIntensityPulses;
}

/// <summary>
/// Holds the single loaded BehemothFxData as static state shared by all effect code.
/// </summary>
internal static class BehemothFxPlan {
    internal static BehemothFxData Data;
    internal static void Load(string root) {
        // A missing file surfaces as the exception from File.ReadAllText.
        Data = JsonUtility.FromJson<BehemothFxData>(File.ReadAllText(Path.Combine(root, "behemoth_fx.json")));
        // The file is accepted only if the version matches, teleportDelay is exactly zero, both
        // lifetimes and the flash duration are positive, the branch count is between 1 and 8, and
        // at least one intensity pulse is present. Other fields, such as teleportArcDuration, are
        // not range-checked.
        if (Data == null || Data.version != "0.3.5" || Data.teleportDelay != 0f || Data.shellParticleLifetime <= 0f || Data.shellSmokeLifetime <= 0f || Data.teleportFlashDuration <= 0f ||
            Data.teleportBranchCount < 1 || Data.teleportBranchCount > 8 || Data.teleportIntensityPulses == null || Data.teleportIntensityPulses.Length == 0)
            throw new InvalidDataException("Invalid Behemoth 0.3.5 effect data. Teleport movement must be instant.");
    }
    /// <summary>
    /// Total lightning lifetime. For example, a flash of 0.2 and an arc of 0.3 give 0.5 seconds.
    /// </summary>
    internal static float LightningLife { get { return Data.teleportFlashDuration + Data.teleportArcDuration; } }
    internal static float Hash(uint seed, int index) { return BehemothRules.LightningHash(seed, index); }
}

/// <summary>Particle materials and the camera-facing mesh used by all Behemoth effects.</summary>
internal static class BehemothFxSprites {
    /// <summary>
    /// Static and shared by every effect. These are null before Ensure runs and again after
    /// Shutdown.
    /// </summary>
    internal static Material Cloud, Smoke, Core, CoreVeil, Flare, Halo;
    internal static Mesh Quad;
    /// <summary>
    /// Every texture, material and mesh that Ensure creates, so Shutdown can destroy them in one
    /// pass.
    /// </summary>
    private static readonly List<UnityEngine.Object> Owned = new List<UnityEngine.Object>();

    internal static void Ensure() {
        // Smoke is not checked here, but it is rebuilt with the rest whenever any checked member
        // is missing.
        if (Cloud && Quad && Core && CoreVeil && Flare && Halo) return;
        // Clears leftovers from an earlier partial build first, so a rebuild does not stack a
        // second set of objects in Owned.
        Shutdown();
        Cloud = CreateMaterial("WhitePlume.png", 3001);
        // Smoke copies Cloud's shader, texture and settings. Its earlier render queue (2998
        // against 3001) makes it draw before the plume.
        Smoke = new Material(Cloud) { name = "Behemoth outer smoke", renderQueue = 2998 };
        Owned.Add(Smoke);
        Core = CreateMaterial("CoreDot.png", 3002);
        CoreVeil = CreateMaterial("SoftGlow.png", 3003);
        Flare = CreateMaterial("GroundFlare.png", 3002);
        // Halo loads its own copy of the SoftGlow texture. Queue 2999 puts it before Cloud, Core
        // and CoreVeil.
        Halo = CreateMaterial("SoftGlow.png", 2999);
        Quad = new Mesh { name = "Behemoth FX billboard" };
        // A unit square centered on the origin in the XY plane, so a sprite's transform scale is
        // its size in world units.
        Quad.vertices = new[] { new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0), new Vector3(.5f, .5f, 0), new Vector3(-.5f, .5f, 0) };
        Quad.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
        Quad.colors = new[] { Color.white, Color.white, Color.white, Color.white };
        Quad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
        Quad.RecalculateNormals(); Quad.RecalculateBounds();
        Owned.Add(Quad);
    }

    /// <summary>
    /// Reads a PNG from the FX folder under BehemothAssets.Root. LoadImage replaces the 2x2
    /// placeholder with the image's real size, and a read failure throws. The texture goes into
    /// Owned before the material that uses it.
    /// </summary>
    static Material CreateMaterial(string filename, int queue) {
        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = filename };
        texture.wrapMode = TextureWrapMode.Clamp;
        if (!texture.LoadImage(File.ReadAllBytes(Path.Combine(BehemothAssets.Root, "FX", filename))))
            throw new InvalidDataException("Could not read Behemoth particle texture " + filename);
        Owned.Add(texture);
        Material material = BehemothFxMaterials.Create("Behemoth " + filename, texture, queue, false);
        Owned.Add(material);
        return material;
    }

    /// <summary>
    /// Calls Ensure so sprites can be made without a separate setup step. The child shares one mesh
    /// and one material, so per-sprite color goes through BehemothFx.Tint rather than through edits
    /// to the shared material.
    /// </summary>
    internal static MeshRenderer Sprite(Transform parent, string name, Material material, Color color) {
        Ensure();
        GameObject quad = new GameObject(name);
        quad.transform.SetParent(parent, false);
        quad.AddComponent<MeshFilter>().sharedMesh = Quad;
        MeshRenderer renderer = quad.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        BehemothFx.Tint(renderer, color);
        return renderer;
    }

    internal static void Shutdown() {
        // Uses Destroy, so removal finishes at the end of the frame. The null check skips objects
        // that are already gone.
        foreach (UnityEngine.Object item in Owned) if (item) UnityEngine.Object.Destroy(item);
        Owned.Clear(); Halo = null; Flare = null; CoreVeil = null; Core = null; Smoke = null; Cloud = null; Quad = null;
    }
}

/// <summary>Terrain-hugging 64-segment landing ring.</summary>
public sealed class BehemothGroundMarker : MonoBehaviour {
    /// <summary>
    /// Buffers reused on every Show call, so rebuilding the ring does not allocate new lists.
    /// </summary>
    private readonly List<Vector3> vertices = new List<Vector3>();
    private readonly List<Color> colors = new List<Color>();
    private readonly List<int> indices = new List<int>();
    private Mesh mesh;
    private Material material;

    /// <summary>
    /// Hides the marker when there is no ground. Otherwise it creates the mesh, material and
    /// renderer once and rebuilds the geometry on every call.
    /// </summary>
    internal void Show(CharacterBody owner, BehemothPlacement landing) {
        if (!landing.HasGround) { gameObject.SetActive(false); return; }
        if (!mesh) {
            mesh = new Mesh { name = "Behemoth terrain-projected landing ring" };
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            material = BehemothFxMaterials.Create("Behemoth landing ring", Texture2D.whiteTexture, 3020, true);
            MeshRenderer renderer = gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }
        // The object sits on the landing surface and the vertices below are stored relative to it.
        transform.position = landing.Surface;
        vertices.Clear(); colors.Clear(); indices.Clear();
        // The ring radius is 1.5 times the motor radius but at least 3: a MotorRadius of 4 gives
        // 6, and 1 gives 3. The band is 0.32 wide.
        float radius = Mathf.Max(3f, BehemothConfig.MotorRadius * 1.5f), width = .32f;
        // Green when the body fits at the landing spot, red when it does not.
        Color color = landing.Fits ? new Color(.2f, 1f, .48f, .95f) : new Color(1f, .2f, .15f, .9f);
        // There are 65 entries because index 64 repeats angle 0, so segment 63 closes the loop
        // without wrapping the index.
        Vector3[] inner = new Vector3[65], outer = new Vector3[65];
        bool[] valid = new bool[65];
        for (int i = 0; i <= 64; i++) {
            float angle = i * Mathf.PI * 2f / 64f;
            Vector3 local = landing.Rotation * new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            Vector3 sample = landing.Surface + local * radius;
            // Each point casts downward from 2 above its position over a distance of 4. A point
            // with no hit, or on a surface steeper than normal.y 0.3, stays invalid and leaves a
            // gap.
            if (!BehemothTeleportPlacement.Ground(owner, sample + Vector3.up * 2f, 4f, out RaycastHit hit) || hit.normal.y < .3f) continue;
            valid[i] = true;
            // Lifted 0.09 along the surface normal so the band sits just above the terrain.
            Vector3 point = hit.point + hit.normal * .09f - landing.Surface;
            inner[i] = point - local * (width * .5f);
            outer[i] = point + local * (width * .5f);
        }
        for (int i = 0; i < 64; i++) {
            // A segment is drawn only when both ends are valid and their heights differ by at most
            // 1, so the ring breaks at ledges instead of stretching across them.
            if (!valid[i] || !valid[i + 1] || Mathf.Abs(inner[i].y - inner[i + 1].y) > 1f) continue;
            int first = vertices.Count;
            vertices.Add(inner[i]); vertices.Add(outer[i]); vertices.Add(inner[i + 1]); vertices.Add(outer[i + 1]);
            for (int j = 0; j < 4; j++) colors.Add(color);
            // Each segment is a quad made of two triangles over its four new vertices.
            indices.AddRange(new[] { first, first + 2, first + 1, first + 1, first + 2, first + 3 });
        }
        mesh.Clear(); mesh.SetVertices(vertices); mesh.SetColors(colors); mesh.SetTriangles(indices, 0); mesh.RecalculateBounds();
        // If every segment was skipped, the marker hides.
        gameObject.SetActive(indices.Count > 0);
    }

    /// <summary>
    /// Destroys only the mesh and material this component created.
    /// </summary>
    void OnDestroy() { if (mesh) Destroy(mesh); if (material) Destroy(material); }
}
}
