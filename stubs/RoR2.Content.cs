// Stand-in for the host game's content loading, skills and state machines (RoR2.ContentManagement, RoR2.Skills and
// their RoR2 parts), written from the plugin's calls: providers run as the game runs them at start, skills execute.
using System;
using System.Collections;
using System.Collections.Generic;
using EntityStates;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.ContentManagement
{
    /// <summary>
    /// Runs provider coroutines to the end in a single call and keeps skills, stock and state
    /// machines working through plain Unity updates. It drops many of the game's side effects, such
    /// as the sprint cancel on skill use and network syncing of states.
    /// </summary>
    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public class LoadStaticContentAsyncArgs { public float progress { get; private set; } public void ReportProgress(float value) => progress = value; }
    public class FinalizeAsyncArgs { public float progress { get; private set; } public void ReportProgress(float value) => progress = value; }
    public class GetContentPackAsyncArgs
    {
        public readonly ContentPack output;
        public GetContentPackAsyncArgs(ContentPack output) { this.output = output; }
        public float progress { get; private set; }
        public void ReportProgress(float value) => progress = value;
    }

    public class NamedAssetCollection<T> : IEnumerable<T>
    {
        readonly List<T> items = new List<T>();
        public int Length => items.Count;
        public T this[int index] => items[index];
        public void Add(params T[] assets) => items.AddRange(assets);
        public void Clear() => items.Clear();
        internal void CopyFrom(NamedAssetCollection<T> src) { items.Clear(); items.AddRange(src.items); }
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ContentPack
    {
        public string identifier { get; set; }
        public readonly NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<GameObject> masterPrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<SkillDef> skillDefs = new NamedAssetCollection<SkillDef>();
        public readonly NamedAssetCollection<SkillFamily> skillFamilies = new NamedAssetCollection<SkillFamily>();
        public readonly NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();
        public readonly NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>();
        public readonly NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>();

        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.identifier = src.identifier;
            dest.bodyPrefabs.CopyFrom(src.bodyPrefabs); dest.masterPrefabs.CopyFrom(src.masterPrefabs);
            dest.skillDefs.CopyFrom(src.skillDefs); dest.skillFamilies.CopyFrom(src.skillFamilies);
            dest.entityStateTypes.CopyFrom(src.entityStateTypes); dest.buffDefs.CopyFrom(src.buffDefs);
            dest.survivorDefs.CopyFrom(src.survivorDefs);
        }
    }

    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider provider);
        public delegate void CollectContentPackProvidersDelegate(AddContentPackProviderDelegate addContentPackProvider);
        public static event CollectContentPackProvidersDelegate collectContentPackProviders;

        // Stand-in only (GameHost.LoadContent): collects the providers once, as the game does at start, runs each
        // one's three steps to the end (all load, then all generate, then all finalize) and fills the catalogs.
        public static void RunProviders()
        {
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(providers.Add);
            collectContentPackProviders = null;
            var packs = new List<ContentPack>();
            foreach (var p in providers) Run(p.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
            foreach (var p in providers)
            {
                var pack = new ContentPack { identifier = p.identifier };
                Run(p.GenerateContentPackAsync(new GetContentPackAsyncArgs(pack)));
                packs.Add(pack);
            }
            foreach (var p in providers) Run(p.FinalizeAsync(new FinalizeAsyncArgs()));
            foreach (var pack in packs)
            {
                foreach (var body in pack.bodyPrefabs) BodyCatalog.Register(body);
                foreach (var master in pack.masterPrefabs) MasterCatalog.Register(master);
                foreach (var buff in pack.buffDefs) BuffCatalog.Register(buff);
                foreach (var survivor in pack.survivorDefs) SurvivorCatalog.Register(survivor);
            }
        }

        static void Run(IEnumerator steps)
        {
            while (steps != null && steps.MoveNext()) if (steps.Current is IEnumerator inner) Run(inner);
        }
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName, skillNameToken, skillDescriptionToken, activationStateMachineName;
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public InterruptPriority interruptPriority = InterruptPriority.Any;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1;
        public bool beginSkillCooldownOnSkillEnd, fullRestockOnAssign = true, resetCooldownTimerOnUse, mustKeyPress;
        public bool isCombatSkill = true, cancelSprintingOnActivation = true, canceledFromSprinting;

        public virtual bool CanExecute(GenericSkill skillSlot)
            => skillSlot && skillSlot.stock >= requiredStock && skillSlot.stateMachine && skillSlot.stateMachine.CanInterruptState(interruptPriority);

        /// <summary>
        /// In this stub, cancelSprintingOnActivation and beginSkillCooldownOnSkillEnd have no
        /// effect. In RoR2, executing a skill with cancelSprintingOnActivation set stops the body
        /// from sprinting.
        /// </summary>
        public virtual void OnExecute(GenericSkill skillSlot)
        {
            var machine = skillSlot.stateMachine;
            if (machine)
            {
                var state = InstantiateNextState(skillSlot);
                if (state is BaseSkillState skillState) skillState.activatorSkillSlot = skillSlot;
                machine.SetNextState(state);
            }
            skillSlot.stock -= stockToConsume;
            if (resetCooldownTimerOnUse) skillSlot.rechargeStopwatch = 0f;
        }

        protected virtual EntityState InstantiateNextState(GenericSkill skillSlot) => EntityStateMachine.InstantiateState(activationState);
    }

    public class SkillFamily : ScriptableObject
    {
        public struct Variant
        {
            public SkillDef skillDef;
            public ViewablesCatalog.Node viewableNode;
        }
        public Variant[] variants = Array.Empty<Variant>();
        public uint defaultVariantIndex;
        public SkillDef defaultSkillDef => defaultVariantIndex < variants.Length ? variants[defaultVariantIndex].skillDef : null;
    }
}

namespace RoR2
{
    public enum SkillSlot { None = -1, Primary, Secondary, Utility, Special }

    public class GenericSkill : MonoBehaviour
    {
        public enum SkillOverridePriority { Contextual = 4 }
        sealed class Override { public object source; public SkillDef skillDef; public SkillOverridePriority priority; }

        [SerializeField] SkillFamily _skillFamily;
        public string skillName;
        public bool hideInCharacterSelect;
        // Set by the body's stat recalculation (the cooldown multiplier of the stat hook).
        public float cooldownScale = 1f;
        internal float rechargeStopwatch;
        List<Override> overrides = new List<Override>();
        SkillDef current;
        CharacterBody _characterBody;
        EntityStateMachine _stateMachine;

        public SkillFamily skillFamily { get => _skillFamily; set => _skillFamily = value; }
        public SkillDef baseSkill { get; private set; }
        public SkillDef skillDef
        {
            get
            {
                Override best = null;
                foreach (var o in overrides) if (best == null || o.priority >= best.priority) best = o;
                return best != null ? best.skillDef : baseSkill;
            }
        }
        public int stock { get; internal set; }
        /// <summary>
        /// The stub takes maximum stock from the skill definition alone. RoR2 adds the stock that
        /// the body grants on top.
        /// </summary>
        public int maxStock => skillDef ? skillDef.baseMaxStock : 0;
        /// <summary>
        /// This is only the base interval times cooldownScale, floored at zero. RoR2 also subtracts
        /// a flat reduction and keeps the result at no less than half a second, capped at the base
        /// interval. For example, a base of 4 with a scale of 0.1 gives 0.4 here but 0.5 in RoR2.
        /// </summary>
        public float finalRechargeInterval => skillDef ? Mathf.Max(0f, skillDef.baseRechargeInterval * cooldownScale) : 0f;
        public float cooldownRemaining => stock < maxStock ? Mathf.Max(0f, finalRechargeInterval - rechargeStopwatch) : 0f;
        public CharacterBody characterBody
        {
            get { if (!_characterBody) _characterBody = GetComponent<CharacterBody>(); return _characterBody; }
            private set => _characterBody = value;
        }
        public EntityStateMachine stateMachine
        {
            get { if (!_stateMachine && skillDef) _stateMachine = EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName); return _stateMachine; }
            private set => _stateMachine = value;
        }

        void Awake()
        {
            overrides = new List<Override>(); current = null; _stateMachine = null; _characterBody = null;
            if (_skillFamily) baseSkill = _skillFamily.defaultSkillDef;
            Refresh();
        }

        public void SetBaseSkill(SkillDef def) { baseSkill = def; Refresh(); }

        public void SetSkillOverride(object source, SkillDef def, SkillOverridePriority priority)
        {
            foreach (var o in overrides) if (o.source == source && o.skillDef == def && o.priority == priority) return;
            overrides.Add(new Override { source = source, skillDef = def, priority = priority });
            Refresh();
        }

        public void UnsetSkillOverride(object source, SkillDef def, SkillOverridePriority priority)
        {
            overrides.RemoveAll(o => o.source == source && o.skillDef == def && o.priority == priority);
            Refresh();
        }

        // A change of the active skill finds its state machine by name and restocks it as the skill asks.
        void Refresh()
        {
            var def = skillDef;
            if (def == current) return;
            current = def;
            _stateMachine = def ? EntityStateMachine.FindByCustomName(gameObject, def.activationStateMachineName) : null;
            stock = def && def.fullRestockOnAssign ? maxStock : Math.Min(stock, maxStock);
            rechargeStopwatch = 0f;
        }

        public void AddOneStock() { if (stock < maxStock) stock++; }

        public bool ExecuteIfReady()
        {
            var def = skillDef;
            if (!def || !def.CanExecute(this)) return false;
            def.OnExecute(this);
            return true;
        }

        void FixedUpdate()
        {
            var def = skillDef;
            if (!def || stock >= maxStock) return;
            rechargeStopwatch += Time.fixedDeltaTime;
            if (rechargeStopwatch < finalRechargeInterval) return;
            stock = Math.Min(maxStock, stock + def.rechargeStock);
            rechargeStopwatch = stock >= maxStock ? 0f : rechargeStopwatch - finalRechargeInterval;
        }
    }

    public class SkillLocator : MonoBehaviour
    {
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken, skillDescriptionToken;
            public Sprite icon;
        }
        public GenericSkill primary, secondary, utility, special;
        public PassiveSkill passiveSkill;

        public GenericSkill GetSkill(SkillSlot slot)
            => slot == SkillSlot.Primary ? primary : slot == SkillSlot.Secondary ? secondary : slot == SkillSlot.Utility ? utility : slot == SkillSlot.Special ? special : null;
    }

    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType, mainStateType;
        public EntityState state { get; private set; }
        EntityState nextState;

        public static EntityState InstantiateState(SerializableEntityStateType type)
            => type.stateType != null ? (EntityState)Activator.CreateInstance(type.stateType) : new Idle();

        public static EntityStateMachine FindByCustomName(GameObject owner, string name)
        {
            if (!owner) return null;
            foreach (var machine in owner.GetComponents<EntityStateMachine>()) if (machine.customName == name) return machine;
            return null;
        }

        void Awake() { state = null; nextState = null; }
        void Start()
        {
            if (state != null) return;
            var pending = nextState;
            SetState(InstantiateState(initialStateType));
            nextState = pending;
        }

        public bool HasPendingState() => nextState != null;
        public void SetNextState(EntityState newState) { newState.outer = this; nextState = newState; }
        public void SetNextStateToMain() => SetNextState(InstantiateState(mainStateType));

        public bool SetInterruptState(EntityState newState, InterruptPriority priority)
        {
            if (!CanInterruptState(priority)) return false;
            SetNextState(newState);
            return true;
        }

        public bool CanInterruptState(InterruptPriority priority)
        {
            var s = nextState ?? state;
            return s == null || s.GetMinimumInterruptPriority() <= priority;
        }

        public void SetState(EntityState newState)
        {
            nextState = null;
            state?.OnExit();
            newState.outer = this;
            state = newState;
            newState.OnEnter();
        }

        void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }

        void Update() => state?.Update();

        void OnDestroy() { var s = state; state = null; nextState = null; s?.OnExit(); }
    }

    public class NetworkStateMachine : MonoBehaviour
    {
        /// <summary>
        /// This only holds a list. Unlike RoR2's component, it sends no state changes to clients,
        /// so every state runs only where SetNextState is called.
        /// </summary>
        public EntityStateMachine[] stateMachines = Array.Empty<EntityStateMachine>();
    }

    public class SurvivorDef : ScriptableObject
    {
        public string cachedName, displayNameToken, descriptionToken;
        public GameObject bodyPrefab, displayPrefab;
        public Color primaryColor;
        public float desiredSortPosition;
    }

    public class SkinDef : ScriptableObject
    {
        public string nameToken;
        public GameObject rootObject;
        public SkinDef[] baseSkins = Array.Empty<SkinDef>();
        public Sprite icon;
        public SkinDefParams skinDefParams;
    }

    public class SkinDefParams : ScriptableObject
    {
        public struct GameObjectActivation { public GameObject gameObject; public bool shouldActivate; }
        public struct MeshReplacement { public Renderer renderer; public Mesh mesh; }
        public struct ProjectileGhostReplacement { public GameObject projectilePrefab, projectileGhostReplacementPrefab; }
        public struct MinionSkinReplacement { public GameObject minionBodyPrefab; public SkinDef minionSkin; }
        public CharacterModel.RendererInfo[] rendererInfos = Array.Empty<CharacterModel.RendererInfo>();
        public GameObjectActivation[] gameObjectActivations;
        public MeshReplacement[] meshReplacements;
        public ProjectileGhostReplacement[] projectileGhostReplacements;
        public MinionSkinReplacement[] minionSkinReplacements;
    }

    public class ModelSkinController : MonoBehaviour { public SkinDef[] skins = Array.Empty<SkinDef>(); }

    public class ItemDisplayRuleSet : ScriptableObject
    {
        public struct KeyAssetRuleGroup { public UnityEngine.Object keyAsset; }
        public KeyAssetRuleGroup[] keyAssetRuleGroups = Array.Empty<KeyAssetRuleGroup>();
    }

    public static class ViewablesCatalog
    {
        public class Node
        {
            public readonly string name;
            public readonly bool isFolder;
            public readonly Node parent;
            public readonly List<Node> children = new List<Node>();
            public Node(string name, bool isFolder, Node parent = null) { this.name = name; this.isFolder = isFolder; this.parent = parent; parent?.children.Add(this); }
        }
    }

    // Catalogs filled by ContentManager.RunProviders (and by the stand-in's own donor content), keyed by name.
    public static class BodyCatalog
    {
        static readonly Dictionary<string, GameObject> bodies = new Dictionary<string, GameObject>();
        public static IEnumerable<GameObject> allBodyPrefabs => bodies.Values;
        public static void Register(GameObject bodyPrefab) => bodies[bodyPrefab.name] = bodyPrefab;
        public static GameObject FindBodyPrefab(string bodyName) => bodies.TryGetValue(bodyName, out var body) && body ? body : null;
    }

    public static class SurvivorCatalog
    {
        static readonly Dictionary<string, SurvivorDef> survivors = new Dictionary<string, SurvivorDef>();
        public static IEnumerable<SurvivorDef> allSurvivorDefs => survivors.Values;
        public static void Register(SurvivorDef survivor) => survivors[survivor.cachedName ?? survivor.name] = survivor;
    }
}
