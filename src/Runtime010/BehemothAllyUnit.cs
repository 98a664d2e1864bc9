/*
 * Runs a deployed ally vehicle. On the server it picks a hostile target every 0.2 seconds, steers
 * the rig toward a computed launch velocity and fires rounds in bursts, as hitscan bullets for
 * turrets or as simulated shells otherwise. Shells are server-side BehemothAllyProjectile objects
 * that step their own flight, sweep for hits and explode, mirroring their path to clients through
 * BehemothFxMessage broadcasts. Clients only ground the rig and follow aim points given to Aim.
 * Initialize and Shutdown attach and detach the stat hook that scales each body carrying this
 * component.
 */
using System;
using System.Linq;
using R2API;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Networking;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace NormeRix.Behemoth.Runtime010 {
[DefaultExecutionOrder(1500)]
public sealed class BehemothAllyUnit : MonoBehaviour {
	public BehemothAllyKind Kind;
	/// <summary>
	/// MotorHeight and Radius size the character motor capsule in Start; MotorHeight is also passed
	/// to the rig.
	/// </summary>
	public float MotorHeight;
	public float Radius;

	CharacterBody body;
	CharacterBody target;
	readonly BehemothAllyBurst burst = new BehemothAllyBurst();
	BehemothAllyOrders orders;
	BehemothAllyRig rig;
	Vector3 aimPoint, last;
	bool receivedAim;
	float aimAt, scanAt, stuckAge, recoverAt;

	/// <summary>
	/// LateUpdate on a client follows this point for only 1.2 seconds after the last call.
	/// </summary>
	internal void Aim(Vector3 point) { aimPoint = point; receivedAim = true; aimAt = Time.time; }

	/// <summary>
	/// Must be paired with Shutdown, which removes the same stat hook and clears scaling state.
	/// </summary>
	internal static void Initialize() {
		BehemothAllyScaling.Register();
		RecalculateStatsAPI.GetStatCoefficients += Stats;
	}

	internal static void Shutdown() {
		RecalculateStatsAPI.GetStatCoefficients -= Stats;
		BehemothAllyScaling.Clear();
	}

	static void Stats(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args) {
		var unit = body ? body.GetComponent<BehemothAllyUnit>() : null;
		// Scaling applies only to bodies carrying this component, using its Kind.
		if (unit) BehemothAllyScaling.Apply(body, unit.Kind, args);
	}

	void Start() {
		body = GetComponent<CharacterBody>();
		orders = GetComponent<BehemothAllyOrders>();
		last = transform.position;
		var skills = GetComponent<SkillLocator>(); var primary = skills ? skills.primary : null;
		// Forces the primary slot onto its family's first variant and points the slot back at this
		// body. It then links the slot to the first state machine whose name matches the skill's
		// activation machine.
		if (primary && primary.skillFamily && primary.skillFamily.variants != null && primary.skillFamily.variants.Length > 0) {
			var skillDef = primary.skillFamily.variants[0].skillDef;
			BehemothApi.TrySet(primary, "characterBody", body);
			if (skillDef && (primary.baseSkill != skillDef || !primary.skillDef)) primary.SetBaseSkill(skillDef);
		}
		if (primary && primary.skillDef) foreach (var machine in GetComponents<EntityStateMachine>()) if (machine.customName == primary.skillDef.activationStateMachineName) { BehemothApi.TrySet(primary, "stateMachine", machine); break; }
		var locator = GetComponent<ModelLocator>(); rig = GetComponent<BehemothAllyRig>();
		if (!rig) rig = gameObject.AddComponent<BehemothAllyRig>();
		// A rig is added if absent, but it is bound only when asset data exists for this Kind.
		if (BehemothAllyAssets.Data.TryGetValue(Kind, out var data)) rig.Bind(body, locator, data, Kind, MotorHeight);
		if ((Kind == BehemothAllyKind.Heavy || Kind == BehemothAllyKind.Skirmisher) && !GetComponent<BehemothAllyTextureAudit>()) gameObject.AddComponent<BehemothAllyTextureAudit>();
		// The kinematic motor is reached by type name and reflection: its capsule is resized to
		// Radius and MotorHeight with zero offset, and its stable slope limit is set to 50.
		if (body && body.characterMotor) foreach (var component in GetComponents<Component>()) if (component && component.GetType().Name == "KinematicCharacterMotor") {
			var method = component.GetType().GetMethod("SetCapsuleDimensions", new[] { typeof(float), typeof(float), typeof(float) });
			method?.Invoke(component, new object[] { Radius, MotorHeight, 0f });
			BehemothApi.TrySet(component, "MaxStableSlopeAngle", 50f);
		}
	}

	/// <summary>
	/// A hostile candidate is another living body on a different team that is neither None nor
	/// Neutral.
	/// </summary>
	static bool Hostile(CharacterBody source, CharacterBody candidate) => source && candidate && candidate != source && candidate.teamComponent && source.teamComponent
		&& candidate.teamComponent.teamIndex != source.teamComponent.teamIndex && candidate.teamComponent.teamIndex != TeamIndex.None
		&& candidate.teamComponent.teamIndex != TeamIndex.Neutral && candidate.healthComponent && candidate.healthComponent.alive;

	CharacterBody SelectTarget() {
		CharacterBody best = null; float bestScore = float.PositiveInfinity;
		float range = orders ? orders.SearchRange(Kind) : BehemothAllyCombatRules.Range(Kind);
		var allies = CharacterBody.readOnlyInstancesList.Where(p => p && p.isPlayerControlled && p.healthComponent && p.healthComponent.alive
			&& p.teamComponent && body.teamComponent && p.teamComponent.teamIndex == body.teamComponent.teamIndex).ToArray();
		foreach (var candidate in CharacterBody.readOnlyInstancesList) {
			// Orders may veto candidates for every kind except Artillery; turrets also skip
			// targets with world geometry between muzzle and target.
			if (!Hostile(body, candidate) || (orders && Kind != BehemothAllyKind.Artillery && !orders.MayEngage(candidate))) continue;
			float distance = (candidate.corePosition - body.corePosition).magnitude;
			if (distance > range) continue;
			if (Kind == BehemothAllyKind.Turret && Physics.Linecast(rig ? rig.Muzzle : body.corePosition, candidate.corePosition, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
			// Lowest score wins. The base score is the candidate's squared distance to the nearest
			// living player on this team, which favours threats to players; with no such player it
			// is the squared distance to this unit, so foes at 10 and 20 score 100 and 400 and the
			// nearer wins. A foe for which Retreat holds scores about minus one million plus its
			// distance, beating all others.
			float ally = allies.Length == 0 ? distance * distance : allies.Min(p => (candidate.corePosition - p.corePosition).sqrMagnitude);
			if (orders) ally = orders.Score(distance * distance, ally);
			if (BehemothAllyCombatRules.Retreat(Kind, distance)) ally = -1000000 + distance;
			if (ally < bestScore) { bestScore = ally; best = candidate; }
		}
		return best;
	}

	/// <summary>
	/// Converts muzzle and goal into the rig's point type, asks the combat rules for this Kind's
	/// launch velocity, and converts the result back.
	/// </summary>
	Vector3 Planned(Vector3 goal) => BehemothAllyRig.Vector(BehemothAllyCombatRules.Launch(Kind,
		BehemothAllyRig.Point(rig ? rig.Muzzle : body.corePosition), BehemothAllyRig.Point(goal)));

	void FixedUpdate() {
		if (!body || !body.healthComponent || !body.healthComponent.alive) return;
		if (rig) rig.Ground();
		// Grounding runs on every peer, while targeting, firing and stuck recovery run only on the
		// server; a DropZone never fights.
		if (!NetworkServer.active || Kind == BehemothAllyKind.DropZone) return;
		if (Time.time >= scanAt) {
			scanAt = Time.time + .2f; target = SelectTarget();
			var ai = body.master ? body.master.GetComponent<BaseAI>() : null;
			// The target is pushed into the master's AI so it pursues the same enemy, and an aim
			// effect lets clients turn their rigs toward it.
			if (ai) { ai.currentEnemy.gameObject = target ? target.gameObject : null; ai.enemyAttention = target ? 2 : 0; }
			if (target) { Aim(target.corePosition); BehemothFxMessage.Broadcast(BehemothFxKind.AllyAim, body, body.corePosition, target.corePosition, 0f, 0f, 0, 0, (byte)Kind); }
		}
		if (orders) orders.Tick(target);
		if (rig && target) rig.Aim(Planned(target.corePosition), Time.fixedDeltaTime);
		// Fire shoots a burst's first round; the rest are fired here when each is due and Plan
		// still succeeds, and a timed-out burst is cancelled.
		if (burst.Active) {
			if (burst.TimedOut(Time.time)) burst.Cancel(Kind, Time.time);
			else if (burst.Due(Time.time) && Plan(out var velocity)) { FireRound(velocity); burst.Fired(Kind, Time.time, body.attackSpeed); }
		}
		if (Kind == BehemothAllyKind.Turret || !body.characterMotor || Time.time < recoverAt) return;
		// The unit counts as stuck while it wants to move yet stays within one unit of the anchor
		// position; moving further resets both timer and anchor. Eight seconds stuck, or dropping
		// below a height of -400, triggers Recover and then a ten-second pause of this check.
		bool wantsMove = body.inputBank && body.inputBank.moveVector.sqrMagnitude > .1f || target && (target.corePosition - body.corePosition).sqrMagnitude > BehemothAllyCombatRules.Range(Kind) * BehemothAllyCombatRules.Range(Kind);
		float moved = (transform.position - last).sqrMagnitude;
		if (wantsMove && moved < 1f) stuckAge += Time.fixedDeltaTime; else { stuckAge = 0; last = transform.position; }
		if (stuckAge >= 8f || transform.position.y < -400f) { stuckAge = 0; recoverAt = Time.time + 10f; Recover(); }
	}

	void LateUpdate() {
		if (!body || !rig) return;
		rig.Ground();
		// Clients never run aim selection; they follow the latest server aim while it is fresh.
		if (!NetworkServer.active && receivedAim && Time.time - aimAt < 1.2f) rig.Aim(Planned(aimPoint), Time.deltaTime);
		else rig.Apply();
	}

	void Recover() {
		CharacterBody support = null; float best = float.PositiveInfinity;
		// Picks the nearest living player on this team; with none, the unit stays put.
		foreach (var candidate in CharacterBody.readOnlyInstancesList) if (candidate && candidate.isPlayerControlled && candidate.healthComponent
			&& candidate.healthComponent.alive && candidate.teamComponent && body.teamComponent && candidate.teamComponent.teamIndex == body.teamComponent.teamIndex) {
			float d = (candidate.corePosition - body.corePosition).sqrMagnitude; if (d < best) { best = d; support = candidate; }
		}
		if (!support) return;
		// Tries twelve points 30 degrees apart on a 28-unit ring around that player's feet. For
		// example, i = 3 gives an angle of π/2 and an offset of (0, 0, 28). The first point the
		// placement check accepts is used; if none passes, nothing moves.
		for (int i = 0; i < 12; i++) {
			float angle = i * Mathf.PI / 6f;
			var candidate = support.footPosition + new Vector3(Mathf.Cos(angle) * 28f, 0f, Mathf.Sin(angle) * 28f);
			if (!BehemothDeploymentPlacement.Find(support, Kind, candidate, out var safe, false)) continue;
			var old = transform.position; BehemothApi.Teleport(body, safe);
			BehemothFxMessage.Broadcast(BehemothFxKind.Teleport, body, old, safe, .5f, Radius, 0, 0, 0);
			break;
		}
	}

	bool Plan(out Vector3 velocity) {
		// Plan is the firing gate shared by CanFire, Fire and bursts. It may replace a lost target
		// with a fresh pick, so even CanFire can change the target.
		velocity = Vector3.zero; if (!NetworkServer.active || !body || !body.healthComponent || !body.healthComponent.alive || Kind == BehemothAllyKind.DropZone || !rig || !rig.Ready) return false;
		if (!Hostile(body, target)) target = SelectTarget(); if (!Hostile(body, target)) return false;
		var to = target.corePosition - rig.Muzzle; float range = BehemothAllyCombatRules.Range(Kind);
		// The target must be within range and at least 0.1 units away; artillery also refuses
		// targets closer than 90 units.
		if (to.sqrMagnitude > range * range || to.sqrMagnitude < .01f || Kind == BehemothAllyKind.Artillery && to.magnitude < 90f) return false;
		velocity = Planned(target.corePosition);
		float elevation = rig.MechanicalElevation(velocity);
		// The mechanical elevation must lie between -15 and 85, and the rig must already be
		// aligned with the launch direction.
		if (elevation > 85f || elevation < -15f || !rig.Aligned(velocity)) return false;
		// Direct-fire kinds need a clear line to the target. Every kind needs the first four units
		// along the launch direction, or less for a nearer target, free of world geometry.
		if (Kind != BehemothAllyKind.Artillery && Physics.Linecast(rig.Muzzle, target.corePosition, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return false;
		return !Physics.Linecast(rig.Muzzle, rig.Muzzle + velocity.normalized * Mathf.Min(4f, to.magnitude), LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
	}

	internal bool CanFire => burst.Ready(Time.time) && Plan(out _);

	internal void Fire() {
		// Fired records each shot with the body's attack speed, which the burst uses to time the
		// next round.
		if (!burst.Ready(Time.time) || !Plan(out var velocity) || !burst.Begin(Kind, Time.time)) return;
		FireRound(velocity);
		burst.Fired(Kind, Time.time, body.attackSpeed);
	}

	void FireRound(Vector3 velocity) {
		bool crit = body.RollCrit();
		var muzzle = rig.Muzzle; var barrel = rig.Barrel;
		// Turrets fire one hitscan bullet straight along the barrel with no spread; its visual
		// runs from the muzzle for the target's distance.
		if (Kind == BehemothAllyKind.Turret) {
			var shot = new BulletAttack {
				owner = gameObject, weapon = gameObject, origin = muzzle, aimVector = barrel, minSpread = 0, maxSpread = 0, bulletCount = 1,
				damage = body.damage, force = 40, isCrit = crit, procCoefficient = 1, maxDistance = BehemothAllyCombatRules.Range(Kind), radius = .12f,
				smartCollision = true, falloffModel = BulletAttack.FalloffModel.None };
			shot.Fire();
			BehemothFxMessage.Broadcast(BehemothFxKind.AllyShellVisual, body, muzzle, muzzle + barrel * (target.corePosition - muzzle).magnitude,
				.12f, 0, 0, 0, (byte)Kind);
		} else {
			// Shells keep the planned speed but leave along the barrel's actual direction; only
			// Medium shells get a gravity of 3.
			velocity = barrel * velocity.magnitude;
			var shell = new GameObject("Behemoth ally server shell").AddComponent<BehemothAllyProjectile>();
			shell.Begin(body, Kind, muzzle, velocity, Kind == BehemothAllyKind.Medium ? 3 : 0, body.damage, crit, target);
		}
	}
}

/// <summary>
/// A server-only shell that moves each physics step, sweeps for the first non-friendly hit and
/// explodes there.
/// </summary>
public sealed class BehemothAllyProjectile : MonoBehaviour {
	CharacterBody body, target;
	BehemothAllyKind kind;
	Vector3 velocity, point;
	float gravity, damage, age;
	bool crit;
	uint id;
	float syncAt;
	BehemothLoftFlight loft;

	internal void Begin(CharacterBody source, BehemothAllyKind type, Vector3 from, Vector3 speed, float g, float amount, bool critical,
		CharacterBody victim = null) {
		body = source; target = victim; kind = type; point = from; velocity = speed; gravity = g; damage = amount; crit = critical;
		// Artillery flies a loft path toward the target, or toward a point 200 units ahead when
		// there is none. The returned id ties later sync and impact effects to this shell's
		// visual, and the lifetime it sends matches the limits in FixedUpdate.
		if (kind == BehemothAllyKind.Artillery) loft = new BehemothLoftFlight(
			BehemothAllyRig.Point(from), BehemothAllyRig.Point(speed), BehemothAllyRig.Point(victim ? victim.corePosition : from + speed.normalized * 200f));
		var identity = victim ? victim.GetComponent<NetworkIdentity>() : null;
		id = BehemothFxMessage.Broadcast(BehemothFxKind.AllyShellVisual, source, from, speed, g, kind == BehemothAllyKind.Artillery ? 25f : 8f,
			0, identity ? identity.netId.Value : 0, (byte)type);
	}

	void FixedUpdate() {
		// Outside a live server run the shell is removed at once; if the owner is gone, it ends
		// without a blast.
		if (!NetworkServer.active || !Run.instance) { Destroy(gameObject); return; }
		if (!body) { Impact(point, false); return; }
		float dt = Time.fixedDeltaTime; age += dt;
		if (age > (kind == BehemothAllyKind.Artillery ? 25f : 8f)) { Impact(point, false); return; }
		Vector3 next;
		if (kind == BehemothAllyKind.Artillery) {
			bool targetAlive = target && target.healthComponent && target.healthComponent.alive;
			// The loft homes only while the target lives. Position, velocity, age and phase are
			// resent every 0.15 seconds so clients can correct their shell.
			loft.Step(dt, targetAlive ? BehemothAllyRig.Point(target.corePosition) : default, targetAlive);
			next = BehemothAllyRig.Vector(loft.Position); velocity = BehemothAllyRig.Vector(loft.Velocity);
			if (age >= syncAt) { syncAt = age + .15f; BehemothFxMessage.Broadcast(BehemothFxKind.AllyShellSync, body, next, velocity, age, (byte)loft.Phase, 0, id, (byte)kind); }
		} else next = point + velocity * dt + Vector3.down * (gravity * dt * dt * .5f);
		Vector3 step = next - point;
		// A near-zero step skips the sweep. Otherwise hits are sorted by distance so the nearest
		// valid one decides; own colliders and same-team bodies are passed through.
		var hits = step.sqrMagnitude < 0.00000001f ? Array.Empty<RaycastHit>() : Physics.SphereCastAll(point, .18f, step.normalized, step.magnitude, LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore);
		Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
		foreach (var hit in hits) {
			if (hit.collider.transform.IsChildOf(body.transform)) continue;
			var box = hit.collider.GetComponent<HurtBox>(); var friend = box && box.healthComponent ? box.healthComponent.body : hit.collider.GetComponentInParent<CharacterBody>();
			if (friend && friend.teamComponent && body.teamComponent && friend.teamComponent.teamIndex == body.teamComponent.teamIndex) continue;
			Impact(hit.point, true); return;
		}
		point = next;
		if (kind != BehemothAllyKind.Artillery) velocity += Vector3.down * (gravity * dt);
	}

	void Impact(Vector3 location, bool explode) {
		// Damage needs an explosive impact and an owner with a team: a blast of radius 12, 7 or 4
		// for Artillery, Heavy and the rest, with no falloff and never hitting the owner. The
		// impact effect is sent either way.
		if (explode && body && body.teamComponent) new BlastAttack { attacker = body.gameObject, inflictor = body.gameObject, teamIndex = body.teamComponent.teamIndex, position = location,
			radius = kind == BehemothAllyKind.Artillery ? 12 : kind == BehemothAllyKind.Heavy ? 7 : 4, baseDamage = damage, baseForce = 150, crit = crit, procCoefficient = 1,
			falloffModel = BlastAttack.FalloffModel.None, attackerFiltering = AttackerFiltering.NeverHitSelf }.Fire();
		BehemothFxMessage.Broadcast(BehemothFxKind.AllyShellImpact, body, location, Vector3.zero, .65f, explode ? 3 : 0, id, 0, (byte)kind);
		Destroy(gameObject);
	}
}
}
