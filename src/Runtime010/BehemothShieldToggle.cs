/*
 * Lets the local player toggle the dome shield with a configured key and shows the shield's state
 * in an on-screen bar. Both OnGUI and Update stop early for bodies without authority, when no run
 * exists, when the cursor is visible, or while teleport-map combat blocking is active.
 */
using HG;
using RoR2;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace NormeRix.Behemoth.Runtime010 {
    public sealed class BehemothShieldToggle:MonoBehaviour {
        CharacterBody body;
        void Awake() {body=GetComponent<CharacterBody>();}
        void OnGUI() {
            if(!body||!body.hasEffectiveAuthority||!Run.instance||Cursor.visible)return;
            var restriction=GetComponent<BehemothTeleportMap>();if(restriction&&restriction.BlockCombat)return;
            var shield=GetComponent<BehemothShieldEmitter>();if(!shield)return;
            // Buff stack counts are divided by 100 and shown as percentages, so 1250 stacks reads
            // as 12.5%.
            GUI.Box(new Rect(Screen.width*.5f-230,Screen.height-138,460,26),BehemothSupportSettings.ShieldToggleKey.Value+" — DOME "+(shield.ShieldActive?"ACTIVE  |  -"+(body.GetBuffCount(BehemothSupport.SpeedPenaltyBuff)/100f).ToString("0.#")+"% MOVE / +"+(body.GetBuffCount(BehemothSupport.CooldownPenaltyBuff)/100f).ToString("0.#")+"% COOLDOWNS":"OFFLINE"));
        }
        void Update() {
            // Only a live, player-controlled body with authority, whose skill runtime is ready,
            // reacts to the key press.
            if(!body||!body.healthComponent||!body.healthComponent.alive||!body.hasEffectiveAuthority||!body.isPlayerControlled||!BehemothSupportSettings.ShieldToggleKey.Value.IsDown()||!BehemothSkillRuntime.Ready(body))return;
            var input=GetComponent<BehemothDeploymentInput>();if(input&&input.Blocking)return;var restriction=GetComponent<BehemothTeleportMap>();if(restriction&&restriction.BlockCombat)return;
            if(!Run.instance||Time.timeScale<=0f||Cursor.visible)return;
            // The key is ignored while this body's local user has a cursor-opening menu or while a
            // text field has focus, so typing does not toggle the shield.
            foreach(var u in LocalUserManager.readOnlyLocalUsersList)if(u.cachedBody==body&&u.eventSystem&&u.eventSystem.cursorOpenerCount>0)return;
            var es=EventSystem.current;var selected=es?es.currentSelectedGameObject:null;if(selected&&(selected.GetComponent<InputField>()||selected.GetComponent<TMPro.TMP_InputField>()))return;
            BehemothSkillRuntime.Begin(body,BehemothCastKind.ToggleShield,0f,Vector3.forward,false,default(Vector3));
        }
    }
}
