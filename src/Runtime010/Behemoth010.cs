/*
 * Sets up a tank-style player body's supporting runtime. BehemothCastScope snapshots the current
 * run, stage and scene and can serialize that snapshot over the network. BehemothCameraPositioner
 * holds each local Behemoth camera rig with fading off, then moves the camera back along its view
 * and lifts it above terrain before every cull. BehemothChestRadar keeps a shared static list of
 * open-able chests, each flagged as legendary or not. BehemothConfig must be initialized first: it
 * loads and checks the JSON settings, binds every config entry with range checks, migrates stored
 * values, and pushes audio levels out whenever they change.
 */
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using RoR2.Networking;
using RoR2.UI;
using RoR2.Orbs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using NormeRix.Behemoth.Runtime010;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace NormeRix.Behemoth.Runtime010 {
    /// <summary>
    /// Identifies where a cast happened. Current fills Seed, Run and Stage with 0 when there is no
    /// run, and Scene with "" when there is no scene definition.
    /// </summary>
    internal struct BehemothCastScope {
        internal ulong Seed; internal uint Run; internal uint Stage; internal string Scene;
        internal static BehemothCastScope Current {
            get {
                Run run = global::RoR2.Run.instance;
                // A run without a NetworkIdentity yields Run 0 rather than throwing.
                NetworkIdentity id = run ? run.GetComponent<NetworkIdentity>() : null;
                return new BehemothCastScope {
                    Seed = run ? unchecked((ulong)run.seed) : 0, Run = id ? id.netId.Value : 0,
                    Stage = run ? unchecked((uint)run.stageClearCount) : 0,
                    Scene = SceneInfo.instance && SceneInfo.instance.sceneDef ? SceneInfo.instance.sceneDef.cachedName : "" };
            }
        }
        /// <summary>
        /// Seed is not compared, so two scopes with the same run id, stage and scene match even if
        /// their seeds differ.
        /// </summary>
        internal bool Matches(BehemothCastScope other) { return Run == other.Run && Stage == other.Stage && Scene == other.Scene; }
        /// <summary>
        /// Field order here must stay identical to Read. A null Scene is sent as "", so it comes
        /// back as "" after a round trip.
        /// </summary>
        internal void Write(NetworkWriter w) { w.Write(Seed); w.Write(Run); w.Write(Stage); w.Write(Scene ?? ""); }
        internal static BehemothCastScope Read(NetworkReader r) { return new BehemothCastScope { Seed = r.ReadUInt64(), Run = r.ReadUInt32(), Stage = r.ReadUInt32(), Scene = r.ReadString() }; }
    }

    /// <summary>
    /// Update and the pre-cull hook both re-check fading, so rigs that gain or lose a Behemoth
    /// target are handled within a frame. OnDisable unhooks and restores every saved fading value.
    /// </summary>
    public sealed class BehemothCameraPositioner : MonoBehaviour {
        private void OnEnable() { RefreshFading(); SceneCamera.onSceneCameraPreCull += BeforeCull; }
        private void Update() { RefreshFading(); }
        private void BeforeCull(SceneCamera scene) { RefreshFading(); Correct(scene); }

        /// <summary>
        /// First restores and forgets rigs that no longer qualify, then forces fading off on each
        /// qualifying rig, saving its prior value only the first time.
        /// </summary>
        internal void RefreshFading() {
            restore.Clear();
            foreach (KeyValuePair<CameraRigController, bool> p in originalFading)
                if (!IsBehemoth(p.Key)) { if (p.Key) BehemothApi.TrySet(p.Key, "enableFading", p.Value); restore.Add(p.Key); }
            // Removal happens in a second loop because changing a dictionary while enumerating it
            // throws.
            foreach (CameraRigController key in restore) originalFading.Remove(key);
            foreach (CameraRigController rig in CameraRigController.readOnlyInstancesList) {
                if (!IsBehemoth(rig)) continue;
                // The value is saved only when absent, so later refreshes cannot overwrite the
                // true original with the false written below.
                bool original; if (!originalFading.ContainsKey(rig) && BehemothApi.Get(rig, "enableFading") is bool value) { original = value; originalFading.Add(rig, original); }
                BehemothApi.TrySet(rig, "enableFading", false);
            }
        }
        /// <summary>
        /// The rig must view the local user's own living body object. A rig spectating someone
        /// else's Behemoth does not qualify.
        /// </summary>
        private static bool IsBehemoth(CameraRigController rig) {
            if (!rig || !BehemothApi.IsBehemoth(rig.target)) return false;
            LocalUser user = rig.localUserViewer;
            return user != null && user.cachedBody && user.cachedBody.gameObject == rig.target;
        }
        /// <summary>
        /// Unhooks before restoring so a late pre-cull cannot force fading off again.
        /// </summary>
        private void OnDisable() {
            SceneCamera.onSceneCameraPreCull -= BeforeCull;
            foreach (KeyValuePair<CameraRigController, bool> p in originalFading) if (p.Key) BehemothApi.TrySet(p.Key, "enableFading", p.Value);
            originalFading.Clear();
        }

        /// <summary>
        /// Only acts on the rig's own scene camera for an alive Behemoth body, with no override,
        /// cutscene or suppression active. In every other case the camera is left as the rig placed
        /// it.
        /// </summary>
        internal static void Correct(SceneCamera scene) {
            if (!scene || !scene.camera) return;
            CameraRigController rig = scene.cameraRigController;
            if (!IsBehemoth(rig) || BehemothApi.Get(rig, "sceneCam") as Camera != scene.camera || rig.hasOverride || BehemothApi.Get(rig, "isCutscene") is true || BehemothApi.Get(rig, "suppressPlayerCameras") is true) return;
            CharacterBody body = rig.target ? rig.target.GetComponent<CharacterBody>() : null;
            if (!body || !BehemothApi.IsBehemoth(body.gameObject) || !body.healthComponent || !body.healthComponent.alive) return;
            Camera cam = scene.camera;
            // Pulls back from the anchor opposite the camera's facing, by the distance the camera
            // rules derive from the configured value.
            Vector3 position = BehemothApi.CameraAnchor(body.gameObject) + cam.transform.rotation * Vector3.back * BehemothCameraRules.Distance(BehemothConfig.CameraDistance.Value);
            // Ray start example: position.y 10, body y 0, Height 30 gives max(10, 15) + 24 = 39.
            float topY = Mathf.Max(position.y, body.transform.position.y + BehemothConfig.Height * .5f) + 24f;
            // The ray reaches 64 m below the camera. Only world-layer, non-trigger hits with
            // normal.y above 0.3 count, and the body's own colliders are excluded. The camera ends
            // 0.75 m above the highest such hit: hits at 5 and 20 with position.y 10 give 20.75.
            foreach (RaycastHit hit in Physics.RaycastAll(new Ray(new Vector3(position.x, topY, position.z), Vector3.down), topY - position.y + 64f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                if (hit.collider && hit.normal.y > .3f && !BehemothTeleportPlacement.OwnCollider(hit.collider, body)) position.y = Mathf.Max(position.y, hit.point.y + .75f);
            cam.transform.position = position;
            // Writes the same position into the rig's stored camera state, keeping it consistent
            // with the moved transform.
            if (BehemothApi.Get(rig, "currentCameraState") is CameraState state) { state.position = position; BehemothApi.TrySet(rig, "currentCameraState", state); }
        }
        /// <summary>
        /// Each affected rig's fading value from before it was forced off.
        /// </summary>
        private readonly Dictionary<CameraRigController, bool> originalFading = new Dictionary<CameraRigController, bool>();
        /// <summary>
        /// Scratch list reused by every refresh to avoid allocating.
        /// </summary>
        private readonly List<CameraRigController> restore = new List<CameraRigController>();
    }

    /// <summary>
    /// Refresh rebuilds the shared list from the scene. Callers read it through Contacts until the
    /// next Refresh or Clear.
    /// </summary>
    internal static class BehemothChestRadar {
        internal static IReadOnlyList<BehemothChestContact> Contacts { get { return contacts; } }
        internal static void Clear() { contacts.Clear(); }
        /// <summary>
        /// A chest without a PurchaseInteraction counts as available once it is active, enabled and
        /// not opened.
        /// </summary>
        internal static bool Available(ChestBehavior chest) {
            if (!chest || !chest.isActiveAndEnabled || BehemothApi.Get(chest, "isChestOpened") is true) return false;
            PurchaseInteraction purchase = chest.GetComponent<PurchaseInteraction>();
            return !purchase || purchase.available;
        }
        /// <summary>
        /// Rebuilds from scratch each call, and the legendary flag is computed once per chest here.
        /// </summary>
        internal static void Refresh() {
            contacts.Clear();
            foreach (ChestBehavior chest in UnityEngine.Object.FindObjectsOfType<ChestBehavior>())
                if (Available(chest)) contacts.Add(new BehemothChestContact { Chest = chest, Legendary = Legendary(chest) });
        }
        /// <summary>
        /// First a case-insensitive name match on the object name plus display token. Failing that,
        /// the drop table must have a positive tier3Weight while every other listed weight is zero
        /// or not readable as a float. Example: tier3 1 with tier2 0.1 gives false.
        /// </summary>
        internal static bool Legendary(ChestBehavior chest) {
            PurchaseInteraction purchase = chest.GetComponent<PurchaseInteraction>();
            string label = chest.name + " " + (purchase ? purchase.displayNameToken : "");
            if (label.IndexOf("GoldChest", StringComparison.OrdinalIgnoreCase) >= 0 || label.IndexOf("LegendaryChest", StringComparison.OrdinalIgnoreCase) >= 0 || label.IndexOf("Chest3", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            PickupDropTable table = chest.dropTable;
            // With no table, or a tier3 weight that is missing, non-float or not positive, the
            // chest is not legendary.
            if (!table || !(BehemothApi.Get(table, "tier3Weight") is float legendaryWeight) || legendaryWeight <= 0f) return false;
            foreach (string weight in new[] { "tier1Weight", "tier2Weight", "bossWeight", "lunarEquipmentWeight", "lunarItemWeight", "lunarCombinedWeight", "equipmentWeight", "voidTier1Weight", "voidTier2Weight", "voidTier3Weight", "voidBossWeight" })
                if (BehemothApi.Get(table, weight) is float otherWeight && otherWeight > 0f) return false;
            return true;
        }
        private static readonly List<BehemothChestContact> contacts = new List<BehemothChestContact>();
    }

    /// <summary>
    /// Public fields so JsonUtility can fill them by name. A key missing from the JSON leaves its
    /// field at 0 or null.
    /// </summary>
    [Serializable] internal sealed class BehemothSettings {
        public string version; public float baseHealth; public float baseArmor; public float baseDamage; public float shellDamageCoefficient; public int shellsPerTrigger; public int primaryShellsPerTrigger; public float singleShotCooldown; public float shellInterval; public float cannonCooldown; public float shellSpeed; public float shellGravity; public float shellLifetime; public float explosionRadius; public float targetHeightMeters; public float sourceToMeters; public float moveSpeed; public float teleportRange; public float teleportCooldown; public float teleportWindup; public float effectsVolume; public float engineVolume;
    }

    /// <summary>
    /// All entries are null until Initialize runs, so it must run before any member here is read.
    /// </summary>
    internal static class BehemothConfig {
        internal static BehemothSettings Settings;
        internal static BehemothFixedCooldown CannonCooldown, SingleCooldown, StormCooldown, LaserCooldown, TeleportCooldown;
        internal static ConfigEntry<float> Health, Armor, Damage, Scale, MoveSpeed, ShellSpeed, ShellGravity, ShellInterval, ExplosionRadius, TeleportRange, EffectsVolume, EngineVolume, StormCharge, StormCoefficient, StormBlastRadius, RadarTankMarker, SizeMultiplier, EffectsPercent, EnginePercent, WhistlePercent, LightningPercent, CameraDistance, CameraHeight, CorePercent, VoidDelay, VoidInterval, VoidChance, LaserCharge;
        internal static ConfigEntry<int> VoidCap;
        internal static ConfigEntry<bool> VoidEnabled, ClearAntiAir, RadarEnabled, PassengerEnabled;
        internal static ConfigEntry<KeyboardShortcut> TeleportMapKey, LaserKey;
        internal const float GroundOffsetSource = -0.022227049f;
        internal static void Initialize(ConfigFile config, string root) {
            // A missing or unreadable file throws out of Initialize, and nothing is bound.
            Settings = JsonUtility.FromJson<BehemothSettings>(File.ReadAllText(Path.Combine(root, "behemoth_settings.json")));
            // The check runs before any entry is bound, so a mismatched file aborts the whole
            // setup.
            if (Settings == null || Settings.version != "0.3.5" || Settings.shellsPerTrigger != 3 || Settings.primaryShellsPerTrigger != 1) throw new InvalidDataException("Expected Behemoth 0.3.5 settings: one M1 shell and three M2 shells.");
            // Bind throws if a settings-file default falls outside its range, for example
            // baseHealth 0.
            Health = Bind(config, "Stats", "BaseHealth", Settings.baseHealth, 1f, 1000000f, "Provisional Behemoth test health: 15000.");
            // A stored value of exactly 500 is replaced with the settings file's base armor.
            Armor = Bind(config, "Stats", "BaseArmor", Settings.baseArmor, 0f, 10000f, "Requested default: 350 armor."); if (Mathf.Approximately(Armor.Value, 500f)) Armor.Value = Settings.baseArmor;
            Damage = Bind(config, "Stats", "BaseDamage", Settings.baseDamage, 1f, 100000f, "Provisional Behemoth lightning base damage: 500.");
            Scale = Bind(config, "Body", "SourceToMeters", Settings.sourceToMeters, .05f, 2f, "Uniform B3D scale: original proportions at 1.5 times Megaron gameplay length.");
            SizeMultiplier = Bind(config, "Body", "SizeMultiplier", BehemothFeatures.Data.bodySizeMultiplier, .5f, 2f, "Uniform size multiplier. Default 1. The hub is not vertically squashed.");
            // The migrated size is written back, so the config file holds the result.
            SizeMultiplier.Value = BehemothBodySize.Migrate(SizeMultiplier.Value, BehemothFeatures.Data.bodySizeMultiplier);
            VoidEnabled = config.Bind("Void pursuit", "Enabled", true, "Host setting: additive Reaver/Jailer/Devastator patrols on every combat stage while a living player Behemoth is present. Leaves other spawn pools and boss progression untouched.");
            VoidDelay = Bind(config, "Void pursuit", "Opening delay (s)", 15f, 5f, 180f, "Host: delay before the guaranteed opening patrol. Available species require normal valid placement and enabled expansions.");
            VoidInterval = Bind(config, "Void pursuit", "Patrol interval (s)", 60f, 15f, 300f, "Host: time between additional patrol rolls; each successful roll queues one of each available species.");
            VoidChance = Bind(config, "Void pursuit", "Patrol chance (%)", 75f, 0f, 100f, "Host: chance per additional patrol roll. Does not affect the guaranteed opening patrol.");
            VoidCap = config.Bind("Void pursuit", "Maximum living hunters", 6, new ConfigDescription("Host: cap across this mod's patrols and all Behemoths, not a cap on other mods' enemies. Normal native team limits also apply.", new AcceptableValueRange<int>(1, 24)));
            MoveSpeed = Bind(config, "Body", "MoveSpeed", Settings.moveSpeed, 1f, 40f, "Provisional driving speed; original-game speed has not been measured.");
            ShellSpeed = Bind(config, "Cannon", "ShellSpeed", Settings.shellSpeed, 20f, 1000f, "Fast physical shell, not hitscan. Provisional default 180 m/s.");
            // The stored value is overwritten with 0 on every load, whatever the profile says.
            ShellGravity = config.Bind("Cannon", "Gravity", 0f, "Legacy setting retained for existing profiles. Behemoth heavy shells always fly straight with zero gravity.");
            ShellGravity.Value = 0f;
            ShellInterval = Bind(config, "Cannon", "RoundSpacing", Settings.shellInterval, 0f, 1f, "Fixed spacing within each three-round volley. Default .50 s; 0 fires all three together. Attack speed does not compress this mechanical cadence.");
            // A stored spacing of exactly .12 or .3 is reset to the settings default.
            if (Mathf.Approximately(ShellInterval.Value, .12f) || Mathf.Approximately(ShellInterval.Value, .3f)) ShellInterval.Value = Settings.shellInterval;
            // These cooldowns come from the settings file and are not user-editable entries.
            CannonCooldown = new BehemothFixedCooldown(Settings.cannonCooldown); SingleCooldown = new BehemothFixedCooldown(Settings.singleShotCooldown);
            StormCharge = Bind(config, "AntiAir", "ChargeSeconds", BehemothFeatures.Data.antiAirCharge, .2f, 12f, "Charge all three red turret spikes before firing.");
            StormCooldown = new BehemothFixedCooldown(BehemothFeatures.Data.antiAirCooldown);
            StormCoefficient = Bind(config, "AntiAir", "DamageCoefficient", BehemothFeatures.Data.antiAirDamageCoefficient, .01f, 100f, "Damage per enemy per cast. Default 1 = 750 at level one. Overlapping blast zones do not multiply hits.");
            StormBlastRadius = Bind(config, "AntiAir", "BlastRadius", BehemothFeatures.Data.antiAirBlastRadius, .5f, 50f, "Explosion radius around each struck enemy, clipped to the 200 m attack boundary.");
            LaserKey = config.Bind("Mega laser", "Key", new KeyboardShortcut(KeyCode.V), "Extra gun laser: charges, fires a straight beam and detonates a Mega Bomb at impact. M1/M2/Shift/R remain unchanged.");
            LaserCharge = Bind(config, "Mega laser", "Charge (s)", 2.5f, .25f, 10f, "Charge duration before the laser fires from the barrel. Host validates the charge and performs damage.");
            LaserCooldown = new BehemothFixedCooldown(90f);
            ClearAntiAir = config.Bind("AntiAir", "UseClearHit4", true, "Use the same clear thunderclap as Megaron Storm Array for Behemoth M1. False selects its echo variant. The hub hum is independent.");
            RadarEnabled = config.Bind("Radar", "Enabled", true, "250 m radar on local HUDs while a Behemoth is present. Yellow chests; orange legendary chests.");
            RadarTankMarker = Bind(config, "Radar", "TankMarkerPixels", BehemothFeatures.Data.radarTankMarker, 12f, 80f, "Behemoth marker diameter. Default 36 pixels, 20% larger than 0.4.");
            TeleportMapKey = config.Bind("Teleport", "MapKey", new KeyboardShortcut(KeyCode.T), "Open the 500 m teleport map. Scroll to zoom, right-drag to pan, click ground then confirm. Shift separately uses two-press ground-circle targeting.");
            PassengerEnabled = config.Bind("Passengers", "Enabled", true, "Four invisible upper-deck boarding points, interaction seats and solid articulated hull/flap/turret surfaces. Enable on the host and rider clients; restart after changing. Multiplayer testing is required.");
            ExplosionRadius = Bind(config, "Cannon", "ExplosionRadius", Settings.explosionRadius, .5f, 60f, "Full damage inside the radius, with terrain occlusion and one hit per enemy per shell.");
            TeleportRange = Bind(config, "Teleport", "Range", Settings.teleportRange, 20f, 1000f, "Shift and destination-map range in meters. Default 500. Hull/track overhang is allowed; only the physical motor capsule needs clearance.");
            // A stored range of exactly 160 becomes 500.
            if (Mathf.Approximately(TeleportRange.Value, 160f)) TeleportRange.Value = 500f;
            TeleportCooldown = new BehemothFixedCooldown(Settings.teleportCooldown);
            EffectsVolume = Bind(config, "Audio", "EffectsVolume", Settings.effectsVolume, 0f, 1f, "Volume of supplied game effects and the supplied shell whistle.");
            EngineVolume = Bind(config, "Audio", "IdleEngineVolume", Settings.engineVolume, 0f, 1f, "Engine and yaw volume. TONE warms into churn; movement uses tankengine.wav and turning uses TANK_YAW.wav.");
            EffectsPercent = Bind(config, "Audio", "Effects volume (%)", 100f, 0f, 200f, "Local effects volume relative to the configured recording level. Changes immediately.");
            EnginePercent = Bind(config, "Audio", "Engine volume (%)", 130f, 0f, 200f, "Local engine/yaw volume. Default 130% is 30% louder than 0.5.2; changes existing loops immediately.");
            WhistlePercent = Bind(config, "Audio", "Shell whistle volume (%)", 100f, 0f, 200f, "Additional shell whistle gain. Its lifetime still follows the shell.");
            LightningPercent = Bind(config, "Audio", "Storm lightning volume (%)", 100f, 0f, 200f, "Additional M1 thunderclap clear-hit4/echo gain; does not change the hub hum or teleport.");
            CorePercent = Bind(config, "Audio", "Core alarm and explosion volume (%)", 100f, 0f, 200f, "Local volume of the map-wide critical alarm, detonate voice and core explosion.");
            CameraDistance = Bind(config, "Camera", "Distance (m)", 45f, 0f, 300f, "Normal third-person orbit distance, from 0 to 300 metres. Native mouse/controller look is preserved.");
            CameraHeight = Bind(config, "Camera", "Height above ground (m)", 20f, 0f, 120f, "Local upright orbit/pivot height, independently adjustable from 0 to 120 m. Lower this for a chassis-level view. Applies immediately.");
            // Revision gate: the distance and height upgrades read the old revision, so setting it
            // to 3 must come after them or they would never run.
            ConfigEntry<int> migration = config.Bind("Internal", "Camera controls revision", 0, "One-time upgrade from the old forced-wide camera defaults. Not a gameplay setting.");
            CameraDistance.Value = BehemothCameraRules.UpgradeLegacyDefault(CameraDistance.Value, migration.Value);
            if (migration.Value < 3 && Mathf.Approximately(CameraHeight.Value, 12f)) CameraHeight.Value = 20f;
            migration.Value = 3;
            CameraDistance.SettingChanged += (_, __) => BehemothApi.RefreshCameraZoom();
            CameraHeight.SettingChanged += (_, __) => BehemothApi.RefreshCameraZoom();
            // Only these four entries feed PublishAudio. Whistle, lightning and core percentages
            // are read per cue through CueGain instead.
            EffectsVolume.SettingChanged += (_, __) => PublishAudio(); EngineVolume.SettingChanged += (_, __) => PublishAudio(); EffectsPercent.SettingChanged += (_, __) => PublishAudio(); EnginePercent.SettingChanged += (_, __) => PublishAudio();
            BehemothSupportSettings.Initialize(config);
            // Publishes once at load so levels are set before any change event fires.
            PublishAudio();
        }
        /// <summary>
        /// Rejects a non-finite or empty range and an out-of-range default with
        /// InvalidDataException. The AcceptableValueRange then makes BepInEx clamp user-entered
        /// values to min..max.
        /// </summary>
        private static ConfigEntry<float> Bind(ConfigFile c, string section, string key, float value, float min, float max, string help) {
            if (float.IsNaN(min) || float.IsInfinity(min) || float.IsNaN(max) || float.IsInfinity(max) || min >= max) throw new InvalidDataException("Invalid setting range: " + key); if (float.IsNaN(value) || float.IsInfinity(value) || value < min || value > max) throw new InvalidDataException("Invalid default: " + key); return c.Bind(section, key, value, new ConfigDescription(help, new AcceptableValueRange<float>(min, max)));
        }
        /// <summary>
        /// Example: effects 0.8 at 100% gives 0.8; engine 0.5 at 130% gives 0.65.
        /// </summary>
        private static void PublishAudio() { BehemothAudioLevels.Set(EffectsVolume.Value * EffectsPercent.Value * .01f, EngineVolume.Value * EnginePercent.Value * .01f); }
        /// <summary>
        /// cue must be non-null. Any name starting with "Core" uses CorePercent, so 150 gives 1.5.
        /// Unlisted cues get 1.
        /// </summary>
        internal static float CueGain(string cue) { return cue == "ShieldHum" ? BehemothSupportSettings.ShieldVolume.Value * .01f : cue.StartsWith("Core", StringComparison.Ordinal) ? CorePercent.Value * .01f : cue == "ShellWhistle" ? WhistlePercent.Value * .01f : cue == "AntiAirDry" || cue == "AntiAirEcho" ? LightningPercent.Value * .01f : 1f; }
        /// <summary>
        /// Example: scale 0.5 with size multiplier 1.2 gives 0.6. Every dimension below scales
        /// linearly with this.
        /// </summary>
        internal static float EffectiveScale { get { return Scale.Value * SizeMultiplier.Value; } }
        internal static float FullHeight { get { return 164.06906f * EffectiveScale; } }
        internal static float Height { get { return 34.428566f * EffectiveScale; } }
        internal static float Width { get { return 85.89091f * EffectiveScale; } }
        internal static float Length { get { return 99.96236f * EffectiveScale; } }
        internal static Vector3 FootprintOffset { get { return new Vector3(0, 0, 4.079693f * EffectiveScale); } }
        /// <summary>
        /// At EffectiveScale 1, 20% of width is 17.18 and 25% of height is 8.61, so the radius is
        /// 8.61.
        /// </summary>
        internal static float MotorRadius { get { return Mathf.Min(Width * .2f, Height * .25f); } }
        /// <summary>
        /// Half the width-by-length diagonal plus padding. At EffectiveScale 1 that is about 65.9 m
        /// plus InteractionPadding.
        /// </summary>
        internal static float InteractionReach { get { return Mathf.Sqrt(Width * Width + Length * Length) * .5f + BehemothSupportSettings.InteractionPadding.Value; } }
    }
}
