/*
 * On the authority only, copies the input bank's move vector into the motor and the facing
 * direction, and triggers the primary skill while its button is held.
 */
using EntityStates;
using RoR2;
using UnityEngine;

namespace NormeRix.Behemoth.Runtime010
{
    public sealed class BehemothAllyMainState : BaseState
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority || !inputBank) return;
            if (characterMotor) characterMotor.moveDirection = inputBank.moveVector;
            if (characterDirection) characterDirection.moveVector = inputBank.moveVector;
            if (inputBank.skill1.down && skillLocator && skillLocator.primary)
                skillLocator.primary.ExecuteIfReady();
        }
    }
}
