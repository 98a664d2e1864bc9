/*
 * Lets the locally controlled body toggle its shield dome with a configured key. OnGUI shows the
 * key and the dome state, including the move and cooldown penalties read from buff stacks. Update
 * sends a ShieldToggle cast through BehemothSkillRuntime, but only when every input guard passes.
 */
using NormeRix.Behemoth;
using R2API.Networking.Interfaces;
using R2API.Networking;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace NormeRix.Behemoth.Runtime010
{
    public sealed class BehemothShieldToggle : MonoBehaviour
    {
        private CharacterBody body;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        private void OnGUI()
        {
            if (!body || !body.hasEffectiveAuthority || !RoR2.Run.instance || Cursor.visible) return;
            var map = GetComponent<BehemothTeleportMap>(); if (map && map.BlockCombat) return;
            var emitter = GetComponent<BehemothShieldEmitter>(); if (!emitter) return;
            // Buff stacks are shown as hundredths of a percent: 2500 stacks display as "25%".
            GUI.Box(new Rect(Screen.width * .5f - 230, Screen.height - 138, 460, 26), BehemothSupportSettings.ShieldToggleKey.Value + " — DOME " + (emitter.ShieldActive ? "ACTIVE  |  -" + (body.GetBuffCount(BehemothSupport.SpeedPenaltyBuff) / 100f).ToString("0.#") + "% MOVE / +" + (body.GetBuffCount(BehemothSupport.CooldownPenaltyBuff) / 100f).ToString("0.#") + "% COOLDOWNS" : "OFFLINE"));
        }

        private void Update()
        {
            // A press counts only for a living, player-controlled body with authority whose skill
            // runtime reports ready.
            if (!body || !body.healthComponent || !body.healthComponent.alive || !body.hasEffectiveAuthority || !body.isPlayerControlled || !BehemothSupportSettings.ShieldToggleKey.Value.IsDown() || !BehemothSkillRuntime.Ready(body)) return;
            var deployment = GetComponent<BehemothDeploymentInput>(); if (deployment && deployment.Blocking) return;
            var map = GetComponent<BehemothTeleportMap>(); if (map && map.BlockCombat) return;
            if (!RoR2.Run.instance || Time.timeScale <= 0 || Cursor.visible) return;
            // A local user's open cursor-using UI for this body also blocks the toggle.
            foreach (var user in LocalUserManager.readOnlyLocalUsersList) if (user.cachedBody == body && user.eventSystem && user.eventSystem.cursorOpenerCount > 0) return;
            var current = UnityEngine.EventSystems.EventSystem.current; var selected = current ? current.currentSelectedGameObject : null;
            // Key presses made while typing in a text field are ignored.
            if (selected && (selected.GetComponent<InputField>() || selected.GetComponent<TMP_InputField>())) return;
            BehemothSkillRuntime.Begin(body, BehemothCastKind.ShieldToggle, 0, Vector3.forward, false, default);
        }
    }
}
