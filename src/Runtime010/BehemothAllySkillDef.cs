/*
 * A primary ally skill that can run only when its BehemothAllyUnit reports CanFire and the base
 * checks pass. Executing it enters a brief state that calls Fire on the server, and after 0.1 s
 * the authority returns to the main state.
 */
using EntityStates;
using RoR2.Skills;
using UnityEngine.Networking;

namespace NormeRix.Behemoth.Runtime010
{
    public sealed class BehemothAllySkillDef : SkillDef
    {
        protected override EntityState InstantiateNextState(RoR2.GenericSkill slot) => new BehemothAllyFireState();

        public override bool CanExecute(RoR2.GenericSkill slot)
        {
            var unit = slot ? slot.GetComponent<BehemothAllyUnit>() : null;
            return unit && unit.CanFire && base.CanExecute(slot);
        }

        public override void OnExecute(RoR2.GenericSkill slot)
        {
            // Checks again here, so a caller that skips CanExecute still respects the CanFire
            // gate.
            if (CanExecute(slot)) base.OnExecute(slot);
        }
    }

    public sealed class BehemothAllyFireState : BaseState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            if (NetworkServer.active)
            {
                var unit = GetComponent<BehemothAllyUnit>();
                if (unit) unit.Fire();
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= 0.1f && isAuthority) outer.SetNextStateToMain();
        }
    }
}
