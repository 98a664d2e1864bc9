/*
 * Builds one master and body prefab per ally kind by cloning native donors and registers them in
 * the content pack. Turret and DropZone clone the Engineer turret master and every other kind
 * clones the beetle guard ally master. Each clone loses its donor AI drivers, rewards, renderers
 * and hitboxes, then gains new skill drivers, stats, a generated vehicle model, one box hurtbox, a
 * single-skill primary and ally components. BehemothAllyAssets loads the per-kind JSON meshes and
 * PNG textures from disk into hidden template objects, and must be built first because Build reads
 * its dictionaries. Any invalid asset throws, and Ready is set only once every kind is done.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace NormeRix.Behemoth.Runtime010
{
    internal static class BehemothAllyContent
    {
        internal static bool Ready { get; private set; }
        /// <summary>
        /// Indexed by the kind's integer value; filled by Build.
        /// </summary>
        internal static readonly GameObject[] Masters = new GameObject[6];

        /// <summary>
        /// Tries the legacy resource path first, then the addressable key, blocking until it loads;
        /// throws if neither yields a prefab, which aborts Build before Ready is set.
        /// </summary>
        private static GameObject Donor(string name, string address)
        {
            var master = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/" + name);
            if (!master) master = Addressables.LoadAssetAsync<GameObject>(address).WaitForCompletion();
            if (!master) throw new InvalidOperationException("Missing native ally master " + name);
            return master;
        }

        internal static void Build(ContentPack pack)
        {
            // Registers both state types so the serialized state references set below resolve.
            pack.entityStateTypes.Add(new[] { typeof(BehemothAllyFireState), typeof(BehemothAllyMainState) });
            // Must run before the loop, which reads Data, Models and Portraits for each kind.
            BehemothAllyAssets.Build();
            var beetleMaster = Donor("BeetleGuardAllyMaster", "RoR2/Base/BeetleGuard/BeetleGuardAllyMaster.prefab");
            var turretMaster = Donor("EngiTurretMaster", "RoR2/Base/Engi/EngiTurretMaster.prefab");
            foreach (BehemothAllyKind kind in Enum.GetValues(typeof(BehemothAllyKind)))
            {
                bool vehicleless = kind == BehemothAllyKind.Turret || kind == BehemothAllyKind.DropZone;
                var donor = vehicleless ? turretMaster : beetleMaster;
                // Clone names carry the kind, e.g. Heavy gives BehemothAllyHeavyMaster and
                // BehemothAllyHeavyBody.
                var master = PrefabAPI.InstantiateClone(donor, "BehemothAlly" + kind + "Master");
                var body = PrefabAPI.InstantiateClone(donor.GetComponent<CharacterMaster>().bodyPrefab, "BehemothAlly" + kind + "Body");
                var masterComponent = master.GetComponent<CharacterMaster>();
                // Points the cloned master at the cloned body instead of the donor's body.
                masterComponent.bodyPrefab = body;
                masterComponent.destroyOnBodyDeath = true;
                // Matched by type name only, so no direct reference to those component types is
                // needed.
                foreach (var component in master.GetComponents<Component>())
                    if (component && (component.GetType().Name == "MinionLeash" || component.GetType().Name == "Deployable"))
                        UnityEngine.Object.DestroyImmediate(component);
                // Removes every donor driver, so only the drivers added below remain.
                foreach (var driver in master.GetComponents<AISkillDriver>()) UnityEngine.Object.DestroyImmediate(driver);
                var ai = master.GetComponent<BaseAI>();
                if (ai)
                {
                    ai.fullVision = true;
                    ai.neverRetaliateFriendlies = true;
                    ai.enemyAttentionDuration = 10f;
                }
                // DropZone gets no drivers and its AI is disabled.
                if (kind != BehemothAllyKind.DropZone)
                {
                    // RoR2 AI evaluates skill drivers in their order on the master, so Artillery
                    // first flees any enemy within 110 units.
                    if (kind == BehemothAllyKind.Artillery)
                        Driver(master, "Keep artillery safe", SkillSlot.None, 0f, 110f, AISkillDriver.MovementType.FleeMoveTarget, AISkillDriver.TargetType.CurrentEnemy, false);
                    // Artillery fires only from 110 units out to its range; other kinds fire from
                    // 0. It needs the skill ready and, by default, line of sight.
                    Driver(master, "Ally cannon", SkillSlot.Primary, kind == BehemothAllyKind.Artillery ? 110 : 0, BehemothAllyCombatRules.Range(kind), AISkillDriver.MovementType.Stop, AISkillDriver.TargetType.CurrentEnemy, true);
                    if (kind == BehemothAllyKind.Artillery)
                    {
                        // Last() is the cannon driver just added; artillery may fire without line
                        // of sight.
                        var firing = master.GetComponents<AISkillDriver>().Last();
                        firing.selectionRequiresTargetLoS = false;
                        firing.activationRequiresTargetLoS = false;
                    }
                    if (kind == BehemothAllyKind.Artillery)
                        Driver(master, "Hold artillery firing position", SkillSlot.None, 110f, BehemothAllyCombatRules.Range(kind), AISkillDriver.MovementType.Stop, AISkillDriver.TargetType.CurrentEnemy, false);
                    if (!vehicleless)
                    {
                        // Beyond firing range, moving kinds chase the enemy. Without a matching
                        // enemy driver they move toward the custom target while more than 10 units
                        // away and stop within 10.
                        Driver(master, "Ground pursuit", SkillSlot.None, BehemothAllyCombatRules.Range(kind), float.PositiveInfinity, AISkillDriver.MovementType.ChaseMoveTarget, AISkillDriver.TargetType.CurrentEnemy, false);
                        Driver(master, "Follow field orders", SkillSlot.None, 10f, float.PositiveInfinity, AISkillDriver.MovementType.ChaseMoveTarget, AISkillDriver.TargetType.Custom, false);
                        Driver(master, "Hold field station", SkillSlot.None, 0f, 10f, AISkillDriver.MovementType.Stop, AISkillDriver.TargetType.Custom, false);
                    }
                }
                else if (ai) ai.enabled = false;
                // Hands the AI the final driver array so it uses the drivers now on the master.
                if (ai) BehemothApi.TrySet(ai, "skillDrivers", master.GetComponents<AISkillDriver>());

                var deathRewards = body.GetComponent<DeathRewards>();
                if (deathRewards) UnityEngine.Object.DestroyImmediate(deathRewards);
                var bodyInfo = body.GetComponent<CharacterBody>();
                bodyInfo.baseNameToken = "BEHEMOTH_ALLY_" + kind.ToString().ToUpperInvariant() + "_NAME";
                // Display names such as "Red Heavy Tank", "Red Fixed Turret" or "Red Drop Zone".
                LanguageAPI.Add(bodyInfo.baseNameToken, "Red " + (kind == BehemothAllyKind.DropZone ? "Drop Zone" : kind == BehemothAllyKind.Turret ? "Fixed Turret" : kind + " Tank"));
                bodyInfo.subtitleNameToken = "";
                bodyInfo.rootMotionInMainState = false;
                bodyInfo.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage | CharacterBody.BodyFlags.Mechanical;
                bodyInfo.baseMaxHealth = BehemothAllyBalance.BaseHealth(kind);
                bodyInfo.levelMaxHealth = BehemothAllyBalance.HealthGain(kind);
                bodyInfo.baseArmor = BehemothAllyBalance.Armor(kind);
                bodyInfo.levelArmor = 0f;
                bodyInfo.baseRegen = 0f;
                bodyInfo.levelRegen = 0f;
                bodyInfo.baseDamage = BehemothAllyBalance.BaseDamage(kind);
                bodyInfo.levelDamage = BehemothAllyBalance.DamageGain(kind);
                bodyInfo.baseCrit = 0f;
                // Only the Turret gains crit per level, 20 per level from a base of 0.
                bodyInfo.levelCrit = kind == BehemothAllyKind.Turret ? 20 : 0;
                // Vehicleless kinds cannot move; Heavy moves at 4, Skirmisher at 9, and other
                // kinds at 6.
                bodyInfo.baseMoveSpeed = vehicleless ? 0 : kind == BehemothAllyKind.Heavy ? 4 : kind == BehemothAllyKind.Skirmisher ? 9 : 6;
                bodyInfo.levelMoveSpeed = 0f;
                bodyInfo.baseJumpPower = 0f;
                bodyInfo.baseJumpCount = 0;
                bodyInfo.preferredPodPrefab = null;
                bodyInfo.preferredInitialStateType = new SerializableEntityStateType(typeof(BehemothAllyMainState));
                bodyInfo.portraitIcon = BehemothAllyAssets.Portraits[kind];
                body.AddComponent<BehemothAllyScaling>();
                BehemothAllyDonor.CleanSounds(body);

                var variant = BehemothAllyAssets.Data[kind];
                var locator = body.GetComponent<ModelLocator>();
                var donorModel = locator.modelTransform;
                var modelBase = locator.modelBaseTransform;
                // Keeps the model under the body and stops the locator from moving or
                // floor-aligning it on its own.
                BehemothApi.TrySet(locator, "dontDetatchFromParent", true);
                BehemothApi.TrySet(locator, "autoUpdateModelTransform", false);
                BehemothApi.TrySet(locator, "normalizeToFloor", false);
                // The donor model stays in the prefab but is hidden, stripped of hitboxes and
                // deactivated; a new model object replaces it in the locator.
                foreach (var renderer in donorModel.GetComponentsInChildren<Renderer>(true)) { renderer.enabled = false; renderer.forceRenderingOff = true; }
                BehemothDonorHitboxes.Remove(donorModel);
                donorModel.gameObject.SetActive(false);
                // Created inactive so the CharacterModel and HurtBoxGroup added below don't wake
                // before they are configured; it is activated once setup is done.
                var metricHelper = new GameObject("BehemothAlly" + kind + "Model"); metricHelper.SetActive(false);
                var model = metricHelper.transform;
                locator.modelTransform = model;
                model.SetParent(modelBase, false); model.localPosition = Vector3.zero; model.localRotation = Quaternion.identity; model.localScale = Vector3.one;
                modelBase.localScale = Vector3.one;
                // The motor capsule size comes from the variant's dimensions. With the capsule
                // centered on the body, lowering the model base by half its height puts the model
                // origin at the capsule's bottom.
                BehemothAllyGeometry.Motor(variant.width, variant.height, variant.length, out float motorRadius, out float motorHeight);
                modelBase.localPosition = Vector3.down * motorHeight * 0.5f;
                // Asset templates are kept inactive, so the copy is switched on explicitly.
                var visual = UnityEngine.Object.Instantiate(BehemothAllyAssets.Models[kind], model, false);
                visual.name = "AllyVehicleModel";
                visual.SetActive(true);
                var characterModel = model.gameObject.AddComponent<CharacterModel>();
                characterModel.body = bodyInfo;
                characterModel.autoPopulateLightInfos = false;
                characterModel.baseLightInfos = Array.Empty<CharacterModel.LightInfo>();
                characterModel.itemDisplayRuleSet = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
                characterModel.itemDisplayRuleSet.keyAssetRuleGroups = Array.Empty<ItemDisplayRuleSet.KeyAssetRuleGroup>();
                // Every renderer in the vehicle, including inactive ones, becomes a base renderer
                // using its own material and casting shadows.
                characterModel.baseRendererInfos = visual.GetComponentsInChildren<Renderer>(true).Select(x => new CharacterModel.RendererInfo { renderer = x, defaultMaterial = x.sharedMaterial, defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On, ignoreOverlays = false }).ToArray();
                BehemothContent.DefaultSkin(model.gameObject, characterModel, "BehemothAlly" + kind + "Skin");
                // Aim origin and core sit at 40% of the vehicle height.
                var core = BehemothAssets.Child(visual.transform, "AllyCore", new Vector3(0f, variant.height * 0.4f, 0f));
                bodyInfo.aimOriginTransform = core;
                BehemothApi.TrySet(bodyInfo, "overrideCoreTransform", core);

                var hurtGroup = model.gameObject.AddComponent<HurtBoxGroup>();
                // Centered at 35% of the height with a box 70% tall, the hurtbox spans from the
                // model origin to 0.7 × height; for height 2 that is 0 to 1.4.
                var hurtTransform = BehemothAssets.Child(visual.transform, "Ally fitted damage", new Vector3(0f, variant.height * 0.35f, 0f));
                hurtTransform.gameObject.layer = LayerIndex.entityPrecise.intVal;
                var hurtCollider = hurtTransform.gameObject.AddComponent<BoxCollider>();
                hurtCollider.size = new Vector3(variant.width, variant.height * 0.7f, variant.length);
                hurtCollider.isTrigger = false;
                var hurtBox = hurtTransform.gameObject.AddComponent<RoR2.HurtBox>();
                hurtBox.healthComponent = body.GetComponent<HealthComponent>();
                hurtBox.hurtBoxGroup = hurtGroup;
                hurtBox.isBullseye = true;
                // The single box is the group's only, main and bullseye hurtbox.
                hurtGroup.hurtBoxes = new[] { hurtBox };
                hurtGroup.mainHurtBox = hurtBox;
                hurtGroup.bullseyeCount = 1;
                BehemothApi.TrySet(bodyInfo, "hurtBoxGroup", hurtGroup);
                BehemothApi.TrySet(bodyInfo, "mainHurtBox", hurtBox);
                BehemothApi.TrySet(characterModel, "coreTransform", core);
                // All parts are wired, so the model can now wake.
                metricHelper.SetActive(true);

                // Body collider and kinematic motor get the same radius and height, centered on
                // the body.
                var bodyCapsule = body.GetComponent<CapsuleCollider>();
                if (bodyCapsule)
                {
                    bodyCapsule.radius = motorRadius;
                    bodyCapsule.height = motorHeight;
                    bodyCapsule.center = Vector3.zero;
                }
                // Motor fields are set by name through reflection; TrySet is used, so a missing
                // field does not stop the build.
                foreach (var component in body.GetComponents<Component>())
                    if (component && component.GetType().Name == "KinematicCharacterMotor")
                    {
                        BehemothApi.TrySet(component, "CapsuleRadius", motorRadius);
                        BehemothApi.TrySet(component, "CapsuleHeight", motorHeight);
                        BehemothApi.TrySet(component, "CapsuleYOffset", 0f);
                    }
                var death = body.GetComponent<CharacterDeathBehavior>();
                if (death) death.deathState = new SerializableEntityStateType(typeof(GenericCharacterDeath));
                // Only the machine named "Body" starts in and returns to the ally main state.
                foreach (var machine in body.GetComponents<EntityStateMachine>())
                    if (machine.customName == "Body")
                    {
                        machine.mainStateType = new SerializableEntityStateType(typeof(BehemothAllyMainState));
                        machine.initialStateType = machine.mainStateType;
                    }
                // One charge, spent per shot and refilled every Cadence(kind) seconds.
                var skill = ScriptableObject.CreateInstance<BehemothAllySkillDef>();
                skill.name = skill.skillName = "BehemothAlly" + kind + "Fire";
                skill.activationState = new SerializableEntityStateType(typeof(BehemothAllyFireState));
                skill.activationStateMachineName = "Weapon";
                skill.baseMaxStock = 1;
                skill.rechargeStock = 1;
                skill.requiredStock = 1;
                skill.stockToConsume = 1;
                skill.baseRechargeInterval = BehemothAllyCombatRules.Cadence(kind);
                // Without a "Weapon" machine, the skill runs on the body's first state machine;
                // First throws if the body has none.
                var weapon = body.GetComponents<EntityStateMachine>().FirstOrDefault(x => x.customName == "Weapon");
                if (!weapon)
                {
                    weapon = body.GetComponents<EntityStateMachine>().First();
                    skill.activationStateMachineName = weapon.customName;
                }
                // Reuses the donor's primary GenericSkill when present, otherwise adds one, then
                // swaps in a family holding only this skill.
                var primary = body.GetComponent<SkillLocator>().primary;
                if (!primary) primary = body.AddComponent<GenericSkill>();
                var family = ScriptableObject.CreateInstance<SkillFamily>();
                family.name = "BehemothAlly" + kind + "PrimaryFamily";
                family.variants = new[] { new SkillFamily.Variant { skillDef = skill } };
                BehemothApi.Set(primary, "_skillFamily", family);
                body.GetComponent<SkillLocator>().primary = primary;
                var unit = body.AddComponent<BehemothAllyUnit>();
                unit.Kind = kind;
                unit.MotorHeight = motorHeight;
                unit.Radius = motorRadius;
                // Moving kinds get field orders; every kind except DropZone gets engine and turret
                // sounds.
                if (!vehicleless) body.AddComponent<BehemothAllyOrders>();
                if (kind != BehemothAllyKind.DropZone) body.AddComponent<BehemothAllyAudio>();
                pack.bodyPrefabs.Add(new[] { body });
                pack.masterPrefabs.Add(new[] { master });
                pack.skillDefs.Add(new SkillDef[] { skill });
                pack.skillFamilies.Add(new[] { family });
                Masters[(int)kind] = master;
            }
            // Reached only if no kind threw.
            Ready = true;
        }

        /// <summary>
        /// Every driver holds its button, ignores health on both sides, can be picked without
        /// limit, aims at the current enemy and re-evaluates every 0.2 s. shoot makes it require a
        /// ready skill and line of sight.
        /// </summary>
        private static void Driver(GameObject master, string name, SkillSlot slot, float min, float max, AISkillDriver.MovementType movement, AISkillDriver.TargetType target, bool shoot)
        {
            var driver = master.AddComponent<AISkillDriver>();
            driver.customName = name;
            driver.buttonPressType = AISkillDriver.ButtonPressType.Hold;
            driver.minUserHealthFraction = 0f;
            driver.maxUserHealthFraction = 1f;
            driver.minTargetHealthFraction = 0f;
            driver.maxTargetHealthFraction = 1f;
            driver.maxTimesSelected = -1;
            driver.skillSlot = slot;
            driver.requireSkillReady = shoot;
            driver.minDistance = min;
            driver.maxDistance = max;
            driver.moveTargetType = target;
            driver.movementType = movement;
            driver.aimType = AISkillDriver.AimType.AtCurrentEnemy;
            driver.selectionRequiresTargetLoS = shoot;
            driver.activationRequiresTargetLoS = shoot;
            driver.ignoreNodeGraph = false;
            driver.moveInputScale = 1f;
            driver.shouldSprint = false;
            driver.driverUpdateTimerOverride = .2f;
        }
    }

    /// <summary>
    /// Holds per-kind vehicle data, inactive template models and HUD portraits built from files
    /// under the asset root.
    /// </summary>
    internal static class BehemothAllyAssets
    {
        internal static readonly Dictionary<BehemothAllyKind, BehemothAllyModel> Data = new Dictionary<BehemothAllyKind, BehemothAllyModel>();
        internal static readonly Dictionary<BehemothAllyKind, GameObject> Models = new Dictionary<BehemothAllyKind, GameObject>();
        internal static readonly Dictionary<BehemothAllyKind, Texture2D> Portraits = new Dictionary<BehemothAllyKind, Texture2D>();
        /// <summary>
        /// Every texture, mesh, material and root object created here, so Shutdown can destroy
        /// them.
        /// </summary>
        private static readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();

        /// <summary>
        /// Reads a PNG or JPG from disk into a mipmapped RGBA texture; LoadImage replaces the 2x2
        /// placeholder size. A missing file throws from ReadAllBytes, an undecodable one throws
        /// here.
        /// </summary>
        private static Texture2D Texture(string directory, string name)
        {
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = name };
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.filterMode = FilterMode.Trilinear;
            if (!ImageConversion.LoadImage(texture, System.IO.File.ReadAllBytes(System.IO.Path.Combine(directory, name))))
                throw new System.IO.InvalidDataException("Invalid ally texture " + name);
            owned.Add(texture);
            return texture;
        }

        internal static void Build()
        {
            // Runs once; Shutdown empties Models so it can run again.
            if (Models.Count != 0) return;
            // Borrows the first renderer material with a default from the Commando model as the
            // shader base for generated materials; throws if none is found.
            var seat = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody");
            var donorLocator = seat ? seat.GetComponent<ModelLocator>() : null;
            var donorModel = donorLocator ? donorLocator.modelTransform.GetComponent<CharacterModel>() : null;
            Material donorMaterial = null;
            if (donorModel)
                foreach (var info in donorModel.baseRendererInfos)
                    if (info.defaultMaterial) { donorMaterial = info.defaultMaterial; break; }
            if (!donorMaterial) throw new InvalidOperationException("Native ally surface material unavailable.");
            foreach (BehemothAllyKind kind in Enum.GetValues(typeof(BehemothAllyKind)))
            {
                string directory = System.IO.Path.Combine(BehemothAssets.Root, "Vehicles");
                var variant = UnityEngine.JsonUtility.FromJson<BehemothAllyModel>(System.IO.File.ReadAllText(System.IO.Path.Combine(directory, kind + ".json")));
                // A variant needs schema 2 or 3, 1 to 128 surfaces and a finite height greater
                // than 0 and at most 100.
                if (variant == null || (variant.schema != 2 && variant.schema != 3) || variant.surfaces == null || variant.surfaces.Length < 1 || variant.surfaces.Length > 128 || !BehemothRules.Finite(variant.height) || variant.height <= 0 || variant.height > 100f)
                    throw new System.IO.InvalidDataException("Invalid ally model " + kind + "; install the complete matching update.");
                Portraits.Add(kind, Texture(BehemothAssets.Root, "HUD/Ally" + kind + ".png"));
                // Inactive and kept across scene loads, so the template never renders and survives
                // until Shutdown.
                var root = new GameObject("Behemoth Ally " + kind); root.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(root); owned.Add(root);
                var turret = BehemothAssets.Child(root.transform, "AllyTurretYaw", variant.mount);
                // Gun pivot is stored relative to the mount because it sits under the turret;
                // mount (0,1,0) and gun pivot (0,1.5,0.5) give local (0,0.5,0.5).
                var gun = BehemothAssets.Child(turret, "AllyGunPitch", variant.gunPivot - variant.mount);
                int order = 0;
                foreach (var surface in variant.surfaces)
                {
                    // Each surface needs 3 to 65535 vertices, whole triangles, and normals, UVs
                    // and colors with one entry per vertex.
                    if (surface.vertices == null || surface.vertices.Length < 3 || surface.vertices.Length > 65535 || surface.indices == null || surface.indices.Length % 3 != 0 || surface.normals == null || surface.normals.Length != surface.vertices.Length || surface.uv == null || surface.uv.Length != surface.vertices.Length || surface.colors == null || surface.colors.Length != surface.vertices.Length)
                        throw new System.IO.InvalidDataException("Invalid ally surface " + kind);
                    foreach (var v in surface.vertices) if (!(BehemothRules.Finite(v.x) && BehemothRules.Finite(v.y) && BehemothRules.Finite(v.z))) throw new System.IO.InvalidDataException("Nonfinite ally geometry");
                    foreach (int index in surface.indices) if (index < 0 || index >= surface.vertices.Length) throw new System.IO.InvalidDataException("Invalid ally triangle");
                    // Vertices are shifted to be relative to their part's pivot: a wheel's own
                    // node pivot, the gun pivot, the mount, or none. The part's placement below
                    // moves them back, so turning the turret or gun rotates them about that pivot.
                    var local = (Vector3[])surface.vertices.Clone();
                    var localPivot = surface.wheel ? surface.nodePivot : surface.part == "Gun" ? variant.gunPivot : surface.part == "Turret" ? variant.mount : Vector3.zero;
                    for (int i = 0; i < local.Length; i++) local[i] -= localPivot;
                    var mesh = new Mesh { name = kind + " " + surface.name, vertices = local, normals = surface.normals, colors = surface.colors, uv = surface.uv };
                    mesh.SetTriangles(surface.indices, 0); mesh.RecalculateBounds(); owned.Add(mesh);
                    Texture2D albedoTexture, emissionTexture;
                    Material material;
                    // Schema 3 uses a dedicated material with optional albedo and emission files,
                    // white when unnamed, and needs tangents.
                    if (variant.schema == 3)
                    {
                        albedoTexture = string.IsNullOrEmpty(surface.rawAlbedo) ? Texture2D.whiteTexture : Texture(directory, surface.rawAlbedo);
                        emissionTexture = string.IsNullOrEmpty(surface.rawEmission) ? Texture2D.whiteTexture : Texture(directory, surface.rawEmission);
                        material = BehemothAllyTextureMaterial.Create(kind + " " + surface.name + " original hull/mask", albedoTexture, emissionTexture, surface.tint, surface.emissionTint, surface.fullBright, donorMaterial);
                        owned.Add(material);
                        var tangents = new Vector4[surface.normals.Length];
                        for (int i = 0; i < tangents.Length; i++)
                        {
                            var normal = surface.normals[i];
                            // The tangent is a horizontal vector perpendicular to the normal; for
                            // near-vertical normals (|y| ≥ 0.99) it is taken in the YZ plane
                            // instead, avoiding a near-zero vector.
                            var tangent = (Mathf.Abs(normal.y) < .99f ? new Vector3(-normal.z, 0f, normal.x) : new Vector3(0f, normal.z, -normal.y)).normalized;
                            tangents[i] = new Vector4(tangent.x, tangent.y, tangent.z, 1f);
                        }
                        mesh.tangents = tangents;
                    }
                    else
                    {
                        // Schema 2 copies the donor material and sets only the properties its
                        // shader has, so absent properties are skipped.
                        material = new Material(donorMaterial) { name = kind + " " + surface.name + " original layers" };
                        owned.Add(material);
                        material.SetTexture("_MainTex", Texture(directory, surface.texture)); material.SetTextureScale("_MainTex", Vector2.one); material.SetTextureOffset("_MainTex", Vector2.zero);
                        // BehemothSurfaceAppearance.Opaque is called with 2000.
                        BehemothSurfaceAppearance.Opaque(material, 2000);
                        if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
                        if (material.HasProperty("_EmColor")) material.SetColor("_EmColor", Color.white);
                        if (material.HasProperty("_EmPower")) material.SetFloat("_EmPower", surface.fullBright ? 1f : .85f);
                        if (material.HasProperty("_EmTex")) { material.SetTexture("_EmTex", Texture(directory, surface.emissionTexture)); material.SetTextureScale("_EmTex", Vector2.one); material.SetTextureOffset("_EmTex", Vector2.zero); }
                        foreach (string name in new[] { "_EliteIndex" }) if (material.HasProperty(name)) material.SetFloat(name, 0f);
                        if (material.HasProperty("_Fade")) material.SetFloat("_Fade", 1f);
                        // Flat normal maps and zeroed specular and rim settings leave lighting to
                        // the texture and vertex colors.
                        foreach (string name in new[] { "_NormalTex", "_NormalMap", "_BumpMap" }) if (material.HasProperty(name)) material.SetTexture(name, Texture2D.normalTexture);
                        foreach (string name in new[] { "_SpecularStrength", "_RimPower", "_RimStrength" }) if (material.HasProperty(name)) material.SetFloat(name, 0f);
                        if (material.HasProperty("_VertexColorOn")) material.SetFloat("_VertexColorOn", 1f);
                        material.EnableKeyword("VERTEXCOLOR");
                    }
                    // Surfaces whose part is neither "Gun" nor "Turret" hang from the root.
                    var parent = surface.part == "Gun" ? gun : surface.part == "Turret" ? turret : root.transform;
                    // The running counter keeps child names unique when surfaces share a name.
                    var part = BehemothAssets.Child(parent, surface.name + "__Surface_" + (order++), surface.wheel ? surface.nodePivot : Vector3.zero);
                    part.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                    var renderer = part.gameObject.AddComponent<MeshRenderer>(); renderer.sharedMaterial = material;
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                }
                // Muzzle is placed relative to the gun pivot so it follows gun pitch.
                BehemothAssets.Child(gun, "AllyMuzzle", variant.muzzle - variant.gunPivot);
                Data.Add(kind, variant); Models.Add(kind, root);
            }
        }

        /// <summary>
        /// Destroys every tracked object and empties all dictionaries, letting Build load from
        /// scratch next time.
        /// </summary>
        internal static void Shutdown()
        {
            foreach (var resource in owned) if (resource) UnityEngine.Object.Destroy(resource);
            owned.Clear(); Data.Clear(); Models.Clear(); Portraits.Clear();
        }
    }
}
