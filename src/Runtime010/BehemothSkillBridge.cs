/*
 * Entity states that drive the Behemoth skill slots. On the authoritative instance, each state
 * hands one cast kind and the current aim direction to BehemothSkillRuntime.Begin with a timing of
 * 0. It then returns to the main state after a short fixed or attack-speed-scaled delay. The
 * teleport state also carries an optional destination that travels with the state over the
 * network.
 */
using EntityStates;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Skills;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
namespace NormeRix.Behemoth.Runtime010 {
 public sealed class BehemothHubLightningState : BaseSkillState {
  float duration;
  /// <summary>
  /// The lock time shrinks with attack speed and has a floor of 0.1 on the divisor: attack speed 2
  /// gives .35/2 = 0.175 s, while attack speed 0.05 is clamped to give .35/.1 = 3.5 s.
  /// </summary>
  public override void OnEnter() { base.OnEnter(); duration=.35f/Mathf.Max(.1f,attackSpeedStat); if(isAuthority)BehemothSkillRuntime.Begin(characterBody,BehemothCastKind.Primary,0,GetAimRay().direction); }
  public override void FixedUpdate() { base.FixedUpdate(); if(isAuthority&&fixedAge>=duration)outer.SetNextStateToMain(); }
  public override InterruptPriority GetMinimumInterruptPriority()=>InterruptPriority.Skill;
 }
 public sealed class BehemothSupportPulseState : BaseSkillState {
  public override void OnEnter() { base.OnEnter(); if(isAuthority)BehemothSkillRuntime.Begin(characterBody,BehemothCastKind.Secondary,0,GetAimRay().direction); }
  public override void FixedUpdate() { base.FixedUpdate(); if(isAuthority&&fixedAge>=.25f)outer.SetNextStateToMain(); }
  public override InterruptPriority GetMinimumInterruptPriority()=>InterruptPriority.Skill;
 }
 public sealed class BehemothLiveTeleportState : BaseSkillState {
  /// <summary>
  /// Set these before the state enters, because OnEnter passes them straight to Begin; without a
  /// destination the server rejects the teleport.
  /// </summary>
  internal bool HasDestination; internal Vector3 Destination;
  public override void OnEnter() { base.OnEnter(); if(isAuthority)BehemothSkillRuntime.Begin(characterBody,BehemothCastKind.Teleport,0,GetAimRay().direction,HasDestination,Destination); }
  /// <summary>
  /// The write order must mirror OnDeserialize exactly (bool, then vector), or the destination
  /// reads back corrupted on the other side.
  /// </summary>
  public override void OnSerialize(NetworkWriter w){ base.OnSerialize(w); w.Write(HasDestination); w.Write(Destination); }
  public override void OnDeserialize(NetworkReader r){ base.OnDeserialize(r); HasDestination=r.ReadBoolean(); Destination=r.ReadVector3(); }
  public override void FixedUpdate() { base.FixedUpdate(); if(isAuthority&&fixedAge>=.04f)outer.SetNextStateToMain(); }
  /// <summary>
  /// PrioritySkill is above Skill, so the plain Skill-priority casts here cannot cut the teleport
  /// or storm states short.
  /// </summary>
  public override InterruptPriority GetMinimumInterruptPriority()=>InterruptPriority.PrioritySkill;
 }
 public sealed class BehemothLiveEmptyState : BaseSkillState {
  /// <summary>
  /// Has no cast of its own and hands control back to the main state on the first frame.
  /// </summary>
  public override void OnEnter() { base.OnEnter(); if(isAuthority)outer.SetNextStateToMain(); }
 }
 public sealed class BehemothShieldGenerationState : BaseSkillState {
  public override void OnEnter() { base.OnEnter(); if(isAuthority)BehemothSkillRuntime.Begin(characterBody,BehemothCastKind.Storm,0,GetAimRay().direction); }
  public override void FixedUpdate() { base.FixedUpdate(); if(isAuthority&&fixedAge>=.4f)outer.SetNextStateToMain(); }
  public override InterruptPriority GetMinimumInterruptPriority()=>InterruptPriority.PrioritySkill;
 }
}
