/*
 * Skill definitions and the network messages that carry skill casts for the Behemoth. The two
 * SkillDef types gate casting on the body's deployment input, teleport map, shield emitter and
 * BehemothSkillRuntime.Ready, then choose the entity state that runs the skill. The teleport skill
 * asks the map to handle the press before it commits, and hands any stored destination to the new
 * state. The three messages pass between peers: requests run only on the server, while grants and
 * replies run only on clients. Each message is dropped unless its cast scope matches the current
 * one, and is then given to the owner's BehemothSkillRuntime.
 */
using System;
using EntityStates;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
namespace NormeRix.Behemoth.Runtime010 {
public sealed class BehemothCombatSkillDef : SkillDef {
 public BehemothCombatAction Action;
 /// <summary>
 /// Any Action value without a case here gets BehemothLiveEmptyState.
 /// </summary>
 protected override EntityState InstantiateNextState(GenericSkill slot) {
  switch (Action) {
   case BehemothCombatAction.Primary: return new BehemothHubLightningState();
   case BehemothCombatAction.Secondary: return new BehemothSupportPulseState();
   case BehemothCombatAction.Storm: return new BehemothShieldGenerationState();
   default: return new BehemothLiveEmptyState();
  }
 }
 /// <summary>
 /// Checks run in this order: a blocking deployment input refuses first, then the Secondary shield
 /// rule, and then the shared readiness, map and base SkillDef checks.
 /// </summary>
 public override bool CanExecute(GenericSkill slot) {
  BehemothDeploymentInput input=slot.characterBody?slot.characterBody.GetComponent<BehemothDeploymentInput>():null;
  if(input&&input.Blocking)return false;
  var map=slot.characterBody?slot.characterBody.GetComponent<BehemothTeleportMap>():null;
  var shield=slot.characterBody?slot.characterBody.GetComponent<BehemothShieldEmitter>():null;
  // Only Secondary needs a shield emitter whose shield is active; the other actions skip this
  // check.
  if(Action==BehemothCombatAction.Secondary&&(!shield||!shield.ShieldActive))return false;
  return BehemothSkillRuntime.Ready(slot.characterBody)&&(!map||!map.BlockCombat)&&base.CanExecute(slot);
 }
 public override void OnExecute(GenericSkill slot) {
  // Runs the same checks again at execute time, so a press that arrives after the conditions have
  // changed does nothing.
  if(CanExecute(slot))base.OnExecute(slot);
 }
}
public sealed class BehemothTeleportSkillDef : SkillDef {
 public override bool CanExecute(GenericSkill slot) {
  BehemothDeploymentInput input=slot.characterBody?slot.characterBody.GetComponent<BehemothDeploymentInput>():null;
  if(input&&input.Blocking)return false;
  var map=slot.characterBody?slot.characterBody.GetComponent<BehemothTeleportMap>():null;
  // Unlike the combat skill, a missing teleport map refuses the cast.
  return BehemothSkillRuntime.Ready(slot.characterBody)&&map&&map.CanUseUtility&&base.CanExecute(slot);
 }
 public override void OnExecute(GenericSkill slot) {
  var map=slot.characterBody?slot.characterBody.GetComponent<BehemothTeleportMap>():null;
  // HandleUtilityPress is last in the chain, so it is only called once every other check has
  // passed; if it returns false, nothing runs.
  if((slot.characterBody.GetComponent<BehemothDeploymentInput>()?.Blocking??false)||!map||!BehemothSkillRuntime.Ready(slot.characterBody)||!base.CanExecute(slot)||!map.HandleUtilityPress())return;
  // Committed is called only after the base execute, which has already built the state through
  // InstantiateNextState.
  base.OnExecute(slot);map.Committed();
 }
 protected override EntityState InstantiateNextState(GenericSkill slot) {
  var state=new BehemothLiveTeleportState();
  var map=slot.characterBody?slot.characterBody.GetComponent<BehemothTeleportMap>():null;
  // Takes the destination off the map, if there is one; without one, the state keeps
  // HasDestination false.
  if(map&&map.TryConsumeDestination(out Vector3 d)){state.HasDestination=true;state.Destination=d;}
  return state;
 }
}
public sealed class BehemothSkillRequest:INetMessage,ISerializableObject{
 internal uint Owner,Sequence;internal ulong Token;internal BehemothCastScope Scope;internal BehemothCastKind Kind;
 internal bool Cancel,HasDestination;internal Vector3 Aim,Destination;internal float Timing;
 /// <summary>
 /// Deserialize reads the fields in exactly this order, so the two methods must change together.
 /// </summary>
 public void Serialize(NetworkWriter w){w.Write(Owner);w.Write(Sequence);w.Write(Token);Scope.Write(w);w.Write((byte)Kind);
  w.Write(Cancel);w.Write(HasDestination);w.Write(Aim);w.Write(Destination);w.Write(Timing);}
 public void Deserialize(NetworkReader r){Owner=r.ReadUInt32();Sequence=r.ReadUInt32();Token=r.ReadUInt64();
  Scope=BehemothCastScope.Read(r);Kind=(BehemothCastKind)r.ReadByte();Cancel=r.ReadBoolean();HasDestination=r.ReadBoolean();
  Aim=r.ReadVector3();Destination=r.ReadVector3();Timing=r.ReadSingle();}
 /// <summary>
 /// Handled only on the server; the owner is found by network instance id, and the request is
 /// dropped if the object or its runtime is missing.
 /// </summary>
 public void OnReceived(){if(!NetworkServer.active||!Scope.Matches(BehemothCastScope.Current))return;GameObject go=NetworkServer.FindLocalObject(new NetworkInstanceId(Owner));var runtime=go?go.GetComponent<BehemothSkillRuntime>():null;if(runtime)runtime.Receive(this,false);}
}
public sealed class BehemothSkillGrant:INetMessage,ISerializableObject{
 internal uint Owner;internal ulong Token;internal BehemothCastScope Scope;
 public void Serialize(NetworkWriter w){w.Write(Owner);w.Write(Token);Scope.Write(w);}public void Deserialize(NetworkReader r){Owner=r.ReadUInt32();Token=r.ReadUInt64();Scope=BehemothCastScope.Read(r);}
 /// <summary>
 /// Handled only on clients, found through ClientScene instead of the server lookup.
 /// </summary>
 public void OnReceived(){if(NetworkServer.active||!Scope.Matches(BehemothCastScope.Current))return;GameObject go=ClientScene.FindLocalObject(new NetworkInstanceId(Owner));var runtime=go?go.GetComponent<BehemothSkillRuntime>():null;if(runtime)runtime.Grant(this);}
}
public sealed class BehemothSkillReply:INetMessage,ISerializableObject{
 internal uint Owner,Sequence;internal ulong Token;internal BehemothCastScope Scope;internal BehemothCastKind Kind;internal bool Accepted;internal string Note;internal BehemothPlacementCode Reason;internal Vector3 Position;
 /// <summary>
 /// Reason is sent as a single byte, and a null Note is sent as an empty string, so after a round
 /// trip Note is never null.
 /// </summary>
 public void Serialize(NetworkWriter w){w.Write(Owner);w.Write(Sequence);w.Write(Token);Scope.Write(w);w.Write((byte)Kind);w.Write(Accepted);w.Write((byte)Reason);w.Write(Position);w.Write(Note??"");}
 public void Deserialize(NetworkReader r){Owner=r.ReadUInt32();Sequence=r.ReadUInt32();Token=r.ReadUInt64();Scope=BehemothCastScope.Read(r);Kind=(BehemothCastKind)r.ReadByte();Accepted=r.ReadBoolean();Reason=(BehemothPlacementCode)r.ReadByte();Position=r.ReadVector3();Note=r.ReadString();}
 public void OnReceived(){if(NetworkServer.active||!Scope.Matches(BehemothCastScope.Current))return;GameObject go=ClientScene.FindLocalObject(new NetworkInstanceId(Owner));var runtime=go?go.GetComponent<BehemothSkillRuntime>():null;if(runtime)runtime.Reply(this);}
}
}
