/*
 * Simulates a server-side cannon shell that flies in a straight line from its launch point,
 * explodes on world geometry or an enemy hurt box, and damages enemies in a radius. Launch creates
 * the shell only on an active server, copies the owner's damage and crit roll, and broadcasts a
 * launch effect. FixedUpdate checks overlaps at the current position and sweeps a sphere toward
 * the next one; otherwise it advances until the lifetime ends with an expire effect. Explode
 * applies direct and splash damage at most once per health component.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace NormeRix.Behemoth.Runtime010
{
    public sealed class BehemothShell : MonoBehaviour
    {
        private CharacterBody owner;
        private Vector3 velocity, origin;
        private float damage, age;
        private bool crit, ended;
        /// <summary>
        /// Records which health components this explosion has already damaged, so a direct hit and
        /// the splash never stack on one target.
        /// </summary>
        private readonly HashSet<HealthComponent> hitOnce = new HashSet<HealthComponent>();
        private uint id;
        /// <summary>
        /// A counter shared by all shells; ids start at 1 and link one shell's launch, impact and
        /// expire messages.
        /// </summary>
        private static uint nextId;

        internal static void Launch(CharacterBody owner, Vector3 origin, Vector3 direction)
        {
            if (!NetworkServer.active || !owner) return;
            BehemothShell shell = new GameObject("Behemoth Server Shell").AddComponent<BehemothShell>();
            shell.owner = owner; shell.origin = origin; shell.transform.position = origin;
            shell.velocity = direction.normalized * BehemothConfig.ShellSpeed.Value;
            shell.damage = owner.damage; shell.crit = owner.RollCrit();
            shell.id = ++nextId;
            BehemothPlugin.Log.LogInfo("Behemoth server shell " + shell.id + ": origin=" + origin + ", speed=" + shell.velocity.magnitude + ", damage=" + shell.damage);
            BehemothFxMessage.Broadcast(BehemothFxKind.Launch, owner, origin,
                shell.velocity, BehemothConfig.Settings.shellLifetime, 0f, shell.id, 0, 0);
        }

        private void FixedUpdate()
        {
            if (ended) return;
            if (!NetworkServer.active || !owner) { Destroy(gameObject); return; }
            float delta = Time.fixedDeltaTime;
            Vector3 position = transform.position, probe = position;
            float radius = BehemothShellProfile.Radius;
            Collider[] overlaps = Physics.OverlapSphere(probe, radius,
                LayerIndex.world.mask | LayerIndex.entityPrecise.mask,
                QueryTriggerInteraction.Collide);
            // Solid world colliders overlapping the shell, other than the owner's own deck, cause
            // an explosion before any enemy check.
            foreach (Collider globalCollider in overlaps)
                if (globalCollider.gameObject.layer == LayerIndex.world.intVal && !globalCollider.isTrigger
                    && !BehemothPassengerCarrier.IsOwnDeck(globalCollider, owner))
                { Explode(position, -velocity.normalized, null); return; }

            foreach (Collider initial in overlaps)
            {
                HurtBox hurt = initial.GetComponent<HurtBox>();
                if (hurt && Enemy(hurt.healthComponent)) { Explode(position, -velocity.normalized, hurt.healthComponent); return; }
            }
            // Position is recomputed from origin and total age rather than added step by step, so
            // steps cannot build up drift.
            Vector3 next = BehemothShellFlight.At(origin, velocity, age + delta), segment = next - position;
            if (segment.sqrMagnitude > 0.00001f)
            {
                RaycastHit[] hits = Physics.SphereCastAll(position, radius,
                    segment.normalized, segment.magnitude,
                    LayerIndex.world.mask | LayerIndex.entityPrecise.mask,
                    QueryTriggerInteraction.Collide);
                // SphereCastAll does not promise an order, so sorting by distance makes the
                // nearest qualifying hit win.
                Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                foreach (RaycastHit hit in hits)
                {
                    if (BehemothPassengerCarrier.IsOwnDeck(hit.collider, owner)) continue;
                    HurtBox hurt = hit.collider.GetComponent<HurtBox>();
                    // Friendly or dead hurt boxes are passed through rather than stopping the
                    // shell.
                    if (hurt) { if (Enemy(hurt.healthComponent)) { Explode(hit.point, hit.normal, hurt.healthComponent); return; } continue; }
                    if (hit.collider.gameObject.layer == LayerIndex.world.intVal && !hit.collider.isTrigger) { Explode(hit.point, hit.normal, null); return; }
                }
            }
            transform.position = next;
            age += delta;
            if (age >= BehemothConfig.Settings.shellLifetime)
            {
                ended = true;
                BehemothFxMessage.Broadcast(BehemothFxKind.Expire, owner, next,
                    Vector3.zero, 0f, 0f, id, 0, 0);
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// A target counts as an enemy only if it is alive, has a body other than the owner, and
        /// both sides have team components with different teams.
        /// </summary>
        private bool Enemy(HealthComponent health) { return health && health.alive && health.body && health.body != owner && health.body.teamComponent && owner.teamComponent && health.body.teamComponent.teamIndex != owner.teamComponent.teamIndex; }
        private void Explode(Vector3 point, Vector3 normal, HealthComponent direct)
        {
            if (!NetworkServer.active || ended) return;
            ended = true;
            // Moving the center 0.12 m along the normal keeps splash overlap and line-of-sight
            // rays from starting inside the struck surface.
            Vector3 center = point + normal * 0.12f;
            hitOnce.Clear();
            if (direct) Apply(direct, point);
            foreach (Collider collider in Physics.OverlapSphere(center, BehemothConfig.ExplosionRadius.Value, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                HurtBox hurt = collider.GetComponent<HurtBox>();
                if (!hurt || !Enemy(hurt.healthComponent) || hitOnce.Contains(hurt.healthComponent)) continue;
                Vector3 delta = hurt.healthComponent.body.corePosition - center;
                RaycastHit ignored;
                // Targets with world geometry between the blast center and their core are skipped;
                // a target at nearly zero distance skips the ray and is hit.
                if (delta.sqrMagnitude > 0.00001f && BehemothTeleportPlacement.RaycastExternal(owner, new Ray(center, delta.normalized), delta.magnitude, LayerIndex.world.mask, out ignored))
                    continue;
                Apply(hurt.healthComponent, point);
            }
            BehemothFxMessage.Broadcast(BehemothFxKind.Impact,
                owner, center, normal, 2.5f,
                BehemothConfig.ExplosionRadius.Value, id, 0, (byte)(direct || !(normal.y > 0.4f) ? 0 : 1));
            Destroy(gameObject);
        }

        private void Apply(HealthComponent health, Vector3 point)
        {
            // Rechecks enemy status and records the target; a second call for the same health
            // component does nothing.
            if (!Enemy(health) || !hitOnce.Add(health)) return;
            DamageInfo info = new DamageInfo { attacker = owner.gameObject, inflictor = gameObject, damage = damage, crit = crit, position = point, procCoefficient = 1f, damageColorIndex = DamageColorIndex.Default };
            health.TakeDamage(info);
            if (!info.rejected && GlobalEventManager.instance) { GlobalEventManager.instance.OnHitEnemy(info, health.gameObject); GlobalEventManager.instance.OnHitAll(info, health.gameObject); }
        }
    }
}
