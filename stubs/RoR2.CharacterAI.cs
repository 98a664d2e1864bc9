// Stand-in for the host game's monster and ally AI (RoR2.CharacterAI, RoR2.Navigation): a plain AI that picks the
// nearest enemy and drives its body's input with the first skill driver whose conditions hold, and a grid node graph.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2.CharacterAI
{
    /// <summary>
    /// BaseAI sets itself up in Awake from the AISkillDriver components on its own object, then
    /// steers its master's body through the input bank on each server step. NodeGraph only keeps a
    /// list of positions with no links between nodes, unlike RoR2's graph, which stores links that
    /// paths are planned over.
    /// </summary>
    public class AISkillDriver : MonoBehaviour
    {
        public enum TargetType { CurrentEnemy, NearestFriendlyInSkillRange, CurrentLeader, Custom }
        public enum MovementType { Stop, ChaseMoveTarget, StrafeMovetarget, FleeMoveTarget }
        public enum AimType { AtMoveTarget = 1, AtCurrentEnemy, AtCurrentLeader, MoveDirection }
        public enum ButtonPressType { Hold, TapContinuous = 2 }
        public string customName = "";
        public SkillSlot skillSlot = SkillSlot.None;
        public bool requireSkillReady, selectionRequiresTargetLoS, activationRequiresTargetLoS, ignoreNodeGraph, shouldSprint;
        public float minUserHealthFraction = float.NegativeInfinity, maxUserHealthFraction = float.PositiveInfinity;
        public float minTargetHealthFraction = float.NegativeInfinity, maxTargetHealthFraction = float.PositiveInfinity;
        public float minDistance, maxDistance = float.PositiveInfinity, moveInputScale = 1f, driverUpdateTimerOverride = -1f;
        public int maxTimesSelected = -1;
        public TargetType moveTargetType;
        public MovementType movementType = MovementType.ChaseMoveTarget;
        public AimType aimType = AimType.AtMoveTarget;
        public ButtonPressType buttonPressType;
        internal int timesSelected;
    }

    // Each fixed step on the server: keep the current enemy for enemyAttentionDuration while it lives, else pick the
    // nearest living enemy within visionRange; then take the first enabled driver whose distance, health, skill and
    // sight conditions hold and press the body's input for it (straight-line movement: the node graph is not walked).
    public class BaseAI : MonoBehaviour
    {
        public class Target
        {
            GameObject target;
            public GameObject gameObject { get => target ? target : null; set => target = value; }
            public CharacterBody characterBody => target ? target.GetComponent<CharacterBody>() : null;
            public HealthComponent healthComponent { get { var b = characterBody; return b ? b.healthComponent : null; } }
            public HurtBox bestHurtBox { get { var b = characterBody; return b ? b.mainHurtBox : null; } }
            public Vector3 position { get { var b = characterBody; return b ? b.corePosition : target ? target.transform.position : Vector3.zero; } }
            public void Reset() => target = null;
        }

        public float visionRange = 150f, enemyAttention, enemyAttentionDuration = 1f;
        // fullVision: enemies are seen at any distance. The AI only ever targets enemies, so it never retaliates on friends.
        public bool fullVision, neverRetaliateFriendlies;
        public Target currentEnemy = new Target(), customTarget = new Target(), leader = new Target();
        public AISkillDriver[] skillDrivers = Array.Empty<AISkillDriver>();
        public CharacterMaster master { get; private set; }
        public CharacterBody body { get; private set; }
        float tapTimer;
        AISkillDriver lastDriver;

        void Awake()
        {
            master = GetComponent<CharacterMaster>();
            skillDrivers = GetComponents<AISkillDriver>();
            currentEnemy = new Target(); customTarget = new Target(); leader = new Target();
        }

        void FixedUpdate()
        {
            if (!NetworkServer.active || !master) return;
            body = master.GetBody();
            if (!body || !body.healthComponent || !body.healthComponent.alive || !body.inputBank) return;
            float dt = Time.fixedDeltaTime;
            enemyAttention -= dt;
            var enemy = currentEnemy.healthComponent;
            if (!enemy || !enemy.alive || enemyAttention <= 0f) { currentEnemy.gameObject = NearestEnemy(); enemyAttention = enemyAttentionDuration; }
            var bank = body.inputBank;
            var driver = skillDrivers.FirstOrDefault(d => d && d.enabled && Holds(d));
            Vector3 move = Vector3.zero;
            var pressed = SkillSlot.None;
            if (driver)
            {
                if (driver != lastDriver) driver.timesSelected++;
                var goal = driver.moveTargetType == AISkillDriver.TargetType.Custom ? customTarget : driver.moveTargetType == AISkillDriver.TargetType.CurrentLeader ? leader : currentEnemy;
                var to = goal.gameObject ? goal.position - body.corePosition : Vector3.zero;
                to.y = 0f;
                if (to.sqrMagnitude > 1e-4f)
                {
                    var dir = to.normalized;
                    if (driver.movementType == AISkillDriver.MovementType.ChaseMoveTarget) move = dir;
                    else if (driver.movementType == AISkillDriver.MovementType.FleeMoveTarget) move = -dir;
                    else if (driver.movementType == AISkillDriver.MovementType.StrafeMovetarget) move = Vector3.Cross(Vector3.up, dir);
                }
                move *= driver.moveInputScale;
                var aimAt = driver.aimType == AISkillDriver.AimType.AtCurrentEnemy ? currentEnemy : driver.aimType == AISkillDriver.AimType.AtMoveTarget ? goal : driver.aimType == AISkillDriver.AimType.AtCurrentLeader ? leader : null;
                if (aimAt != null && aimAt.gameObject) bank.aimDirection = aimAt.position - bank.aimOrigin;
                else if (driver.aimType == AISkillDriver.AimType.MoveDirection && move.sqrMagnitude > 0f) bank.aimDirection = move;
                bool sight = !driver.activationRequiresTargetLoS || Visible(currentEnemy);
                tapTimer = driver.buttonPressType == AISkillDriver.ButtonPressType.TapContinuous ? tapTimer + dt : 0f;
                if (sight && driver.buttonPressType == AISkillDriver.ButtonPressType.Hold) pressed = driver.skillSlot;
                if (sight && driver.buttonPressType == AISkillDriver.ButtonPressType.TapContinuous && (int)(tapTimer / dt) % 2 == 0) pressed = driver.skillSlot;
                bank.sprint.PushState(driver.shouldSprint);
            }
            else bank.sprint.PushState(false);
            lastDriver = driver;
            bank.moveVector = move;
            bank.skill1.PushState(pressed == SkillSlot.Primary); bank.skill2.PushState(pressed == SkillSlot.Secondary);
            bank.skill3.PushState(pressed == SkillSlot.Utility); bank.skill4.PushState(pressed == SkillSlot.Special);
        }

        GameObject NearestEnemy()
        {
            var team = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.None;
            CharacterBody best = null; float bestSqr = fullVision ? float.PositiveInfinity : visionRange * visionRange;
            foreach (var other in CharacterBody.readOnlyInstancesList)
            {
                if (!other || other == body || !other.healthComponent || !other.healthComponent.alive) continue;
                var otherTeam = other.teamComponent ? other.teamComponent.teamIndex : TeamIndex.None;
                if (otherTeam == team || otherTeam == TeamIndex.Neutral || otherTeam == TeamIndex.None) continue;
                float sqr = (other.corePosition - body.corePosition).sqrMagnitude;
                if (sqr < bestSqr) { best = other; bestSqr = sqr; }
            }
            return best ? best.gameObject : null;
        }

        bool Visible(Target target) => target.gameObject && !Physics.Linecast(body.corePosition, target.position, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);

        bool Holds(AISkillDriver d)
        {
            if (d.maxTimesSelected >= 0 && d.timesSelected >= d.maxTimesSelected) return false;
            var target = d.moveTargetType == AISkillDriver.TargetType.Custom ? customTarget : d.moveTargetType == AISkillDriver.TargetType.CurrentLeader ? leader : currentEnemy;
            // A driver that targets NearestFriendlyInSkillRange is never chosen in this stub. In
            // RoR2 it aims at the nearest friendly body within the driver's range, as healing
            // allies do.
            if (d.moveTargetType == AISkillDriver.TargetType.NearestFriendlyInSkillRange || !target.gameObject) return false;
            float distance = (target.position - body.corePosition).magnitude;
            if (distance < d.minDistance || distance > d.maxDistance) return false;
            float own = body.healthComponent.combinedHealthFraction;
            if (own < d.minUserHealthFraction || own > d.maxUserHealthFraction) return false;
            var other = target.healthComponent;
            if (other && (other.combinedHealthFraction < d.minTargetHealthFraction || other.combinedHealthFraction > d.maxTargetHealthFraction)) return false;
            if (d.requireSkillReady)
            {
                var skill = body.skillLocator ? body.skillLocator.GetSkill(d.skillSlot) : null;
                if (!skill || !skill.skillDef || skill.stock < skill.skillDef.requiredStock) return false;
            }
            return !d.selectionRequiresTargetLoS || Visible(currentEnemy);
        }
    }

    public class AIOwnership : MonoBehaviour { public CharacterMaster ownerMaster; }
}

namespace RoR2
{
    public class MinionLeash : MonoBehaviour { public float leashDistance = 300f; }
    public class Deployable : MonoBehaviour { public CharacterMaster ownerMaster; }
}

namespace RoR2.Navigation
{
    // Ground nodes at fixed positions (the scene adds them); the closest one is found by a plain scan.
    public class NodeGraph : ScriptableObject
    {
        public struct NodeIndex
        {
            public int nodeIndex;
            public NodeIndex(int index) { nodeIndex = index; }
            public static readonly NodeIndex invalid = new NodeIndex(-1);
            public static bool operator ==(NodeIndex a, NodeIndex b) => a.nodeIndex == b.nodeIndex;
            public static bool operator !=(NodeIndex a, NodeIndex b) => a.nodeIndex != b.nodeIndex;
            public override bool Equals(object obj) => obj is NodeIndex n && n.nodeIndex == nodeIndex;
            public override int GetHashCode() => nodeIndex;
        }
        public List<Vector3> nodes = new List<Vector3>();

        // Stand-in-only: the scene builds its graph node by node.
        public NodeIndex AddNode(Vector3 position) { nodes.Add(position); return new NodeIndex(nodes.Count - 1); }

        /// <summary>
        /// The hull class is ignored here, so every node counts. RoR2 skips nodes that are
        /// forbidden for the given hull. Ties go to the later node because of the &lt;= test. A
        /// maxDistance of 10 only accepts nodes within a squared distance of 100.
        /// </summary>
        public NodeIndex FindClosestNode(Vector3 position, HullClassification hullClassification, float maxDistance = float.PositiveInfinity)
        {
            int best = -1; float bestSqr = maxDistance * maxDistance;
            for (int i = 0; i < nodes.Count; i++)
            {
                float sqr = (nodes[i] - position).sqrMagnitude;
                if (sqr <= bestSqr) { best = i; bestSqr = sqr; }
            }
            return new NodeIndex(best);
        }

        public bool GetNodePosition(NodeIndex nodeIndex, out Vector3 position)
        {
            bool valid = nodeIndex.nodeIndex >= 0 && nodeIndex.nodeIndex < nodes.Count;
            position = valid ? nodes[nodeIndex.nodeIndex] : Vector3.zero;
            return valid;
        }
    }
}
