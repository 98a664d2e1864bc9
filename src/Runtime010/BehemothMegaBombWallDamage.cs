/*
 * Applies server-side contact damage from the mega bomb's expanding ground wall. Start checks its
 * inputs, then builds a carrier object with this component and a BehemothTerrainWall that supplies
 * floor heights. Each FixedUpdate, Step samples TU1MegaBombPlan at the current age, scales radius
 * and height by the visual scale, and tests every eligible body against the wall's sweep from last
 * step's radius to this one using horizontal distance. Each health component is hit at most once;
 * the carrier destroys itself when the plan ends, the wall fades, the server or run goes away, or
 * the cast scope changes.
 */
using System.Collections.Generic;
using NormeRix.Behemoth.MegaBombV13;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace NormeRix.Behemoth.Runtime010;
public sealed class BehemothMegaBombWallDamage : MonoBehaviour
{
    /// <summary>
    /// Reused buffer: bodies are copied from readOnlyInstancesList so deaths or spawns caused by
    /// TakeDamage cannot change the list mid-iteration.
    /// </summary>
    private readonly List<CharacterBody> bodies = new(128);
    private readonly HashSet<HealthComponent> hit = new();
    /// <summary>
    /// Last horizontal distance per health component, so a crossing can be judged from one step to
    /// the next.
    /// </summary>
    private readonly Dictionary<HealthComponent, float> distances = new();
    private CharacterBody source;
    private CharacterMaster master;
    private TeamIndex team;
    private float damage, scale, age, previousRadius;
    private bool friendly, finished;
    private BehemothCastScope scope;
    private BehemothTerrainWall ground;

    internal static BehemothMegaBombWallDamage Start(CharacterBody owner, Vector3 position, float baseDamage, float visualScale,
        TeamIndex ownerTeam, bool friendlyFire, CharacterMaster ownerMaster = null)
    {
        // Returns null with no carrier for a non-finite position or scale, a client, no run, zero
        // or negative damage, or a non-positive scale.
        if (!BehemothTitanRules.Finite(position.x) || !BehemothTitanRules.Finite(position.y) || !BehemothTitanRules.Finite(position.z)
            || !NetworkServer.active || !Run.instance || BehemothMegaBombWallRules.Damage(baseDamage) <= 0f
            || !BehemothTitanRules.Finite(visualScale) || visualScale <= 0f) return null;
        GameObject carrier = new("Mega Bomb server white-wall contact damage");
        carrier.transform.position = position;
        BehemothMegaBombWallDamage component = carrier.AddComponent<BehemothMegaBombWallDamage>();
        component.source = owner;
        // An explicit master wins; otherwise the owner's master, or null when there is no owner.
        component.master = ownerMaster ? ownerMaster : owner ? owner.master : null;
        component.team = ownerTeam;
        component.damage = BehemothMegaBombWallRules.Damage(baseDamage);
        component.scale = visualScale;
        component.friendly = friendlyFire;
        // Captured once; Step ends the damage as soon as the current scope no longer matches.
        component.scope = BehemothCastScope.Current;
        // Seeds the sweep with the age-0 radius using the same plan arguments as Step, so the
        // first step covers growth from the start.
        component.previousRadius = TU1MegaBombPlan.Sample(0, 5.2f, 34f).GroundRadius * visualScale;
        component.ground = carrier.AddComponent<BehemothTerrainWall>();
        component.ground.Begin();
        return component;
    }

    private void FixedUpdate() => Step(Time.fixedDeltaTime);

    internal void Step(float dt)
    {
        if (finished) return;
        // Loss of server, run or scope ends the damage for good rather than pausing it.
        if (!NetworkServer.active || !Run.instance || !scope.Matches(BehemothCastScope.Current)) { Finish(); return; }
        // A bad step is skipped without advancing age or finishing.
        if (!BehemothTitanRules.Finite(dt) || dt <= 0f) return;
        age += dt;
        if (age >= TU1MegaBombPlan.Duration) { Finish(); return; }
        TU1MegaBombPlan.Frame frame = TU1MegaBombPlan.Sample(age, 5.2f, 34f);
        float radius = frame.GroundRadius * scale;
        float wallHeight = frame.GroundHeight * scale;
        // The one-second guard stops a low starting alpha from ending the wall before it shows.
        if (frame.GroundAlpha <= 0.01f && age > 1f) { Finish(); return; }
        bodies.Clear();
        bodies.AddRange(CharacterBody.readOnlyInstancesList);
        foreach (CharacterBody body in bodies)
        {
            // Checked per body so a scope change partway through stops any further hits in this
            // step.
            if (!scope.Matches(BehemothCastScope.Current)) { Finish(); return; }
            if (!body || !body.healthComponent || !body.healthComponent.alive || !body.teamComponent || hit.Contains(body.healthComponent)) continue;
            TeamIndex bodyTeam = body.teamComponent.teamIndex;
            // None and Neutral bodies are never hit; the owner's team is hit only when friendly
            // fire is on.
            if (bodyTeam == TeamIndex.None || bodyTeam == TeamIndex.Neutral || !friendly && bodyTeam == team) continue;
            Vector3 delta = body.corePosition - transform.position;
            // Horizontal distance only; height is checked separately against the wall and floor.
            float current = Mathf.Sqrt(delta.x * delta.x + delta.z * delta.z);
            // A body seen for the first time uses its current distance as previous, so it can only
            // be hit if the sweep covers where it stands now.
            float previous = distances.TryGetValue(body.healthComponent, out float recorded) ? recorded : current;
            // Stored before the contact tests so bodies that are not hit still have a baseline
            // next step.
            distances[body.healthComponent] = current;
            // The cheaper radial test runs before the floor-height lookup.
            if (!BehemothMegaBombWallRules.RadialContact(previousRadius, radius, previous, current, Mathf.Max(.1f, body.radius))) continue;
            float floor = ground.GroundHeight(body.corePosition);
            // Feet and top of the body, core plus radius, are both measured above the local floor
            // and checked against the scaled wall height and current alpha.
            if (!BehemothMegaBombWallRules.Contact(previousRadius, radius, previous, current, Mathf.Max(.1f, body.radius),
                body.footPosition.y - floor, body.corePosition.y + body.radius - floor, wallHeight, frame.GroundAlpha)) continue;
            hit.Add(body.healthComponent);
            // Prefers the owner body, then the master's current body, else no attacker.
            GameObject attacker = source ? source.gameObject : master ? master.GetBodyObject() : null;
            // procCoefficient 0 keeps the hit from triggering proc effects; it never crits.
            DamageInfo info = new()
            {
                attacker = attacker, inflictor = gameObject,
                damage = damage, position = body.corePosition,
                crit = false, procCoefficient = 0, damageColorIndex = DamageColorIndex.Bleed
            };
            // OnHitEnemy fires only across teams, while OnHitAll fires for any hit that was not
            // rejected; an exception is logged and the loop goes on to the next body.
            try { body.healthComponent.TakeDamage(info); if (!info.rejected && GlobalEventManager.instance) { if (bodyTeam != team) GlobalEventManager.instance.OnHitEnemy(info, body.gameObject); GlobalEventManager.instance.OnHitAll(info, body.gameObject); } }
            catch (System.Exception e) { BehemothPlugin.Log.LogError("Mega Bomb wall contact failed: " + e); }
        }
        // Updated only after a full pass, so every body in this step is tested against the same
        // sweep.
        previousRadius = radius;
    }

    /// <summary>
    /// finished makes later Step calls return at once, since Destroy only takes effect at the end
    /// of the frame.
    /// </summary>
    private void Finish() { finished = true; Destroy(gameObject); }
}
