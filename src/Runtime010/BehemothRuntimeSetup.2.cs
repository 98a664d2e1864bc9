/*
 * Keeps a spawned Behemoth body's skill slots and cached body references in a consistent state,
 * binds the local player's HUD to it, clears transient effects when the run or scene changes, and
 * simulates shells on the server. BehemothRuntimeSetup repairs the body once in Start, then
 * re-checks at most once per real-time second in Update, and logs the HUD binding a single time.
 * BehemothHudBody works out which body a HUD is showing by trying a chain of fallbacks.
 * BehemothShell objects are created by Launch on the server, move in a straight line each physics
 * step, and detonate on solid world geometry or an enemy hurt box. Each shell's id ties together
 * its launch, expire and explosion effect messages.
 */
using System.Collections.Generic;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;


namespace NormeRix.Behemoth.Runtime010
{
    /// <summary>
    /// An order of -500 runs this component's callbacks ahead of scripts left at the default order
    /// of zero, so repairs happen before those scripts run in the same frame.
    /// </summary>
    [DefaultExecutionOrder(-500)]
    public sealed class BehemothRuntimeSetup : MonoBehaviour
    {
        private CharacterBody body;
        /// <summary>
        /// Compared against unscaled time, so the once-per-second re-check keeps running while the
        /// time scale is changed or zero.
        /// </summary>
        private float nextCheck;
        /// <summary>
        /// Becomes true once a HUD for the owning local user has been found, so the cvHudEnable
        /// write and the binding log happen only once.
        /// </summary>
        private bool hudReported;
        /// <summary>
        /// The body is fetched first because both repair methods read it.
        /// </summary>
        private void Start()
        {
            body = GetComponent<CharacterBody>();
            RepairSkills();
            RepairBodyCaches();
            BehemothPlugin.Log.LogInfo("Behemoth spawned: authority=" + body.hasEffectiveAuthority + ", player=" + body.isPlayerControlled + ", master=" + (body.master ? body.master.name : "not linked yet"));
        }

        /// <summary>
        /// If there is no model transform, nothing is written, and that includes the skillLocator
        /// field.
        /// </summary>
        private void RepairBodyCaches()
        {
            ModelLocator locator = GetComponent<ModelLocator>();
            SkillLocator skills = GetComponent<SkillLocator>();
            if (locator && locator.modelTransform)
            {
                HurtBoxGroup group = locator.modelTransform.GetComponent<HurtBoxGroup>();
                if (group)
                {
                    BehemothApi.TrySet(body, "hurtBoxGroup", group);
                    BehemothApi.TrySet(body, "mainHurtBox", group.mainHurtBox);
                }
                BehemothApi.TrySet(body, "skillLocator", skills);
                // coreTransform is only replaced when a "BodyCenter" child exists; otherwise the
                // existing value is kept.
                Transform core = BehemothVisualRig.Find(locator.modelTransform, "BodyCenter");
                if (core) BehemothApi.TrySet(body, "coreTransform", core);
            }
        }

        /// <summary>
        /// The catalog must hold exactly four skills, which map in order to primary, secondary,
        /// utility and special. If the locator, the catalog or the weapon machine is missing, an
        /// error is logged and no slot is touched.
        /// </summary>
        private void RepairSkills()
        {
            SkillLocator locator = GetComponent<SkillLocator>();
            SkillDef[] skills = BehemothContent.RuntimeSkills;
            if (!locator || skills == null || skills.Length != 4) { BehemothPlugin.Log.LogError("Behemoth skill catalog is unavailable at spawn."); return; }
            GenericSkill[] slots = { locator.primary, locator.secondary, locator.utility, locator.special };
            EntityStateMachine weapon = null;
            // When several machines share the name, the last one returned wins.
            foreach (EntityStateMachine machine in GetComponents<EntityStateMachine>()) if (machine.customName == "BehemothWeapon") weapon = machine;
            if (!weapon) { BehemothPlugin.Log.LogError("Behemoth Weapon state machine is unavailable."); return; }
            for (int i = 0; i < 4; i++)
            {
                GenericSkill slot = slots[i];
                if (!slot) { BehemothPlugin.Log.LogError("Missing Behemoth skill slot " + i); continue; }
                BehemothApi.TrySet(slot, "characterBody", body);
                // A slot counts as changed when its base skill differs from the catalog or it has
                // no active skill. For example, a slot with the right base skill but a null
                // skillDef is still re-based.
                bool changed = slot.baseSkill != skills[i] || !slot.skillDef;
                if (changed) slot.SetBaseSkill(skills[i]);
                // Fallback for when re-basing still leaves the active skill null: an override
                // keyed to this component at Contextual priority.
                if (!slot.skillDef) slot.SetSkillOverride(this, skills[i], GenericSkill.SkillOverridePriority.Contextual);
                BehemothApi.TrySet(slot, "stateMachine", weapon);
                // Only a slot that was just reassigned and is empty gets a charge, so the new
                // skill can be used at once. For example, maxStock 1 and stock 0 becomes stock 1.
                if (changed && slot.maxStock > 0 && slot.stock == 0) slot.AddOneStock();
                BehemothPlugin.Log.LogInfo("Behemoth slot " + i + ": " + (slot.skillDef ? slot.skillDef.skillName : "NULL") + ", stock=" + slot.stock + ", machine=" + (slot.stateMachine ? slot.stateMachine.customName : "NULL"));
            }
        }
        private void Update()
        {
            if (!body || Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 1f;
            SkillLocator locator = body.GetComponent<SkillLocator>();
            // Calls RepairSkills if any slot is missing, any active skill is null, or any base
            // skill differs from its catalog entry. The catalog comparisons are skipped while
            // RuntimeSkills is null.
            if (locator && (!locator.primary || !locator.secondary || !locator.utility || !locator.special || !locator.primary.skillDef || !locator.secondary.skillDef || !locator.utility.skillDef || !locator.special.skillDef || (BehemothContent.RuntimeSkills != null && (locator.primary.baseSkill != BehemothContent.RuntimeSkills[0] || locator.secondary.baseSkill != BehemothContent.RuntimeSkills[1] || locator.utility.baseSkill != BehemothContent.RuntimeSkills[2] || locator.special.baseSkill != BehemothContent.RuntimeSkills[3])))) RepairSkills();
            foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList)
            {
                // Only the local user currently controlling this body is handled.
                if (user.cachedBody != body) continue;
                bool hasViewer = false;
                foreach (RoR2.UI.HUD hud in Object.FindObjectsOfType<RoR2.UI.HUD>())
                {
                    // A HUD with no viewer, or whose viewer is this user, counts as showing this
                    // body.
                    if (hud.localUserViewer != null && hud.localUserViewer != user) continue;
                    hasViewer = true;
                    // Only fills in a missing target master; a HUD that already has one is left as
                    // it is.
                    if (!hud.targetMaster && body.master) BehemothApi.TrySet(hud, "targetMaster", body.master);
                    if (!hudReported)
                    {
                        var enable = BehemothApi.GetStatic(typeof(RoR2.UI.HUD), "cvHudEnable");
                        if (enable != null) BehemothApi.TrySet(enable, "value", true);
                        BehemothPlugin.Log.LogInfo("Behemoth HUD bound: master=" + (hud.targetMaster ? hud.targetMaster.name : "NULL") + ", body=" + (BehemothHudBody.Resolve(hud) ? "resolved" : "NULL") + ", native container=" + ((BehemothApi.Get(hud, "mainContainer") as GameObject)?.activeSelf.ToString() ?? "unavailable"));
                    }
                }
                // Set after the inner loop, so every matching HUD found in that same pass still
                // gets the one-time treatment.
                if (hasViewer) hudReported = true;
            }
        }
    }

    internal static class BehemothHudBody
    {
        /// <summary>
        /// Tries, in order: targetBodyObject as a body, as a GameObject, or as any component; then
        /// the HUD's target master's body; then the viewer's cached body. Returns null for a null
        /// HUD.
        /// </summary>
        internal static CharacterBody Resolve(RoR2.UI.HUD hud)
        {
            if (!hud) return null;
            object value = BehemothApi.Get(hud, "targetBodyObject");
            if (value is CharacterBody body && body) return body;
            if (value is GameObject gameObject && gameObject) { CharacterBody found = gameObject.GetComponent<CharacterBody>(); if (found) return found; }
            if (value is Component component && component) { CharacterBody found = component.GetComponent<CharacterBody>(); if (found) return found; }
            if (hud.targetMaster) { CharacterBody found = hud.targetMaster.GetBody(); if (found) return found; }
            if (hud.localUserViewer != null && hud.localUserViewer.cachedBody) return hud.localUserViewer.cachedBody;
            // The last resort is used only with exactly one local user; with split-screen users
            // the result is ambiguous, so it returns null.
            return LocalUserManager.readOnlyLocalUsersList.Count == 1 ? LocalUserManager.readOnlyLocalUsersList[0].cachedBody : null;
        }
    }

    /// <summary>
    /// Clears transient effects whenever Run.instance or the active scene handle changes. Because
    /// the scene starts at -1, the first Update always clears.
    /// </summary>
    public sealed class BehemothSessionCleanup : MonoBehaviour
    {
        private int scene = -1;
        private Run run;
        private void Update()
        {
            int active = UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
            // The cast to object makes this a plain reference comparison rather than Unity's
            // overloaded equality.
            if ((object)run == Run.instance && active == scene) return;
            run = Run.instance; scene = active; BehemothFx.ClearTransient();
        }
        /// <summary>
        /// The fields are reset so that a later re-enable clears again on its first Update.
        /// </summary>
        private void OnDisable() { BehemothFx.ClearTransient(); run = null; scene = -1; }
    }

    public sealed class BehemothShell : MonoBehaviour
    {
        private CharacterBody owner;
        private Vector3 velocity;
        private Vector3 origin;
        private float damage;
        private float age;
        private bool crit;
        private bool ended;
        /// <summary>
        /// Taken from a static counter that is incremented before it is assigned, so the first
        /// shell's id is 1.
        /// </summary>
        private uint id;
        private static uint nextId;
        /// <summary>
        /// Makes sure each health component is damaged at most once per explosion, whether it was
        /// the direct hit or caught in the splash.
        /// </summary>
        private readonly HashSet<HealthComponent> hitOnce = new HashSet<HealthComponent>();

        internal static void Launch(CharacterBody owner, Vector3 origin, Vector3 direction)
        {
            if (!NetworkServer.active || !owner) return;
            GameObject go = new GameObject("Behemoth Server Shell");
            BehemothShell shell = go.AddComponent<BehemothShell>();
            shell.owner = owner; shell.origin = origin; shell.transform.position = origin;
            // The owner's damage and crit roll are fixed at launch; later stat changes do not
            // affect a shell already in flight.
            shell.velocity = direction.normalized * BehemothConfig.ShellSpeed.Value; shell.damage = owner.damage; shell.crit = owner.RollCrit(); shell.id = ++nextId;
            BehemothPlugin.Log.LogInfo("Behemoth server shell " + shell.id + ": origin=" + origin + ", speed=" + shell.velocity.magnitude + ", damage=" + shell.damage);
            BehemothFxMessage.Broadcast(BehemothFxKind.Launch, owner, origin, shell.velocity, BehemothConfig.Settings.shellLifetime, 0f, shell.id, 0u, 0);
        }

        private void FixedUpdate()
        {
            if (ended) return;
            // A shell whose owner is gone, or that runs without an active server, is removed
            // silently, with no expire message.
            if (!NetworkServer.active || !owner) { Destroy(gameObject); return; }
            float dt = Time.fixedDeltaTime;
            Vector3 current = transform.position;
            Collider[] nearby = Physics.OverlapSphere(current, BehemothShellProfile.Radius, LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            // Checked before moving. Solid world overlap takes priority over enemies and explodes
            // with no direct target; the owner's own deck is ignored.
            foreach (Collider hit in nearby) if (hit.gameObject.layer == LayerIndex.world.intVal && !hit.isTrigger && !BehemothPassengerCarrier.IsOwnDeck(hit, owner)) { Explode(current, -velocity.normalized, null); return; }
            foreach (Collider hit in nearby)
            {
                HurtBox box = hit.GetComponent<HurtBox>();
                if (box && Enemy(box.healthComponent)) { Explode(current, -velocity.normalized, box.healthComponent); return; }
            }
            // The position is computed from the origin and the total age rather than by adding up
            // steps. For example, at speed 100 and age 0.5 the shell is 50 units from its origin.
            Vector3 next = BehemothShellFlight.At(origin, velocity, age + dt);
            Vector3 delta = next - current;
            if (delta.sqrMagnitude > 0.00001f)
            {
                RaycastHit[] hits = Physics.SphereCastAll(current, BehemothShellProfile.Radius, delta.normalized, delta.magnitude, LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
                // SphereCastAll returns hits in no guaranteed order, so they are sorted by
                // distance and the nearest valid hit decides the outcome.
                System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                foreach (RaycastHit hit in hits)
                {
                    if (BehemothPassengerCarrier.IsOwnDeck(hit.collider, owner)) continue;
                    HurtBox box = hit.collider.GetComponent<HurtBox>();
                    // Hurt boxes of allies or of the owner are passed over, so the sweep can carry
                    // on to what lies behind them.
                    if (box) { if (!Enemy(box.healthComponent)) continue; Explode(hit.point, hit.normal, box.healthComponent); return; }
                    if (hit.collider.gameObject.layer == LayerIndex.world.intVal && !hit.collider.isTrigger) { Explode(hit.point, hit.normal, null); return; }
                }
            }
            transform.position = next; age += dt;
            // The lifetime is measured in accumulated fixed steps and ends the shell with an
            // Expire message.
            if (age >= BehemothConfig.Settings.shellLifetime) { ended = true; BehemothFxMessage.Broadcast(BehemothFxKind.Expire, owner, next, Vector3.zero, 0f, 0f, id, 0u, 0); Destroy(gameObject); }
        }

        /// <summary>
        /// Both teams must be known and different; a dead or missing body is never treated as an
        /// enemy.
        /// </summary>
        private bool Enemy(HealthComponent health)
        {
            return health && health.alive && health.body && health.body != owner
                && health.body.teamComponent && owner.teamComponent && health.body.teamComponent.teamIndex != owner.teamComponent.teamIndex;
        }

        private void Explode(Vector3 point, Vector3 normal, HealthComponent direct)
        {
            if (!NetworkServer.active || ended) return;
            ended = true;
            // The center is lifted 0.12 along the surface normal, so the splash query and cover
            // rays start just off the struck surface.
            Vector3 center = point + normal * 0.12f;
            hitOnce.Clear();
            // The direct target is damaged first; hitOnce then makes the splash loop skip it.
            if (direct) Apply(direct, point);
            Collider[] hits = Physics.OverlapSphere(center, BehemothConfig.ExplosionRadius.Value, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            foreach (Collider hit in hits)
            {
                HurtBox box = hit.GetComponent<HurtBox>();
                if (!box || !Enemy(box.healthComponent) || hitOnce.Contains(box.healthComponent)) continue;
                Vector3 target = box.healthComponent.body.corePosition;
                Vector3 line = target - center; RaycastHit externalCover;
                // A splash target is skipped when world geometry lies between the explosion center
                // and the target's core position.
                if (line.sqrMagnitude > 0.00001f && BehemothTeleportPlacement.RaycastExternal(owner, new Ray(center, line.normalized), line.magnitude, LayerIndex.world.mask, out externalCover)) continue;
                Apply(box.healthComponent, point);
            }
            // The final byte is 1 only when there is no direct target and the normal points mostly
            // upward, for example a normal of (0,1,0) when hitting the ground; otherwise it is 0.
            BehemothFxMessage.Broadcast(BehemothFxKind.Explosion, owner, center, normal, 2.5f, BehemothConfig.ExplosionRadius.Value, id, 0u, (byte)((direct || !(normal.y > 0.4f)) ? 0 : 1));
            Destroy(gameObject);
        }

        private void Apply(HealthComponent health, Vector3 point)
        {
            // Also re-checks Enemy, so a target that died earlier in the same explosion is
            // skipped.
            if (!Enemy(health) || !hitOnce.Add(health)) return;
            DamageInfo info = new DamageInfo
            {
                attacker = owner.gameObject,
                inflictor = gameObject,
                damage = damage,
                crit = crit,
                position = point,
                procCoefficient = 1f,
                damageColorIndex = DamageColorIndex.Default
            };
            health.TakeDamage(info);
            // On-hit and on-all proc events fire only when the damage was not rejected.
            if (!info.rejected && GlobalEventManager.instance)
            {
                GlobalEventManager.instance.OnHitEnemy(info, health.gameObject);
                GlobalEventManager.instance.OnHitAll(info, health.gameObject);
            }
        }
    }
    internal static class BehemothShellFlight
    {
        /// <summary>
        /// Straight-line motion with no gravity.
        /// </summary>
        internal static Vector3 At(Vector3 origin, Vector3 velocity, float age) { return origin + velocity * age; }
        /// <summary>
        /// Returns a value between 0.52 and 1.20: a baseline of 0.86 plus two sine terms. The seed
        /// shifts the phase of the first term, so different shells pulse out of step.
        /// </summary>
        internal static float PlumePulse(float age, uint seed) { return 0.86f + 0.25f * Mathf.Sin(age * 75.398224f + (seed % 31u) * 0.43f) + 0.09f * Mathf.Sin(age * 131.94688f); }
    }
}
