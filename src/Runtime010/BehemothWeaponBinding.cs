/*
 * Finds the Behemoth body's weapon state machine, renames it BehemothWeapon and sets its states to
 * Idle. It prefers a machine already named BehemothWeapon, so a repeated call on the same body
 * returns that machine instead of searching for Weapon again.
 */
using System;
using EntityStates;
using RoR2;
using UnityEngine;

namespace NormeRix.Behemoth.Runtime010
{
    internal static class BehemothWeaponBinding
    {
        internal static EntityStateMachine Configure(GameObject body)
        {
            // Failures throw instead of returning null, so callers never receive a missing
            // machine.
            if (!body || !body.GetComponent<NetworkStateMachine>())
                throw new InvalidOperationException("Behemoth needs its native NetworkStateMachine.");
            EntityStateMachine[] machines = body.GetComponents<EntityStateMachine>();
            EntityStateMachine weapon = null;
            foreach (EntityStateMachine item in machines)
                if (item && item.customName == "BehemothWeapon") { weapon = item; break; }
            // Falls back to the donor's Weapon machine only when no renamed machine exists.
            if (!weapon)
                foreach (EntityStateMachine item in machines)
                    if (item && item.customName == "Weapon") { weapon = item; break; }
            if (!weapon) throw new InvalidOperationException("Behemoth's donor is missing its native Weapon state machine.");
            weapon.customName = "BehemothWeapon";
            // Retarget both the main and initial state to one Idle.
            weapon.mainStateType = new SerializableEntityStateType(typeof(Idle));
            weapon.initialStateType = weapon.mainStateType;
            return weapon;
        }
    }
}
