/*
 * Drives a character body as a tank, running after scripts with a lower execution order. Start
 * reparents the model under the hull, binds the visual rig, builds the grounding helper and wraps
 * the kinematic motor's character controller in a collision filter. That filter is given
 * BeforeMotor, DriveMotor and AfterMotor, which update support, set the driven velocity and limit
 * surface velocity. FixedUpdate reinstalls the filter and updates support itself when the filter
 * cannot do it. LateUpdate advances the heading, makes grounding follow it, aims the rig and sets
 * the engine loop gains. OnDisable releases sounds and restores the original controller.
 */
using RoR2;
using UnityEngine;

namespace NormeRix.Behemoth.Runtime010 {
[DefaultExecutionOrder(1000)]
public sealed class BehemothBodyDriver : MonoBehaviour {
  internal CharacterBody Body;
  internal BehemothVisualRig Rig;
  /// <summary>
  /// While true, FixedUpdate zeroes input and motor velocity, DriveMotor drives at speed 0 and
  /// LateUpdate stops steering the heading; OnDisable clears it.
  /// </summary>
  internal bool TeleportLocked;
  private Transform hull;
  private BehemothAudioVoice engine, churn, drive, yawSound;
  /// <summary>
  /// warmup counts seconds alive for the engine gains, the last yaws are last frame's values for
  /// the yaw rate, heading is the target hull yaw, and nextSoundCheck is in unscaled time.
  /// </summary>
  private float warmup, lastHullYaw, lastTurretYaw, heading, nextSoundCheck;
  private BehemothGrounding grounding;
  private BehemothMotorCollisionFilter collisionFilter;
  /// <summary>
  /// Does nothing before Start has created the grounding helper.
  /// </summary>
  internal void ResetGrounding() { if (grounding != null) grounding.Reset(); }
  /// <summary>
  /// True only while the motor's current controller is this driver's own filter instance, so
  /// anything that later replaces the controller turns this false.
  /// </summary>
  internal bool OwnDeckFilterReady {
    get {
      object current = Body && Body.characterMotor && Body.characterMotor.Motor != null
        ? BehemothApi.Get(Body.characterMotor.Motor, "CharacterController")
        : null;
      return Body && Body.characterMotor && Body.characterMotor.Motor != null && collisionFilter != null &&
             ReferenceEquals(current, collisionFilter);
    }
  }
  /// <summary>
  /// Safe to call repeatedly: it returns once the filter is in place. If TrySet fails the filter is
  /// dropped, so the next FixedUpdate tries again.
  /// </summary>
  private void InstallCollisionFilter() {
    if (OwnDeckFilterReady || !Body || !Body.characterMotor || Body.characterMotor.Motor == null) return;
    var motor = Body.characterMotor.Motor;
    var original = BehemothApi.Get(motor, "CharacterController")
      as KinematicCharacterController.ICharacterController;
    if (original == null) return;
    // The predicate matches a missing collider, or one that OwnCollider reports as belonging to
    // this body.
    collisionFilter = new BehemothMotorCollisionFilter(original,
      collider => !collider || (Body && BehemothTeleportPlacement.OwnCollider(collider, Body)),
      BeforeMotor, DriveMotor, AfterMotor);
    if (!BehemothApi.TrySet(motor, "CharacterController", collisionFilter)) collisionFilter = null;
  }
  private void BeforeMotor(float dt) { if (grounding != null) grounding.UpdateSupport(heading, dt); }
  /// <summary>
  /// Speed is the motor's walkSpeed when that reads as a finite float, otherwise Body.moveSpeed.
  /// Input keeps its length, capped at 1, but takes the motor's moveDirection: input of length 0.6
  /// gives a 0.6-long vector along moveDirection.
  /// </summary>
  private void DriveMotor(ref Vector3 velocity, float dt) {
    if (grounding == null || !Body || !Body.healthComponent || !Body.healthComponent.alive) return;
    float speed = Body.moveSpeed;
    object walk = BehemothApi.Get(Body.characterMotor, "walkSpeed");
    if (walk is float) { var value = (float)walk; if (BehemothRules.Finite(value)) speed = value; }
    Vector3 move = TeleportLocked || !Body.inputBank ? Vector3.zero : Body.inputBank.moveVector;
    // A squared threshold of .001 ignores input shorter than about 0.03.
    if (move.sqrMagnitude > .001f) {
      object direction = BehemothApi.Get(Body.characterMotor, "moveDirection");
      if (direction is Vector3) { var d = (Vector3)direction; move = d.normalized * Mathf.Min(1, move.magnitude); }
    }
    // Step gets a turn rate and dt of 0, so only its throttle is used; movement goes along the
    // current heading, which LateUpdate turns.
    if (BehemothConfig.TankSteering.Value) move = BehemothTankSteering.Forward(heading) * BehemothTankSteering.Step(heading, move, 0, 0, true).Throttle;
    grounding.Drive(ref velocity, move, TeleportLocked ? 0 : speed, dt);
    // Mirrors the driven velocity into the character motor and clears pending root motion.
    Body.characterMotor.velocity = velocity;
    Body.characterMotor.rootMotion = Vector3.zero;
  }
  /// <summary>
  /// Runs only while grounding reports support. Prefers the motor's BaseVelocity, falls back to
  /// characterMotor.velocity, and writes the limited result to both.
  /// </summary>
  private void AfterMotor(float dt) {
    if (grounding == null || !grounding.HasSupport || !Body || !Body.characterMotor ||
        !Body.healthComponent || !Body.healthComponent.alive) return;
    var motor = Body.characterMotor;
    object remembered = BehemothApi.Get(motor.Motor, "BaseVelocity");
    Vector3 velocity = remembered is Vector3 ? (Vector3)remembered : motor.velocity;
    velocity = grounding.LimitSurfaceVelocity(velocity);
    BehemothApi.TrySet(motor.Motor, "BaseVelocity", velocity);
    motor.velocity = velocity;
  }
  private void Start() {
    Body=GetComponent<CharacterBody>(); var model=GetComponent<ModelLocator>(); hull=model.modelBaseTransform;
    // Turning off the locator's own model updates leaves the hull transform to the grounding
    // helper.
    BehemothApi.TrySet(model,"autoUpdateModelTransform",false); BehemothApi.TrySet(model,"normalizeToFloor",false);
    if (model.modelTransform.parent != hull) model.modelTransform.SetParent(hull,false);
    Rig=GetComponent<ModelLocator>().modelTransform.GetComponentInChildren<BehemothVisualRig>();
    if(Rig){ Rig.Bind(); Rig.yawDegreesPerSecond=BehemothSupportSettings.HubSpin.Value; Rig.pitchDegreesPerSecond=0; }
    BehemothApi.ConfigureCapsule(Body); BehemothApi.RefreshCameraZoom();
    // The heading starts at the hull's current yaw, and the grounding helper needs the hull found
    // above.
    heading=hull.eulerAngles.y; grounding=new BehemothGrounding(Body,hull);
    InstallCollisionFilter();
    BehemothPlugin.Log.LogInfo("Behemoth motor own-deck query filter: "+OwnDeckFilterReady+"; ground controller initialized");
    // Server-only lift out of terrain. With Height 4, bodyCenter is 2; at y 10 the feet are at 8.
    // Terrain at 8.5 is more than 0.1 above them, so the body moves to 10.65, putting the feet
    // 0.15 above the ground.
    if (UnityEngine.Networking.NetworkServer.active && !GetComponent<BehemothParkedTank>()) {
      float bodyCenter = BehemothConfig.Height * .5f;
      RaycastHit terrain;
      if (BehemothTeleportPlacement.Ground(Body,transform.position+Vector3.up*bodyCenter,BehemothConfig.Height*2,out terrain)) {
        if (terrain.point.y > transform.position.y-bodyCenter+.1f)
          BehemothApi.Teleport(Body,new Vector3(transform.position.x,terrain.point.y+bodyCenter+.15f,transform.position.z));
      }
    }
    // Audio starts only when a graphics device exists. Churn, drive and yaw loops are muted at
    // once; LateUpdate sets their real gains.
    if(UnityEngine.SystemInfo.graphicsDeviceType!=UnityEngine.Rendering.GraphicsDeviceType.Null){engine=BehemothAudio.Play("EngineIdle",Body.corePosition,true,transform,1,false,1,0);churn=BehemothAudio.Play("EngineChurn",Body.corePosition,true,transform,1,false,0,0);drive=BehemothAudio.Play("EngineDrive",Body.corePosition,true,transform,1,false,0,0);yawSound=BehemothAudio.Play("TankYaw",Body.corePosition,true,transform,.7f,false,0,0);if(churn)churn.SetAudibility(0);if(drive)drive.SetAudibility(0);if(yawSound)yawSound.SetAudibility(0);}
    // Baselines so the first LateUpdate does not read the starting yaw as a sudden turn.
    lastHullYaw=hull.eulerAngles.y;
    lastTurretYaw=Rig && Rig.turretYaw ? Rig.turretYaw.localEulerAngles.y : 0;
  }
  private void FixedUpdate() {
    // A dead or missing body releases every loop on each fixed step and does nothing more.
    if(!Body||!Body.healthComponent||!Body.healthComponent.alive){StopSounds();return;}
    InstallCollisionFilter();
    // Support is updated here when the body is parked, not locally controlled, or lacks the
    // filter; otherwise BeforeMotor does it.
    if (grounding != null &&
        (GetComponent<BehemothParkedTank>() || !Body.hasEffectiveAuthority || !OwnDeckFilterReady))
      grounding.UpdateSupport(heading, Time.fixedDeltaTime);
    if(!TeleportLocked)return;
    if(Body.inputBank)Body.inputBank.moveVector=Vector3.zero;
    if(Body.characterMotor)Body.characterMotor.velocity=Vector3.zero;
  }
  private void LateUpdate() {
    if(!Body||!Body.inputBank||!hull||!Rig || grounding==null)return;
    Vector3 move=Vector3.ProjectOnPlane(Body.inputBank.moveVector,Vector3.up);
    if(Body.healthComponent&&Body.healthComponent.alive){
      Vector3 velocity=Body.characterMotor?Vector3.ProjectOnPlane(Body.characterMotor.velocity,Vector3.up):Vector3.zero;
      warmup+=Time.deltaTime; float engine,churn,drive;
      // Gains take the warmup fraction and the flat speed as a 0–1 fraction of MoveSpeed. The
      // divisor is at least 1, so a zero setting does not divide by zero.
      BehemothRules.EngineGains(warmup/BehemothFeatures.Data.engineWarmup,Mathf.Clamp01(velocity.magnitude/Mathf.Max(1,BehemothConfig.MoveSpeed.Value)),out engine,out churn,out drive);
      if(this.engine)this.engine.SetAudibility(engine);if(this.churn)this.churn.SetAudibility(churn);if(this.drive)this.drive.SetAudibility(drive);
    }
    if (BehemothConfig.TankSteering.Value) {
      // Tank mode turns the heading from input at TankTurnRate. Without authority, the heading is
      // then re-derived from the observed motor velocity.
      if (!TeleportLocked) heading = BehemothTankSteering.Step(heading, move, BehemothConfig.TankTurnRate.Value, Time.deltaTime, true).Yaw;
      if (!Body.hasEffectiveAuthority && Body.characterMotor)
        heading = BehemothTankSteering.Observe(heading, Body.characterMotor.velocity, Time.deltaTime);
    } else if (!TeleportLocked && move.sqrMagnitude > .01f)
      heading = Mathf.MoveTowardsAngle(heading, Mathf.Atan2(move.x, move.z)*Mathf.Rad2Deg, BehemothConfig.TankTurnRate.Value * Time.deltaTime);
    grounding.Follow(heading,Time.deltaTime); HideDonorRenderers();
    // Lost loops are checked for once per unscaled second, not every frame.
    if(Time.unscaledTime>=nextSoundCheck){nextSoundCheck=Time.unscaledTime+1;EnsureLoops();}
    Rig.yawDegreesPerSecond=BehemothSupportSettings.HubSpin.Value; Rig.AimWorld(Body.inputBank.aimDirection);
    float turretYaw=Rig.turretYaw?Rig.turretYaw.localEulerAngles.y:0;
    // Sums hull and turret yaw change per second. DeltaAngle wraps, so 359° to 1° counts as 2°,
    // and the 0.001 floor guards a zero frame time.
    float yawRate=(Mathf.Abs(Mathf.DeltaAngle(lastHullYaw,hull.eulerAngles.y))+Mathf.Abs(Mathf.DeltaAngle(lastTurretYaw,turretYaw)))/Mathf.Max(.001f,Time.deltaTime);
    // The yaw loop reaches full audibility at 65°/s of combined turning.
    if(yawSound)yawSound.SetAudibility(Mathf.Clamp01(yawRate/65)); lastHullYaw=hull.eulerAngles.y; lastTurretYaw=turretYaw;
  }
  /// <summary>
  /// Hides every renderer under the model, inactive ones included, that is not part of the rig,
  /// both disabling it and forcing rendering off.
  /// </summary>
  private void HideDonorRenderers() { foreach(var renderer in GetComponent<ModelLocator>().modelTransform.GetComponentsInChildren<Renderer>(true)) if(!renderer.transform.IsChildOf(Rig.transform)){renderer.enabled=false;renderer.forceRenderingOff=true;} }
  /// <summary>
  /// Restarts any loop whose reference now tests false, with the same settings as Start.
  /// </summary>
  private void EnsureLoops() {
    if(!Body||!Body.healthComponent.alive)return;
    if(!engine)engine=BehemothAudio.Play("EngineIdle",Body.corePosition,true,transform,1,false,1,0);
    if(!churn)churn=BehemothAudio.Play("EngineChurn",Body.corePosition,true,transform,1,false,0,0);
    if(!drive)drive=BehemothAudio.Play("EngineDrive",Body.corePosition,true,transform,1,false,0,0);
    if(!yawSound)yawSound=BehemothAudio.Play("TankYaw",Body.corePosition,true,transform,.7f,false,0,0);
  }
  private void StopSounds() {
    if (engine) engine.Release(); if (churn) churn.Release(); if (drive) drive.Release(); if (yawSound) yawSound.Release();
  }
  /// <summary>
  /// The original controller goes back only if the filter is still installed, so a controller set
  /// by something else stays in place.
  /// </summary>
  private void OnDisable() {
    StopSounds();
    TeleportLocked = false;
    var motor = Body && Body.characterMotor ? Body.characterMotor.Motor : null;
    if (motor != null && collisionFilter != null &&
        ReferenceEquals(BehemothApi.Get(motor, "CharacterController"), collisionFilter))
      BehemothApi.TrySet(motor, "CharacterController", collisionFilter.Original);
    collisionFilter = null;
  }
}
}
