/*
 * Silences a body's sound sources. It blanks each public, writable string field of the body's
 * SfxLocator through reflection, then disables behaviours whose type names mark them as footstep
 * or sound-event players. The two passes share no state.
 */
using System.Reflection;
using RoR2;
using UnityEngine;

namespace NormeRix.Behemoth.Runtime010
{
    internal static class BehemothAllyDonor
    {
        internal static void CleanSounds(GameObject body)
        {
            var locator = body.GetComponent<SfxLocator>();
            if (locator)
                foreach (var field in typeof(SfxLocator).GetFields(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public))
                    if (field.FieldType == typeof(string) && !field.IsInitOnly) field.SetValue(locator, "");
            // Passing true includes inactive children, so components on currently disabled objects
            // are switched off as well.
            foreach (var behaviour in body.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (!behaviour) continue;
                var name = behaviour.GetType().Name;
                if (name.IndexOf("Footstep", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name == "AkEvent" ||
                    name == "AkAmbient" ||
                    name == "PlaySoundOnEvent" ||
                    name == "PlaySoundOnEnable")
                    behaviour.enabled = false;
            }
        }
    }
}
