/*
 * Strips AI components from a master object so nothing else drives it: skill drivers, the game's
 * AIOwnership type, names the piloting rules mark as parked, and every BaseAI.
 */
using System;
using RoR2.CharacterAI;
using UnityEngine;

namespace NormeRix.Behemoth.Runtime010;
internal static class BehemothNativeAI
{
    internal static void Remove(GameObject master)
    {
        foreach (Component component in master.GetComponents<Component>())
        {
            if (!component) continue;
            Type type = component.GetType();
            // Matching on name and the BaseAI assembly finds the game's AIOwnership type without a
            // compile-time reference to it.
            if (component is AISkillDriver || type.Name == "AIOwnership" && type.Assembly == typeof(BaseAI).Assembly
                || BehemothPilotingRules.RemoveParkedComponent(type.Name))
                UnityEngine.Object.DestroyImmediate(component);
        }
        foreach (BaseAI ai in master.GetComponents<BaseAI>()) { ai.enabled = false; UnityEngine.Object.DestroyImmediate(ai); }
    }
}
