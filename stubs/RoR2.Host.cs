// Stand-in for the host game's own part (RoR2): its assets loaded by key, built once as plain prefabs, and the
// stand-in-only GameHost that loads content, starts a run with one local player and maps the keys to that player.
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2.CharacterAI;
using RoR2.ExpansionManagement;
using RoR2.Navigation;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using KinematicCharacterController;

namespace RoR2
{
    public static class GameHost
    {
        public static void LoadContent()
        {
            GameAssets.Build();
            ContentManagement.ContentManager.RunProviders();
        }

        // One stage on the flat ground with a director, one local user (event system, camera rig, HUD) and a player
        // master on the team Player whose survivor body stands at the origin.
        public static CharacterBody StartRun(string survivorBodyName)
        {
            GameAssets.Build();
            var bodyPrefab = BodyCatalog.FindBodyPrefab(survivorBodyName);
            if (!bodyPrefab) throw new ArgumentException("No body prefab named " + survivorBodyName);

            var runObject = new GameObject("Run");
            runObject.AddComponent<NetworkIdentity>();
            var run = runObject.AddComponent<Run>();
            run.seed = 0x5EED5EEDUL;
            run.enabledExpansions.Add((ExpansionDef)GameAssets.Load("RoR2/DLC1/Common/DLC1.asset", typeof(ExpansionDef)));

            var sceneDef = ScriptableObject.CreateInstance<SceneDef>();
            sceneDef.name = sceneDef.cachedName = "golemplains";
            var scene = new GameObject("Scene");
            scene.AddComponent<Stage>().sceneDef = sceneDef;
            var info = scene.AddComponent<SceneInfo>();
            info.sceneDef = sceneDef;
            info.groundNodes = GameAssets.GroundNodes();
            scene.AddComponent<DirectorCore>();
            scene.AddComponent<GlobalEventManager>();

            LocalUserManager.localUsersList.Clear();
            var user = new LocalUser();
            LocalUserManager.localUsersList.Add(user);
            user.eventSystem = new GameObject("MPEventSystem").AddComponent<MPEventSystem>();
            var rigObject = new GameObject("Camera Rig");
            var rig = rigObject.AddComponent<CameraRigController>();
            rig.localUserViewer = user; user.cameraRigController = rig;
            var cameraObject = new GameObject("Scene Camera") { tag = "MainCamera" };
            cameraObject.transform.SetParent(rigObject.transform, false);
            rig.sceneCam = cameraObject.AddComponent<Camera>();
            cameraObject.AddComponent<SceneCamera>();
            var hud = new GameObject("HUD").AddComponent<HUD>();
            hud.localUserViewer = user;
            hud.mainContainer = new GameObject("MainContainer", typeof(RectTransform));
            hud.mainContainer.transform.SetParent(hud.transform, false);

            var userObject = new GameObject("NetworkUser");
            userObject.AddComponent<NetworkIdentity>().connectionToClient = NetworkServer.connections[0];
            var networkUser = userObject.AddComponent<NetworkUser>();
            networkUser.localUser = user; user.currentNetworkUser = networkUser;

            var master = MasterSummon.Spawn(GameAssets.PlayerMaster, Vector3.zero, Quaternion.identity, TeamIndex.Player, null, bodyPrefab).GetComponent<CharacterMaster>();
            master.GetComponent<PlayerCharacterMasterController>().networkUser = networkUser;
            networkUser.master = master;
            user.cachedMaster = master;
            hud.targetMaster = master;
            var body = master.GetBody();
            var identity = body ? body.GetComponent<NetworkIdentity>() : null;
            if (identity) identity.clientAuthorityOwner = NetworkServer.connections[0];
            rig.target = body ? body.gameObject : null;

            HostLoop.BeforeUpdate -= PlayerInput;
            HostLoop.BeforeUpdate += PlayerInput;
            return body;
        }

        // A plain enemy (no AI) whose feet stand at position.
        public static CharacterBody SpawnMonster(Vector3 position, TeamIndex team = TeamIndex.Monster)
        {
            GameAssets.Build();
            var master = MasterSummon.Spawn(GameAssets.MonsterMaster, position, Quaternion.identity, team, null).GetComponent<CharacterMaster>();
            return master ? master.GetBody() : null;
        }

        // The player's controller: keys to the local body's input bank, aim along the camera rig (or the body).
        static void PlayerInput()
        {
            var user = LocalUserManager.GetFirstLocalUser();
            var body = user?.cachedBody;
            if (!body || !body.inputBank) return;
            var bank = body.inputBank;
            var rig = user.cameraRigController;
            Quaternion aim = rig ? rig.aimRotation : Quaternion.LookRotation(body.transform.forward);
            bank.aimDirection = aim * Vector3.forward;
            Vector3 forward = Vector3.ProjectOnPlane(aim * Vector3.forward, Vector3.up).normalized;
            if (forward.sqrMagnitude < 0.01f) forward = Vector3.ProjectOnPlane(body.transform.forward, Vector3.up).normalized;
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            Vector3 move = forward * (Key(KeyCode.W) - Key(KeyCode.S)) + right * (Key(KeyCode.D) - Key(KeyCode.A));
            bank.moveVector = move.sqrMagnitude > 1f ? move.normalized : move;
            bank.skill1.PushState(Input.GetMouseButton(0));
            bank.skill2.PushState(Input.GetMouseButton(1));
            bank.skill3.PushState(Input.GetKey(KeyCode.LeftShift));
            bank.skill4.PushState(Input.GetKey(KeyCode.R));
            bank.interact.PushState(Input.GetKey(KeyCode.E));
            bank.jump.PushState(Input.GetKey(KeyCode.Space));
        }
        static float Key(KeyCode key) => Input.GetKey(key) ? 1f : 0f;
    }

    // The game's own assets the plugin loads by key (Addressables keys and legacy resource paths), built once as
    // plain prefabs under an inactive holder, so they stay dormant templates; their bodies and masters go into
    // the catalogs.
    public static class GameAssets
    {
        static GameObject holder;
        static readonly Dictionary<string, object> assets = new Dictionary<string, object>();
        static Material material;
        static CharacterCameraParams cameraParams;
        internal static GameObject PlayerMaster, MonsterMaster;

        public static object Load(string key, Type type)
        {
            Build();
            if (key == null || !assets.TryGetValue(key, out var asset)) return null;
            if (type == null || type.IsInstanceOfType(asset)) return asset;
            return asset is GameObject go && typeof(Component).IsAssignableFrom(type) ? go.GetComponent(type) : null;
        }

        internal static void Build()
        {
            if (holder) return;
            assets.Clear();
            holder = new GameObject("Game assets");
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            var shader = Shader.Find("Hopoo Games/Deferred/Standard");
            assets["Shaders/Deferred/HGStandard"] = shader;
            material = new Material(shader) { name = "matStandard" };
            cameraParams = ScriptableObject.CreateInstance<CharacterCameraParams>();
            cameraParams.name = "ccpStandard";
            cameraParams.data = new CharacterCameraParamsData { minPitch = -70f, maxPitch = 70f, pivotVerticalOffset = 1.6f, idealLocalCameraPos = new Vector3(0f, 0f, -10f) };

            assets["Prefabs/CharacterBodies/CommandoBody"] = Body("CommandoBody", 0.5f, 1.8f, 110f, 12f, 7f, false);
            Add(Master("BeetleGuardAllyMaster", Body("BeetleGuardAllyBody", 1.5f, 4f, 480f, 14f, 8f, true), true),
                "Prefabs/CharacterMasters/BeetleGuardAllyMaster", "RoR2/Base/BeetleGuard/BeetleGuardAllyMaster.prefab");
            Add(Master("EngiTurretMaster", Body("EngiTurretBody", 0.8f, 1.5f, 130f, 16f, 0f, true), true),
                "Prefabs/CharacterMasters/EngiTurretMaster", "RoR2/Base/Engi/EngiTurretMaster.prefab");
            Card("cscNullifier", Master("NullifierMaster", Body("NullifierBody", 1.5f, 4f, 580f, 20f, 6f, true), true), "RoR2/Base/Nullifier/cscNullifier.asset");
            Card("cscVoidJailer", Master("VoidJailerMaster", Body("VoidJailerBody", 1.2f, 3.5f, 900f, 22f, 7f, true), true), "RoR2/DLC1/VoidJailer/cscVoidJailer.asset");
            Card("cscVoidMegaCrab", Master("VoidMegaCrabMaster", Body("VoidMegaCrabBody", 5f, 10f, 2800f, 30f, 5f, true), true), "RoR2/DLC1/VoidMegaCrab/cscVoidMegaCrab.asset");
            var dlc1 = ScriptableObject.CreateInstance<ExpansionDef>();
            dlc1.name = "DLC1"; dlc1.nameToken = "DLC1_NAME";
            assets["RoR2/DLC1/Common/DLC1.asset"] = dlc1;
            PlayerMaster = Master("PlayerMaster", null, false);
            PlayerMaster.AddComponent<PlayerCharacterMasterController>();
            PlayerMaster.GetComponent<CharacterMaster>().destroyOnBodyDeath = false;
            MonsterMaster = Master("MonsterMaster", Body("MonsterBody", 0.8f, 2f, 200f, 12f, 6f, true), false);
        }

        static void Add(object asset, params string[] keys) { foreach (var key in keys) assets[key] = asset; }

        static void Card(string name, GameObject master, string key)
        {
            var card = ScriptableObject.CreateInstance<CharacterSpawnCard>();
            card.name = name; card.prefab = master;
            assets[key] = card;
        }

        static GameObject Node(string name, Transform parent, Vector3 localPosition)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            return go;
        }

        static GameObject Master(string name, GameObject bodyPrefab, bool ai)
        {
            var go = Node(name, holder.transform, Vector3.zero);
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<CharacterMaster>().bodyPrefab = bodyPrefab;
            go.AddComponent<MinionOwnership>();
            if (ai)
            {
                go.AddComponent<BaseAI>();
                var driver = go.AddComponent<AISkillDriver>();
                driver.customName = "Chase and shoot"; driver.skillSlot = SkillSlot.Primary; driver.maxDistance = float.PositiveInfinity;
                driver.movementType = AISkillDriver.MovementType.ChaseMoveTarget; driver.moveTargetType = AISkillDriver.TargetType.CurrentEnemy;
                driver.aimType = AISkillDriver.AimType.AtCurrentEnemy; driver.buttonPressType = AISkillDriver.ButtonPressType.Hold;
            }
            MasterCatalog.Register(go);
            return go;
        }

        // A body prefab: stats, health, team, capsule with a kinematic motor, facing, input, camera parameters,
        // interaction, state machines "Body" and "Weapon", four skills, and a model (renderer, child locator,
        // hurtbox group with one hurtbox, skin) under a model base at the capsule floor.
        static GameObject Body(string name, float radius, float height, float health, float damage, float speed, bool monster)
        {
            var go = Node(name, holder.transform, Vector3.zero);
            go.layer = (monster ? LayerIndex.enemyBody : LayerIndex.playerBody).intVal;
            go.AddComponent<NetworkIdentity>();
            var body = go.AddComponent<CharacterBody>();
            body.baseNameToken = name.ToUpperInvariant() + "_NAME";
            body.baseMaxHealth = health; body.levelMaxHealth = health * 0.3f;
            body.baseDamage = damage; body.levelDamage = damage * 0.2f;
            body.baseMoveSpeed = speed; body.baseAttackSpeed = 1f; body.baseJumpPower = 15f; body.baseJumpCount = 1;
            body.baseRegen = 1f; body.levelRegen = 0.2f;
            body.aimOriginTransform = Node("AimOrigin", go.transform, Vector3.up * height * 0.4f).transform;
            go.AddComponent<HealthComponent>();
            go.AddComponent<TeamComponent>();
            var capsule = go.AddComponent<CapsuleCollider>();
            capsule.radius = radius; capsule.height = height;
            var kinematic = go.AddComponent<KinematicCharacterMotor>();
            kinematic.CapsuleRadius = radius; kinematic.CapsuleHeight = height; kinematic.CapsuleYOffset = 0f;
            go.AddComponent<CharacterMotor>();
            go.AddComponent<InputBankTest>();
            go.AddComponent<CameraTargetParams>().cameraParams = cameraParams;
            go.AddComponent<Interactor>();
            go.AddComponent<InteractionDriver>();
            go.AddComponent<EquipmentSlot>();
            go.AddComponent<SfxLocator>();
            if (monster) go.AddComponent<DeathRewards>();

            var bodyMachine = go.AddComponent<EntityStateMachine>();
            bodyMachine.customName = "Body";
            bodyMachine.initialStateType = bodyMachine.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            var weaponMachine = go.AddComponent<EntityStateMachine>();
            weaponMachine.customName = "Weapon";
            weaponMachine.initialStateType = weaponMachine.mainStateType = new SerializableEntityStateType(typeof(Idle));
            go.AddComponent<NetworkStateMachine>().stateMachines = new[] { bodyMachine, weaponMachine };
            go.AddComponent<SetStateOnHurt>();
            var death = go.AddComponent<CharacterDeathBehavior>();
            death.deathStateMachine = bodyMachine;
            death.deathState = new SerializableEntityStateType(typeof(GenericCharacterDeath));

            var locator = go.AddComponent<SkillLocator>();
            locator.primary = Skill(go, name, "Primary");
            locator.secondary = Skill(go, name, "Secondary");
            locator.utility = Skill(go, name, "Utility");
            locator.special = Skill(go, name, "Special");

            var modelBase = Node("ModelBase", go.transform, Vector3.down * height * 0.5f).transform;
            var model = Node("mdl" + name.Replace("Body", ""), modelBase, Vector3.zero);
            var mesh = Node(name + "Mesh", model.transform, Vector3.up * height * 0.5f);
            mesh.AddComponent<MeshFilter>();
            var renderer = mesh.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            var characterModel = model.AddComponent<CharacterModel>();
            characterModel.body = body;
            characterModel.baseRendererInfos = new[] { new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = material } };
            var chest = Node("Chest", model.transform, Vector3.up * height * 0.6f).transform;
            var childLocator = model.AddComponent<ChildLocator>();
            childLocator.transformPairs = new[] { new ChildLocator.NameTransformPair { name = "Chest", transform = chest } };
            var group = model.AddComponent<HurtBoxGroup>();
            var hurtObject = Node("HurtBox", model.transform, Vector3.up * height * 0.5f);
            hurtObject.layer = LayerIndex.entityPrecise.intVal;
            var hurtCapsule = hurtObject.AddComponent<CapsuleCollider>();
            hurtCapsule.radius = radius; hurtCapsule.height = height;
            var hurtBox = hurtObject.AddComponent<HurtBox>();
            hurtBox.healthComponent = go.GetComponent<HealthComponent>(); hurtBox.hurtBoxGroup = group; hurtBox.isBullseye = true;
            group.hurtBoxes = new[] { hurtBox }; group.mainHurtBox = hurtBox; group.bullseyeCount = 1;
            var skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = name + "DefaultSkin"; skin.rootObject = model;
            model.AddComponent<ModelSkinController>().skins = new[] { skin };
            var modelLocator = go.AddComponent<ModelLocator>();
            modelLocator.modelTransform = model.transform; modelLocator.modelBaseTransform = modelBase;
            var direction = go.AddComponent<CharacterDirection>();
            direction.targetTransform = modelBase;
            BodyCatalog.Register(go);
            return go;
        }

        static GenericSkill Skill(GameObject body, string bodyName, string slot)
        {
            var def = ScriptableObject.CreateInstance<SkillDef>();
            def.name = def.skillName = bodyName + slot;
            def.activationState = new SerializableEntityStateType(typeof(Idle));
            def.activationStateMachineName = "Weapon";
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = bodyName + slot + "Family";
            family.variants = new[] { new SkillFamily.Variant { skillDef = def } };
            var skill = body.AddComponent<GenericSkill>();
            skill.skillName = slot; skill.skillFamily = family;
            return skill;
        }

        // The flat ground's nodes: a 20 m grid over 400 m around the origin.
        internal static NodeGraph GroundNodes()
        {
            var graph = ScriptableObject.CreateInstance<NodeGraph>();
            graph.name = "GroundNodeGraph";
            for (int x = -10; x <= 10; x++)
                for (int z = -10; z <= 10; z++)
                    graph.AddNode(new Vector3(x * 20f, 0f, z * 20f));
            return graph;
        }
    }

    public static class LegacyResourcesAPI
    {
        /// <summary>
        /// Only the keys that GameAssets.Build stores resolve here, and any other path gives null.
        /// A GameObject asked for as a component type gives that component. The game's
        /// LegacyResourcesAPI instead maps a legacy resource path to its Addressables key and loads
        /// the asset from the game's content.
        /// </summary>
        public static T Load<T>(string path) where T : UnityEngine.Object => GameAssets.Load(path, typeof(T)) as T;
    }

    public static class LegacyShaderAPI
    {
        public static Shader Find(string name) => Shader.Find(name);
    }
}
