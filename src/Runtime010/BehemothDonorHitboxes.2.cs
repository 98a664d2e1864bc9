/*
 * Strips every HurtBox under a model, including inactive children, then the distinct colliders
 * they sat on; colliders are gathered first because the HurtBoxes are destroyed before them.
 */
using RoR2;
using System.Linq;
using UnityEngine;
namespace NormeRix.Behemoth.Runtime010 {
internal static class BehemothDonorHitboxes {
    internal static void Remove(Transform model) {
        var hurtBoxes=model.GetComponentsInChildren<HurtBox>(true);
        var colliders=hurtBoxes.Select(h=>h.GetComponent<Collider>()).Where(c=>c).Distinct().ToArray();
        foreach(var hurtBox in hurtBoxes)Object.DestroyImmediate(hurtBox);
        foreach(var collider in colliders)Object.DestroyImmediate(collider);
    }
}
}
