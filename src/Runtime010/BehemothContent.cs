/*
 * Builds a playable survivor by cloning the CommandoBody prefab and replacing its visuals,
 * hurtboxes, collision, state machines and skills, then hands the result to the game's content
 * system. Register subscribes the provider. The content manager then calls LoadStaticContentAsync,
 * which runs Build to fill the private pack. GenerateContentPackAsync copies that pack into the
 * output. Def and Slot each add one skill def or skill family to the pack as a side effect.
 * DefaultSkin is also used for the lobby display, so the body model and the display share one skin
 * setup path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using EntityStates;
using KinematicCharacterController;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;
using Object = UnityEngine.Object;

namespace NormeRix.Behemoth.Runtime010
{
    internal sealed class BehemothContent : IContentPackProvider
    {
        /// <summary>
        /// Filled at the end of Build with the four assigned skill defs in primary, secondary,
        /// utility, special order; it stays null until Build has run.
        /// </summary>
        internal static SkillDef[] RuntimeSkills;
        /// <summary>
        /// Collects every body, survivor, skill, family, buff and state type created during Build;
        /// GenerateContentPackAsync later copies it into the game's output pack.
        /// </summary>
        private readonly ContentPack pack = new ContentPack();
        public string identifier => "com.cysalia.normerix.shieldbehemoth";
        /// <summary>
        /// The provider only joins content loading if this runs before the content manager raises
        /// collectContentPackProviders.
        /// </summary>
        internal void Register()
        {
            ContentManager.collectContentPackProviders += add => add(this);
        }
        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            // Build errors are logged and then rethrown, so the content loader sees the failure
            // instead of receiving a half-built pack.
            try { Build(); }
            catch (Exception e)
            {
                BehemothPlugin.Log.LogError("Behemoth 0.6.5 survivor registration failed: " + e);
                throw;
            }
            BehemothPlugin.Log.LogInfo("Behemoth 0.6.5 survivor content built: body, lobby display and four skills added to the content pack.");
            args.ReportProgress(1f);
            yield break;
        }
        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            ContentPack.Copy(pack, args.output);
            args.ReportProgress(1f);
            yield break;
        }
        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
        {
            args.ReportProgress(1f);
            yield break;
        }
        private void Build()
        {
            // Writes the provider identifier into the pack so the pack and provider report the
            // same id.
            BehemothApi.Set(pack, "identifier", identifier);
            var commando = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody");
            // Every later step derives from this prefab, so a missing donor aborts the whole
            // build.
            if (!commando) throw new InvalidOperationException("CommandoBody motor foundation is unavailable.");
            // Takes the first renderer entry that has a default material; First throws if none has
            // one.
            var commandoMat = commando.GetComponent<ModelLocator>().modelTransform.GetComponent<CharacterModel>().baseRendererInfos.First(x => x.defaultMaterial).defaultMaterial;
            BehemothAssets.Build(commandoMat);
            // A Null graphics device means no rendering, for example a headless server, so icon
            // and FX setup are skipped there.
            if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                BehemothOptions.SetIcon();
                // FX preload failure is only logged, so the survivor still registers without its
                // effects.
                try { BehemothFx.Prepare(); } catch (Exception e) { BehemothPlugin.Log.LogError("Behemoth FX preload failed: " + e); }
            }

            var body = PrefabAPI.InstantiateClone(commando, "BehemothBody");
            var cb = body.GetComponent<CharacterBody>();
            cb.baseNameToken = "BEHEMOTH_NAME"; cb.subtitleNameToken = "BEHEMOTH_SUBTITLE";
            cb.bodyColor = new Color(.85f, .04f, .09f); cb.portraitIcon = BehemothAssets.Portrait;
            // Per-level growth is a fraction of the configured base: a base health of 1000 gives
            // 300 per level, and a base damage of 20 gives 4 per level.
            cb.baseMaxHealth = BehemothConfig.Health.Value; cb.levelMaxHealth = cb.baseMaxHealth * .30f;
            cb.baseArmor = BehemothConfig.Armor.Value;
            cb.baseDamage = BehemothConfig.Damage.Value; cb.levelDamage = cb.baseDamage * .2f;
            cb.baseMoveSpeed = BehemothConfig.MoveSpeed.Value; cb.levelMoveSpeed = 0f;
            cb.baseAttackSpeed = 1f; cb.levelAttackSpeed = 0f; cb.baseCrit = 0f; cb.levelCrit = 0f;
            cb.baseRegen = 1f; cb.levelRegen = .2f; cb.baseJumpPower = 0f; cb.baseJumpCount = 0;
            cb.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage | CharacterBody.BodyFlags.Mechanical;
            // The flag is added only if the enum defines a member with this name; otherwise the
            // parse fails and the flags stay unchanged.
            if (Enum.TryParse("IgnoreKnockback", out CharacterBody.BodyFlags immovable)) cb.bodyFlags |= immovable;
            cb.preferredPodPrefab = null;

            var locator = body.GetComponent<ModelLocator>();
            var model = locator.modelTransform;
            var root = locator.modelBaseTransform;
            BehemothApi.Set(locator, "dontDetatchFromParent", true);
            BehemothApi.Set(locator, "autoUpdateModelTransform", false);
            BehemothApi.Set(locator, "normalizeToFloor", false);
            // The model keeps its local transform and hangs under the base transform, which is
            // then lowered by half the height, e.g. a height of 10 puts the base at -5.
            model.SetParent(root, false);
            root.localPosition = Vector3.down * (BehemothConfig.Height * .5f);
            model.localPosition = Vector3.zero; model.localRotation = Quaternion.identity; model.localScale = Vector3.one;
            // The donor's renderers are switched off twice over so only the instantiated visual
            // below is drawn.
            foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
            { renderer.enabled = false; renderer.forceRenderingOff = true; }
            BehemothDonorHitboxes.Remove(model);
            var templateHurtbox = model.GetComponent<HurtBoxGroup>();
            // The donor's hurtbox group is destroyed immediately, not at frame end, so the group
            // added later is the only one GetComponent can return.
            if (templateHurtbox) Object.DestroyImmediate(templateHurtbox);
            // Any behaviour whose type name contains "Footstep", in any case, is disabled.
            foreach (var component in model.GetComponentsInChildren<MonoBehaviour>(true))
                if (component && component.GetType().Name.IndexOf("Footstep", StringComparison.OrdinalIgnoreCase) >= 0)
                    component.enabled = false;

            var visual = Object.Instantiate(BehemothAssets.Model, model, false);
            visual.name = "BehemothModel";
            visual.SetActive(true);
            visual.AddComponent<BehemothVisualRig>();
            var characterModel = model.GetComponent<CharacterModel>();
            characterModel.body = cb;
            characterModel.itemDisplayRuleSet = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
            characterModel.itemDisplayRuleSet.keyAssetRuleGroups = Array.Empty<ItemDisplayRuleSet.KeyAssetRuleGroup>();
            // Renderer infos are built only from renderers that pass NativeSurface, and the skins
            // created later reuse this array.
            characterModel.baseRendererInfos = visual.GetComponentsInChildren<Renderer>(true)
                .Where(BehemothSurfaceAppearance.NativeSurface).Select(BehemothSurfaceAppearance.RendererInfo).ToArray();
            var core = BehemothVisualRig.Find(visual.transform, "BodyCenter");
            BehemothApi.Set(cb, "overrideCoreTransform", core);
            cb.aimOriginTransform = BehemothVisualRig.Find(visual.transform, "AimOrigin");
            // TrySet is used here while Set is used elsewhere, so this assignment may not apply on
            // every build of the game.
            BehemothApi.TrySet(characterModel, "coreTransform", core);
            var hurtboxGroup = model.gameObject.AddComponent<HurtBoxGroup>();
            var generated = BehemothHullGeometry.Hurtboxes(body, visual.transform, hurtboxGroup);
            // Fewer than three generated hurtboxes aborts Build, and LoadStaticContentAsync
            // rethrows that error.
            if (generated.Length < 3) throw new InvalidOperationException("Expected fitted chassis damage surfaces.");
            var mainHurtbox = hurtboxGroup.mainHurtBox.transform; var locatorComponent = model.GetComponent<ChildLocator>();
            if (!locatorComponent) locatorComponent = model.gameObject.AddComponent<ChildLocator>();
            // Core and Chest both resolve to the same BodyCenter transform.
            BehemothApi.Set(locatorComponent, "transformPairs", new[]{
                Pair("MainHurtbox", mainHurtbox), Pair("Core", core), Pair("Chest", core),
                Pair("Head", BehemothVisualRig.Find(visual.transform, "Head")), Pair("Muzzle", BehemothVisualRig.Find(visual.transform, "muzzle")),
                Pair("Base", visual.transform)});
            DefaultSkin(model.gameObject, characterModel, "BehemothDefaultSkin");
            // The motor is matched by type name, and its capsule is sized from the same height and
            // radius as the collider below, so the two stay aligned.
            foreach (var component in body.GetComponents<Component>()) if (component && component.GetType().Name == "KinematicCharacterMotor")
            { BehemothApi.Set(component, "CapsuleRadius", BehemothConfig.MotorRadius); BehemothApi.Set(component, "CapsuleHeight", BehemothConfig.Height); BehemothApi.Set(component, "CapsuleYOffset", 0f); }
            var bodyCollider = body.GetComponent<CapsuleCollider>();
            if (bodyCollider) { bodyCollider.center = Vector3.zero; bodyCollider.height = BehemothConfig.Height; bodyCollider.radius = BehemothConfig.MotorRadius; }
            var interactor = body.GetComponent<Interactor>();
            if (interactor) interactor.maxInteractionDistance = BehemothConfig.InteractionReach;
            var footprint = body.AddComponent<BoxCollider>();
            footprint.isTrigger = true;
            // The trigger box sits near the feet: with a height of 10 its centre is 4 below the
            // offset, and its 2.2 height reaches 0.1 below the capsule bottom at -5.
            footprint.center = BehemothConfig.FootprintOffset + Vector3.down * (BehemothConfig.Height * .5f - 1f);
            footprint.size = new Vector3(BehemothConfig.Width, 2.2f, BehemothConfig.Length);
            // The direction component is pointed at the base transform and then disabled, so it no
            // longer turns the model.
            var direction = body.GetComponent<CharacterDirection>(); if (direction) { direction.targetTransform = root; direction.enabled = false; }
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
            var death = body.GetComponent<CharacterDeathBehavior>();
            if (death) death.deathState = new SerializableEntityStateType(typeof(BehemothLiveCoreDeathState));
            BehemothApi.Camera(body);
            // Both the main and the initial state are replaced, so these machines start in, and
            // return to, the chosen states.
            foreach (var machine in body.GetComponents<EntityStateMachine>())
            {
                if (machine.customName == "Body") machine.mainStateType = machine.initialStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
                else if (machine.customName == "Weapon") machine.mainStateType = machine.initialStateType = new SerializableEntityStateType(typeof(Idle));
            }
            BehemothWeaponBinding.Configure(body);

            var skillLocator = body.GetComponent<SkillLocator>();
            skillLocator.passiveSkill.enabled = true; skillLocator.passiveSkill.icon = BehemothAssets.Icon;
            skillLocator.passiveSkill.skillNameToken = "BEHEMOTH_PASSIVE_NAME"; skillLocator.passiveSkill.skillDescriptionToken = "BEHEMOTH_PASSIVE_DESC";
            // Only the primary passes hold as true, which makes mustKeyPress false so it can fire
            // while held; the other three need a fresh key press.
            skillLocator.primary = Slot(body, "Primary", Def("Hub Lightning", typeof(BehemothHubLightningState), BehemothSupportSettings.LightningCooldown.Value, "The hub brightens, then automatically tracks air and ground enemies in every direction with 15 red lightning bolts. Default range 200 m; 100% damage per bolt.", true));
            skillLocator.secondary = Slot(body, "Secondary", Def("Support Pulse", typeof(BehemothSupportPulseState), BehemothSupportSettings.SupportCooldown.Value, "Requires an active dome. All allies in the shield gain 25% maximum health, 25% damage reduction and 25% attack speed for 2 minutes. Refreshes; does not stack with itself.", false));
            skillLocator.utility = Slot(body, "Utility", Def("Teleport", typeof(BehemothLiveTeleportState), BehemothConfig.TeleportCooldown.Value, "Press Shift to aim a ground circle, then Shift again to teleport. Range 500 m. T opens the zoomable destination map. Overhang is allowed.", false));
            skillLocator.special = Slot(body, "Special", Def("Massive Shield Generation", typeof(BehemothShieldGenerationState), BehemothSupportSettings.UltimateCooldown.Value, "Expand the shield and maintain red lightning tethers to allies. Their non-Void incoming hits are halved, then transferred to the nearest generator; 5% of that reduced hit reflects to hostile attackers. Support buffs and Void bypass remain configurable. Configurable test defaults: 200 m for 30 seconds.", false));
            // Variant 0 of each family is the def that Def returned, since Slot gives each family
            // exactly one variant.
            RuntimeSkills = new[] {skillLocator.primary.skillFamily.variants[0].skillDef, skillLocator.secondary.skillFamily.variants[0].skillDef,
                skillLocator.utility.skillFamily.variants[0].skillDef, skillLocator.special.skillFamily.variants[0].skillDef};

            // The lobby display is a separate clone of the same asset, scaled to 0.045 and spun at
            // the configured hub speed.
            var display = PrefabAPI.InstantiateClone(BehemothAssets.Model, "BehemothDisplay", false);
            display.transform.localScale = Vector3.one * .045f;
            display.AddComponent<BehemothVisualRig>().yawDegreesPerSecond = BehemothSupportSettings.HubSpin.Value;
            var displayModel = display.AddComponent<CharacterModel>();
            displayModel.baseRendererInfos = display.GetComponentsInChildren<Renderer>(true)
                .Where(BehemothSurfaceAppearance.NativeSurface).Select(BehemothSurfaceAppearance.RendererInfo).ToArray();
            // The display shares the body model's empty item display rule set, so neither shows
            // item displays.
            displayModel.itemDisplayRuleSet = characterModel.itemDisplayRuleSet;
            DefaultSkin(display, displayModel, "BehemothDisplaySkin");
            display.SetActive(true);
            var survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            survivor.cachedName = "NormeRixBehemoth"; survivor.bodyPrefab = body; survivor.displayPrefab = display;
            survivor.displayNameToken = "BEHEMOTH_NAME"; survivor.descriptionToken = "BEHEMOTH_DESCRIPTION";
            survivor.primaryColor = cb.bodyColor; survivor.desiredSortPosition = 106f;
            // The body and survivor go into the pack before the optional content, so a failure in
            // the try block below cannot remove them.
            pack.bodyPrefabs.Add(new[] { body }); pack.survivorDefs.Add(new[] { survivor });
            pack.buffDefs.Add(BehemothSupport.CreateBuffs());
            // Piloting content is outside the try block, so its failure aborts Build like any
            // other error.
            BehemothPilotingContent.Build(pack, body);
            try
            {
                BehemothAllyContent.Build(pack);
                BehemothFortressContent.Build(pack);
            }
            catch (Exception e) { BehemothPlugin.Log.LogError("Friendly vehicle registration failed; Behemoth remains available: " + e); }
            // Every activation state used by the skills and the death state is registered here,
            // including the empty state.
            pack.entityStateTypes.Add(new[] { typeof(BehemothHubLightningState), typeof(BehemothSupportPulseState), typeof(BehemothLiveTeleportState), typeof(BehemothShieldGenerationState), typeof(BehemothLiveEmptyState), typeof(BehemothLiveCoreDeathState) });
            LanguageAPI.Add("BEHEMOTH_NAME", "Shield Generator Behemoth"); LanguageAPI.Add("BEHEMOTH_SUBTITLE", "Mobile Fortress");
            LanguageAPI.Add("BEHEMOTH_SKIN", "NormeRix 2 Red Shield Generator");
            LanguageAPI.Add("BEHEMOTH_PASSIVE_NAME", "Mobile Shield Fortress");
            LanguageAPI.Add("BEHEMOTH_PASSIVE_DESC", "An active red 100 m sphere halves teammates’ incoming non-Void damage, then transfers the remaining hit to the nearest generator. The tank’s native armor and barriers apply to transfers. Reflects 5% of the reduced hit to hostile attackers without on-hit procs. Void Reavers, Jailers and Devastators hunt living player Behemoths on combat stages. The generator has indestructible side shields; its exposed hull and hub remain vulnerable. Void attacks bypass shield protection. K toggles the dome. G deploys a fixed turret, H a medium tank, J a drop zone. Use each deployment key twice to confirm clear ground. An active dome reduces movement speed by 15% and increases cooldowns by 15%. Red hub lightning, support buffs, terrain-following treads and 500 m teleportation. The tall rotating hub keeps its original proportions. Base stats are configurable test tuning. Contains some flashing lights.");
            LanguageAPI.Add("BEHEMOTH_DESCRIPTION", "A towering mobile shield generator from NormeRix 2. Protect allies inside its shield, empower the team and discharge red hub lightning. Contains some flashing lights.");
        }
        /// <summary>
        /// Builds one ChildLocator entry from a name and a transform.
        /// </summary>
        private static ChildLocator.NameTransformPair Pair(string name, Transform transform) => new ChildLocator.NameTransformPair { name = name, transform = transform };
        private SkillDef Def(string name, Type state, float cooldown, string description, bool hold)
        {
            // Only teleport gets BehemothTeleportSkillDef. Every other state gets a combat def
            // whose Action maps from the state, and any unlisted state, such as the empty one,
            // maps to Empty.
            SkillDef def = state == typeof(BehemothLiveTeleportState)
                ? ScriptableObject.CreateInstance<BehemothTeleportSkillDef>()
                : ScriptableObject.CreateInstance<BehemothCombatSkillDef>();
            if (def is BehemothCombatSkillDef combat)
            {
                combat.Action = state == typeof(BehemothHubLightningState) ? BehemothCombatAction.Primary :
                    state == typeof(BehemothSupportPulseState) ? BehemothCombatAction.Secondary :
                    state == typeof(BehemothShieldGenerationState) ? BehemothCombatAction.Storm : BehemothCombatAction.Empty;
            }
            // Spaces are removed from the display name, e.g. "Hub Lightning" becomes
            // "BehemothHubLightning" with tokens "BEHEMOTHHUBLIGHTNING_NAME" and
            // "BEHEMOTHHUBLIGHTNING_DESC".
            def.name = def.skillName = "Behemoth" + name.Replace(" ", "");
            def.skillNameToken = def.skillName.ToUpperInvariant() + "_NAME"; def.skillDescriptionToken = def.skillName.ToUpperInvariant() + "_DESC";
            // Any state outside the four listed falls back to the general icon.
            def.icon = state == typeof(BehemothHubLightningState) ? BehemothAssets.SingleIcon :
                state == typeof(BehemothSupportPulseState) ? BehemothAssets.TripleIcon :
                state == typeof(BehemothLiveTeleportState) ? BehemothAssets.TeleportIcon :
                state == typeof(BehemothShieldGenerationState) ? BehemothAssets.StormIcon : BehemothAssets.Icon;
            def.activationState = new SerializableEntityStateType(state); def.activationStateMachineName = "BehemothWeapon";
            // One charge per use, restored one at a time, so each skill has a single use per
            // cooldown.
            def.baseMaxStock = 1; def.rechargeStock = 1; def.requiredStock = 1; def.stockToConsume = 1;
            // The cooldown starts on activation rather than when the skill ends, and is refilled
            // fully when the def is assigned.
            def.baseRechargeInterval = cooldown; def.beginSkillCooldownOnSkillEnd = false; def.fullRestockOnAssign = true; def.resetCooldownTimerOnUse = true;
            // Shield generation and teleport use the higher priority, which decides what they may
            // interrupt and what may interrupt them.
            def.interruptPriority = state == typeof(BehemothShieldGenerationState) || state == typeof(BehemothLiveTeleportState) ? InterruptPriority.PrioritySkill : InterruptPriority.Skill;
            def.mustKeyPress = !hold;
            // Teleport is the only one of the four main skills not marked as a combat skill.
            def.isCombatSkill = state == typeof(BehemothSupportPulseState) || state == typeof(BehemothHubLightningState) || state == typeof(BehemothShieldGenerationState);
            def.cancelSprintingOnActivation = false; def.canceledFromSprinting = false;
            LanguageAPI.Add(def.skillNameToken, name); LanguageAPI.Add(def.skillDescriptionToken, description);
            // Each call adds its def to the pack, so calling Def twice with one name adds two defs
            // that share the same tokens.
            pack.skillDefs.Add(new[] { def }); return def;
        }
        private SkillDef EmptyDef(string slot) { var def = Def(slot + " Unassigned", typeof(BehemothLiveEmptyState), 0, "No ability assigned in this prototype.", false); def.baseMaxStock = 0; def.requiredStock = 1; def.stockToConsume = 0; return def; }
        /// <summary>
        /// Creates a one-variant family for the def and binds it to the matching locator slot; any
        /// name other than Primary, Secondary or Utility picks the special slot.
        /// </summary>
        private GenericSkill Slot(GameObject body, string name, SkillDef def)
        {
            var family = ScriptableObject.CreateInstance<SkillFamily>(); family.name = "Behemoth" + name + "Family";
            family.variants = new[] { new SkillFamily.Variant { skillDef = def, viewableNode = new ViewablesCatalog.Node(def.skillNameToken, false, null) } };
            pack.skillFamilies.Add(new[] { family });
            var locator = body.GetComponent<SkillLocator>();
            var slot = name == "Primary" ? locator.primary : name == "Secondary" ? locator.secondary : name == "Utility" ? locator.utility : locator.special;
            // A newly added GenericSkill is not stored on the locator here; the caller assigns the
            // returned slot.
            if (!slot) slot = body.AddComponent<GenericSkill>();
            slot.skillName = name;
            // The family is written to the private backing member because the slot exposes no
            // direct setter for it.
            slot.hideInCharacterSelect = false; BehemothApi.Set(slot, "_skillFamily", family); return slot;
        }
        /// <summary>
        /// Gives a model one skin that carries its current renderer infos and empty replacement
        /// lists, and makes it the only skin on the model's skin controller.
        /// </summary>
        internal static void DefaultSkin(GameObject model, CharacterModel character, string name)
        {
            var skin = ScriptableObject.CreateInstance<SkinDef>(); skin.name = name; skin.nameToken = "BEHEMOTH_SKIN"; skin.rootObject = model;
            skin.baseSkins = Array.Empty<SkinDef>(); skin.icon = BehemothAssets.Icon;
            object skinParams = skin;
            // When the game defines SkinDefParams, the skin data goes into a new params object
            // attached to the skin; otherwise it is written onto the SkinDef itself.
            Type paramsType = typeof(SkinDef).Assembly.GetType("RoR2.SkinDefParams");
            if (paramsType != null) { skinParams = ScriptableObject.CreateInstance(paramsType); BehemothApi.Set(skin, "skinDefParams", skinParams); }
            BehemothApi.Set(skinParams, "rendererInfos", character.baseRendererInfos);
            const BindingFlags F = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            // Each listed member that exists as an array field or property gets a zero-length
            // array of its element type; any missing or non-array member is skipped.
            foreach (var memberName in new[] { "gameObjectActivations", "meshReplacements", "projectileGhostReplacements", "minionSkinReplacements" })
            {
                var field = skinParams.GetType().GetField(memberName, F);
                var prop = skinParams.GetType().GetProperty(memberName, F);
                var type = field?.FieldType ?? prop?.PropertyType;
                if (type != null && type.IsArray) BehemothApi.Set(skinParams, memberName, Array.CreateInstance(type.GetElementType(), 0));
            }
            var controller = model.GetComponent<ModelSkinController>();
            if (!controller) controller = model.AddComponent<ModelSkinController>();
            // The controller's skin list is replaced, not appended to, so this skin is its only
            // entry.
            controller.skins = new[] { skin };
        }
    }
}
