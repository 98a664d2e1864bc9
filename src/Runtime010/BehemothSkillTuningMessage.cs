/*
 * Holds the Behemoth's server-driven runtime pieces. The server pushes configured cooldowns to
 * every client once per second. The entity states start casts through BehemothSkillRuntime and
 * then return to the main state. A server-only storm volley tracks hostile targets and detonates
 * on them after a flight delay. Buffs and stat hooks give supported allies more health and attack
 * speed. A per-body damage receiver runs side armor, shield halving or transfer, reflection and
 * the support reduction, in that order. BehemothSupport.Initialize must run before any of this
 * takes effect, and Shutdown undoes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using BepInEx.Configuration;

namespace NormeRix.Behemoth.Runtime010
{
    /// <summary>
    /// Carries four recharge intervals plus a cast scope. Serialize and Deserialize must keep the
    /// same field order, Scope first and then Primary through Special, or every value shifts.
    /// </summary>
    public sealed class BehemothSkillTuningMessage : INetMessage
    {
        internal BehemothCastScope Scope;
        internal float Primary;
        internal float Secondary;
        internal float Utility;
        internal float Special;
        public void Serialize(NetworkWriter w) { Scope.Write(w); w.Write(Primary); w.Write(Secondary); w.Write(Utility); w.Write(Special); }
        public void Deserialize(NetworkReader r) { Scope=BehemothCastScope.Read(r); Primary=r.ReadSingle(); Secondary=r.ReadSingle(); Utility=r.ReadSingle(); Special=r.ReadSingle(); }
        /// <summary>
        /// Clients apply only messages whose scope matches their own current scope. The host skips
        /// this handler because the driver already called Apply directly before sending.
        /// </summary>
        public void OnReceived() { if(!NetworkServer.active&&Scope.Matches(BehemothCastScope.Current))Apply(); }
        internal void Apply()
        {
            SkillDef[] s=BehemothContent.RuntimeSkills;
            // Expects exactly four runtime skills, indexed in the same order as values: primary,
            // secondary, utility, special.
            if(s==null||s.Length!=4)return;
            float[] values=new[]{Primary,Secondary,Utility,Special};
            bool changed=false;
            // Validation is all-or-nothing. A single non-finite value, or one outside 0.1–600
            // seconds, rejects the whole message before any skill is touched.
            for(int i=0;i<4;i++)if(!BehemothSupportRules.Finite(values[i])||values[i]<.1f||values[i]>600f)return;
            // Approximately skips writes that would not change anything, so the once-per-second
            // resend leaves changed false in steady state.
            for(int i=0;i<4;i++)if(!Mathf.Approximately(s[i].baseRechargeInterval,values[i])){s[i].baseRechargeInterval=values[i];changed=true;}
            // Only bodies carrying a BehemothBodyDriver get their stats recalculated, and only
            // when some interval actually changed.
            if(changed)foreach(CharacterBody b in CharacterBody.readOnlyInstancesList)if(b&&b.GetComponent<BehemothBodyDriver>())b.MarkAllStatsDirty();
        }
    }

    /// <summary>
    /// Server-only heartbeat. It rebroadcasts current config values every second of unscaled time,
    /// so pausing or slowing the game does not stall it, and late-joining clients catch up within a
    /// second.
    /// </summary>
    public sealed class BehemothSkillTuningDriver : MonoBehaviour
    {
        float next;
        void Update()
        {
            if(!NetworkServer.active||Time.unscaledTime<next)return;next=Time.unscaledTime+1;
            BehemothSkillTuningMessage m=new BehemothSkillTuningMessage{Scope=BehemothCastScope.Current,Primary=BehemothSupportSettings.LightningCooldown.Value,Secondary=BehemothSupportSettings.SupportCooldown.Value,Utility=BehemothConfig.TeleportCooldown.Value,Special=BehemothSupportSettings.UltimateCooldown.Value};
            // Apply runs locally first because the host ignores its own message in OnReceived.
            m.Apply();m.Send(NetworkDestination.Clients);
        }
    }

    public sealed class BehemothHubLightningState : BaseSkillState
    {
        float duration;
        public override void OnEnter()
        {
            // Duration shrinks with attack speed. At 1 it is 0.35 s; at 2 it is 0.175 s. The 0.1
            // floor caps it at 3.5 s and avoids dividing by zero.
            base.OnEnter();duration=.35f/Mathf.Max(.1f,attackSpeedStat);
            // Only the authority starts the cast; other copies of the state just run the timer.
            if(isAuthority)BehemothSkillRuntime.Begin(characterBody,BehemothCastKind.Lightning,0,GetAimRay().direction,false,default(Vector3));
        }
        public override void FixedUpdate(){base.FixedUpdate();if(isAuthority&&fixedAge>=duration)outer.SetNextStateToMain();}
        public override InterruptPriority GetMinimumInterruptPriority()=>InterruptPriority.Skill;
    }

    public sealed class BehemothSupportPulseState : BaseSkillState
    {
        public override void OnEnter(){base.OnEnter();if(isAuthority)BehemothSkillRuntime.Begin(characterBody,BehemothCastKind.Support,0,GetAimRay().direction,false,default(Vector3));}
        public override void FixedUpdate(){base.FixedUpdate();if(isAuthority&&fixedAge>=.25f)outer.SetNextStateToMain();}
        public override InterruptPriority GetMinimumInterruptPriority()=>InterruptPriority.Skill;
    }

    public sealed class BehemothLiveTeleportState : BaseSkillState
    {
        /// <summary>
        /// Set before the state is entered. OnSerialize and OnDeserialize carry these fields so
        /// non-authority copies see the same destination.
        /// </summary>
        internal bool HasDestination;internal Vector3 Destination;
        public override void OnEnter(){base.OnEnter();if(isAuthority)BehemothSkillRuntime.Begin(characterBody,BehemothCastKind.Teleport,0,GetAimRay().direction,HasDestination,Destination);}
        public override void OnSerialize(NetworkWriter w){base.OnSerialize(w);w.Write(HasDestination);w.Write(Destination);}
        public override void OnDeserialize(NetworkReader r){base.OnDeserialize(r);HasDestination=r.ReadBoolean();Destination=r.ReadVector3();}
        /// <summary>
        /// Returns to main after only 0.04 s, so the teleport itself must complete inside Begin.
        /// </summary>
        public override void FixedUpdate(){base.FixedUpdate();if(isAuthority&&fixedAge>=.04f)outer.SetNextStateToMain();}
        public override InterruptPriority GetMinimumInterruptPriority()=>InterruptPriority.PrioritySkill;
    }

    public sealed class BehemothLiveEmptyState : BaseSkillState
    {
        /// <summary>
        /// Leaves immediately on the authority, so the slot does nothing when activated.
        /// </summary>
        public override void OnEnter(){base.OnEnter();if(isAuthority)outer.SetNextStateToMain();}
    }

    public sealed class BehemothShieldGenerationState : BaseSkillState
    {
        public override void OnEnter(){base.OnEnter();if(isAuthority)BehemothSkillRuntime.Begin(characterBody,BehemothCastKind.Ultimate,0,GetAimRay().direction,false,default(Vector3));}
        public override void FixedUpdate(){base.FixedUpdate();if(isAuthority&&fixedAge>=.4f)outer.SetNextStateToMain();}
        public override InterruptPriority GetMinimumInterruptPriority()=>InterruptPriority.PrioritySkill;
    }

    /// <summary>
    /// One volley is created per Launch on its own GameObject and destroys itself once it detonates
    /// or loses every target.
    /// </summary>
    public sealed class BehemothStormVolley : MonoBehaviour
    {
        /// <summary>
        /// Id is the effect id returned by Broadcast, later used to cancel or impact that specific
        /// spike effect. Emitter picks which rig spike the bolt starts from.
        /// </summary>
        sealed class Target{internal HealthComponent Health;internal uint Id;internal byte Emitter;}
        readonly List<Target> targets=new List<Target>();
        /// <summary>
        /// Ensures each HealthComponent is damaged at most once per volley, even when several blast
        /// spheres overlap it.
        /// </summary>
        readonly HashSet<HealthComponent> damaged=new HashSet<HealthComponent>();
        CharacterBody owner;
        float age;
        bool crit;
        bool finished;
        internal static void Launch(CharacterBody body)
        {
            if(!NetworkServer.active||!body)return;
            BehemothStormVolley volley=new GameObject("Behemoth server tracking storm").AddComponent<BehemothStormVolley>();
            volley.owner=body;volley.crit=body.RollCrit();
            // Guards against two bodies sharing one HealthComponent being targeted twice.
            HashSet<HealthComponent> seen=new HashSet<HealthComponent>();
            BehemothBodyDriver driver=body.GetComponent<BehemothBodyDriver>();
            Transform[] spikes=driver&&driver.Rig?BehemothFeatures.Spikes(driver.Rig.transform):null;
            BehemothFxMessage.Broadcast(BehemothFxKind.StormStop,body,body.corePosition,Vector3.zero,0,0,0,0,0);
            foreach(CharacterBody candidate in CharacterBody.readOnlyInstancesList)
            {
                if(!candidate||!volley.InRange(candidate.healthComponent)||!seen.Add(candidate.healthComponent))continue;
                // Round-robins emitters across targets: the first four targets get 0, 1, 2, 0.
                // Spikes therefore needs at least three entries or the index check falls back.
                byte emitter=(byte)(volley.targets.Count%3);
                NetworkIdentity id=candidate.GetComponent<NetworkIdentity>();
                // Falls back to 6 m above the owner's core when there is no rig or that spike is
                // missing.
                Vector3 start=spikes!=null&&spikes[emitter]?spikes[emitter].position:body.corePosition+Vector3.up*6;
                uint fx=BehemothFxMessage.Broadcast(BehemothFxKind.StormSpike,body,start,candidate.corePosition,BehemothFeatures.Data.antiAirFlightSeconds,
                    BehemothConfig.StormBlastRadius.Value,0,id?(uint)id.netId.Value:0,emitter);
                volley.targets.Add(new Target{Health=candidate.healthComponent,Id=fx,Emitter=emitter});
            }
            BehemothPlugin.Log.LogInfo("Behemoth storm launched: "+volley.targets.Count+" hostile target(s) within 200 m.");
            BehemothFxMessage.Broadcast(BehemothFxKind.StormDischarge,body,body.transform.position,Vector3.zero,BehemothFxPlan.LightningLife,BehemothConfig.Width*.5f,0,0,0);
            // With nothing in range, the detonation effect still plays. The volley is marked
            // finished first so OnDestroy sends no cancels.
            if(volley.targets.Count==0)
            {
                BehemothFxMessage.Broadcast(BehemothFxKind.StormDetonate,body,body.corePosition,Vector3.zero,3,0,0,0,0);
                volley.finished=true;
                Destroy(volley.gameObject);
            }
        }
        bool InRange(HealthComponent health)
        {
            // Rejects dead, missing or self targets and anything without a team component. This is
            // re-checked every tick and again on each hit.
            if(!owner||!owner.healthComponent.alive||!health||!health.alive||!health.body||health.body==owner||!owner.teamComponent||
               !health.body.teamComponent)return false;
            TeamIndex team=health.body.teamComponent.teamIndex;
            if(team==TeamIndex.None||team==TeamIndex.Neutral||team==owner.teamComponent.teamIndex)return false;
            Vector3 offset=health.body.corePosition-owner.corePosition;
            // Distance is measured from core to core against antiAirRange, so a target that leaves
            // the sphere mid-flight is dropped.
            return BehemothRules.InSphere(offset.x,offset.y,offset.z,BehemothFeatures.Data.antiAirRange);
        }
        void FixedUpdate()
        {
            if(!NetworkServer.active){Destroy(gameObject);return;}
            age+=Time.fixedDeltaTime;
            // Walks backward so RemoveAt does not skip the element after each removal. Each
            // dropped target gets its own cancel effect.
            for(int i=targets.Count-1;i>=0;i--)
            {
                Target target=targets[i];
                if(InRange(target.Health))continue;
                BehemothFxMessage.Broadcast(BehemothFxKind.StormCancel,owner,Vector3.zero,Vector3.zero,0,0,target.Id,0,0);
                targets.RemoveAt(i);
            }
            // Also ends the volley if the owner dies, because InRange then fails for every target.
            if(targets.Count==0){finished=true;Destroy(gameObject);return;}
            // Damage waits until the flight time has elapsed, matching the spike effect's travel
            // time sent in Launch.
            if(age<BehemothFeatures.Data.antiAirFlightSeconds)return;
            // Impact points are captured before any damage is dealt, so knockback or death from
            // earlier hits cannot move later blast centers.
            Vector3[] impacts=new Vector3[targets.Count];
            for(int i=0;i<targets.Count;i++)
            {
                impacts[i]=targets[i].Health.body.corePosition;
                BehemothFxMessage.Broadcast(BehemothFxKind.StormImpact,owner,impacts[i],Vector3.zero,2.4f,
                    BehemothConfig.StormBlastRadius.Value,targets[i].Id,0,0);
            }
            BehemothFxMessage.Broadcast(BehemothFxKind.StormDetonate,owner,owner.corePosition,Vector3.zero,3,0,0,0,0);
            for(int i=0;i<targets.Count;i++)
            {
                Apply(targets[i].Health,impacts[i]);
                // Splash damage at each impact uses the entity-precise layer and includes trigger
                // colliders. Splash hits still pass InRange and the damaged set, so allies and
                // already-hit bodies are skipped.
                foreach(Collider collider in Physics.OverlapSphere(impacts[i],BehemothConfig.StormBlastRadius.Value,LayerIndex.entityPrecise.mask,
                    QueryTriggerInteraction.Collide))
                {
                    HurtBox hurt=collider.GetComponent<HurtBox>();
                    if(hurt&&InRange(hurt.healthComponent))Apply(hurt.healthComponent,impacts[i]);
                }
            }
            // Clearing targets and setting finished before Destroy stops OnDestroy from
            // broadcasting cancels for spikes that already hit.
            targets.Clear();finished=true;Destroy(gameObject);
        }
        void Apply(HealthComponent health,Vector3 point)
        {
            if(!InRange(health)||!damaged.Add(health))return;
            // Damage is the owner's damage stat times StormCoefficient. The crit roll happens once
            // at launch and is shared by every hit in the volley.
            DamageInfo hit=new DamageInfo{attacker=owner.gameObject,inflictor=gameObject,damage=owner.damage*BehemothConfig.StormCoefficient.Value,crit=crit,
                position=point,procCoefficient=1,damageColorIndex=DamageColorIndex.Default};
            health.TakeDamage(hit);
            // On-hit item procs fire only when the hit was not rejected, for example by the shield
            // receiver.
            if(!hit.rejected&&GlobalEventManager.instance)
            {
                GlobalEventManager.instance.OnHitEnemy(hit,health.gameObject);
                GlobalEventManager.instance.OnHitAll(hit,health.gameObject);
            }
        }
        void OnDestroy()
        {
            // Runs only on unplanned destruction, such as scene teardown, and cancels any spike
            // effects still in flight.
            if(finished||!NetworkServer.active)return;
            foreach(Target target in targets)BehemothFxMessage.Broadcast(BehemothFxKind.StormCancel,owner,Vector3.zero,Vector3.zero,0,0,target.Id,0,0);
        }
    }

    static class BehemothSupport
    {
        internal static BuffDef ProtectionBuff,SupportBuff,UltimateBuff,TetherBuff,SpeedPenaltyBuff,CooldownPenaltyBuff,EnemySlowBuff;
        static bool receiverError;
        internal static BuffDef[] CreateBuffs()
        {
            ProtectionBuff=Buff("BehemothShieldProtection",new Color(1,.06f,.1f),BehemothAssets.StormIcon,false);
            SupportBuff=Buff("BehemothSupport25Percent",new Color(1,.35f,.25f),BehemothAssets.TripleIcon,false);
            UltimateBuff=Buff("BehemothMassiveGeneration",Color.red,BehemothAssets.StormIcon,false);
            TetherBuff=Buff("BehemothTetherSupport",new Color(1,.1f,.2f),BehemothAssets.TripleIcon,false);
            SpeedPenaltyBuff=Buff("BehemothGeneratorSpeedCost",Color.red,BehemothAssets.StormIcon,true);
            CooldownPenaltyBuff=Buff("BehemothGeneratorCooldownCost",Color.red,BehemothAssets.StormIcon,true);
            EnemySlowBuff=Buff("BehemothHostileSlow",Color.red,BehemothAssets.StormIcon,true);
            EnemySlowBuff.isDebuff=true;
            return new[]{ProtectionBuff,SupportBuff,UltimateBuff,TetherBuff,SpeedPenaltyBuff,CooldownPenaltyBuff,EnemySlowBuff};
        }
        /// <summary>
        /// The magnitude flag makes a buff stackable and hidden at the same time. Its stack count
        /// encodes a value and is not shown as an icon.
        /// </summary>
        static BuffDef Buff(string name,Color c,Sprite s,bool magnitude=false)
        {
            BuffDef b=ScriptableObject.CreateInstance<BuffDef>();b.name=name;b.buffColor=c;b.iconSprite=s;b.canStack=magnitude;b.isHidden=magnitude;
            b.isDebuff=false;
            return b;
        }
        internal static void Initialize()
        {
            // Shutdown removes the same two handlers, so both methods must keep matching
            // subscriptions.
            R2API.RecalculateStatsAPI.GetStatCoefficients+=Stats;
            CharacterBody.onBodyStartGlobal+=BodyStarted;
        }
        internal static void Shutdown()
        {
            R2API.RecalculateStatsAPI.GetStatCoefficients-=Stats;
            CharacterBody.onBodyStartGlobal-=BodyStarted;
            BehemothShieldEmitter.ResetAll();
            BehemothEnemyControl.Reset();
        }
        static void BodyStarted(CharacterBody body)
        {
            if(NetworkServer.active)EnsureReceiver(body);
        }
        /// <summary>
        /// Safe to call repeatedly. An existing receiver is reused, and Attach returns early once
        /// it is registered. The first failure is logged, later ones are swallowed, and the
        /// exception never reaches the spawn event.
        /// </summary>
        internal static void EnsureReceiver(CharacterBody body)
        {
            if(!body||!body.healthComponent)return;
            try
            {
                BehemothShieldDamageReceiver r=body.GetComponent<BehemothShieldDamageReceiver>();
                if(!r)r=body.gameObject.AddComponent<BehemothShieldDamageReceiver>();
                r.Attach(body);
            }
            catch(Exception e)
            {
                if(!receiverError)
                {
                    receiverError=true;
                    BehemothPlugin.Log.LogError("Behemoth protection receiver could not attach; other spawn callbacks continue: "+e);
                }
            }
        }
        static void Stats(CharacterBody body,R2API.RecalculateStatsAPI.StatHookEventArgs args)
        {
            if(!body)return;
            // Either support or tether buff grants 25% more health and attack speed; having both
            // does not stack.
            if(Supported(body)){args.healthTotalMult*=1.25f;args.attackSpeedTotalMult*=1.25f;}
            // Penalty and slow buffs use stack count as a magnitude. When both speed buffs are
            // present, their multipliers compound.
            if(SpeedPenaltyBuff)args.moveSpeedTotalMult*=BehemothSupportRules.SpeedMultiplier(body.GetBuffCount(SpeedPenaltyBuff));
            if(CooldownPenaltyBuff)args.allSkills.cooldownMultiplier*=BehemothSupportRules.CooldownMultiplier(body.GetBuffCount(CooldownPenaltyBuff));
            if(EnemySlowBuff)args.moveSpeedTotalMult*=BehemothSupportRules.SpeedMultiplier(body.GetBuffCount(EnemySlowBuff));
        }
        /// <summary>
        /// Converts a percent into hundredths for stack counts. For example, 37.5 becomes 3750, 150
        /// clamps to 10000, and -5 becomes 0.
        /// </summary>
        internal static int Units(float percent)=>Mathf.RoundToInt(Mathf.Clamp(percent,0,100)*100);
        /// <summary>
        /// Server-only, and it skips unregistered buffs (index -1). It writes only when the count
        /// differs, which avoids redundant network updates.
        /// </summary>
        internal static void SetMagnitude(CharacterBody b,BuffDef buff,int units){if(NetworkServer.active&&b&&buff&&(int)buff.buffIndex!=-1&&b.GetBuffCount(buff)!=units)b.SetBuffCount(buff.buffIndex,units);}
        internal static bool Supported(CharacterBody b)=>b&&((SupportBuff&&b.HasBuff(SupportBuff))||(TetherBuff&&b.HasBuff(TetherBuff)));
        /// <summary>
        /// Requires a living target on the same team, excluding the source itself.
        /// </summary>
        internal static bool Allied(CharacterBody s,CharacterBody t)=>s&&t&&s!=t&&s.teamComponent&&t.teamComponent&&s.teamComponent.teamIndex==t.teamComponent.teamIndex&&t.healthComponent&&t.healthComponent.alive;
        /// <summary>
        /// None and Neutral teams never count as hostile, matching the storm's targeting rule.
        /// </summary>
        internal static bool Hostile(CharacterBody s,CharacterBody t)=>s&&t&&s!=t&&s.teamComponent&&t.teamComponent&&t.teamComponent.teamIndex!=s.teamComponent.teamIndex&&
            t.teamComponent.teamIndex!=TeamIndex.None&&t.teamComponent.teamIndex!=TeamIndex.Neutral&&t.healthComponent&&t.healthComponent.alive;
        internal static void Pulse(CharacterBody source)
        {
            if(!NetworkServer.active||!source||!SupportBuff)return;
            BehemothShieldEmitter emitter=source.GetComponent<BehemothShieldEmitter>();
            if(!emitter)return;
            // Iterates a copy of the body list. Only allies inside this emitter's area get a
            // receiver ensured and a 120 s support buff.
            foreach(CharacterBody allied in CharacterBody.readOnlyInstancesList.ToArray())
            if(Allied(source,allied)&&emitter.Contains(allied)){EnsureReceiver(allied);allied.AddTimedBuff(SupportBuff,120f);}
            BehemothFxMessage.Broadcast(BehemothFxKind.SupportPulse,source,source.corePosition,Vector3.zero,1,emitter.Radius,0,0,0);
        }
    }

    /// <summary>
    /// Registered directly into the HealthComponent's incoming-damage receiver array so it can
    /// modify or reject damage on the server before it applies.
    /// </summary>
    public sealed class BehemothShieldDamageReceiver : MonoBehaviour, RoR2.IOnIncomingDamageServerReceiver
    {
        CharacterBody body;

        /// <summary>
        /// Marks DamageInfo objects created here. When they re-enter OnIncomingDamageServer on
        /// another body, they pass through untouched instead of being halved, reflected or
        /// transferred again.
        /// </summary>
        static readonly HashSet<DamageInfo> generated=new HashSet<DamageInfo>();
        BehemothSideArmor armor;
        /// <summary>
        /// finally removes the mark even if TakeDamage throws, so the shared set cannot keep
        /// growing.
        /// </summary>
        static void ApplyGenerated(HealthComponent health,DamageInfo hit){generated.Add(hit);try{health.TakeDamage(hit);}finally{generated.Remove(hit);}}
        /// <summary>
        /// Reflects a share of the post-shield damage back at a hostile attacker. For example, 40
        /// reduced at 25% sends 10 with no procs and no crit.
        /// </summary>
        static void Reflect(CharacterBody source,DamageInfo original,float reduced)
        {
            CharacterBody attacker=original.attacker?original.attacker.GetComponent<CharacterBody>():null;
            if(!BehemothSupport.Hostile(source,attacker))return;
            float amount=reduced*Mathf.Clamp(BehemothSupportSettings.ReflectionPercent.Value,0,100)/100;
            if(!BehemothSupportRules.Finite(amount)||amount<=0)return;
            ApplyGenerated(attacker.healthComponent,new DamageInfo{damage=amount,attacker=source.gameObject,inflictor=source.gameObject,
                position=attacker.corePosition,force=Vector3.zero,crit=false,procCoefficient=0,damageType=DamageType.Generic,
                damageColorIndex=DamageColorIndex.Default});
        }
        /// <summary>
        /// Appends this receiver to the private array through reflection and drops null entries. A
        /// failed write throws, which EnsureReceiver catches.
        /// </summary>
        internal void Attach(CharacterBody owner)
        {
            body=owner;
            HealthComponent health=body?body.healthComponent:null;
            if(!health)return;
            IOnIncomingDamageServerReceiver[] old=BehemothApi.Get(health,"onIncomingDamageReceivers") as IOnIncomingDamageServerReceiver[];
            if(old!=null&&old.Contains(this))return;
            List<IOnIncomingDamageServerReceiver> list=(old??Array.Empty<IOnIncomingDamageServerReceiver>())
                .Where(x=>x!=null).ToList();
            list.Add(this);
            if(!BehemothApi.TrySet(health,"onIncomingDamageReceivers",list.ToArray()))throw new MissingMemberException("HealthComponent.onIncomingDamageReceivers");
        }
        /// <summary>
        /// The order matters: void damage may bypass armor and shield; side armor blocks fully; a
        /// shield protector halves the damage; support alone cuts it by a quarter.
        /// </summary>
        public void OnIncomingDamageServer(DamageInfo info)
        {
            if(!NetworkServer.active||!body||info==null||info.rejected||generated.Contains(info))return;
            bool bypass=BehemothSupportSettings.VoidBypass.Value&&BehemothVoidDamage.IsVoid(info);
            bool frontArmor=false;
            if(!bypass)
            {
                if(!armor)armor=body.GetComponent<BehemothSideArmor>();
                frontArmor=armor&&armor.Blocks(info);
                if(frontArmor)
                {
                    info.rejected=true;
                    info.damage=0;
                    info.force=Vector3.zero;
                    armor.ShowImpact(info.position);
                    return;
                }
                BehemothShieldEmitter emitter=BehemothShieldEmitter.Protector(body);
                if(emitter)
                {
                    // Example: a 100-damage hit becomes 50. With transfer enabled and the
                    // protected body not an emitter itself, the emitter takes those 50 and the
                    // original hit is rejected. Otherwise the body takes the 50 directly.
                    float reaching=info.damage*.5f;
                    if(BehemothSupportRules.Finite(reaching)&&reaching>0&&emitter.Body!=body&&
                       !body.GetComponent<BehemothShieldEmitter>()&&BehemothSupportSettings.TransferAlliedDamage.Value)
                    {
                        ApplyGenerated(emitter.Body.healthComponent,new DamageInfo{damage=reaching,attacker=info.attacker,inflictor=info.inflictor,
                            position=emitter.Body.corePosition,force=Vector3.zero,crit=info.crit,procCoefficient=0,
                            damageType=info.damageType,damageColorIndex=info.damageColorIndex});
                        info.damage=0;
                        info.rejected=true;
                        info.force=Vector3.zero;
                    }
                    else info.damage=reaching;
                    // Reflection is based on the halved amount even when the hit was transferred.
                    // The early return keeps the 25% support reduction from stacking with shield
                    // halving.
                    Reflect(emitter.Body,info,reaching);
                    return;
                }
            }
            // Example: 100 becomes 75 for a supported body without shield coverage, or for void
            // damage with the bypass enabled.
            if(BehemothSupport.Supported(body))info.damage*=.75f;
        }
        /// <summary>
        /// Removes this receiver from the array so a destroyed component is not left registered on
        /// the HealthComponent.
        /// </summary>
        void OnDestroy()
        {
            if(!body||!body.healthComponent)return;
            HealthComponent h=body.healthComponent;
            if(BehemothApi.Get(h,"onIncomingDamageReceivers") is IOnIncomingDamageServerReceiver[] arr)
                BehemothApi.TrySet(h,"onIncomingDamageReceivers",arr.Where(x=>x!=null&&x!=this).ToArray());
        }
    }
}
