/*
 * Decides whether a hit counts as Void damage by checking, in order, a VoidDeath flag in the
 * damage type, an attacker team whose name is "Void", and known Void species substrings in the
 * attacker object's name.
 */
using System;
using System.Reflection;
using RoR2;
using UnityEngine;
namespace NormeRix.Behemoth.Runtime010 {
internal static class BehemothVoidDamage {
    internal static bool IsVoid(DamageInfo info) {
        if (info == null) return false;
        if (VoidFlag(BehemothApi.Get(info, "damageType"))) return true;
        CharacterBody attacker = info.attacker ? info.attacker.GetComponent<CharacterBody>() : null;
        if (!attacker) return false;
        if (attacker.teamComponent && attacker.teamComponent.teamIndex.ToString() == "Void") return true;
        string n = attacker.gameObject.name ?? "";
        return n.IndexOf("VoidReaver", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("Nullifier", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("VoidJailer", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("VoidMegaCrab", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("VoidBarnacle", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("VoidInfestor", StringComparison.OrdinalIgnoreCase) >= 0;
    }
    static bool VoidFlag(object value) {
        if (value == null) return false; Enum e = value as Enum;
        // The flag is looked up by name, so an enum type without VoidDeath yields false rather
        // than throwing.
        if (e != null) { try { if (!Enum.IsDefined(e.GetType(), "VoidDeath")) return false; Enum flag = (Enum)Enum.Parse(e.GetType(), "VoidDeath"); return e.HasFlag(flag); } catch (ArgumentException) { return false; } }
        // Unwraps a nested damageType and recurses; the reference check stops a value returning
        // itself from looping forever.
        object nested = BehemothApi.Get(value, "damageType"); return !ReferenceEquals(nested, value) && nested != null && VoidFlag(nested);
    }
}
}
