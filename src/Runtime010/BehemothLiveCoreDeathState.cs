/*
 * Entity state that holds a Behemoth body in place during its core death. On entering, the server
 * starts the death countdown. The state then disables the body's driver, teleport map, motor and
 * kinematic motor, remembering their prior enabled flags, and puts the rig into an 8 second
 * shutdown. Input is wiped every fixed step. Everything is restored only if the body is alive
 * again when the state exits.
 */
using System; using EntityStates; using KinematicCharacterController; using RoR2; using UnityEngine; using UnityEngine.Networking;
namespace NormeRix.Behemoth.Runtime010 {
 /// <summary>
 /// Freeze returns the previous enabled value so Restore can put back exactly that. A missing
 /// component counts as disabled.
 /// </summary>
 public sealed class BehemothLiveCoreDeathState:BaseSkillState{Behaviour driver,map,motor,kcc,rig;bool driverWas,mapWas,motorWas,kccWas,rigWas;static bool Freeze(Behaviour component){if(!component)return false;bool value=component.enabled;component.enabled=false;return value;}static void Restore(Behaviour component,bool value){if(component)component.enabled=value;}
  public override void OnEnter(){base.OnEnter();if(!characterBody)return;
   // If the countdown cannot start, the authority falls back to the standard death state. The rig
   // is not frozen, only its enabled flag is recorded, so it can animate the shutdown. Velocity
   // and root motion are zeroed so the body does not keep drifting.
   try{if(NetworkServer.active)BehemothCoreManager.BeginDeath(characterBody);}catch(Exception exception){BehemothPlugin.Log.LogError("Behemoth death countdown failed to start: "+exception);if(isAuthority)outer.SetNextState(new EntityStates.GenericCharacterDeath());return;}driver=characterBody.GetComponent<BehemothBodyDriver>();map=characterBody.GetComponent<BehemothTeleportMap>();motor=characterBody.characterMotor;kcc=characterBody.characterMotor?characterBody.characterMotor.Motor:null;var concreteDriver=driver as BehemothBodyDriver;rig=concreteDriver&&concreteDriver.Rig?concreteDriver.Rig:null;driverWas=Freeze(driver);mapWas=Freeze(map);motorWas=Freeze(motor);kccWas=Freeze(kcc);rigWas=rig?rig.enabled:false;if(concreteDriver&&concreteDriver.Rig)concreteDriver.Rig.BeginShutdown(8f);if(characterBody.characterMotor){characterBody.characterMotor.velocity=Vector3.zero;characterBody.characterMotor.rootMotion=Vector3.zero;}ClearInput();}
  void ClearInput(){if(!characterBody||!characterBody.inputBank)return;var input=characterBody.inputBank;input.moveVector=Vector3.zero;input.skill1.PushState(false);input.skill2.PushState(false);input.skill3.PushState(false);input.skill4.PushState(false);input.jump.PushState(false);input.sprint.PushState(false);input.interact.PushState(false);}
  public override void FixedUpdate(){base.FixedUpdate();ClearInput();}
  /// <summary>
  /// Restoring only for a living body avoids reactivating movement on a corpse. ResumeSpin undoes
  /// the shutdown begun in OnEnter.
  /// </summary>
  public override void OnExit(){if(characterBody&&characterBody.healthComponent&&characterBody.healthComponent.alive){Restore(driver,driverWas);Restore(map,mapWas);Restore(motor,motorWas);Restore(kcc,kccWas);Restore(rig,rigWas);var concreteDriver=driver as BehemothBodyDriver;if(concreteDriver&&concreteDriver.Rig)concreteDriver.Rig.ResumeSpin();}base.OnExit();}
  /// <summary>
  /// Only death-priority transitions can interrupt this state.
  /// </summary>
  public override InterruptPriority GetMinimumInterruptPriority(){return InterruptPriority.Death;}
}
}
