// Stand-in for the host game's bodies and combat (RoR2): bodies, stats and buffs, health and damage, teams, masters,
// motor, input, models and attacks, written from the plugin's calls. Members the plugin reaches by name keep those names.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using EntityStates;
using KinematicCharacterController;
using R2API;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace RoR2
{
    /// <summary>
    /// The game also has a Lunar team at index 3, which this stub leaves out.
    /// </summary>
    public enum TeamIndex : sbyte { None = -1, Neutral = 0, Player = 1, Monster = 2, Void = 4 }
    public enum HullClassification { }
    public enum VisibilityLevel { Revealed = 2, Visible = 3 }
    public enum DamageColorIndex : byte { Default, Bleed = 3 }
    [Flags] public enum DamageType : uint { Generic = 0, VoidDeath = 1 << 16 }
    public enum AttackerFiltering { AlwaysHit = 1, NeverHitSelf, AlwaysHitSelf }
    public enum BuffIndex { None = -1 }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public static implicit operator DamageTypeCombo(DamageType type) => new DamageTypeCombo { damageType = type };
        public static implicit operator DamageType(DamageTypeCombo combo) => combo.damageType;
    }

    public struct ProcChainMask { public uint mask; }

    // Game layers: 0 default, 3 hull-only, 5 UI, 10 hurtboxes (entityPrecise), 11 world (the ground), 12/13 bodies.
    public struct LayerIndex
    {
        public readonly int intVal;
        LayerIndex(int value) { intVal = value; }
        public LayerMask mask => 1 << intVal;
        public static readonly LayerIndex defaultLayer = new LayerIndex(0), collideWithCharacterHullOnly = new LayerIndex(3),
            ui = new LayerIndex(5), entityPrecise = new LayerIndex(10), world = new LayerIndex(11),
            playerBody = new LayerIndex(12), enemyBody = new LayerIndex(13);
    }

    public static class Util
    {
        /// <summary>
        /// Luck and effectiveMaster are ignored in this stub, so each call is a single draw. In the
        /// game, a nonzero luck adds rerolls that push the result toward success or failure.
        /// </summary>
        public static bool CheckRoll(float percentChance, float luck = 0f, CharacterMaster effectiveMaster = null)
            => percentChance > 0f && UnityEngine.Random.value * 100f < percentChance;
        public static bool CheckRoll(float percentChance, CharacterMaster effectiveMaster) => CheckRoll(percentChance, 0f, effectiveMaster);
    }

    // ---- buffs ----
    public class BuffDef : ScriptableObject
    {
        public Color buffColor = Color.white;
        public bool canStack, isDebuff, isHidden;
        public Sprite iconSprite;
        public BuffIndex buffIndex = BuffIndex.None;
    }

    public static class BuffCatalog
    {
        static readonly List<BuffDef> defs = new List<BuffDef>();
        public static int buffCount => defs.Count;
        // Stand-in-only: gives the def the next index (once) so BuffIndex and BuffDef map both ways.
        public static void Register(BuffDef def)
        {
            if (!def || def.buffIndex != BuffIndex.None && GetBuffDef(def.buffIndex) == def) return;
            def.buffIndex = (BuffIndex)defs.Count; defs.Add(def);
        }
        public static BuffDef GetBuffDef(BuffIndex index) => index >= 0 && (int)index < defs.Count ? defs[(int)index] : null;
        public static BuffIndex FindBuffIndex(string name) => defs.FirstOrDefault(d => d && d.name == name)?.buffIndex ?? BuffIndex.None;
    }

    public static class RoR2Content
    {
        public static class Buffs
        {
            public static readonly BuffDef Immune = Make("bdImmune");
            static BuffDef Make(string name)
            {
                var def = ScriptableObject.CreateInstance<BuffDef>(); def.name = name; BuffCatalog.Register(def); return def;
            }
        }
    }

    // ---- teams ----
    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.Neutral;
        // Friendly fire is off: an attacker hurts any team but its own; a team-less attacker hurts everyone.
        public static bool CanHurt(TeamIndex attacker, TeamIndex victim) => attacker == TeamIndex.None || attacker != victim;
    }

    // ---- bodies ----
    public class CharacterBody : NetworkBehaviour
    {
        [Flags] public enum BodyFlags : uint { IgnoreFallDamage = 1, Mechanical = 2 }
        public struct TimedBuff { public BuffIndex buffIndex; public float timer; }

        static readonly List<CharacterBody> instances = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instances.AsReadOnly();
        public static event Action<CharacterBody> onBodyStartGlobal;

        public string baseNameToken = "", subtitleNameToken = "";
        public BodyFlags bodyFlags;
        public Color bodyColor = Color.white;
        public Texture portraitIcon;
        public GameObject preferredPodPrefab;
        public SerializableEntityStateType preferredInitialStateType;
        public bool rootMotionInMainState;
        public HullClassification hullClassification;
        public Transform aimOriginTransform, coreTransform, overrideCoreTransform;
        public HurtBoxGroup hurtBoxGroup;
        public HurtBox mainHurtBox;

        public float baseMaxHealth = 100f, levelMaxHealth = 30f, baseMaxShield, levelMaxShield, baseRegen = 1f, levelRegen = 0.2f;
        public float baseMoveSpeed = 7f, levelMoveSpeed, baseJumpPower = 15f, baseDamage = 12f, levelDamage = 2.4f;
        public float baseAttackSpeed = 1f, levelAttackSpeed, baseCrit = 1f, levelCrit, baseArmor, levelArmor;
        public int baseJumpCount = 1;
        public float level = 1f;

        public float maxHealth { get; private set; }
        public float maxShield { get; private set; }
        public float regen { get; private set; }
        public float moveSpeed { get; private set; }
        public float damage { get; private set; }
        public float attackSpeed { get; private set; }
        public float crit { get; private set; }
        public float armor { get; private set; }
        public float critMultiplier { get; private set; } = 2f;

        int[] buffs = new int[0];
        List<TimedBuff> timedBuffs = new List<TimedBuff>();
        bool statsDirty;

        public CharacterMaster master { get; internal set; }
        HealthComponent _health; TeamComponent _team; CharacterMotor _motor; CharacterDirection _direction;
        InputBankTest _input; SkillLocator _skills; ModelLocator _model;
        T Find<T>(ref T cached) where T : Component { if (!cached) cached = GetComponent<T>(); return cached; }
        public HealthComponent healthComponent { get => Find(ref _health); private set => _health = value; }
        public TeamComponent teamComponent { get => Find(ref _team); private set => _team = value; }
        public CharacterMotor characterMotor { get => Find(ref _motor); private set => _motor = value; }
        public CharacterDirection characterDirection { get => Find(ref _direction); private set => _direction = value; }
        public InputBankTest inputBank { get => Find(ref _input); private set => _input = value; }
        public SkillLocator skillLocator { get => Find(ref _skills); private set => _skills = value; }
        public ModelLocator modelLocator { get => Find(ref _model); private set => _model = value; }

        public bool isPlayerControlled => master && master.GetComponent<PlayerCharacterMasterController>();
        // One machine hosts the game and no remote client owns a body, so the host acts for every body.
        public bool hasEffectiveAuthority => NetworkServer.active || hasAuthority;
        KinematicCharacterMotor Capsule => characterMotor ? characterMotor.Motor : null;
        public float radius => Capsule ? Capsule.CapsuleRadius : 1f;
        public Vector3 corePosition => overrideCoreTransform ? overrideCoreTransform.position : coreTransform ? coreTransform.position : transform.position;
        public Vector3 footPosition
        {
            get { var m = Capsule; return m ? transform.position + Vector3.up * (m.CapsuleYOffset - m.CapsuleHeight * 0.5f) : transform.position; }
        }
        public Vector3 aimOrigin => aimOriginTransform ? aimOriginTransform.position : corePosition;

        void OnEnable() { if (!instances.Contains(this)) instances.Add(this); }
        void OnDisable() => instances.Remove(this);
        void Start() { RecalculateStats(); onBodyStartGlobal?.Invoke(this); }

        void FixedUpdate()
        {
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                var t = timedBuffs[i]; t.timer -= Time.fixedDeltaTime;
                if (t.timer > 0f) { timedBuffs[i] = t; continue; }
                timedBuffs.RemoveAt(i); RemoveBuff(t.buffIndex);
            }
            if (statsDirty) RecalculateStats();
        }

        public void MarkAllStatsDirty() => statsDirty = true;

        // Stats grow by their level amount per level above 1; then the R2API hook's adds and multipliers apply.
        public void RecalculateStats()
        {
            statsDirty = false;
            var a = new RecalculateStatsAPI.StatHookEventArgs();
            RecalculateStatsAPI.Raise(this, a);
            float n = Mathf.Max(0f, level - 1f);
            float oldHealth = maxHealth, oldShield = maxShield;
            maxHealth = Mathf.Max(1f, (baseMaxHealth + levelMaxHealth * n + a.baseHealthAdd) * a.healthTotalMult);
            maxShield = Mathf.Max(0f, (baseMaxShield + levelMaxShield * n + a.baseShieldAdd) * a.shieldTotalMult);
            regen = (baseRegen + levelRegen * n + a.baseRegenAdd) * (1f + a.regenMultAdd);
            moveSpeed = Mathf.Max(0f, (baseMoveSpeed + levelMoveSpeed * n) * (1f + a.moveSpeedMultAdd) * a.moveSpeedTotalMult);
            damage = Mathf.Max(0f, (baseDamage + levelDamage * n + a.baseDamageAdd) * a.damageTotalMult);
            attackSpeed = Mathf.Max(0f, (baseAttackSpeed + levelAttackSpeed * n) * (1f + a.attackSpeedMultAdd) * a.attackSpeedTotalMult);
            crit = baseCrit + levelCrit * n + a.critAdd;
            armor = baseArmor + levelArmor * n + a.armorAdd;
            critMultiplier = 2f * a.critDamageTotalMult;
            foreach (var skill in GetComponents<GenericSkill>()) if (skill) skill.cooldownScale = a.allSkills.cooldownMultiplier;
            // Added maximum health and shield come with the matching current amount (a new body starts full).
            var hc = healthComponent;
            if (!hc || !NetworkServer.active) return;
            if (maxHealth > oldHealth && (oldHealth <= 0f || hc.alive)) hc.health += maxHealth - oldHealth;
            if (maxShield > oldShield) hc.shield += maxShield - oldShield;
            hc.health = Mathf.Min(hc.health, maxHealth); hc.shield = Mathf.Min(hc.shield, maxShield);
        }

        public bool RollCrit() => Util.CheckRoll(crit, master);

        // ---- buffs ----
        public int GetBuffCount(BuffIndex index) => index >= 0 && (int)index < buffs.Length ? buffs[(int)index] : 0;
        public int GetBuffCount(BuffDef def) => def ? GetBuffCount(def.buffIndex) : 0;
        public bool HasBuff(BuffIndex index) => GetBuffCount(index) > 0;
        public bool HasBuff(BuffDef def) => GetBuffCount(def) > 0;

        /// <summary>
        /// Buff counts change here on any machine. In the game they are only changed on the server,
        /// and a call elsewhere just logs a warning.
        /// </summary>
        public void SetBuffCount(BuffIndex index, int count)
        {
            if (index < 0) return;
            if ((int)index >= buffs.Length) Array.Resize(ref buffs, Math.Max((int)index + 1, BuffCatalog.buffCount));
            var def = BuffCatalog.GetBuffDef(index);
            count = Math.Max(0, def && !def.canStack ? Math.Min(count, 1) : count);
            if (buffs[(int)index] == count) return;
            buffs[(int)index] = count;
            statsDirty = true;
        }
        public void AddBuff(BuffIndex index) => SetBuffCount(index, GetBuffCount(index) + 1);
        public void AddBuff(BuffDef def) { if (def) AddBuff(def.buffIndex); }
        public void RemoveBuff(BuffIndex index) => SetBuffCount(index, GetBuffCount(index) - 1);
        public void RemoveBuff(BuffDef def) { if (def) RemoveBuff(def.buffIndex); }

        // A non-stacking buff keeps one timer (the longer one wins); a stacking one gets a stack per call.
        public void AddTimedBuff(BuffIndex index, float duration)
        {
            if (index < 0 || !NetworkServer.active) return;
            var def = BuffCatalog.GetBuffDef(index);
            if (def && !def.canStack)
                for (int i = 0; i < timedBuffs.Count; i++)
                    if (timedBuffs[i].buffIndex == index)
                    {
                        var t = timedBuffs[i]; t.timer = Mathf.Max(t.timer, duration); timedBuffs[i] = t;
                        if (!HasBuff(index)) AddBuff(index);
                        return;
                    }
            timedBuffs.Add(new TimedBuff { buffIndex = index, timer = duration });
            AddBuff(index);
        }
        public void AddTimedBuff(BuffDef def, float duration) { if (def) AddTimedBuff(def.buffIndex, duration); }
    }

    public class CharacterDirection : MonoBehaviour
    {
        public Transform targetTransform;
        public Vector3 moveVector, targetVector;
        public float yaw, turnSpeed = 360f;
        public Animator modelAnimator;
        public Vector3 forward
        {
            get => Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            set { value.y = 0f; if (value.sqrMagnitude > 1e-6f) yaw = targetYaw = Mathf.Atan2(value.x, value.z) * Mathf.Rad2Deg; }
        }
        float targetYaw;

        void Start()
        {
            if (!targetTransform) { var locator = GetComponent<ModelLocator>(); if (locator) targetTransform = locator.modelBaseTransform; }
            if (targetTransform) yaw = targetYaw = targetTransform.eulerAngles.y;
        }

        // Turns toward the move direction at turnSpeed degrees per second and carries the model base along.
        void FixedUpdate()
        {
            var move = new Vector3(moveVector.x, 0f, moveVector.z);
            if (move.sqrMagnitude > 1e-6f) { targetVector = move.normalized; targetYaw = Mathf.Atan2(move.x, move.z) * Mathf.Rad2Deg; }
            yaw = Mathf.MoveTowardsAngle(yaw, targetYaw, turnSpeed * Time.fixedDeltaTime);
            if (targetTransform) targetTransform.rotation = Quaternion.Euler(0f, yaw, 0f);
        }
    }

    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down;
            bool wasDown;
            public bool justPressed => down && !wasDown;
            public bool justReleased => !down && wasDown;
            public void PushState(bool newState) { wasDown = down; down = newState; }
        }
        public ButtonState skill1, skill2, skill3, skill4, jump, interact, sprint, activateEquipment;
        public Vector3 moveVector;
        Vector3 _aim = Vector3.forward;
        public Vector3 aimDirection { get => _aim; set { if (value.sqrMagnitude > 1e-8f) _aim = value.normalized; } }
        public Vector3 aimOrigin { get { var body = GetComponent<CharacterBody>(); return body ? body.aimOrigin : transform.position; } }
        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);
    }

    // ---- health and damage ----
    public interface IOnIncomingDamageServerReceiver { void OnIncomingDamageServer(DamageInfo damageInfo); }

    public class DamageInfo
    {
        public GameObject attacker, inflictor;
        public float damage, procCoefficient = 1f;
        public bool crit, rejected;
        public Vector3 position, force;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;
    }

    public class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody, attackerBody;
        public readonly CharacterMaster victimMaster, attackerMaster;
        public readonly GameObject attacker;
        public readonly TeamIndex victimTeamIndex, attackerTeamIndex;
        public readonly float damageDealt;
        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt)
        {
            this.damageInfo = damageInfo; this.victim = victim; this.damageDealt = damageDealt;
            victimBody = victim ? victim.body : null; victimMaster = victimBody ? victimBody.master : null;
            victimTeamIndex = victimBody && victimBody.teamComponent ? victimBody.teamComponent.teamIndex : TeamIndex.None;
            attacker = damageInfo?.attacker;
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            attackerMaster = attackerBody ? attackerBody.master : null;
            attackerTeamIndex = attackerBody && attackerBody.teamComponent ? attackerBody.teamComponent.teamIndex : TeamIndex.None;
        }
    }

    public class HealthComponent : NetworkBehaviour
    {
        const float ShieldRechargeDelay = 7f;
        public float health, shield;
        IOnIncomingDamageServerReceiver[] onIncomingDamageReceivers = Array.Empty<IOnIncomingDamageServerReceiver>();
        bool wasAlive, deathHandled;
        float lastHitTime = float.NegativeInfinity;

        CharacterBody _body;
        public CharacterBody body => _body ? _body : (_body = GetComponent<CharacterBody>());
        public float fullHealth => body ? body.maxHealth : 0f;
        public float fullShield => body ? body.maxShield : 0f;
        public float fullCombinedHealth => fullHealth + fullShield;
        public float combinedHealth => health + shield;
        public float combinedHealthFraction => fullCombinedHealth > 0f ? combinedHealth / fullCombinedHealth : 0f;
        public bool alive => health > 0f;
        public float Networkhealth { get => health; set => health = value; }
        public float Networkshield { get => shield; set => shield = value; }

        void Awake() => onIncomingDamageReceivers = GetComponents<IOnIncomingDamageServerReceiver>();

        // Receivers first (they may change or reject the hit), then crit and armor, shield before health.
        public void TakeDamage(DamageInfo damageInfo)
        {
            if (!NetworkServer.active || damageInfo == null || !alive) return;
            var victim = body;
            if (victim && victim.HasBuff(RoR2Content.Buffs.Immune)) { damageInfo.rejected = true; return; }
            foreach (var receiver in onIncomingDamageReceivers.ToArray())
                if (receiver != null && !(receiver is UnityEngine.Object o && !o)) receiver.OnIncomingDamageServer(damageInfo);
            if (damageInfo.rejected) return;
            var attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            // damageType and procCoefficient play no part in this stub's damage. Flags such as
            // VoidDeath, which kills outright in the game, do nothing here.
            float amount = damageInfo.damage;
            if (damageInfo.crit) amount *= attackerBody ? attackerBody.critMultiplier : 2f;
            float armor = victim ? victim.armor : 0f;
            amount *= armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
            if (!(amount > 0f)) return;
            lastHitTime = Time.fixedTime;
            float toShield = Mathf.Min(shield, amount);
            shield -= toShield;
            health -= amount - toShield;
            if (victim && victim.characterMotor && damageInfo.force != Vector3.zero)
                victim.characterMotor.velocity += damageInfo.force / Mathf.Max(1f, victim.characterMotor.mass);
            if (health <= 0f) Die(damageInfo, amount);
        }

        /// <summary>
        /// nonRegen and procChainMask are ignored here, and no item changes the healed amount. In
        /// the game, items such as healing boosters raise it.
        /// </summary>
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            if (!NetworkServer.active || !alive || !(amount > 0f)) return 0f;
            float before = health;
            health = Mathf.Min(fullHealth, health + amount);
            return Mathf.Max(0f, health - before);
        }

        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageTypeCombo damageType = default)
        {
            if (!NetworkServer.active || !alive) return;
            var victim = body;
            float amount = combinedHealth;
            health = 0f; shield = 0f;
            Die(new DamageInfo { attacker = killerOverride, inflictor = inflictorOverride, damage = amount, damageType = damageType,
                position = victim ? victim.corePosition : transform.position, procCoefficient = 0f }, amount);
        }

        // Death: the global death event, the master's bookkeeping, rewards, then the death state (or removal).
        void Die(DamageInfo damageInfo, float amount)
        {
            if (deathHandled) return;
            deathHandled = true; wasAlive = false;
            health = 0f;
            var report = new DamageReport(damageInfo, this, amount);
            GlobalEventManager.RaiseCharacterDeath(report);
            var victim = body;
            if (victim && victim.master) victim.master.OnBodyDeath(victim);
            var rewards = GetComponent<DeathRewards>();
            // Only gold is paid here, and expReward is never granted. In the game a kill also
            // awards experience.
            if (rewards && report.attackerMaster) report.attackerMaster.money += rewards.goldReward;
            var death = GetComponent<CharacterDeathBehavior>();
            if (death) death.OnDeath(); else Destroy(gameObject);
        }

        void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            if (alive)
            {
                float dt = Time.fixedDeltaTime, regen = body ? body.regen : 0f;
                if (regen > 0f) health = Mathf.Min(fullHealth, health + regen * dt);
                if (Time.fixedTime - lastHitTime >= ShieldRechargeDelay) shield = Mathf.Min(fullShield, shield + fullShield * 0.5f * dt);
                wasAlive = true; deathHandled = false;
            }
            else if (wasAlive) Die(new DamageInfo { position = transform.position }, 0f);
        }
    }

    public class GlobalEventManager : MonoBehaviour
    {
        public static GlobalEventManager instance { get; private set; }
        public static event Action<DamageReport> onCharacterDeathGlobal;
        void OnEnable() => instance = this;
        void OnDisable() { if (instance == this) instance = null; }
        internal static void RaiseCharacterDeath(DamageReport report) => onCharacterDeathGlobal?.Invoke(report);
        // On-hit item effects come from inventories, which the stand-in's bodies do not carry: the hooks only check the hit.
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) { if (damageInfo == null || !victim) return; }
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { if (damageInfo == null) return; }
    }

    public class CharacterDeathBehavior : MonoBehaviour
    {
        public EntityStateMachine deathStateMachine;
        public SerializableEntityStateType deathState = new SerializableEntityStateType(typeof(GenericCharacterDeath));
        public EntityStateMachine[] idleStateMachine = Array.Empty<EntityStateMachine>();

        // The death state takes over the body's state machine (it removes the body when it is done); the others idle.
        public void OnDeath()
        {
            var machine = deathStateMachine ? deathStateMachine : EntityStateMachine.FindByCustomName(gameObject, "Body");
            if (!machine) { Destroy(gameObject); return; }
            machine.SetNextState(EntityStateMachine.InstantiateState(deathState.stateType != null ? deathState : new SerializableEntityStateType(typeof(GenericCharacterDeath))));
            foreach (var idle in idleStateMachine) if (idle && idle != machine) idle.SetNextState(new Idle());
        }
    }

    public class SetStateOnHurt : NetworkBehaviour
    {
        public bool canBeStunned = true;
        public EntityStateMachine targetStateMachine;
        float stunTimer;
        public bool isStunned => stunTimer > 0f;

        /// <summary>
        /// Stun here only clears the body's inputs and movement each tick, and targetStateMachine
        /// is never used. In the game, a stun puts the target state machine into a stun state.
        /// </summary>
        public void SetStun(float duration) { if (canBeStunned && NetworkServer.active) stunTimer = Mathf.Max(stunTimer, duration); }

        // A stunned body neither moves nor uses its buttons.
        void FixedUpdate()
        {
            if (stunTimer <= 0f) return;
            stunTimer -= Time.fixedDeltaTime;
            var bank = GetComponent<InputBankTest>();
            if (bank) { bank.moveVector = Vector3.zero; bank.skill1.PushState(false); bank.skill2.PushState(false); bank.skill3.PushState(false); bank.skill4.PushState(false); bank.jump.PushState(false); }
            var motor = GetComponent<CharacterMotor>();
            if (motor) motor.moveDirection = Vector3.zero;
        }
    }

    public class DeathRewards : MonoBehaviour { public uint goldReward, expReward; }
    public class SfxLocator : MonoBehaviour { public string deathSound = "", barkSound = "", openSound = "", landingSound = "", fallDamageSound = "", aliveLoopStart = "", aliveLoopStop = "", sprintLoopStart = "", sprintLoopStop = ""; }
    public class EntityLocator : MonoBehaviour { public GameObject entity; }
    public class EquipmentSlot : NetworkBehaviour { }

    // ---- masters ----
    public class CharacterMaster : NetworkBehaviour
    {
        public GameObject bodyPrefab;
        public bool destroyOnBodyDeath = true, preventGameOver;
        public TeamIndex teamIndex = TeamIndex.Neutral;
        public uint money;
        GameObject bodyInstanceObject;
        bool lostBodyToDeath;

        MinionOwnership _owner;
        // Every master has one (added when first asked for).
        public MinionOwnership minionOwnership
        {
            get { if (!_owner) _owner = GetComponent<MinionOwnership>(); if (!_owner) _owner = gameObject.AddComponent<MinionOwnership>(); return _owner; }
        }

        public GameObject GetBodyObject() => bodyInstanceObject ? bodyInstanceObject : null;
        public CharacterBody GetBody() => bodyInstanceObject ? bodyInstanceObject.GetComponent<CharacterBody>() : null;
        /// <summary>
        /// No extra lives exist in this stub, so a lost body always counts as out of lives. In the
        /// game, an extra-life item can still revive the master.
        /// </summary>
        public bool IsDeadAndOutOfLivesServer() { var b = GetBody(); return lostBodyToDeath && !(b && b.healthComponent && b.healthComponent.alive); }

        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            if (!bodyPrefab) return null;
            var go = Instantiate(bodyPrefab, position, rotation);
            var body = go.GetComponent<CharacterBody>();
            if (!body) { Destroy(go); return null; }
            body.master = this;
            bodyInstanceObject = go;
            lostBodyToDeath = false;
            if (body.teamComponent) body.teamComponent.teamIndex = teamIndex;
            var motor = body.characterMotor;
            if (motor && motor.Motor) motor.Motor.SetPositionAndRotation(position, rotation);
            body.RecalculateStats(); // with its master and team known, the body arrives with full health
            return body;
        }

        // Replaces the current body with a new one from bodyPrefab whose feet stand at footPosition.
        public CharacterBody Respawn(Vector3 footPosition, Quaternion rotation, bool wasRevivedMidStage = false)
        {
            var old = bodyInstanceObject;
            bodyInstanceObject = null;
            if (old) Destroy(old);
            var body = SpawnBody(footPosition, rotation);
            if (!body) return null;
            var p = footPosition + (body.transform.position - body.footPosition);
            if (body.characterMotor && body.characterMotor.Motor) body.characterMotor.Motor.SetPosition(p); else body.transform.position = p;
            return body;
        }

        internal void OnBodyDeath(CharacterBody body)
        {
            if (!body || body.gameObject != bodyInstanceObject) return;
            lostBodyToDeath = true;
            if (destroyOnBodyDeath) Destroy(gameObject, 1f);
        }
    }

    public class MinionOwnership : NetworkBehaviour
    {
        public CharacterMaster ownerMaster { get; private set; }
        public void SetOwner(CharacterMaster newOwnerMaster) => ownerMaster = newOwnerMaster;
    }

    // ---- motor ----
    // The game's motor: its velocity follows moveDirection at the body's move speed, gravity pulls it down, rootMotion
    // is added as a displacement; the kinematic motor applies it and keeps the capsule on the ground.
    public class CharacterMotor : BaseCharacterController
    {
        public Vector3 velocity, rootMotion, lastVelocity;
        Vector3 _moveDirection;
        public Vector3 moveDirection { get => _moveDirection; set => _moveDirection = Vector3.ClampMagnitude(value, 1f); }
        public float stepOffset = 0.5f, mass = 100f;
        public bool isGrounded { get; private set; }
        CharacterBody _body;
        CharacterBody body => _body ? _body : (_body = GetComponent<CharacterBody>());
        public float walkSpeed => body ? body.moveSpeed : 0f;

        void Awake()
        {
            var kcc = GetComponent<KinematicCharacterMotor>();
            if (kcc && (kcc.CharacterController == null || !Motor)) SetupCharacterMotor(kcc);
        }

        public override void UpdateRotation(ref Quaternion currentRotation, float deltaTime) { }
        public override void UpdateVelocity(ref Vector3 currentVelocity, float deltaTime)
        {
            var v = velocity;
            var move = moveDirection * walkSpeed;
            v.x = move.x; v.z = move.z;
            if (!isGrounded || v.y > 0f) v.y += Physics.gravity.y * deltaTime;
            velocity = v;
            currentVelocity = v + (deltaTime > 0f ? rootMotion / deltaTime : Vector3.zero);
            rootMotion = Vector3.zero;
        }
        public override void BeforeCharacterUpdate(float deltaTime) { }
        public override void PostGroundingUpdate(float deltaTime)
        {
            isGrounded = Motor.GroundingStatus.IsStableOnGround;
            if (isGrounded && velocity.y < 0f) velocity.y = 0f;
        }
        public override void AfterCharacterUpdate(float deltaTime) { lastVelocity = velocity; }
        public override bool IsColliderValidForCollisions(Collider coll) => coll && !coll.transform.IsChildOf(transform);
        public override void OnGroundHit(Collider hitCollider, Vector3 hitNormal, Vector3 hitPoint, ref HitStabilityReport hitStabilityReport) { }
        public override void OnMovementHit(Collider hitCollider, Vector3 hitNormal, Vector3 hitPoint, ref HitStabilityReport hitStabilityReport) { }
        public override void ProcessHitStabilityReport(Collider hitCollider, Vector3 hitNormal, Vector3 hitPoint, Vector3 atCharacterPosition, Quaternion atCharacterRotation, ref HitStabilityReport hitStabilityReport) { }
        public override void OnDiscreteCollisionDetected(Collider hitCollider) { }
    }

    // ---- models and hurtboxes ----
    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform, modelBaseTransform;
        public bool autoUpdateModelTransform = true, dontDetatchFromParent, normalizeToFloor;
    }

    public class CharacterModel : MonoBehaviour
    {
        [Serializable] public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays, hideOnDeath;
        }
        [Serializable] public struct LightInfo { public Light light; public Color defaultColor; }
        public CharacterBody body;
        public ItemDisplayRuleSet itemDisplayRuleSet;
        public RendererInfo[] baseRendererInfos = Array.Empty<RendererInfo>();
        public LightInfo[] baseLightInfos = Array.Empty<LightInfo>();
        public bool autoPopulateLightInfos = true;
        public VisibilityLevel visibility = VisibilityLevel.Visible;
        public Transform coreTransform;

        void Awake()
        {
            if (autoPopulateLightInfos)
                baseLightInfos = GetComponentsInChildren<Light>(true).Select(l => new LightInfo { light = l, defaultColor = l.color }).ToArray();
        }
    }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
        public HurtBoxGroup hurtBoxGroup;
        public bool isBullseye;
        public short indexInGroup = -1;
        public Collider collider => GetComponent<Collider>();
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = Array.Empty<HurtBox>();
        public HurtBox mainHurtBox;
        public int bullseyeCount;
    }

    public class ChildLocator : MonoBehaviour
    {
        [Serializable] public struct NameTransformPair { public string name; public Transform transform; }
        public NameTransformPair[] transformPairs = Array.Empty<NameTransformPair>();
        public int FindChildIndex(string childName) => Array.FindIndex(transformPairs, p => p.name == childName);
        public Transform FindChild(string childName) { int i = FindChildIndex(childName); return i >= 0 ? transformPairs[i].transform : null; }
    }

    // ---- attacks ----
    public class BlastAttack
    {
        public enum FalloffModel { None, Linear, SweetSpot }
        public struct Result { public int hitCount; }
        public GameObject attacker, inflictor;
        public TeamIndex teamIndex = TeamIndex.None;
        public Vector3 position, bonusForce;
        public float radius, baseDamage, baseForce, procCoefficient = 1f;
        public bool crit;
        public FalloffModel falloffModel = FalloffModel.Linear;
        public AttackerFiltering attackerFiltering;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;

        // Hits every living body within radius (measured to its capsule) once, if the team may hurt it.
        public Result Fire()
        {
            var result = new Result();
            if (!NetworkServer.active) return result;
            var self = attacker ? attacker.GetComponent<CharacterBody>() : null;
            foreach (var body in CharacterBody.readOnlyInstancesList.ToArray())
            {
                var hc = body ? body.healthComponent : null;
                if (!hc || !hc.alive) continue;
                bool isSelf = body == self;
                if (isSelf && attackerFiltering == AttackerFiltering.NeverHitSelf) continue;
                var team = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.None;
                if (!(isSelf && attackerFiltering == AttackerFiltering.AlwaysHitSelf) && attackerFiltering != AttackerFiltering.AlwaysHit && !TeamComponent.CanHurt(teamIndex, team)) continue;
                Vector3 offset = body.corePosition - position;
                float distance = Mathf.Max(0f, offset.magnitude - body.radius);
                if (distance > radius) continue;
                float f = radius > 0f ? distance / radius : 0f;
                float scale = falloffModel == FalloffModel.None ? 1f : falloffModel == FalloffModel.Linear ? 1f - Mathf.Clamp01(f) : f <= 0.25f ? 1f : 1f - Mathf.Clamp01(f);
                var info = new DamageInfo
                {
                    attacker = attacker, inflictor = inflictor, damage = baseDamage * scale, crit = crit, position = body.corePosition,
                    force = ((offset.sqrMagnitude > 0f ? offset.normalized : Vector3.up) * baseForce + bonusForce) * scale,
                    procCoefficient = procCoefficient, damageColorIndex = damageColorIndex, damageType = damageType
                };
                hc.TakeDamage(info);
                result.hitCount++;
                if (info.rejected || !GlobalEventManager.instance) continue;
                GlobalEventManager.instance.OnHitEnemy(info, body.gameObject);
                GlobalEventManager.instance.OnHitAll(info, body.gameObject);
            }
            return result;
        }
    }

    public class BulletAttack
    {
        public enum FalloffModel { None, DefaultBullet, Buckshot }
        public GameObject owner, weapon;
        public Vector3 origin, aimVector;
        public float minSpread, maxSpread, damage, force, procCoefficient = 1f, maxDistance = 200f, radius;
        public uint bulletCount = 1;
        public bool isCrit, smartCollision;
        public FalloffModel falloffModel = FalloffModel.DefaultBullet;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;

        public void Fire()
        {
            if (!NetworkServer.active) return;
            var forward = aimVector.sqrMagnitude > 0f ? aimVector.normalized : Vector3.forward;
            for (uint i = 0; i < bulletCount; i++) FireSingle(Spread(forward));
        }

        // A random direction between minSpread and maxSpread degrees off the aim.
        Vector3 Spread(Vector3 forward)
        {
            if (maxSpread <= 0f) return forward;
            var side = Vector3.Cross(forward, Mathf.Abs(forward.y) < 0.99f ? Vector3.up : Vector3.right).normalized;
            side = Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), forward) * side;
            return Quaternion.AngleAxis(UnityEngine.Random.Range(minSpread, maxSpread), side) * forward;
        }

        // The first hostile living body along the ray (within its radius plus the bullet's), short of the world.
        void FireSingle(Vector3 direction)
        {
            float limit = maxDistance;
            if (Physics.Raycast(origin, direction, out RaycastHit wall, maxDistance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) limit = wall.distance;
            var self = owner ? owner.GetComponent<CharacterBody>() : null;
            var ownTeam = self && self.teamComponent ? self.teamComponent.teamIndex : TeamIndex.None;
            CharacterBody hit = null; float best = limit;
            foreach (var body in CharacterBody.readOnlyInstancesList)
            {
                if (!body || body == self || !body.healthComponent || !body.healthComponent.alive) continue;
                if (!TeamComponent.CanHurt(ownTeam, body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.None)) continue;
                var to = body.corePosition - origin;
                float along = Vector3.Dot(to, direction);
                if (along < 0f || along > best || (to - direction * along).magnitude > body.radius + radius) continue;
                hit = body; best = along;
            }
            if (!hit) return;
            float scale = falloffModel == FalloffModel.None ? 1f : Mathf.Lerp(1f, falloffModel == FalloffModel.Buckshot ? 0.25f : 0.5f, Mathf.InverseLerp(25f, 60f, best));
            var info = new DamageInfo
            {
                attacker = owner, inflictor = weapon, damage = damage * scale, crit = isCrit, position = origin + direction * best,
                force = direction * force * scale, procCoefficient = procCoefficient, damageColorIndex = damageColorIndex, damageType = damageType
            };
            hit.healthComponent.TakeDamage(info);
            if (info.rejected || !GlobalEventManager.instance) return;
            GlobalEventManager.instance.OnHitEnemy(info, hit.gameObject);
            GlobalEventManager.instance.OnHitAll(info, hit.gameObject);
        }
    }
}

namespace RoR2.Projectile
{
    public class ProjectileController : UnityEngine.MonoBehaviour { public UnityEngine.GameObject owner; }
}
