/*
 * Runs fortress and hub building for one run and cast scope on the server, and mirrors their
 * counts and state to clients. Build places ground-snapped wall, gate and hub pieces, and records
 * each as a Fort and/or Hub entry. FixedUpdate is the server loop. It recomputes power, kills
 * hostiles standing in a powered gate, ejects or freezes hostiles found inside a fortress outline,
 * heals allies in hubs, and sends budget and piece snapshots. On clients it only consumes incoming
 * state. EnsureScope and Clear tear everything down whenever the run or scope changes, restoring
 * any behaviours that were frozen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using R2API;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;

namespace NormeRix.Behemoth.Runtime010
{
    public sealed class BehemothFortressManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and nulled in OnDestroy only if it still points here; the static queries
        /// return false or zero while it is null.
        /// </summary>
        internal static BehemothFortressManager Instance;

        /// <summary>
        /// Shown to the player after a failed Build; most failure paths keep the generic text and
        /// only the two limit checks replace it.
        /// </summary>
        internal string LastError="Choose a central solid surface within 180 m.";
        /// <summary>
        /// One walled fortress: wall and gate pieces in side order, one boundary edge per side, and
        /// the central hub. Observed holds hostile bodies already checked once against the outline.
        /// </summary>
        private sealed class Fort
        {
            internal CharacterMaster Owner;
            internal readonly List<BehemothFortressPiece> Parts=new List<BehemothFortressPiece>();
            internal BehemothFortressEdge[] Edges;
            internal BehemothFortressPiece Hub;
            internal Vector3 Center;
            internal bool Powered;
            internal readonly HashSet<CharacterBody> Observed=new HashSet<CharacterBody>();
        }
        private sealed class Hub
        {
            internal CharacterMaster Owner;
            internal BehemothFortressPiece Piece;
            internal bool Standalone;
        }
        /// <summary>
        /// Fort hubs are added here as well, so hub counts and limits include fortress centers.
        /// </summary>
        private readonly List<Fort> forts=new List<Fort>();
        private readonly List<Hub> hubs=new List<Hub>();
        /// <summary>
        /// Maps each frozen body to the enabled flag each disabled behaviour had before freezing,
        /// so Release can restore it exactly.
        /// </summary>
        private readonly Dictionary<CharacterBody,Dictionary<Behaviour,bool>> detained=new Dictionary<CharacterBody,Dictionary<Behaviour,bool>>();
        /// <summary>
        /// Time at which each body standing in a hub gets its next heal tick.
        /// </summary>
        private readonly Dictionary<CharacterBody,float> nextHeal=new Dictionary<CharacterBody,float>();
        private BehemothCastScope scope;
        private Run run;
        private bool scoped;
        /// <summary>
        /// Makes sure a delivery failure is logged at most once until Clear resets it.
        /// </summary>
        private bool snapshotWarning;
        /// <summary>
        /// Next Time.time at which the server scan may run, throttling FixedUpdate to once per 0.25
        /// s.
        /// </summary>
        private float scanAt;
        /// <summary>
        /// Next unscaled time for network snapshots; BuildFx zeroes it so a new build is sent on
        /// the next scan.
        /// </summary>
        private float sendAt;
        /// <summary>
        /// Shared counter for budget and piece messages, so every message gets a higher sequence
        /// than the one before.
        /// </summary>
        private uint sequence;

        private void Awake()
        {
            Instance=this;
            RecalculateStatsAPI.GetStatCoefficients+=Stats;
            CharacterBody.onBodyStartGlobal+=BodyStarted;
        }

        private static bool Alive(BehemothFortressPiece p)
            => p && p.Body && p.Body.healthComponent && p.Body.healthComponent.alive;

        private static bool Allied(CharacterBody a,CharacterBody b)
            => a && b && a.teamComponent && b.teamComponent
                && a.teamComponent.teamIndex==b.teamComponent.teamIndex;

        /// <summary>
        /// Keeps state only while both the run object and the cast scope match. Any change clears
        /// every fortress, hub and frozen body before the new scope is adopted.
        /// </summary>
        private void EnsureScope()
        {
            var next=BehemothCastScope.Current;
            if(scoped && ReferenceEquals(run,Run.instance) && scope.Matches(next)) return;
            Clear();
            scope=next;
            run=Run.instance;
            scoped=true;
        }

        /// <summary>
        /// True when the body's core is inside a living, powered hub of its own team, standalone or
        /// fortress center alike.
        /// </summary>
        internal static bool InHub(CharacterBody body)
        {
            if(!Instance || !body) return false;
            foreach(var hub in Instance.hubs)
                if(Alive(hub.Piece) && hub.Piece.Powered
                    && Allied(hub.Piece.Body,body)
                    && hub.Piece.Contains(body.corePosition)) return true;
            return false;
        }

        /// <summary>
        /// Tests whether the line from the inflictor, or else the attacker's core, to the victim's
        /// core crosses the opening of a living gate. Only gates in a powered fortress allied with
        /// the victim count, and same-team damage is never blocked.
        /// </summary>
        internal static bool BlocksGateDamage(CharacterBody victim,DamageInfo info)
        {
            if(!Instance || !victim || info==null || !info.attacker) return false;
            var attacker=info.attacker.GetComponent<CharacterBody>();
            if(!attacker || !attacker.teamComponent || !victim.teamComponent
                || attacker.teamComponent.teamIndex==victim.teamComponent.teamIndex)
                return false;
            var point=info.inflictor ? info.inflictor.transform.position : attacker.corePosition;
            var target=victim.corePosition;
            foreach(var fort in Instance.forts)
            {
                if(!fort.Powered || !Allied(fort.Hub.Body,victim)) continue;
                foreach(var gate in fort.Parts)
                {
                    if(!Alive(gate) || gate.Kind!=BehemothFortressKind.Gate) continue;
                    // Works in gate-local space, where local z is the axis through the gate (see
                    // WallRotation). A crossing means the two ends have opposite z signs.
                    var rotation=Quaternion.Inverse(gate.Rotation);
                    var from=rotation*(point-gate.Position);
                    var to=rotation*(target-gate.Position);
                    float denom=to.z-from.z;
                    if(Mathf.Abs(denom)<0.001f || from.z*to.z>=0) continue;
                    // Example: from.z=-2 and to.z=6 give denom=8 and time=0.25, so the hit point
                    // lies a quarter of the way along. It blocks if it falls within 34% of the
                    // width either side of center and the lower 67% of the height.
                    float time=-from.z/denom;
                    var hit=Vector3.Lerp(from,to,time);
                    if(time>=0 && time<=1 && Mathf.Abs(hit.x)<=gate.Size.x*.34f
                        && hit.y>=0 && hit.y<=gate.Size.y*.67f) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The server reads live pieces; clients fall back to the last budget snapshot received.
        /// </summary>
        internal static void Counts(out int fortressCount,out int hubCount)
        {
            fortressCount=hubCount=0;
            if(NetworkServer.active)
            { if(Instance) {
                // A fortress still counts while either its hub or any wall piece is alive.
                fortressCount=Instance.forts.Count(f=>Alive(f.Hub) || f.Parts.Any(Alive));
                hubCount=Instance.hubs.Count(h=>Alive(h.Piece));
            }
                return; }
            BehemothFortressBudgetState.Counts(out fortressCount,out hubCount);
        }

        /// <summary>
        /// Factory-buffed ally units, except drop zones and turrets, get 1.5x health, damage,
        /// attack speed, move speed, shield and crit damage, plus 0.5 regen. They also gain half
        /// their armor and crit again.
        /// </summary>
        private static void Stats(CharacterBody b,RecalculateStatsAPI.StatHookEventArgs a)
        {
            if(!b || !BehemothFortressContent.FactoryBuff || !b.HasBuff(BehemothFortressContent.FactoryBuff)) return;
            var ally=b.GetComponent<BehemothAllyUnit>();
            if(!ally || ally.Kind==BehemothAllyKind.DropZone || ally.Kind==BehemothAllyKind.Turret) return;
            a.healthTotalMult*=1.5f; a.damageTotalMult*=1.5f; a.attackSpeedTotalMult*=1.5f;
            a.moveSpeedTotalMult*=1.5f; a.shieldTotalMult*=1.5f; a.regenMultAdd+=.5f;
            a.critDamageTotalMult*=1.5f;
            var owner=b.GetComponent<BehemothAllyScaling>();
            var bonus=owner ? owner.Bonuses : new BehemothOwnerBonuses();
            a.armorAdd+=(BehemothAllyBalance.Armor(ally.Kind)+bonus.Armor)*.5f;
            // Example: baseCrit 5, levelCrit 1, level 3 and bonus crit 2 give (5+2+2)*0.5 = 4.5
            // extra crit.
            a.critAdd+=(b.baseCrit+b.levelCrit*Mathf.Max(0,b.level-1)+bonus.Crit)*.5f;
        }

        /// <summary>
        /// Casts down from 24 m above the request over 512 m against world geometry only. It
        /// returns the hit nearest the requested height, skipping steep faces (normal.y &lt;= 0.2)
        /// and colliders inside character bodies.
        /// </summary>
        internal static bool Ground(Vector3 requested,out Vector3 point)
        {
            point=Vector3.zero;
            if(!BehemothRules.Finite(requested.x) || !BehemothRules.Finite(requested.y) || !BehemothRules.Finite(requested.z)) return false;
            var origin=requested+Vector3.up*24; float distance=512;
            int mask=LayerIndex.world.mask;
            var hits=Physics.RaycastAll(origin,Vector3.down,distance,mask,
                QueryTriggerInteraction.Ignore);
            // Sorting by vertical distance prefers the surface nearest the request over the
            // highest one. For hits at y=10 and y=-3 with a request at y=0, the -3 floor is tried
            // first.
            System.Array.Sort(hits,(a,b)=>Mathf.Abs(a.point.y-requested.y)
                .CompareTo(Mathf.Abs(b.point.y-requested.y)));
            foreach(var hit in hits)
            {
                if(hit.collider && hit.normal.y>.2f
                    && !hit.collider.GetComponentInParent<CharacterBody>())
                { point=hit.point; return true; }
            }
            return false;
        }

        /// <summary>
        /// Snaps the center to ground, then walks a square of half-side 55*scale rotated by yaw.
        /// Each side is cut into four steps, giving sixteen perimeter points in order (index
        /// side*4+step).
        /// </summary>
        internal static bool Layout(Vector3 center,float yaw,float scale,
            out Vector3[] points,out Vector3 hub)
        {
            points=null; hub=Vector3.zero;
            if(!BehemothFortressRules.Valid(yaw,scale) || !Ground(center,out hub)) return false;
            var rot=Quaternion.Euler(0,yaw,0);
            float half=55*scale;
            var corners=new[] { new Vector3(-half,0,-half),new Vector3(half,0,-half),
                new Vector3(half,0,half),new Vector3(-half,0,half) };
            points=new Vector3[BehemothFortressRules.Segments];
            for(int c=0;c<4;c++) for(int s=0;s<4;s++)
            {
                // Example at scale 1 and yaw 0: corner 0 is (-55,0,-55), and step 1 toward
                // (55,0,-55) gives (-27.5,0,-55) relative to the hub.
                var raw=hub+rot*Vector3.Lerp(corners[c],corners[(c+1)%4],s/4f);
                // A point with no ground under it keeps its unsnapped height instead of failing
                // the whole layout.
                if(!Ground(raw,out points[c*4+s])) points[c*4+s]=raw;
            }
            return true;
        }

        /// <summary>
        /// Local x runs along the wall and local y stays world-up, so local z is the horizontal
        /// normal. The gate tests rely on this axis layout.
        /// </summary>
        private static Quaternion WallRotation(Vector3 a,Vector3 b)
        {
            var forward=(b-a).normalized;
            var up=Vector3.Cross(forward,Vector3.up).normalized;
            return Quaternion.LookRotation(up,Vector3.Cross(up,forward));
        }

        /// <summary>
        /// Only a living, player-controlled citizen on foot, with piloting unlocked, can build, and
        /// only within build range of the requested point. Valid yaw, scale and wall scale are
        /// required too, and all of it runs on the server only.
        /// </summary>
        internal bool Build(CharacterBody builder,bool standalone,Vector3 requested,float yaw,float scale,float wallScale=1f)
        {
            LastError="Choose a central solid surface within 180 m; check preview size and stage state.";
            if(!NetworkServer.active || !Run.instance || !builder || !builder.master
                || !builder.teamComponent || !builder.isPlayerControlled
                || !builder.healthComponent || !builder.healthComponent.alive
                || !builder.GetComponent<BehemothCitizenBody>()) return false;
            var pilot=builder.GetComponent<BehemothPilotController>();
            if(pilot && pilot.Mode==BehemothPilotMode.OnFoot
                && !BehemothPilotingManager.Locked
                && BehemothFortressRules.Valid(yaw,scale)
                && BehemothFortressRules.ValidWalls(wallScale)
                && Vector3.Distance(requested,builder.corePosition)<=BehemothFortressRules.BuildRange) { }
            else return false;
            EnsureScope();
            // Dead fortresses and hubs are pruned before the limit checks so wrecks don't use up
            // the budget. Dead hubs are also destroyed over the network.
            forts.RemoveAll(f=>!Alive(f.Hub) && f.Parts.All(p=>!Alive(p)));
            foreach(var destroyed in hubs.Where(h=>!Alive(h.Piece)).ToArray()) DestroyPiece(destroyed.Piece);
            hubs.RemoveAll(h=>!Alive(h.Piece));
            if(hubs.Count(h=>Alive(h.Piece))>=BehemothFortressRules.MaxHubs)
            {
                LastError="Map hub limit reached (4/4), including fortress centers. Remove a hub first.";
                return false;
            }
            if(standalone)
            {
                // Standalone hubs are powered from the start and use a coverage radius; they get
                // no walls and no Fort entry.
                if(!Ground(requested,out requested)) return false;
                var hubPiece=Spawn(builder,BehemothFortressKind.Hub,requested,
                    Quaternion.Euler(0,yaw,0),Vector3.one*16,true,
                    BehemothFortressRules.HubRange(scale));
                if(!hubPiece) return false;
                hubs.Add(new Hub { Owner=builder.master,Piece=hubPiece,
                    Standalone=true });
                BuildFx(builder);
                return true;
            }
            if(forts.Count>=BehemothFortressRules.MaxFortresses)
            {
                LastError="Map fortress limit reached (3/3). Remove a fortress first.";
                return false;
            }
            if(!Layout(requested,yaw,scale,out var points,out var center)) return false;
            // dome feeds the hub's roof height; wall is the base wall height scaled by the
            // requested wall factor.
            float dome=BehemothFortressRules.MaxSide*scale, wall=BehemothConfig.Height*wallScale;
            var fort=new Fort { Owner=builder.master,Center=center,
                Edges=new BehemothFortressEdge[BehemothFortressRules.Segments] };
            for(int side=0;side<BehemothFortressRules.Segments;side++)
            {
                var a=points[side]; var b=points[(side+1)%BehemothFortressRules.Segments];
                // Segment 1 is always the gate; every other segment is a plain wall.
                bool gate=side==1;
                // Each piece sits at its segment midpoint and is 0.08 longer than the segment, so
                // neighbouring pieces overlap slightly. The gate uses a taller height factor.
                var wallPiece=Spawn(builder,gate ? BehemothFortressKind.Gate
                    : BehemothFortressKind.Wall,(a+b)*.5f,WallRotation(a,b),
                    new Vector3((b-a).magnitude+.08f,
                        gate ? wall*1.9138757f : wall,
                        BehemothConfig.Height*wallScale*0.41998938f),false);
                if(!wallPiece)
                {
                    // Rolls back all pieces spawned so far, so a failed build leaves no partial
                    // fortress.
                    foreach(var built in fort.Parts) DestroyPiece(built);
                    return false;
                }
                fort.Parts.Add(wallPiece);
                fort.Edges[side]=new BehemothFortressEdge(
                    BehemothAllyRig.Point(a),BehemothAllyRig.Point(b),true);
            }
            // The fortress hub covers the perimeter footprint rather than a radius. Its roof is at
            // least 22 high and clears the wall, a quarter of the dome size and the highest
            // perimeter point above the center.
            fort.Hub=Spawn(builder,BehemothFortressKind.Hub,center,
                Quaternion.Euler(0,yaw,0),Vector3.one*16,false,0,
                points,Mathf.Max(22,wall+dome*.25f+points.Max(p=>p.y)-center.y),
                wall+1);
            if(!fort.Hub)
            {
                foreach(var built in fort.Parts) DestroyPiece(built);
                return false;
            }
            forts.Add(fort);
            hubs.Add(new Hub { Owner=builder.master,Piece=fort.Hub });
            UpdatePower(fort);
            BuildFx(builder);
            return true;
        }

        private void BuildFx(CharacterBody b)
        {
            BehemothFxMessage.Broadcast(BehemothFxKind.CitizenBuild,b,
                b.corePosition,Vector3.zero,1,0,0,0,0);
            sendAt=0;
        }

        /// <summary>
        /// Summons the kind's master on the owner's team at a fixed level, ignoring team member
        /// limits, then configures the body's fortress piece. If the body has no piece, the master
        /// is destroyed and null is returned.
        /// </summary>
        private BehemothFortressPiece Spawn(CharacterBody owner,
            BehemothFortressKind kind,Vector3 point,Quaternion rotation,
            Vector3 size,bool power,float radius=0,Vector3[] footprint=null,
            float roofHeight=0,float shieldWallHeight=0)
        {
            var prefab=BehemothFortressContent.Masters[(int)kind];
            if(!prefab) return null;
            var master=new MasterSummon {
                masterPrefab=prefab,position=point,rotation=rotation,
                summonerBodyObject=owner.gameObject,
                teamIndexOverride=owner.teamComponent.teamIndex,
                useAmbientLevel=false,ignoreTeamMemberLimit=true
            }.Perform();
            var body=master ? master.GetBody() : null;
            var piece=body ? body.GetComponent<BehemothFortressPiece>() : null;
            if(!piece)
            {
                if(master) NetworkServer.Destroy(master.gameObject);
                return null;
            }
            if(kind==BehemothFortressKind.Hub)
                piece.SetCoverage(radius,footprint,roofHeight,shieldWallHeight);
            piece.Configure(point,rotation,size,power);
            // Starts every piece at full health.
            if(body.healthComponent)
                body.healthComponent.Networkhealth=body.healthComponent.fullHealth;
            return piece;
        }

        /// <summary>
        /// Edge i lives only if part i lives. This relies on Parts being in side order, which Build
        /// guarantees by adding pieces in its loop.
        /// </summary>
        private static void UpdatePower(Fort f)
        {
            for(int i=0;i<f.Edges.Length;i++)
            { var e=f.Edges[i]; e.Alive=i<f.Parts.Count && Alive(f.Parts[i]);
              f.Edges[i]=e; }
            f.Powered=BehemothFortressRules.Powered(f.Edges,Alive(f.Hub));
            if(Alive(f.Hub))
                f.Hub.Configure(f.Hub.Position,f.Hub.Rotation,f.Hub.Size,f.Powered);
            foreach(var p in f.Parts)
                if(Alive(p)) p.Configure(p.Position,p.Rotation,p.Size,f.Powered);
        }

        /// <summary>
        /// Hostile, non-neutral bodies that spawn while a fortress hub is alive are marked observed
        /// right away. If they appear inside the outline, they are pushed out, or frozen when no
        /// spot outside is clear.
        /// </summary>
        private void BodyStarted(CharacterBody b)
        {
            if(!NetworkServer.active || !scoped || !b || !b.teamComponent
                || b.teamComponent.teamIndex==TeamIndex.None
                || b.teamComponent.teamIndex==TeamIndex.Neutral) return;
            foreach(var fort in forts)
                if(Alive(fort.Hub) && !Allied(fort.Hub.Body,b))
                {
                    fort.Observed.Add(b);
                    var point=BehemothAllyRig.Point(b.corePosition);
                    if(BehemothFortressRules.Inside(fort.Edges,point) && !Eject(fort,b))
                        Detain(b);
                }
        }

        private void FixedUpdate()
        {
            // Leaving the run drops all state, including releasing frozen bodies.
            if(!Run.instance) { if(scoped) Clear(); return; }
            EnsureScope();
            if(!NetworkServer.active)
            {
                // Clients never simulate fortresses; they only apply the snapshots they receive.
                BehemothFortressState.Consume();return;
            }
            if(Time.time<scanAt) return;
            scanAt=Time.time+.25f;
            foreach(var fort in forts)
            { UpdatePower(fort); fort.Observed.RemoveWhere(b=>!b); }
            var bodies=CharacterBody.readOnlyInstancesList.ToArray();
            var inside=new HashSet<CharacterBody>();
            foreach(var fort in forts)
                foreach(var b in bodies)
                {
                    if(!fort.Hub || !b || !b.healthComponent || !b.healthComponent.alive
                        || !b.teamComponent
                        || Allied(fort.Hub.Body,b) || b.teamComponent.teamIndex==TeamIndex.None
                        || b.teamComponent.teamIndex==TeamIndex.Neutral) continue;
                    // A hostile inside the doorway volume of a living gate in a powered fortress
                    // is killed, with the hub as attacker and inflictor.
                    if(fort.Powered && fort.Parts.Any(p=>Alive(p) && p.Kind==BehemothFortressKind.Gate
                        && GateContains(p,b)))
                    {
                        b.healthComponent.Suicide(fort.Hub.gameObject,
                            fort.Hub.gameObject);
                        continue;
                    }
                    // The outline is tested only the first time a body is seen or while it is
                    // still frozen. A hostile observed outside and later walking in is not stopped
                    // by this check.
                    var first=fort.Observed.Add(b);
                    if(!first && !detained.ContainsKey(b)) continue;
                    var point=BehemothAllyRig.Point(b.corePosition);
                    if(!BehemothFortressRules.Inside(fort.Edges,point)) continue;
                    if(Eject(fort,b)) continue;
                    inside.Add(b); Detain(b);
                }
            // Bodies frozen last scan but not found inside this scan, including ones lost to
            // destruction, are released and forgotten.
            foreach(var b in detained.Keys.ToArray())
                if(!b || !inside.Contains(b)) { Release(b); detained.Remove(b); }

            foreach(var b in bodies)
            {
                if(b && b.healthComponent && b.healthComponent.alive && InHub(b))
                {
                    BehemothSupport.EnsureReceiver(b);
                    // The first scan in a hub only schedules a heal. Each full interval after that
                    // restores HealFraction of full health.
                    if(!nextHeal.TryGetValue(b,out var due)) nextHeal[b]=Time.time+BehemothFortressRules.HealInterval;
                    else if(Time.time>=due)
                    {
                        b.healthComponent.Heal(b.healthComponent.fullHealth*BehemothFortressRules.HealFraction,default,true);
                        nextHeal[b]=Time.time+BehemothFortressRules.HealInterval;
                    }
                }
            }
            // Leaving the hub or dying resets the heal timer, so re-entry waits a full interval
            // again.
            foreach(var b in nextHeal.Keys.ToArray())
                if(!b || !b.healthComponent || !b.healthComponent.alive || !InHub(b))
                    nextHeal.Remove(b);
            // Once per unscaled second, sends the fortress and hub counts, then one state message
            // per living hub and wall piece.
            if(Time.unscaledTime>=sendAt)
            {
                sendAt=Time.unscaledTime+1;
                var budget=new BehemothFortressBudgetState { Scope=scope,
                    Sequence=++sequence,
                    Fortresses=(byte)forts.Count(f=>Alive(f.Hub) || f.Parts.Any(Alive)),
                    Hubs=(byte)hubs.Count(h=>Alive(h.Piece)) };
                foreach(var connection in NetworkServer.connections)
                    if(connection!=null)
                    {
                        try { budget.Send(connection); }
                        catch(Exception error) { if(!snapshotWarning) { snapshotWarning=true;
                            BehemothPlugin.Log.LogWarning("Fortress count delivery: "+error.Message); } }
                    }
                foreach(var h in hubs) Send(h.Piece);
                foreach(var f in forts) foreach(var p in f.Parts) Send(p);
            }
        }

        /// <summary>
        /// Doorway volume in gate-local space: within 34% of the width from center, in the lower
        /// 67% of the height, and within 35% of the depth (at least 1) of the gate plane.
        /// </summary>
        private static bool GateContains(BehemothFortressPiece p,CharacterBody b)
        {
            var local=Quaternion.Inverse(p.Rotation)*(b.corePosition-p.Position);
            return Mathf.Abs(local.x)<p.Size.x*.34f && local.y>=0 && local.y<p.Size.y*.67f
                && Mathf.Abs(local.z)<Mathf.Max(1,p.Size.z*.35f);
        }

        /// <summary>
        /// Returns false when none of the twelve candidate spots is grounded and clear, and the
        /// caller then freezes the body instead.
        /// </summary>
        private static bool Eject(Fort f,CharacterBody b)
        {
            // Transformed boundary edges are segments, not infinite planes:
            // test the actual nearest point.
            var nearest=Vector3.zero; float nearestDistance=float.PositiveInfinity;
            foreach(var e in f.Edges)
            {
                var a=BehemothAllyRig.Vector(e.A); var d=BehemothAllyRig.Vector(e.B)-a;
                // Clamping t to 0..1 keeps the projection on the segment's own span.
                float t=Mathf.Clamp01(Vector3.Dot(b.corePosition-a,d)/Mathf.Max(.001f,d.sqrMagnitude));
                var p=a+d*t;
                float distance=(p-b.corePosition).sqrMagnitude;
                if(distance<nearestDistance){ nearestDistance=distance; nearest=p; }
            }
            // Pushes horizontally away from the fortress center through the nearest edge point, so
            // the body lands outside.
            var outward=Vector3.ProjectOnPlane(nearest-f.Center,Vector3.up).normalized;
            for(int i=0;i<12;i++)
            {
                // Candidates lie 8, 10, ..., 30 m beyond the edge; for example i=3 tries 14 m.
                if(!Ground(nearest+outward*(8+i*2),out var safe)) continue;
                // Measure the current hull and move the authored foot contact to
                // safety, then require the exact body volume to be clear.
                var cap=b.GetComponent<CapsuleCollider>();
                var scale=b.transform.lossyScale;
                float hullRadius=cap ? Mathf.Max(.1f,
                    cap.radius*Mathf.Max(Mathf.Abs(scale.x),Mathf.Abs(scale.z)))
                    : Mathf.Max(.25f,b.radius);
                float hullHeight=cap ? Mathf.Max(hullRadius*2,
                    cap.height*Mathf.Abs(scale.y)) : Mathf.Max(3,hullRadius*2);
                // Keeps the body's offset from transform to feet, so the feet, not the pivot, land
                // 0.1 above the safe ground.
                var destination=safe+(b.transform.position-b.footPosition)
                    +Vector3.up*.1f;
                var clearancePoint=safe+Vector3.up*(hullRadius+.1f);
                var clearanceTop=safe+Vector3.up*Mathf.Max(
                    hullRadius+.1f,hullHeight-hullRadius+.1f);
                if(!Physics.CheckCapsule(clearancePoint,clearanceTop,
                    hullRadius,LayerIndex.world.mask,
                    QueryTriggerInteraction.Ignore))
                {
                    BehemothApi.Teleport(b,destination);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The first call records the original enabled flags of the state machines, motors and
        /// master AI, then disables them. Repeat calls only re-disable the recorded behaviours, so
        /// the saved originals are never overwritten by false.
        /// </summary>
        private void Detain(CharacterBody b)
        {
            if(detained.TryGetValue(b,out var old))
            { foreach(var d in old) if(d.Key) d.Key.enabled=false; return; }
            var owned=new Dictionary<Behaviour,bool>();
            foreach(var c in b.GetComponents<Behaviour>())
                if(c is EntityStateMachine || c is CharacterMotor
                    || c.GetType().Name=="KinematicCharacterMotor") owned[c]=c.enabled;
            if(b.master)
                foreach(var c in b.master.GetComponents<BaseAI>()) owned[c]=c.enabled;
            foreach(var d in owned) d.Key.enabled=false;
            detained[b]=owned;
        }

        /// <summary>
        /// Restores saved flags but leaves the map entry in place; callers remove it from detained
        /// themselves.
        /// </summary>
        private void Release(CharacterBody b)
        {
            if(!detained.TryGetValue(b,out var a)) return;
            // Restore the external motor before any FSM can resume and
            // authoritatively move the body on that motor.
            foreach(var d in a.OrderBy(p=>p.Key
                && p.Key.GetType().Name=="KinematicCharacterMotor" ? 0 : 1))
                if(d.Key) d.Key.enabled=d.Value;
        }

        /// <summary>
        /// Each message carries the piece's transform, size, power and shield shape, tagged with
        /// the scope and a fresh sequence number.
        /// </summary>
        private void Send(BehemothFortressPiece p)
        {
            if(!Alive(p)) return;
            var msg=new BehemothFortressState { Scope=scope,Sequence=++sequence,
                Body=BehemothPilotingManager.Id(p.Body),Position=p.Position,
                Rotation=p.Rotation,Size=p.Size,Powered=p.Powered,
                Radius=p.ShieldRadius,Footprint=p.ShieldRing,
                RoofHeight=p.ShieldHeight,WallHeight=p.ShieldWallHeight };
            foreach(var connection in NetworkServer.connections)
                if(connection!=null)
                {
                    try { msg.Send(connection); }
                    catch(Exception error) { if(!snapshotWarning) { snapshotWarning=true;
                        BehemothPlugin.Log.LogWarning("Fortress snapshot delivery: "+error.Message); } }
                }
        }

        /// <summary>
        /// Destroys the piece object and then its master, so no orphaned master is left behind.
        /// </summary>
        private static void DestroyPiece(BehemothFortressPiece p)
        {
            if(!p) return;
            var body=p.Body;var master=body ? body.master : null;
            NetworkServer.Destroy(p.gameObject);
            if(master) NetworkServer.Destroy(master.gameObject);
        }

        /// <summary>
        /// On clients this releases frozen bodies and wipes received snapshots, but destroys no
        /// networked objects.
        /// </summary>
        private void Clear()
        {
            foreach(var b in detained.Keys.ToArray()) Release(b);
            detained.Clear(); nextHeal.Clear();
            if(NetworkServer.active)
            {
                foreach(var h in hubs) DestroyPiece(h.Piece);
                foreach(var f in forts) foreach(var p in f.Parts) DestroyPiece(p);
            }
            forts.Clear(); hubs.Clear();
            BehemothFortressState.Clear(); BehemothFortressBudgetState.Clear();
            run=null; scoped=false; snapshotWarning=false;
        }

        /// <summary>
        /// Unhooks the global events first, so no callback reaches a cleared manager.
        /// </summary>
        private void OnDestroy()
        {
            RecalculateStatsAPI.GetStatCoefficients-=Stats;
            CharacterBody.onBodyStartGlobal-=BodyStarted;
            Clear();
            if(Instance==this) Instance=null;
        }
    }
}
