/*
 * Plays ally effects on each machine from networked messages, branching on the message kind: aim,
 * deploy, shell sync, impact, or fire. The static shells map holds the live shell visual for each
 * projectile id, so later sync and impact messages can find the visual that a fire message
 * created. The finished map blocks ids that have already impacted, so late sync or fire packets
 * cannot bring back a visual. BehemothAllyShellVisual moves its own shell every frame and is
 * nudged toward server snapshots. Its OnDestroy calls Prune, which removes destroyed entries from
 * the shared maps.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace NormeRix.Behemoth.Runtime010
{
    internal static class BehemothAllyFx
    {
        /// <summary>
        /// Keyed by message.Id for fire and impact messages and by message.Target for sync
        /// messages; values may be destroyed objects until Prune drops them.
        /// </summary>
        private static readonly Dictionary<uint, BehemothAllyShellVisual> shells = new Dictionary<uint, BehemothAllyShellVisual>();
        /// <summary>
        /// The value is the Time.time until which the id stays blocked; an impact at t=100 blocks
        /// the id until t=130.
        /// </summary>
        private static readonly Dictionary<uint, float> finished = new Dictionary<uint, float>();

        internal static void Receive(BehemothFxMessage message)
        {
            BehemothFx.Prepare();
            // Pruning first means the finished checks below only see blocks that have not yet
            // expired.
            Prune();
            var kind = (BehemothAllyKind)message.Emitter;
            if (message.Kind == BehemothFxKind.AllyAim)
            {
                var owner = new NetworkInstanceId(message.Owner);
                // A host looks the owner up in the server's object table, a pure client in the
                // client scene.
                var body = NetworkServer.active ? NetworkServer.FindLocalObject(owner) : ClientScene.FindLocalObject(owner);
                var unit = body ? body.GetComponent<BehemothAllyUnit>() : null;
                if (unit) unit.Aim(message.End);
            }
            else if (message.Kind == BehemothFxKind.AllyDeploy)
            {
                BehemothAudio.Play(kind == BehemothAllyKind.DropZone ? "DeployDropZone" : "DeployTurret", message.Position);
            }
            else if (message.Kind == BehemothFxKind.AllyShellSync)
            {
                // A sync that arrives after its shell's impact is dropped, so no new visual is
                // created for a shell that has already hit.
                if (finished.ContainsKey(message.Target)) return;
                BehemothAllyShellVisual visual;
                // A missing or destroyed visual is rebuilt from the sync alone, as a gravity-free
                // artillery shell. This covers a client that never received the fire message.
                if (!shells.TryGetValue(message.Target, out visual) || !visual)
                {
                    visual = new GameObject("Observed artillery shell").AddComponent<BehemothAllyShellVisual>();
                    visual.Begin(message.Position, message.End, 0f, BehemothAllyKind.Artillery);
                    shells[message.Target] = visual;
                }
                // In sync messages End is the velocity and Life is the server's age of the shell.
                visual.Snapshot(message.Position, message.End, message.Life);
            }
            else if (message.Kind == BehemothFxKind.AllyImpact)
            {
                // The block is set before the visual is torn down, so any later packets for this
                // id are ignored.
                finished[message.Id] = Time.time + 30f;
                if (shells.TryGetValue(message.Id, out var impacted))
                {
                    if (impacted) Object.Destroy(impacted.gameObject);
                    shells.Remove(message.Id);
                }
                // An impact with zero size only ends the visual and plays no sound or effect.
                if (message.Size > 0f)
                {
                    BehemothAudio.Play(BehemothAllyBalance.ImpactCue(kind, message.Id), message.Position, false, null, 0.65f);
                    BehemothAllyProjectileVfx.Impact(message.Position, kind, message.Id);
                }
            }
            else
            {
                if (finished.ContainsKey(message.Id)) return;
                // Only the audio alternative varies; direction, fire point and motion stay the server's values.
                int alternative = 1 + (int)(BehemothRules.LightningHash(message.Id, 77) * 3.999f);
                string cue = kind == BehemothAllyKind.Turret ? "AllyTurretFire" :
                             kind == BehemothAllyKind.Artillery ? "AllyArtilleryFire" :
                             kind == BehemothAllyKind.Skirmisher ? "AllyLightFire" : "AllyCannon" + alternative;
                BehemothAudio.Play(cue, message.Position, false, null, 0.65f);
                // DropZone messages carry a world point in End, so the direction is taken from the
                // fire point; the other kinds normalise End as it stands.
                var direction = kind == BehemothAllyKind.DropZone
                    ? (message.End - message.Position).normalized
                    : message.End.normalized;
                BehemothAllyProjectileVfx.Muzzle(message.Position, direction, kind, message.Id);
                // The turret is hitscan: draw its beam instead of a shell.
                if (kind == BehemothAllyKind.Turret)
                {
                    var root = new GameObject("Ally white laser bolt");
                    // A wide red glow line and a thin white core line both span from Position to
                    // End. Destroying the root after 0.1 s removes both.
                    var beam = BehemothFx.Line(root.transform, 0.24f, new Color(4f, 0.035f, 0.02f, 0.55f), new Color(1f, 0.02f, 0.01f, 0f));
                    beam.positionCount = 2; beam.SetPosition(0, message.Position); beam.SetPosition(1, message.End);
                    var core = BehemothFx.Line(root.transform, 0.065f, new Color(7f, 7f, 7f, 0.9f), new Color(4f, 3f, 3f, 0.25f));
                    core.positionCount = 2; core.SetPosition(0, message.Position); core.SetPosition(1, message.End);
                    Object.Destroy(root, 0.1f);
                }
                else
                {
                // The visual is stored under the message id so that matching sync and impact
                // messages reach it. Here Life is passed as the gravity argument.
                var shell = new GameObject("Ally shell visual").AddComponent<BehemothAllyShellVisual>();
                shell.Begin(message.Position, message.End, message.Life, kind);
                shells[message.Id] = shell;
                }
            }
        }

        /// <summary>
        /// Ids are collected first and removed afterwards, because a Dictionary cannot be changed
        /// while it is enumerated; the one list serves both maps.
        /// </summary>
        internal static void Prune()
        {
            List<uint> dead = new List<uint>();
            foreach (var pair in shells) if (!pair.Value) dead.Add(pair.Key);
            foreach (uint id in dead) shells.Remove(id);
            dead.Clear();
            foreach (var pair in finished) if (Time.time >= pair.Value) dead.Add(pair.Key);
            foreach (uint id in dead) finished.Remove(id);
        }

        internal static void Clear()
        {
            // The values are copied before the loop; afterwards both maps are emptied, so no id
            // stays blocked after Clear.
            foreach (var shell in new List<BehemothAllyShellVisual>(shells.Values))
                if (shell) Object.Destroy(shell.gameObject);
            shells.Clear();
            finished.Clear();
        }
    }

    /// <summary>
    /// A shell that moves itself along a ballistic path each frame while server snapshots correct
    /// its position.
    /// </summary>
    public sealed class BehemothAllyShellVisual : MonoBehaviour
    {
        private Vector3 velocity;
        /// <summary>
        /// The offset from server snapshots that has not yet been blended into the position.
        /// </summary>
        private Vector3 correction;
        private float gravity;
        private float age;
        /// <summary>
        /// Server age of the newest accepted snapshot. Starting at -1 accepts the first snapshot
        /// with any age of -1 or more.
        /// </summary>
        private float lastSnapshot = -1f;
        private BehemothAllyKind kind;
        private BehemothAudioVoice flight;

        private BehemothAllyProjectileVfx vfx;

        internal void Begin(Vector3 point, Vector3 speed, float g, BehemothAllyKind type)
        {
            transform.position = point; velocity = speed; gravity = g; kind = type;
            string cue = BehemothAllyBalance.FlightCue(type);
            if (cue != null) flight = BehemothAudio.Play(cue, point, true, transform, 0.32f);
            vfx = gameObject.AddComponent<BehemothAllyProjectileVfx>();
            vfx.Begin(type);
            // A fallback lifetime set just above the 25 s and 8 s age limits checked in Update.
            Object.Destroy(gameObject, type == BehemothAllyKind.Artillery ? 26f : 8.2f);
        }

        internal void Snapshot(Vector3 position, Vector3 speed, float serverAge)
        {
            // Snapshots that arrive out of order with an older server age are ignored; one with an
            // equal age is still applied.
            if (serverAge < lastSnapshot) return;
            lastSnapshot = serverAge; age = serverAge; velocity = speed;
            // The limit of 144 is 12 squared: an offset of 15 units teleports the shell, while one
            // of 5 units becomes correction.
            if ((position - transform.position).sqrMagnitude > 144f)
            {
                // Small divergence is smoothed out; only a clear client/server divergence teleports.
                transform.position = position;
                correction = Vector3.zero;
            }
            else correction = position - transform.position;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            age += dt;
            // Position is stepped by v·dt − ½·g·dt² before velocity is updated, which is exact for
            // constant gravity within one frame.
            transform.position += velocity * dt + Vector3.down * (gravity * dt * dt * 0.5f);
            velocity += Vector3.down * (gravity * dt);
            if (correction.sqrMagnitude > 0.00001f)
            {
                // Each frame applies min(1, 18·dt) of the remaining offset: at dt=0.016 that is
                // about 29%, and at dt≥0.056 the whole offset at once.
                Vector3 step = correction * Mathf.Min(1f, dt * 18f);
                transform.position += step;
                correction -= step;
            }
            if (vfx) vfx.Tick(velocity, dt);
            // Because Snapshot overwrites age with the server's value, a shell synced late is
            // removed on the server's clock.
            if (age > (kind == BehemothAllyKind.Artillery ? 25f : 8f)) Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // Releases the looping flight voice and the effect, then prunes the shared maps.
            if (flight) flight.Release();
            if (vfx) vfx.Release();
            BehemothAllyFx.Prune();
        }
    }
}
