/*
 * Lets the local player pick an ally kind with G, H or J, aim a ground circle at it, and press the
 * same key again to ask BehemothSkillRuntime to cast the deployment at that point. Update drives a
 * small state machine: idle, then selecting, then pending until Reply arrives, Cancel runs or 5 s
 * of unscaled time pass. The input gate is opened when selection starts and closed on the current
 * frame when selection or a pending request ends; Blocking reports it together with both flags.
 * Status stores counts and timers that OnGUI draws, and the preview ring is created lazily and
 * destroyed in OnDisable.
 */
using System;
using RoR2;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
#nullable disable
namespace NormeRix.Behemoth.Runtime010;

public sealed class BehemothDeploymentInput : MonoBehaviour
{
  private CharacterBody body;
  private bool selecting;
  /// <summary>
  /// Set once a cast request is sent; cleared by Reply, by Cancel, or by the timeout in Update.
  /// </summary>
  private bool pending;
  private bool valid;
  private BehemothAllyKind kind;
  private Vector3 point;
  private LineRenderer ring;
  /// <summary>
  /// Unscaled time, so slow motion cannot stretch the 5 s reply timeout.
  /// </summary>
  private float requestedAt;
  private uint turretsPlaced;
  private byte turrets;
  private byte medium;
  private byte zoneTanks;
  private bool zoneUsed;
  /// <summary>
  /// Absolute Time.time deadlines built in Status; OnGUI subtracts Time.time and clamps at zero.
  /// </summary>
  private float chargeUntil;
  private float mediumUntil;
  private readonly BehemothInputGate gate = new BehemothInputGate();
  private string notice = "";
  /// <summary>
  /// Defaults shown in the HUD until the first Status arrives.
  /// </summary>
  private byte charges = 3;
  private float spawnInterval = 30f;

  /// <summary>
  /// True only for the player-controlled body with effective authority that
  /// BehemothDeploymentOwners accepts; both Available and OnGUI require it.
  /// </summary>
  internal bool Local
  {
    get
    {
      return (UnityEngine.Object) this.body && this.body.hasEffectiveAuthority && this.body.isPlayerControlled && BehemothDeploymentOwners.Eligible(this.body);
    }
  }

  internal bool Blocking
  {
    get => this.selecting || this.pending || this.gate.Blocked(Time.frameCount);
  }

  private void Awake() => this.body = this.GetComponent<CharacterBody>();

  /// <summary>
  /// Only Behemoth bodies get the Medium key and right-click cancel; other eligible bodies cancel
  /// with Escape only.
  /// </summary>
  private bool FullControls
  {
    get => (UnityEngine.Object) this.body && BehemothApi.IsBehemoth(this.gameObject);
  }

  /// <summary>
  /// Returns false when paused, when the cursor is visible or opened for this body, while a text
  /// field has focus, or while either teleport map blocks combat, so keys typed into menus never
  /// start a deployment.
  /// </summary>
  private bool Available()
  {
    if (!(this.Local && (UnityEngine.Object) Run.instance && (UnityEngine.Object) this.body.healthComponent && this.body.healthComponent.alive) || (double) Time.timeScale <= 0.0 || Cursor.visible)
      return false;
    foreach (LocalUser localUser in LocalUserManager.readOnlyLocalUsersList)
    {
      if ((UnityEngine.Object) localUser.cachedBody == (UnityEngine.Object) this.body && (bool) (UnityEngine.Object) localUser.eventSystem && localUser.eventSystem.cursorOpenerCount > 0)
        return false;
    }
    EventSystem current = EventSystem.current;
    GameObject selected = (bool) (UnityEngine.Object) current ? current.currentSelectedGameObject : (GameObject) null;
    if ((bool) (UnityEngine.Object) selected && ((bool) (UnityEngine.Object) selected.GetComponent<InputField>() || (bool) (UnityEngine.Object) selected.GetComponent<TMPro.TMP_InputField>()))
      return false;
    BehemothTeleportMap component = this.GetComponent<BehemothTeleportMap>();
    return (!(bool) (UnityEngine.Object) component || !component.BlockCombat) && !BehemothDeploymentOwners.OtherSelectorOpen(this.body);
  }

  private void Update()
  {
    InputBankTest inputBank = this.body ? this.body.inputBank : (InputBankTest) null;
    // Runs before the availability check so the gate sees held buttons on every frame, including
    // frames where nothing else happens.
    this.gate.ObserveButtons(Time.frameCount, Input.GetMouseButton(0) || Input.GetMouseButton(1) || (bool) (UnityEngine.Object) inputBank && (inputBank.skill1.down || inputBank.skill2.down || inputBank.skill4.down));
    if (!this.Available())
    {
      // Cancels only when something is open, so idle frames never close the gate.
      if (!this.selecting && !this.pending)
        return;
      this.Cancel();
    }
    else if (this.pending)
    {
      // Example: a request at unscaled 10.0 s is waited on until 15.0 s. After that, pending
      // clears while selecting stays set, so the player can confirm again.
      if ((double) Time.unscaledTime - (double) this.requestedAt <= 5.0)
        return;
      this.pending = false;
      this.notice = "No server response; try again.";
    }
    else if (Input.GetKeyDown(KeyCode.Escape) || this.FullControls && Input.GetMouseButtonDown(1))
    {
      this.Cancel();
    }
    else
    {
      // Refreshing before the key checks lets a confirm press use this frame's aim. The second
      // refresh after them covers a kind that Press just switched to, whose range and footprint
      // differ.
      if (this.selecting)
        this.RefreshTarget();
      if (BehemothDeploymentOwners.Allowed(this.body, BehemothAllyKind.Turret) && Input.GetKeyDown(KeyCode.G))
        this.Press(BehemothAllyKind.Turret);
      if (this.FullControls && Input.GetKeyDown(KeyCode.H))
        this.Press(BehemothAllyKind.Medium);
      if (Input.GetKeyDown(KeyCode.J))
        this.Press(BehemothAllyKind.DropZone);
      if (!this.selecting)
        return;
      this.RefreshTarget();
      this.ShowRing(this.valid);
    }
  }

  private void RefreshTarget()
  {
    // If the ray misses, point keeps its last value and valid stays false, so the ring turns red
    // at the old spot.
    Ray aimRay = this.body.inputBank.GetAimRay();
    this.valid = false;
    RaycastHit hitInfo;
    if (!Physics.Raycast(aimRay, out hitInfo, BehemothAllyBalance.PlacementRange(this.kind), (int) LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
      return;
    this.point = hitInfo.point;
    this.valid = BehemothDeploymentPlacement.Find(this.body, this.kind, this.point, out Vector3 _);
  }

  /// <summary>
  /// Choosing a new kind, or pressing while not selecting, only enters selection. A second press of
  /// the same kind confirms, and only when the current target is valid.
  /// </summary>
  private void Press(BehemothAllyKind next)
  {
    if (!BehemothAllyContent.Ready)
    {
      this.notice = "Vehicle assets unavailable. Check LogOutput.log.";
    }
    else
    {
      if (!this.selecting || this.kind != next)
      {
        this.Cancel();
        this.selecting = true;
        this.gate.Open();
        this.kind = next;
        this.notice = "";
        return;
      }
      if (!this.valid)
      {
        this.notice = $"Select supported, clear ground within {BehemothAllyBalance.PlacementRange(this.kind):0} m.";
        return;
      }
      this.requestedAt = Time.unscaledTime;
      this.pending = true;
      BehemothCastKind kind = this.kind == BehemothAllyKind.Turret ? BehemothCastKind.DeployTurret : (this.kind == BehemothAllyKind.Medium ? BehemothCastKind.DeployMedium : BehemothCastKind.DeployZone);
      // A nonzero result keeps pending set until Reply or the timeout. Zero leaves selection open
      // with a notice.
      if (BehemothSkillRuntime.Begin(this.body, kind, 0.0f, Vector3.forward, true, this.point) != 0U)
        return;
      this.pending = false;
      this.notice = "Waiting for server ownership.";
    }
  }

  /// <summary>
  /// Draws 65 points. Index 64 has angle 64·π/32 = 2π, the same as index 0, so the loop closes.
  /// Radius is 10 m for a drop zone, 3.5 m for a turret and 4 m for a medium.
  /// </summary>
  private void ShowRing(bool fits)
  {
    if (!(bool) (UnityEngine.Object) this.ring)
    {
      this.ring = BehemothFx.Line(new GameObject("Behemoth ally placement preview").transform, 0.08f, Color.green, Color.green);
      this.ring.positionCount = 65;
      this.ring.loop = true;
    }
    this.ring.enabled = this.selecting;
    this.ring.startColor = this.ring.endColor = fits ? new Color(0.2f, 1f, 0.3f, 0.45f) : new Color(1f, 0.1f, 0.1f, 0.45f);
    float radius = this.kind == BehemothAllyKind.DropZone ? 10f : (this.kind == BehemothAllyKind.Turret ? 3.5f : 4f);
    for (int index = 0; index < 65; ++index)
    {
      float f = (float) index * 3.14159274f / 32f;
      Vector3 position = this.point + new Vector3(Mathf.Cos(f) * radius, 0.0f, Mathf.Sin(f) * radius);
      RaycastHit hitInfo;
      // Each point is dropped onto terrain from 3 m above, reaching 5 m below the aim height, and
      // lifted 0.08 m along the surface normal. Points with no hit stay flat.
      if (Physics.Raycast(position + Vector3.up * 3f, Vector3.down, out hitInfo, 8f, (int) LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
        position = hitInfo.point + hitInfo.normal * 0.08f;
      this.ring.SetPosition(index, position);
    }
  }

  /// <summary>
  /// Turns the server's remaining seconds into local deadlines, so the HUD counts down without
  /// further messages.
  /// </summary>
  internal void Status(BehemothDeploymentStatus s)
  {
    this.charges = s.Charges;
    this.turrets = s.Turrets;
    this.turretsPlaced = s.TurretsPlaced;
    this.zoneTanks = s.ZoneTanks;
    this.medium = s.Medium;
    this.zoneUsed = s.ZoneUsed;
    this.chargeUntil = Time.time + s.NextCharge;
    this.mediumUntil = Time.time + s.NextMedium;
    this.spawnInterval = BehemothAllyCombatRules.Interval(s.SpawnInterval);
  }

  /// <summary>
  /// A denial returns to selection, so the player can re-aim and press again without reselecting
  /// the kind.
  /// </summary>
  internal void Reply(bool accepted)
  {
    this.pending = false;
    if (accepted)
      this.Cancel();
    else
    {
      this.notice = "Placement denied: check stock, living-unit cap and clear ground.";
      this.selecting = true;
    }
  }

  private void OnGUI()
  {
    // Repeats the first checks of Available except the time scale, so the HUD stays visible while
    // paused.
    if (!this.Local || !(bool) (UnityEngine.Object) Run.instance || !(bool) (UnityEngine.Object) this.body.healthComponent || !this.body.healthComponent.alive || Cursor.visible)
      return;
    string text = !this.selecting ? (!this.FullControls ? $"G Turrets: alive {this.turrets}/3 | placed {this.turretsPlaced} this stage | charges {this.charges}/3 ({Mathf.Max(0.0f, this.chargeUntil - Time.time):0}s)\nJ Drop zone: {(this.zoneUsed ? $"deployed; tanks {this.zoneTanks}/6" : "ready")} | {this.spawnInterval:0} s/spawn" : $"G Turrets: alive {this.turrets}/3 | placed {this.turretsPlaced} this stage | charges {this.charges}/3 ({Mathf.Max(0.0f, this.chargeUntil - Time.time):0}s)\nH Medium {this.medium}/1 ({Mathf.Max(0.0f, this.mediumUntil - Time.time):0}s) | J Drop zone: {(this.zoneUsed ? $"deployed; tanks {this.zoneTanks}/6" : "ready")} | {this.spawnInterval:0} s/spawn") : $"{this.kind}: aim the circle, press {(this.kind == BehemothAllyKind.Turret ? "G" : (this.kind == BehemothAllyKind.Medium ? "H" : "J"))} again. {(this.FullControls ? "Right-click/Escape" : "Escape")} cancels.";
    // A 900×68 box centered horizontally, 218 px above the bottom, with the notice on the second
    // line.
    GUI.Box(new Rect((float) Screen.width * 0.5f - 450f, (float) (Screen.height - 218), 900f, 68f), $"{text}\n{this.notice}");
  }

  private void Cancel()
  {
    // The gate is closed only if selection or a request was actually open.
    if (this.selecting || this.pending)
      this.gate.Close(Time.frameCount);
    this.selecting = false;
    this.pending = false;
    if (!(bool) (UnityEngine.Object) this.ring)
      return;
    this.ring.enabled = false;
  }

  private void OnDisable()
  {
    this.Cancel();
    // The ring has its own GameObject with no parent on the body, so it must be destroyed
    // explicitly.
    if ((bool) (UnityEngine.Object) this.ring)
      UnityEngine.Object.Destroy((UnityEngine.Object) this.ring.gameObject);
    this.ring = (LineRenderer) null;
  }
}
