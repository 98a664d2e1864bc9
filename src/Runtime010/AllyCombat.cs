/*
 * Runs server-side combat for spawned ally units and moves the shells they fire. Each physics tick
 * a unit either follows a pilot seat's aim and fire input, or every 0.2 seconds picks a hostile
 * target, hands it to its master's AI and broadcasts an aim message that clients replay in
 * LateUpdate for up to 1.2 seconds. Every shot must pass Plan, which checks range, barrel
 * elevation, alignment and a short clear line from the muzzle, and the burst object, which paces
 * rounds. Skirmishers fire hitscan bullets, suicide tanks die near a target and blast once, and
 * other kinds spawn a BehemothAllyProjectile that sphere-casts each step and explodes on the first
 * non-allied hit.
 */
using System;
using System.Linq;
using R2API.Networking;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace NormeRix.Behemoth.Runtime010 {
/// <summary>
/// Order 1500 makes this component's Update, FixedUpdate and LateUpdate run after components at the
/// default order.
/// </summary>
[DefaultExecutionOrder(1500)]
public sealed class BehemothAllyUnit : MonoBehaviour {
	/// <summary>
	/// Kind picks range, scaling, targeting and fire behaviour. DropZone units never aim or fire,
	/// and SuicideTank units detonate instead of shooting.
	/// </summary>
	public BehemothAllyKind Kind;
	/// <summary>
	/// Passed to the rig's Bind and used as the motor capsule height in Start.
	/// </summary>
	public float MotorHeight;
	/// <summary>
	/// Used as the motor capsule radius in Start and sent with teleport effects.
	/// </summary>
	public float Radius;
	private CharacterBody body;
	private CharacterBody target;
	private BehemothAllyOrders orders;
	private BehemothAllyRig rig;
	/// <summary>
	/// Paces rounds. A burst is started by Fire and continued from FixedUpdate.
	/// </summary>
	private readonly BehemothAllyBurst burst=new BehemothAllyBurst();
	/// <summary>
	/// aimPoint is the last aim received, which clients replay. last is the position recorded the
	/// last time the unit counted as making progress, for stuck detection.
	/// </summary>
	private Vector3 aimPoint, last;
	private bool receivedAim,restAim;
	/// <summary>
	/// aimAt is when Aim was last called and scanAt is the next target scan. stuckAge counts
	/// seconds without progress, recoverAt blocks stuck checks after a recovery, and
	/// nextMegaronVolley gates Megaron volleys.
	/// </summary>
	private float aimAt,scanAt,stuckAge,recoverAt,nextMegaronVolley;
	/// <summary>
	/// Makes sure the death blast in Update happens only once per component.
	/// </summary>
	private bool blasted;
	internal CharacterBody CombatTarget { get { return target; } }
	internal void Aim(Vector3 point,bool rest=false){ aimPoint=point;restAim=rest;receivedAim=true;aimAt=Time.time; }
	/// <summary>
	/// Must be paired with Shutdown so the stat hook and scaling registrations are removed again.
	/// </summary>
	internal static void Initialize(){ BehemothAllyScaling.Register(); RecalculateStatsAPI.GetStatCoefficients+=Stats; }
	internal static void Shutdown(){ RecalculateStatsAPI.GetStatCoefficients-=Stats; BehemothAllyScaling.Clear(); }
	private static void Stats(CharacterBody body,RecalculateStatsAPI.StatHookEventArgs args){
		// Scaling applies only to bodies that carry this component, and other bodies pass through
		// unchanged.
		BehemothAllyUnit ally=body?body.GetComponent<BehemothAllyUnit>():null;
		if(ally) BehemothAllyScaling.Apply(body,ally.Kind,args);
	}
	private void Start(){
		body=GetComponent<CharacterBody>();orders=GetComponent<BehemothAllyOrders>();last=transform.position;
		SkillLocator locator=GetComponent<SkillLocator>();GenericSkill primary=locator?locator.primary:null;
		// Forces the primary slot onto the first variant of its family and injects the body
		// through the reflection helper, so the skill works on this spawned unit.
		if(primary&&primary.skillFamily&&primary.skillFamily.variants!=null&&primary.skillFamily.variants.Length>0){
			SkillDef skill=primary.skillFamily.variants[0].skillDef;
			BehemothApi.TrySet(primary,"characterBody",body);
			if(skill&&(primary.baseSkill!=skill||!primary.skillDef))primary.SetBaseSkill(skill);
		}
		if(primary&&primary.skillDef)foreach(EntityStateMachine machine in GetComponents<EntityStateMachine>()){
			// Links the primary to the first state machine whose name matches the skill's
			// activation machine.
			if(machine.customName==primary.skillDef.activationStateMachineName){ BehemothApi.TrySet(primary,"stateMachine",machine);break; }
		}
		ModelLocator model=GetComponent<ModelLocator>();
		// Reuses an existing rig or adds one. It is bound only when asset data exists for this
		// Kind.
		rig=GetComponent<BehemothAllyRig>();if(!rig)rig=gameObject.AddComponent<BehemothAllyRig>();
		BehemothAllyModel data;
		if(BehemothAllyAssets.Data.TryGetValue(Kind,out data))rig.Bind(body,model,data,Kind,MotorHeight);
		if(Kind==BehemothAllyKind.Heavy||Kind==BehemothAllyKind.Skirmisher)if(!GetComponent<BehemothAllyTextureAudit>())gameObject.AddComponent<BehemothAllyTextureAudit>();
		// The motor is found by type name and called by reflection. Its capsule is resized to
		// Radius and MotorHeight with a zero third argument, and its slope limit is set to 50
		// degrees.
		if(body&&body.characterMotor)foreach(Component component in GetComponents<Component>()){
			if(!component||component.GetType().Name!="KinematicCharacterMotor")continue;
			System.Reflection.MethodInfo capsule=component.GetType().GetMethod("SetCapsuleDimensions",new[]{typeof(float),typeof(float),typeof(float)});
			if(capsule!=null)capsule.Invoke(component,new object[]{Radius,MotorHeight,0f});
			BehemothApi.TrySet(component,"MaxStableSlopeAngle",50f);
		}
	}
	private static bool Hostile(CharacterBody source,CharacterBody candidate){ return BehemothAllyTargeting.Hostile(source,candidate); }
	/// <summary>
	/// Returns the candidate with the lowest score, or null when no hostile body within range
	/// survives the filters.
	/// </summary>
	private CharacterBody SelectTarget(){
		CharacterBody best=null;float score=float.PositiveInfinity;
		float range=orders?orders.SearchRange(Kind):BehemothAllyCombatRules.Range(Kind);
		// Living player-controlled bodies on this unit's team.
		CharacterBody[] interceptors=CharacterBody.readOnlyInstancesList.Where(p=>p&&p.isPlayerControlled&&p.healthComponent&&p.healthComponent.alive&&p.teamComponent&&body.teamComponent&&p.teamComponent.teamIndex==body.teamComponent.teamIndex).ToArray();
		foreach(CharacterBody candidate in CharacterBody.readOnlyInstancesList){
			if(!Hostile(body,candidate))continue;
			// Orders may veto candidates for every kind except Artillery.
			if(orders&&Kind!=BehemothAllyKind.Artillery&&!orders.MayEngage(candidate))continue;
			float distance=(candidate.corePosition-body.corePosition).magnitude;
			if(distance>range)continue;
			Vector3 p;bool clear;
			bool visible=BehemothAllyTargeting.Point(body,candidate,Kind,rig,out p,out clear);
			// A Skirmisher ignores any target it cannot see along a clear line.
			if(Kind==BehemothAllyKind.Skirmisher&&!(visible&&clear))continue;
			// This scores by the squared distance from the candidate to the nearest living player
			// on this team. With no such player, it falls back to the squared distance to this
			// unit, since distance is a plain distance.
			float nearby=interceptors.Length==0?distance*distance:interceptors.Min(q=>(candidate.corePosition-q.corePosition).sqrMagnitude);
			if(orders)nearby=orders.Score(distance*distance,nearby);
			// Blocked candidates rank after visible ones. A visible target 50 units from a player
			// scores 2500, while a blocked one 10 units away scores 100 plus 1E+08.
			if(!visible||!clear)nearby+=1E+08f;
			// A retreat case overrides everything, and among such cases the nearest wins. At
			// distance 12 the score is -999988, which beats any normal score.
			if(BehemothAllyCombatRules.Retreat(Kind,distance))nearby=-1E+06f+distance;
			if(nearby<score){score=nearby;best=candidate;}
		}
		return best;
	}
	/// <summary>
	/// Asks the combat rules for a launch velocity from the muzzle (or the body core when there is
	/// no rig) to the goal, converting through the rig's point type.
	/// </summary>
	private Vector3 Planned(Vector3 goal){ Vector3 origin=rig?rig.Muzzle:body.corePosition; return BehemothAllyRig.Vector(BehemothAllyCombatRules.Launch(Kind,BehemothAllyRig.Point(origin),BehemothAllyRig.Point(goal))); }
	private void FixedUpdate(){
		if(!body||!body.healthComponent||!body.healthComponent.alive)return;
		// Grounding runs on every peer, and everything after the next check runs only on the
		// server.
		if(rig)rig.Ground();
		if(!NetworkServer.active||Kind==BehemothAllyKind.DropZone)return;
		BehemothPilotSeat pilot=GetComponent<BehemothPilotSeat>();
		if(pilot&&pilot.Driven){
			// While piloted, only Artillery keeps a target, which is the pilot's lock.
			target=Kind==BehemothAllyKind.Artillery?pilot.LockedTarget:null;
			// A near-zero pilot aim falls back to facing forward, and without an aim point the
			// unit aims at full range along that direction.
			Vector3 direction=pilot.Aim.sqrMagnitude>0.01f?pilot.Aim.normalized:transform.forward;
			Vector3 aim=pilot.HasAimPoint?pilot.AimPoint:((rig?rig.Muzzle:body.corePosition)+direction*BehemothAllyCombatRules.Range(Kind));
			if(rig)rig.AimAt(aim,Time.fixedDeltaTime);
			// A piloted unit broadcasts its aim every 0.1 seconds, twice as often as the unpiloted
			// scan.
			if(Time.time>=scanAt){scanAt=Time.time+.1f;BehemothFxMessage.Broadcast(BehemothFxKind.AllyAim,body,body.corePosition,aim,0,0,0,0,(byte)Kind);}
			// A burst already started keeps firing its remaining rounds while piloted.
			if(burst.Active){
				if(burst.TimedOut(Time.time))burst.Cancel(Kind,Time.time);
				else if(burst.Due(Time.time)&&Plan(out Vector3 due)){FireRound(due);burst.Fired(Kind,Time.time,body.attackSpeed);}
			}
			if(pilot.Fire&&BehemothPilotingRules.Fresh(Time.time,pilot.Received))Fire();
			return;
		}
		if(Time.time>=scanAt){
			scanAt=Time.time+.2f;target=SelectTarget();
			RoR2.CharacterAI.BaseAI ai=body.master?body.master.GetComponent<RoR2.CharacterAI.BaseAI>():null;
			// The AI gets enemyAttention 2 while a target exists and 0 when it does not.
			if(ai){ai.currentEnemy.gameObject=target?target.gameObject:null;ai.enemyAttention=target?2:0;}
			if(target){
				Vector3 point=target.corePosition;bool visible;
				BehemothAllyTargeting.Point(body,target,Kind,rig,out point,out visible);
				Aim(point);
				BehemothFxMessage.Broadcast(BehemothFxKind.AllyAim,body,body.corePosition,point,0,0,0,0,(byte)Kind);
			}else{Aim(Vector3.zero,true);BehemothFxMessage.Broadcast(BehemothFxKind.AllyAim,body,body.corePosition,Vector3.zero,1,0,0,0,(byte)Kind);}
		}
		Vector3 actual;bool valid=BehemothAllyTargeting.Point(body,target,Kind,rig,out actual,out bool clear);
		// can is true only when the target has a valid, clear aim point within range of the
		// muzzle. It is reported to orders every tick.
		bool can=target&&valid&&clear&&(actual-(rig?rig.Muzzle:body.corePosition)).sqrMagnitude<=BehemothAllyCombatRules.Range(Kind)*BehemothAllyCombatRules.Range(Kind);
		if(orders)orders.Tick(target,can);
		// Aims at the computed point when it is valid and at the target's core otherwise, and
		// returns to rest when there is no target.
		if(rig){if(target)rig.AimAt(valid?actual:target.corePosition,Time.fixedDeltaTime);else rig.Rest(Time.fixedDeltaTime);}
		if(burst.Active){
			if(burst.TimedOut(Time.time))burst.Cancel(Kind,Time.time);
			else if(burst.Due(Time.time)&&Plan(out Vector3 planned)){FireRound(planned);burst.Fired(Kind,Time.time,body.attackSpeed);}
		}
		// Fires automatically whenever no burst is running and the burst allows it, and Fire
		// repeats every gate.
		if(!burst.Active&&burst.Ready(Time.time))Fire();
		// Stuck detection skips Skirmishers, units without a motor, and the 10 seconds after a
		// recovery.
		if(Kind==BehemothAllyKind.Skirmisher||!body.characterMotor||Time.time<recoverAt)return;
		bool moved=body.inputBank&&body.inputBank.moveVector.sqrMagnitude>0.1f;
		float traveled=(transform.position-last).sqrMagnitude;
		// A tick counts as stuck when the unit is trying to move, or its target is out of range,
		// yet it is under 1 unit from last. Eight seconds of such ticks trigger Recover.
		if((moved||(target&&(target.corePosition-body.corePosition).sqrMagnitude>BehemothAllyCombatRules.Range(Kind)*BehemothAllyCombatRules.Range(Kind)))&&traveled<1)stuckAge+=Time.fixedDeltaTime;
		else {stuckAge=0;last=transform.position;}
		// Falling below y = -400 also triggers recovery at once.
		if(stuckAge>=8||transform.position.y<-400){stuckAge=0;recoverAt=Time.time+10;Recover();}
	}
	/// <summary>
	/// Kills the unit when a hostile target is within 7 units (49 squared), and Update then turns
	/// that death into the blast.
	/// </summary>
	private void Detonate(){
		if(!NetworkServer.active||!body||!body.healthComponent||!body.healthComponent.alive)return;
		if(!Hostile(body,target))target=SelectTarget();
		if(Hostile(body,target)&&(target.corePosition-body.corePosition).sqrMagnitude<49f)body.healthComponent.Suicide(null,null,default);
	}
	private void Update(){
		// Runs on every peer once the SuicideTank body is dead. Only the server deals damage,
		// while each peer plays the effect and hides the model.
		if(Kind!=BehemothAllyKind.SuicideTank||blasted||!body||!body.healthComponent||body.healthComponent.alive)return;
		blasted=true;Vector3 where=transform.position;
		if(NetworkServer.active&&body.teamComponent)new BlastAttack{attacker=body.gameObject,inflictor=body.gameObject,teamIndex=body.teamComponent.teamIndex,position=where,radius=16,baseDamage=body.damage,baseForce=2500,bonusForce=Vector3.up*900,crit=body.RollCrit(),procCoefficient=1,falloffModel=BlastAttack.FalloffModel.SweetSpot,attackerFiltering=AttackerFiltering.NeverHitSelf}.Fire();
		BehemothMegaBombFx.SpawnSuicide(where);
		ModelLocator model=GetComponent<ModelLocator>();if(model&&model.modelTransform)model.modelTransform.gameObject.SetActive(false);
	}
	private void LateUpdate(){
		if(!body||!rig)return;
		rig.Ground();
		// Clients replay a received aim for 1.2 seconds. The server, and clients with a stale aim,
		// fall through to rig.Apply.
		if(!NetworkServer.active&&receivedAim&&Time.time-aimAt<1.2f){
			if(restAim)rig.Rest(Time.deltaTime);else rig.AimAt(aimPoint,Time.deltaTime);
			return;
		}
		rig.Apply();
	}
	/// <summary>
	/// Teleports beside the nearest living player on the same team. It tries 12 points 30 degrees
	/// apart on a 28-unit circle and uses the first valid placement. For i = 3 the offset is (0, 0,
	/// 28).
	/// </summary>
	private void Recover(){
		CharacterBody owner=null;float score=float.PositiveInfinity;
		foreach(CharacterBody p in CharacterBody.readOnlyInstancesList)if(p&&p.isPlayerControlled&&p.healthComponent&&p.healthComponent.alive&&p.teamComponent&&body.teamComponent&&p.teamComponent.teamIndex==body.teamComponent.teamIndex&&(p.corePosition-body.corePosition).sqrMagnitude<score){score=(p.corePosition-body.corePosition).sqrMagnitude;owner=p;}
		if(!owner)return;
		for(int i=0;i<12;i++){float a=i*Mathf.PI/6;Vector3 candidate=owner.footPosition+new Vector3(Mathf.Cos(a)*28,0,Mathf.Sin(a)*28);Vector3 where;if(BehemothDeploymentPlacement.Find(owner,Kind,candidate,out where,false)){Vector3 from=transform.position;BehemothApi.Teleport(body,where);BehemothFxMessage.Broadcast(BehemothFxKind.Teleport,body,from,where,.5f,Radius,0,0,0);return;}}
	}
	/// <summary>
	/// Returns true with a launch velocity only when a shot is possible now. It may also replace a
	/// stale target.
	/// </summary>
	private bool Plan(out Vector3 velocity){
		velocity=Vector3.zero;
		if(!NetworkServer.active||!body||!body.healthComponent||!body.healthComponent.alive||Kind==BehemothAllyKind.DropZone||!rig||!rig.Ready)return false;
		BehemothPilotSeat driver=GetComponent<BehemothPilotSeat>();
		if(driver&&driver.Driven){
			if(Kind==BehemothAllyKind.Artillery&&!BehemothArtillerySight.Hostile(body,driver.LockedTarget))return false;
			Vector3 direction=driver.Aim.sqrMagnitude>0.01f?driver.Aim.normalized:transform.forward;
			velocity=Planned(driver.HasAimPoint?driver.AimPoint:(rig.Muzzle+direction*BehemothAllyCombatRules.Range(Kind)));
			float piloted=rig.MechanicalElevation(velocity);
			// A piloted shot needs an elevation from -15 to 85 degrees, rig alignment, and a clear
			// line for the first 4 units.
			return piloted>=-15&&piloted<=85&&rig.Aligned(velocity)&&BehemothAllyTargeting.Clear(body,null,rig.Muzzle,rig.Muzzle+velocity.normalized*4);
		}
		if(!Hostile(body,target))target=SelectTarget();
		if(!Hostile(body,target))return false;
		Vector3 point;bool clear;if(!BehemothAllyTargeting.Point(body,target,Kind,rig,out point,out clear))return false;
		Vector3 toPoint=point-rig.Muzzle;
		float range=BehemothAllyCombatRules.Range(Kind);
		// Rejects targets beyond range or closer than 0.1 units. Artillery also refuses targets
		// nearer than 90 units.
		if(toPoint.sqrMagnitude>range*range||toPoint.sqrMagnitude<.01f||Kind==BehemothAllyKind.Artillery&&toPoint.magnitude<90)return false;
		velocity=Planned(point);
		float elevation=rig.MechanicalElevation(velocity);
		if(elevation>85||elevation<-15||!rig.Aligned(velocity))return false;
		// Only Artillery may fire without a clear line to the target.
		if(Kind!=BehemothAllyKind.Artillery&&!clear)return false;
		// Checks just the first 4 units from the muzzle, or less when the target is closer.
		if(!BehemothAllyTargeting.Clear(body,target,rig.Muzzle,rig.Muzzle+velocity.normalized*Mathf.Min(4,toPoint.magnitude)))return false;
		return true;
	}
	/// <summary>
	/// Uses the same gates as Fire, but calling Plan can still change the target.
	/// </summary>
	internal bool CanFire{get{
		Vector3 velocity;
		return ManualTrigger&&burst.Ready(Time.time)&&Plan(out velocity);
	}}
	private bool ManualTrigger{get{
		BehemothPilotSeat driver=GetComponent<BehemothPilotSeat>();
		// Always true for unpiloted units. A piloted unit needs the fire input and a fresh pilot
		// message.
		return !driver||!driver.Driven||driver.Fire&&BehemothPilotingRules.Fresh(Time.time,driver.Received);
	}}
	internal void Fire(){
		if(Kind==BehemothAllyKind.SuicideTank){Detonate();return;}
		if(!ManualTrigger||!burst.Ready(Time.time)||!Plan(out Vector3 planned))return;
		BehemothPilotSeat driver=GetComponent<BehemothPilotSeat>();
		// An unpiloted Megaron starts a 3-round volley at most once every 3.4 seconds, and other
		// bursts pass 0.
		bool volley=Kind==BehemothAllyKind.Megaron&&(!driver||!driver.Driven)&&Time.time>=nextMegaronVolley;
		// If the burst refuses to begin, no round is fired and the volley timer is left alone.
		if(!burst.Begin(Kind,Time.time,volley?3:0))return;
		if(volley)nextMegaronVolley=Time.time+3.4f;
		FireRound(planned);burst.Fired(Kind,Time.time,body.attackSpeed);
	}
	private void FireRound(Vector3 velocity){
		// Shots leave along the rig's barrel direction, not the planned one. Only the planned
		// speed is kept.
		bool critical=body.RollCrit();Vector3 origin=rig.Muzzle,direction=rig.Barrel;
		if(Kind==BehemothAllyKind.Skirmisher){
			new BulletAttack{
				owner=gameObject,weapon=gameObject,origin=origin,aimVector=direction,minSpread=0,maxSpread=0,
				bulletCount=1,damage=body.damage,force=40,isCrit=critical,procCoefficient=1,
				maxDistance=BehemothAllyCombatRules.Range(Kind),radius=.12f,smartCollision=true,
				falloffModel=BulletAttack.FalloffModel.None
			}.Fire();
			// The tracer extends to the target's distance, or to full range when there is no
			// target.
			BehemothFxMessage.Broadcast(BehemothFxKind.AllyShot,body,origin,origin+direction*(target?(target.corePosition-origin).magnitude:BehemothAllyCombatRules.Range(Kind)),.12f,0,0,0,(byte)Kind);
			return;
		}
		velocity=direction*velocity.magnitude;
		GameObject shell=new GameObject("Behemoth ally server shell");
		// Medium shells get gravity 3 and others 0. Artillery follows its loft path instead.
		shell.AddComponent<BehemothAllyProjectile>().Begin(body,Kind,origin,velocity,Kind==BehemothAllyKind.Medium?3:0,body.damage,critical,target);
	}
}

// The ally's authority shell. Its arc is replicated to all clients, and every step
// casts against authoritative entity hitboxes so the visual cannot pass through them.
public sealed class BehemothAllyProjectile : MonoBehaviour {
	private CharacterBody body,target;
	private BehemothAllyKind kind;
	private Vector3 velocity,point;
	/// <summary>
	/// age is time in flight and syncAt is the next sync broadcast. gravity applies only to
	/// non-Artillery shells.
	/// </summary>
	private float gravity,damage,age,syncAt;
	private bool crit;
	/// <summary>
	/// The broadcast id that links the later sync and impact messages to this shell.
	/// </summary>
	private uint id;
	private BehemothLoftFlight loft;
	internal void Begin(CharacterBody source,BehemothAllyKind type,Vector3 from,Vector3 speed,float g,float amount,bool critical,CharacterBody victim=null){
		body=source;target=victim;kind=type;point=from;velocity=speed;gravity=g;damage=amount;crit=critical;
		// The Artillery loft aims at the victim's core, or 200 units along the launch direction
		// when there is no victim.
		if(kind==BehemothAllyKind.Artillery)loft=new BehemothLoftFlight(BehemothAllyRig.Point(from),BehemothAllyRig.Point(speed),BehemothAllyRig.Point(victim?victim.corePosition:from+speed.normalized*200));
		NetworkIdentity identity=victim?victim.GetComponent<NetworkIdentity>():null;
		// The lifetime (25 seconds for Artillery, 8 otherwise) and the victim's netId, or 0 when
		// there is none, travel with the shot message.
		id=BehemothFxMessage.Broadcast(BehemothFxKind.AllyShot,source,from,speed,g,kind==BehemothAllyKind.Artillery?25:8,0,identity?identity.netId.Value:0,(byte)type);
	}
	private void FixedUpdate(){
		// Away from the server, or with no run, the shell is removed without any impact message.
		if(!NetworkServer.active||!Run.instance){Destroy(gameObject);return;}
		// If the shooter is gone, the shell ends with an impact effect but no blast.
		if(!body){Impact(point,false);return;}
		float delta=Time.fixedDeltaTime;age+=delta;
		if(age>(kind==BehemothAllyKind.Artillery?25:8)){Impact(point,false);return;}
		Vector3 next;
		if(kind==BehemothAllyKind.Artillery){
			bool live=target&&target.healthComponent&&target.healthComponent.alive;
			// The loft steers toward the target only while it is alive.
			loft.Step(delta,live?BehemothAllyRig.Point(target.corePosition):default,live);
			next=BehemothAllyRig.Vector(loft.Position);velocity=BehemothAllyRig.Vector(loft.Velocity);
			if(age>=syncAt){syncAt=age+.15f;BehemothFxMessage.Broadcast(BehemothFxKind.AllyShellSync,body,next,velocity,age,(byte)loft.Phase,0,id,(byte)kind);}
		}else next=point+velocity*delta+Vector3.down*(gravity*delta*delta*0.5f);
		Vector3 step=next-point;
		// Very small steps skip the cast. The cast includes trigger colliders, and their hits are
		// filtered below.
		RaycastHit[] hits=step.sqrMagnitude<1E-08f?Array.Empty<RaycastHit>():Physics.SphereCastAll(point,.18f,step.normalized,step.magnitude,LayerIndex.world.mask|LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide);
		// SphereCastAll returns hits in no fixed order, so they are sorted to find the nearest
		// first.
		Array.Sort(hits,(a,b)=>a.distance.CompareTo(b.distance));
		foreach(RaycastHit hit in hits){
			if(hit.collider.transform.IsChildOf(body.transform)) continue;
			HurtBox box=hit.collider.GetComponent<HurtBox>();
			CharacterBody victim=box&&box.healthComponent?box.healthComponent.body:hit.collider.GetComponentInParent<CharacterBody>();
			// Triggers that belong to no body are ignored, and shells pass through teammates.
			if(hit.collider.isTrigger&&!victim)continue;
			if(victim&&victim.teamComponent&&body.teamComponent&&victim.teamComponent.teamIndex==body.teamComponent.teamIndex)continue;
			Impact(hit.point,true);return;
		}
		// Velocity picks up gravity after the position moves, which matches the half-step term
		// above.
		point=next;if(kind!=BehemothAllyKind.Artillery)velocity+=Vector3.down*(gravity*delta);
	}
	private void Impact(Vector3 location,bool explode){
		// Blast radius depends on kind: 12 for Artillery, 7 for Heavy, 10 for Megaron and 4
		// otherwise. The impact effect is sent whether or not the shell explodes.
		if(explode&&body&&body.teamComponent)new BlastAttack{attacker=body.gameObject,inflictor=body.gameObject,teamIndex=body.teamComponent.teamIndex,position=location,radius=kind==BehemothAllyKind.Artillery?12:kind==BehemothAllyKind.Heavy?7:kind==BehemothAllyKind.Megaron?10:4,baseDamage=damage,baseForce=150,crit=crit,procCoefficient=1,falloffModel=BlastAttack.FalloffModel.None,attackerFiltering=AttackerFiltering.NeverHitSelf}.Fire();
		BehemothFxMessage.Broadcast(BehemothFxKind.AllyImpact,body,location,Vector3.zero,.65f,explode?3:0,id,0,(byte)kind);
		Destroy(gameObject);
	}
}
}
