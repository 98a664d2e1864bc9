/*
 * Registers piloting content in the content pack: a skill that refuses every activation, its
 * language strings, the citizen content, and a parked body with its master. The parked body is a
 * clone of the player prefab with several runtime components removed and a BehemothParkedTank
 * added. The master is a cleaned clone of an ally master template that spawns the parked body.
 * Build fills the static ParkedMaster and BlockSkill fields, so both stay null until it runs.
 */
using System;
using System.Collections.Generic;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
namespace NormeRix.Behemoth.Runtime010{
/// <summary>
/// Because CanExecute always returns false, a slot holding this skill never activates, whatever its
/// stock.
/// </summary>
public sealed class BehemothPilotBlockedSkillDef : SkillDef{public override bool CanExecute(GenericSkill slot){return false;}}
internal static class BehemothPilotingContent{
 internal static GameObject ParkedMaster;internal static SkillDef BlockSkill;
 internal static void CleanMaster(GameObject master){BehemothNativeAI.Remove(master);}
 /// <summary>
 /// The stock and recharge fields are filled in, but CanExecute still rejects every activation. The
 /// activation state is an empty state on the Body machine.
 /// </summary>
 internal static void Build(RoR2.ContentManagement.ContentPack pack,GameObject player){BlockSkill=ScriptableObject.CreateInstance<BehemothPilotBlockedSkillDef>();BlockSkill.name=BlockSkill.skillName="BehemothPilotSeated";BlockSkill.skillNameToken="BEHEMOTH_PILOT_SKILL";BlockSkill.skillDescriptionToken="BEHEMOTH_PILOT_SKILL_DESC";BlockSkill.activationState=new SerializableEntityStateType(typeof(BehemothLiveEmptyState));BlockSkill.activationStateMachineName="Body";BlockSkill.icon=BehemothAssets.SingleIcon;BlockSkill.baseMaxStock=1;BlockSkill.requiredStock=1;BlockSkill.rechargeStock=1;BlockSkill.baseRechargeInterval=1f;BlockSkill.stockToConsume=0;pack.skillDefs.Add(new SkillDef[]{BlockSkill});
 LanguageAPI.Add("BEHEMOTH_PILOT_SKILL","Vehicle controls");LanguageAPI.Add("BEHEMOTH_PILOT_SKILL_DESC","Use the vehicle controls shown at the bottom right. P exits. Your character and inventory remain intact.");LanguageAPI.Add("BEHEMOTH_CITIZEN_NAME","Red Citizen");LanguageAPI.Add("BEHEMOTH_VEHICLE_DRIVER_NAME","Vehicle Driver");
 BehemothCitizenContent.Build(pack,player);
 // DestroyImmediate removes the listed components from the clone at once, before it is registered
 // as a body prefab.
 GameObject parked=PrefabAPI.InstantiateClone(player,"BehemothParkedBody");foreach(Behaviour b in parked.GetComponents<Behaviour>())if(b is BehemothRuntimeSetup||b is BehemothSkillRuntime||b is BehemothTeleportMap||b is BehemothShieldToggle||b is BehemothDeploymentInput||b is BehemothInteractionReach)UnityEngine.Object.DestroyImmediate(b);parked.AddComponent<BehemothParkedTank>();
 // The legacy resource path is tried first, then the addressable key, waiting for the load to
 // finish. If neither yields a prefab, Build throws and the parked body and master are not
 // registered. With destroyOnBodyDeath set, the master goes away when the parked body dies.
 GameObject masterTemplate=LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/BeetleGuardAllyMaster");if(!masterTemplate)masterTemplate=Addressables.LoadAssetAsync<GameObject>("RoR2/Base/BeetleGuard/BeetleGuardAllyMaster.prefab").WaitForCompletion();if(!masterTemplate)throw new InvalidOperationException("Parked tank master foundation unavailable");ParkedMaster=PrefabAPI.InstantiateClone(masterTemplate,"BehemothParkedMaster");CleanMaster(ParkedMaster);ParkedMaster.GetComponent<CharacterMaster>().bodyPrefab=parked;ParkedMaster.GetComponent<CharacterMaster>().destroyOnBodyDeath=true;pack.bodyPrefabs.Add(new GameObject[]{parked});pack.masterPrefabs.Add(new GameObject[]{ParkedMaster});} }
}
