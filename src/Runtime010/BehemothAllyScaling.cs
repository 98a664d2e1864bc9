/*
 * Scales minion stats from a player-controlled owner. On the server, each scaled unit measures how
 * far its owner's stats exceed base-plus-level growth, shares that excess through the balance
 * rules and recalculates. It then broadcasts a sequenced snapshot that clients apply, or hold
 * until the unit exists locally. During stat recalculation, Apply swaps the unit's own base stats
 * for per-kind balance values and adds the shared bonuses. Static helpers decide hostility, line
 * of sight and an aim point for ally weapons, log the live model materials once, and build
 * deferred-standard-shader materials for vehicle skins.
 */
using System;
using System.Collections.Generic;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RecalculateStatsAPI = R2API.RecalculateStatsAPI;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace NormeRix.Behemoth.Runtime010 {
    /// <summary>
    /// Runs as server authority or client mirror, based on NetworkServer.active: the server polls
    /// its owner every 0.5 s and resends every 5 s, while clients accept only snapshots whose
    /// sequence is newer than the last one taken.
    /// </summary>
    public sealed class BehemothAllyScaling : MonoBehaviour {
        CharacterMaster owner;
        CharacterBody body;
        /// <summary>
        /// Both are Time.time deadlines: refreshAt throttles owner polling, and resendAt schedules
        /// the keep-alive snapshot.
        /// </summary>
        float refreshAt, resendAt;
        /// <summary>
        /// sequence counts snapshots this server has sent; receivedSequence is the newest one a
        /// client has accepted.
        /// </summary>
        uint sequence, receivedSequence;
        bool received;
        internal BehemothOwnerBonuses Bonuses;
        static bool registered;

        /// <summary>
        /// Guarded by a static flag, so repeated calls register the message type only once.
        /// </summary>
        internal static void Register() { if (registered) return; NetworkingAPI.RegisterMessageType<BehemothAllyStatsMessage>(); registered = true; }
        internal static void Clear() { BehemothAllyStatsMessage.Clear(); }
        /// <summary>
        /// Uses Unity's null check, so a destroyed or missing cached body is looked up again.
        /// </summary>
        CharacterBody Body => body ? body : (body = GetComponent<CharacterBody>());

        /// <summary>
        /// Walks up the minion ownership chain for at most 8 links and caches the first master
        /// whose body is player-controlled; for example, a drone owned by a turret owned by a
        /// player resolves on the second link.
        /// </summary>
        CharacterMaster Owner() {
            if (owner) return owner;
            CharacterBody d = Body;
            CharacterMaster candidate = d ? d.master : null;
            for (int i = 0; i < 8 && candidate && candidate.minionOwnership && candidate.minionOwnership.ownerMaster; i++) {
                candidate = candidate.minionOwnership.ownerMaster;
                CharacterBody b = candidate.GetBody();
                if (b && b.isPlayerControlled) return owner = candidate;
            }
            // With no player found, the last master reached is cached if the walk moved at all; a
            // unit with no owner gets null.
            return d && candidate != d.master ? owner = candidate : null;
        }

        /// <summary>
        /// Each bonus is the current stat minus what base plus per-level growth would give. For
        /// example, if Level returns 3 (extra 2), with baseDamage 12, levelDamage 2.4 and damage
        /// 30, the share input is 30 - 16.8 = 13.2. Speed stats are measured as a percent over that
        /// expectation, and the crit multiplier against 2.
        /// </summary>
        internal static BehemothOwnerBonuses Capture(CharacterBody b) {
            float level = BehemothAllyBalance.Level(b.level);
            float extra = level - 1f;
            return new BehemothOwnerBonuses {
                Level = level,
                Health = BehemothAllyBalance.Share(b.maxHealth - (b.baseMaxHealth + b.levelMaxHealth * extra)),
                Damage = BehemothAllyBalance.Share(b.damage - (b.baseDamage + b.levelDamage * extra)),
                Armor = BehemothAllyBalance.Share(b.armor - (b.baseArmor + b.levelArmor * extra)),
                Shield = BehemothAllyBalance.Share(b.maxShield - (b.baseMaxShield + b.levelMaxShield * extra)),
                Regen = BehemothAllyBalance.Share(b.regen - (b.baseRegen + b.levelRegen * extra)),
                Crit = BehemothAllyBalance.Share(b.crit - (b.baseCrit + b.levelCrit * extra)),
                AttackSpeed = BehemothAllyBalance.Share(BehemothAllyBalance.PercentBonus(b.attackSpeed, b.baseAttackSpeed + b.levelAttackSpeed * extra)),
                MoveSpeed = BehemothAllyBalance.Share(BehemothAllyBalance.PercentBonus(b.moveSpeed, b.baseMoveSpeed + b.levelMoveSpeed * extra)),
                CritDamage = BehemothAllyBalance.Share(BehemothAllyBalance.PercentBonus(b.critMultiplier, 2f))
            };
        }

        /// <summary>
        /// Server only. The fallback bonuses stand unless Refresh can capture a player-controlled
        /// owner. Health and shield are then filled to the new maxima, and a snapshot goes out at
        /// once.
        /// </summary>
        internal void AssignOwner(CharacterMaster master, BehemothOwnerBonuses fallback) {
            if (!NetworkServer.active) return;
            owner = master; Bonuses = fallback; Refresh();
            CharacterBody b = Body; if (!b) return;
            b.RecalculateStats();
            if (b.healthComponent) { b.healthComponent.Networkhealth = b.healthComponent.fullHealth; b.healthComponent.Networkshield = b.healthComponent.fullShield; }
            Send();
        }

        /// <summary>
        /// Returns true only when a live capture differs from the current bonuses; without a
        /// player-controlled owner body, the previous bonuses are kept.
        /// </summary>
        bool Refresh() {
            CharacterMaster master = Owner(); CharacterBody b = master ? master.GetBody() : null;
            if (!b || !b.isPlayerControlled) return false;
            BehemothOwnerBonuses fresh = Capture(b); if (Bonuses.Same(fresh)) return false;
            Bonuses = fresh; return true;
        }

        /// <summary>
        /// Clients only drain any buffered snapshot. The server refreshes at most every 0.5 s and
        /// sends straight away on a change; otherwise it sends the 5 s keep-alive.
        /// </summary>
        void FixedUpdate() {
            CharacterBody b = Body; if (!b) return;
            if (!NetworkServer.active) { BehemothAllyStatsMessage.Consume(this, b); return; }
            if (Time.time < refreshAt) return; refreshAt = Time.time + 0.5f;
            if (Refresh()) { b.RecalculateStats(); Send(); return; }
            if (Time.time >= resendAt) Send();
        }

        /// <summary>
        /// Does nothing until the unit has a nonzero network id, and resendAt only moves forward
        /// when a snapshot is actually built.
        /// </summary>
        void Send() {
            if (!NetworkServer.active) return; CharacterBody b = Body;
            NetworkIdentity identity = b ? b.GetComponent<NetworkIdentity>() : null;
            if (!identity || identity.netId.Value == 0) return;
            resendAt = Time.time + 5f;
            BehemothOwnerBonuses fixedBonuses = Bonuses;
            // A fallback with Level below 1 (such as a default value) takes the body's level,
            // because clients drop snapshots whose Level is under 1.
            if (fixedBonuses.Level < 1f) fixedBonuses.Level = b.level;
            // The pre-increment makes the first snapshot sequence 1.
            BehemothAllyStatsMessage m = new BehemothAllyStatsMessage { Scope = BehemothCastScope.Current, Unit = identity.netId.Value, Sequence = ++sequence, Bonuses = fixedBonuses };
            BehemothAllyStatsMessage.Broadcast(m);
        }

        /// <summary>
        /// Client only: stale or repeated sequences are dropped, and the recalculation lets Apply
        /// read the new bonuses.
        /// </summary>
        internal void Receive(BehemothAllyStatsMessage m) {
            if (NetworkServer.active || (received && m.Sequence <= receivedSequence)) return;
            received = true; receivedSequence = m.Sequence; Bonuses = m.Bonuses;
            CharacterBody b = Body; if (b) b.RecalculateStats();
        }

        /// <summary>
        /// Called from the stat hook. Subtracting base + level × extra cancels the body's own
        /// growth, so the balance value for this kind and level becomes the stat, plus the owner
        /// share.
        /// </summary>
        internal static void Apply(CharacterBody b, BehemothAllyKind kind, RecalculateStatsAPI.StatHookEventArgs a) {
            BehemothAllyScaling scaling = b.GetComponent<BehemothAllyScaling>();
            BehemothOwnerBonuses bonuses = scaling ? scaling.Bonuses : default(BehemothOwnerBonuses);
            // The server refreshes on every recalculation so owner changes land immediately; a
            // body without this component gets default, all-zero bonuses.
            if (NetworkServer.active && scaling) { scaling.Refresh(); bonuses = scaling.Bonuses; }
            // The balance level comes from the snapshot when it is at least 1, but the cancelled
            // growth always uses the unit's own level.
            float level = bonuses.Level >= 1f ? bonuses.Level : BehemothAllyBalance.Level(b.level), extra = BehemothAllyBalance.Level(b.level) - 1f;
            a.baseHealthAdd += BehemothAllyBalance.Health(kind, level) - (b.baseMaxHealth + b.levelMaxHealth * extra) + bonuses.Health;
            // DropZone units receive no damage share.
            a.baseDamageAdd += BehemothAllyBalance.Damage(kind, level) - (b.baseDamage + b.levelDamage * extra) + (kind == BehemothAllyKind.DropZone ? 0f : bonuses.Damage);
            a.armorAdd += BehemothAllyBalance.Armor(kind) - (b.baseArmor + b.levelArmor * extra) + bonuses.Armor;
            a.baseShieldAdd += bonuses.Shield; a.baseRegenAdd += bonuses.Regen;
            a.attackSpeedMultAdd += bonuses.AttackSpeed; a.moveSpeedMultAdd += bonuses.MoveSpeed;
            // Turrets also have their crit replaced by the deployment budget's value for their
            // level.
            if (kind == BehemothAllyKind.Turret) a.critAdd += BehemothDeploymentBudget.TurretCrit(level) - (b.baseCrit + b.levelCrit * extra);
            a.critAdd += bonuses.Crit;
            // CritDamage is a fraction: 0.2 gives ×1.2, and a turret with 0.2 gets 0.75 × 1.2 =
            // 0.9.
            a.critDamageTotalMult *= (kind == BehemothAllyKind.Turret ? 0.75f : 1f) * (1f + bonuses.CritDamage);
        }
    }

    public sealed class BehemothAllyStatsMessage : INetMessage, ISerializableObject {
        /// <summary>
        /// Holds the newest snapshot per network id for units a client has not spawned yet.
        /// </summary>
        static readonly Dictionary<uint, BehemothAllyStatsMessage> pending = new Dictionary<uint, BehemothAllyStatsMessage>();
        internal BehemothCastScope Scope; internal uint Unit, Sequence; internal BehemothOwnerBonuses Bonuses; float receivedAt;
        static bool warned;

        /// <summary>
        /// The write order here must match Deserialize exactly: scope, unit, sequence, then the ten
        /// floats in the same order.
        /// </summary>
        public void Serialize(NetworkWriter w) { Scope.Write(w); w.Write(Unit); w.Write(Sequence); BehemothOwnerBonuses b = Bonuses; w.Write(b.Level); w.Write(b.Health); w.Write(b.Damage); w.Write(b.Armor); w.Write(b.Shield); w.Write(b.Regen); w.Write(b.Crit); w.Write(b.AttackSpeed); w.Write(b.MoveSpeed); w.Write(b.CritDamage); }
        public void Deserialize(NetworkReader r) { Scope = BehemothCastScope.Read(r); Unit = r.ReadUInt32(); Sequence = r.ReadUInt32(); Bonuses = new BehemothOwnerBonuses { Level = r.ReadSingle(), Health = r.ReadSingle(), Damage = r.ReadSingle(), Armor = r.ReadSingle(), Shield = r.ReadSingle(), Regen = r.ReadSingle(), Crit = r.ReadSingle(), AttackSpeed = r.ReadSingle(), MoveSpeed = r.ReadSingle(), CritDamage = r.ReadSingle() }; }
        /// <summary>
        /// Rejects a zero unit id, a Level that is not finite or is under 1, and any bonus that is
        /// negative or not finite.
        /// </summary>
        bool Valid() { BehemothOwnerBonuses b = Bonuses; if (!BehemothRules.Finite(b.Level) || b.Level < 1f || Unit == 0) return false; foreach (float value in new[] { b.Health, b.Damage, b.Armor, b.Shield, b.Regen, b.Crit, b.AttackSpeed, b.MoveSpeed, b.CritDamage }) if (!BehemothRules.Finite(value) || value < 0f) return false; return true; }

        /// <summary>
        /// Clients only, and only for the current scope. A snapshot goes straight to the unit if it
        /// exists, and is buffered otherwise.
        /// </summary>
        public void OnReceived() {
            if (NetworkServer.active || !Scope.Matches(BehemothCastScope.Current) || !Valid()) return;
            GameObject o = ClientScene.FindLocalObject(new NetworkInstanceId(Unit));
            BehemothAllyScaling scaling = o ? o.GetComponent<BehemothAllyScaling>() : null;
            if (scaling) { scaling.Receive(this); return; }
            receivedAt = Time.time;
            BehemothAllyStatsMessage old;
            // A buffered snapshot is replaced only by a strictly newer sequence.
            if (pending.TryGetValue(Unit, out old) && old.Sequence >= Sequence) return;
            // At 256 entries the whole buffer is emptied, not just one entry.
            if (pending.Count >= 256) pending.Clear();
            pending[Unit] = this;
        }

        /// <summary>
        /// Removes the buffered entry whether or not it is used, and applies it only if it is at
        /// most 10 s old and the scope still matches.
        /// </summary>
        internal static void Consume(BehemothAllyScaling scaling, CharacterBody b) {
            NetworkIdentity identity = b.GetComponent<NetworkIdentity>();
            BehemothAllyStatsMessage m;
            if (!identity || !pending.TryGetValue(identity.netId.Value, out m)) return;
            pending.Remove(identity.netId.Value);
            if (Time.time - m.receivedAt <= 10f && m.Scope.Matches(BehemothCastScope.Current)) scaling.Receive(m);
        }

        internal static void Broadcast(BehemothAllyStatsMessage m) {
            if (!NetworkServer.active) return;
            // Null connections are skipped, and only the first send failure is logged until Clear
            // resets the flag.
            foreach (NetworkConnection connection in NetworkServer.connections) if (connection != null) {
                    try { m.Send(connection); } catch (Exception e) { if (!warned) { warned = true; BehemothPlugin.Log.LogWarning("Ally stat snapshot delivery: " + e.Message); } }
                }
        }
        internal static void Clear() { pending.Clear(); warned = false; }
    }

    internal static class BehemothAllyTargeting {
        /// <summary>
        /// Hostile needs a different team that is neither None nor Neutral, distinct bodies, team
        /// components on both, and a living candidate.
        /// </summary>
        internal static bool Hostile(CharacterBody source, CharacterBody candidate) { return source && candidate && candidate != source && candidate.teamComponent && source.teamComponent && candidate.teamComponent.teamIndex != source.teamComponent.teamIndex && candidate.teamComponent.teamIndex != TeamIndex.None && candidate.teamComponent.teamIndex != TeamIndex.Neutral && candidate.healthComponent && candidate.healthComponent.alive; }
        static bool Finite(Vector3 p) { return !float.IsNaN(p.x) && !float.IsInfinity(p.x) && !float.IsNaN(p.y) && !float.IsInfinity(p.y) && !float.IsNaN(p.z) && !float.IsInfinity(p.z); }
        /// <summary>
        /// Raycasts the world layer, ignoring colliders under the source or target. Any other hit
        /// blocks unless it belongs to a body on the source's team. Non-finite points fail, and
        /// near-zero distances count as clear.
        /// </summary>
        internal static bool Clear(CharacterBody source, CharacterBody target, Vector3 from, Vector3 point) {
            if (!source || !Finite(from) || !Finite(point)) return false;
            Vector3 d = point - from; if (d.sqrMagnitude < .00001f) return true;
            RaycastHit[] hits = Physics.RaycastAll(from, d.normalized, d.magnitude, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit h in hits) if (h.collider && !h.collider.transform.IsChildOf(source.transform) && (!target || !h.collider.transform.IsChildOf(target.transform))) { CharacterBody b = h.collider.GetComponentInParent<CharacterBody>(); if (!b || !source.teamComponent || !b.teamComponent || b.teamComponent.teamIndex != source.teamComponent.teamIndex) return false; }
            return true;
        }
        /// <summary>
        /// Tries the core position first, then up to 64 hurt boxes of the target's own health
        /// component. The first point with clear line of sight wins; otherwise the first aimable
        /// point is kept, with clear false.
        /// </summary>
        internal static bool Point(CharacterBody source, CharacterBody target, BehemothAllyKind kind, BehemothAllyRig rig, out Vector3 point, out bool clear) {
            point = target ? target.corePosition : Vector3.zero; clear = false; if (!Hostile(source, target) || !rig || !rig.Ready) return false;
            bool any = false;
            Vector3 muzzle = rig.Muzzle;
            if (Candidate(source, target, kind, rig, muzzle, point, out clear)) { any = true; if (clear) return true; }
            HurtBoxGroup group = target.hurtBoxGroup;
            if (group && group.hurtBoxes != null) { int q = 0; foreach (HurtBox box in group.hurtBoxes) { if (++q > 64) break; if (!box || box.healthComponent != target.healthComponent) continue; Vector3 p = box.transform.position; bool boxClear; if (Candidate(source, target, kind, rig, muzzle, p, out boxClear)) { if (!any || boxClear) point = p; any = true; if (boxClear) { clear = true; return true; } } } }
            return any;
        }
        /// <summary>
        /// A point is aimable only if the launch vector's mechanical elevation lies within -15 to
        /// 85 degrees; Artillery is always treated as clear, with no raycast.
        /// </summary>
        static bool Candidate(CharacterBody source, CharacterBody target, BehemothAllyKind kind, BehemothAllyRig rig, Vector3 from, Vector3 point, out bool clear) {
            clear = false; if (!Finite(from) || !Finite(point) || (point - from).sqrMagnitude < .00001f) return false;
            Vector3 shot = BehemothAllyRig.Vector(BehemothAllyCombatRules.Launch(kind, BehemothAllyRig.Point(from), BehemothAllyRig.Point(point)));
            float elevation = rig.MechanicalElevation(shot);
            if (elevation < -15f || elevation > 85f) return false;
            clear = kind == BehemothAllyKind.Artillery || Clear(source, target, from, point);
            return true;
        }
    }

    public sealed class BehemothAllyTextureAudit : MonoBehaviour {
        float at; bool captured;
        /// <summary>
        /// Unscaled time keeps the 2 s delay working even when the game is paused or slowed.
        /// </summary>
        void Start() { at = Time.unscaledTime + 2f; }
        void LateUpdate() {
            // Runs only once, and never on a null graphics device, where no renderer state exists
            // to report.
            if (captured || Time.unscaledTime < at || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
            captured = true;
            try {
                ModelLocator locator = GetComponent<ModelLocator>(); BehemothAllyUnit unit = GetComponent<BehemothAllyUnit>();
                if (!locator || !locator.modelTransform || !unit) return;
                System.Text.StringBuilder s = new System.Text.StringBuilder("Behemoth 0.6.5 live skin " + unit.Kind + ": ");
                // Inactive children are included, so the log also shows disabled renderers.
                foreach (MeshRenderer r in locator.modelTransform.GetComponentsInChildren<MeshRenderer>(true)) {
                    Material m = r.sharedMaterial; Texture t = m && m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
                    s.Append(r.name).Append(" [shader=").Append(m && m.shader ? m.shader.name : "missing").Append(", hull=").Append(t ? t.name : "missing").Append(", enabled=").Append(r.enabled).Append("] ");
                }
                BehemothPlugin.Log.LogInfo(s.ToString());
            } catch (Exception exception) { BehemothPlugin.Log.LogWarning("Vehicle texture snapshot unavailable: " + exception.Message); }
        }
    }

    internal static class BehemothAllyTextureMaterial {
        /// <summary>
        /// Looks up the deferred standard shader by name, then by resource path, then from the
        /// fallback material if its shader has that name, and throws if all three fail.
        /// </summary>
        internal static Material Create(string name, Texture2D hull, Texture2D mask, Color tint, Color emissionTint, bool glow, Material fallback) {
            Shader shader = RoR2.LegacyShaderAPI.Find("Hopoo Games/Deferred/Standard");
            if (!shader) shader = RoR2.LegacyResourcesAPI.Load<Shader>("Shaders/Deferred/HGStandard");
            if (!shader && fallback && fallback.shader && fallback.shader.name == "Hopoo Games/Deferred/Standard") shader = fallback.shader;
            if (!shader) throw new InvalidOperationException("Native HGStandard shader unavailable for " + name);
            // Keywords are cleared so that only the properties set below decide which shader
            // features are enabled.
            Material material = new Material(shader) { name = name, shaderKeywords = Array.Empty<string>() };
            BehemothSurfaceAppearance.Opaque(material, 2000);
            // Feature toggles and strength values are zeroed; Set skips any property this shader
            // lacks.
            foreach (string key in new[] { "_EnableCutout", "_SplatmapOn", "_ColorsOn", "_FlowmapOn", "_PrintOn", "_LimbRemovalOn", "_FEON", "_DoubleColorsOn", "_NormalStrength", "_SpecularStrength", "_Smoothness", "_SecondarySmoothness", "_FadeBias", "_EliteIndex" }) Set(material, key, 0f);
            Set(material, "_DitherOn", 1f); Set(material, "_Fade", 1f); Set(material, "_RampInfo", 0f); Set(material, "_DecalLayer", 2f); Set(material, "_LimbPrimeMask", 1f);
            // A missing hull or mask texture falls back to white, so the tint and emission colors
            // still show.
            material.SetTexture("_MainTex", hull ? hull : Texture2D.whiteTexture); material.SetTextureScale("_MainTex", Vector2.one); material.SetTextureOffset("_MainTex", Vector2.zero); material.SetColor("_Color", tint);
            material.SetTexture("_EmTex", mask ? mask : Texture2D.whiteTexture); material.SetColor("_EmColor", emissionTint); Set(material, "_EmPower", glow ? 1f : .85f);
            material.SetTexture("_NormalTex", Texture2D.normalTexture); return material;
        }
        /// <summary>
        /// Guards SetFloat against shaders that do not expose the property.
        /// </summary>
        static void Set(Material material, string key, float value) { if (material.HasProperty(key)) material.SetFloat(key, value); }
    }
}
