/*
 * Lets a player-controlled body pick a teleport landing spot, either by aiming at the ground in
 * the world or on a top-down live map drawn with IMGUI. BehemothTeleportPlacement turns an aim ray
 * or a map click into a BehemothPlacement by raycasting for ground, checking slope and range, and
 * testing whether the movement capsule fits. Pressing Utility twice or clicking TELEPORT stores a
 * pending point, which TryConsumeDestination hands out once. Committed or Rejected then close the
 * map or aim view, or reopen the previous one with the reason shown. A static field lets only one
 * instance hold the map or aim view at a time.
 */
using System;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using KinematicCharacterController;

namespace NormeRix.Behemoth.Runtime010 {
 /// <summary>
 /// Result of one placement check: Surface is the ground contact point and Position is the capsule
 /// centre lifted above it.
 /// </summary>
 internal struct BehemothPlacement {
  internal BehemothPlacementCode Code;
  internal bool Fits { get { return Code == BehemothPlacementCode.Fits; } }
  /// <summary>
  /// Status text shown under the map and in the aim hint; InvalidPoint and any other unlisted code
  /// fall to the default text.
  /// </summary>
  internal string Message { get { switch (Code) { case BehemothPlacementCode.Fits: return "READY — grounded landing; hull and track overhang allowed"; case BehemothPlacementCode.NoGround: return "BLOCKED — no solid ground"; case BehemothPlacementCode.TooSteep: return "BLOCKED — ground too steep"; case BehemothPlacementCode.Unsupported: return "BLOCKED — no landing surface"; case BehemothPlacementCode.Blocked: return "BLOCKED — the movement capsule cannot fit here"; case BehemothPlacementCode.OutOfRange: return "BLOCKED — outside teleport range"; case BehemothPlacementCode.TooClose: return "BLOCKED — destination too close"; default: return "BLOCKED — invalid destination"; } } }
  internal Vector3 Position;
  internal Vector3 Surface;
  internal Quaternion Rotation;
  /// <summary>
  /// True once a walkable ground hit was found, even if the capsule later fails; the marker and
  /// selection depend on this, not on Fits.
  /// </summary>
  internal bool HasGround;
 }
 /// <summary>
 /// Order 2000 runs these callbacks after default-order scripts, so the cursor state set in
 /// LateUpdate is the last one set that frame.
 /// </summary>
 [DefaultExecutionOrder(2000)]
 public sealed class BehemothTeleportMap : MonoBehaviour {
  private CharacterBody body;
  private Camera mapCamera;
  private RenderTexture texture;
  private BehemothGroundMarker marker;
  private readonly BehemothInputGate inputGate = new BehemothInputGate();
  private bool open;
  private bool aiming;
  private bool selected;
  /// <summary>
  /// Set when a destination has been accepted and is waiting for TryConsumeDestination.
  /// </summary>
  private bool pending;
  /// <summary>
  /// True when Open added one to the event system's cursorOpenerCount, which Close must undo and
  /// OtherMenuOpen must not count.
  /// </summary>
  private bool captured;
  private bool committing;
  /// <summary>
  /// A rejection that arrives before Committed is deferred through this flag, so Close in Committed
  /// does not wipe the restored view.
  /// </summary>
  private bool rejectedDuringCommit;
  /// <summary>
  /// Records whether the request came from the map or from aiming, so RestoreRejected reopens the
  /// same view.
  /// </summary>
  private bool lastWasMap;
  private Vector3 point;
  private Vector3 pendingPoint;
  private Vector3 mapCenter;
  private string notice = "";
  private BehemothPlacement placement;
  private MPEventSystem eventSystem;
  private bool oldCursorVisible;
  private CursorLockMode oldCursorLock;
  private float nextCheck;
  private float lastRequest;
  /// <summary>
  /// Half the width of the map view in world metres, used as the orthographic size.
  /// </summary>
  private float viewHalf;
  /// <summary>
  /// Only one instance may be in map or aim mode; BeginAim and Open refuse while another instance
  /// is set here.
  /// </summary>
  private static BehemothTeleportMap active;

  internal bool BlockCombat { get { return inputGate.Blocked(Time.frameCount); } }
  /// <summary>
  /// While the map is open and nothing is pending this is false, so Utility does not fire and the
  /// map's own button must be used. A pending request always passes; otherwise no other cursor menu
  /// may be open.
  /// </summary>
  internal bool CanUseUtility { get { return OwnerAlive() && ((!open || pending) ? pending || !OtherMenuOpen() : false); } }

  private void Awake() { body = GetComponent<CharacterBody>(); }

  private bool OwnerAlive() { return body && body.healthComponent && body.healthComponent.alive && body.hasEffectiveAuthority && body.isPlayerControlled; }
  /// <summary>
  /// Finds and caches the event system of the local user driving this body, then subtracts this
  /// map's own cursor opener from the count.
  /// </summary>
  private bool OtherMenuOpen() { if (!eventSystem) foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList) if (user.cachedBody == body) { eventSystem = user.eventSystem; break; } return eventSystem && eventSystem.cursorOpenerCount > (captured ? 1 : 0); }
  private bool AttackHeld() { InputBankTest input = body ? body.inputBank : null; return Input.GetMouseButton(0) || Input.GetMouseButton(1) || (input && (input.skill1.down || input.skill2.down || input.skill4.down)); }

  private void Update() {
   // Button state is recorded every frame, before any early return, so the input gate sees
   // releases even while closed.
   inputGate.ObserveButtons(Time.frameCount, AttackHeld());
   if (!OwnerAlive()) { if (open || aiming) Close(); return; }
   if (BehemothConfig.TeleportMapKey.Value.IsDown()) { if (open) Close(); else Open(); }
   if (!open && !aiming) return;
   // Another menu taking the cursor closes the map or aim view instead of fighting it.
   if (OtherMenuOpen()) { Close(); return; }
   if (Input.GetKeyDown(KeyCode.Escape) || (aiming && Input.GetMouseButtonDown(1))) { Close(); return; }
   // The camera follows the body's height every frame while the map is open.
   if (open) { ClearMapMovement(); UpdateCamera(); }
   // Ground checks are throttled to every 0.05 s of unscaled time, so they keep running while the
   // game is paused or slowed.
   if (Time.unscaledTime >= nextCheck) { nextCheck = Time.unscaledTime + 0.05f; if (aiming) RefreshAim(); else if (selected) placement = BehemothTeleportPlacement.Evaluate(body, point); UpdateMarker(); }
  }
  /// <summary>
  /// Horizontal velocity is zeroed while the map is open; vertical speed is kept so the body still
  /// falls or lands.
  /// </summary>
  private void FixedUpdate() { if (!open || !OwnerAlive()) return; ClearMapMovement(); if (body.characterMotor) body.characterMotor.velocity = new Vector3(0, body.characterMotor.velocity.y, 0); }
  /// <summary>
  /// Pushes released states each frame so held movement, jump, sprint or interact keys don't act
  /// while the map is shown.
  /// </summary>
  private void ClearMapMovement() { if (!body.inputBank) return; InputBankTest input = body.inputBank; input.moveVector = Vector3.zero; input.jump.PushState(false); input.sprint.PushState(false); input.interact.PushState(false); }
  private void LateUpdate() { if (open) { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; } }

  /// <summary>
  /// Enters world-aim mode and makes an immediate first aim check so the marker appears at once.
  /// </summary>
  private bool BeginAim() {
   if (!OwnerAlive() || OtherMenuOpen() || (active && active != this)) return false;
   aiming = true; inputGate.Open(); active = this; selected = false; notice = ""; RefreshAim(); UpdateMarker(); return true;
  }
  /// <summary>
  /// Takes the surface point only when real ground was hit; a too-steep or missing hit clears the
  /// selection.
  /// </summary>
  private void RefreshAim() { if (!body.inputBank) { selected = false; return; } placement = BehemothTeleportPlacement.FromAim(body, body.inputBank.GetAimRay()); selected = placement.HasGround; if (selected) point = placement.Surface; }
  /// <summary>
  /// First press enters aim mode and reports false; a second press while aiming re-aims and tries
  /// to commit. A press while pending reports true again without changing the stored point.
  /// </summary>
  internal bool HandleUtilityPress() { if (!CanUseUtility) return false; if (pending) return true; if (!aiming) { BeginAim(); return false; } RefreshAim(); return PrepareDestination(); }
  private bool PrepareDestination() {
   if (!selected) { notice = "Aim at solid ground within 500 m."; return false; }
   placement = BehemothTeleportPlacement.Evaluate(body, point);
   if (!placement.Fits) { notice = placement.Message; return false; }
   // Stores the evaluated surface, not the raw click, and stamps the request time that Rejected
   // compares against.
   pending = true; pendingPoint = placement.Surface; lastRequest = Time.unscaledTime; lastWasMap = open; committing = true; rejectedDuringCommit = false; return true;
  }
  /// <summary>
  /// Reads the point only once: the flag is cleared on the successful read, so a second call
  /// returns false.
  /// </summary>
  internal bool TryConsumeDestination(out Vector3 destination) { destination = pendingPoint; if (!pending) return false; pending = false; return true; }
  internal void Committed() { committing = false; Close(); if (rejectedDuringCommit) RestoreRejected(); }
  /// <summary>
  /// Rejections more than 3 s after the last request are ignored, so stale replies can't reopen the
  /// view.
  /// </summary>
  internal void Rejected(string reason) { if (Time.unscaledTime - lastRequest > 3) return; notice = reason; if (committing) { rejectedDuringCommit = true; return; } RestoreRejected(); }
  /// <summary>
  /// The notice is saved first because Open and BeginAim clear it.
  /// </summary>
  private void RestoreRejected() { string value = notice; if (lastWasMap) { if (!open) Open(true); } else if (!aiming) BeginAim(); notice = value; rejectedDuringCommit = false; }
  private void Open(bool preserveSelection = false) {
   if (!OwnerAlive() || OtherMenuOpen() || (active && active != this)) return;
   aiming = false; HideMarker(); oldCursorVisible = Cursor.visible; oldCursorLock = Cursor.lockState;
   // The cursor-opener count is raised so other menus treat the cursor as taken; captured is only
   // true if the write succeeded.
   if (eventSystem) captured = BehemothApi.TrySet(eventSystem, "cursorOpenerCount", eventSystem.cursorOpenerCount + 1);
   if (!mapCamera) {
    // Camera and texture are built once on first open and reused; OnDestroy releases them.
    texture = new RenderTexture(1024, 1024, 24, RenderTextureFormat.ARGB32) { name = "Behemoth teleport overview" };
    texture.Create();
    GameObject go = new GameObject("Behemoth teleport map camera");
    // The Euler rotation of 90 degrees about X points the orthographic camera straight down.
    mapCamera = go.AddComponent<Camera>(); mapCamera.orthographic = true; mapCamera.transform.rotation = Quaternion.Euler(90, 0, 0); mapCamera.nearClipPlane = .3f; mapCamera.farClipPlane = 2500; mapCamera.clearFlags = CameraClearFlags.SolidColor; mapCamera.backgroundColor = new Color(.025f, .045f, .075f);
    mapCamera.cullingMask = BehemothTeleportPlacement.GroundMask(body) | LayerIndex.playerBody.mask | LayerIndex.enemyBody.mask | LayerIndex.entityPrecise.mask; mapCamera.targetTexture = texture; mapCamera.allowHDR = false; mapCamera.allowMSAA = false;
   }
   // A restore after rejection keeps the earlier map selection; a normal open starts with none.
   if (!preserveSelection) selected = false;
   // The view starts centred on the body with the full teleport range as half-width.
   mapCenter = body.transform.position; viewHalf = BehemothConfig.TeleportRange.Value;
   UpdateCamera(); mapCamera.enabled = true; open = true; inputGate.Open(); active = this; notice = "";
  }
  /// <summary>
  /// Sits range plus 200 m above the body, so with a range of 500 the camera is 700 m up and the
  /// 2500 m far plane still reaches 1800 m below the body.
  /// </summary>
  private void UpdateCamera() { if (!mapCamera) return; mapCamera.transform.position = new Vector3(mapCenter.x, body.transform.position.y + BehemothConfig.TeleportRange.Value + 200f, mapCenter.z); mapCamera.orthographicSize = viewHalf; }
  private void Close() {
   // Every mode flag and the pending request are cleared here, so closing always cancels an
   // uncommitted teleport.
   bool wasOpen = open; open = false; aiming = false; pending = false; inputGate.Close(Time.frameCount); if (active == this) active = null; if (mapCamera) mapCamera.enabled = false; HideMarker();
   if (captured && eventSystem) BehemothApi.TrySet(eventSystem, "cursorOpenerCount", Mathf.Max(0, eventSystem.cursorOpenerCount - 1)); captured = false;
   // The old cursor state is restored only if the map was open and no other menu still holds the
   // cursor.
   if (wasOpen && (!eventSystem || eventSystem.cursorOpenerCount == 0)) { Cursor.visible = oldCursorVisible; Cursor.lockState = oldCursorLock; }
  }
  private void Confirm() {
   SkillLocator skills = body.GetComponent<SkillLocator>();
   if (!skills || !skills.utility || !PrepareDestination()) return;
   // If the skill fires, pending stays set until the destination is consumed.
   if (skills.utility.ExecuteIfReady()) return;
   // A refused skill undoes the request so the next press starts over.
   pending = false; committing = false; notice = "Teleport is recharging or another skill is active.";
  }
  private void UpdateMarker() {
   // The marker shows only while aiming or on the map, with a selection that hit walkable ground.
   if ((!aiming && !open) || !selected || !placement.HasGround) { HideMarker(); return; }
   if (!marker) marker = new GameObject("Behemoth local teleport landing circle").AddComponent<BehemothGroundMarker>();
   marker.Show(body, placement);
  }
  private void HideMarker() { if (marker) marker.gameObject.SetActive(false); }

  private void OnGUI() {
   if (aiming) {
    GUIStyle style = new GUIStyle(GUI.skin.box) { wordWrap = true, fontSize = 16, alignment = TextAnchor.MiddleCenter };
    GUI.Box(new Rect((Screen.width - 640) * .5f, Screen.height - 190, 640, 64), "TELEPORT: aim the ground circle, then press Utility (Shift) again.\n" + (selected ? placement.Message : "No solid ground under the aim point.") + "  •  Escape / right-click cancels", style);
    return;
   }
   if (!open || !body || !mapCamera) return;
   // Panel side scales with screen height and is clamped: 1080 px gives 810, capped to 540; 480 px
   // gives 210, raised to 240.
   float size = Mathf.Clamp(Screen.height - 270, 240, 540), width = size + 32, x = Screen.width - width - 30, y = (Screen.height - size - 204) * .5f;
   GUI.Box(new Rect(x, y, width, size + 204), "");
   GUI.Label(new Rect(x + 16, y + 10, width - 32, 24), "BEHEMOTH — TELEPORT DESTINATION");
   Rect rect = new Rect(x + 16, y + 40, size, size);
   GUI.DrawTexture(rect, texture, ScaleMode.StretchToFill, false);
   // Pointer input is handled before BeginGroup, so it still works in screen coordinates matching
   // rect.
   HandleMapPointer(rect);
   // Inside the group, drawing uses a local rect at 0,0 of the same size.
   GUI.BeginGroup(rect);
   Rect local = new Rect(0, 0, size, size);
   DrawActors(local);
   if (selected) DrawLanding(local, placement);
   GUI.EndGroup();
   float controlsY = rect.yMax + 8;
   GUIStyle help = new GUIStyle(GUI.skin.label) { wordWrap = true };
   GUI.color = selected ? (placement.Fits ? new Color(.3f, 1, .55f) : new Color(1, .35f, .35f)) : Color.white;
   GUI.Label(new Rect(x + 16, controlsY, width - 32, 38), selected ? placement.Message : "Click solid ground on the live map.", help);
   GUI.color = Color.white;
   GUI.Label(new Rect(x + 16, controlsY + 36, width - 32, 22), "Teleport range " + Mathf.RoundToInt(BehemothConfig.TeleportRange.Value) + " m  •  view radius " + Mathf.RoundToInt(viewHalf) + " m");
   GUI.Label(new Rect(x + 16, controlsY + 58, width - 32, 22), "Scroll to zoom • right-drag to pan • T / Escape to close");
   SkillLocator skills = body.GetComponent<SkillLocator>();
   GenericSkill utility = skills ? skills.utility : null;
   // TELEPORT is enabled only for a fitting selection with at least one utility stock.
   bool old = GUI.enabled; GUI.enabled = selected && placement.Fits && utility && utility.stock > 0;
   if (GUI.Button(new Rect(x + 16, controlsY + 86, (width - 42) * .62f, 29), utility && utility.stock > 0 ? "TELEPORT" : "TELEPORT RECHARGING")) Confirm();
   GUI.enabled = old;
   if (GUI.Button(new Rect(x + 26 + (width - 42) * .62f, controlsY + 86, (width - 42) * .38f, 29), "CANCEL")) Close();
   if (notice.Length > 0) GUI.Label(new Rect(x + 16, controlsY + 120, width - 32, 36), notice, help);
  }
  private void HandleMapPointer(Rect rect) {
   Event current = Event.current;
   if (!rect.Contains(current.mousePosition)) return;
   // u and v are viewport coordinates; v is flipped because GUI y grows downward while viewport y
   // grows upward.
   float u = (current.mousePosition.x - rect.x) / rect.width, v = 1 - (current.mousePosition.y - rect.y) / rect.height;
   if (current.type == EventType.ScrollWheel) {
    // ZoomMap returns the new half-width and a centre shift that are applied below.
    float newHalf, offsetX, offsetZ; BehemothRules.ZoomMap(u, v, viewHalf, current.delta.y, 25f, BehemothConfig.TeleportRange.Value, out newHalf, out offsetX, out offsetZ);
    mapCenter += new Vector3(offsetX, 0, offsetZ); viewHalf = newHalf;
    UpdateCamera(); current.Use(); return;
   }
   // Converts drag pixels to metres, 2 × viewHalf / width: 500 m over 540 px is about 1.85 m per
   // pixel. Signs are set so the ground follows the cursor.
   if (current.type == EventType.MouseDrag && (current.button == 1 || current.button == 2)) { mapCenter += new Vector3(-current.delta.x, 0, current.delta.y) * (2f * viewHalf / rect.width); UpdateCamera(); current.Use(); return; }
   if (current.type == EventType.MouseDown && current.button == 0) {
    // With an orthographic camera the ray starts above the clicked spot and points straight down.
    Ray ray = mapCamera.ViewportPointToRay(new Vector3(u, v, 0));
    RaycastHit hit;
    // A click that finds ground always re-evaluates the placement, so the status colour and text
    // update at once.
    if (BehemothTeleportPlacement.MapGround(body, ray.origin, mapCamera.farClipPlane, out hit)) { point = hit.point; selected = true; placement = BehemothTeleportPlacement.Evaluate(body, point); notice = ""; } else { selected = false; notice = "No solid ground at that point."; }
    UpdateMarker(); current.Use();
   }
  }
  /// <summary>
  /// Maps a world point to GUI pixels inside rect, flipping y as in HandleMapPointer.
  /// </summary>
  private Vector2 Pixel(Rect rect, Vector3 world) { Vector3 view = mapCamera.WorldToViewportPoint(world); return new Vector2(rect.x + view.x * rect.width, rect.y + (1 - view.y) * rect.height); }
  private void DrawActors(Rect rect) {
   foreach (CharacterBody actor in CharacterBody.readOnlyInstancesList) {
    // Dead bodies and those outside the current view are skipped.
    if (!actor || !actor.healthComponent || !actor.healthComponent.alive) continue;
    Vector2 p = Pixel(rect, actor.corePosition);
    if (!rect.Contains(p)) continue;
    bool ally = actor.teamComponent && body.teamComponent && actor.teamComponent.teamIndex == body.teamComponent.teamIndex;
    GUI.color = actor == body ? new Color(1, .2f, .55f) : (ally ? Color.cyan : new Color(1, .22f, .15f));
    // The owner is a 10 px square; all other bodies are 6 px.
    float s = actor == body ? 5 : 3; GUI.DrawTexture(new Rect(p.x - s, p.y - s, s * 2, s * 2), Texture2D.whiteTexture);
   }
   GUI.color = Color.white;
  }
  private void DrawLanding(Rect rect, BehemothPlacement result) {
   Color color = result.Fits ? new Color(.2f, 1, .45f) : new Color(1, .2f, .18f);
   // Draws the hull radius at map scale with a 5 px floor: radius 3 m at 500 m half-width on 540
   // px is 1.62 px, so 5 px is used.
   Vector2 center = Pixel(rect, result.Surface); float radius = Mathf.Max(5, BehemothConfig.MotorRadius * rect.width / (2 * viewHalf));
   // Forty chords of π/20 each close the full circle.
   for (int index = 0; index < 40; index++) { float a = index * Mathf.PI / 20, b = (index + 1) * Mathf.PI / 20; Line(center + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius, center + new Vector2(Mathf.Cos(b), Mathf.Sin(b)) * radius, color, 2); }
   Line(center + Vector2.left * 7, center + Vector2.right * 7, color, 2); Line(center + Vector2.up * 7, center + Vector2.down * 7, color, 2);
  }
  /// <summary>
  /// Rotates the GUI matrix about the start point and draws a thin rect of the segment's length,
  /// then restores the matrix and colour.
  /// </summary>
  private static void Line(Vector2 a, Vector2 b, Color color, float width) { Matrix4x4 old = GUI.matrix; Color previous = GUI.color; GUI.color = color; GUIUtility.RotateAroundPivot(Mathf.Atan2(b.y - a.y, b.x - a.x) * Mathf.Rad2Deg, a); GUI.DrawTexture(new Rect(a.x, a.y - width * .5f, (b - a).magnitude, width), Texture2D.whiteTexture); GUI.matrix = old; GUI.color = previous; }
  /// <summary>
  /// Pending is cleared even when no view was open, so a disabled component leaves no stored
  /// destination.
  /// </summary>
  private void OnDisable() { if (open || aiming) Close(); pending = false; }
  private void OnDestroy() { if (mapCamera) Destroy(mapCamera.gameObject); if (texture) { texture.Release(); Destroy(texture); } if (marker) Destroy(marker.gameObject); }
 }

 internal static class BehemothTeleportPlacement {
  internal const int Columns = 3, Rows = 3;
  internal const float Headroom = 2f, Margin = .15f;
  internal static int GroundMask(CharacterBody owner) {
   // The base mask is world and default, widened by the motor's own collidable layers when these
   // can be read as a LayerMask.
   int mask = LayerIndex.world.mask | LayerIndex.defaultLayer.mask;
   if (owner && owner.characterMotor) { object layers = BehemothApi.Get(owner.characterMotor.Motor, "CollidableLayers"); if (layers is LayerMask) mask |= ((LayerMask)layers).value; }
   return mask;
  }
  /// <summary>
  /// Shared hit buffer for Ground; hits beyond 48 are not seen.
  /// </summary>
  private static readonly RaycastHit[] GroundHits = new RaycastHit[48];
  /// <summary>
  /// Landing surfaces exclude the owner's own parts and any collider under another CharacterBody.
  /// </summary>
  private static bool LandingCollider(Collider collider, CharacterBody owner) { return collider && !OwnCollider(collider, owner) && !collider.GetComponentInParent<CharacterBody>(); }
  /// <summary>
  /// A null collider counts as own so callers skip it. Own parts are children of the owner, its
  /// deck, or a passenger rider whose TankId matches the owner's net id.
  /// </summary>
  internal static bool OwnCollider(Collider collider, CharacterBody owner) { if (!collider) return true; if (!owner) return false; if (collider.transform.IsChildOf(owner.transform) || BehemothPassengerCarrier.IsOwnDeck(collider, owner)) return true; BehemothPassengerRider rider = collider.GetComponentInParent<BehemothPassengerRider>(); NetworkIdentity identity = owner.GetComponent<NetworkIdentity>(); return rider && identity && rider.TankId == identity.netId.Value; }
  /// <summary>
  /// Nearest hit that isn't the owner's; unlike Ground it does not skip other bodies.
  /// </summary>
  internal static bool RaycastExternal(CharacterBody owner, Ray ray, float distance, int mask, out RaycastHit nearest) { nearest = new RaycastHit(); float best = float.PositiveInfinity; foreach (RaycastHit hit in Physics.RaycastAll(ray, distance, mask, QueryTriggerInteraction.Ignore)) if (!OwnCollider(hit.collider, owner) && hit.distance < best) { nearest = hit; best = hit.distance; } return best < float.PositiveInfinity; }
  internal static bool Ground(CharacterBody owner, Vector3 start, float distance, out RaycastHit nearest) {
   nearest = new RaycastHit(); float best = float.PositiveInfinity; int count = Physics.RaycastNonAlloc(start, Vector3.down, GroundHits, distance, GroundMask(owner), QueryTriggerInteraction.Ignore);
   for (int index = 0; index < count; index++) if (LandingCollider(GroundHits[index].collider, owner) && GroundHits[index].distance < best) { nearest = GroundHits[index]; best = nearest.distance; }
   return best < float.PositiveInfinity;
  }
  /// <summary>
  /// Picks the walkable hit whose height is closest to the body's feet, not the topmost one. A
  /// click over a roof 30 m up and a floor 1 m below the feet picks the floor.
  /// </summary>
  internal static bool MapGround(CharacterBody body, Vector3 start, float distance, out RaycastHit nearest) { nearest = new RaycastHit(); float best = float.PositiveInfinity, reference = body.transform.position.y - BehemothConfig.Height * .5f;
    foreach (RaycastHit hit in Physics.RaycastAll(new Ray(start, Vector3.down), distance, GroundMask(body), QueryTriggerInteraction.Ignore)) if (LandingCollider(hit.collider, body) && hit.normal.y >= .55f && Mathf.Abs(hit.point.y - reference) < best) { best = Mathf.Abs(hit.point.y - reference); nearest = hit; } return best < float.PositiveInfinity; }
  internal static BehemothPlacement Evaluate(CharacterBody body, Vector3 selected) {
   // Starts as InvalidPoint with the raw point copied in, so any early return still reports where
   // it looked.
   BehemothPlacement result = new BehemothPlacement { Code = BehemothPlacementCode.InvalidPoint, Surface = selected, Position = selected, Rotation = Quaternion.identity };
   if (!body || !BehemothRules.Finite(selected.x) || !BehemothRules.Finite(selected.y) || !BehemothRules.Finite(selected.z)) return result;
   ModelLocator locator = body.GetComponent<ModelLocator>();
   Quaternion heading = Quaternion.Euler(0, locator && locator.modelBaseTransform ? locator.modelBaseTransform.eulerAngles.y : body.transform.eulerAngles.y, 0);
   float range = BehemothConfig.TeleportRange.Value; Vector3 delta = selected - body.transform.position;
   // The selected point is range-checked first; the lifted centre is checked again below because
   // lifting can push it out.
   if (!BehemothRules.InSphere(delta.x, delta.y, delta.z, range)) { result.Code = BehemothPlacementCode.OutOfRange; return result; }
   RaycastHit hit;
   // The probe starts 0.5 m above the point and reaches one and a half hull heights plus 1 m down.
   if (!Ground(body, selected + Vector3.up * .5f, BehemothConfig.Height * 1.5f + 1f, out hit)) { result.Code = BehemothPlacementCode.NoGround; return result; }
   result.Surface = hit.point;
   // A normal.y below 0.55 is a slope of about 57 degrees or more.
   if (hit.normal.y < .55f) { result.Code = BehemothPlacementCode.TooSteep; return result; }
   result.HasGround = true;
   float hullHeight = BehemothConfig.Height;
   // The tilt used for rotation is capped at 55 degrees from up.
   Vector3 normal = Vector3.RotateTowards(Vector3.up, hit.normal, 55f * Mathf.Deg2Rad, 0f).normalized;
   // The body keeps its current yaw, projected onto the ground plane.
   result.Rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(heading * Vector3.forward, normal), normal);
   // Lift so the rounded capsule bottom clears the slope: radius 2 on normal.y 0.8 gives 2 × (1.25
   // − 1) = 0.5 m; flat ground gives 0.
   float contactRadius = BehemothConfig.MotorRadius * (1f / Mathf.Max(.55f, normal.y) - 1f);
   result.Position = hit.point + Vector3.up * (hullHeight * .5f + contactRadius + .05f);
   delta = result.Position - body.transform.position;
   if (!BehemothRules.InSphere(delta.x, delta.y, delta.z, range)) { result.Code = BehemothPlacementCode.OutOfRange; return result; }
   // Centres closer than 1 m to the body are rejected.
   if (delta.sqrMagnitude < 1f) { result.Code = BehemothPlacementCode.TooClose; return result; }
   // The capsule is shrunk 0.025 m so grazing contact does not block. The segment keeps the
   // capsule's total height at hullHeight, so its bottom sits contactRadius + 0.05 m above the
   // surface.
   float radius = Mathf.Max(.1f, BehemothConfig.MotorRadius - .025f);
   // Half the distance between sphere centres; zero when the hull is no taller than its diameter.
   float segment = Mathf.Max(0f, hullHeight * .5f - BehemothConfig.MotorRadius);
   Vector3 bottom = result.Position - Vector3.up * segment, top = result.Position + Vector3.up * segment;
   int mask = GroundMask(body) | LayerIndex.collideWithCharacterHullOnly.mask;
   // Any non-own collider in the mask inside the capsule blocks the landing.
   foreach (Collider collider in Physics.OverlapCapsule(bottom, top, radius, mask, QueryTriggerInteraction.Ignore)) if (!OwnCollider(collider, body)) { result.Code = BehemothPlacementCode.Blocked; return result; }
   result.Code = BehemothPlacementCode.Fits; return result;
  }
  internal static BehemothPlacement FromAim(CharacterBody body, Ray aim) {
   RaycastHit hit;
   // Only the aim ray within teleport range is searched.
   if (!RaycastExternal(body, aim, BehemothConfig.TeleportRange.Value, GroundMask(body), out hit)) return new BehemothPlacement { Code = BehemothPlacementCode.NoGround, Rotation = Quaternion.identity };
   Vector3 point = hit.point;
   // A steep hit, such as a wall, is nudged 0.5 m off the face and probed downward from up to 8 m
   // above. The probed point replaces it only if that ground is walkable, otherwise Evaluate
   // reports the steep point.
   if (hit.normal.y < .55f) { point += new Vector3(hit.normal.x, 0, hit.normal.z) * .5f; float dropDistance = Mathf.Min(8f, BehemothConfig.Height * .65f); if (Ground(body, point + Vector3.up * dropDistance, dropDistance + 1f, out hit) && hit.normal.y >= .55f) point = hit.point; }
   return Evaluate(body, point);
  }
 }
}
