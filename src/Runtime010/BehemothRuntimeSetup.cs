/*
 * Keeps a spawned Behemoth body's skills and cached references in working order. On Start it binds
 * the four runtime skill definitions to the primary, secondary, utility and special slots and to
 * the BehemothWeapon state machine. It then fills body fields such as the hurt box group and core
 * transform from the model. Update, at most once per unscaled second, repeats the skill repair if
 * any slot or definition is missing or differs. It also ties HUDs for the local user controlling
 * this body to its master, logging the first binding once.
 */
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace NormeRix.Behemoth.Runtime010
{
    [DefaultExecutionOrder(-500)]
    public sealed class BehemothRuntimeSetup : MonoBehaviour
    {
        private CharacterBody body;
        private float nextCheck;
        private bool hudReported;
        private void Start()
        {
            body = GetComponent<CharacterBody>();
            RepairSkills();
            RepairBodyCaches();
            BehemothPlugin.Log.LogInfo("Behemoth spawned: authority=" + body.hasEffectiveAuthority
                + ", player=" + body.isPlayerControlled + ", master=" + (body.master ? body.master.name : "not linked yet"));
        }

        private void RepairBodyCaches()
        {
            ModelLocator locator = GetComponent<ModelLocator>();
            SkillLocator skills = GetComponent<SkillLocator>();
            // Without a model transform nothing is set, not even the skill locator.
            if (!locator || !locator.modelTransform) return;
            HurtBoxGroup group = locator.modelTransform.GetComponent<HurtBoxGroup>();
            if (group)
            {
                BehemothApi.TrySet(body, "hurtBoxGroup", group);
                BehemothApi.TrySet(body, "mainHurtBox", group.mainHurtBox);
            }
            BehemothApi.TrySet(body, "skillLocator", skills);
            Transform core = BehemothVisualRig.Find(locator.modelTransform, "BodyCenter");
            if (core) BehemothApi.TrySet(body, "coreTransform", core);
        }

        private void RepairSkills()
        {
            SkillLocator locator = GetComponent<SkillLocator>();
            SkillDef[] defs = BehemothContent.RuntimeSkills;
            // The definitions are indexed 0 to 3 as primary, secondary, utility and special, so
            // any other count aborts the repair.
            if (!locator || defs == null || defs.Length != 4)
            {
                BehemothPlugin.Log.LogError("Behemoth skill catalog is unavailable at spawn.");
                return;
            }
            GenericSkill[] slots = { locator.primary, locator.secondary, locator.utility, locator.special };
            EntityStateMachine machine = null;
            // If several machines share the name, the last one found is used.
            foreach (EntityStateMachine value in GetComponents<EntityStateMachine>())
                if (value.customName == "BehemothWeapon") machine = value;
            if (!machine)
            {
                BehemothPlugin.Log.LogError("Behemoth Weapon state machine is unavailable.");
                return;
            }
            for (int i = 0; i < 4; i++)
            {
                GenericSkill slot = slots[i];
                if (!slot) { BehemothPlugin.Log.LogError("Missing Behemoth skill slot " + i); continue; }
                BehemothApi.TrySet(slot, "characterBody", body);
                // A slot is re-based when its base skill differs or when it currently resolves to
                // no skill definition.
                bool replaced = slot.baseSkill != defs[i] || !slot.skillDef;
                if (replaced) slot.SetBaseSkill(defs[i]);
                // If setting the base skill still leaves no active definition, a contextual
                // override owned by this component supplies it.
                if (!slot.skillDef) slot.SetSkillOverride(this, defs[i], GenericSkill.SkillOverridePriority.Contextual);
                BehemothApi.TrySet(slot, "stateMachine", machine);
                // Only a freshly replaced slot with a positive maximum and empty stock gets one
                // charge, so the skill can be used right away.
                if (replaced && slot.maxStock > 0 && slot.stock == 0)
                    slot.AddOneStock();
                BehemothPlugin.Log.LogInfo("Behemoth slot " + i + ": " + (slot.skillDef ? slot.skillDef.skillName : "NULL")
                    + ", stock=" + slot.stock + ", machine=" + (slot.stateMachine ? slot.stateMachine.customName : "NULL"));
            }
        }

        private void Update()
        {
            if (!body || Time.unscaledTime < nextCheck)
                return;
            // Checks run once per second of unscaled time, so they continue even when the game's
            // time scale is zero.
            nextCheck = Time.unscaledTime + 1f;
            SkillLocator locator = body.GetComponent<SkillLocator>();
            if (locator
                && (!locator.primary || !locator.secondary || !locator.utility || !locator.special
                    || !locator.primary.skillDef || !locator.secondary.skillDef || !locator.utility.skillDef || !locator.special.skillDef
                    || (BehemothContent.RuntimeSkills != null
                        && (locator.primary.baseSkill != BehemothContent.RuntimeSkills[0] || locator.secondary.baseSkill != BehemothContent.RuntimeSkills[1]
                            || locator.utility.baseSkill != BehemothContent.RuntimeSkills[2] || locator.special.baseSkill != BehemothContent.RuntimeSkills[3]))))
                RepairSkills();
            foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList)
                if (user.cachedBody == body)
                {
                    bool bound = false;
                    foreach (RoR2.UI.HUD hud in Object.FindObjectsOfType<RoR2.UI.HUD>())
                        if (hud.localUserViewer == null || hud.localUserViewer == user)
                        {
                            bound = true;
                            if (!hud.targetMaster && body.master) BehemothApi.TrySet(hud, "targetMaster", body.master);
                            // The HUD enable console value is forced on and a diagnostic is logged
                            // on every pass until the first pass that binds a HUD.
                            if (!hudReported)
                            {
                                object cv = BehemothApi.GetStatic(typeof(RoR2.UI.HUD), "cvHudEnable");
                                if (cv != null) BehemothApi.TrySet(cv, "value", true);
                                BehemothPlugin.Log.LogInfo("Behemoth HUD bound: master=" + (hud.targetMaster ? hud.targetMaster.name : "NULL")
                                    + ", body=" + (BehemothHudBody.Resolve(hud) ? "resolved" : "NULL")
                                    + ", native container=" + ((BehemothApi.Get(hud, "mainContainer") as GameObject)?.activeSelf.ToString() ?? "unavailable"));
                            }
                        }
                    if (bound) hudReported = true;
                }
        }
    }
}
