/*
 * Supplies the vehicle's configuration values, keeps a solid underlay renderer matched to its
 * aspect renderer, and provides tank steering and ground-tilt math. Initialize binds every setting
 * and sets the fixed cooldowns, so it must run before any static field is read.
 * BehemothSurfaceAppearance re-syncs the underlay in LateUpdate, before each scene camera renders
 * and in OnWillRenderObject, so visibility and material property overrides match at draw time.
 * BehemothTankSteering is stateless apart from one raycast buffer that every ground probe shares;
 * Corners feeds its four edge heights to Tilt, while Step and Observe each turn a hull yaw into an
 * updated yaw.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace NormeRix.Behemoth.Runtime010
{
    // -------------------------------------------------------- configuration
    internal static class BehemothSupportSettings
    {
        /// <summary>
        /// These entries stay null until Initialize has bound them, so reading them earlier throws.
        /// </summary>
        internal static ConfigEntry<bool> MegaronDropZone, TransferAlliedDamage, ProtectGenerator,
            StartShieldOn, VoidBypass, SideArmorEnabled, EnemyControlEnabled;
        /// <summary>
        /// The cooldowns are fixed numbers set in Initialize rather than config entries, so the
        /// config file cannot change them.
        /// </summary>
        internal static BehemothFixedCooldown LightningCooldown, SupportCooldown, UltimateCooldown,
            ShieldCooldownPenalty;
        internal static ConfigEntry<KeyboardShortcut> ShieldToggleKey;
        internal static ConfigEntry<float> ReflectionPercent, ShieldRadius, UltimateRadius,
            UltimateDuration, LightningRange, LightningCoefficient, HubSpin, HubVolume,
            DropZoneInterval, ShieldVolume, ShieldSoundRange, ShieldFade, ShieldOpacity,
            ShieldFlowSpeed, ShieldSpeedPenalty, EnemySlow, EnemyStunInterval, EnemyStunDuration,
            InteractionPadding, PickupPadding;

        /// <summary>
        /// Every float goes through the Bind helper below, which attaches an allowed range. The
        /// toggle key is migrated right after it is bound, so a stored plain G becomes K before
        /// anything else reads it.
        /// </summary>
        internal static void Initialize(ConfigFile c)
        {
            MegaronDropZone = c.Bind("Friendly vehicles", "Enable Megaron drop zone", true, "G turret and J drop-zone placement also work on the separately installed Megaron survivor. Restart after enabling this integration. All peers need this same Behemoth update. Does not add Behemoth moves, shields or camera settings to Megaron or other survivors.");
            DropZoneInterval = Bind(c, "Friendly vehicles", "Drop-zone spawn interval (s)", 30f, 5f, 300f, "Host: seconds between drop-zone tank spawn attempts. Changes update active zones. The ten-living-tank limit applies per owner.");

            TransferAlliedDamage = c.Bind("Shield", "Transfer ally damage to generator", true, "Host: halve incoming non-Void damage inside the dome, then transfer the remaining hit to the nearest live generator. The generator's native armor and barriers still apply; side plates do not absorb transfers. No transfer outside the dome or after its generator dies.");
            ReflectionPercent = Bind(c, "Shield", "Reflected damage (%)", 5f, 0f, 100f, "Host: reflect 5% of the dome-reduced incoming hit to a living hostile attacker. No critical strike, on-hit proc or reflection chain. Void bypass rules still apply.");
            ProtectGenerator = c.Bind("Shield", "Protect the generator itself", false, "Optional host setting. Off by default: only allies receive 50% dome damage reduction; the tank has permanent side armor. Void bypass rules still apply.");
            StartShieldOn = c.Bind("Shield", "Activate on spawn", true, "Host setting. Continuous 100 m support on spawn. K toggles it; R also activates and expands the sphere.");
            VoidBypass = c.Bind("Shield", "Void attacks bypass shields", true, "Host: Void-team/recognized Void enemies and Void execution damage bypass dome protection and side absorption. Other damage is blocked at the side plates without a shield-health limit.");
            SideArmorEnabled = c.Bind("Side armor", "Indestructible side shields", true, "Host: absorb attacks contacting the modeled side shields; no shield resource can be overwhelmed. Exposed chassis remains vulnerable; Void bypass is separate.");
            EnemyControlEnabled = c.Bind("Enemy control", "Enabled", true, "Host: enemies can freely enter the dome. Inside they are slowed and periodically stunned; native boss/stun immunities remain respected.");
            ShieldToggleKey = c.Bind("Shield", "Toggle key", new KeyboardShortcut(KeyCode.K), "Toggle dome protection. Available only on the local Behemoth; blocked while typing or using a menu/teleport selector.");
            // Migrate only the exact pre-existing development default. A user's
            // deliberately configured non-G binding is left untouched.
            if (ShieldToggleKey.Value.MainKey == KeyCode.G &&
                !ShieldToggleKey.Value.Modifiers.Any())
            {
                // G with any modifier counts as deliberate and is kept; only a bare G is replaced.
                ShieldToggleKey.Value = new KeyboardShortcut(KeyCode.K);
            }
            ShieldRadius = Bind(c, "Shield", "Passive radius (m)", 100f, 25f, 400f, "Host: normal active sphere radius.");
            UltimateRadius = Bind(c, "Shield", "Ultimate radius (m)", 200f, 100f, 600f, "Configurable test default for R: expanded sphere with continuous ally lightning tethers.");
            UltimateDuration = Bind(c, "Shield", "Ultimate duration (s)", 30f, 1f, 180f, "Configurable R duration. Returns to the prior normal-shield state afterward; K can deactivate it early.");
            UltimateCooldown = new BehemothFixedCooldown(90f);
            ShieldSpeedPenalty = Bind(c, "Shield penalties", "Movement penalty (%)", 15f, 0f, 90f, "Host: 15% slower while the dome is active. Clears when deactivated.");
            ShieldCooldownPenalty = new BehemothFixedCooldown(15f);
            ShieldVolume = Bind(c, "Shield audio", "Volume (%)", 18f, 0f, 200f, "Local shield-only volume. Faint by default; follows the shield's fade envelope.");
            ShieldSoundRange = Bind(c, "Shield audio", "Audible range beyond sphere (m)", 160f, 20f, 1000f, "Local: sound fades with distance outside the sphere and reaches zero beyond this additional range.");
            ShieldFade = Bind(c, "Shield visuals", "Fade time (s)", 2.5f, 0.25f, 10f, "Local fade-in and fade-out for the sphere and its hum.");
            ShieldOpacity = Bind(c, "Shield visuals", "Opacity", 0.10f, 0.01f, 0.50f, "Local red flow intensity. Does not change protection.");
            ShieldFlowSpeed = Bind(c, "Shield visuals", "Flow speed", 0.050f, 0.005f, 0.300f, "Local scrolling speed for the two supplied shield band textures.");
            EnemySlow = Bind(c, "Enemy control", "Slow (%)", 40f, 0f, 90f, "Host: movement penalty to hostile units inside an active dome.");
            EnemyStunInterval = Bind(c, "Enemy control", "Stun interval (s)", 4f, 1f, 20f, "Host: first stun after this interval inside, then once per interval; overlapping domes share the schedule.");
            EnemyStunDuration = Bind(c, "Enemy control", "Stun duration (s)", 0.75f, 0.1f, 3f, "Host: native stun duration. Boss and mod stun immunities are respected.");
            InteractionPadding = Bind(c, "Interaction", "Reach beyond hull (m)", 8f, 2f, 25f, "Local/native E interaction reach: half the chassis diagonal plus this margin, for chests, shrines and other interactables.");
            PickupPadding = Bind(c, "Interaction", "Pickup padding (m)", 1f, 0f, 5f, "Additional pickup-trigger margin around the rotating tread footprint; items still use their normal team/purchase rules.");
            SupportCooldown = new BehemothFixedCooldown(25f);
            LightningCooldown = new BehemothFixedCooldown(0.7f);
            LightningRange = Bind(c, "Hub", "Lightning range (m)", 200f, 10f, 1000f, "Red lightning emitted from the hub.");
            LightningCoefficient = Bind(c, "Hub", "Lightning damage coefficient", 1f, 0.05f, 100f, "1 is 100% damage. Test tuning.");

            HubVolume = Bind(c, "Hub", "Hum volume (%)", 10f, 0f, 100f, "Quiet persistent local hub hum; independent of dome activation. Fades with hub power on death.");
            HubSpin = Bind(c, "Hub", "Rotation (degrees per second)", 12f, 1f, 90f, "Independent rotation. Footage-based test tuning; not recovered from the stationary HUB.cfg.");
        }

        /// <summary>
        /// The AcceptableValueRange makes BepInEx clamp stored values into min..max, so a passive
        /// radius of 500 in the file is read as 400.
        /// </summary>
        private static ConfigEntry<float> Bind(ConfigFile c, string s, string k, float v,
            float min, float max, string d)
        {
            return c.Bind(s, k, v, new ConfigDescription(d, new AcceptableValueRange<float>(min, max)));
        }
    }


    // Keeps a solid underlay renderer in step with its aspect renderer:
    // enabled state, forced-off state and material property block.
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(1200)]
    public sealed class BehemothSurfaceAppearance : MonoBehaviour
    {
        /// <summary>
        /// Serialized so the link survives when the object is cloned; Bind can also set it at
        /// runtime.
        /// </summary>
        [SerializeField] private Renderer aspectSurface;
        /// <summary>
        /// Taken from this GameObject in Awake; a later Bind call replaces it.
        /// </summary>
        private Renderer solidSurface;
        /// <summary>
        /// Looked up lazily in Synchronize and searched again each call while still null.
        /// </summary>
        private CharacterModel model;
        private MaterialPropertyBlock properties;
        /// <summary>
        /// Guards the static camera event so OnEnable never subscribes twice and OnDisable only
        /// removes an existing subscription, which stops callbacks to a disabled object.
        /// </summary>
        private bool listening;

        internal void Bind(Renderer aspect, Renderer solid)
        {
            aspectSurface = aspect; solidSurface = solid;
        }
        private void Awake() { solidSurface = GetComponent<Renderer>(); }
        private void OnEnable()
        {
            if (listening) return;
            SceneCamera.onSceneCameraPreRender += BeforeSceneCamera; listening = true;
        }
        private void OnDisable()
        {
            if (!listening) return;
            SceneCamera.onSceneCameraPreRender -= BeforeSceneCamera; listening = false;
        }
        /// <summary>
        /// Syncing again just before each scene camera renders catches changes made after this
        /// LateUpdate, which the execution order of 1200 already places late.
        /// </summary>
        private void BeforeSceneCamera(SceneCamera camera) { Synchronize(); }
        private void LateUpdate() { Synchronize(); }
        internal void Synchronize()
        {
            if (!solidSurface) return;
            // With no aspect renderer the underlay is hidden instead of drawn alone.
            if (!aspectSurface) { solidSurface.enabled = false; return; }
            if (!model) model = GetComponentInParent<CharacterModel>();
            // The underlay shows only while the aspect renderer is enabled and the model
            // is Visible or Revealed. It also shows when no CharacterModel parent is found.
            solidSurface.enabled = aspectSurface.enabled && (!model ||
                model.visibility == VisibilityLevel.Visible ||
                model.visibility == VisibilityLevel.Revealed);
            // Forced-off state is mirrored separately from enabled, so hiding the aspect this way
            // also hides the underlay.
            solidSurface.forceRenderingOff = aspectSurface.forceRenderingOff;
            CopyProperties();
        }
        /// <summary>
        /// Copies once more per camera so properties changed between the pre-render sync and
        /// drawing still match.
        /// </summary>
        private void OnWillRenderObject() { CopyProperties(); }
        private void CopyProperties()
        {
            if (!solidSurface || !aspectSurface) return;
            // One block is created and reused, so copying allocates nothing per frame.
            if (properties == null) properties = new MaterialPropertyBlock();
            // The aspect's overrides are read into the block and written onto the underlay,
            // replacing any overrides the underlay had.
            aspectSurface.GetPropertyBlock(properties);
            solidSurface.SetPropertyBlock(properties);
        }

        /// <summary>
        /// True for any renderer that does not carry this component, so underlays are told apart
        /// from ordinary surfaces.
        /// </summary>
        internal static bool NativeSurface(Renderer surface)
        {
            return !surface.GetComponent<BehemothSurfaceAppearance>();
        }

        /// <summary>
        /// The entry keeps the renderer's current shared material as its default, casts no shadow
        /// and still accepts overlays.
        /// </summary>
        internal static CharacterModel.RendererInfo RendererInfo(Renderer surface)
        {
            return new CharacterModel.RendererInfo
            {
                renderer = surface,
                defaultMaterial = surface.sharedMaterial,
                defaultShadowCastingMode = ShadowCastingMode.Off,
                ignoreOverlays = false
            };
        }

        /// <summary>
        /// The caller owns the new material copy; queue 1990 is just below Unity's 2000 Geometry
        /// queue, so the underlay draws before ordinary opaque geometry.
        /// </summary>
        internal static Material SolidMaterial(Material source)
        {
            Material solid = new Material(source) { name = source.name + " Solid Underlay" };
            Opaque(solid, 1990);
            return solid;
        }

        /// <summary>
        /// The blend factors One and Zero overwrite the colour behind the surface, ZWrite is on,
        /// ZTest 4 is LessEqual and back faces are culled. The alpha-test and blend keywords are
        /// switched off and DITHER is switched on.
        /// </summary>
        internal static void Opaque(Material material, int queue)
        {
            material.renderQueue = queue;
            material.SetOverrideTag("RenderType", "Opaque");
            Set(material, "_SrcBlend", 1f); Set(material, "_DstBlend", 0f); Set(material, "_ZWrite", 1f);
            Set(material, "_ZTest", 4f); Set(material, "_Cull", (float)CullMode.Back);
            Set(material, "_Mode", 0f); Set(material, "_Surface", 0f);
            Set(material, "_AlphaClip", 0f); Set(material, "_Cutoff", 0f);
            foreach (string keyword in new string[] { "_ALPHATEST_ON", "_ALPHABLEND_ON", "_ALPHAPREMULTIPLY_ON" })
                material.DisableKeyword(keyword);
            material.EnableKeyword("DITHER");
        }

        /// <summary>
        /// Skips properties the shader lacks, so Opaque works on materials that have only some of
        /// these fields.
        /// </summary>
        private static void Set(Material material, string name, float value)
        {
            if (material.HasProperty(name)) material.SetFloat(name, value);
        }
    }

    // Turns the hull toward the control direction at a limited yaw rate. The
    // throttle fades out as the remaining heading error approaches PivotAngle;
    // beyond ReverseAngle the tank backs up at ReverseSpeed instead.
    internal static class BehemothTankSteering
    {
        internal const float ReverseAngle = 110f;
        internal const float PivotAngle = 60f;
        internal const float ReverseSpeed = 0.6f;
        /// <summary>
        /// RaycastNonAlloc returns at most eight hits per probe; farther ones are dropped.
        /// </summary>
        private static readonly RaycastHit[] hitBuffer = new RaycastHit[8];

        /// <summary>
        /// Returns the new hull yaw and a signed throttle. Input below 0.05, or a non-finite yaw,
        /// gives zero throttle and no turn, and a non-finite yaw is reset to 0.
        /// </summary>
        internal static BehemothTankSteer Step(float hullYaw, Vector3 input, float yawRate, float dt, bool allowReverse)
        {
            input.y = 0f; float magnitude = Mathf.Min(1f, input.magnitude);
            // The negated comparison also rejects a NaN magnitude.
            if (!(magnitude >= 0.05f) || !BehemothRules.Finite(hullYaw))
                return new BehemothTankSteer { Yaw = BehemothRules.Finite(hullYaw) ? hullYaw : 0f, Throttle = 0f };
            // A yaw of 0 points along +Z and 90 along +X.
            float desired = Mathf.Atan2(input.x, input.z) * Mathf.Rad2Deg;
            float error = Mathf.DeltaAngle(hullYaw, desired); float direction = 1f;
            // Hull 0 and desired 150 gives an error of 150, which is over 110, so the tank
            // reverses and the error becomes DeltaAngle(0, 330) = -30, turning the tail toward the
            // input.
            if (allowReverse && Mathf.Abs(error) > ReverseAngle)
            { direction = -1f; error = Mathf.DeltaAngle(hullYaw, desired + 180f); }
            // A negative rate or time step allows no turn.
            float maximumTurn = Mathf.Max(0f, yawRate) * Mathf.Max(0f, dt);
            float turn = Mathf.Clamp(error, -maximumTurn, maximumTurn);
            // Throttle follows the error left after this frame's turn: cos(60) = 0.5 is zero power
            // and no error is full power. With 30 left, (0.866 - 0.5) / 0.5 = 0.73; hull 0,
            // desired 90, rate 90 and dt 0.1 leave 81, so alignment is 0 and the tank pivots in
            // place.
            float remaining = Mathf.Cos(Mathf.Abs(error - turn) * Mathf.Deg2Rad);
            float straightness = Mathf.Cos(PivotAngle * Mathf.Deg2Rad);
            float alignment = Mathf.Clamp01((remaining - straightness) / (1f - straightness));
            // Reverse throttle is also scaled by 0.6, and the yaw is wrapped into 0..360.
            return new BehemothTankSteer { Yaw = Mathf.Repeat(hullYaw + turn, 360f),
                Throttle = direction * magnitude * alignment * (direction < 0f ? ReverseSpeed : 1f) };
        }

        internal static Vector3 Forward(float yaw) { return Quaternion.Euler(0f, yaw, 0f) * Vector3.forward; }

        internal static float Observe(float hullYaw, Vector3 planarVelocity, float dt)
        {
            // Below 1 m/s the hull yaw is kept, so a near-still body does not swing the hull
            // around.
            planarVelocity.y = 0f; if (planarVelocity.sqrMagnitude < 1f) return hullYaw;
            float orientation = Mathf.Atan2(planarVelocity.x, planarVelocity.z) * Mathf.Rad2Deg;
            // Motion more than 90 degrees off the hull is treated as reversing, so the hull lines
            // up with the flipped direction instead of turning around; it turns at most 180
            // degrees per second.
            if (Mathf.Abs(Mathf.DeltaAngle(hullYaw, orientation)) > 90f) orientation += 180f;
            return Mathf.Repeat(Mathf.MoveTowardsAngle(hullYaw, orientation, 180f * dt), 360f);
        }

        // Four downward probes at the hull corners; the result is trusted when
        // at least three of them hit walkable ground.
        internal static bool Corners(Vector3 center, float yaw, float length, float width,
            float probeUp, float maxDrop, int mask, float fallbackY,
            out float front, out float back, out float left, out float right, out int hits,
            System.Func<Collider, bool> ignore = null)
        {
            // Cross(up, forward) is the hull's right, so yaw 0 gives +X, and subtracting it places
            // the left corners.
            Vector3 forward = Forward(yaw), side = Vector3.Cross(Vector3.up, forward);
            float halfLength = length * .5f, halfWidth = width * .5f; hits = 0;
            float frontLeft = Probe(center + forward * halfLength - side * halfWidth, probeUp, maxDrop, mask, fallbackY, ref hits, ignore);
            float frontRight = Probe(center + forward * halfLength + side * halfWidth, probeUp, maxDrop, mask, fallbackY, ref hits, ignore);
            float backLeft = Probe(center - forward * halfLength - side * halfWidth, probeUp, maxDrop, mask, fallbackY, ref hits, ignore);
            float backRight = Probe(center - forward * halfLength + side * halfWidth, probeUp, maxDrop, mask, fallbackY, ref hits, ignore);
            // A missed corner contributes fallbackY, so its averages are pulled toward the
            // fallback height.
            front = (frontLeft + frontRight) * .5f; back = (backLeft + backRight) * .5f;
            left = (frontLeft + backLeft) * .5f; right = (frontRight + backRight) * .5f;
            return hits >= 3;
        }

        private static float Probe(Vector3 point, float up, float drop, int mask, float fallbackY,
            ref int hits, System.Func<Collider, bool> ignore)
        {
            // Reuses the shared hit buffer so probing allocates nothing.
            int count = Physics.RaycastNonAlloc(new Vector3(point.x, fallbackY + up, point.z),
                Vector3.down, hitBuffer, up + drop, mask, QueryTriggerInteraction.Ignore);
            float best = float.NegativeInfinity;

            for (int index = 0; index < count; index++)
            {
                RaycastHit hit = hitBuffer[index];
                // Normals with y below 0.3, steeper than about 72.5 degrees, are skipped as walls.
                if (!hit.collider || hit.normal.y < .3f) continue;
                if (ignore != null && ignore(hit.collider)) continue;
                // The highest qualifying hit wins, so a ledge above a lower floor is chosen.
                if (hit.point.y > best) best = hit.point.y;
            }

            // A miss returns the fallback and does not count toward hits.
            if (float.IsNegativeInfinity(best)) return fallbackY;
            hits++; return best;
        }

        internal static Quaternion Tilt(float yaw, float front, float back, float left, float right, float length, float width, float strength, float maxDegrees)
        {
            // A non-finite strength becomes 1 and is clamped to 0..4.
            strength = Mathf.Clamp(BehemothRules.Finite(strength) ? strength : 1f, 0f, 4f);
            // Negative pitch lifts the nose: a front 1 m above the back over a length of 10 gives
            // atan2(1, 10) = 5.7, so pitch -5.7. The 0.1 floor keeps a zero length or width from
            // giving a full 90-degree tilt.
            float pitch = -Mathf.Atan2((front - back) * strength, Mathf.Max(.1f, length)) * Mathf.Rad2Deg;
            float roll = Mathf.Atan2((right - left) * strength, Mathf.Max(.1f, width)) * Mathf.Rad2Deg;
            pitch = Mathf.Clamp(pitch, -maxDegrees, maxDegrees); roll = Mathf.Clamp(roll, -maxDegrees, maxDegrees);
            // Yaw is applied first, so pitch and roll act along the hull's own axes; positive roll
            // raises the right side.
            return Quaternion.Euler(0f, yaw, 0f) * Quaternion.Euler(pitch, 0f, roll);
        }
    }
}
