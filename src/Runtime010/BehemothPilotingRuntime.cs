/*
 * Swaps a player's master between its own body prefab and a citizen body, while the vehicle body
 * stays parked on the server, and puts a vehicle body into a driver view. BehemothPilotSession
 * sits on the CharacterMaster. Exit records the native prefab, the parked vehicle and the skill
 * state, then Swap respawns the master with the citizen prefab. Return reverses this when the
 * pilot is near the vehicle and then destroys the vehicle. Swap carries health and shield
 * fractions, stat fields and positive timed buffs across the respawn, and LateUpdate applies the
 * captured skill state afterwards. BehemothPilotView saves and disables the camera, motor,
 * collider, component and skill state of a body for driving, and Restore puts it all back.
 */
using BepInEx;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace NormeRix.Behemoth.Runtime010
{
    // Complete native citizen-body session. The sole authored body is the same prefab used when
    // no pilot is active; it supplies role, powers, and enemy target identity. The vehicle remains
    // a recoverable server-owned body. Only finite modifier values and active native timed buffs
    // cross the return boundary; skill choices and object references never masquerade as stats.
    public sealed class BehemothPilotSession : MonoBehaviour
    {
        /// <summary>
        /// Per-slot skill stock captured on Exit, indexed primary, secondary, utility, special in
        /// the order Slots returns them; it is written back on Return and in LateUpdate.
        /// </summary>
        readonly int[] stocks = new int[4];
        /// <summary>
        /// Per-slot recharge stopwatch captured on Exit, in the same slot order as stocks.
        /// </summary>
        readonly float[] recharge = new float[4];
        GameObject nativePrefab;
        /// <summary>
        /// Time.time when the skills were captured; the time elapsed since then is added to each
        /// stopwatch, so cooldowns keep running while the player is piloting.
        /// </summary>
        float savedAt;
        /// <summary>
        /// Switching is true only inside Swap. Active runs from a successful Exit until Return or
        /// DeathCleanup. Locked is reset to false on each Exit and passed to the controller through
        /// AdoptSession.
        /// </summary>
        internal bool Switching, Active, Locked;
        internal CharacterBody Home; // parked vehicle
        /// <summary>
        /// This order fixes the index layout of the arrays built by CaptureStats and expected by
        /// ApplyStats; Swap copies the same fields by name.
        /// </summary>
        internal static readonly string[] StatNames = { "baseMaxHealth", "levelMaxHealth", "baseMaxShield", "levelMaxShield", "baseArmor", "levelArmor", "baseRegen", "levelRegen", "baseDamage", "levelDamage", "baseAttackSpeed", "levelAttackSpeed", "baseCrit", "levelCrit" };
        internal static float[] CaptureStats(CharacterBody body)
        {
            float[] values = new float[StatNames.Length];
            // A field that cannot be read comes back null and is stored as 0; any other value is
            // converted to float.
            for (int i = 0; i < values.Length; i++) { object value = BehemothApi.Get(body, StatNames[i]); values[i] = value == null ? 0f : Convert.ToSingle(value); }
            return values;
        }
        internal static void ApplyStats(CharacterBody body, float[] values)
        {
            // An array of the wrong length is ignored rather than applied to the wrong fields.
            if (!body || values == null || values.Length != StatNames.Length) return;
            bool recalculate = false;
            // Any non-finite value aborts the whole apply before a single field is written, so the
            // body never gets a partial stat set.
            for (int i = 0; i < values.Length; i++) if (!BehemothPilotingRules.Finite(values[i])) return;
            for (int i = 0; i < values.Length; i++)
            {
                object current = BehemothApi.Get(body, StatNames[i]);
                // Unreadable fields and fields that already hold the value are skipped;
                // RecalculateStats runs only if at least one write was attempted.
                if (current == null || Convert.ToSingle(current) == values[i]) continue;
                BehemothApi.TrySet(body, StatNames[i], values[i]);
                recalculate = true;
            }
            if (recalculate) body.RecalculateStats();
        }
        CharacterMaster Master { get { return GetComponent<CharacterMaster>(); } }
        internal static BehemothPilotSession Find(CharacterBody body)
        {
            // Returns null when the body or its master is missing; otherwise it returns the
            // session on that master, if any.
            return body && body.master ? body.master.GetComponent<BehemothPilotSession>() : null;
        }
        static GenericSkill[] Slots(CharacterBody body)
        {
            SkillLocator locator = body ? body.GetComponent<SkillLocator>() : null;
            // With no SkillLocator it returns four null slots, so the per-index checks in callers
            // skip every slot.
            return locator ? new[] { locator.primary, locator.secondary, locator.utility, locator.special } : new GenericSkill[4];
        }
        internal bool Exit(CharacterBody source, CharacterBody parked, Vector3 footPoint)
        {
            // Refuses on clients, during a swap, while already piloting, or when the citizen
            // prefab is not available.
            if (!NetworkServer.active || Switching || Active || !Master || !BehemothCitizenContent.BodyPrefab) return false;
            // Saved before the swap so that Return and DeathCleanup can put the master back on its
            // own prefab.
            nativePrefab = Master.bodyPrefab;
            Home = parked;
            Locked = false;
            savedAt = Time.time;
            GenericSkill[] skills = Slots(source);
            // The stopwatch is read by reflection; any read that is not a float counts as 0.
            for (int i = 0; i < 4; i++) if (skills[i]) { stocks[i] = skills[i].stock; recharge[i] = BehemothApi.Get(skills[i], "rechargeStopwatch") is float value ? value : 0f; }
            // Active is set before Swap and reset together with Home if the swap fails, which
            // leaves the session idle.
            Active = true;
            if (Swap(source, BehemothCitizenContent.BodyPrefab, footPoint, false)) return true;
            Active = false; Home = null;
            return false;
        }
        internal bool Return(CharacterBody source, bool force)
        {
            if (!NetworkServer.active || Switching || !Active || !Master || !nativePrefab) return false;
            // Unless forced, the vehicle must be alive and within ReturnRange; the check compares
            // squared distances, so no square root is taken.
            if (!force && (!BehemothPilotingManager.Alive(Home) || (Home.corePosition - source.corePosition).sqrMagnitude > BehemothPilotingRules.ReturnRange * BehemothPilotingRules.ReturnRange)) return false;
            // With no vehicle, as can happen on a forced return, the native body respawns at the
            // pilot's own feet.
            Vector3 footPoint = Home ? Home.footPosition : source.footPosition;
            // The parked vehicle's colliders are switched off, with their previous enabled state
            // recorded, while the native body respawns at its foot point. They are re-enabled only
            // if the swap fails, because on success the vehicle is destroyed.
            Collider[] hidden = Home ? Home.GetComponentsInChildren<Collider>(true) : Array.Empty<Collider>();
            bool[] enabled = new bool[hidden.Length];
            for (int i = 0; i < hidden.Length; i++)
                if (hidden[i]) { enabled[i] = hidden[i].enabled; hidden[i].enabled = false; }
            if (!Swap(source, nativePrefab, footPoint, true))
            {
                for (int i = 0; i < hidden.Length; i++) if (hidden[i]) hidden[i].enabled = enabled[i];
                return false;
            }
            // The vehicle is destroyed only after a successful swap, so a failed return still has
            // a body to go back to.
            Active = false;
            BehemothPilotingManager.DestroyHome(Home);
            Home = null;
            return true;
        }
        bool Swap(CharacterBody source, GameObject prefab, Vector3 footPoint, bool returning)
        {
            CharacterMaster master = Master;
            GameObject previousPrefab = master.bodyPrefab;
            Quaternion rotation = source.transform.rotation;
            Vector3 restoreFoot = source.footPosition;
            // Health and shield carry over as fractions, and Mathf.Max(1, full) prevents a
            // division by zero. Example: 150 of 300 health gives 0.5, which becomes 200 on a new
            // body with 400 full health.
            float health = source.healthComponent.health / Mathf.Max(1f, source.healthComponent.fullHealth);
            float shield = source.healthComponent.shield / Mathf.Max(1f, source.healthComponent.fullShield);
            // When returning, the lower of the pilot's and the vehicle's fractions is used; for
            // instance, pilot 0.9 and vehicle 0.4 gives 0.4.
            if (returning && Home && Home.healthComponent)
                health = Mathf.Min(health, Home.healthComponent.health / Mathf.Max(1f, Home.healthComponent.fullHealth));
            string[] stats = StatNames;
            List<KeyValuePair<BuffIndex, float>> timedBuffs = new List<KeyValuePair<BuffIndex, float>>();
            System.Collections.IEnumerable activeBuffs =
                BehemothApi.Get(source, "timedBuffs") as System.Collections.IEnumerable;
            // Timed buffs are read by reflection. An entry is kept only if its index is readable
            // and its timer is a finite float above 0.
            if (activeBuffs != null)
                foreach (object item in activeBuffs)
                {
                    object buff = BehemothApi.Get(item, "buffIndex");
                    object value = BehemothApi.Get(item, "timer");
                    if (buff != null && value is float) {
                        float timer = (float)value;
                        if (timer > 0f && BehemothPilotingRules.Finite(timer))
                            timedBuffs.Add(new KeyValuePair<BuffIndex, float>(
                                (BuffIndex)Convert.ToInt32(buff), timer));
                    }
                }
            object[] values = new object[stats.Length];
            // Raw stat values are captured from the old body before Respawn replaces it; null
            // entries are skipped when they are written to the new body.
            for (int i = 0; i < stats.Length; i++) values[i] = BehemothApi.Get(source, stats[i]);
            BehemothPilotController previousController = source.GetComponent<BehemothPilotController>();
            // While this is set, DeathCleanup, Exit and Return do nothing; the finally block
            // clears it on every path.
            Switching = true;
            try
            {
                // The old controller is prepared before the prefab change; the catch path calls
                // CancelBodySwap on it if that body is still the master's body.
                if (previousController) previousController.PrepareBodySwap();
                master.bodyPrefab = prefab;
                CharacterBody body = master.Respawn(footPoint, rotation, false);
                // A missing body becomes an exception, so the catch path handles the rollback.
                if (!body) throw new InvalidOperationException("Native master did not create the requested pilot body");
                for (int i = 0; i < stats.Length; i++) if (values[i] != null) BehemothApi.TrySet(body, stats[i], values[i]);
                foreach (KeyValuePair<BuffIndex, float> buff in timedBuffs) body.AddTimedBuff(buff.Key, buff.Value);
                body.RecalculateStats();
                // Health is at least 1, so the new body never spawns at zero.
                body.healthComponent.Networkhealth = Mathf.Max(1f, body.healthComponent.fullHealth * health);
                body.healthComponent.Networkshield = body.healthComponent.fullShield * shield;
                BehemothPilotController pilot = body.GetComponent<BehemothPilotController>();
                if (!pilot) pilot = body.gameObject.AddComponent<BehemothPilotController>();
                if (returning)
                {
                    BehemothPilotController.CopyShield(Home, body);
                    // The stock and stopwatch writes are deferred to LateUpdate, and the
                    // controller gets the same values now. Example: a 2 s stopwatch saved 5 s ago
                    // is handed over as 7 s.
                    pendingSkillRestore = body;
                    float[] cooldowns = new float[4];
                    for (int i = 0; i < 4; i++)
                        cooldowns[i] = recharge[i] + Mathf.Max(0f, Time.time - savedAt);
                    pilot.RememberNativeCooldowns(stocks, cooldowns);
                }
                // On Exit the citizen body is bound to the parked vehicle; on return it gets no
                // vehicle.
                pilot.AdoptSession(returning ? null : Home, returning, Locked);
                return true;
            }
            catch (Exception exception)
            {
                // The master's prefab is rolled back first, so any further respawn uses the prefab
                // the body had before the attempt.
                master.bodyPrefab = previousPrefab;
                if (source && master.GetBody()==source && previousController)
                    previousController.CancelBodySwap();
                BehemothPlugin.Log.LogError("Native citizen body switch failed: " + exception);
                // The old body is respawned only if the master no longer owns it. The AdoptSession
                // arguments mirror those of the opposite successful call, so the restored body
                // resumes the side it was on.
                if (master.GetBody() != source)
                {
                    CharacterBody restored = master.Respawn(restoreFoot, rotation, false);
                    if (restored)
                    {
                        restored.healthComponent.Networkhealth = Mathf.Max(1f, restored.healthComponent.fullHealth * health);
                        BehemothPilotController pilot = restored.GetComponent<BehemothPilotController>();
                        if (!pilot) pilot = restored.gameObject.AddComponent<BehemothPilotController>();
                        pilot.AdoptSession(returning ? Home : null, !returning, Locked);
                    }
                }
                return false;
            }
            finally { Switching = false; }
        }
        /// <summary>
        /// Set by Swap on a return and consumed once by LateUpdate, so the skill writes happen a
        /// single time per return.
        /// </summary>
        CharacterBody pendingSkillRestore;
        // Native server Respawn assigns skill locators after ordinary component callbacks.
        // Apply the captured cooldowns after that state exists, without creating a second
        // player body or preserving the absent pilot's skill identities.
        void LateUpdate()
        {
            if (!NetworkServer.active || !pendingSkillRestore) return;
            GenericSkill[] skills = Slots(pendingSkillRestore);
            for (int i = 0; i < 4; i++)
                if (skills[i])
                {
                    BehemothApi.TrySet(skills[i], "stock", stocks[i]);
                    BehemothApi.TrySet(skills[i], "rechargeStopwatch",
                        recharge[i] + Mathf.Max(0f, Time.time - savedAt));
                }
            // Cleared after one pass; a later LateUpdate call returns at once until the next
            // return sets it again.
            pendingSkillRestore = null;
        }
        internal void DeathCleanup()
        {
            // Skipped while a swap is running. Otherwise it points the master back at its native
            // prefab for the next respawn, ends the session and destroys the parked vehicle.
            if (Switching) return;
            if (Master && nativePrefab) Master.bodyPrefab = nativePrefab;
            Active = false;
            BehemothPilotingManager.DestroyHome(Home);
            Home = null;
        }
        /// <summary>
        /// On the server, destroying the session runs the same cleanup unless a swap is in
        /// progress.
        /// </summary>
        void OnDestroy() { if (NetworkServer.active && !Switching) DeathCleanup(); }
    }

    // Plain CLR owner for state that MonoBehaviour fields would accidentally serialize and save.
    internal sealed class BehemothPilotView
    {
        /// <summary>
        /// The driven body; every saved value below belongs to it.
        /// </summary>
        readonly CharacterBody body;
        CameraTargetParams camera;
        /// <summary>
        /// Captured on the vehicle path of Apply and written back by Restore.
        /// </summary>
        object originalCamera, originalFovOverride;
        Transform originalPivot;
        /// <summary>
        /// active is true only after the vehicle path has captured the original state; Restore
        /// returns at once when it is false, so a second Restore call does nothing.
        /// </summary>
        bool originalRaycast, active;
        CameraTargetParams.CameraParamsOverrideHandle cameraOverride;
        CharacterMotor motor;
        Behaviour innerMotor;
        GameObject model;
        bool modelActive;
        Rigidbody rigidbody;
        bool kinematic;
        Interactor interactor;
        float reach, distance, savedAt;
        string name;
        GenericSkill[] skills;
        /// <summary>
        /// Maps each disabled component to its prior enabled state; Remember keeps the first
        /// recorded value, so a component listed twice keeps its original state.
        /// </summary>
        readonly Dictionary<Behaviour, bool> behaviours = new Dictionary<Behaviour, bool>();
        readonly Dictionary<Collider, bool> colliders = new Dictionary<Collider, bool>();
        readonly int[] stocks = new int[4];
        readonly float[] recharge = new float[4];
        internal BehemothPilotView(CharacterBody owner) { body = owner; }
        void Remember(Behaviour component) { if (component && !behaviours.ContainsKey(component)) behaviours[component] = component.enabled; }
        /// <summary>
        /// Always restores first, so modes never stack. Native only restores. OnFoot requires a
        /// BehemothCitizenBody and throws otherwise.
        /// </summary>
        internal void Apply(BehemothPilotMode next, bool citizen, CharacterBody vehicle)
        {
            Restore();
            if (next == BehemothPilotMode.Native) return;
            if (next == BehemothPilotMode.OnFoot)
            {
                // Ordinary foot control deliberately stops here: no vehicle model, no
                // outboard camera, no steering override, and no vehicle component hiding.
                if (!body || !body.GetComponent<BehemothCitizenBody>())
                    throw new InvalidOperationException(
                        "On-foot piloting requires the native Commando citizen body.");
                // The on-foot path only asks for a camera reset and leaves active false, so a
                // later Restore changes nothing here.
                BehemothCameraPositioner.RequestPilotReset(body);
                return;
            }
            BehemothCameraPositioner.CancelPilotReset(body);
            ModelLocator locator = body ? body.GetComponent<ModelLocator>() : null;
            camera = body ? body.GetComponent<CameraTargetParams>() : null;
            if (!body || !locator || !locator.modelTransform || !camera) throw new InvalidOperationException("Vehicle driver model/camera is unavailable.");
            // The originals are captured before active is set; a throw at the check above leaves
            // active false and nothing to restore.
            originalCamera = BehemothApi.Get(camera, "cameraParams");
            originalPivot = BehemothApi.Get(camera, "cameraPivotTransform") as Transform;
            originalRaycast = BehemothApi.Get(camera, "dontRaycastToPivot") is bool solid && solid;
            originalFovOverride = BehemothApi.Get(camera, "fovOverride");
            BehemothCameraPositioner.CapturePilotFov(body);
            model = locator.modelTransform.gameObject;
            modelActive = model.activeSelf;
            name = body.baseNameToken;
            rigidbody = body.GetComponent<Rigidbody>(); if (rigidbody) kinematic = rigidbody.isKinematic;
            interactor = body.GetComponent<Interactor>(); if (interactor) reach = interactor.maxInteractionDistance;
            // Set before the try block so that the catch block's Restore undoes any partial
            // changes.
            active = true;
            try
            {
                ScriptableObject sourceData = originalCamera as ScriptableObject;
                if (!sourceData) throw new InvalidOperationException("Native driver camera data is unavailable.");
                object data = BehemothApi.CopyCameraValue(BehemothApi.Get(sourceData, "data"));
                BehemothAllyUnit ally = vehicle ? vehicle.GetComponent<BehemothAllyUnit>() : null;
                // The camera distance follows the ally's size: the larger of length and width
                // times 0.9, never below 8, or 12 with no ally. Example: length 20, width 10 gives
                // 18; length 5, width 4 gives 4.5, raised to 8.
                distance = ally ? Mathf.Max(8f, Mathf.Max(BehemothAllyAssets.Data[ally.Kind].length, BehemothAllyAssets.Data[ally.Kind].width) * 0.9f) : 12f;
                BehemothApi.SetCameraValue(data, "idealLocalCameraPos", new Vector3(0f, 2f, -distance));
                BehemothApi.SetCameraValue(data, "pivotVerticalOffset", 0f);
                // The override has priority 10 and a blend time of 0, so it takes effect at once;
                // the handle is kept so Restore can remove it.
                cameraOverride = camera.AddParamsOverride(new CameraTargetParams.CameraParamsOverrideRequest { cameraParamsData = (CharacterCameraParamsData)data, priority = 10f }, 0f);
                BehemothApi.TrySet(camera, "cameraPivotTransform", body.transform);
                BehemothApi.TrySet(camera, "dontRaycastToPivot", false);
                if (rigidbody) rigidbody.isKinematic = true;
                if (interactor) interactor.maxInteractionDistance = 0f;
                body.baseNameToken = "BEHEMOTH_VEHICLE_DRIVER_NAME";
                // Every child collider, including inactive ones, is disabled and its previous
                // state recorded for Restore.
                foreach (Collider collider in body.GetComponentsInChildren<Collider>(true)) if (collider) { colliders[collider] = collider.enabled; collider.enabled = false; }
                // Driver mode removes every vehicle/setup component while retaining ordinary HUD,
                // input, camera, physics, and state-machine authorities owned by native RoR2.
                foreach (Behaviour component in body.GetComponents<Behaviour>())
                    if (component && ((component.GetType().Namespace != null && component.GetType().Namespace.StartsWith("Megaron.RoR2Mod", StringComparison.Ordinal)) ||
                        component is BehemothSkillRuntime || component.GetType().Name == "RigidbodyMotor" || component is BehemothBodyDriver || component is BehemothRuntimeSetup || component is BehemothPassengerCarrier || component is BehemothTeleportMap || component is BehemothCoreMonitor || component is BehemothHubFx || component is BehemothHubAudio || component is BehemothShieldVisual || component is BehemothShieldEmitter || component is BehemothShieldToggle || component is BehemothDeploymentInput || component is BehemothInteractionReach)) Remember(component);
                // The motor and its inner motor are remembered too, so the body stops moving under
                // its own control while in driver mode.
                motor = body.characterMotor; innerMotor = motor ? motor.Motor : null; Remember(motor); Remember(innerMotor);
                foreach (KeyValuePair<Behaviour, bool> item in behaviours) if (item.Key) item.Key.enabled = false;
                model.SetActive(false);
                SkillLocator skillLocator = body.GetComponent<SkillLocator>();
                if (skillLocator)
                {
                    skills = new[] { skillLocator.primary, skillLocator.secondary, skillLocator.utility, skillLocator.special };
                    savedAt = Time.time;
                    for (int i = 0; i < 4; i++) if (skills[i]) { stocks[i] = skills[i].stock; recharge[i] = BehemothApi.Get(skills[i], "rechargeStopwatch") is float value ? value : 0f; }
                    // Each skill is blocked by an override keyed on this view, so only this view's
                    // Restore call removes it; stocks and stopwatches are saved first.
                    foreach (GenericSkill skill in skills) if (skill) skill.SetSkillOverride(this, BehemothPilotingContent.BlockSkill, GenericSkill.SkillOverridePriority.Contextual);
                }
            }
            catch (Exception exception) { Restore(); throw new InvalidOperationException("Vehicle driver setup failed; native avatar restored.", exception); }
        }
        internal void Animate() { }
        internal void Pose() { }
        internal void Restore()
        {
            if (!active) return;
            active = false;
            // Each skill is restored in its own try block, so one failure is logged and the other
            // slots and the rest of Restore still run.
            if (skills != null) for (int i = 0; i < 4; i++) if (skills[i])
            {
                try
                {
                    skills[i].UnsetSkillOverride(this, BehemothPilotingContent.BlockSkill, GenericSkill.SkillOverridePriority.Contextual);
                    BehemothApi.TrySet(skills[i], "stock", stocks[i]);
                    BehemothApi.TrySet(skills[i], "rechargeStopwatch",
                        recharge[i] + Mathf.Max(0f, Time.time - savedAt));
                }
                catch (Exception exception)
                {
                    BehemothPlugin.Log.LogError("Driver skill restoration failed: " + exception);
                }
            }
            skills = null;
            if (camera)
            {
                // The override is removed before the original camera values are written back; the
                // FOV override is written only if one was captured.
                if (cameraOverride.isValid) cameraOverride = camera.RemoveParamsOverride(cameraOverride, 0f);
                BehemothApi.TrySet(camera, "cameraParams", originalCamera); BehemothApi.TrySet(camera, "cameraPivotTransform", originalPivot); BehemothApi.TrySet(camera, "dontRaycastToPivot", originalRaycast); if (originalFovOverride != null) BehemothApi.TrySet(camera, "fovOverride", originalFovOverride);
            }
            // The motors are skipped here and re-enabled only after the colliders are back on.
            foreach (KeyValuePair<Behaviour, bool> item in behaviours) if (item.Key && item.Key != motor && item.Key != innerMotor) item.Key.enabled = item.Value;
            foreach (KeyValuePair<Collider, bool> item in colliders) if (item.Key) item.Key.enabled = item.Value;
            // The collections and motor fields are cleared, so the next Apply captures fresh
            // state.
            colliders.Clear();
            bool enabled;
            if (motor && behaviours.TryGetValue(motor, out enabled)) motor.enabled = enabled;
            if (innerMotor && behaviours.TryGetValue(innerMotor, out enabled)) innerMotor.enabled = enabled;
            behaviours.Clear(); motor = null; innerMotor = null;
            if (model) model.SetActive(modelActive);
            if (rigidbody) rigidbody.isKinematic = kinematic;
            if (interactor) interactor.maxInteractionDistance = reach;
            if (body) body.baseNameToken = name;
            // Restore always ends by asking for a camera reset on the body.
            BehemothCameraPositioner.RequestPilotReset(body);
        }
    }
}
