/*
 * Decides which bodies may use deployment input and which deployment casts they may make, and
 * attaches the needed components to Megaron bodies. Megaron detection checks the body's name
 * token, an optional setting and a component matched by type name and namespace. Initialize hooks
 * body start events and also covers bodies that already exist; Shutdown removes the hook.
 */
using RoR2;
using System;
using UnityEngine;

namespace NormeRix.Behemoth.Runtime010 {
internal static class BehemothDeploymentOwners {
  static bool listening;
  /// <summary>
  /// When the MegaronDropZone setting is null, it counts as enabled.
  /// </summary>
  internal static bool IsMegaron(CharacterBody body) { if (!body || body.baseNameToken != "MEGARON_NAME" || BehemothSupportSettings.MegaronDropZone != null && !BehemothSupportSettings.MegaronDropZone.Value) return false;
    // The namespace must equal Megaron.RoR2Mod or sit beneath it; an ordinal prefix check on the
    // dotted form keeps lookalike names such as Megaron.RoR2ModX out.
    foreach (MonoBehaviour behaviour in body.GetComponents<MonoBehaviour>()) if (behaviour) { Type t = behaviour.GetType(); if (t.Name == "MegaronBodyDriver" && (t.Namespace == "Megaron.RoR2Mod" || t.Namespace != null && t.Namespace.StartsWith("Megaron.RoR2Mod.", StringComparison.Ordinal))) return true; } return false; }
  internal static bool Eligible(CharacterBody body) { return body && (BehemothApi.IsBehemoth(body.gameObject) || IsMegaron(body) || body.GetComponent<BehemothCitizenBody>()); }
  /// <summary>
  /// A Behemoth may place any kind, while citizens and Megaron are limited to drop zones and
  /// turrets.
  /// </summary>
  internal static bool Allowed(CharacterBody body, BehemothAllyKind kind) { return body && (BehemothApi.IsBehemoth(body.gameObject) || ((kind == BehemothAllyKind.DropZone || kind == BehemothAllyKind.Turret) && body.GetComponent<BehemothCitizenBody>()) || ((kind == BehemothAllyKind.DropZone || kind == BehemothAllyKind.Turret) && IsMegaron(body))); }
  /// <summary>
  /// Unlike Allowed, citizens are not granted any cast here.
  /// </summary>
  internal static bool CanCast(CharacterBody body, BehemothCastKind kind) { return body && (BehemothApi.IsBehemoth(body.gameObject) || ((kind == BehemothCastKind.DeployZone || kind == BehemothCastKind.DeployTurret) && IsMegaron(body))); }
  /// <summary>
  /// BlockCombat is read by name. Anything other than a true bool counts as closed.
  /// </summary>
  internal static bool OtherSelectorOpen(CharacterBody body) { if (!IsMegaron(body)) return false; foreach (MonoBehaviour map in body.GetComponents<MonoBehaviour>()) if (map && map.GetType().Name == "MegaronTeleportMap") { object value = BehemothApi.Get(map, "BlockCombat"); if (value is bool && (bool)value) return true; } return false; }
  /// <summary>
  /// The listening flag turns repeated Initialize calls into no-ops. Existing bodies are attached
  /// by hand because they started before the hook.
  /// </summary>
  internal static void Initialize() { if (listening) return; listening = true; CharacterBody.onBodyStartGlobal += Attach; foreach (CharacterBody body in CharacterBody.readOnlyInstancesList) Attach(body); }
  /// <summary>
  /// Existing components are kept, so repeated start events do not add duplicates.
  /// </summary>
  static void Attach(CharacterBody body) { if (!IsMegaron(body)) return; if (!body.GetComponent<BehemothSkillRuntime>()) body.gameObject.AddComponent<BehemothSkillRuntime>(); if (!body.GetComponent<BehemothDeploymentInput>()) body.gameObject.AddComponent<BehemothDeploymentInput>(); }
  internal static void Shutdown() { if (!listening) return; CharacterBody.onBodyStartGlobal -= Attach; listening = false; }
}
}
