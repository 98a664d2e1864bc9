/*
 * Finds the character body a HUD is showing by trying several sources in order. It first reads the
 * reflected targetBodyObject value, as a body, a GameObject or any Component carrying a body. It
 * then tries the HUD's target master's body, then the viewing local user's cached body.
 */
using RoR2;
using RoR2.UI;
using UnityEngine;

namespace NormeRix.Behemoth.Runtime010
{
    internal static class BehemothHudBody
    {
        internal static CharacterBody Resolve(HUD hud)
        {
            if (!hud) return null;
            object value = BehemothApi.Get(hud, "targetBodyObject");
            CharacterBody body = value as CharacterBody;
            if (body) return body;
            GameObject go = value as GameObject;
            if (go)
            {
                CharacterBody component = go.GetComponent<CharacterBody>();
                if (component) return component;
            }
            Component valueComponent = value as Component;
            if (valueComponent)
            {
                CharacterBody component = valueComponent.GetComponent<CharacterBody>();
                if (component) return component;
            }
            if (hud.targetMaster)
            {
                CharacterBody masterBody = hud.targetMaster.GetBody();
                if (masterBody) return masterBody;
            }
            if (hud.localUserViewer != null && hud.localUserViewer.cachedBody)
                return hud.localUserViewer.cachedBody;
            // The last fallback is the single local user's body; with zero or several local users
            // no one body can be chosen, so null is returned.
            return LocalUserManager.readOnlyLocalUsersList.Count == 1
                ? LocalUserManager.readOnlyLocalUsersList[0].cachedBody : null;
        }
    }
}
