#if !CHFS && !BEHEMOTH_REBUILD
using System;
using EntityStates;
using RoR2;
using UnityEngine;
namespace NormeRix.Behemoth.Runtime010 {
internal static class BehemothWeaponBinding {
    internal static EntityStateMachine Configure(GameObject body) {
        if (!body || !body.GetComponent<NetworkStateMachine>()) throw new InvalidOperationException("Behemoth needs its native NetworkStateMachine.");
        EntityStateMachine[] machines = body.GetComponents<EntityStateMachine>(); EntityStateMachine weapon = null;
        foreach (EntityStateMachine machine in machines) if (machine && machine.customName == "BehemothWeapon") { weapon = machine; break; }
        if (!weapon) foreach (EntityStateMachine machine in machines) if (machine && machine.customName == "Weapon") { weapon = machine; break; }
        if (!weapon) throw new InvalidOperationException("Behemoth's donor is missing its native Weapon state machine.");
        weapon.customName = "BehemothWeapon"; weapon.mainStateType = weapon.initialStateType = new SerializableEntityStateType(typeof(EntityStates.Idle));
        return weapon;
    }
}
}
#endif
