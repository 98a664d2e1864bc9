/*
 * Server-side crowd control for enemy bodies: each touch refreshes a short slow lease and, on a
 * per-body timer, stuns the target. Prune and Reset keep the timer table limited to live bodies
 * the shield emitter still controls.
 */
using BepInEx.Configuration; using RoR2; using System.Collections.Generic; using System.Linq; using UnityEngine; using UnityEngine.Networking;
namespace NormeRix.Behemoth.Runtime010 {
internal static class BehemothEnemyControl {
    static readonly Dictionary<CharacterBody,float> nextStun=new Dictionary<CharacterBody,float>();
    internal static void Touch(CharacterBody target) {
        if(!NetworkServer.active||!target||!target.healthComponent||!target.healthComponent.alive)return;
        var slow=target.GetComponent<BehemothEnemySlowLease>();if(!slow)slow=target.gameObject.AddComponent<BehemothEnemySlowLease>();slow.Touch(target);
        // A body's first touch only starts its timer, so the first stun comes one stun interval
        // later.
        if(!nextStun.TryGetValue(target,out float due)){nextStun[target]=Time.time+BehemothSupportSettings.EnemyStunInterval.Value;return;}
        if(Time.time<due)return;nextStun[target]=Time.time+BehemothSupportSettings.EnemyStunInterval.Value;
        // Bodies whose reaction component reports canBeStunned as false are never stunned.
        var reaction=target.GetComponent<SetStateOnHurt>();if(reaction&&BehemothApi.Get(reaction,"canBeStunned") is bool value&&!value)return;
        if(reaction)reaction.SetStun(BehemothSupportSettings.EnemyStunDuration.Value);
    }
    internal static void Prune(){foreach(var body in nextStun.Keys.ToArray())if(!body||!body.healthComponent||!body.healthComponent.alive||!BehemothShieldEmitter.Controls(body))nextStun.Remove(body);}
    internal static void Reset() => nextStun.Clear();
}
public sealed class BehemothEnemySlowLease:MonoBehaviour {
    CharacterBody body; float until;
    internal void Touch(CharacterBody owner) {
        // The slow lasts 0.25 s past the latest touch.
        body=owner;until=Time.time+.25f;
        BehemothSupport.SetMagnitude(body,BehemothSupport.EnemySlowBuff,BehemothSupport.Units(BehemothSupportSettings.EnemySlow.Value));
    }
    void FixedUpdate() {
        if(!NetworkServer.active)return;
        // Keeps the slow while the body is alive, touched recently and still controlled; otherwise
        // clears the buff and removes itself.
        if(body&&body.healthComponent&&body.healthComponent.alive&&Time.time<until&&BehemothShieldEmitter.Controls(body))return;
        BehemothSupport.SetMagnitude(body,BehemothSupport.EnemySlowBuff,0);Destroy(this);
    }
}
}
