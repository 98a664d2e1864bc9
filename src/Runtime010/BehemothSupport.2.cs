/*
 * Creates seven buff definitions and hooks stat recalculation and body spawn, so supported allies
 * gain health and attack speed while hidden stacking buffs carry percentage penalties. On the
 * server, shield emitters scan every 0.1 s. They refresh short protection and tether buffs on
 * allies inside their radius, pass hostiles to enemy control, and broadcast status each second so
 * clients can mirror radius and ultimate time. A receiver added to each HealthComponent's
 * incoming-damage array applies side armor, fortress gate and hub rules, then shield halving,
 * optional transfer to the generator and reflection. Hits it creates itself are tagged so they
 * pass through unprocessed.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using R2API;
namespace NormeRix.Behemoth.Runtime010 {
 internal static class BehemothSupport {
  /// <summary>
  /// Each stays null until CreateBuffs runs, which is why every use below checks the buff first.
  /// </summary>
  internal static BuffDef ProtectionBuff,SupportBuff,UltimateBuff,TetherBuff,SpeedPenaltyBuff,CooldownPenaltyBuff,EnemySlowBuff;
  /// <summary>
  /// Lets a failed receiver attachment be logged only once per session.
  /// </summary>
  static bool receiverError;
  internal static BuffDef[] CreateBuffs() {
   ProtectionBuff=Buff("BehemothShieldProtection",new Color(1f,.06f,.1f),BehemothAssets.StormIcon);
   SupportBuff=Buff("BehemothSupport25Percent",new Color(1f,.35f,.25f),BehemothAssets.TripleIcon);
   UltimateBuff=Buff("BehemothMassiveGeneration",Color.red,BehemothAssets.StormIcon);
   TetherBuff=Buff("BehemothTetherSupport",new Color(1f,.1f,.2f),BehemothAssets.TripleIcon);
   SpeedPenaltyBuff=Buff("BehemothGeneratorSpeedCost",Color.red,BehemothAssets.StormIcon,true);
   CooldownPenaltyBuff=Buff("BehemothGeneratorCooldownCost",Color.red,BehemothAssets.StormIcon,true);
   EnemySlowBuff=Buff("BehemothHostileSlow",Color.red,BehemothAssets.StormIcon,true); EnemySlowBuff.isDebuff=true;
   return new[] {ProtectionBuff,SupportBuff,UltimateBuff,TetherBuff,SpeedPenaltyBuff,CooldownPenaltyBuff,EnemySlowBuff};
  }
  /// <summary>
  /// Magnitude buffs are stackable and hidden so their stack count can hold a number, not a visible
  /// effect; the penalty buffs use it this way.
  /// </summary>
  static BuffDef Buff(string name,Color c,Sprite s,bool magnitude=false) {BuffDef x=ScriptableObject.CreateInstance<BuffDef>();x.name=name;x.buffColor=c;x.iconSprite=s;x.canStack=magnitude;x.isHidden=magnitude;x.isDebuff=false;return x;}
  internal static void Initialize() {RecalculateStatsAPI.GetStatCoefficients+=Stats;CharacterBody.onBodyStartGlobal+=BodyStarted;}
  internal static void Shutdown() {RecalculateStatsAPI.GetStatCoefficients-=Stats;CharacterBody.onBodyStartGlobal-=BodyStarted;BehemothShieldEmitter.ResetAll();BehemothEnemyControl.Reset();}
  static void BodyStarted(CharacterBody body) {if(NetworkServer.active)EnsureReceiver(body);}
  /// <summary>
  /// Reuses an existing receiver and relies on Attach returning early when already registered, so
  /// repeated calls add nothing. Exceptions are caught so one failing body does not break other
  /// spawn handlers.
  /// </summary>
  internal static void EnsureReceiver(CharacterBody body) {if(!body||!body.healthComponent)return;try{BehemothShieldDamageReceiver r=body.GetComponent<BehemothShieldDamageReceiver>();if(!r) r=body.gameObject.AddComponent<BehemothShieldDamageReceiver>();r.Attach(body);}
  catch(Exception e) {if(!receiverError) {receiverError=true;BehemothPlugin.Log.LogError("Behemoth protection receiver could not attach; other spawn callbacks continue: "+e);}}}
  static void Stats(CharacterBody body,RecalculateStatsAPI.StatHookEventArgs args) {
   if(!body) return;
   // Either buff alone grants the same 1.25 factors; having both does not stack them.
   if(Supported(body)) {args.healthTotalMult*=1.25f;args.attackSpeedTotalMult*=1.25f;}
   if(SpeedPenaltyBuff) args.moveSpeedTotalMult*=BehemothSupportRules.SpeedMultiplier(body.GetBuffCount(SpeedPenaltyBuff));
   if(CooldownPenaltyBuff) args.allSkills.cooldownMultiplier*=BehemothSupportRules.CooldownMultiplier(body.GetBuffCount(CooldownPenaltyBuff));
   // The enemy slow and the generator speed cost both multiply move speed, so a body carrying both
   // gets their product.
   if(EnemySlowBuff) args.moveSpeedTotalMult*=BehemothSupportRules.SpeedMultiplier(body.GetBuffCount(EnemySlowBuff));
  }
  /// <summary>
  /// Converts a percentage to stack units of hundredths after clamping: 12.34 gives 1234, 150 gives
  /// 10000, -5 gives 0.
  /// </summary>
  internal static int Units(float percent) {return Mathf.RoundToInt(Mathf.Clamp(percent,0f,100f)*100f);}
  /// <summary>
  /// Writes only on the server, for registered buffs, and only when the count differs, since
  /// FixedUpdate calls this every tick.
  /// </summary>
  internal static void SetMagnitude(CharacterBody b,BuffDef buff,int units) {if(NetworkServer.active&&b&&buff&&buff.buffIndex!=BuffIndex.None&&b.GetBuffCount(buff)!=units)b.SetBuffCount(buff.buffIndex,units);}
  internal static bool Supported(CharacterBody b) {return b&&((SupportBuff&&b.HasBuff(SupportBuff))||(TetherBuff&&b.HasBuff(TetherBuff)));}
  /// <summary>
  /// Excludes the source itself and dead targets.
  /// </summary>
  internal static bool Allied(CharacterBody s,CharacterBody t) {return s&&t&&s!=t&&s.teamComponent&&t.teamComponent&&s.teamComponent.teamIndex==t.teamComponent.teamIndex&&t.healthComponent&&t.healthComponent.alive;}
  /// <summary>
  /// Targets on the None or Neutral teams never count as hostile.
  /// </summary>
  internal static bool Hostile(CharacterBody s,CharacterBody t) {return s&&t&&s!=t&&s.teamComponent&&t.teamComponent&&t.teamComponent.teamIndex!=s.teamComponent.teamIndex&&t.teamComponent.teamIndex!=TeamIndex.None&&t.teamComponent.teamIndex!=TeamIndex.Neutral&&t.healthComponent&&t.healthComponent.alive;}
  internal static void Pulse(CharacterBody source) {
   if(!NetworkServer.active||!source||!SupportBuff) return;
   BehemothShieldEmitter a=source.GetComponent<BehemothShieldEmitter>();if(!a) return;
   // Runs over a copied list of all bodies; each ally inside the radius gets a receiver and a 120
   // s support buff.
   foreach(CharacterBody c in CharacterBody.readOnlyInstancesList.ToArray()) if(Allied(source,c)&&a.Contains(c)) {EnsureReceiver(c);c.AddTimedBuff(SupportBuff,120f);}
   BehemothFxMessage.Broadcast(BehemothFxKind.SupportPulse,source,source.corePosition,Vector3.zero,1f,a.Radius,0,0,0);
  }
 }

 public sealed class BehemothShieldDamageReceiver:MonoBehaviour,IOnIncomingDamageServerReceiver {
  CharacterBody body;
  BehemothSideArmor armor;
  /// <summary>
  /// Holds the hits made by ApplyGenerated while TakeDamage runs, so OnIncomingDamageServer skips
  /// them instead of halving, transferring or reflecting them again; finally removes the hit even
  /// if TakeDamage throws.
  /// </summary>
  static readonly HashSet<DamageInfo> generated=new HashSet<DamageInfo>();
  static void ApplyGenerated(HealthComponent health,DamageInfo hit) {generated.Add(hit);try{health.TakeDamage(hit);}finally{generated.Remove(hit);}}
  /// <summary>
  /// Reflects only at a hostile character attacker: reduced 40 with ReflectionPercent 25 deals 10,
  /// with zero proc coefficient and no crit.
  /// </summary>
  static void Reflect(CharacterBody source,DamageInfo original,float reduced) {CharacterBody a=original.attacker?original.attacker.GetComponent<CharacterBody>():null;if(!BehemothSupport.Hostile(source,a))return;float final=reduced*Mathf.Clamp(BehemothSupportSettings.ReflectionPercent.Value,0f,100f)/100f;if(!BehemothSupportRules.Finite(final)||final<=0f)return;ApplyGenerated(a.healthComponent,new DamageInfo{damage=final,attacker=source.gameObject,inflictor=source.gameObject,position=a.corePosition,force=Vector3.zero,crit=false,procCoefficient=0f,damageType=DamageType.Generic,damageColorIndex=DamageColorIndex.Default});}
  /// <summary>
  /// Reads the HealthComponent receiver array through BehemothApi, returns if this instance is
  /// already present, drops nulls, and appends itself. If the write fails it throws, which
  /// EnsureReceiver catches and logs.
  /// </summary>
  internal void Attach(CharacterBody owner) {body=owner;HealthComponent hc=body?body.healthComponent:null;if(!hc)return;IOnIncomingDamageServerReceiver[] existing=BehemothApi.Get(hc,"onIncomingDamageReceivers") as IOnIncomingDamageServerReceiver[];if(existing!=null&&existing.Contains(this))return;List<IOnIncomingDamageServerReceiver> receivers=((existing??Array.Empty<IOnIncomingDamageServerReceiver>()).Where(x=>x!=null).ToList());receivers.Add(this);if(!BehemothApi.TrySet(hc,"onIncomingDamageReceivers",receivers.ToArray()))throw new MissingMemberException("HealthComponent.onIncomingDamageReceivers");}
  public void OnIncomingDamageServer(DamageInfo info) {
   // Rejected hits and self-generated hits are left untouched.
   if(!NetworkServer.active||!body||info==null||info.rejected||generated.Contains(info))return;
   // With VoidBypass on, void damage skips armor, fortress and shield handling and only meets the
   // support reduction below.
   if(!(BehemothSupportSettings.VoidBypass.Value&&BehemothVoidDamage.IsVoid(info))) {
    if(!armor) armor=body.GetComponent<BehemothSideArmor>();
    // A side-armor block fully rejects the hit before any fortress or shield rule is checked.
    if(armor&&armor.Blocks(info)){info.rejected=true;info.damage=0f;info.force=Vector3.zero;armor.ShowImpact(info.position);return;}
    if(BehemothFortressManager.BlocksGateDamage(body,info)){info.damage=0f;info.rejected=true;info.force=Vector3.zero;return;}
    // Hub damage drops to 45 % (100 becomes 45) and returns, so shield and support reductions do
    // not add to it.
    if(BehemothFortressManager.InHub(body)){info.damage*=.45f;return;}
    BehemothShieldEmitter protector=BehemothShieldEmitter.Protector(body);
    // Halves the hit (80 to 40). For an ally without an enabled emitter of its own, and with
    // transfer on, the 40 goes to the generator as a generated hit and the original is rejected.
    // Otherwise the body takes 40. Reflection uses 40 in both cases.
    if(protector){float reduced=info.damage*.5f;if(BehemothSupportRules.Finite(reduced)&&reduced>0f&&protector.Body!=body&&(!body.GetComponent<BehemothShieldEmitter>()||!body.GetComponent<BehemothShieldEmitter>().enabled)&&BehemothSupportSettings.TransferAlliedDamage.Value){ApplyGenerated(protector.Body.healthComponent,new DamageInfo{damage=reduced,attacker=info.attacker,inflictor=info.inflictor,position=protector.Body.corePosition,force=Vector3.zero,crit=info.crit,procCoefficient=0f,damageType=info.damageType,damageColorIndex=info.damageColorIndex});info.damage=0f;info.rejected=true;info.force=Vector3.zero;} else info.damage=reduced;Reflect(protector.Body,info,reduced);return;}
   }
   // Reached only when no branch above returned; supported bodies take 75 % of the hit.
   if(BehemothSupport.Supported(body)) info.damage*=.75f;
  }
  /// <summary>
  /// Removes this receiver from the HealthComponent array, dropping nulls as well.
  /// </summary>
  void OnDestroy() {if(!body||!body.healthComponent)return;HealthComponent hc=body.healthComponent;IOnIncomingDamageServerReceiver[] existing=BehemothApi.Get(hc,"onIncomingDamageReceivers") as IOnIncomingDamageServerReceiver[];if(existing!=null)BehemothApi.TrySet(hc,"onIncomingDamageReceivers",existing.Where(x=>x!=null&&x!=this).ToArray());}
 }

 public sealed class BehemothShieldEmitter:MonoBehaviour {
  internal CharacterBody Body; float lastToggle=-1f,ultimateUntil,nextScan,nextHeartbeat;
  /// <summary>
  /// Registry of enabled emitters, queried by Protector and Controls.
  /// </summary>
  static readonly HashSet<BehemothShieldEmitter> active=new HashSet<BehemothShieldEmitter>();
  /// <summary>
  /// The remote fields mirror server status on clients and are filled by ReceiveStatus;
  /// normalEnabled is the server's toggle state.
  /// </summary>
  float remoteUntil,remoteRadius; bool normalEnabled,remoteKnown;
  internal bool Alive {get{return Body&&Body.healthComponent&&Body.healthComponent.alive;}}
  internal float UltimateRemaining {get{if(!NetworkServer.active)return Mathf.Max(0f,remoteUntil-Time.time);return Mathf.Max(0f,ultimateUntil-Time.time);}}
  internal bool ShieldActive {get{
   if(!Alive)return false;
   // A client that has not yet received status assumes the configured starting state.
   if(!NetworkServer.active)return remoteKnown?remoteRadius>0f:BehemothSupportSettings.StartShieldOn.Value;
   return normalEnabled||UltimateRemaining>0f;
  }}
  /// <summary>
  /// On the server during an ultimate, the larger of the shield and ultimate radii applies. Clients
  /// use the mirrored radius once known. An inactive shield has radius 0.
  /// </summary>
  internal float Radius {get{return ShieldActive?(NetworkServer.active?(UltimateRemaining>0f?Mathf.Max(BehemothSupportSettings.ShieldRadius.Value,BehemothSupportSettings.UltimateRadius.Value):BehemothSupportSettings.ShieldRadius.Value):remoteKnown?remoteRadius:BehemothSupportSettings.ShieldRadius.Value):0f;}}
  void OnEnable(){Body=GetComponent<CharacterBody>();normalEnabled=BehemothSupportSettings.StartShieldOn.Value;active.Add(this);}
  /// <summary>
  /// The server adds a damage receiver and side armor and sets penalties. The visual is added only
  /// when a graphics device exists.
  /// </summary>
  void Start(){if(NetworkServer.active){BehemothSupport.EnsureReceiver(Body);if(!GetComponent<BehemothSideArmor>())gameObject.AddComponent<BehemothSideArmor>();SyncPenalty();} if(SystemInfo.graphicsDeviceType!=UnityEngine.Rendering.GraphicsDeviceType.Null)gameObject.AddComponent<BehemothShieldVisual>();}
  internal bool Contains(CharacterBody target){return ShieldActive&&target&&BehemothSupportRules.Inside(Body.corePosition.x,Body.corePosition.y,Body.corePosition.z,target.corePosition.x,target.corePosition.y,target.corePosition.z,Radius);}
  /// <summary>
  /// Picks the nearest emitter whose radius contains the target and whose body is allied, or is the
  /// target itself when ProtectGenerator is on. Equal distances go to the lower instance ID, so the
  /// choice is repeatable.
  /// </summary>
  internal static BehemothShieldEmitter Protector(CharacterBody t) {BehemothShieldEmitter best=null;float score=float.PositiveInfinity;foreach(BehemothShieldEmitter a in active) if(a&&(BehemothSupport.Allied(a.Body,t)||(a.Body==t&&BehemothSupportSettings.ProtectGenerator.Value))&&a.Contains(t)) {float d=(a.Body.corePosition-t.corePosition).sqrMagnitude;if(!best||d<score||d==score&&a.GetInstanceID()<best.GetInstanceID()){best=a;score=d;}}return best;}
  internal static bool Protects(CharacterBody t){return Protector(t);}
  /// <summary>
  /// True when any emitter hostile to the target has it inside its radius.
  /// </summary>
  internal static bool Controls(CharacterBody t) {foreach(BehemothShieldEmitter a in active) if(a&&BehemothSupport.Hostile(a.Body,t)&&a.Contains(t))return true;return false;}
  /// <summary>
  /// Ignores toggles within 0.25 s of the last. It always cancels the ultimate and sets the normal
  /// state opposite to the current active state, so toggling during an ultimate turns the shield
  /// off. Resetting nextHeartbeat forces a broadcast on the next tick.
  /// </summary>
  internal void ToggleShield() {if(!NetworkServer.active||!Alive||Time.time-lastToggle<0.25f)return;lastToggle=Time.time;bool was=ShieldActive;ultimateUntil=0f;normalEnabled=!was;nextHeartbeat=0f;SyncPenalty();if(BehemothSupport.UltimateBuff)BehemothSupport.SetMagnitude(Body,BehemothSupport.UltimateBuff,0);}
  /// <summary>
  /// Starts the ultimate timer and buff, pulses support at once, and schedules an immediate status
  /// broadcast.
  /// </summary>
  internal void ActivateUltimate() {if(!NetworkServer.active||!Alive)return;ultimateUntil=Time.time+BehemothSupportSettings.UltimateDuration.Value;if(BehemothSupport.UltimateBuff)Body.AddTimedBuff(BehemothSupport.UltimateBuff,BehemothSupportSettings.UltimateDuration.Value);BehemothSupport.Pulse(Body);nextHeartbeat=0f;SyncPenalty();}
  /// <summary>
  /// Negative radius or time values are clamped to zero.
  /// </summary>
  internal void ReceiveStatus(float radius,float remaining) {remoteKnown=true;remoteRadius=Mathf.Max(0f,radius);remoteUntil=Time.time+Mathf.Max(0f,remaining);}
  /// <summary>
  /// Penalty stacks follow the shield state; an inactive shield sets both to zero.
  /// </summary>
  void SyncPenalty() {BehemothSupport.SetMagnitude(Body,BehemothSupport.SpeedPenaltyBuff,ShieldActive?BehemothSupport.Units(BehemothSupportSettings.ShieldSpeedPenalty.Value):0);BehemothSupport.SetMagnitude(Body,BehemothSupport.CooldownPenaltyBuff,ShieldActive?BehemothSupport.Units(BehemothSupportSettings.ShieldCooldownPenalty.Value):0);}
  void FixedUpdate() {
   if(!NetworkServer.active||!Body)return;SyncPenalty();
   // Protection and tether buffs last 0.2 s while scans run every 0.1 s, so they lapse about two
   // scans after an ally leaves the radius. Enemy control entries are pruned after each scan.
   if(Time.time>=nextScan) {nextScan=Time.time+0.1f;if(Alive)BehemothSupport.EnsureReceiver(Body);if(ShieldActive)foreach(CharacterBody a in CharacterBody.readOnlyInstancesList.ToArray())if(Contains(a)){if(BehemothSupport.Allied(Body,a)){BehemothSupport.EnsureReceiver(a);if(BehemothSupport.ProtectionBuff)a.AddTimedBuff(BehemothSupport.ProtectionBuff,0.2f);if(UltimateRemaining>0f&&BehemothSupport.TetherBuff)a.AddTimedBuff(BehemothSupport.TetherBuff,0.2f);}else if(BehemothSupportSettings.EnemyControlEnabled.Value&&BehemothSupport.Hostile(Body,a))BehemothEnemyControl.Touch(a);}BehemothEnemyControl.Prune();}
   // Status goes out once a second, carrying remaining ultimate time and current radius.
   if(Time.time>=nextHeartbeat){nextHeartbeat=Time.time+1f;BehemothFxMessage.Broadcast(BehemothFxKind.ShieldStatus,Body,Body.corePosition,Vector3.zero,UltimateRemaining,Radius,0,0,0);}
  }
  /// <summary>
  /// Leaves the registry and clears both timers and the toggle. Since ShieldActive is then false,
  /// SyncPenalty zeroes the penalty stacks on the server.
  /// </summary>
  void OnDisable(){active.Remove(this);ultimateUntil=remoteUntil=0f;normalEnabled=false;if(NetworkServer.active)SyncPenalty();}
  /// <summary>
  /// Only empties the registry; emitters stay attached to their bodies.
  /// </summary>
  internal static void ResetAll(){active.Clear();}
 }
}
