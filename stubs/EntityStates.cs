// Stand-in for the host game's entity states (EntityStates): the state base classes the plugin derives from and
// the plain main, idle and death states its bodies use, written from the plugin's calls.
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    /// <summary>
    /// Pain, Stun, Frozen and Vehicle of the game's enum are left out; Death keeps the game's value
    /// 7, so comparisons against it still hold.
    /// </summary>
    public enum InterruptPriority { Any, Skill, PrioritySkill, Death = 7 }

    public struct SerializableEntityStateType
    {
        public SerializableEntityStateType(Type stateType) { this.stateType = stateType; }
        public Type stateType { get; set; }
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge, age;

        protected GameObject gameObject => outer ? outer.gameObject : null;
        protected Transform transform => outer ? outer.transform : null;
        protected T GetComponent<T>() where T : Component => outer ? outer.GetComponent<T>() : null;
        protected CharacterBody characterBody => GetComponent<CharacterBody>();
        protected HealthComponent healthComponent => GetComponent<HealthComponent>();
        protected InputBankTest inputBank => GetComponent<InputBankTest>();
        protected CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        protected CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        protected SkillLocator skillLocator => GetComponent<SkillLocator>();
        protected ModelLocator modelLocator => GetComponent<ModelLocator>();
        // The host has authority over every body that no remote client owns, its own player's included.
        protected bool isAuthority => characterBody ? characterBody.hasEffectiveAuthority : NetworkServer.active;
        protected float GetDeltaTime() => Time.fixedDeltaTime;

        public virtual void OnEnter() { }
        public virtual void FixedUpdate() { fixedAge += GetDeltaTime(); }
        public virtual void Update() { age += Time.deltaTime; }
        public virtual void OnExit() { }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }
    }

    public class BaseState : EntityState
    {
        protected float damageStat, attackSpeedStat, critStat, moveSpeedStat;

        public override void OnEnter()
        {
            base.OnEnter();
            var body = characterBody;
            if (!body) return;
            damageStat = body.damage; attackSpeedStat = body.attackSpeed; critStat = body.crit; moveSpeedStat = body.moveSpeed;
        }

        protected Ray GetAimRay() => inputBank ? inputBank.GetAimRay() : new Ray(transform.position, transform.forward);
    }

    public class BaseSkillState : BaseState
    {
        public GenericSkill activatorSkillSlot;

        protected bool IsKeyDownAuthority()
        {
            var bank = inputBank; var skills = skillLocator;
            if (!isAuthority || !bank || !skills || !activatorSkillSlot) return false;
            if (activatorSkillSlot == skills.primary) return bank.skill1.down;
            if (activatorSkillSlot == skills.secondary) return bank.skill2.down;
            if (activatorSkillSlot == skills.utility) return bank.skill3.down;
            return activatorSkillSlot == skills.special && bank.skill4.down;
        }
    }

    public class Idle : EntityState { }

    // Moves the body from its input bank and runs the skills whose buttons are held (or just pressed, for
    // skills that need a fresh press).
    public class GenericCharacterMain : BaseState
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            var bank = inputBank;
            if (!isAuthority || !bank) return;
            var motor = characterMotor; var direction = characterDirection; var body = characterBody;
            if (motor) motor.moveDirection = bank.moveVector;
            if (direction) direction.moveVector = bank.moveVector;
            // Only a grounded first jump is made here, and only when the body has at least one
            // jump; the game's main state also allows air jumps up to the body's jump count.
            if (motor && body && bank.jump.justPressed && motor.isGrounded && body.baseJumpCount > 0)
            {
                var v = motor.velocity; v.y = body.baseJumpPower; motor.velocity = v;
            }
            var skills = skillLocator;
            if (!skills) return;
            Use(skills.primary, bank.skill1); Use(skills.secondary, bank.skill2);
            Use(skills.utility, bank.skill3); Use(skills.special, bank.skill4);
        }

        static void Use(GenericSkill skill, InputBankTest.ButtonState button)
        {
            if (skill && skill.skillDef && (skill.skillDef.mustKeyPress ? button.justPressed : button.down)) skill.ExecuteIfReady();
        }
    }

    // The body stops and, on the server, is removed a short time after death.
    public class GenericCharacterDeath : BaseState
    {
        const float removeAfter = 2f;

        public override void OnEnter()
        {
            base.OnEnter();
            var motor = characterMotor;
            if (motor) { motor.moveDirection = Vector3.zero; motor.velocity = Vector3.zero; }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (NetworkServer.active && fixedAge >= removeAfter && gameObject) UnityEngine.Object.Destroy(gameObject);
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}

namespace EntityStates.GolemBoss { public class GolemBossStatePlaceholder { } }
namespace EntityStates.TitanMonster { public class TitanMonsterStatePlaceholder { } }
