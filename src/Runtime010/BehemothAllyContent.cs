/*
 * Builds a master prefab and a body prefab for every BehemothAllyKind value by cloning native
 * donor prefabs. It strips the donor's AI drivers, rewards, sounds, model and hitboxes, then
 * installs new drivers, stats, model, hurtbox, skill and behaviour components. The results go into
 * the content pack and into Masters, indexed by kind, and Ready is set afterwards. The skill def
 * lets a shot start only when the unit reports CanFire, and the fire state calls Fire on the
 * server. The FX receiver turns network messages into sounds, muzzle effects, laser bolts and
 * shell visuals, which it tracks by id until impact.
 */
namespace NormeRix.Behemoth.Runtime010;

using EntityStates;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using RoR2.ContentManagement;
using RoR2.Skills;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.Rendering;

internal static class BehemothAllyContent
{
    /// <summary>
    /// One slot per enum value, written by Build at index (int)kind and read back the same way.
    /// </summary>
    internal static readonly GameObject[] Masters = new GameObject[Enum.GetValues(typeof(BehemothAllyKind)).Length];
    /// <summary>
    /// Becomes true only after the loop has finished for every kind. If a donor load or any setup
    /// step throws, it stays false.
    /// </summary>
    internal static bool Ready { get; private set; }

    /// <summary>
    /// Tries the legacy resource path first and falls back to a blocking Addressables load. When
    /// both fail, it throws, which ends Build before Ready is set.
    /// </summary>
    static GameObject Donor(string name, string address)
    {
        var donor = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/" + name);
        if (!donor) donor = Addressables.LoadAssetAsync<GameObject>(address).WaitForCompletion();
        if (!donor) throw new InvalidOperationException("Missing native ally master " + name);
        return donor;
    }

    internal static void Build(ContentPack pack)
    {
        // Registers the custom states with the content pack, because the body, skill and death
        // state fields below refer to them by type.
        pack.entityStateTypes.Add(typeof(BehemothAllyFireState), typeof(BehemothAllyMainState), typeof(BehemothTitanAttackState), typeof(BehemothTitanDeathState));
        // Must run before the loop, which reads Portraits, Data and Models for each kind.
        BehemothAllyAssets.Build();
        var vehicleDonor = Donor("BeetleGuardAllyMaster", "RoR2/Base/BeetleGuard/BeetleGuardAllyMaster.prefab");
        var turretDonor = Donor("EngiTurretMaster", "RoR2/Base/Engi/EngiTurretMaster.prefab");
        foreach (BehemothAllyKind kind in Enum.GetValues(typeof(BehemothAllyKind)))
        {
            // Turret and DropZone count as stationary. They clone the turret donor, get zero move
            // speed, get no pursuit or order drivers, and get no BehemothAllyOrders.
            bool titan = kind == BehemothAllyKind.Titan, stationary = kind == BehemothAllyKind.Turret || kind == BehemothAllyKind.DropZone;
            var donor = stationary ? turretDonor : vehicleDonor;
            var master = PrefabAPI.InstantiateClone(donor, "BehemothAlly" + kind + "Master");
            // The body is cloned too, and the cloned master points at it, so all later edits land
            // on the clones rather than the donor prefabs.
            var body = PrefabAPI.InstantiateClone(donor.GetComponent<CharacterMaster>().bodyPrefab, "BehemothAlly" + kind + "Body");
            var characterMaster = master.GetComponent<CharacterMaster>(); characterMaster.bodyPrefab = body; characterMaster.destroyOnBodyDeath = true;
            // These donor components are matched by type name and removed from the master.
            foreach (var component in master.GetComponents<Component>())
                if (component && (component.GetType().Name == "MinionLeash" || component.GetType().Name == "Deployable")) UnityEngine.Object.DestroyImmediate(component);
            // All donor drivers are removed, so the drivers added below are the complete set.
            // BaseAI tries them in the order they are added.
            foreach (var driver in master.GetComponents<AISkillDriver>()) UnityEngine.Object.DestroyImmediate(driver);
            var ai = master.GetComponent<BaseAI>();
            if (ai) { ai.fullVision = true; ai.neverRetaliateFriendlies = true; ai.enemyAttentionDuration = 10f; }
            if (kind != BehemothAllyKind.DropZone)
            {
                // Artillery's first driver flees any enemy closer than 110 units. Its cannon
                // driver starts at 110, so it never fires inside that distance.
                if (kind == BehemothAllyKind.Artillery) Driver(master, "Keep artillery safe", SkillSlot.None, 0f, 110f, AISkillDriver.MovementType.FleeMoveTarget, AISkillDriver.TargetType.CurrentEnemy, false);
                // The firing driver stops the vehicle and holds the primary while the enemy is
                // inside the band. Because shoot is true, it also needs the skill ready and line
                // of sight.
                Driver(master, "Ally cannon", SkillSlot.Primary, kind == BehemothAllyKind.Artillery ? 110f : 0f, BehemothAllyCombatRules.Range(kind), AISkillDriver.MovementType.Stop, AISkillDriver.TargetType.CurrentEnemy, true);
                if (kind == BehemothAllyKind.Artillery)
                {
                    // Last() is the cannon driver just added. Artillery may select it and fire
                    // without line of sight.
                    var fire = master.GetComponents<AISkillDriver>().Last();
                    fire.selectionRequiresTargetLoS = false;
                    fire.activationRequiresTargetLoS = false;
                }
                // The cannon driver requires a ready skill. While artillery reloads inside its
                // firing band, this driver keeps it standing still instead of falling through to
                // pursuit.
                if (kind == BehemothAllyKind.Artillery) Driver(master, "Hold artillery firing position", SkillSlot.None, 110f, BehemothAllyCombatRules.Range(kind), AISkillDriver.MovementType.Stop, AISkillDriver.TargetType.CurrentEnemy, false);
                if (!stationary)
                {
                    // Beyond weapon range the vehicle chases the enemy. Without an enemy, it moves
                    // toward the AI's custom target until it is within 10 units, then stops.
                    Driver(master, "Ground pursuit", SkillSlot.None, BehemothAllyCombatRules.Range(kind), float.PositiveInfinity, AISkillDriver.MovementType.ChaseMoveTarget, AISkillDriver.TargetType.CurrentEnemy, false);
                    Driver(master, "Follow field orders", SkillSlot.None, 10f, float.PositiveInfinity, AISkillDriver.MovementType.ChaseMoveTarget, AISkillDriver.TargetType.Custom, false);
                    Driver(master, "Hold field station", SkillSlot.None, 0f, 10f, AISkillDriver.MovementType.Stop, AISkillDriver.TargetType.Custom, false);
                }
            }
            else if (ai) { ai.enabled = false; }
            // Writes the final driver components into the AI's list so that it matches the
            // removals and additions above.
            if (ai) BehemothApi.TrySet(ai, "skillDrivers", master.GetComponents<AISkillDriver>());
            // Removing DeathRewards means an ally's death grants no kill rewards.
            var rewards = body.GetComponent<DeathRewards>(); if (rewards) UnityEngine.Object.DestroyImmediate(rewards);
            var info = body.GetComponent<CharacterBody>(); info.baseNameToken = "BEHEMOTH_ALLY_" + kind.ToString().ToUpperInvariant() + "_NAME";
            // Example: Heavy gets the token BEHEMOTH_ALLY_HEAVY_NAME and the display name "Red
            // Heavy Tank".
            LanguageAPI.Add(info.baseNameToken, "Red " + (kind == BehemothAllyKind.DropZone ? "Drop Zone" : kind == BehemothAllyKind.Turret ? "Fixed Turret" : titan ? "Behemoth Titan" : kind == BehemothAllyKind.SuicideTank ? "Suicide Tank" : kind + " Tank"));
            info.subtitleNameToken = ""; info.rootMotionInMainState = false; info.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage | CharacterBody.BodyFlags.Mechanical;
            info.baseMaxHealth = BehemothAllyBalance.BaseHealth(kind);
            info.levelMaxHealth = BehemothAllyBalance.HealthGain(kind); info.baseArmor = BehemothAllyBalance.Armor(kind); info.levelArmor = 0f;
            info.baseRegen = 0f; info.levelRegen = 0f; info.baseDamage = BehemothAllyBalance.BaseDamage(kind); info.levelDamage = BehemothAllyBalance.DamageGain(kind);
            // Only the fixed turret gains crit with level, at 20 per level.
            info.baseCrit = 0f; info.levelCrit = kind == BehemothAllyKind.Turret ? 20f : 0f;
            // Speeds: Titan 5, stationary 0, Heavy 4, Megaron 5, SuicideTank 11, Skirmisher 9, and
            // every other kind 6.
            info.baseMoveSpeed = titan ? 5f : stationary ? 0f : kind == BehemothAllyKind.Heavy ? 4f : kind == BehemothAllyKind.Megaron ? 5f : kind == BehemothAllyKind.SuicideTank ? 11f : kind == BehemothAllyKind.Skirmisher ? 9f : 6f;
            info.levelMoveSpeed = 0f; info.baseJumpPower = 0f; info.baseJumpCount = 0; info.preferredPodPrefab = null;
            info.preferredInitialStateType = new SerializableEntityStateType(typeof(BehemothAllyMainState)); info.portraitIcon = BehemothAllyAssets.Portraits[kind];
            body.AddComponent<BehemothAllyScaling>(); BehemothAllyDonor.CleanSounds(body);
            var data = BehemothAllyAssets.Data[kind]; var locator = body.GetComponent<ModelLocator>(); var donorVisual = locator.modelTransform; var donorBase = locator.modelBaseTransform;
            // Keeps the model parented to the body and stops the locator from moving it or
            // snapping it to the floor, since the base is positioned by hand below.
            BehemothApi.TrySet(locator, "dontDetatchFromParent", true); BehemothApi.TrySet(locator, "autoUpdateModelTransform", false); BehemothApi.TrySet(locator, "normalizeToFloor", false);
            // Hide every renderer of the donor's original model before deactivating it.
            foreach (var donorRenderer in donorVisual.GetComponentsInChildren<Renderer>(true))
            {
                donorRenderer.enabled = false;
                donorRenderer.forceRenderingOff = true;
            }
            BehemothDonorHitboxes.Remove(donorVisual); donorVisual.gameObject.SetActive(false);
            // The new model root stays inactive until its CharacterModel, hurtbox and core have
            // been set up.
            var visual = new GameObject("BehemothAlly" + kind + "Model"); visual.SetActive(false); var visualTransform = visual.transform;
            locator.modelTransform = visualTransform; visualTransform.SetParent(donorBase, false);
            visualTransform.localPosition = Vector3.zero; visualTransform.localRotation = Quaternion.identity; visualTransform.localScale = Vector3.one; donorBase.localScale = Vector3.one;
            // Motor derives the capsule radius and height from the vehicle's size. Lowering the
            // base by half the height puts the model's feet at the bottom of the capsule, which is
            // centred on the body origin.
            BehemothAllyGeometry.Motor(data.width, data.height, data.length, out var radius, out var height);
            donorBase.localPosition = Vector3.down * height * 0.5f;
            var model = UnityEngine.Object.Instantiate(BehemothAllyAssets.Models[kind], visualTransform, false); model.name = "AllyVehicleModel";
            if (titan) model.AddComponent<BehemothTitanVisual>();
            model.SetActive(true);
            var characterModel = visualTransform.gameObject.AddComponent<CharacterModel>(); characterModel.body = info; characterModel.autoPopulateLightInfos = false;
            characterModel.baseLightInfos = Array.Empty<CharacterModel.LightInfo>(); characterModel.itemDisplayRuleSet = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
            characterModel.itemDisplayRuleSet.keyAssetRuleGroups = Array.Empty<ItemDisplayRuleSet.KeyAssetRuleGroup>();
            // Every child renderer, including inactive ones, is listed with its shared material as
            // the default and shadows on.
            characterModel.baseRendererInfos = model.GetComponentsInChildren<Renderer>(true).Select(x => new CharacterModel.RendererInfo { renderer = x, defaultMaterial = x.sharedMaterial, defaultShadowCastingMode = ShadowCastingMode.On, ignoreOverlays = false }).ToArray();
            BehemothContent.DefaultSkin(visualTransform.gameObject, characterModel, "BehemothAlly" + kind + "Skin");
            // The core sits at 40% of the model height and serves as the aim origin and the core
            // transform.
            var core = BehemothAssets.Child(model.transform, "AllyCore", new Vector3(0f, data.height * 0.4f, 0f));
            info.aimOriginTransform = core;
            BehemothApi.TrySet(info, "overrideCoreTransform", core);
            var hurtGroup = visualTransform.gameObject.AddComponent<HurtBoxGroup>();
            // This is a single bullseye box hurtbox. For height 2, its centre sits at 0.7 with a
            // 1.4 tall box, spanning 0 to 1.4. The titan's box is centred at half height and is
            // full height.
            var fitted = BehemothAssets.Child(model.transform, "Ally fitted damage", new Vector3(0f, data.height * (titan ? 0.5f : 0.35f), 0f));
            fitted.gameObject.layer = LayerIndex.entityPrecise.intVal;
            var collider = fitted.gameObject.AddComponent<BoxCollider>();
            collider.size = new Vector3(data.width, data.height * (titan ? 1f : 0.7f), data.length); collider.isTrigger = false;
            var hurt = fitted.gameObject.AddComponent<HurtBox>();
            hurt.healthComponent = body.GetComponent<HealthComponent>(); hurt.hurtBoxGroup = hurtGroup; hurt.isBullseye = true;
            // With one hurtbox that is both main and bullseye, the bullseye count is 1.
            hurtGroup.hurtBoxes = new[] { hurt }; hurtGroup.mainHurtBox = hurt; hurtGroup.bullseyeCount = 1;
            BehemothApi.TrySet(info, "hurtBoxGroup", hurtGroup);
            BehemothApi.TrySet(info, "mainHurtBox", hurt);
            BehemothApi.TrySet(characterModel, "coreTransform", core);
            visual.SetActive(true);
            // The capsule collider and the motor, matched by type name, get the dimensions
            // computed by Motor, with no offset.
            var capsule = body.GetComponent<CapsuleCollider>(); if (capsule) { capsule.radius = radius; capsule.height = height; capsule.center = Vector3.zero; }
            foreach (var component in body.GetComponents<Component>()) if (component && component.GetType().Name == "KinematicCharacterMotor") { BehemothApi.TrySet(component, "CapsuleRadius", radius); BehemothApi.TrySet(component, "CapsuleHeight", height); BehemothApi.TrySet(component, "CapsuleYOffset", 0f); }
            // Titans use their own death state. Every other kind uses the generic character death.
            var death = body.GetComponent<CharacterDeathBehavior>(); if (death) death.deathState = new SerializableEntityStateType(titan ? typeof(BehemothTitanDeathState) : typeof(GenericCharacterDeath));
            // The Body state machine both starts in and returns to the ally main state.
            foreach (var fsm in body.GetComponents<EntityStateMachine>()) if (fsm.customName == "Body") { fsm.mainStateType = new SerializableEntityStateType(typeof(BehemothAllyMainState)); fsm.initialStateType = fsm.mainStateType; }
            var skill = titan ? (SkillDef)ScriptableObject.CreateInstance<BehemothTitanSkillDef>() : ScriptableObject.CreateInstance<BehemothAllySkillDef>();
            skill.name = skill.skillName = "BehemothAlly" + kind + "Fire"; skill.activationState = new SerializableEntityStateType(titan ? typeof(BehemothTitanAttackState) : typeof(BehemothAllyFireState));
            // A single stock that recharges every Cadence(kind) seconds.
            skill.activationStateMachineName = "Weapon"; skill.baseMaxStock = skill.rechargeStock = skill.requiredStock = skill.stockToConsume = 1; skill.baseRechargeInterval = BehemothAllyCombatRules.Cadence(kind);
            var weapon = body.GetComponents<EntityStateMachine>().FirstOrDefault(x => x.customName == "Weapon");
            // Without a Weapon machine, the skill runs on the first state machine, under that
            // machine's name.
            if (!weapon) { weapon = body.GetComponents<EntityStateMachine>().First(); skill.activationStateMachineName = weapon.customName; }
            var primary = body.GetComponent<SkillLocator>().primary;
            // The donor's primary slot is reused when it has one. Otherwise a new slot is added.
            if (!primary) primary = body.AddComponent<GenericSkill>();
            var family = ScriptableObject.CreateInstance<SkillFamily>(); family.name = "BehemothAlly" + kind + "PrimaryFamily"; family.variants = new[] { new SkillFamily.Variant { skillDef = skill } };
            // Uses Set rather than TrySet, so the slot always ends up holding the one-variant
            // family.
            BehemothApi.Set(primary, "_skillFamily", family);
            body.GetComponent<SkillLocator>().primary = primary;
            var unit = body.AddComponent<BehemothAllyUnit>(); unit.Kind = kind; unit.MotorHeight = height; unit.Radius = radius;
            // The titan keeps a disabled BehemothAllyUnit alongside its BehemothTitan component.
            if (titan) { unit.enabled = false; body.AddComponent<BehemothTitan>(); }
            if (!stationary) body.AddComponent<BehemothAllyOrders>();
            if (kind == BehemothAllyKind.Megaron) body.AddComponent<BehemothAIMegaron>();
            // Every kind except the titan and the drop zone gets engine and turret audio.
            if (!titan && kind != BehemothAllyKind.DropZone) body.AddComponent<BehemothAllyAudio>();
            pack.bodyPrefabs.Add(body); pack.masterPrefabs.Add(master); pack.skillDefs.Add(skill); pack.skillFamilies.Add(family);
            Masters[(int)kind] = master;
        }
        Ready = true;
    }

    /// <summary>
    /// Common driver settings: the button is held, any health fraction matches, selection is
    /// unlimited, aim is at the current enemy, and the driver is re-evaluated every 0.2 s. shoot
    /// switches on both the skill-ready check and the line-of-sight checks.
    /// </summary>
    static void Driver(GameObject master, string name, SkillSlot slot, float min, float max, AISkillDriver.MovementType movement, AISkillDriver.TargetType target, bool shoot)
    {
        var driver = master.AddComponent<AISkillDriver>(); driver.customName = name; driver.buttonPressType = AISkillDriver.ButtonPressType.Hold;
        driver.minUserHealthFraction = 0f; driver.maxUserHealthFraction = 1f; driver.minTargetHealthFraction = 0f; driver.maxTargetHealthFraction = 1f; driver.maxTimesSelected = -1;
        // Movement-only drivers pass SkillSlot.None, so they press no skill.
        driver.skillSlot = slot; driver.requireSkillReady = shoot; driver.minDistance = min; driver.maxDistance = max;
        driver.moveTargetType = target; driver.movementType = movement; driver.aimType = AISkillDriver.AimType.AtCurrentEnemy;
        driver.selectionRequiresTargetLoS = shoot; driver.activationRequiresTargetLoS = shoot; driver.ignoreNodeGraph = false;
        driver.moveInputScale = 1f; driver.shouldSprint = false; driver.driverUpdateTimerOverride = 0.2f;
    }
}

public sealed class BehemothAllySkillDef : SkillDef
{
    protected override EntityStates.EntityState InstantiateNextState(GenericSkill slot) => new BehemothAllyFireState();
    /// <summary>
    /// A missing slot or unit, or a unit whose CanFire is false, blocks execution before the base
    /// stock and cooldown checks run.
    /// </summary>
    public override bool CanExecute(GenericSkill slot) { var unit = slot ? slot.GetComponent<BehemothAllyUnit>() : null; return unit && unit.CanFire && base.CanExecute(slot); }
    /// <summary>
    /// Checks again here, so a blocked shot does not consume stock.
    /// </summary>
    public override void OnExecute(GenericSkill slot) { if (CanExecute(slot)) base.OnExecute(slot); }
}

public sealed class BehemothAllyFireState : EntityStates.BaseState
{
    /// <summary>
    /// Only the server fires. The state lasts 0.1 s, after which the authority returns the weapon
    /// machine to its main state.
    /// </summary>
    public override void OnEnter() { base.OnEnter(); if (NetworkServer.active) { var unit = GetComponent<BehemothAllyUnit>(); if (unit) unit.Fire(); } }
    public override void FixedUpdate() { base.FixedUpdate(); if (fixedAge >= 0.1f && isAuthority) outer.SetNextStateToMain(); }
}

internal static class BehemothAllyDonor
{
    /// <summary>
    /// Blanks every writable string field of SfxLocator, public or not, through reflection. It then
    /// disables behaviours, including those on inactive children, whose type name contains Footstep
    /// or matches one of the listed sound components.
    /// </summary>
    internal static void CleanSounds(GameObject body)
    {
        var sfx = body.GetComponent<SfxLocator>();
        if (sfx)
        {
            foreach (var field in typeof(SfxLocator).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
                if (field.FieldType == typeof(string) && !field.IsInitOnly) field.SetValue(sfx, "");
        }
        foreach (var sound in body.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (!sound) continue;
            var typeName = sound.GetType().Name;
            if (typeName.IndexOf("Footstep", StringComparison.OrdinalIgnoreCase) >= 0 || typeName == "AkEvent" || typeName == "AkAmbient" ||
                typeName == "PlaySoundOnEvent" || typeName == "PlaySoundOnEnable") sound.enabled = false;
        }
    }
}

internal static class BehemothAllyFx
{
    /// <summary>
    /// Live shell visuals keyed by id. finished maps ids that have already impacted to the time
    /// their entry expires.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<uint, BehemothAllyShellVisual> shells = new();
    static readonly System.Collections.Generic.Dictionary<uint, float> finished = new();

    /// <summary>
    /// Each message is handled by kind, with Emitter read as the ally kind. Expired and destroyed
    /// entries are pruned first on every call.
    /// </summary>
    internal static void Receive(BehemothFxMessage message)
    {
        BehemothFx.Prepare(); Prune();
        var type = (BehemothAllyKind)message.Emitter;
        if (message.Kind == BehemothFxKind.AllyAim)
        {
            var owner = new UnityEngine.Networking.NetworkInstanceId(message.Owner);
            // The owner is looked up by network id on the server or on a client. A Life above 0.5
            // is passed to Aim as its flag.
            var ownerObject = UnityEngine.Networking.NetworkServer.active ? UnityEngine.Networking.NetworkServer.FindLocalObject(owner) : UnityEngine.Networking.ClientScene.FindLocalObject(owner);
            var unit = ownerObject ? ownerObject.GetComponent<BehemothAllyUnit>() : null;
            if (unit) unit.Aim(message.End, message.Life > 0.5f);
            return;
        }
        if (message.Kind == BehemothFxKind.AllyDeploy) { BehemothAudio.Play(type == BehemothAllyKind.DropZone ? "DeployDropZone" : "DeployTurret", message.Position); return; }
        if (message.Kind == BehemothFxKind.AllyShellSync)
        {
            // Sync messages for shells that have already impacted are ignored. A missing or
            // destroyed visual is recreated with zero life before the snapshot is applied.
            if (finished.ContainsKey(message.Target)) return;
            if (!shells.TryGetValue(message.Target, out var observed) || !observed)
            {
                observed = new GameObject("Observed artillery shell").AddComponent<BehemothAllyShellVisual>();
                observed.Begin(message.Position, message.End, 0f, BehemothAllyKind.Artillery); shells[message.Target] = observed;
            }
            observed.Snapshot(message.Position, message.End, message.Life);
            return;
        }
        if (message.Kind == BehemothFxKind.AllyImpact)
        {
            // Marks the id as finished for 30 s, so late sync or fire messages do not recreate its
            // shell.
            finished[message.Id] = Time.time + 30f;
            if (shells.TryGetValue(message.Id, out var visual)) { if (visual) UnityEngine.Object.Destroy(visual.gameObject); shells.Remove(message.Id); }
            // Sound and impact effects play only when Size is positive. Megaron picks Explosion1
            // to 3 from Id % 3, so Id 7 plays Explosion2.
            if (message.Size > 0f) { BehemothAudio.Play(type == BehemothAllyKind.Megaron ? "Explosion" + (1 + message.Id % 3) : BehemothAllyBalance.ImpactCue(type, message.Id), message.Position, volume: 0.65f); BehemothAllyProjectileVfx.Impact(message.Position, type, message.Id); }
            return;
        }
        if (finished.ContainsKey(message.Id)) return;
        // If the hash lies in [0,1), the variant is 1 to 4. For example, 0.6 × 3.999 = 2.399
        // truncates to 2, giving variant 3.
        int variant = 1 + (int)(BehemothRules.LightningHash(message.Id, 77) * 3.999f);
        BehemothAudio.Play(type == BehemothAllyKind.Megaron ? "TankFire" : type == BehemothAllyKind.Artillery ? "AllyArtilleryFire" : type == BehemothAllyKind.Turret ? "AllyTurretFire" : type == BehemothAllyKind.Skirmisher ? "AllyLightFire" : "AllyCannon" + variant, message.Position, volume: 0.65f);
        // For skirmisher bullets, End is the hit point, so the direction is taken from Position to End.
        var direction = type == BehemothAllyKind.Skirmisher ? (message.End - message.Position).normalized : message.End.normalized;
        BehemothAllyProjectileVfx.Muzzle(message.Position, direction, type, message.Id);
        if (type == BehemothAllyKind.Skirmisher)
        {
            // Skirmisher shots draw a two-layer beam, a wide tinted outer line and a bright core,
            // that lasts 0.1 s. They create no tracked shell.
            var bolt = new GameObject("Ally white laser bolt");
            var outer = BehemothFx.Line(bolt.transform, 0.24f, new Color(4f, 0.035f, 0.02f, 0.55f), new Color(1f, .02f, .01f, 0f));
            outer.positionCount = 2;
            outer.SetPosition(0, message.Position); outer.SetPosition(1, message.End);
            var core = BehemothFx.Line(bolt.transform, 0.065f, new Color(7f, 7f, 7f, .9f), new Color(4f, 3f, 3f, .25f));
            core.positionCount = 2;
            core.SetPosition(0, message.Position); core.SetPosition(1, message.End);
            UnityEngine.Object.Destroy(bolt, .1f); return;
        }
        // Other kinds get a travelling shell registered under its id, so the matching impact can
        // destroy it.
        var projectile = new GameObject("Ally shell visual").AddComponent<BehemothAllyShellVisual>();
        projectile.Begin(message.Position, message.End, message.Life, type); shells[message.Id] = projectile;
    }

    /// <summary>
    /// Keys are collected before removal because a dictionary cannot change while it is being
    /// enumerated. The same list is reused for the expired finished entries.
    /// </summary>
    internal static void Prune()
    {
        var stale = new System.Collections.Generic.List<uint>();
        foreach (var pair in shells) if (!pair.Value) stale.Add(pair.Key);
        foreach (var id in stale) shells.Remove(id);
        stale.Clear();
        foreach (var pair in finished) if (Time.time >= pair.Value) stale.Add(pair.Key);
        foreach (var id in stale) finished.Remove(id);
    }

    internal static void Clear()
    {
        // Copies the values first, destroys each live visual, then empties both tables.
        foreach (var visual in new System.Collections.Generic.List<BehemothAllyShellVisual>(shells.Values)) if (visual) UnityEngine.Object.Destroy(visual.gameObject);
        shells.Clear(); finished.Clear();
    }
}
