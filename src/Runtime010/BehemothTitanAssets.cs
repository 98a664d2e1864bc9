/*
 * Loads the red titan's model file, checks it, and builds a hidden template object with one mesh
 * and material child per surface. It then registers the template, its placement data and a
 * portrait with the ally asset tables. Each spawned titan's BehemothTitanVisual copies the
 * template meshes and rewrites their vertices every frame from the clip frames chosen by its
 * playback pose. BehemothTitanFx.Receive turns network effect messages into pose snapshots, dying
 * smoke and arcs, sounds, lightning bolts and the explosion, whose colors
 * BehemothTitanBlastPalette shifts toward red. BehemothVoidClock schedules which of three spawn
 * kinds to release next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using R2API;
using RoR2;
using UnityEngine;
namespace NormeRix.Behemoth.Runtime010 {
  internal static class BehemothTitanAssets {
    /// <summary>
    /// Holds every texture, mesh, material and template object that Register and Texture create, so
    /// Shutdown can destroy them together.
    /// </summary>
    private static readonly List<UnityEngine.Object> owned =
        new List<UnityEngine.Object>();

    /// <summary>
    /// The parsed titan model. BehemothTitanVisual reads its vertices, waist anchors and clips, and
    /// Shutdown sets it back to null.
    /// </summary>
    internal static TitanModel Data;

    /// <summary>
    /// LoadImage replaces the 2x2 placeholder with the decoded image at its real size. The texture
    /// keeps mipmaps and repeats its UVs, and it is added to owned only after decoding succeeds.
    /// </summary>
    private static Texture2D Texture(string relative) {
      var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true) {
        name = relative,
        wrapMode = TextureWrapMode.Repeat
      };
      if (!ImageConversion.LoadImage(
              texture, File.ReadAllBytes(Path.Combine(
                           BehemothAssets.Root, relative)))) {
        throw new InvalidDataException("Invalid titan texture " + relative);
      }
      owned.Add(texture);
      return texture;
    }

    internal static void Register(Material source) {
      var json = Path.Combine(BehemothAssets.Root, "Titan/titan.json");
      Data = JsonUtility.FromJson<TitanModel>(File.ReadAllText(json));
      // The model must match fixed counts (1381 vertices, 5 surfaces, 6 clips) and a height within
      // .01 of BehemothTitanRules.Height, or loading stops before anything is built.
      if (Data == null || Data.schema != 1 || Data.vertices == null ||
          Data.vertices.Length != 1381 || Data.surfaces == null ||
          Data.surfaces.Length != 5 || Data.clips == null ||
          Data.clips.Length != 6 ||
          Mathf.Abs(Data.height - BehemothTitanRules.Height) > .01f) {
        throw new InvalidDataException(
            "Incomplete red titan asset set.");
      }
      if (Data.waistIndices == null || Data.waistIndices.Length == 0) {
        throw new InvalidDataException("Missing titan waist anchors.");
      }
      // WaistPosition and WaistArcPoint index the vertex and pose arrays with these anchors
      // without bounds checks, so every anchor must fall inside the vertex range.
      foreach (int i in Data.waistIndices) {
        if (i < 0 || i >= Data.vertices.Length) {
          throw new InvalidDataException("Invalid titan waist anchor.");
        }
      }
      // A clip needs at least two frames and a positive length for interpolation. Each frame
      // stores x, y, z for every vertex in one flat array, so 1381 vertices need 4143 values.
      foreach (var clip in Data.clips) {
        if (clip.frames == null || clip.frames.Length < 2 ||
            clip.seconds <= 0f) {
          throw new InvalidDataException("Invalid titan animation");
        }
        foreach (var frame in clip.frames) {
          if (frame.xyz == null ||
              frame.xyz.Length != Data.vertices.Length * 3) {
            throw new InvalidDataException("Incomplete titan pose");
          }
          foreach (float value in frame.xyz) {
            if (!BehemothTitanRules.Finite(value)) {
              throw new InvalidDataException(
                  "Invalid titan pose coordinate");
            }
          }
        }
      }
      // The template stays inactive, so its renderers never draw. DontDestroyOnLoad keeps it alive
      // across scene loads until Shutdown destroys it.
      var template = new GameObject(
          "Red Behemoth titan original mesh");
      template.SetActive(false);
      UnityEngine.Object.DontDestroyOnLoad(template);
      owned.Add(template);
      for (int index = 0; index < Data.surfaces.Length; index++) {
        var surface = Data.surfaces[index];
        // All surfaces share the single vertex array, so each surface needs one UV per vertex and
        // a triangle list whose length is a multiple of three.
        if (surface.uv == null ||
            surface.uv.Length != Data.vertices.Length ||
            surface.indices == null || surface.indices.Length % 3 != 0) {
          throw new InvalidDataException("Invalid titan surface");
        }
        foreach (int i in surface.indices) {
          if (i < 0 || i >= Data.vertices.Length) {
            throw new InvalidDataException("Invalid titan triangle");
          }
        }
        // Each surface mesh gets the full vertex array and differs only in its triangles. Vertex
        // order must therefore match the order of the clip frame data that later overwrites these
        // positions.
        var mesh = new Mesh {
          name = "Titan original surface " + index,
          vertices = Data.vertices,
          uv = surface.uv
        };
        mesh.SetTriangles(surface.indices, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        // Builds one tangent per vertex from its normal. The tangent is horizontal, (-z, 0, x),
        // unless the normal is nearly vertical (|y| >= .99); then it is (0, z, -y). For example,
        // normal (0, 1, 0) gives (0, 0, -1).
        var tangents = new Vector4[Data.vertices.Length];
        var normals = mesh.normals;
        for (int i = 0; i < tangents.Length; i++) {
          var normal = normals[i];
          var tangent = Math.Abs(normal.y) < .99f
              ? new Vector3(-normal.z, 0f, normal.x)
              : new Vector3(0f, normal.z, -normal.y);
          // A near-zero tangent, such as one from a zero normal, falls back to the X axis so
          // normalizing never divides by zero.
          tangent = Math.Abs(tangent.x) + Math.Abs(tangent.y) +
                            Math.Abs(tangent.z) < .00001f
                  ? new Vector3(1f, 0f, 0f)
                  : tangent.normalized;
          tangents[i] = new Vector4(tangent.x, tangent.y, tangent.z, 1f);
        }
        mesh.tangents = tangents;
        owned.Add(mesh);
        // Surface texture names are relative to the Titan folder. The emission texture is only
        // loaded for non-additive surfaces.
        var texture = Texture("Titan/" + surface.texture);
        // Additive surfaces become eye-glow effect materials. All others use the ally brush
        // material, built from the emission map, the fullBright flag and the caller's source
        // material.
        var material = surface.additive
            ? BehemothFxMaterials.Create(
                  "Titan original additive eye glow", texture,
                  3005, true)
            : BehemothAllyTextureMaterial.Create(
                  "Titan source brush " + index, texture,
                  Texture("Titan/" + surface.emission),
                  Color.white, Color.white, surface.fullBright, source);
        owned.Add(material);
        // Sets alpha to .3 on whichever of the two color properties the glow shader exposes.
        if (surface.additive) {
          foreach (string property in new[] {"_Color", "_TintColor"}) {
            if (material.HasProperty(property)) {
              material.SetColor(property,
                  new Color(1f, 1f, 1f, .3f));
            }
          }
        }
        // The child names "TitanSurface_" plus the index are the names BehemothTitanVisual.Bind
        // searches for to find each surface.
        var child = BehemothAssets.Child(
            template.transform, "TitanSurface_" + index, Vector3.zero);
        child.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        var meshRenderer =
            child.gameObject.AddComponent<MeshRenderer>();
        meshRenderer.sharedMaterial = material;
        // Additive glow surfaces cast no shadow; solid surfaces do.
        meshRenderer.shadowCastingMode = surface.additive
            ? UnityEngine.Rendering.ShadowCastingMode.Off
            : UnityEngine.Rendering.ShadowCastingMode.On;
      }
      var placementPath =
          Path.Combine(BehemothAssets.Root, "Vehicles/Titan.json");
      var placement = JsonUtility.FromJson<BehemothAllyModel>(
          File.ReadAllText(placementPath));
      // The placement file must describe a Titan whose height, width and length each lie within
      // .01 of the model's own values.
      if (placement == null || placement.kind != "Titan" ||
          Mathf.Abs(placement.height - Data.height) > .01f ||
          Mathf.Abs(placement.width - Data.width) > .01f ||
          Mathf.Abs(placement.length - Data.length) > .01f) {
        throw new InvalidDataException(
            "Titan placement dimensions do not match its model.");
      }
      BehemothAllyAssets.Data.Add(BehemothAllyKind.Titan, placement);
      BehemothAllyAssets.Models.Add(
          BehemothAllyKind.Titan, template);
      // The portrait also goes through Texture, so it is owned and destroyed by Shutdown.
      BehemothAllyAssets.Portraits.Add(
          BehemothAllyKind.Titan, Texture("HUD/AllyTitan.png"));
    }

    internal static void Shutdown() {
      // Unity's null check skips entries that were already destroyed elsewhere.
      foreach (var item in owned) {
        if (item) {
          UnityEngine.Object.Destroy(item);
        }
      }
      owned.Clear();
      Data = null;
    }
  }

  /// <summary>
  /// Each frame after Begin, pushes an explosion effect's renderer tints, particle colors and
  /// lights toward red and flame colors, and removes the whole effect once the cast scope changes.
  /// </summary>
  [DefaultExecutionOrder(1800)]
  public sealed class BehemothTitanBlastPalette : MonoBehaviour {
    private readonly MaterialPropertyBlock block =
        new MaterialPropertyBlock();
    /// <summary>
    /// When present, this effect recolors its own particles through the ParticleColor callback, so
    /// the generic particle pass below is skipped.
    /// </summary>
    private NormeRix.Behemoth.MegaBombV13.TU1MegaBombEffect animator;
    private Renderer[] renderers;
    private ParticleSystem[] systems;
    /// <summary>
    /// One reusable array per particle system, sized to its maxParticles, so GetParticles does not
    /// allocate each frame.
    /// </summary>
    private ParticleSystem.Particle[][] buffers;
    private Light[] lights;
    private BehemothCastScope scope;

    /// <summary>
    /// Must run before LateUpdate does anything, because renderers stays null until then. It also
    /// records the cast scope that the effect belongs to.
    /// </summary>
    internal void Begin() {
      animator = GetComponent<
          NormeRix.Behemoth.MegaBombV13.
              TU1MegaBombEffect>();
      if (animator) {
        animator.particleColor = ParticleColor;
      }
      scope = BehemothCastScope.Current;
      renderers = GetComponentsInChildren<Renderer>(true);
      // With an animator present, systems stays empty so particles are not recolored twice.
      systems = animator
          ? new ParticleSystem[0]
          : GetComponentsInChildren<ParticleSystem>(true);
      lights = GetComponentsInChildren<Light>(true);
      buffers = new ParticleSystem.Particle[systems.Length][];
      for (int i = 0; i < systems.Length; i++) {
        buffers[i] = new ParticleSystem.Particle[
            systems[i].main.maxParticles];
      }
    }

    /// <summary>
    /// Kind 5 passes through unchanged. Other colors are first rounded to 8-bit channels; heat is 1
    /// minus horizontal distance squared over 144, clamped. At x = 6, z = 0 that is 1 - 36/144 =
    /// .75, and at a radius of 12 or more it is 0.
    /// </summary>
    internal static Color ParticleColor(
        int kind, NormeRix.Behemoth.MegaBombV13.
                      TU1MegaBombPlan.Particle particle) {
      if (kind == 5) {
        return particle.Color;
      }
      var color = (Color)(Color32)particle.Color;
      float heat = Mathf.Clamp01(
          1f - (particle.Position.x * particle.Position.x +
                particle.Position.z * particle.Position.z) / 144f);
      BehemothTitanBlastRules.Flame(color.r, color.g, color.b,
          heat, out float r, out float g, out float b);
      return new Color(r, g, b, color.a);
    }

    private static Color Red(Color color, bool wave) {
      BehemothTitanBlastRules.Tint(color.r, color.g, color.b, wave,
          out float r, out float g, out float b);
      return new Color(r, g, b, color.a);
    }

    private void LateUpdate() {
      if (renderers == null) {
        return;
      }
      // A scope change means the cast this blast belonged to is over, so the whole effect object
      // is removed, not just this component.
      if (!scope.Matches(BehemothCastScope.Current)) {
        Destroy(gameObject);
        return;
      }
      // Particle renderers are recolored per particle below, and names that WhiteWall accepts keep
      // their own tint.
      foreach (var renderer in renderers) {
        if (!renderer || renderer is ParticleSystemRenderer) {
          continue;
        }
        var name = renderer.gameObject.name;
        if (BehemothTitanBlastRules.WhiteWall(name)) {
          continue;
        }
        renderer.GetPropertyBlock(block);
        // Names containing Blue, BLAST_WALL or Rays get the wave variant of the tint.
        var color = Red(
            block.GetColor("_TintColor"),
            name.Contains("Blue") || name.Contains("BLAST_WALL") ||
            name.Contains("Rays"));
        block.SetColor("_TintColor", color);
        renderer.SetPropertyBlock(block);
      }
      for (int s = 0; s < systems.Length; s++) {
        var system = systems[s];
        // The Wave_Spray system keeps its own colors.
        if (!system || system.gameObject.name == "Wave_Spray") {
          continue;
        }
        // Only the first count entries are live. Writing back with the same count keeps the
        // particle population unchanged.
        int count = system.GetParticles(buffers[s]);
        for (int i = 0; i < count; i++) {
          var particle = buffers[s][i];
          var color = (Color)particle.startColor;
          // Uses the same radial heat falloff as ParticleColor, with the 12-unit radius.
          float heat = Mathf.Clamp01(
              1f - (particle.position.x * particle.position.x +
                    particle.position.z * particle.position.z) / 144f);
          BehemothTitanBlastRules.Flame(
              color.r, color.g, color.b,
              heat, out float r, out float g, out float b);
          particle.startColor = new Color(r, g, b, color.a);
          buffers[s][i] = particle;
        }
        system.SetParticles(buffers[s], count);
      }
      foreach (var light in lights) {
        if (light) {
          // Every light is forced to a fixed orange-red each frame, overriding any color
          // animation.
          light.color = new Color(1f, .22f, .015f);
        }
      }
    }
  }

  /// <summary>
  /// One pose frame: x, y, z for each model vertex, packed as consecutive triples in vertex order.
  /// </summary>
  [System.Serializable]
  internal sealed class TitanFrame {
    public float[] xyz;
  }

  /// <summary>
  /// A named animation. BehemothTitanRules.Clip maps a pose to one of these names, seconds sets the
  /// clip length, and loop chooses wrap or clamp at the last frame.
  /// </summary>
  [System.Serializable]
  internal sealed class TitanClip {
    public string name;
    public float seconds;
    public bool loop;
    public TitanFrame[] frames;
  }

  /// <summary>
  /// One material group. Its texture and emission are file names in the Titan folder, additive
  /// selects the glow material, and indices holds triangles into the shared vertex array.
  /// </summary>
  [System.Serializable]
  internal sealed class TitanSurface {
    public string texture;
    public string emission;
    public bool fullBright;
    public bool additive;
    public Vector2[] uv;
    public int[] indices;
  }

  /// <summary>
  /// Root of titan.json, read by JsonUtility through its public fields. Schema must be 1, and
  /// width, height and length must match the placement file.
  /// </summary>
  [System.Serializable]
  internal sealed class TitanModel {
    public int schema;
    public float width;
    public float height;
    public float length;
    public int[] waistIndices;
    public Vector3[] vertices;
    public TitanSurface[] surfaces;
    public TitanClip[] clips;
  }

  /// <summary>
  /// Drives the titan's slow death: a death sound and waist smoke whose emission grows, plus four
  /// small red arcs that strengthen around the waist. It ends when the death time runs out, the
  /// titan visual goes away, the cast scope changes, or Stop is called.
  /// </summary>
  [DefaultExecutionOrder(1700)]
  public sealed class BehemothTitanDyingFx : MonoBehaviour {
    private BehemothTitanVisual visual;
    private GameObject root;
    private ParticleSystem smoke;
    private Material material;
    private BehemothRedBolt[] arcs;
    private float age;
    private BehemothCastScope scope;
    private BehemothAudioVoice voice;

    /// <summary>
    /// Ignores elapsed values that are not finite or fall outside [0, DeathSeconds). A repeated
    /// call on the same titan only moves age forward, so a late or duplicate message never restarts
    /// the effect.
    /// </summary>
    internal static void Ensure(BehemothTitanVisual target, float elapsed) {
      if (!target || !BehemothTitanRules.Finite(elapsed) ||
          elapsed < 0f || elapsed >= BehemothTitanRules.DeathSeconds) {
        return;
      }
      var current = target.GetComponent<BehemothTitanDyingFx>();
      if (current) {
        current.age = Mathf.Max(current.age, elapsed);
        return;
      }
      target.gameObject.AddComponent<BehemothTitanDyingFx>()
          .Begin(target, elapsed);
    }

    private void Begin(BehemothTitanVisual target, float elapsed) {
      visual = target;
      age = elapsed;
      scope = BehemothCastScope.Current;
      BehemothFx.Prepare();
      root = BehemothFx.New("Titan dying waist smoke and small arcs");
      root.transform.SetParent(target.transform, false);
      // The elapsed time is passed to the death sound along with the waist position.
      voice = BehemothAudio.Play(
          "TitanDeath", target.WaistPosition, false, null, .9f,
          false, 1f, elapsed);
      material = BehemothFxMaterials.Create(
          "Titan slow death smoke",
          BehemothFxSprites.Cloud.mainTexture, 3030, false);
      smoke = BehemothCoreParticles.Smoke(root.transform, material, 1.3f);
      smoke.transform.position = target.WaistPosition;
      var main = smoke.main;
      main.maxParticles = 160;
      main.startLifetime = new ParticleSystem.MinMaxCurve(2.0f, 3.5f);
      main.startSpeed = new ParticleSystem.MinMaxCurve(.6f, 1.4f);
      main.startSize = new ParticleSystem.MinMaxCurve(1.1f, 2.2f);
      main.startColor = new Color(.16f, .09f, .075f, .32f);
      arcs = new BehemothRedBolt[4];
      // Each arc gets its own copy of i, because the lambdas would otherwise all capture the
      // single loop variable and read its final value of 4. The seeds are 117 to 120.
      for (int i = 0; i < arcs.Length; i++) {
        int index = i;
        var node = new GameObject(
            "Small red dying waist arc");
        node.transform.SetParent(root.transform, false);
        arcs[i] = node.AddComponent<BehemothRedBolt>();
        arcs[i].Begin(() => Point(index, false),
            () => Point(index, true), .08f, 0f, (uint)(117 + i), true);
      }
    }

    /// <summary>
    /// Falls back to this component's position once the visual has been destroyed.
    /// </summary>
    private Vector3 Point(int index, bool end) {
      return visual
          ? visual.WaistArcPoint(index, end) : transform.position;
    }

    private void LateUpdate() {
      age += Time.deltaTime;
      // Once age reaches DeathSeconds the component removes itself, and OnDestroy then leaves the
      // death sound playing.
      if (!visual || !root || !scope.Matches(BehemothCastScope.Current) ||
          age >= BehemothTitanRules.DeathSeconds) {
        Destroy(this);
        return;
      }
      smoke.transform.position = visual.WaistPosition;
      var emission = smoke.emission;
      // Emission rises linearly from 5 to 14 per second and arc power from .4 to 1 over the death
      // time. Halfway through, that gives 9.5 and .7.
      emission.rateOverTime = Mathf.Lerp(
          5f, 14f, age / BehemothTitanRules.DeathSeconds);
      foreach (var bolt in arcs) {
        if (bolt) {
          bolt.SetPower(.4f + .6f * age / BehemothTitanRules.DeathSeconds);
        }
      }
    }

    /// <summary>
    /// Cancels the death early, for example when a different pose arrives, and cuts the sound at
    /// once.
    /// </summary>
    internal void Stop() {
      if (voice) {
        voice.Release();
      }
      Destroy(this);
    }

    private void OnDestroy() {
      if (age < BehemothTitanRules.DeathSeconds && voice) {
        voice.Release();
      }
      // Destroying root also removes the smoke system and arc objects parented under it.
      if (root) {
        Destroy(root);
      }
      if (material) {
        Destroy(material);
      }
    }
  }

  internal static class BehemothTitanFx {
    /// <summary>
    /// Dispatches one effect message by kind, and each branch returns after handling it. Owner and
    /// Target carry network instance ids, resolved through the server when it is active and through
    /// the client scene otherwise.
    /// </summary>
    internal static void Receive(BehemothFxMessage message) {
      if (message.Kind == BehemothFxKind.TitanPose) {
        var owner = new UnityEngine.Networking.NetworkInstanceId(
            message.Owner);
        var ownerObject = UnityEngine.Networking.NetworkServer.active
            ? UnityEngine.Networking.NetworkServer.FindLocalObject(owner)
            : UnityEngine.Networking.ClientScene.FindLocalObject(owner);
        var target = ownerObject
            ? ownerObject.GetComponentInChildren<BehemothTitanVisual>()
            : null;
        // Emitter carries the pose value. Dying effects start or stop only when the visual's
        // playback accepts the snapshot.
        if (target && target.Snapshot((BehemothTitanPose)
                message.Emitter, message.Life, message.Id)) {
          // Emitter value 4 starts or advances the dying effect, with Life as the elapsed time.
          // Any other accepted pose cancels a running one.
          if (message.Emitter == 4) {
            BehemothTitanDyingFx.Ensure(target, message.Life);
          } else {
            var dying = target.GetComponent<BehemothTitanDyingFx>();
            if (dying) {
              dying.Stop();
            }
          }
        }
        return;
      }
      if (message.Kind == BehemothFxKind.TitanRoar) {
        BehemothAudio.Play(
            "TitanRoar", message.Position, false, null, .8f);
        return;
      }
      if (message.Kind == BehemothFxKind.TitanDeath) {
        var owner = new UnityEngine.Networking.NetworkInstanceId(
            message.Owner);
        var ownerObject = UnityEngine.Networking.NetworkServer.active
            ? UnityEngine.Networking.NetworkServer.FindLocalObject(owner)
            : UnityEngine.Networking.ClientScene.FindLocalObject(owner);
        var target = ownerObject
            ? ownerObject.GetComponentInChildren<BehemothTitanVisual>()
            : null;
        // Without a local visual, only the death sound plays at the message position.
        if (target) {
          BehemothTitanDyingFx.Ensure(target, 0f);
        } else {
          BehemothAudio.Play(
              "TitanDeath", message.Position, false, null, .9f);
        }
        return;
      }
      if (message.Kind == BehemothFxKind.TitanStomp) {
        BehemothFx.Prepare();
        BehemothAudio.Play(
            BehemothConfig.ClearAntiAir.Value ? "AntiAirDry"
                : "AntiAirEcho", message.Position, false, null, 1f, true);
        // Eight bolts spread at 45-degree steps, reaching Size units out and raised .2. For i = 2
        // the angle is pi/2, so the end lands at Position + (0, .2, Size). Each bolt gets id Id +
        // i.
        for (int i = 0; i < 8; i++) {
          float angle = i * Mathf.PI / 4f;
          var end = message.Position + new Vector3(
              Mathf.Cos(angle) * message.Size, .2f,
              Mathf.Sin(angle) * message.Size);
          // start and end are declared inside the loop body, so each lambda captures its own pair.
          var start = message.Position;
          var bolt = BehemothFx.New(
              "Titan foot-contact ground lightning")
              .AddComponent<BehemothRedBolt>();
          bolt.Begin(() => start, () => end, .55f, message.Life,
              message.Id + (uint)i, false);
        }
        return;
      }
      if (message.Kind == BehemothFxKind.TitanLightning) {
        BehemothFx.Prepare();
        var owner = new UnityEngine.Networking.NetworkInstanceId(
            message.Target);
        // A Target of 0 means there is no target object, and the bolt ends at the fixed End point.
        var targetObject = message.Target == 0u ? null
            : UnityEngine.Networking.NetworkServer.active
                ? UnityEngine.Networking.NetworkServer.FindLocalObject(owner)
                : UnityEngine.Networking.ClientScene.FindLocalObject(owner);
        var body = targetObject
            ? targetObject.GetComponent<CharacterBody>() : null;
        var from = message.Position;
        var to = message.End;
        var bolt = BehemothFx.New("Titan stomp target lightning")
            .AddComponent<BehemothRedBolt>();
        // While the target body exists, the bolt's end follows its core position each time it is
        // read.
        bolt.Begin(() => from, () => body
            ? body.corePosition : to, message.Size, message.Life,
            message.Id, false);
        return;
      }
      if (message.Kind == BehemothFxKind.TitanExplosion) {
        BehemothFx.Prepare();
        BehemothAudio.Play(
            "TitanExplosion", message.Position, false, null, 1f, true);
        BehemothAudio.Play(
            "TitanNukeLayer", message.Position, false, null, 1f, true);
        BehemothMegaBombFx.SpawnTitan(message.Id, message.Position);
      }
    }
  }

  public sealed partial class BehemothTitanVisual : MonoBehaviour {
    /// <summary>
    /// Tracks pose and age from network snapshots, and tells this component when a footstep occurs.
    /// </summary>
    private readonly BehemothTitanPlayback playback =
        new BehemothTitanPlayback();
    /// <summary>
    /// Per-instance copies of the surface meshes, so vertex writes never touch the shared template.
    /// </summary>
    private Mesh[] meshes;
    private Vector3[] output;
    /// <summary>
    /// Snapshot of output taken at a pose change; it is the start point of the cross-fade.
    /// </summary>
    private Vector3[] blendFrom;
    private float naturalSpeed = 3.4f;
    private float speed;
    private Vector3 lastPosition;
    /// <summary>
    /// Cross-fade progress from 0 to 1, reached over BlendSeconds; 1 means no blending.
    /// </summary>
    private float blend = 1f;
    private BehemothTitanPose shownPose;
    private bool tracked;
    private const float BlendSeconds = .30f;
    private bool bound;
    /// <summary>
    /// True once output holds a computed pose; before that, the waist queries read the bind-pose
    /// vertices.
    /// </summary>
    private bool posed;

    /// <summary>
    /// Averages the waist anchor vertices in local space, using the live pose once posed, and
    /// converts the average to world space. Without anchors it returns the object's own position.
    /// </summary>
    internal Vector3 WaistPosition {
      get {
        var data = BehemothTitanAssets.Data;
        if (data == null || data.waistIndices == null ||
            data.waistIndices.Length == 0) {
          return transform.position;
        }
        var source = posed ? output : data.vertices;
        var local = Vector3.zero;
        foreach (int i in data.waistIndices) {
          local += source[i];
        }
        return transform.TransformPoint(
            local / data.waistIndices.Length);
      }
    }

    /// <summary>
    /// Takes the bounding box of the waist anchors and sets the arc height at 80 percent of it. Arc
    /// index k spans the angle k times 90 degrees, plus or minus .35 radians, pushed .55 beyond the
    /// box edge. Start and end also differ by .12 up and down.
    /// </summary>
    internal Vector3 WaistArcPoint(int index, bool end) {
      var data = BehemothTitanAssets.Data;
      if (data == null || data.waistIndices == null ||
          data.waistIndices.Length == 0) {
        return transform.position;
      }
      var source = posed ? output : data.vertices;
      var min = source[data.waistIndices[0]];
      var max = min;
      foreach (int i in data.waistIndices) {
        min = Vector3.Min(min, source[i]);
        max = Vector3.Max(max, source[i]);
      }
      var center = (min + max) * .5f;
      center.y = Mathf.Lerp(min.y, max.y, .8f);
      float angle = index * Mathf.PI * .5f + (end ? .35f : -.35f);
      var extent = (max - min) * .5f;
      return transform.TransformPoint(new Vector3(
          center.x + Mathf.Cos(angle) * (extent.x + .55f),
          center.y + (end ? .12f : -.12f),
          center.z + Mathf.Sin(angle) * (extent.z + .55f)));
    }

    /// <summary>
    /// Runs once model data exists. It finds each TitanSurface_ child, replaces its shared mesh
    /// with a dynamic copy, and sizes the pose buffers. A missing surface child throws.
    /// </summary>
    private void Bind() {
      if (bound || BehemothTitanAssets.Data == null) {
        return;
      }
      var data = BehemothTitanAssets.Data;
      var filters = GetComponentsInChildren<MeshFilter>(true);
      meshes = new Mesh[data.surfaces.Length];
      for (int i = 0; i < meshes.Length; i++) {
        var filter = Array.Find(filters,
            x => x.gameObject.name == "TitanSurface_" + i);
        if (!filter) {
          throw new InvalidDataException("Titan surface missing.");
        }
        meshes[i] = UnityEngine.Object.Instantiate(filter.sharedMesh);
        meshes[i].MarkDynamic();
        filter.sharedMesh = meshes[i];
      }
      output = new Vector3[data.vertices.Length];
      blendFrom = new Vector3[output.Length];
      bound = true;
      Measure(data);
    }

    internal bool Snapshot(
        BehemothTitanPose state, float elapsed, uint id) {
      return playback.Snapshot(state, elapsed, id);
    }

    private void LateUpdate() {
      // With no graphics device there is nothing to draw, so playback and posing are skipped
      // entirely.
      if (SystemInfo.graphicsDeviceType ==
          UnityEngine.Rendering.GraphicsDeviceType.Null) {
        return;
      }
      Bind();
      if (!bound) {
        return;
      }
      var position = transform.position;
      // The first frame only records the position. Later frames smooth the horizontal speed with
      // factor 1 - exp(-6 dt), about .095 at 60 fps. Jumps of 60 units per second or more are
      // ignored.
      if (tracked && Time.deltaTime > 0f) {
        var delta = position - lastPosition;
        delta.y = 0f;
        float instant = delta.magnitude / Time.deltaTime;
        if (instant < 60f) {
          speed = Mathf.Lerp(
              speed, instant,
              1f - Mathf.Exp(-6f * Time.deltaTime));
        }
      }
      lastPosition = position;
      tracked = true;
      // Advance returns true on the frames where a footstep should sound.
      if (playback.Advance(Time.deltaTime,
          BehemothTitanRules.WalkRate(speed, naturalSpeed))) {
        BehemothAudio.Play(
            "TitanStep", transform.position, false, null, .5f);
      }
      var data = BehemothTitanAssets.Data;
      var clipName = BehemothTitanRules.Clip(playback.Pose);
      var clip = Array.Find(
          data.clips, x => x.name == clipName);
      // Without a clip for the current pose, the previous vertices stay on the meshes.
      if (clip == null) {
        return;
      }
      // On a pose change, the last shown vertices become the blend start. The very first pose has
      // nothing to blend from, so blend starts at 1.
      if (playback.Pose != shownPose) {
        if (posed) {
          Array.Copy(output, blendFrom, output.Length);
        }
        blend = posed ? 0f : 1f;
        shownPose = playback.Pose;
      }
      // Sample returns a position in frame units. Its whole part picks the frame, and the next
      // frame wraps for looping clips or clamps at the last frame otherwise.
      float timeline = BehemothTitanRules.Sample(
          playback.Age, clip.seconds, clip.frames.Length, clip.loop);
      int from = (int)timeline;
      int to = clip.loop ? (from + 1) % clip.frames.Length
          : Math.Min(from + 1, clip.frames.Length - 1);
      float fraction = timeline - from;
      var previous = clip.frames[from].xyz;
      var next = clip.frames[to].xyz;
      for (int i = 0; i < output.Length; i++) {
        int coordinate = i * 3;
        output[i] = new Vector3(
            Mathf.Lerp(previous[coordinate], next[coordinate],
                fraction),
            Mathf.Lerp(previous[coordinate + 1],
                next[coordinate + 1], fraction),
            Mathf.Lerp(previous[coordinate + 2],
                next[coordinate + 2], fraction));
      }
      if (blend < 1f) {
        blend = Mathf.Min(
            1f, blend + Time.deltaTime / BlendSeconds);
        // Smoothstep eases the cross-fade: blend .25 gives .15625, and .5 gives .5.
        float smooth = blend * blend * (3f - 2f * blend);
        for (int i = 0; i < output.Length; i++) {
          output[i] = Vector3.LerpUnclamped(blendFrom[i],
              output[i], smooth);
        }
      }
      // All surfaces share the same vertex array, so every mesh receives the same output, with
      // bounds and normals recomputed from it.
      foreach (var mesh in meshes) {
        mesh.vertices = output;
        mesh.RecalculateBounds();
        mesh.RecalculateNormals();
      }
      posed = true;
    }

    private void OnDestroy() {
      if (meshes != null) {
        foreach (var mesh in meshes) {
          if (mesh) {
            UnityEngine.Object.Destroy(mesh);
          }
        }
      }
    }
  }

  /// <summary>
  /// Decides when to release up to three spawn kinds, which are tracked as bits 0 to 2 in the
  /// available, pending and introduced masks.
  /// </summary>
  internal sealed class BehemothVoidClock {
    private float age;
    private float nextWave;
    private float nextTry;
    private int pending;
    private int cursor;
    private int introduced;
    private float openingAt;

    internal int Wave { get; private set; }

    internal void Reset(float delay) {
      age = 0f;
      openingAt = delay;
      // No repeat wave is scheduled until the first kind has been introduced.
      nextWave = float.PositiveInfinity;
      nextTry = 0f;
      pending = 0;
      cursor = 0;
      introduced = 0;
      Wave = 0;
    }

    /// <summary>
    /// Returns the kind to spawn now, or -1. Invalid or non-positive dt, or running being false,
    /// returns -1 without advancing time.
    /// </summary>
    internal int Tick(
        float dt, bool running, int available, int alive, int cap,
        float interval, float chance, Func<float> roll) {
      if (!running || float.IsNaN(dt) || float.IsInfinity(dt) ||
          dt <= 0f) {
        return -1;
      }
      age += dt;
      // Kinds that are no longer available drop out of pending.
      pending &= available;
      // After the opening delay, available kinds that have never been introduced are made pending
      // at once, and each such frame counts as a wave.
      int fresh = age >= openingAt ? available & ~introduced : 0;
      if (fresh != 0) {
        if (introduced == 0) {
          // The first repeat wave comes max(15, interval) seconds after the first introduction.
          nextWave = age + Math.Max(15f, interval);
        }
        introduced |= fresh;
        pending |= fresh;
        Wave += 1;
      }
      // A repeat wave is considered only when nothing is pending. The roll is scaled by 100 and
      // compared with chance, so a roll of .3 against a chance of 40 starts a wave. Either way,
      // the next check is rescheduled.
      if (pending == 0 && available != 0 && age >= nextWave) {
        nextWave = age + Math.Max(15f, interval);
        if (roll() * 100f < chance) {
          pending = available;
          Wave += 1;
        }
      }
      // Spawns wait for room under the cap, and attempts are spaced at least 2 seconds apart.
      if (pending == 0 || alive >= cap || age < nextTry) {
        return -1;
      }
      nextTry = age + 2f;
      // Round-robin from cursor: with pending 0b101 and cursor 1, kind 1 is skipped, kind 2 is
      // returned, and cursor becomes 0.
      for (int offset = 0; offset < 3; offset++) {
        int kind = (cursor + offset) % 3;
        if ((pending & (1 << kind)) != 0) {
          cursor = (kind + 1) % 3;
          return kind;
        }
      }
      return -1;
    }

    /// <summary>
    /// The caller must report each spawn here. Until it does, the kind stays pending and can be
    /// returned again after the 2-second spacing.
    /// </summary>
    internal void Spawned(int kind) {
      pending &= ~(1 << kind);
    }
  }
}
