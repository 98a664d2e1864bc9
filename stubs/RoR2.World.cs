// Stand-in for the host game's run and world (RoR2): run, stage, director and summons, local user, camera rig,
// HUD, chat and interactables, written from the plugin's calls. Fields the plugin reads by name keep those names.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using RoR2.ConVar;
using RoR2.ExpansionManagement;
using RoR2.Navigation;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class Run : NetworkBehaviour
    {
        public static Run instance { get; private set; }
        public static event Action<Run> onRunStartGlobal, onRunDestroyGlobal;
        public ulong seed;
        public int stageClearCount;
        public float fixedTime, difficultyCoefficient = 1f;
        public List<ExpansionDef> enabledExpansions = new List<ExpansionDef>();

        public bool IsExpansionEnabled(ExpansionDef expansionDef) => expansionDef && enabledExpansions.Contains(expansionDef);
        // Costs grow with the difficulty, which grows by a tenth each minute and by half each cleared stage.
        public int GetDifficultyScaledCost(int baseCost) => (int)(baseCost * difficultyCoefficient);

        void OnEnable() => instance = this;
        void OnDisable() { if (instance == this) instance = null; }
        void Start() => onRunStartGlobal?.Invoke(this);
        void OnDestroy() => onRunDestroyGlobal?.Invoke(this);
        /// <summary>
        /// In this stub the coefficient grows linearly with time and stage count. The game's Run
        /// also weighs the player count and the chosen difficulty, and it grows the stage part by a
        /// factor for each cleared stage.
        /// </summary>
        void FixedUpdate()
        {
            fixedTime += Time.fixedDeltaTime;
            difficultyCoefficient = 1f + 0.1f * fixedTime / 60f + 0.5f * stageClearCount;
        }
    }

    public enum SceneType { Stage = 1 }

    public class SceneDef : ScriptableObject
    {
        public string cachedName;
        public SceneType sceneType = SceneType.Stage;
        public bool isOfflineScene;
    }

    public class Stage : MonoBehaviour
    {
        public static Stage instance { get; private set; }
        public SceneDef sceneDef;
        public bool completed;
        void OnEnable() => instance = this;
        void OnDisable() { if (instance == this) instance = null; }
    }

    public class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance { get; private set; }
        public SceneDef sceneDef;
        public NodeGraph groundNodes;
        void OnEnable() => instance = this;
        void OnDisable() { if (instance == this) instance = null; }
    }

    // A real xoroshiro128+ generator, its two state words seeded from one value through splitmix64.
    public class Xoroshiro128Plus
    {
        ulong s0, s1;
        public Xoroshiro128Plus(ulong seed) { s0 = SplitMix(ref seed); s1 = SplitMix(ref seed); }
        static ulong SplitMix(ref ulong x)
        {
            ulong z = x += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }
        static ulong Rotl(ulong x, int k) => (x << k) | (x >> (64 - k));
        public ulong nextUlong
        {
            get
            {
                ulong a = s0, b = s1, result = a + b;
                b ^= a; s0 = Rotl(a, 24) ^ b ^ (b << 16); s1 = Rotl(b, 37);
                return result;
            }
        }
        public float nextNormalizedFloat => (nextUlong >> 40) * (1f / 16777216f);
        public float RangeFloat(float min, float max) => min + (max - min) * nextNormalizedFloat;
    }

    public class SpawnCard : ScriptableObject { public GameObject prefab; }
    public class CharacterSpawnCard : SpawnCard { }

    public class DirectorPlacementRule
    {
        public enum PlacementMode { Approximate = 1 }
        public PlacementMode placementMode;
        public Vector3 position;
        public float minDistance, maxDistance;
        public bool preventOverhead;
    }

    public class DirectorSpawnRequest
    {
        public SpawnCard spawnCard;
        public DirectorPlacementRule placementRule;
        public Xoroshiro128Plus rng;
        public TeamIndex? teamIndexOverride;
        public bool ignoreTeamMemberLimit;
        public DirectorSpawnRequest(SpawnCard spawnCard, DirectorPlacementRule placementRule, Xoroshiro128Plus rng)
        { this.spawnCard = spawnCard; this.placementRule = placementRule; this.rng = rng; }
    }

    public class DirectorCore : MonoBehaviour
    {
        public static DirectorCore instance { get; private set; }
        void OnEnable() => instance = this;
        void OnDisable() { if (instance == this) instance = null; }

        // Places the card's master on the ground (Approximate: a random spot of the ring around the target, tried
        // a few times; Direct: the target itself), spawns it and its body there and returns the master's object.
        public GameObject TrySpawnObject(DirectorSpawnRequest request)
        {
            var rule = request.placementRule;
            if (request.spawnCard == null || !request.spawnCard.prefab || rule == null) return null;
            var team = request.teamIndexOverride ?? TeamIndex.Monster;
            if (!request.ignoreTeamMemberLimit && MasterSummon.TeamFull(team)) return null;
            var rng = request.rng ?? new Xoroshiro128Plus(0);
            Vector3 center = rule.position;
            for (int attempt = 0; attempt < 8; attempt++)
            {
                Vector3 point = center;
                if (rule.placementMode == DirectorPlacementRule.PlacementMode.Approximate)
                {
                    float angle = rng.RangeFloat(0f, 2f * Mathf.PI), distance = rng.RangeFloat(rule.minDistance, rule.maxDistance);
                    point = center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance;
                }
                if (!Physics.Raycast(point + Vector3.up * 100f, Vector3.down, out RaycastHit hit, 200f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                if (rule.preventOverhead && hit.point.y > center.y + 10f) continue;
                return MasterSummon.Spawn(request.spawnCard.prefab, hit.point, Quaternion.Euler(0f, rng.RangeFloat(0f, 360f), 0f), team, null);
            }
            return null;
        }
    }

    public class MasterSummon
    {
        public const int TeamMemberLimit = 40;
        public GameObject masterPrefab;
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public GameObject summonerBodyObject;
        public TeamIndex? teamIndexOverride;
        public bool ignoreTeamMemberLimit;
        public bool? useAmbientLevel;

        public CharacterMaster Perform()
        {
            if (!masterPrefab) return null;
            var summonerTeam = summonerBodyObject ? summonerBodyObject.GetComponent<TeamComponent>() : null;
            var team = teamIndexOverride ?? (summonerTeam ? summonerTeam.teamIndex : TeamIndex.Neutral);
            if (!ignoreTeamMemberLimit && TeamFull(team)) return null;
            var spawned = Spawn(masterPrefab, position, rotation, team, summonerBodyObject);
            return spawned ? spawned.GetComponent<CharacterMaster>() : null;
        }

        internal static bool TeamFull(TeamIndex team)
            => CharacterBody.readOnlyInstancesList.Count(b => b && b.teamComponent && b.teamComponent.teamIndex == team) >= TeamMemberLimit;

        // Instantiates a master prefab (with another body if asked), gives it the team and the summoner's master as
        // owner, and spawns its body with the feet at footPosition. Returns the master's object (a prefab without a
        // master is still placed).
        internal static GameObject Spawn(GameObject masterPrefab, Vector3 footPosition, Quaternion rotation, TeamIndex team, GameObject summonerBodyObject, GameObject bodyPrefab = null)
        {
            var go = UnityEngine.Object.Instantiate(masterPrefab, footPosition, rotation);
            var master = go.GetComponent<CharacterMaster>();
            if (!master) return go;
            if (bodyPrefab) master.bodyPrefab = bodyPrefab;
            master.teamIndex = team;
            var summoner = summonerBodyObject ? summonerBodyObject.GetComponent<CharacterBody>() : null;
            if (summoner && summoner.master && master.minionOwnership) master.minionOwnership.SetOwner(summoner.master);
            var body = master.SpawnBody(footPosition, rotation);
            if (body)
            {
                if (body.teamComponent) body.teamComponent.teamIndex = team;
                TeleportHelper.TeleportBody(body, footPosition, true, true);
            }
            return go;
        }
    }

    public static class MasterCatalog
    {
        public struct MasterIndex
        {
            public readonly int value;
            public MasterIndex(int value) { this.value = value; }
            public static readonly MasterIndex none = new MasterIndex(-1);
            public override string ToString() => value.ToString();
        }
        static readonly List<GameObject> masters = new List<GameObject>();

        public static void Register(GameObject masterPrefab)
        {
            int at = masters.FindIndex(m => (object)m != null && m.name == masterPrefab.name);
            if (at >= 0) masters[at] = masterPrefab; else masters.Add(masterPrefab);
        }
        public static MasterIndex FindMasterIndex(string masterName)
        {
            GameAssets.Build();
            int at = masters.FindIndex(m => m && m.name == masterName);
            return at >= 0 ? new MasterIndex(at) : MasterIndex.none;
        }
        public static GameObject GetMasterPrefab(MasterIndex index) => index.value >= 0 && index.value < masters.Count && masters[index.value] ? masters[index.value] : null;
    }

    public static class TeleportHelper
    {
        // Moves the body so that its feet stand at targetFootPosition; optionally drops its velocity and snaps
        // the cameras that follow it.
        public static void TeleportBody(CharacterBody body, Vector3 targetFootPosition, bool clearVelocity, bool snapCamera)
        {
            if (!body) return;
            Vector3 target = targetFootPosition + (body.transform.position - body.footPosition);
            var motor = body.characterMotor;
            if (motor && motor.Motor) motor.Motor.SetPosition(target);
            else body.transform.position = target;
            if (clearVelocity && motor) motor.velocity = Vector3.zero;
            if (snapCamera)
                foreach (var rig in CameraRigController.readOnlyInstancesList)
                    if (rig && rig.target == body.gameObject) { rig.lerpCameraTime = 1f; rig.UpdateCamera(); }
        }
    }

    public class TeleporterInteraction : MonoBehaviour
    {
        public static TeleporterInteraction instance { get; private set; }
        public float chargeFraction;
        public bool isCharged => chargeFraction >= 1f;
        void OnEnable() => instance = this;
        void OnDisable() { if (instance == this) instance = null; }
    }

    public class LocalUser
    {
        public CharacterMaster cachedMaster;
        public CharacterBody cachedBody => cachedMaster ? cachedMaster.GetBody() : null;
        public CameraRigController cameraRigController;
        public MPEventSystem eventSystem;
        public NetworkUser currentNetworkUser;
    }

    public static class LocalUserManager
    {
        internal static readonly List<LocalUser> localUsersList = new List<LocalUser>();
        public static readonly ReadOnlyCollection<LocalUser> readOnlyLocalUsersList = localUsersList.AsReadOnly();
        public static LocalUser GetFirstLocalUser() => localUsersList.Count > 0 ? localUsersList[0] : null;
    }

    // The network side of a player; on the host its connection is the host's own local one.
    public class NetworkUser : NetworkBehaviour
    {
        public LocalUser localUser;
        public CharacterMaster master;
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        public NetworkUser networkUser;
        public CharacterMaster master => GetComponent<CharacterMaster>();
    }

    public struct CameraState
    {
        public Vector3 position;
        public Quaternion rotation;
        public float fov;
    }

    public class CharacterCameraParams : ScriptableObject { public CharacterCameraParamsData data; }

    public struct CharacterCameraParamsData
    {
        public float minPitch, maxPitch, pivotVerticalOffset;
        public Vector3 idealLocalCameraPos;
    }

    public class CameraTargetParams : MonoBehaviour
    {
        public struct CameraParamsOverrideRequest { public CharacterCameraParamsData cameraParamsData; public float priority; }
        public struct CameraParamsOverrideHandle { internal object target; public bool isValid => target != null; }
        sealed class ParamsOverride { public CameraParamsOverrideRequest request; }

        public CharacterCameraParams cameraParams;
        public Transform cameraPivotTransform;
        public bool dontRaycastToPivot;
        public float fovOverride = -1f;
        CharacterCameraParamsData _currentCameraParamsData;
        List<ParamsOverride> overrides = new List<ParamsOverride>();

        internal CharacterCameraParamsData currentCameraParamsData => _currentCameraParamsData;

        /// <summary>
        /// In this stub the transitionDuration argument is ignored, so an added or removed override
        /// takes effect at once. The game's CameraTargetParams blends the parameters over that
        /// duration.
        /// </summary>
        public CameraParamsOverrideHandle AddParamsOverride(CameraParamsOverrideRequest request, float transitionDuration = 0.2f)
        {
            var o = new ParamsOverride { request = request };
            overrides.Add(o); UpdateParams();
            return new CameraParamsOverrideHandle { target = o };
        }
        public CameraParamsOverrideHandle RemoveParamsOverride(CameraParamsOverrideHandle handle, float transitionDuration = 0.2f)
        {
            overrides.Remove(handle.target as ParamsOverride); UpdateParams();
            return default;
        }

        void Awake() { overrides = new List<ParamsOverride>(); UpdateParams(); }
        void Update() => UpdateParams();
        // The override of the highest priority replaces the base parameters.
        void UpdateParams()
        {
            var best = overrides.OrderByDescending(o => o.request.priority).FirstOrDefault();
            _currentCameraParamsData = best != null ? best.request.cameraParamsData : cameraParams ? cameraParams.data : default;
        }
    }

    // Camera mode of a player: its per-rig state is what the plugin reaches through DebugGetInstanceData.
    public class CameraModePlayerBasic
    {
        public class InstanceData { public float currentCameraDistance, cameraDistanceVelocity, neutralFov, neutralFovVelocity; }
        InstanceData data;
        public object DebugGetInstanceData(CameraRigController rig) => Data(rig);
        internal InstanceData Data(CameraRigController rig) => data ?? (data = new InstanceData { neutralFov = rig.baseFov });
    }

    // Follows its target from behind: yaw and pitch come from the mouse (starting along the target's facing, 20°
    // down so that the aim meets the ground), the offset and pivot from the target's CameraTargetParams. Then its
    // scene camera renders.
    public class CameraRigController : MonoBehaviour
    {
        static readonly List<CameraRigController> instancesList = new List<CameraRigController>();
        public static readonly ReadOnlyCollection<CameraRigController> readOnlyInstancesList = instancesList.AsReadOnly();

        public GameObject target;
        public LocalUser localUserViewer;
        public Camera sceneCam;
        public float baseFov = 60f;
        public bool hasOverride { get; set; }
        public bool enableFading = true;
        public bool isCutscene, suppressPlayerCameras;
        CameraModePlayerBasic cameraMode = new CameraModePlayerBasic();
        public CameraState currentCameraState, desiredCameraState, lerpCameraState;
        public float lerpCameraTime = 1f, lerpCameraTimeScale = 1f;
        float pitch, yaw;
        GameObject tracked;
        Vector3 lastMouse;

        void OnEnable() => instancesList.Add(this);
        void OnDisable() => instancesList.Remove(this);

        internal Quaternion aimRotation { get { Track(); return Quaternion.Euler(pitch, yaw, 0f); } }

        // A rig with a local viewer follows that user's current body.
        void Track()
        {
            if (localUserViewer != null) { var body = localUserViewer.cachedBody; target = body ? body.gameObject : null; }
            if (tracked == target) return;
            tracked = target; pitch = 20f; yaw = target ? target.transform.eulerAngles.y : 0f;
        }

        void LateUpdate()
        {
            Vector3 mouse = Input.mousePosition;
            yaw += (mouse.x - lastMouse.x) * 0.2f; pitch -= (mouse.y - lastMouse.y) * 0.2f;
            lastMouse = mouse;
            UpdateCamera();
            var scene = sceneCam ? sceneCam.GetComponent<SceneCamera>() : null;
            if (scene) scene.Render();
        }

        internal void UpdateCamera()
        {
            Track();
            if (!target) return;
            var targetParams = target.GetComponent<CameraTargetParams>();
            var p = targetParams ? targetParams.currentCameraParamsData : default;
            if (p.maxPitch > p.minPitch) pitch = Mathf.Clamp(pitch, p.minPitch, p.maxPitch);
            var rotation = Quaternion.Euler(pitch, yaw, 0f);
            var pivot = (targetParams && targetParams.cameraPivotTransform ? targetParams.cameraPivotTransform.position : target.transform.position)
                + Vector3.up * p.pivotVerticalOffset;
            var mode = cameraMode.Data(this);
            float dt = Time.deltaTime, idealDistance = p.idealLocalCameraPos.magnitude;
            mode.cameraDistanceVelocity = (idealDistance - mode.currentCameraDistance) * 10f;
            mode.currentCameraDistance = dt > 0f ? mode.currentCameraDistance + mode.cameraDistanceVelocity * Mathf.Min(dt, 0.1f) : idealDistance;
            float fov = targetParams && targetParams.fovOverride > 0f ? targetParams.fovOverride : baseFov;
            mode.neutralFovVelocity = (fov - mode.neutralFov) * 10f;
            mode.neutralFov += mode.neutralFovVelocity * Mathf.Min(dt, 0.1f);
            desiredCameraState = new CameraState
            {
                position = pivot + rotation * (p.idealLocalCameraPos.normalized * mode.currentCameraDistance),
                rotation = rotation, fov = mode.neutralFov
            };
            lerpCameraTime = Mathf.Min(1f, lerpCameraTime + dt * lerpCameraTimeScale);
            if (lerpCameraTime >= 1f) currentCameraState = desiredCameraState;
            else currentCameraState = new CameraState
            {
                position = Vector3.Lerp(lerpCameraState.position, desiredCameraState.position, lerpCameraTime),
                rotation = Quaternion.Slerp(lerpCameraState.rotation, desiredCameraState.rotation, lerpCameraTime),
                fov = Mathf.Lerp(lerpCameraState.fov, desiredCameraState.fov, lerpCameraTime)
            };
            if (sceneCam)
            {
                sceneCam.transform.SetPositionAndRotation(currentCameraState.position, currentCameraState.rotation);
                sceneCam.fieldOfView = currentCameraState.fov;
            }
        }

        // The aim ray as seen from the camera of the rig that follows target; the extra distance covers the part
        // of the ray between the camera and the original origin.
        public static Ray ModifyAimRayIfApplicable(Ray originalAimRay, GameObject target, out float extraRaycastDistance)
        {
            foreach (var rig in instancesList)
                if (rig && target && rig.target == target && !rig.hasOverride)
                {
                    Vector3 origin = rig.currentCameraState.position;
                    extraRaycastDistance = Mathf.Max(0f, Vector3.Dot(originalAimRay.origin - origin, originalAimRay.direction));
                    return new Ray(origin, originalAimRay.direction);
                }
            extraRaycastDistance = 0f;
            return originalAimRay;
        }
    }

    public class SceneCamera : MonoBehaviour
    {
        public static event Action<SceneCamera> onSceneCameraPreCull, onSceneCameraPreRender;
        public Camera camera => GetComponent<Camera>();
        public CameraRigController cameraRigController => GetComponentInParent<CameraRigController>();
        /// <summary>
        /// In this stub the rig's LateUpdate raises both events. In the game they fire from the
        /// camera's own pre-cull and pre-render callbacks.
        /// </summary>
        internal void Render() { onSceneCameraPreCull?.Invoke(this); onSceneCameraPreRender?.Invoke(this); }
    }

    public abstract class ChatMessageBase { public abstract string ConstructChatString(); }

    public static class Chat
    {
        public static readonly List<string> Log = new List<string>();
        public class SimpleChatMessage : ChatMessageBase
        {
            public string baseToken;
            public string[] paramTokens;
            public override string ConstructChatString()
            {
                string text = R2API.LanguageAPI.Get(baseToken) ?? baseToken ?? "";
                return paramTokens != null && paramTokens.Length > 0
                    ? string.Format(text, paramTokens.Select(t => (object)(R2API.LanguageAPI.Get(t) ?? t)).ToArray()) : text;
            }
        }
        /// <summary>
        /// Nothing is sent over the network in this stub: the built string is only appended to Log.
        /// The game's Chat broadcasts the message to the clients' chat.
        /// </summary>
        public static void SendBroadcastChat(ChatMessageBase message) { if (message != null) AddMessage(message.ConstructChatString()); }
        public static void AddMessage(string message) => Log.Add(message);
    }

    public enum Interactability { Disabled, ConditionsNotMet, Available }

    public interface IInteractable
    {
        string GetContextString(Interactor activator);
        Interactability GetInteractability(Interactor activator);
        void OnInteractionBegin(Interactor activator);
        bool ShouldIgnoreSpherecastForInteractibility(Interactor activator);
        bool ShouldShowOnScanner();
        bool ShouldProximityHighlight();
    }

    public class Interactor : MonoBehaviour
    {
        public float maxInteractionDistance = 3f;

        internal static IInteractable Find(GameObject go) => go ? go.GetComponents<MonoBehaviour>().OfType<IInteractable>().FirstOrDefault() : null;

        // The nearest available interactable within reach of this object.
        public GameObject FindBestInteractableObject()
        {
            IInteractable best = null; float bestDistance = maxInteractionDistance;
            foreach (var behaviour in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>())
                if (behaviour is IInteractable candidate && behaviour.isActiveAndEnabled && candidate.GetInteractability(this) == Interactability.Available)
                {
                    float distance = Vector3.Distance(transform.position, behaviour.transform.position);
                    if (distance <= bestDistance) { bestDistance = distance; best = candidate; }
                }
            return (best as Component)?.gameObject;
        }

        public void AttemptInteraction(GameObject interactableObject)
        {
            var interactable = Find(interactableObject);
            if (interactable != null && interactable.GetInteractability(this) == Interactability.Available) interactable.OnInteractionBegin(this);
        }
    }

    // Presses the body's interact button on the best interactable in reach.
    public class InteractionDriver : MonoBehaviour
    {
        public Interactor interactor => GetComponent<Interactor>();
        public GameObject FindBestInteractableObject() => interactor ? interactor.FindBestInteractableObject() : null;
        void FixedUpdate()
        {
            var bank = GetComponent<InputBankTest>();
            if (!bank || !bank.interact.justPressed || !interactor) return;
            var best = FindBestInteractableObject();
            if (best) interactor.AttemptInteraction(best);
        }
    }

    public class PurchaseInteraction : MonoBehaviour, IInteractable
    {
        public string displayNameToken;
        public bool available = true;
        public string GetContextString(Interactor activator) => R2API.LanguageAPI.Get(displayNameToken) ?? displayNameToken;
        public Interactability GetInteractability(Interactor activator) => available ? Interactability.Available : Interactability.Disabled;
        /// <summary>
        /// This stub charges no cost and only turns itself off, then opens a chest on the same
        /// object. The game's PurchaseInteraction first checks that the activator can afford the
        /// cost and deducts it.
        /// </summary>
        public void OnInteractionBegin(Interactor activator)
        {
            if (!available) return;
            available = false;
            var chest = GetComponent<ChestBehavior>();
            if (chest) chest.Open();
        }
        public bool ShouldIgnoreSpherecastForInteractibility(Interactor activator) => false;
        public bool ShouldShowOnScanner() => available;
        public bool ShouldProximityHighlight() => true;
    }

    public class ChestBehavior : MonoBehaviour
    {
        public PickupDropTable dropTable;
        public bool isChestOpened { get; private set; }
        /// <summary>
        /// In this stub opening only sets the flag, and no item drops. The game's ChestBehavior
        /// drops a pickup rolled from its drop table.
        /// </summary>
        public void Open() => isChestOpened = true;
    }

    public class PickupDropTable : ScriptableObject { public float tier1Weight, tier2Weight, tier3Weight; }
}

namespace RoR2.UI
{
    public class HUD : MonoBehaviour
    {
        static readonly BoolConVar cvHudEnable = new BoolConVar("hud_enable", true);
        public GameObject mainContainer;
        public CharacterMaster targetMaster;
        public LocalUser localUserViewer;
        public GameObject targetBodyObject => targetMaster ? targetMaster.GetBodyObject() : null;
        void Update() { if (mainContainer) mainContainer.SetActive(cvHudEnable.value); }
    }

    public class MPEventSystem : UnityEngine.EventSystems.EventSystem
    {
        public int cursorOpenerCount { get; set; }
    }
}

namespace RoR2.ConVar
{
    public class BoolConVar
    {
        public readonly string name;
        public bool value;
        public BoolConVar(string name, bool value) { this.name = name; this.value = value; }
    }
}

namespace RoR2.ExpansionManagement { public class ExpansionDef : ScriptableObject { public string nameToken; } }

namespace RoR2.Networking
{
    // Remembers the masters asked for ahead of their spawn (there is nothing to stream on one host).
    public static class NetworkPreloadManager
    {
        public static readonly List<MasterCatalog.MasterIndex> preloadedMasters = new List<MasterCatalog.MasterIndex>();
        public static void SendMasterPreloadRequest(List<MasterCatalog.MasterIndex> masters) => preloadedMasters.AddRange(masters);
    }
}

// Namespaces the plugin names only in `using` lines: one placeholder type each.
namespace RoR2.Artifacts { public static class ArtifactPlaceholder { } }
namespace RoR2.Audio { public class LoopSoundDef : UnityEngine.ScriptableObject { } }
namespace RoR2.CharacterSpeech { public class CharacterSpeechController : UnityEngine.MonoBehaviour { } }
namespace RoR2.Hologram { public interface IHologramContentProvider { } }
namespace RoR2.HudOverlay { public static class HudOverlayManager { } }
namespace RoR2.Orbs { public class Orb { } }
