/*
 * Lets a player-controlled character pick a teleport destination in one of two modes: aiming at
 * the world with a ground marker, or clicking an overhead map that a top-down orthographic camera
 * renders into a texture drawn with immediate-mode GUI. A first Utility press starts aiming and a
 * second press validates the point through BehemothTeleportPlacement. The validated point waits in
 * pendingPoint until TryConsumeDestination takes it, and Committed or Rejected report the outcome.
 * The static active field keeps a second instance from opening a mode while another instance holds
 * it. While the map is open, the component counts itself as a cursor opener, blanks movement input
 * and keeps the cursor free.
 */
using UnityEngine;
using RoR2;
using RoR2.UI;

namespace NormeRix.Behemoth.Runtime010 {
    /// <summary>
    /// The high execution order runs this component's Update and LateUpdate after scripts with a
    /// lower order, so the input wipe and cursor unlock come late in the frame.
    /// </summary>
    [DefaultExecutionOrder(2000)]
    public sealed class BehemothTeleportMap : MonoBehaviour {
        /// <summary>
        /// Fed the held-attack state in every Update and opened or closed along with the modes;
        /// BlockCombat asks it whether the current frame is blocked.
        /// </summary>
        private readonly BehemothInputGate inputGate = new BehemothInputGate();
        private CharacterBody body;
        private Camera mapCamera;
        private RenderTexture texture;
        private BehemothGroundMarker marker;
        /// <summary>
        /// open is the map and aiming the in-world mode. pending holds a validated, unconsumed
        /// point. captured means this component raised cursorOpenerCount and must lower it.
        /// committing and rejectedDuringCommit let a rejection that arrives before Committed be
        /// replayed afterwards. lastWasMap records which mode to reopen.
        /// </summary>
        private bool open, aiming, selected, pending, captured, committing, rejectedDuringCommit, lastWasMap;
        /// <summary>
        /// point is the chosen ground point, pendingPoint the surface handed out by
        /// TryConsumeDestination, and mapCenter supplies the x and z the map camera looks down on.
        /// </summary>
        private Vector3 point, pendingPoint, mapCenter;
        private string notice = "";
        private BehemothPlacement placement;
        private MPEventSystem eventSystem;
        private bool oldCursorVisible;
        private CursorLockMode oldCursorLock;
        /// <summary>
        /// nextCheck throttles rechecks. lastRequest marks when a destination was last prepared and
        /// limits how late a rejection is still shown. viewHalf is the map's orthographic half-size
        /// in metres.
        /// </summary>
        private float nextCheck, lastRequest, viewHalf;
        /// <summary>
        /// Shared by all instances; Open and BeginAim refuse while another instance holds it.
        /// </summary>
        private static BehemothTeleportMap active;
        internal bool BlockCombat => inputGate.Blocked(Time.frameCount);
        /// <summary>
        /// Utility is allowed while the map is closed, or at any time once a destination is
        /// pending; without a pending destination, another open cursor menu also blocks it.
        /// </summary>
        internal bool CanUseUtility => OwnerAlive() && (!open || pending) && (pending || !OtherMenuOpen());

        private void Awake() { body = GetComponent<CharacterBody>(); }
        private bool OwnerAlive() { return body && body.healthComponent && body.healthComponent.alive && body.hasEffectiveAuthority && body.isPlayerControlled; }
        private bool OtherMenuOpen() {
            // The event system of the local user driving this body is looked up once and cached.
            if (!eventSystem) { foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList) if (user.cachedBody == body) { eventSystem = user.eventSystem; break; } }
            // When captured, one opener is this component's own, so only a count above one means
            // some other menu is open.
            return eventSystem && eventSystem.cursorOpenerCount > (captured ? 1 : 0);
        }
        private bool AttackHeld() {
            InputBankTest input = body ? body.inputBank : null;
            return Input.GetMouseButton(0) || Input.GetMouseButton(1) || (input && (input.skill1.down || input.skill2.down || input.skill4.down));
        }
        private void Update() {
            // Runs before any early return, so the gate sees button state even while no mode is
            // open.
            inputGate.ObserveButtons(Time.frameCount, AttackHeld());
            // Death, a lost body or lost authority closes any open mode rather than leaving the
            // cursor and gate held.
            if (!OwnerAlive()) {
                if (open || aiming) {
                    Close();
                }
                return;
            }
            if (BehemothConfig.TeleportMapKey.Value.IsDown()) {
                if (open) Close(); else Open();
            }
            if (!open && !aiming) return;
            if (OtherMenuOpen()) { Close(); return; }
            // Right-click cancels only in aim mode, because on the map right-drag pans.
            if (Input.GetKeyDown(KeyCode.Escape) || (aiming && Input.GetMouseButtonDown(1))) { Close(); return; }
            if (open) {
                ClearMapMovement();
                UpdateCamera();
            }
            // Placement checks run at most once per 0.05 s of unscaled time (about 20 per second),
            // independent of time scale.
            if (Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 0.05f;
            // Aim mode re-casts the aim ray; on the map the clicked point is re-evaluated, since
            // the owner's movement changes range and overlap results.
            if (aiming) RefreshAim();
            else if (selected) placement = BehemothTeleportPlacement.Evaluate(body, point);
            UpdateMarker();
        }

        private void FixedUpdate() {
            if (!open || !OwnerAlive()) return;
            ClearMapMovement();
            // Horizontal velocity is zeroed each physics step while the map is open; vertical
            // velocity is kept so the character still falls and lands.
            if (body.characterMotor) body.characterMotor.velocity = new Vector3(0f, body.characterMotor.velocity.y, 0f);
        }

        /// <summary>
        /// Overwrites move, jump, sprint and interact with neutral input so map clicks and keys
        /// don't move the character; it is called from both Update and FixedUpdate.
        /// </summary>
        private void ClearMapMovement() {
            if (!body.inputBank) return;
            InputBankTest input = body.inputBank;
            input.moveVector = Vector3.zero;
            input.jump.PushState(false);
            input.sprint.PushState(false);
            input.interact.PushState(false);
        }

        private void LateUpdate() {
            if (!open) return;
            // Reasserted every frame while the map is open so the pointer stays free for clicks;
            // Close puts back the state saved in Open.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        private bool BeginAim() {
            // Refuses for a dead owner, an open menu, or while another instance is active.
            if (!OwnerAlive() || OtherMenuOpen() || (active && active != this)) return false;
            aiming = true;
            inputGate.Open();
            active = this;
            selected = false;
            notice = "";
            RefreshAim();
            UpdateMarker();
            return true;
        }

        private void RefreshAim() {
            if (!body.inputBank) {
                selected = false;
                return;
            }
            // point changes only when ground is found, so a miss clears selected but keeps the old
            // point.
            placement = BehemothTeleportPlacement.FromAim(body, body.inputBank.GetAimRay());
            selected = placement.HasGround;
            if (selected) point = placement.Surface;
        }

        /// <summary>
        /// Returns true only when the skill should go ahead: at once if a destination is pending,
        /// or on the second press while aiming if PrepareDestination accepts the point. The first
        /// press only enters aim mode and returns false.
        /// </summary>
        internal bool HandleUtilityPress() {
            if (!CanUseUtility) return false;
            if (pending) return true;
            if (!aiming) {
                BeginAim();
                return false;
            }
            RefreshAim();
            return PrepareDestination();
        }

        private bool PrepareDestination() {
            if (!selected) {
                notice = "Aim at solid ground within 500 m.";
                return false;
            }
            // Re-evaluated here instead of trusting the throttled result from Update.
            placement = BehemothTeleportPlacement.Evaluate(body, point);
            if (!placement.Fits) {
                notice = placement.Message;
                return false;
            }
            pending = true;
            pendingPoint = placement.Surface;
            lastRequest = Time.unscaledTime;
            // Remembers the mode in use so a later rejection can reopen it.
            lastWasMap = open;
            committing = true;
            rejectedDuringCommit = false;
            return true;
        }

        internal bool TryConsumeDestination(out Vector3 destination) {
            // The out value is assigned even when nothing is pending; only a true return means it
            // is fresh, and clearing pending makes each point usable once.
            destination = pendingPoint;
            if (!pending) return false;
            pending = false;
            return true;
        }

        internal void Committed() {
            committing = false;
            // Close also clears pending; a rejection received while committing is replayed only
            // after this, otherwise Close would dismiss the reopened view.
            Close();
            if (rejectedDuringCommit) RestoreRejected();
        }

        internal void Rejected(string reason) {
            // Rejections more than 3 s of unscaled time after the last prepared destination are
            // ignored.
            if (Time.unscaledTime - lastRequest > 3f) return;
            notice = reason;
            if (committing) {
                rejectedDuringCommit = true;
                return;
            }
            RestoreRejected();
        }

        private void RestoreRejected() {
            // Saved because Open and BeginAim both clear notice.
            string message = notice;
            if (lastWasMap) {
                // Reopening the map keeps the earlier selection so the player sees why it failed.
                if (!open) Open(true);
            } else if (!aiming) {
                BeginAim();
            }
            notice = message;
            rejectedDuringCommit = false;
        }

        private void Open(bool preserveSelection = false) {
            if (!OwnerAlive() || OtherMenuOpen() || (active && active != this)) return;
            aiming = false;
            HideMarker();
            oldCursorVisible = Cursor.visible;
            oldCursorLock = Cursor.lockState;
            // captured records whether the increment succeeded, so Close undoes only its own
            // increment and OtherMenuOpen discounts it.
            if (eventSystem) captured = BehemothApi.TrySet(eventSystem, "cursorOpenerCount", eventSystem.cursorOpenerCount + 1);
            if (!mapCamera) {
                // Camera and texture are built once, reused across openings and freed in
                // OnDestroy.
                texture = new RenderTexture(1024, 1024, 24, RenderTextureFormat.ARGB32) { name = "Behemoth teleport overview" };
                texture.Create();
                GameObject rig = new GameObject("Behemoth teleport map camera");
                mapCamera = rig.AddComponent<Camera>();
                mapCamera.orthographic = true;
                // A 90° pitch aims the camera straight down, with world +z at the top of the
                // image.
                mapCamera.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
                mapCamera.nearClipPlane = 0.3f;
                mapCamera.farClipPlane = 2500f;
                mapCamera.clearFlags = CameraClearFlags.SolidColor;
                mapCamera.backgroundColor = new Color(0.025f, 0.045f, 0.075f);
                int actors = (int)LayerIndex.defaultLayer.mask | (int)LayerIndex.playerBody.mask
                    | (int)LayerIndex.enemyBody.mask | (int)LayerIndex.entityPrecise.mask;
                // Ground layers plus body and precise-entity layers, so characters show up on the
                // map image.
                mapCamera.cullingMask = BehemothTeleportPlacement.GroundMask(body) | actors;
                mapCamera.targetTexture = texture;
                mapCamera.allowHDR = false;
                mapCamera.allowMSAA = false;
            }
            if (!preserveSelection) selected = false;
            // Starts centred on the owner with a half-size equal to the teleport range, so the
            // square map spans the whole reachable radius in each direction.
            mapCenter = body.transform.position;
            viewHalf = BehemothConfig.TeleportRange.Value;
            UpdateCamera();
            mapCamera.enabled = true;
            open = true;
            inputGate.Open();
            active = this;
            notice = "";
        }

        private void UpdateCamera() {
            if (!mapCamera) return;
            // Height follows the owner's current y plus the range and 200 m, which stays above
            // every point within range; mapCenter supplies only x and z.
            mapCamera.transform.position = new Vector3(
                mapCenter.x,
                body.transform.position.y + BehemothConfig.TeleportRange.Value + 200f,
                mapCenter.z);
            mapCamera.orthographicSize = viewHalf;
        }

        private void Close() {
            // Only closing the map restores the cursor; aim mode never changed it.
            bool wasOpen = open;
            open = false;
            aiming = false;
            pending = false;
            inputGate.Close(Time.frameCount);
            if (active == this) active = null;
            if (mapCamera) mapCamera.enabled = false;
            HideMarker();
            // The decrement clamps at zero, and the saved cursor state returns only once no other
            // opener remains.
            if (captured && eventSystem) BehemothApi.TrySet(eventSystem, "cursorOpenerCount", Mathf.Max(0, eventSystem.cursorOpenerCount - 1));
            captured = false;
            if (wasOpen && (!eventSystem || eventSystem.cursorOpenerCount == 0)) {
                Cursor.visible = oldCursorVisible;
                Cursor.lockState = oldCursorLock;
            }
        }

        /// <summary>
        /// Map-button path: prepares the destination and asks the utility skill to execute; if it
        /// does not, pending and committing are rolled back so no stale destination waits.
        /// </summary>
        private void Confirm() {
            SkillLocator locator = body.GetComponent<SkillLocator>();
            if (!locator || !locator.utility || !PrepareDestination()) return;
            if (locator.utility.ExecuteIfReady()) return;
            pending = false;
            committing = false;
            notice = "Teleport is recharging or another skill is active.";
        }

        private void UpdateMarker() {
            // A selection that fails later checks is still marked, because Show receives the whole
            // placement; only missing ground hides it.
            if ((!aiming && !open) || !selected || !placement.HasGround) {
                HideMarker();
                return;
            }
            // Created on first use and afterwards only hidden or shown.
            if (!marker) marker = new GameObject("Behemoth local teleport landing circle").AddComponent<BehemothGroundMarker>();
            marker.Show(body, placement);
        }

        private void HideMarker() { if (marker) marker.gameObject.SetActive(false); }

        private void OnGUI() {
            if (aiming) {
                GUIStyle prompt = new GUIStyle(GUI.skin.box) { wordWrap = true, fontSize = 16, alignment = TextAnchor.MiddleCenter };
                GUI.Box(new Rect((Screen.width - 640) * 0.5f, Screen.height - 190, 640, 64),
                    "TELEPORT: aim the ground circle, then press Utility (Shift) again.\n" + (selected ? placement.Message : "No solid ground under the aim point.") + "  •  Escape / right-click cancels", prompt);
                return;
            }
            if (!open || !body || !mapCamera) return;
            // Layout example: a 1080 px screen gives size 810, clamped to 540, a 572 px panel and
            // y = (1080 − 540 − 204) / 2 = 168.
            float size = Mathf.Clamp(Screen.height - 270f, 240f, 540f);
            float panel = size + 32f;
            float x = Screen.width - panel - 30f;
            float y = (Screen.height - size - 204f) * 0.5f;
            GUI.Box(new Rect(x, y, panel, size + 204f), "");
            GUI.Label(new Rect(x + 16f, y + 10f, panel - 32f, 24f), "BEHEMOTH — TELEPORT DESTINATION");
            Rect rect = new Rect(x + 16f, y + 40f, size, size);
            // Texture first, pointer handling next, then actors and landing inside a group, so
            // their coordinates are local to the map square.
            GUI.DrawTexture(rect, texture, ScaleMode.StretchToFill, false);
            HandleMapPointer(rect);
            GUI.BeginGroup(rect);
            Rect local = new Rect(0f, 0f, size, size);
            DrawActors(local);
            if (selected) DrawLanding(local, placement);
            GUI.EndGroup();
            float beneath = rect.yMax + 8f;
            GUIStyle message = new GUIStyle(GUI.skin.label) { wordWrap = true };
            GUI.color = selected ? (placement.Fits ? new Color(0.30f, 1f, 0.55f) : new Color(1f, 0.35f, 0.35f)) : Color.white;
            GUI.Label(new Rect(x + 16f, beneath, panel - 32f, 38f), selected ? placement.Message : "Click solid ground on the live map.", message);
            GUI.color = Color.white;
            GUI.Label(new Rect(x + 16f, beneath + 36f, panel - 32f, 22f), "Teleport range " + Mathf.RoundToInt(BehemothConfig.TeleportRange.Value) + " m  •  view radius " + Mathf.RoundToInt(viewHalf) + " m");
            GUI.Label(new Rect(x + 16f, beneath + 58f, panel - 32f, 22f), "Scroll to zoom • right-drag to pan • T / Escape to close");
            SkillLocator locator = body.GetComponent<SkillLocator>();
            GenericSkill utility = locator ? locator.utility : null;
            bool wasEnabled = GUI.enabled;
            // TELEPORT is clickable only for a fitting selection with at least one utility stock.
            GUI.enabled = selected && placement.Fits && utility && utility.stock > 0;
            if (GUI.Button(new Rect(x + 16f, beneath + 86f, (panel - 42f) * 0.62f, 29f), utility && utility.stock > 0 ? "TELEPORT" : "TELEPORT RECHARGING")) Confirm();
            GUI.enabled = wasEnabled;
            if (GUI.Button(new Rect(x + 26f + (panel - 42f) * 0.62f, beneath + 86f, (panel - 42f) * 0.38f, 29f), "CANCEL")) Close();
            if (notice.Length > 0) GUI.Label(new Rect(x + 16f, beneath + 120f, panel - 32f, 36f), notice, message);
        }

        private void HandleMapPointer(Rect rect) {
            Event current = Event.current;
            if (!rect.Contains(current.mousePosition)) return;
            // Viewport coordinates from 0 to 1; GUI y grows downward while viewport y grows
            // upward, hence the flip in depth.
            float mapX = (current.mousePosition.x - rect.x) / rect.width;
            float depth = 1f - (current.mousePosition.y - rect.y) / rect.height;
            if (current.type == EventType.ScrollWheel) {
                float zoomed, moveX, moveZ;
                // ZoomMap derives the new half-size and the centre shift from the cursor position,
                // scroll delta, 25 and the range.
                BehemothRules.ZoomMap(mapX, depth, viewHalf, current.delta.y, 25f, BehemothConfig.TeleportRange.Value, out zoomed, out moveX, out moveZ);
                mapCenter += new Vector3(moveX, 0f, moveZ);
                viewHalf = zoomed;
                UpdateCamera();
                current.Use();
            } else if (current.type == EventType.MouseDrag && (current.button == 1 || current.button == 2)) {
                // One pixel equals 2·viewHalf/rect.width metres: viewHalf 100 on a 500 px map
                // gives 0.4 m. The centre moves opposite to a horizontal drag and toward +z for a
                // downward drag, so the image follows the pointer.
                mapCenter += new Vector3(-current.delta.x, 0f, current.delta.y) * (2f * viewHalf / rect.width);
                UpdateCamera();
                current.Use();
            } else if (current.type == EventType.MouseDown && current.button == 0) {
                // A downward probe from the camera-plane point under the cursor, as long as the
                // far clip plane, picks the walkable floor nearest the owner's level.
                Ray map = mapCamera.ViewportPointToRay(new Vector3(mapX, depth, 0));
                RaycastHit hit;
                if (BehemothTeleportPlacement.MapGround(body, map.origin, mapCamera.farClipPlane, out hit)) {
                    point = hit.point;
                    selected = true;
                    placement = BehemothTeleportPlacement.Evaluate(body, point);
                    notice = "";
                } else {
                    selected = false;
                    notice = "No solid ground at that point.";
                }
                UpdateMarker();
                current.Use();
            }
        }
        /// <summary>
        /// Maps a world point through the camera's viewport into GUI pixels, flipping y.
        /// </summary>
        private Vector2 Pixel(Rect rect, Vector3 world) { Vector3 view = mapCamera.WorldToViewportPoint(world); return new Vector2(rect.x + view.x * rect.width, rect.y + (1 - view.y) * rect.height); }
        /// <summary>
        /// Draws a 10 px dot for the owner, cyan for teammates and red for everyone else at 6 px,
        /// skipping the dead and anything outside the map.
        /// </summary>
        private void DrawActors(Rect rect) {
            foreach (CharacterBody candidate in CharacterBody.readOnlyInstancesList) {
                if (!candidate || !candidate.healthComponent || !candidate.healthComponent.alive) continue;
                Vector2 pixel = Pixel(rect, candidate.corePosition);
                if (!rect.Contains(pixel)) continue;
                bool ally = candidate.teamComponent && body.teamComponent
                    && candidate.teamComponent.teamIndex == body.teamComponent.teamIndex;
                GUI.color = candidate == body ? new Color(1f, 0.2f, 0.55f) : ally ? Color.cyan : new Color(1f, 0.22f, 0.15f);
                float size = candidate == body ? 5f : 3f;
                GUI.DrawTexture(new Rect(pixel.x - size, pixel.y - size, size * 2, size * 2), Texture2D.whiteTexture);
            }
            GUI.color = Color.white;
        }
        private void DrawLanding(Rect rect, BehemothPlacement result) {
            Color color = result.Fits ? new Color(0.20f, 1f, 0.45f) : new Color(1f, 0.20f, 0.18f);
            Vector2 pixel = Pixel(rect, result.Surface);
            // Motor radius converted to pixels, at least 5: a radius of 3 on a 540 px map with
            // viewHalf 100 gives 3 × 540 / 200 = 8.1 px.
            float radius = Mathf.Max(5f, BehemothConfig.MotorRadius * rect.width / (2 * viewHalf));
            const int segments = 40;
            for (int index = 0; index < segments; index++) {
                float a = index * Mathf.PI * 2 / segments, b = (index + 1) * Mathf.PI * 2 / segments;
                Line(pixel + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius, pixel + new Vector2(Mathf.Cos(b), Mathf.Sin(b)) * radius, color, 2);
            }
            Line(pixel + Vector2.left * 7, pixel + Vector2.right * 7, color, 2);
            Line(pixel + Vector2.up * 7, pixel + Vector2.down * 7, color, 2);
        }
        private static void Line(Vector2 a, Vector2 b, Color color, float width) {
            Matrix4x4 matrix = GUI.matrix; Color old = GUI.color;
            // 57.29578 converts radians to degrees; rotating the GUI matrix about a lays a
            // width-thick horizontal strip along a→b.
            GUI.color = color; GUIUtility.RotateAroundPivot(Mathf.Atan2(b.y - a.y, b.x - a.x) * 57.29578f, a);
            GUI.DrawTexture(new Rect(a.x, a.y - width * 0.5f, (b - a).magnitude, width), Texture2D.whiteTexture);
            // Restored so later GUI calls are unaffected.
            GUI.matrix = matrix; GUI.color = old;
        }

        /// <summary>
        /// Leaving a mode open would keep the cursor opener and gate held.
        /// </summary>
        private void OnDisable() { if (open || aiming) Close(); pending = false; }
        /// <summary>
        /// Frees the camera, texture and marker that Open and UpdateMarker created.
        /// </summary>
        private void OnDestroy() {
            if (mapCamera) Destroy(mapCamera.gameObject);
            if (texture) { texture.Release(); Destroy(texture); }
            if (marker) Destroy(marker.gameObject);
        }
    }
}
