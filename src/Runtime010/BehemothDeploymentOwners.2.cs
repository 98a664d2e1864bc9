/*
 * Decides which bodies may deploy allies: Behemoth bodies may use every kind, and bodies
 * recognized as Megaron may use turrets and drop zones only. Initialize subscribes to body start
 * and also scans bodies that already exist, giving each Megaron body a skill runtime and an input
 * component. The listening flag makes Initialize and Shutdown safe to call more than once.
 */
using System;
using RoR2;
using UnityEngine;
#nullable disable
namespace NormeRix.Behemoth.Runtime010;

internal static class BehemothDeploymentOwners
{
  private static bool listening;

  internal static bool IsMegaron(CharacterBody body)
  {
    // A null setting counts as enabled; only an explicit false turns Megaron support off.
    if (!body || body.baseNameToken != "MEGARON_NAME" || BehemothSupportSettings.MegaronDropZone != null && !BehemothSupportSettings.MegaronDropZone.Value)
      return false;
    foreach (MonoBehaviour monoBehaviour in body.GetComponents<MonoBehaviour>())
    {
      if (!(bool) (UnityEngine.Object) monoBehaviour)
      {
        continue;
      }
      Type type = ((object) monoBehaviour).GetType();
      // The driver is matched by type name and namespace (exact, or a sub-namespace) through
      // reflection, so no compile-time reference to that assembly is needed.
      if (type.Name == "MegaronBodyDriver" && (type.Namespace == "Megaron.RoR2Mod" || type.Namespace != null && type.Namespace.StartsWith("Megaron.RoR2Mod.", StringComparison.Ordinal)))
        return true;
    }
    return false;
  }

  internal static bool Eligible(CharacterBody body)
  {
    return (bool) (UnityEngine.Object) body && (BehemothApi.IsBehemoth(((Component) body).gameObject) || BehemothDeploymentOwners.IsMegaron(body));
  }

  internal static bool Allowed(CharacterBody body, BehemothAllyKind kind)
  {
    return (bool) (UnityEngine.Object) body && (BehemothApi.IsBehemoth(((Component) body).gameObject) || (kind == BehemothAllyKind.DropZone || kind == BehemothAllyKind.Turret) && BehemothDeploymentOwners.IsMegaron(body));
  }

  internal static bool CanCast(CharacterBody body, BehemothCastKind kind)
  {
    return (bool) (UnityEngine.Object) body && (BehemothApi.IsBehemoth(((Component) body).gameObject) || (kind == BehemothCastKind.DeployZone || kind == BehemothCastKind.DeployTurret) && BehemothDeploymentOwners.IsMegaron(body));
  }

  /// <summary>
  /// BlockCombat is read reflectively; a missing, non-bool or false value does not count as open.
  /// </summary>
  internal static bool OtherSelectorOpen(CharacterBody body)
  {
    if (!BehemothDeploymentOwners.IsMegaron(body))
      return false;
    foreach (MonoBehaviour monoBehaviour in body.GetComponents<MonoBehaviour>())
    {
      if ((bool) (UnityEngine.Object) monoBehaviour && ((object) monoBehaviour).GetType().Name == "MegaronTeleportMap" && BehemothApi.Get((object) monoBehaviour, "BlockCombat") is bool flag && flag)
        return true;
    }
    return false;
  }

  internal static void Initialize()
  {
    if (BehemothDeploymentOwners.listening)
      return;
    BehemothDeploymentOwners.listening = true;
    CharacterBody.onBodyStartGlobal += new Action<CharacterBody>(BehemothDeploymentOwners.Attach);
    foreach (CharacterBody instances in CharacterBody.readOnlyInstancesList)
      BehemothDeploymentOwners.Attach(instances);
  }

  /// <summary>
  /// Each component is added only if absent, so the initial scan and the start event never
  /// duplicate it.
  /// </summary>
  private static void Attach(CharacterBody body)
  {
    if (!BehemothDeploymentOwners.IsMegaron(body))
      return;
    if (!(bool) (UnityEngine.Object) ((Component) body).GetComponent<BehemothSkillRuntime>())
      ((Component) body).gameObject.AddComponent<BehemothSkillRuntime>();
    if ((bool) (UnityEngine.Object) ((Component) body).GetComponent<BehemothDeploymentInput>())
      return;
    body.gameObject.AddComponent<BehemothDeploymentInput>();
  }

  internal static void Shutdown()
  {
    if (!BehemothDeploymentOwners.listening)
      return;
    // Unsubscribing does not remove components already attached to bodies.
    CharacterBody.onBodyStartGlobal -= new Action<CharacterBody>(BehemothDeploymentOwners.Attach);
    BehemothDeploymentOwners.listening = false;
  }
}
