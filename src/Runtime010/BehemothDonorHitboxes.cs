/*
 * Server helpers for donor models and enemy control. Remove strips hit targets from a model. Touch
 * keeps a short-lived slow lease on an enemy and stuns it at most once per configured interval.
 * The lease component drops the slow and destroys itself once touches stop, or once the body dies
 * or leaves shield control. Prune forgets stun timers for bodies in the same states, and Reset
 * forgets them all.
 */
using System.Linq;
using UnityEngine;
using RoR2;

namespace NormeRix.Behemoth.Runtime010;

internal static class BehemothDonorHitboxes
{
    // Destroy the donor HurtBoxes and the colliders they sit on, so donor geometry adds no hit targets.
    internal static void Remove(Transform model)
    {
        // Includes inactive children.
        var boxes = model.GetComponentsInChildren<HurtBox>(true);
        // Colliders are gathered before the HurtBoxes are destroyed, and Distinct destroys a
        // shared collider only once.
        var colliders = boxes.Select(h => h.GetComponent<Collider>()).Where(c => c).Distinct().ToArray();
        foreach (var h in boxes) Object.DestroyImmediate(h);
        foreach (var c in colliders) Object.DestroyImmediate(c);
    }
}

internal static class BehemothEnemyControl
{
    private static readonly System.Collections.Generic.Dictionary<RoR2.CharacterBody, float> nextStun = new();
    internal static void Touch(RoR2.CharacterBody target)
    {
        if (!UnityEngine.Networking.NetworkServer.active || !target || !target.healthComponent || !target.healthComponent.alive) return;
        var lease = target.GetComponent<BehemothEnemySlowLease>();
        if (!lease) lease = target.gameObject.AddComponent<BehemothEnemySlowLease>();
        lease.Touch(target);
        // A first touch only starts the timer, so the earliest stun comes one interval after first
        // contact.
        if (!nextStun.TryGetValue(target, out var next)) { nextStun[target] = UnityEngine.Time.time + BehemothSupportSettings.EnemyStunInterval.Value; return; }
        if (UnityEngine.Time.time < next) return;
        // Enemies that explicitly cannot be stunned are skipped.
        nextStun[target] = UnityEngine.Time.time + BehemothSupportSettings.EnemyStunInterval.Value;
        var setState = target.GetComponent<RoR2.SetStateOnHurt>();
        if (setState && BehemothApi.Get(setState, "canBeStunned") is bool m && !m) return;
        if (setState) setState.SetStun(BehemothSupportSettings.EnemyStunDuration.Value);
    }
    internal static void Prune()
    {
        // Keys are copied so entries can be removed while iterating.
        foreach (var body in nextStun.Keys.ToArray()) if (!body || !body.healthComponent || !body.healthComponent.alive || !BehemothShieldEmitter.Controls(body)) nextStun.Remove(body);
    }
    internal static void Reset() => nextStun.Clear();
}
public sealed class BehemothEnemySlowLease : UnityEngine.MonoBehaviour
{
    private RoR2.CharacterBody body;
    private float until;
    /// <summary>
    /// Each touch pushes expiry 0.25 s ahead, so the slow lasts only while touches keep coming.
    /// </summary>
    internal void Touch(RoR2.CharacterBody owner) { body = owner; until = UnityEngine.Time.time + 0.25f; BehemothSupport.SetMagnitude(body, BehemothSupport.EnemySlowBuff, BehemothSupport.Units(BehemothSupportSettings.EnemySlow.Value)); }
    private void FixedUpdate() { if (!UnityEngine.Networking.NetworkServer.active) return;
        if (!body || !body.healthComponent || !body.healthComponent.alive || UnityEngine.Time.time >= until || !BehemothShieldEmitter.Controls(body)) { BehemothSupport.SetMagnitude(body, BehemothSupport.EnemySlowBuff, 0); UnityEngine.Object.Destroy(this); } }
}
