/*
 * Gives the on-foot citizen a custom vertex-animated body and a keyboard-driven construction mode.
 * BehemothCitizenContent clones the Commando body prefab, copies stats from the tank body, hides
 * its renderers, gives every skill slot a blocking skill family and attaches BehemothCitizenBody.
 * At Start, BehemothCitizenBody hides the Commando renderers, spawns a BehemothCitizen visual
 * under the model and, each LateUpdate, places, turns and drives that visual; if building the
 * visual throws, it restores the Commando renderers instead. BehemothCitizen loads shared JSON
 * frame data once, builds red-recolored meshes, and blends idle, walk and an optional button clip
 * at about 25 Hz. BehemothCitizenBuilder, for the local on-foot pilot, selects a build mode by
 * hotkey, borrows interaction and equipment, validates a raycast target against limits and the
 * latest deployment status, draws a line preview, and forwards confirmed requests to the pilot
 * controller.
 */
using System;
using System.IO;
using System.Linq;
using R2API;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

#nullable disable

namespace NormeRix.Behemoth.Runtime010
{

/// <summary>
/// All surfaces share one vertex array, so each pose update writes the same blended positions into
/// every surface mesh.
/// </summary>
public sealed class BehemothCitizen : MonoBehaviour
{
    /// <summary>
    /// Loaded on the first Build and shared by every citizen instance.
    /// </summary>
    private static CitizenData data;
    private Mesh[] meshes;
    private Material[] materials;
    /// <summary>
    /// Two textures per surface: the base map at index 2i and the emission map at 2i+1.
    /// </summary>
    private Texture2D[] textures;
    /// <summary>
    /// Per-instance working copy of the rest vertices, overwritten with the blended pose.
    /// </summary>
    private Vector3[] points;
    /// <summary>
    /// at is the unscaled time of the next allowed pose rebuild; idle and walk clocks advance
    /// independently so each clip keeps its own phase; walkBlend fades between 0 (idle) and 1
    /// (walk).
    /// </summary>
    private float at, idleClock, walkClock, walkBlend, buttonStarted;
    /// <summary>
    /// A negative end time means no button clip is playing until PlayButton sets one.
    /// </summary>
    private float buttonUntil = -1f;
    public bool Walking;
    /// <summary>
    /// Update plays the walk clip at Speed/3 times its normal rate, so 3 is the neutral speed.
    /// </summary>
    public float Speed = 3f;

    /// <summary>
    /// Built while inactive and activated only when a parent exists; if Build throws, the
    /// half-built object is destroyed and the exception propagates. The local offset lowers the
    /// visual 0.9 m under the parent.
    /// </summary>
    public static GameObject Create(Transform parent)
    {
        GameObject result = new GameObject("NormeRix red citizen");
        result.SetActive(false);
        result.transform.SetParent(parent, false);
        result.transform.localPosition = Vector3.down * 0.9f;
        try
        {
            result.AddComponent<BehemothCitizen>().Build();
            if (parent) result.SetActive(true);
            return result;
        }
        catch
        {
            Destroy(result);
            throw;
        }
    }

    /// <summary>
    /// Validation accepts schema 1 with vertices and two or three clips; Update uses clip 0 as
    /// idle, clip 1 as walk and clip 2 as the optional button action.
    /// </summary>
    private void Build()
    {
        if (data == null)
        {
            data = JsonUtility.FromJson<CitizenData>(
                File.ReadAllText(Path.Combine(BehemothAssets.Root, "Citizen/citizen.json")));
            if (data == null || data.schema != 1 || data.vertices == null
                || data.clips == null || data.clips.Length < 2 || data.clips.Length > 3)
                throw new InvalidDataException("Invalid original citizen animation data");
        }
        // Cloned so animating this instance leaves the shared rest vertices in data untouched.
        points = (Vector3[])data.vertices.Clone();
        meshes = new Mesh[data.surfaces.Length];
        materials = new Material[meshes.Length];
        textures = new Texture2D[meshes.Length * 2];
        for (int i = 0; i < meshes.Length; i++)
        {
            CitizenSurface surface = data.surfaces[i];
            GameObject go = new GameObject("Citizen surface " + i);
            go.transform.SetParent(transform, false);
            Mesh mesh = new Mesh
            {
                name = "Original citizen animated surface " + i,
                vertices = points,
                uv = surface.uv
            };
            mesh.SetTriangles(surface.indices, 0);
            mesh.RecalculateNormals();
            Tangents(mesh);
            mesh.RecalculateBounds();
            meshes[i] = mesh;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            for (int j = 0; j < 2; j++)
            {
                // The 2x2 size is a placeholder; LoadImage replaces it with the file's dimensions.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                texture.wrapMode = TextureWrapMode.Repeat;
                ImageConversion.LoadImage(texture, File.ReadAllBytes(
                    Path.Combine(BehemothAssets.Root, "Citizen", j == 0 ? surface.texture : surface.emission)));
                Color32[] pixels = texture.GetPixels32();
                // Every pixel is recolored before upload, for both the base and emission maps.
                for (int pixel = 0; pixel < pixels.Length; pixel++) pixels[pixel] = RedTeam(pixels[pixel]);
                texture.SetPixels32(pixels);
                // Regenerates mipmaps for the recolored pixels and keeps the texture readable.
                texture.Apply(true, false);
                textures[i * 2 + j] = texture;
            }
            Material material = BehemothAllyTextureMaterial.Create(
                "Red citizen " + i, textures[i * 2], textures[i * 2 + 1], Color.white, Color.white, false, BehemothAssets.BodyMaterial);
            materials[i] = material;
            go.AddComponent<MeshRenderer>().sharedMaterial = material;
        }
    }

    /// <summary>
    /// Turns blue-dominant pixels red and leaves the rest, including alpha, as they are. Example:
    /// (r 40, g 80, b 200) gives r = (600 + 80) / 4 = 170 with g and b set to 40, so (170, 40, 40).
    /// The result is at most (3·255 + 255) / 4 = 255, so it fits a byte; pixels where blue ties red
    /// are left alone.
    /// </summary>
    internal static Color32 RedTeam(Color32 pixel)
    {
        if (pixel.b > pixel.r && pixel.b >= pixel.g)
        {
            byte old = pixel.r;
            pixel.r = (byte)((3 * pixel.b + pixel.g) / 4);
            pixel.g = old;
            pixel.b = old;
        }
        return pixel;
    }

    /// <summary>
    /// Maps an ever-growing clock onto a looping clip. Example: 2 s clip, 50 frames, clock 3.3
    /// gives local 82.5, frame 82 % 50 = 32, next frame 33, blend 0.5; the last frame blends into
    /// frame 0.
    /// </summary>
    private static void Sample(CitizenClip clip, float clock, out float[] a, out float[] b, out float blend)
    {
        float local = clock / clip.seconds * clip.frames.Length;
        int frame = (int)local % clip.frames.Length;
        a = clip.frames[frame].xyz;
        b = clip.frames[(frame + 1) % clip.frames.Length].xyz;
        blend = local - (int)local;
    }

    /// <summary>
    /// Does nothing when the data has no third clip; otherwise opens a play window as long as that
    /// clip, measured in scaled time.
    /// </summary>
    internal void PlayButton()
    {
        if (data == null || data.clips.Length <= 2) return;
        buttonStarted = Time.time;
        buttonUntil = Time.time + data.clips[2].seconds;
    }

    /// <summary>
    /// The clocks advance every frame in scaled time, but the vertex rebuild is throttled to 25 per
    /// second of unscaled time. Walk rate example: Speed 6 gives 6/3 = 2x, clamped to 0.6–2.8x.
    /// walkBlend crosses its full range in 0.18 s.
    /// </summary>
    private void Update()
    {
        if (meshes == null) return;
        idleClock += Time.deltaTime;
        if (Walking) walkClock += Time.deltaTime * Mathf.Clamp(Speed / 3f, 0.6f, 2.8f);
        walkBlend = Mathf.MoveTowards(walkBlend, Walking ? 1f : 0f, Time.deltaTime / 0.18f);
        if (Time.unscaledTime < at) return;
        at = Time.unscaledTime + 1f / 25f;

        Sample(data.clips[0], idleClock, out float[] id0, out float[] id1, out float id);
        Sample(data.clips[1], walkClock, out float[] wa0, out float[] wa1, out float wa);
        bool action = Time.time < buttonUntil && data.clips.Length > 2;
        float[] bu0 = null, bu1 = null; float bu = 0f, amount = 0f;
        if (action)
        {
            float elapsed = Time.time - buttonStarted;
            // Elapsed time is capped just short of the clip length so the final sample cannot wrap
            // back to frame 0.
            Sample(data.clips[2], Mathf.Min(elapsed, data.clips[2].seconds - 0.001f), out bu0, out bu1, out bu);
            // Weight ramps up over the first 0.12 s and down over the last 0.12 s; e.g. 0.06 s
            // after start gives 0.5. A clip shorter than 0.24 s never reaches full weight.
            amount = Mathf.Min(1f, Mathf.Min(elapsed / 0.12f, (buttonUntil - Time.time) / 0.12f));
        }
        for (int i = 0; i < points.Length; i++)
        {
            // Frame data is a flat float array with three entries per vertex.
            int n = i * 3;
            Vector3 idle = new Vector3(
                Mathf.Lerp(id0[n], id1[n], id), Mathf.Lerp(id0[n + 1], id1[n + 1], id), Mathf.Lerp(id0[n + 2], id1[n + 2], id));
            Vector3 walk = new Vector3(
                Mathf.Lerp(wa0[n], wa1[n], wa), Mathf.Lerp(wa0[n + 1], wa1[n + 1], wa), Mathf.Lerp(wa0[n + 2], wa1[n + 2], wa));
            points[i] = Vector3.Lerp(idle, walk, walkBlend);
            // The button pose is layered over the idle/walk mix rather than replacing it.
            if (action)
            {
                Vector3 button = new Vector3(
                    Mathf.Lerp(bu0[n], bu1[n], bu), Mathf.Lerp(bu0[n + 1], bu1[n + 1], bu), Mathf.Lerp(bu0[n + 2], bu1[n + 2], bu));
                points[i] = Vector3.Lerp(points[i], button, amount);
            }
        }
        // Normals, tangents and bounds are recomputed after each deformation so lighting and
        // culling follow the pose.
        foreach (Mesh mesh in meshes)
        {
            mesh.vertices = points;
            mesh.RecalculateNormals();
            Tangents(mesh);
            mesh.RecalculateBounds();
        }
    }

    /// <summary>
    /// Builds an approximate tangent by crossing a reference axis with the normal; the right axis
    /// replaces up when the normal is within about 8° of vertical, where the cross with up would
    /// collapse toward zero.
    /// </summary>
    private static void Tangents(Mesh mesh)
    {
        Vector3[] normals = mesh.normals;
        Vector4[] tangents = new Vector4[normals.Length];
        for (int i = 0; i < tangents.Length; i++)
        {
            Vector3 n = normals[i];
            Vector3 t = Vector3.Cross(Mathf.Abs(n.y) < 0.99f ? Vector3.up : Vector3.right, n).normalized;
            tangents[i] = new Vector4(t.x, t.y, t.z, 1f);
        }
        mesh.tangents = tangents;
    }

    /// <summary>
    /// Frees only the meshes, materials and textures this instance created; the shared data object
    /// remains.
    /// </summary>
    private void OnDestroy()
    {
        if (meshes != null) foreach (Mesh i in meshes) if (i) Destroy(i);
        if (materials != null) foreach (Material i in materials) if (i) Destroy(i);
        if (textures != null) foreach (Texture2D i in textures) if (i) Destroy(i);
    }
}

internal static class BehemothCitizenContent
{
    internal static GameObject BodyPrefab;

    /// <summary>
    /// Copies each stat named in StatNames from the tank body, skipping null values, then clears
    /// the Commando renderers from view and blocks every skill slot with a single-variant family.
    /// </summary>
    internal static void Build(ContentPack pack, GameObject tank)
    {
        GameObject commando = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody");
        if (!commando) throw new InvalidOperationException("Commando citizen foundation unavailable");
        BodyPrefab = PrefabAPI.InstantiateClone(commando, "BehemothCitizenBody");
        CharacterBody body = BodyPrefab.GetComponent<CharacterBody>();
        foreach (string i in BehemothPilotSession.StatNames)
        {
            object value = BehemothApi.Get(tank.GetComponent<CharacterBody>(), i);
            if (value != null) BehemothApi.TrySet(body, i, value);
        }
        body.baseNameToken = "BEHEMOTH_CITIZEN_NAME";
        body.subtitleNameToken = "";
        body.preferredPodPrefab = null;
        Transform model = BodyPrefab.GetComponent<ModelLocator>().modelTransform;
        CharacterModel character = model.GetComponent<CharacterModel>();
        if (character)
        {
            // Cleared so the CharacterModel lists no Commando renderers before the default skin is
            // built.
            character.baseRendererInfos = Array.Empty<CharacterModel.RendererInfo>();
            BehemothContent.DefaultSkin(model.gameObject, character, "BehemothCitizenDefaultSkin");
        }
        foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
        {
            renderer.enabled = false;
            renderer.forceRenderingOff = true;
        }
        SkillFamily blocked = ScriptableObject.CreateInstance<SkillFamily>();
        blocked.name = "BehemothCitizenBlockedFamily";
        blocked.variants = new SkillFamily.Variant[]
        {
            new SkillFamily.Variant { skillDef = BehemothPilotingContent.BlockSkill }
        };
        SkillLocator locator = BodyPrefab.GetComponent<SkillLocator>();
        foreach (GenericSkill skill in new GenericSkill[] { locator.primary, locator.secondary, locator.utility, locator.special })
            if (skill) BehemothApi.Set(skill, "_skillFamily", blocked);
        pack.skillFamilies.Add(new SkillFamily[] { blocked });
        BodyPrefab.AddComponent<BehemothCitizenBody>();
        pack.bodyPrefabs.Add(new GameObject[] { BodyPrefab });
    }
}

public sealed class BehemothCitizenBody : MonoBehaviour
{
    private CharacterBody body;
    private GameObject visual;
    private BehemothCitizen animation;
    private Renderer[] nativeRenderers;
    private CharacterModel character;
    private CharacterModel.RendererInfo[] visibleRenderers;
    private Vector3 lastPosition;
    /// <summary>
    /// pendingBuild remembers a build animation requested before the visual existed; seenPosition
    /// stops the first velocity sample from measuring from the origin.
    /// </summary>
    private bool seenPosition, pendingBuild;

    /// <summary>
    /// The pilot camera reset is requested even with no graphics device, but all visual work is
    /// skipped then. On any failure the Commando renderers are turned back on and the model's
    /// renderer list is rebuilt from them.
    /// </summary>
    private void Start()
    {
        body = GetComponent<CharacterBody>();
        BehemothCameraPositioner.RequestPilotReset(body);
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
        Transform model = GetComponent<ModelLocator>().modelTransform;
        nativeRenderers = model.GetComponentsInChildren<Renderer>(true);
        foreach (Renderer renderer in nativeRenderers)
        {
            renderer.enabled = false;
            renderer.forceRenderingOff = true;
        }
        character = model.GetComponent<CharacterModel>();
        try
        {
            visual = BehemothCitizen.Create(model);
            animation = visual.GetComponent<BehemothCitizen>();
            visibleRenderers = visual.GetComponentsInChildren<Renderer>(true)
                .Select(BehemothSurfaceAppearance.RendererInfo).ToArray();
            if (character) character.baseRendererInfos = visibleRenderers;
            Pose();
            // Replays a build animation requested through PlayBuildAnimation before Start ran.
            if (pendingBuild) { pendingBuild = false; animation.PlayButton(); }
        }
        catch (Exception exception)
        {
            if (visual) Destroy(visual);
            visual = null; animation = null;
            foreach (Renderer renderer in nativeRenderers)
            {
                if (renderer)
                {
                    renderer.enabled = true;
                    renderer.forceRenderingOff = false;
                }
            }
            if (character) character.baseRendererInfos = nativeRenderers.Select(BehemothSurfaceAppearance.RendererInfo).ToArray();
            BehemothPlugin.Log.LogError("Soldier presentation failed; visible Commando fallback retained: " + exception);
        }
    }

    internal void PlayBuildAnimation()
    {
        if (animation) animation.PlayButton(); else pendingBuild = true;
    }

    private void LateUpdate() { Pose(); }

    /// <summary>
    /// Re-hides the native renderers and reassigns the renderer list on every call, not only at
    /// Start. The world position set here overrides the local offset from Create, placing the
    /// visual 3 cm above the feet.
    /// </summary>
    private void Pose()
    {
        if (!body || !visual) return;
        if (nativeRenderers != null) foreach (Renderer renderer in nativeRenderers)
        {
            if (renderer)
            {
                renderer.enabled = false;
                renderer.forceRenderingOff = true;
            }
        }
        if (character) character.baseRendererInfos = visibleRenderers;
        visual.transform.position = body.footPosition + Vector3.up * 0.03f;
        Vector3 moved = Vector3.ProjectOnPlane(transform.position - lastPosition, Vector3.up);
        // A horizontal jump of 4 m or more in one frame counts as a teleport and yields zero
        // velocity; otherwise e.g. 0.1 m in 0.02 s gives 5 m/s.
        Vector3 velocity = seenPosition && Time.deltaTime > 0f && moved.sqrMagnitude < 16f
            ? moved / Time.deltaTime : Vector3.zero;
        lastPosition = transform.position;
        seenPosition = true;
        // Faces the input move direction, falling back to measured velocity; the 0.01 square
        // threshold means 0.1 m/s or 0.1 input length.
        Vector3 aim = body.inputBank ? Vector3.ProjectOnPlane(body.inputBank.moveVector, Vector3.up) : Vector3.zero;
        if (aim.sqrMagnitude < 0.01f) aim = velocity;
        if (aim.sqrMagnitude > 0.01f) visual.transform.rotation = Quaternion.LookRotation(aim);
        if (animation)
        {
            // Uses the larger of the measured and motor horizontal speeds, so either source alone
            // can start the walk clip.
            animation.Speed = Mathf.Max(
                velocity.magnitude,
                body.characterMotor ? Vector3.ProjectOnPlane(body.characterMotor.velocity, Vector3.up).magnitude : 0f);
            animation.Walking = aim.sqrMagnitude > 0.01f && animation.Speed > 0.1f;
        }
    }
}

/// <summary>
/// Runs its Update before default-order scripts. Blocking is true while a build mode is selected or
/// interaction and equipment are still borrowed.
/// </summary>
[DefaultExecutionOrder(-400)]
public sealed class BehemothCitizenBuilder : MonoBehaviour
{
    internal bool Blocking { get { return mode >= 0 || borrowed; } }
    private CharacterBody body;
    private BehemothPilotController pilot;
    /// <summary>
    /// -1 means no mode; 0 fortress, 1 support hub, 2 drop zone and 3 turret, per the G, H, J and B
    /// keys.
    /// </summary>
    private int mode = -1;
    /// <summary>
    /// yaw moves in 15° steps; scale (modes 0 and 1) and wallScale (mode 0) both stay within 0.3–1.
    /// </summary>
    private float yaw, scale = 0.6f, wallScale = 0.6f;
    private byte zones, reservedZones, charges = 3, turrets;
    private uint mapZones;
    private uint statusSequence;
    private BehemothCastScope statusScope;
    private bool hasStatus;
    private string notice = "", placementNote = "Aim at a supported surface";
    private Vector3 point;
    private bool valid;
    private LineRenderer preview;
    private InteractionDriver interaction;
    private EquipmentSlot equipment;
    private bool borrowed, interactionEnabled, equipmentEnabled;

    private void Awake()
    {
        body = GetComponent<CharacterBody>();
        pilot = GetComponent<BehemothPilotController>();
    }

    private bool Local => body && body.isPlayerControlled && body.hasEffectiveAuthority
        && pilot && pilot.Mode == BehemothPilotMode.OnFoot && GetComponent<BehemothCitizenBody>();

    /// <summary>
    /// Drops invalid reports and, within the same scope, any report not newer than the stored one;
    /// e.g. with stored sequence 7, 6 and 7 are ignored and 8 is applied. A report from a different
    /// scope is accepted at any sequence.
    /// </summary>
    internal void Status(BehemothDeploymentStatus status)
    {
        if (!status.Valid() || (hasStatus && statusScope.Matches(status.Scope)
            && status.Sequence <= statusSequence)) return;
        hasStatus = true;
        statusScope = status.Scope;
        statusSequence = status.Sequence;
        zones = status.ActiveZones; reservedZones = status.ReservedZones; mapZones = status.MapZones;
        charges = status.Charges; turrets = status.Turrets;
    }

    /// <summary>
    /// Build input is refused while not local, without a run, dead, paused, with a visible cursor,
    /// while the piloting manager is locked, while a local user's UI holds the cursor, or while a
    /// text field has focus.
    /// </summary>
    private bool Available()
    {
        if (!Local || !Run.instance || !body.healthComponent || !body.healthComponent.alive
            || Time.timeScale <= 0f || Cursor.visible || BehemothPilotingManager.Locked)
            return false;
        foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList)
            if (user.cachedBody == body && user.eventSystem && user.eventSystem.cursorOpenerCount > 0)
                return false;
        EventSystem eventSystem = EventSystem.current;
        GameObject selected = eventSystem ? eventSystem.currentSelectedGameObject : null;
        return !selected || (!selected.GetComponent<InputField>() && !selected.GetComponent<TMP_InputField>());
    }

    /// <summary>
    /// Pressing the active mode's key again with a valid target confirms. The first selection
    /// records whether InteractionDriver and EquipmentSlot were enabled before disabling them, so
    /// ReleaseInteraction can restore those exact states.
    /// </summary>
    private void Select(int next)
    {
        if (mode == next && valid) { Confirm(); return; }
        mode = next;
        if (!borrowed)
        {
            interaction = GetComponent<InteractionDriver>();
            equipment = GetComponent<EquipmentSlot>();
            if (interaction) interactionEnabled = interaction.enabled;
            if (equipment) equipmentEnabled = equipment.enabled;
            borrowed = true;
        }
        if (interaction) interaction.enabled = false;
        if (equipment) equipment.enabled = false;
    }

    /// <summary>
    /// Unless forced, restoration waits until no mode is active and E, Q and the interact input are
    /// all released, so a key held from build mode does not reach the restored components.
    /// </summary>
    private void ReleaseInteraction(bool force = false)
    {
        if (!borrowed || (!force && (mode >= 0 || Input.GetKey(KeyCode.E) || Input.GetKey(KeyCode.Q)
            || (body && body.inputBank && body.inputBank.interact.down)))) return;
        if (interaction) interaction.enabled = interactionEnabled;
        if (equipment) equipment.enabled = equipmentEnabled;
        borrowed = false;
        interaction = null;
        equipment = null;
    }

    private void Update()
    {
        // Runs first each frame so components borrowed by an earlier cancel or confirm are
        // returned once the keys come up.
        ReleaseInteraction();
        if (!Available()) { Cancel(); return; }
        if (Input.GetKeyDown(KeyCode.G)) Select(0);
        if (Input.GetKeyDown(KeyCode.H)) Select(1);
        if (Input.GetKeyDown(KeyCode.J)) Select(2);
        if (Input.GetKeyDown(KeyCode.B)) Select(3);
        if (mode < 0) return;
        if (Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(1)) { Cancel(); return; }
        if (Input.GetKeyDown(KeyCode.R)) yaw = (yaw + 15f) % 360f;
        // Each wheel notch changes scale by 0.05; e.g. 0.6 plus two notches gives 0.7.
        if (mode < 2) scale = Mathf.Clamp(scale + Input.mouseScrollDelta.y * 0.05f, 0.3f, 1f);
        if (mode == 0)
        {
            if (Input.GetKeyDown(KeyCode.E)) wallScale = Mathf.Min(1f, wallScale + 0.1f);
            if (Input.GetKeyDown(KeyCode.Q)) wallScale = Mathf.Max(0.3f, wallScale - 0.1f);
        }
        Ray ray = RoR2.CameraRigController.ModifyAimRayIfApplicable(
            body.inputBank.GetAimRay(), gameObject, out float cameraDistance);
        valid = false;
        Vector3[] corners = null;
        // The reach grows with the camera offset returned by ModifyAimRayIfApplicable.
        if (Physics.Raycast(ray, out RaycastHit raycast, 180f + cameraDistance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
        {
            point = raycast.point;
            // Fortress validity and wall corners come from Layout; a hub snaps the point to the
            // ground; drop zones and turrets also set placementNote for the HUD.
            if (mode == 0) valid = BehemothFortressManager.Layout(point, yaw, scale, out corners, out _);
            else if (mode == 1) valid = BehemothFortressManager.Ground(point, out point);
            else valid = BehemothDeploymentPlacement.Evaluate(
                body, mode == 3 ? BehemothAllyKind.Turret : BehemothAllyKind.DropZone, point,
                out _, out placementNote, true);
        }
        // Turrets use their balance range; every other mode is limited to 180 m from the body
        // core.
        float maximumDistance = mode == 3
            ? BehemothAllyBalance.PlacementRange(BehemothAllyKind.Turret) : 180f;
        if ((point - body.corePosition).sqrMagnitude > maximumDistance * maximumDistance)
            valid = false;
        BehemothFortressManager.Counts(out int fortresses, out int hubs);
        // Limits: 4 hubs in total for fortresses and support hubs, 3 fortresses, turret stock
        // above zero with fewer than 3 turrets, and fewer than 2 reserved drop-zone slots.
        if ((mode < 2 && (hubs >= 4 || (mode == 0 && fortresses >= 3)))
            || (mode == 3 && (charges == 0 || turrets >= 3))
            || (mode == 2 && reservedZones >= 2))
            valid = false;
        // Created on first use; OnDisable destroys it.
        if (!preview)
        {
            GameObject go = new GameObject("Citizen construction preview");
            preview = BehemothFx.Line(go.transform, 0.13f, Color.green, Color.green);
            preview.loop = true;
        }
        preview.enabled = true;
        preview.startColor = preview.endColor = valid
            ? new Color(0.15f, 1f, 0.2f, 0.7f) : new Color(1f, 0.1f, 0.1f, 0.7f);
        // Each wall edge is drawn as a closed five-point rectangle: base a to b, up, back along
        // the top, down to a; 4 corners give 20 points.
        if (mode == 0 && corners != null)
        {
            preview.positionCount = corners.Length * 5;
            float height = (BehemothConfig.Height * wallScale);
            for (int i = 0; i < corners.Length; i++)
            {
                Vector3 a = corners[i] + Vector3.up * 0.15f;
                Vector3 b = corners[(i + 1) % corners.Length] + Vector3.up * 0.15f;
                preview.SetPosition(i * 5, a);
                preview.SetPosition(i * 5 + 1, b);
                preview.SetPosition(i * 5 + 2, b + Vector3.up * height);
                preview.SetPosition(i * 5 + 3, a + Vector3.up * height);
                preview.SetPosition(i * 5 + 4, a);
            }
        }
        else
        {
            // Otherwise a 64-point ring in 5.625° steps, 0.2 m above the point, with the hub
            // shield radius, 3.5 m for turrets or 12 m for drop zones.
            preview.positionCount = 64;
            float range = mode == 1 ? BehemothFortressRules.HubRange(scale)
                : mode == 3 ? 3.5f : 12f;
            for (int i = 0; i < 64; i++)
            {
                float angle = i * Mathf.PI / 32f;
                preview.SetPosition(i, point + new Vector3(Mathf.Cos(angle) * range, 0.2f, Mathf.Sin(angle) * range));
            }
        }
        // Primary fire confirms only while the target is valid.
        if (body.inputBank.skill1.justPressed && valid) Confirm();
    }

    private void Confirm()
    {
        // Passes every mode setting even when the mode does not use some of them.
        pilot.BuildCitizen(mode, point, yaw, scale, wallScale);
        notice = "Construction requested. Map limits: 3 fortresses / 4 total hubs.";
        Cancel();
    }

    /// <summary>
    /// Release is not forced here, so it may be deferred to a later Update while a key is still
    /// held.
    /// </summary>
    private void Cancel()
    {
        mode = -1;
        if (preview) preview.enabled = false;
        ReleaseInteraction();
    }

    /// <summary>
    /// Shows the mode menu and counters when idle and mode-specific controls while placing; e.g.
    /// scale 0.6 shows a 66 m fortress base.
    /// </summary>
    private void OnGUI()
    {
        if (!Local || !Run.instance || Cursor.visible) return;
        BehemothFortressManager.Counts(out int fortresses, out int hubs);
        string text = mode < 0
            ? "CITIZEN: G Fortress | H Support hub | J Drop zone | B Turret\n"
                + "Zones (" + zones + " active / " + reservedZones + " slots of 2; map "
                + mapZones + ") | B Turret (" + turrets + "/3, stock " + charges + "/3)\n" + notice
            : (mode == 0 ? "FORTRESS | wheel: base " + (110f * scale).ToString("0")
                + " m | E/Q: wall height/thickness " + (BehemothConfig.Height * wallScale).ToString("0.0") + " m"
              : mode == 1 ? "SUPPORT HUB | wheel: shield radius " + BehemothFortressRules.HubRange(scale).ToString("0") + " m | 10,000 HP"
              : (mode == 3 ? "FIXED TURRET | B / M1 confirm"
                : "DROP ZONE | " + zones + " active / " + reservedZones + " reserved slots of 2; map "
                  + mapZones));
        text += " | Map: " + fortresses + "/3 fortresses, " + hubs + "/4 hubs";
        if (mode >= 0) text += "\nR rotate | M1 / same key confirm | Right-click/Escape cancel | "
            + (valid ? "Ready" : hubs >= 4 && mode < 2 ? "Map hub limit reached"
              : fortresses >= 3 && mode == 0 ? "Map fortress limit reached"
              : mode == 3 && (charges == 0 || turrets >= 3) ? "Turret stock/unit limit reached"
              : mode == 2 && reservedZones >= 2 ? "Two drop-zone slots occupied"
              : mode >= 2 ? placementNote : "Aim at a supported surface");
        GUI.Box(new Rect(Screen.width * 0.5f - 430f, Screen.height - 225, 860f, 88f), text);
    }

    /// <summary>
    /// Forces interaction and equipment back to their recorded states and removes the unparented
    /// preview object.
    /// </summary>
    private void OnDisable()
    {
        Cancel(); ReleaseInteraction(true);
        if (preview) Destroy(preview.gameObject);
    }
}

} // namespace NormeRix.Behemoth.Runtime010
