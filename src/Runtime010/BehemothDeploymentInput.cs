/*
 * Handles the local player's input for placing allied units. The G, H and J keys open a targeting
 * mode for a turret, a medium unit or a drop zone, and a ring on the ground previews the aimed
 * spot. A second press of the same key sends a cast request through BehemothSkillRuntime.Begin.
 * The selecting and pending flags, together with the button gate, feed Blocking so that other code
 * can hold back input. Server results come in through Reply, and counts and cooldowns through
 * Status; OnGUI shows both in a text box near the bottom of the screen.
 */
using RoR2;
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace NormeRix.Behemoth.Runtime010 {
public sealed class BehemothDeploymentInput : MonoBehaviour {
  readonly BehemothInputGate gate = new BehemothInputGate();
  /// <summary>
  /// point keeps the last ground hit even after the aim misses; valid is what marks whether it can
  /// be used.
  /// </summary>
  CharacterBody body; bool selecting, pending, valid; BehemothAllyKind kind; Vector3 point; LineRenderer ring;
  float requestedAt;
  uint turretsPlaced;
  /// <summary>
  /// charges shows 3 until the first Status arrives.
  /// </summary>
  string notice = ""; string placementNote = "Aim at solid ground."; byte charges = 3;
  float spawnInterval = 30f;
  /// <summary>
  /// statusScope and statusSequence let Status drop updates that are out of order.
  /// </summary>
  bool hasStatus; uint statusSequence; BehemothCastScope statusScope;
  byte reservedZones; uint mapZones; byte turrets; byte medium; byte zoneTanks;
  bool zoneUsed;
  float chargeUntil, mediumUntil;
  byte activeZones;

  /// <summary>
  /// Input is handled only on the client with authority over a player-controlled body that
  /// BehemothDeploymentOwners accepts.
  /// </summary>
  internal bool Local { get { return body && body.hasEffectiveAuthority && body.isPlayerControlled && BehemothDeploymentOwners.Eligible(body); } }
  internal bool Blocking { get { return selecting || pending || gate.Blocked(Time.frameCount); } }
  void Awake() { body = GetComponent<CharacterBody>(); }
  bool FullControls { get { return body && BehemothApi.IsBehemoth(gameObject); } }
  bool Available() {
    // Input is refused while the game is paused (timeScale at or below 0) or the cursor is
    // visible.
    if (!Local || !Run.instance || !body.healthComponent || !body.healthComponent.alive || Time.timeScale <= 0f || Cursor.visible) return false;
    // A local user driving this body with an open cursor (a menu or chat) also suspends input.
    foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList) if (user.cachedBody == body && user.eventSystem && user.eventSystem.cursorOpenerCount > 0) return false;
    EventSystem events = EventSystem.current; GameObject selected = events ? events.currentSelectedGameObject : null;
    // Typing into a focused Unity or TextMesh Pro input field must not trigger the G/H/J keys.
    if (selected && (selected.GetComponent<InputField>() || selected.GetComponent<TMP_InputField>())) return false;
    BehemothTeleportMap map = GetComponent<BehemothTeleportMap>();
    // Both this mod's teleport map and the Megaron selector read through OtherSelectorOpen can
    // take priority.
    return (!map || !map.BlockCombat) && !BehemothDeploymentOwners.OtherSelectorOpen(body);
  }
  void Update() {
    // Buttons are observed before the availability check, so the gate sees every frame even while
    // input is suspended.
    InputBankTest input = body ? body.inputBank : null; gate.ObserveButtons(Time.frameCount, Input.GetMouseButton(0) || Input.GetMouseButton(1) || (input && (input.skill1.down || input.skill2.down || input.skill4.down)));
    if (!Available()) { if (selecting || pending) Cancel(); return; }
    // While a request is in flight, input waits up to 5 s of unscaled time for Reply. After that,
    // pending clears and selecting keeps its value.
    if (pending) { if (Time.unscaledTime - requestedAt > 5f) { pending = false; notice = "No server response; try again."; } return; }
    if (Input.GetKeyDown(KeyCode.Escape) || (FullControls && Input.GetMouseButtonDown(1))) { Cancel(); return; }
    // This refresh lets Press judge validity against this frame's aim. The second refresh below
    // runs because Press may have switched kind, and that changes the range.
    if (selecting) RefreshTarget();
    if (BehemothDeploymentOwners.Allowed(body, BehemothAllyKind.Turret) && Input.GetKeyDown(KeyCode.G)) Press(BehemothAllyKind.Turret);
    if (FullControls && Input.GetKeyDown(KeyCode.H)) Press(BehemothAllyKind.Medium);
    // J is offered to every eligible body. Drop zones are allowed for all three owner types.
    if (Input.GetKeyDown(KeyCode.J)) Press(BehemothAllyKind.DropZone);
    if (!selecting) return; RefreshTarget(); ShowRing(valid);
  }
  void RefreshTarget() {
    // Range depends on kind. A ray that hits nothing within range leaves valid false.
    UnityEngine.Ray ray = body.inputBank.GetAimRay(); valid = false; float range = BehemothAllyBalance.PlacementRange(kind);
    RaycastHit hit;
    if (Physics.Raycast(ray, out hit, range, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) { point = hit.point;
      valid = BehemothDeploymentPlacement.Evaluate(body, kind, point, out _, out placementNote, true); }
  }
  void Press(BehemothAllyKind next) {
    if (!BehemothAllyContent.Ready) { notice = "Vehicle assets unavailable. Check LogOutput.log."; return; }
    // A first press, or a press of a different key, only opens targeting. A second press of the
    // same key sends the request.
    if (!selecting || kind != next) { Cancel(); selecting = true; gate.Open(); kind = next; notice = ""; return; }
    if (!valid) { notice = placementNote; return; }
    requestedAt = Time.unscaledTime; pending = true;
    BehemothCastKind cast = kind == BehemothAllyKind.Turret ? BehemothCastKind.DeployTurret : kind == BehemothAllyKind.Medium ? BehemothCastKind.DeployMedium : BehemothCastKind.DeployZone;
    // A zero id from Begin means no cast started, so the request is cleared instead of waiting out
    // the 5 s timeout.
    if (BehemothSkillRuntime.Begin(body, cast, 0f, Vector3.forward, true, point) == 0U) { pending = false; notice = "Waiting for server ownership."; }
  }
  void ShowRing(bool fits) {
    // 65 points with loop enabled draw a closed circle.
    if (!ring) { GameObject go = new GameObject("Behemoth ally placement preview"); ring = BehemothFx.Line(go.transform, 0.08f, Color.green, Color.green); ring.positionCount = 65; ring.loop = true; }
    ring.enabled = selecting; ring.startColor = ring.endColor = fits ? new Color(.2f, 1f, .3f, .45f) : new Color(1f, .1f, .1f, .45f);
    float radius = kind == BehemothAllyKind.DropZone ? 10f : kind == BehemothAllyKind.Turret ? 3.5f : 4f;
    // theta = i·π/32, so i runs 0…64 across 0…2π and the last point lands on the first.
    for (int i = 0; i < 65; i++) { float theta = i * Mathf.PI / 32f; Vector3 p = point + new Vector3(Mathf.Cos(theta) * radius, 0f, Mathf.Sin(theta) * radius);
      RaycastHit hit; Vector3 q = p + Vector3.up * 3f;
      // Each point drops onto the ground from 3 m above, searching down to 5 m below, and is
      // lifted 0.08 m along the surface normal. Points with no hit stay level with the aimed
      // point.
      if (Physics.Raycast(q, Vector3.down, out hit, 8f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) p = hit.point + hit.normal * 0.08f;
      ring.SetPosition(i, p); }
  }
  /// <summary>
  /// An update from the same scope with a sequence not above the stored one is ignored; a new scope
  /// is always taken. Remaining cooldowns become absolute times, and the spawn interval is clamped
  /// to 0.5–300 s.
  /// </summary>
  internal void Status(BehemothDeploymentStatus s) { if (!s.Valid() || hasStatus && statusScope.Matches(s.Scope) && s.Sequence <= statusSequence) return; hasStatus = true; statusScope = s.Scope; statusSequence = s.Sequence; reservedZones = s.ReservedZones; mapZones = s.MapZones; charges = s.Charges; turrets = s.Turrets; turretsPlaced = s.TurretsPlaced; zoneTanks = s.ZoneTanks; activeZones = s.ActiveZones; medium = s.Medium; zoneUsed = s.ZoneUsed; chargeUntil = Time.time + s.NextCharge; mediumUntil = Time.time + s.NextMedium; spawnInterval = Mathf.Clamp(s.SpawnInterval, 0.5f, 300f); }
  /// <summary>
  /// A rejection keeps targeting open so the player can adjust the aim and press again, with the
  /// server's reason or a generic one shown.
  /// </summary>
  internal void Reply(bool accepted, string reason = "") { pending = false; if (accepted) { Cancel(); return; } notice = string.IsNullOrEmpty(reason) ? "Placement denied: check stock, living-unit cap and clear ground." : reason; selecting = true; }
  void OnGUI() { if (!Local || !Run.instance || !body.healthComponent || !body.healthComponent.alive || Cursor.visible) return;
    string status = selecting ? kind + ": aim the circle, press " + (kind == BehemothAllyKind.Turret ? "G" : kind == BehemothAllyKind.Medium ? "H" : "J") + " again. " + (FullControls ? "Right-click/Escape" : "Escape") + " cancels."
      : !FullControls ? "G Turrets: alive " + turrets + "/3 | placed " + turretsPlaced + " this stage | charges " + charges + "/3 (" + Mathf.Max(0f, chargeUntil - Time.time).ToString("0") + "s)\nJ Drop zone: " + activeZones + " active / " + reservedZones + " slots of 2; map " + mapZones + "; tanks " + zoneTanks + "/10 | " + spawnInterval.ToString("0") + " s/spawn"
      : "G Turrets: alive " + turrets + "/3 | placed " + turretsPlaced + " this stage | charges " + charges + "/3 (" + Mathf.Max(0f, chargeUntil - Time.time).ToString("0") + "s)\nH Medium " + medium + "/1 (" + Mathf.Max(0f, mediumUntil - Time.time).ToString("0") + "s) | J Drop zone: " + activeZones + " active / " + reservedZones + " slots of 2; map " + mapZones + "; tanks " + zoneTanks + "/10 | " + spawnInterval.ToString("0") + " s/spawn";
    // The box is 900×68 px, centred horizontally, 218 px above the bottom edge. Its second line
    // shows the placement problem while aiming at an invalid spot, and the last notice otherwise.
    GUI.Box(new Rect(Screen.width * .5f - 450f, Screen.height - 218f, 900f, 68f), status + "\n" + (selecting && !valid ? placementNote : notice)); }
  /// <summary>
  /// The gate is closed only when a selection or request was actually open.
  /// </summary>
  void Cancel() { if (selecting || pending) gate.Close(Time.frameCount); selecting = false; pending = false; if (ring) ring.enabled = false; }
  void OnDisable() { Cancel(); if (ring) UnityEngine.Object.Destroy(ring.gameObject); ring = null; }
}
}
