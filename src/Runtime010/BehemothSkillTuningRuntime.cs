/*
 * Once per second the server sends the four cooldowns from config: primary, secondary, utility and
 * special, in that order. It applies them locally and sends them to clients, which apply them only
 * while their cast scope matches. Apply sets baseRechargeInterval on the runtime skill defs only
 * after every value passes validation. When a value changes, it marks stats dirty on each body
 * that has a Behemoth driver.
 */
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
namespace NormeRix.Behemoth.Runtime010 {
 public sealed class BehemothSkillTuningMessage : INetMessage, ISerializableObject {
  internal BehemothCastScope Scope; internal float Primary,Secondary,Utility,Special;
  /// <summary>
  /// Field order must match Deserialize exactly.
  /// </summary>
  public void Serialize(NetworkWriter w){ Scope.Write(w); w.Write(Primary); w.Write(Secondary); w.Write(Utility); w.Write(Special); }
  public void Deserialize(NetworkReader r){ Scope=BehemothCastScope.Read(r); Primary=r.ReadSingle(); Secondary=r.ReadSingle(); Utility=r.ReadSingle(); Special=r.ReadSingle(); }
  public void OnReceived(){ if(!NetworkServer.active&&Scope.Matches(BehemothCastScope.Current))Apply(); }
  /// <summary>
  /// All-or-nothing: every value must be finite and within [0.1, 600], so a single 0.05 rejects the
  /// whole message. Unchanged values do not trigger the stat refresh.
  /// </summary>
  internal void Apply(){ var defs=BehemothContent.RuntimeSkills; if(defs==null||defs.Length!=4)return; float[] values={Primary,Secondary,Utility,Special}; bool changed=false; for(int i=0;i<4;i++)if(!BehemothSupportRules.Finite(values[i])||values[i]<0.1f||values[i]>600)return; for(int i=0;i<4;i++)if(!Mathf.Approximately(defs[i].baseRechargeInterval,values[i])){defs[i].baseRechargeInterval=values[i];changed=true;} if(changed) foreach(var b in CharacterBody.readOnlyInstancesList)if(b&&b.GetComponent<BehemothBodyDriver>())b.MarkAllStatsDirty();}
 }
 /// <summary>
 /// Throttled to once per second of unscaled time; the host applies the message itself because the
 /// send targets clients only.
 /// </summary>
 public sealed class BehemothSkillTuningDriver : MonoBehaviour { float next; void Update(){ if(!NetworkServer.active||Time.unscaledTime<next)return; next=Time.unscaledTime+1; var msg=new BehemothSkillTuningMessage{Scope=BehemothCastScope.Current,Primary=BehemothSupportSettings.LightningCooldown.Value,Secondary=BehemothSupportSettings.SupportCooldown.Value,Utility=BehemothConfig.TeleportCooldown.Value,Special=BehemothSupportSettings.UltimateCooldown.Value}; msg.Apply(); msg.Send(NetworkDestination.Clients);} }
}
