/*
 * Builds and registers a custom survivor content pack for the game's content manager. Register
 * subscribes the provider; LoadStaticContentAsync then runs Build once, which clones the
 * CommandoBody prefab, hides its visuals and replaces them with the custom model, hurtboxes, motor
 * sizes, behaviours, state machines, four skills and a lobby display prefab. Build, Def and Slot
 * all add their results to the private pack, and GenerateContentPackAsync later copies that pack
 * to the content manager's output. Build must therefore finish before the copy, and RuntimeSkills
 * stays null until Build has assigned the skill slots.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using EntityStates;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;
using R2API;

namespace NormeRix.Behemoth.Runtime010 {
    /// <summary>
    /// Content provider that owns a single ContentPack, fills it during static loading and hands a
    /// copy over during pack generation.
    /// </summary>
    internal sealed class BehemothContent : IContentPackProvider {
        /// <summary>
        /// Receives everything created here: Build adds the body, survivor, buffs and state types,
        /// while Def and Slot add each skill def and family as a side effect of being called.
        /// </summary>
        private readonly ContentPack pack = new ContentPack();
        /// <summary>
        /// Set by Build to the first variant's skill def of the primary, secondary, utility and
        /// special slots, in that order; null until Build has run.
        /// </summary>
        internal static SkillDef[] RuntimeSkills;

        /// <summary>
        /// Build also writes this same value into the pack's identifier, so the provider and its
        /// pack report the same id.
        /// </summary>
        public string identifier {
            get { return "com.cysalia.normerix.shieldbehemoth"; }
        }

        /// <summary>
        /// Each call adds another subscription, and each subscription passes this provider to the
        /// content manager's add callback. It must run before the content manager collects
        /// providers, or the pack is never requested.
        /// </summary>
        internal void Register() {
            ContentManager.collectContentPackProviders += add => add(this);
        }

        /// <summary>
        /// Build runs synchronously in a single step. Any exception is logged and rethrown, so
        /// loading stops instead of continuing with a half-filled pack; progress is reported as
        /// complete only after Build succeeds.
        /// </summary>
        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args) {
            try { Build(); }
            catch (System.Exception error) {
                BehemothPlugin.Log.LogError("Behemoth 0.3.5 survivor registration failed: " + error);
                throw;
            }
            BehemothPlugin.Log.LogInfo("Behemoth 0.3.5 survivor content built: body, lobby display and four skills added to the content pack.");
            args.ReportProgress(1f);
            yield break;
        }

        /// <summary>
        /// Copies whatever Build put into the pack; if static loading had not run Build first, the
        /// output would be empty.
        /// </summary>
        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args) {
            ContentPack.Copy(pack, args.output);
            args.ReportProgress(1f);
            yield break;
        }

        /// <summary>
        /// Does no work of its own and only reports completion.
        /// </summary>
        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args) {
            args.ReportProgress(1f);
            yield break;
        }

        /// <summary>
        /// Edits a clone of the donor body step by step. Later steps depend on earlier ones:
        /// renderer infos must exist before the skins copy them, and the capsule centred at the
        /// body origin is what the downward model offset assumes.
        /// </summary>
        private void Build() {
            BehemothApi.Set(
                pack,
                "identifier",
                identifier);
            // A missing donor throws, and LoadStaticContentAsync rethrows it, which aborts the
            // whole registration.
            GameObject donor = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody");
            if (!donor) throw new InvalidOperationException(
                "CommandoBody motor foundation is unavailable.");
            // Takes the default material of the donor's first renderer info that has one and
            // passes it to BehemothAssets.Build; First throws if no renderer info has a material.
            CharacterModel donorModel = donor.GetComponent<ModelLocator>()
                .modelTransform.GetComponent<CharacterModel>();
            BehemothAssets.Build(donorModel.baseRendererInfos.First(x => x.defaultMaterial)
                .defaultMaterial);
            // When the graphics device type is Null, as in a headless run, the icon and FX preload
            // are skipped. An FX preload failure is only logged, so the survivor still registers.
            if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null) {
                BehemothOptions.SetIcon();
                try { BehemothFx.Prepare(); }
                catch (System.Exception error) {
                    BehemothPlugin.Log.LogError("Behemoth FX preload failed: " + error);
                }
            }
            // All edits below apply to this clone; the donor prefab itself is only read.
            GameObject body = PrefabAPI.InstantiateClone(
                donor,
                "BehemothBody");
            CharacterBody stats = body.GetComponent<CharacterBody>();
            stats.baseNameToken = "BEHEMOTH_NAME";
            stats.subtitleNameToken = "BEHEMOTH_SUBTITLE";
            stats.bodyColor = new Color(.85f, .04f, .09f);
            stats.portraitIcon = BehemothAssets.Portrait;
            // Per-level growth is derived from the configured base values: a base health of 1000
            // gives 300 extra health per level, and a base damage of 15 gives 3 extra damage per
            // level.
            stats.baseMaxHealth = BehemothConfig.Health.Value;
            stats.levelMaxHealth = stats.baseMaxHealth * .3f;
            stats.baseArmor = BehemothConfig.Armor.Value;
            stats.baseDamage = BehemothConfig.Damage.Value;
            stats.levelDamage = stats.baseDamage * .2f;
            stats.baseMoveSpeed = BehemothConfig.MoveSpeed.Value;
            // Move speed, attack speed and crit do not grow with level, and jump power and jump
            // count are zero, so the body has no jump.
            stats.levelMoveSpeed = 0f;
            stats.baseAttackSpeed = 1f;
            stats.levelAttackSpeed = 0f;
            stats.baseCrit = 0f;
            stats.levelCrit = 0f;
            stats.baseRegen = 1f;
            stats.levelRegen = .2f;
            stats.baseJumpPower = 0f;
            stats.baseJumpCount = 0;
            stats.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage |
                CharacterBody.BodyFlags.Mechanical;
            // The knockback flag is looked up by name and added only if BodyFlags defines a member
            // with that name; otherwise the flags stay as set above.
            CharacterBody.BodyFlags ignoreKnockback;
            if (Enum.TryParse(
                "IgnoreKnockback",
                out ignoreKnockback)) stats.bodyFlags |= ignoreKnockback;
            // Clears the pod prefab inherited from the donor.
            stats.preferredPodPrefab = null;
            ModelLocator locator = body.GetComponent<ModelLocator>();
            Transform visual = locator.modelTransform;
            Transform donorBase = locator.modelBaseTransform;
            // The model stays attached and is no longer repositioned or floor-normalized by the
            // locator, so the manual placement below is kept.
            BehemothApi.Set(locator, "dontDetatchFromParent", true);
            BehemothApi.Set(locator, "autoUpdateModelTransform", false);
            BehemothApi.Set(locator, "normalizeToFloor", false);
            // With the capsule centred on the body origin, lowering the model base by half the
            // configured height puts the model's origin at the capsule bottom; a height of 10 puts
            // it at y = -5.
            visual.SetParent(donorBase, false);
            donorBase.localPosition = Vector3.down * (
                BehemothConfig.Height * .5f);
            visual.localPosition = Vector3.zero;
            visual.localRotation = Quaternion.identity;
            visual.localScale = Vector3.one;
            // Includes inactive renderers, and both disables them and forces rendering off, so
            // none of the donor mesh can reappear.
            Renderer[] donorVisuals = visual.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in donorVisuals) {
                renderer.enabled = false;
                renderer.forceRenderingOff = true;
            }
            // DestroyImmediate removes the donor HurtBoxGroup at once; a deferred Destroy would
            // leave it present when a new group is added to the same object further down.
            BehemothDonorHitboxes.Remove(visual);
            HurtBoxGroup donorHurt = visual.GetComponent<HurtBoxGroup>();
            if (donorHurt) UnityEngine.Object.DestroyImmediate(donorHurt);
            // Any behaviour whose type name contains "Footstep", in any letter case, is disabled
            // on the donor model hierarchy.
            foreach (MonoBehaviour behaviour in visual.GetComponentsInChildren<MonoBehaviour>(true))
                if (behaviour && behaviour.GetType().Name.IndexOf(
                    "Footstep", StringComparison.OrdinalIgnoreCase) >= 0)
                    behaviour.enabled = false;
            GameObject model = UnityEngine.Object.Instantiate(
                BehemothAssets.Model, visual, false);
            model.name = "BehemothModel";
            model.SetActive(true);
            model.AddComponent<BehemothVisualRig>();
            // The donor's CharacterModel is reused. An empty rule set means no item displays, and
            // only renderers accepted by NativeSurface become renderer infos.
            CharacterModel character = visual.GetComponent<CharacterModel>();
            character.body = stats;
            character.itemDisplayRuleSet =
                ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
            character.itemDisplayRuleSet.keyAssetRuleGroups =
                Array.Empty<ItemDisplayRuleSet.KeyAssetRuleGroup>();
            character.baseRendererInfos = model.GetComponentsInChildren<Renderer>(true)
                .Where(BehemothSurfaceAppearance.NativeSurface)
                .Select(BehemothSurfaceAppearance.RendererInfo).ToArray();
            // BodyCenter serves as the override core, the model's core transform (set only if that
            // member exists) and the Core and Chest child entries.
            Transform core = BehemothVisualRig.Find(model.transform, "BodyCenter");
            BehemothApi.Set(stats, "overrideCoreTransform", core);
            stats.aimOriginTransform = BehemothVisualRig.Find(
                model.transform, "AimOrigin");
            BehemothApi.TrySet(character, "coreTransform", core);
            // The fitted hurtboxes go into a fresh group; fewer than three throws and aborts
            // registration.
            HurtBoxGroup group = visual.gameObject.AddComponent<HurtBoxGroup>();
            HurtBox[] hurt = BehemothHullGeometry.Hurtboxes(
                body, model.transform, group);
            if (hurt.Length < 3)
                throw new InvalidOperationException(
                    "Expected fitted chassis damage surfaces.");
            Transform mainHurt = group.mainHurtBox.transform;
            // Reuses or adds a ChildLocator, and the assignment replaces every pair, so none of
            // the donor's child names remain. The Muzzle entry is found under the lowercase name
            // "muzzle".
            ChildLocator locations = visual.GetComponent<ChildLocator>();
            if (!locations) locations = visual.gameObject.AddComponent<ChildLocator>();
            BehemothApi.Set(locations, "transformPairs", new[]{
                Pair("MainHurtbox", mainHurt), Pair("Core", core),
                Pair("Chest", core), Pair("Head", BehemothVisualRig.Find(model.transform, "Head")),
                Pair("Muzzle", BehemothVisualRig.Find(model.transform, "muzzle")),
                Pair("Base", model.transform)});
            DefaultSkin(visual.gameObject, character, "BehemothDefaultSkin");
            // The motor is matched by type name. Its capsule takes the configured radius and
            // height with zero offset, which keeps it centred on the body origin as the model
            // offset above requires.
            foreach (Component component in body.GetComponents<Component>())
                if (component && component.GetType().Name == "KinematicCharacterMotor") {
                    // Match the motor to the visible chassis.
                    BehemothApi.Set(component, "CapsuleRadius",
                        BehemothConfig.MotorRadius);
                    BehemothApi.Set(component, "CapsuleHeight",
                        BehemothConfig.Height);
                    BehemothApi.Set(component, "CapsuleYOffset", 0f);
                }
            // The physical capsule gets the same centre, height and radius as the motor, so
            // collision matches the motor's capsule.
            CapsuleCollider motorCollider = body.GetComponent<CapsuleCollider>();
            if (motorCollider) {
                motorCollider.center = Vector3.zero;
                motorCollider.height = BehemothConfig.Height;
                motorCollider.radius = BehemothConfig.MotorRadius;
            }
            Interactor interactor = body.GetComponent<Interactor>();
            if (interactor) interactor.maxInteractionDistance = BehemothConfig.InteractionReach;
            // A trigger box near the capsule bottom: with height 10 its centre sits 4 below the
            // origin plus FootprintOffset, and its height of 2.2 spans -5.1 to -2.9.
            BoxCollider footprint = body.AddComponent<BoxCollider>();
            footprint.isTrigger = true;
            footprint.center = BehemothConfig.FootprintOffset + Vector3.down *
                (BehemothConfig.Height * .5f - 1f);
            footprint.size = new Vector3(BehemothConfig.Width, 2.2f, BehemothConfig.Length);
            CharacterDirection donorDirection =
                body.GetComponent<CharacterDirection>();
            // The donor direction component is pointed at the model base and disabled, so it no
            // longer turns the model on its own.
            if (donorDirection) {
                donorDirection.targetTransform = donorBase;
                donorDirection.enabled = false;
            }
            // These behaviours are added to the prefab, so every spawned instance of the body
            // carries them.
            body.AddComponent<BehemothBodyDriver>();
            body.AddComponent<BehemothRuntimeSetup>();
            body.AddComponent<BehemothSkillRuntime>();
            body.AddComponent<BehemothPassengerCarrier>();
            body.AddComponent<BehemothTeleportMap>();
            body.AddComponent<BehemothCoreMonitor>();
            body.AddComponent<BehemothHubFx>();
            body.AddComponent<BehemothHubAudio>();
            body.AddComponent<BehemothShieldEmitter>();
            body.AddComponent<BehemothShieldToggle>();
            body.AddComponent<BehemothDeploymentInput>();
            body.AddComponent<BehemothInteractionReach>();
            // Replaces the death state only when the donor has a CharacterDeathBehavior.
            CharacterDeathBehavior death = body.GetComponent<CharacterDeathBehavior>();
            if (death) death.deathState =
                new SerializableEntityStateType(typeof(BehemothLiveCoreDeathState));
            BehemothApi.Camera(body);
            // The Body machine starts and stays in GenericCharacterMain, and Weapon in Idle;
            // machines with other names keep their donor states.
            foreach (EntityStateMachine machine in body.GetComponents<EntityStateMachine>()) {
                if (machine.customName == "Body") {
                    machine.mainStateType = new SerializableEntityStateType(
                        typeof(GenericCharacterMain));
                    machine.initialStateType = machine.mainStateType;
                } else if (machine.customName == "Weapon") {
                    machine.mainStateType = new SerializableEntityStateType(
                        typeof(Idle));
                    machine.initialStateType = machine.mainStateType;
                }
            }
            BehemothWeaponBinding.Configure(body);
            // Enables the passive slot and gives it this survivor's icon and tokens.
            SkillLocator skills = body.GetComponent<SkillLocator>();
            skills.passiveSkill.enabled = true;
            skills.passiveSkill.icon = BehemothAssets.Icon;
            skills.passiveSkill.skillNameToken = "BEHEMOTH_PASSIVE_NAME";
            skills.passiveSkill.skillDescriptionToken = "BEHEMOTH_PASSIVE_DESC";
            // Only the primary is created with hold set, so it can fire while the key is held; the
            // other three need a fresh key press.
            skills.primary = Slot(body, "Primary", Def("Hub Lightning",
                typeof(BehemothHubLightningState), BehemothSupportSettings.LightningCooldown.Value,
                "The hub brightens, then automatically tracks air and ground enemies in every direction with 15 red lightning bolts. Default range 200 m; 100% damage per bolt.",
                true));
            skills.secondary = Slot(body, "Secondary", Def("Support Pulse",
                typeof(BehemothSupportPulseState), BehemothSupportSettings.SupportCooldown.Value,
                "Requires an active dome. All allies in the shield gain 25% maximum health, 25% damage reduction and 25% attack speed for 2 minutes. Refreshes; does not stack with itself.",
                false));
            skills.utility = Slot(body, "Utility", Def("Teleport",
                typeof(BehemothLiveTeleportState), BehemothConfig.TeleportCooldown.Value,
                "Press Shift to aim a ground circle, then Shift again to teleport. Range 500 m. T opens the zoomable destination map. Overhang is allowed.",
                false));
            skills.special = Slot(body, "Special", Def("Massive Shield Generation",
                typeof(BehemothShieldGenerationState), BehemothSupportSettings.UltimateCooldown.Value,
                "Expand the shield and maintain red lightning tethers to allies. Their non-Void incoming hits are halved, then transferred to the nearest generator; 5% of that reduced hit reflects to hostile attackers. Support buffs and Void bypass remain configurable. Configurable test defaults: 200 m for 30 seconds.",
                false));
            // Each slot holds a one-variant family, so variant 0 is the skill that Slot assigned.
            RuntimeSkills = new[] {
                skills.primary.skillFamily.variants[0].skillDef,
                skills.secondary.skillFamily.variants[0].skillDef,
                skills.utility.skillFamily.variants[0].skillDef,
                skills.special.skillFamily.variants[0].skillDef};
            // The lobby display is a separate copy of the model, not registered for networking,
            // scaled to 0.045 and spun at the configured hub rate.
            GameObject shared = PrefabAPI.InstantiateClone(BehemothAssets.Model,
                "BehemothDisplay", false);
            shared.transform.localScale = Vector3.one * .045f;
            BehemothVisualRig visibleRig = shared.AddComponent<BehemothVisualRig>();
            visibleRig.yawDegreesPerSecond = BehemothSupportSettings.HubSpin.Value;
            CharacterModel display = shared.AddComponent<CharacterModel>();
            display.baseRendererInfos = shared.GetComponentsInChildren<Renderer>(true)
                .Where(BehemothSurfaceAppearance.NativeSurface)
                .Select(BehemothSurfaceAppearance.RendererInfo).ToArray();
            // Shares the body's empty item display rule set; its renderer infos are set first
            // because DefaultSkin copies them.
            display.itemDisplayRuleSet = character.itemDisplayRuleSet;
            DefaultSkin(shared, display, "BehemothDisplaySkin");
            shared.SetActive(true);
            // Links the body prefab and display prefab into the selectable survivor, using the
            // body colour as its primary colour.
            SurvivorDef survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            survivor.cachedName = "NormeRixBehemoth";
            survivor.bodyPrefab = body;
            survivor.displayPrefab = shared;
            survivor.displayNameToken = "BEHEMOTH_NAME";
            survivor.descriptionToken = "BEHEMOTH_DESCRIPTION";
            survivor.primaryColor = stats.bodyColor;
            survivor.desiredSortPosition = 106f;
            pack.bodyPrefabs.Add(new[] { body });
            pack.survivorDefs.Add(new[] { survivor });
            pack.buffDefs.Add(BehemothSupport.CreateBuffs());
            // A failure in the ally content is only logged, so the survivor stays registered.
            try { BehemothAllyContent.Build(pack); }
            catch (System.Exception error) {
                BehemothPlugin.Log.LogError(
                    "Friendly vehicle registration failed; Behemoth remains available: " + error);
            }
            // Registers the four skill states together with the empty and death states.
            pack.entityStateTypes.Add(new[] {typeof(BehemothHubLightningState),
                typeof(BehemothSupportPulseState), typeof(BehemothLiveTeleportState),
                typeof(BehemothShieldGenerationState), typeof(BehemothLiveEmptyState),
                typeof(BehemothLiveCoreDeathState)});
            LanguageAPI.Add("BEHEMOTH_NAME", "Shield Generator Behemoth");
            LanguageAPI.Add("BEHEMOTH_SUBTITLE", "Mobile Fortress");
            LanguageAPI.Add("BEHEMOTH_SKIN", "NormeRix 2 Red Shield Generator");
            LanguageAPI.Add("BEHEMOTH_PASSIVE_NAME", "Mobile Shield Fortress");
            LanguageAPI.Add("BEHEMOTH_PASSIVE_DESC", "An active red 100 m sphere halves teammates’ incoming non-Void damage, then transfers the remaining hit to the nearest generator. The tank’s native armor and barriers apply to transfers. Reflects 5% of the reduced hit to hostile attackers without on-hit procs. Void Reavers, Jailers and Devastators hunt living player Behemoths on combat stages. The generator has indestructible side shields; its exposed hull and hub remain vulnerable. Void attacks bypass shield protection. K toggles the dome. G deploys a fixed turret, H a medium tank, J a drop zone. Use each deployment key twice to confirm clear ground. An active dome reduces movement speed by 15% and increases cooldowns by 15%. Red hub lightning, support buffs, terrain-following treads and 500 m teleportation. The tall rotating hub keeps its original proportions. Base stats are configurable test tuning. Contains some flashing lights.");
            LanguageAPI.Add("BEHEMOTH_DESCRIPTION", "A towering mobile shield generator from NormeRix 2. Protect allies inside its shield, empower the team and discharge red hub lightning. Contains some flashing lights.");
        }

        /// <summary>
        /// Builds a ChildLocator entry from a name and a transform.
        /// </summary>
        private static ChildLocator.NameTransformPair Pair(
            string name, Transform transform) {
            return new ChildLocator.NameTransformPair {
                name = name, transform = transform};
        }

        /// <summary>
        /// The teleport state gets a BehemothTeleportSkillDef; every other state gets a combat def
        /// whose Action is chosen from the state type, and any state not listed gets None. Spaces
        /// are removed from the name: "Hub Lightning" yields skill name "BehemothHubLightning" and
        /// tokens "BEHEMOTHHUBLIGHTNING_NAME" and "BEHEMOTHHUBLIGHTNING_DESC". The display name and
        /// description are registered under those tokens, and the def is added to the pack.
        /// </summary>
        private SkillDef Def(string name, Type state, float cooldown,
            string description, bool hold) {
            SkillDef def = state == typeof(BehemothLiveTeleportState)
                ? ScriptableObject.CreateInstance<BehemothTeleportSkillDef>()
                : ScriptableObject.CreateInstance<BehemothCombatSkillDef>();
            BehemothCombatSkillDef combat = def as BehemothCombatSkillDef;
            if (combat != null) combat.Action = state == typeof(BehemothHubLightningState)
                ? BehemothCombatAction.Lightning : state == typeof(BehemothSupportPulseState)
                ? BehemothCombatAction.Support : state == typeof(BehemothShieldGenerationState)
                ? BehemothCombatAction.Ultimate : BehemothCombatAction.None;
            def.name = def.skillName = "Behemoth" + name.Replace(" ", "");
            def.skillNameToken = def.skillName.ToUpperInvariant() + "_NAME";
            def.skillDescriptionToken = def.skillName.ToUpperInvariant() + "_DESC";
            // Each of the four skill states gets its own icon; any other state falls back to the
            // survivor icon.
            def.icon = state == typeof(BehemothHubLightningState)
                ? BehemothAssets.SingleIcon
                : state == typeof(BehemothSupportPulseState)
                ? BehemothAssets.TripleIcon
                : state == typeof(BehemothLiveTeleportState)
                ? BehemothAssets.TeleportIcon
                : state == typeof(BehemothShieldGenerationState)
                    ? BehemothAssets.StormIcon
                    : BehemothAssets.Icon;
            // The skill runs on the "BehemothWeapon" state machine, not on the Body or Weapon
            // machines configured in Build.
            def.activationState = new SerializableEntityStateType(state);
            def.activationStateMachineName = "BehemothWeapon";
            // One charge, with the cooldown starting at activation rather than when the skill
            // ends, and a full restock when the skill is assigned.
            def.baseMaxStock = 1;
            def.rechargeStock = 1;
            def.requiredStock = 1;
            def.stockToConsume = 1;
            def.baseRechargeInterval = cooldown;
            def.beginSkillCooldownOnSkillEnd = false;
            def.fullRestockOnAssign = true;
            def.resetCooldownTimerOnUse = true;
            // Shield generation and teleport use the higher PrioritySkill, while the other states
            // use Skill.
            def.interruptPriority = state == typeof(BehemothShieldGenerationState) ||
                state == typeof(BehemothLiveTeleportState) ? InterruptPriority.PrioritySkill
                : InterruptPriority.Skill;
            def.mustKeyPress = !hold;
            // Teleport and the empty state are not counted as combat skills.
            def.isCombatSkill = state == typeof(BehemothSupportPulseState) ||
                state == typeof(BehemothHubLightningState) || state ==
                typeof(BehemothShieldGenerationState);
            def.cancelSprintingOnActivation = false;
            def.canceledFromSprinting = false;
            LanguageAPI.Add(def.skillNameToken, name);
            LanguageAPI.Add(def.skillDescriptionToken, description);
            pack.skillDefs.Add(new[] { def });
            return def;
        }

        /// <summary>
        /// Builds an unassigned placeholder: "Special" yields "BehemothSpecialUnassigned". A
        /// maximum stock of 0 with a required stock of 1 means it can never activate, and it
        /// consumes nothing.
        /// </summary>
        private SkillDef EmptyDef(string slot) {
            SkillDef def = Def(slot + " Unassigned", typeof(BehemothLiveEmptyState), 0f,
                "No ability assigned in this prototype.", false);
            def.baseMaxStock = 0;
            def.requiredStock = 1;
            def.stockToConsume = 0;
            return def;
        }

        /// <summary>
        /// Wraps the def in a one-variant family and adds that family to the pack. The existing
        /// slot is picked by name, and any name other than Primary, Secondary or Utility maps to
        /// special. If that slot is missing, a new GenericSkill is added, and its family is set
        /// through the private _skillFamily field.
        /// </summary>
        private GenericSkill Slot(GameObject body, string name, SkillDef def) {
            SkillFamily family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = "Behemoth" + name + "Family";
            family.variants = new[] {new SkillFamily.Variant {
                skillDef = def,
                viewableNode = new ViewablesCatalog.Node(def.skillNameToken, false)}};
            pack.skillFamilies.Add(new[] { family });
            SkillLocator locator = body.GetComponent<SkillLocator>();
            GenericSkill skill = name == "Primary" ? locator.primary
                : (name == "Secondary" ? locator.secondary :
                (name == "Utility" ? locator.utility : locator.special));
            if (!skill) skill = body.AddComponent<GenericSkill>();
            skill.skillName = name;
            skill.hideInCharacterSelect = false;
            BehemothApi.Set(skill, "_skillFamily", family);
            return skill;
        }

        /// <summary>
        /// If the game assembly defines RoR2.SkinDefParams, a new params object is created and
        /// linked through skinDefParams; otherwise the fields are written directly on the SkinDef.
        /// The renderer infos are copied from the CharacterModel, so the caller must set them
        /// first.
        /// </summary>
        internal static void DefaultSkin(GameObject model,
            CharacterModel character, string name) {
            SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = name;
            skin.nameToken = "BEHEMOTH_SKIN";
            skin.rootObject = model;
            skin.baseSkins = Array.Empty<SkinDef>();
            skin.icon = BehemothAssets.Icon;
            object parameters = skin;
            Type paramsType = typeof(SkinDef).Assembly.GetType("RoR2.SkinDefParams");
            if (paramsType != null) {
                parameters = ScriptableObject.CreateInstance(paramsType);
                BehemothApi.Set(skin, "skinDefParams", parameters);
            }
            BehemothApi.Set(parameters, "rendererInfos", character.baseRendererInfos);
            // Provide typed empty arrays for the replacement collections
            // rather than leaving null fields.
            foreach (string type in new[] {
                "gameObjectActivations", "meshReplacements",
                "projectileGhostReplacements", "minionSkinReplacements"}) {
                // Looks up the member as a field first and then as a property. Only array-typed
                // members receive a zero-length array of their element type; other types, or names
                // not found, are left as they are.
                FieldInfo field = parameters.GetType().GetField(type,
                    BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic);
                System.Type itemType = field != null ? field.FieldType :
                    (parameters.GetType().GetProperty(type,
                        BindingFlags.Instance | BindingFlags.Public |
                        BindingFlags.NonPublic) != null
                        ? parameters.GetType().GetProperty(type,
                        BindingFlags.Instance | BindingFlags.Public |
                        BindingFlags.NonPublic).PropertyType : null);
                if (itemType != null && itemType.IsArray)
                    BehemothApi.Set(parameters, type, Array.CreateInstance(
                        itemType.GetElementType(), 0));
            }
            // Reuses or adds a skin controller and gives it this one skin as its only entry.
            ModelSkinController controller = model.GetComponent<ModelSkinController>();
            if (!controller) controller = model.AddComponent<ModelSkinController>();
            controller.skins = new[] { skin };
        }
    }
}
