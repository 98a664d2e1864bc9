/*
 * Three network messages carry piloting data for a ridable ally unit: a request goes from a
 * rider's client to the server, and a grant and a state snapshot go back to clients. Each message
 * is dropped unless its scope matches the current cast scope, and each is routed to the
 * BehemothPilotController on the rider object, found by net id. The seat component sits on the
 * ridden body. When a controller is assigned, the seat disables the master's AI behaviours and the
 * unit's orders and remembers their enabled flags so Release can restore them. While the unit is
 * driven, the server-side FixedUpdate copies the latest move and aim into the body's input bank.
 */
using System.Collections.Generic;using R2API.Networking.Interfaces;using RoR2;using RoR2.CharacterAI;using UnityEngine;using UnityEngine.Networking;
namespace NormeRix.Behemoth.Runtime010{
public sealed class BehemothPilotRequest:INetMessage,ISerializableObject{internal BehemothCastScope Scope;internal uint Rider,Target,Sequence;internal ulong Token;internal BehemothPilotAction Action;internal Vector3 Move,Aim,Point;internal bool Fire;
 /// <summary>
 /// Serialize and Deserialize must stay in the same field order and widths. Action travels as a
 /// single byte, so its enum values must fit in a byte.
 /// </summary>
 public void Serialize(NetworkWriter w){Scope.Write(w);w.Write(Rider);w.Write(Target);w.Write(Sequence);w.Write(Token);w.Write((byte)Action);w.Write(Move);w.Write(Aim);w.Write(Point);w.Write(Fire);}public void Deserialize(NetworkReader r){Scope=BehemothCastScope.Read(r);Rider=r.ReadUInt32();Target=r.ReadUInt32();Sequence=r.ReadUInt32();Token=r.ReadUInt64();Action=(BehemothPilotAction)r.ReadByte();Move=r.ReadVector3();Aim=r.ReadVector3();Point=r.ReadVector3();Fire=r.ReadBoolean();}
 /// <summary>
 /// This acts only on the server. A request from another scope, or one whose rider id resolves to
 /// no controller, is silently dropped.
 /// </summary>
 public void OnReceived(){if(!NetworkServer.active||!Scope.Matches(BehemothCastScope.Current))return;GameObject g=NetworkServer.FindLocalObject(new NetworkInstanceId(Rider));BehemothPilotController c=g?g.GetComponent<BehemothPilotController>():null;if(c)c.Receive(this,false);}}
public sealed class BehemothPilotGrant:INetMessage,ISerializableObject{internal BehemothCastScope Scope;internal uint Rider;internal ulong Token;public void Serialize(NetworkWriter w){Scope.Write(w);w.Write(Rider);w.Write(Token);}public void Deserialize(NetworkReader r){Scope=BehemothCastScope.Read(r);Rider=r.ReadUInt32();Token=r.ReadUInt64();}public void OnReceived(){if(NetworkServer.active||!Scope.Matches(BehemothCastScope.Current))return;GameObject g=ClientScene.FindLocalObject(new NetworkInstanceId(Rider));BehemothPilotController c=g?g.GetComponent<BehemothPilotController>():null;if(c)c.Grant(this);}}
public sealed class BehemothPilotState:INetMessage,ISerializableObject{internal BehemothCastScope Scope;internal uint Rider,Vehicle,Home,Revision;internal BehemothPilotMode Mode;internal bool Citizen,Locked,HasCitizenStats,HasCooldowns;internal float[] CitizenStats,Recharge;internal int[] Stocks;internal Vector3 Position,HomePosition;internal float TeleportRemaining;internal string Note;
 /// <summary>
 /// CitizenStats must hold at least 14 entries when its flag is set. Stocks and Recharge must each
 /// hold at least 4 entries when HasCooldowns is set. A null Note is sent as an empty string, and
 /// stocks are cast to uint.
 /// </summary>
 public void Serialize(NetworkWriter w){Scope.Write(w);w.Write(Rider);w.Write(Vehicle);w.Write(Home);w.Write(Revision);w.Write((byte)Mode);w.Write(Citizen);w.Write(Locked);w.Write(Position);w.Write(HomePosition);w.Write(TeleportRemaining);w.Write(Note??"");w.Write(HasCitizenStats);if(HasCitizenStats)for(int i=0;i<14;i++)w.Write(CitizenStats[i]);w.Write(HasCooldowns);if(HasCooldowns)for(int i=0;i<4;i++){w.Write((uint)Stocks[i]);w.Write(Recharge[i]);}}
 /// <summary>
 /// The arrays are allocated only when their flag arrives set, so readers must check
 /// HasCitizenStats and HasCooldowns before touching CitizenStats, Stocks or Recharge.
 /// </summary>
 public void Deserialize(NetworkReader r){Scope=BehemothCastScope.Read(r);Rider=r.ReadUInt32();Vehicle=r.ReadUInt32();Home=r.ReadUInt32();Revision=r.ReadUInt32();Mode=(BehemothPilotMode)r.ReadByte();Citizen=r.ReadBoolean();Locked=r.ReadBoolean();Position=r.ReadVector3();HomePosition=r.ReadVector3();TeleportRemaining=r.ReadSingle();Note=r.ReadString();HasCitizenStats=r.ReadBoolean();if(HasCitizenStats){CitizenStats=new float[14];for(int i=0;i<14;i++)CitizenStats[i]=r.ReadSingle();}HasCooldowns=r.ReadBoolean();if(HasCooldowns){Stocks=new int[4];Recharge=new float[4];for(int i=0;i<4;i++){Stocks[i]=(int)r.ReadUInt32();Recharge[i]=r.ReadSingle();}}}
 /// <summary>
 /// This applies only on clients. A mode byte above 2 is rejected, so an out-of-range enum read
 /// from the wire never reaches Apply.
 /// </summary>
 public void OnReceived(){if(NetworkServer.active||!Scope.Matches(BehemothCastScope.Current)||(byte)Mode>2)return;GameObject g=ClientScene.FindLocalObject(new NetworkInstanceId(Rider));BehemothPilotController p=g?g.GetComponent<BehemothPilotController>():null;if(p)p.Apply(this);}}
/// <summary>
/// The ai field maps each behaviour switched off during Assign to its earlier enabled flag.
/// Received is the Time.time of the latest input and feeds the freshness check in FixedUpdate.
/// </summary>
public sealed class BehemothPilotSeat:MonoBehaviour,IInteractable{readonly Dictionary<Behaviour,bool> ai=new Dictionary<Behaviour,bool>();internal BehemothPilotController Driver;internal Vector3 Move,Aim=Vector3.forward,AimPoint;internal bool Fire,HasAimPoint;internal float Received,NextTeleport;internal CharacterBody LockedTarget;
 internal CharacterBody Body{get{return GetComponent<CharacterBody>();}}internal BehemothAllyUnit Unit{get{return GetComponent<BehemothAllyUnit>();}}
 /// <summary>
 /// With a rig and model data, the view point sits 70% of the model height above the ground point,
 /// and never less than 1 unit; a height of 5 gives 3.5. Without them it falls back to the body's
 /// core, and then to the transform.
 /// </summary>
 internal Vector3 ViewPosition{get{BehemothAllyRig rig=GetComponent<BehemothAllyRig>();BehemothAllyModel model=Unit?BehemothAllyAssets.Data[Unit.Kind]:null;return rig&&model!=null?rig.GroundPoint+Vector3.up*Mathf.Max(1f,model.height*.7f):Body?Body.corePosition:transform.position;}}
 /// <summary>
 /// A controller that is still assigned but not in Driving mode, or that is driving another body,
 /// does not count as driving this seat.
 /// </summary>
 internal bool Driven{get{return Driver&&Driver.Mode==BehemothPilotMode.Driving&&Driver.Vehicle==Body;}}
 /// <summary>
 /// This is the gap from the rider's feet to the unit's footprint box in local space: the
 /// horizontal excess beyond half width and half length, plus the vertical excess beyond the full
 /// height. For width 6, length 8 and feet at local (5,0,4), the x gap is 2 and the z gap is 0,
 /// giving 2. Feet inside the box give 0.
 /// </summary>
 internal float Distance(CharacterBody rider){if(!rider||!Unit)return float.PositiveInfinity;BehemothAllyModel m=BehemothAllyAssets.Data[Unit.Kind];Vector3 p=transform.InverseTransformPoint(rider.footPosition);Vector2 h=new Vector2(Mathf.Max(0,Mathf.Abs(p.x)-m.width*.5f),Mathf.Max(0,Mathf.Abs(p.z)-m.length*.5f));return h.magnitude+Mathf.Max(0,Mathf.Abs(p.y)-m.height);}
 /// <summary>
 /// Boarding requires a boardable, living unit with no driver, and a living player-controlled rider
 /// on the same team. The rider must also have no passenger component, must have an eligible
 /// controller, and must be within 4 units.
 /// </summary>
 internal bool Available(CharacterBody rider){return Body&&Unit&&BehemothPilotingRules.Boardable(Unit.Kind)&&Body.healthComponent&&Body.healthComponent.alive&&rider&&rider.isPlayerControlled&&rider.healthComponent&&rider.healthComponent.alive&&rider.teamComponent&&Body.teamComponent&&rider.teamComponent.teamIndex==Body.teamComponent.teamIndex&&!Driver&&!rider.GetComponent<BehemothPassengerRider>()&&rider.GetComponent<BehemothPilotController>()&&rider.GetComponent<BehemothPilotController>().EligibleToBoard&&Distance(rider)<=4f;}
 /// <summary>
 /// Release runs first so that a previous assignment's behaviours are restored before new flags are
 /// recorded. Without it, behaviours that are already off would be stored as disabled and never
 /// switched back on.
 /// </summary>
 internal void Assign(BehemothPilotController p){Release();Driver=p;Received=Time.time;CharacterMaster master=Body?Body.master:null;if(master)foreach(Behaviour b in master.GetComponents<Behaviour>())if(b is BaseAI||b is AISkillDriver){ai[b]=b.enabled;b.enabled=false;}BehemothAllyOrders orders=GetComponent<BehemothAllyOrders>();if(orders){ai[orders]=orders.enabled;orders.enabled=false;}}
 /// <summary>
 /// Behaviours destroyed in the meantime are skipped. Zeroing the input bank's move vector stops
 /// the unit from continuing on the last command.
 /// </summary>
 internal void Release(){foreach(KeyValuePair<Behaviour,bool> pair in ai)if(pair.Key)pair.Key.enabled=pair.Value;ai.Clear();Driver=null;LockedTarget=null;Move=Vector3.zero;Fire=HasAimPoint=false;if(Body&&Body.inputBank)Body.inputBank.moveVector=Vector3.zero;}
 /// <summary>
 /// A dead or missing body ejects the driver. When input is stale, movement is zeroed and fire is
 /// cleared, but aim is still applied.
 /// </summary>
 void FixedUpdate(){if(!NetworkServer.active||!Driven)return;if(!Body||!Body.healthComponent||!Body.healthComponent.alive){Driver.Eject(true);return;}bool fresh=BehemothPilotingRules.Fresh(Time.time,Received);if(Body.inputBank){Body.inputBank.moveVector=fresh?Move:Vector3.zero;Body.inputBank.aimDirection=Aim;}if(!fresh)Fire=false;}
 public string GetContextString(Interactor activator){return "Drive "+(Unit?Unit.Kind.ToString():"tank")+" (P to exit)";}
 /// <summary>
 /// This uses the same Available check as boarding, so the prompt is disabled whenever any boarding
 /// condition fails.
 /// </summary>
 public Interactability GetInteractability(Interactor activator){return Available(activator?activator.GetComponent<CharacterBody>():null)?Interactability.Available:Interactability.Disabled;}
 /// <summary>
 /// Boarding starts only on the server, and only through the activator's own controller.
 /// </summary>
 public void OnInteractionBegin(Interactor activator){if(!NetworkServer.active||!activator)return;BehemothPilotController c=activator.GetComponent<BehemothPilotController>();if(c)c.Board(this);}
 public bool ShouldIgnoreSpherecastForInteractibility(Interactor activator){return false;}public bool ShouldShowOnScanner(){return true;}public bool ShouldProximityHighlight(){return false;}
 /// <summary>
 /// Disabling the seat ejects any server-side driver and then runs Release, so the disabled AI
 /// behaviours get their earlier flags back.
 /// </summary>
 void OnDisable(){if(NetworkServer.active&&Driver)Driver.Eject(true);Release();}
}
}
