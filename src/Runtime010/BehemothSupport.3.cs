/*
 * Implements a Behemoth character's support layer: two short-lived visual effects, a server-side
 * test for whether a hit strikes tagged armor plates, skill definitions that gate casts, and a
 * cast protocol between the owning client and the server. Skill defs require
 * BehemothSkillRuntime.Ready, and Begin numbers each cast, records it per kind, and sends a
 * BehemothSkillRequest or, on a host, handles it in place. The server binds the owner's connection
 * and hands out a random token through repeated BehemothSkillGrant messages. It checks each
 * request's token, scope and sequence, runs the ability, and answers with a BehemothSkillReply.
 * Replies are queued and applied in LateUpdate, which refunds stock or finishes teleports.
 */
using System;
using System.Collections.Generic;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Networking.NetworkSystem;

namespace NormeRix.Behemoth.Runtime010
{
    /// <summary>
    /// Draws a red ring that grows from zero to the given radius over one second while fading, then
    /// destroys its own object; Begin must run first because Update writes into the ring it
    /// creates.
    /// </summary>
    public sealed class BehemothSupportWave : MonoBehaviour
    {
        LineRenderer ring; float age, radius;
        /// <summary>
        /// positionCount must match the 97 points Update writes each frame.
        /// </summary>
        internal void Begin(Vector3 point, float size) { transform.position=point; radius=size; ring=BehemothFx.Line(transform,1.3f,Color.red,Color.red); ring.endWidth=1.3f; ring.positionCount=97; ring.loop=true; }
        void Update()
        {
            age += Time.deltaTime; if (age>=1f) { Destroy(gameObject); return; }
            // Radius grows linearly with age: with size 8, the ring at age 0.25 has radius 2 and
            // alpha 0.75. The red channel of 2.0 lies above the usual 0–1 range.
            float r=radius*Mathf.Clamp01(age); ring.startColor=ring.endColor=new Color(2.0f,0.04f,0.08f,1f-age);
            // Point i sits at angle i·π/48, so point 96 lands at 2π on top of point 0 and closes
            // the circle; the ring is drawn 1 unit above the origin.
            for (int i=0;i<97;i++){float a=i*Mathf.PI/48f;ring.SetPosition(i,transform.position+new Vector3(Mathf.Cos(a)*r,1f,Mathf.Sin(a)*r));}
        }
    }

    /// <summary>
    /// Marker component: a child collider carrying this tag counts as an armor plate for
    /// BehemothSideArmor.
    /// </summary>
    public sealed class BehemothSideArmorTag : MonoBehaviour { }

    public sealed class BehemothSideArmor : MonoBehaviour
    {
        /// <summary>
        /// plates is a cache rebuilt at most once per second; nextImpact throttles ShowImpact.
        /// </summary>
        CharacterBody body; Collider[] plates; float nextRefresh, nextImpact;
        void Awake() { body = GetComponent<CharacterBody>(); }

        // Server damage predicate. A point already within 0.4m of an enabled
        // plate is blocked; otherwise the ray from the attacker to the point
        // must hit that plate.
        internal bool Blocks(DamageInfo info)
        {
            // Nothing is blocked off the server, with the setting off, or when the body or its
            // health is missing or dead.
            if (!NetworkServer.active || !BehemothSupportSettings.SideArmorEnabled.Value || !body ||
                !body.healthComponent || !body.healthComponent.alive) return false;
            // The scan runs on first use and then at most once a second, so plates added or
            // removed at runtime are picked up within about a second. Inactive children are
            // included, but disabled colliders are skipped in the tests below.
            if (plates == null || Time.time >= nextRefresh)
            {
                nextRefresh = Time.time + 1f;
                BehemothSideArmorTag[] tags = GetComponentsInChildren<BehemothSideArmorTag>(true);
                plates = new Collider[tags.Length];
                // A tag without a Collider leaves a null entry, which the later checks skip.
                for (int i = 0; i < tags.Length; i++) plates[i] = tags[i].GetComponent<Collider>();
            }
            if (plates.Length == 0) return false; Vector3 p = info.position;
            // NaN or infinite hit positions are never blocked, which keeps them out of
            // ClosestPoint and the ray math.
            if (!BehemothSupportRules.Finite(p.x) || !BehemothSupportRules.Finite(p.y) || !BehemothSupportRules.Finite(p.z)) return false;
            foreach (Collider plate in plates) if (plate && plate.enabled && (plate.ClosestPoint(p)-p).sqrMagnitude <= 0.16f) return true;
            // With no attacker, or with self-damage, there is no line to trace, so the hit passes.
            if (!info.attacker || info.attacker==gameObject) return false;
            CharacterBody attacker=info.attacker.GetComponent<CharacterBody>();
            // The line is traced from the attacker's body center when it has a CharacterBody, and
            // from its transform otherwise.
            Vector3 shot=attacker?attacker.corePosition:info.attacker.transform.position; Vector3 delta=p-shot;
            // Below about 3 cm between origin and point (squared 0.001) the direction is
            // undefined, so the hit passes.
            if (delta.sqrMagnitude<0.001f) return false; float distance=delta.magnitude; Ray ray=new Ray(shot,delta/distance);
            // The ray reaches 0.05 m past the hit point, so a plate lying exactly at the impact
            // still counts.
            foreach (Collider plate in plates) if (plate && plate.enabled && plate.Raycast(ray,out RaycastHit _,distance+0.05f)) return true;
            return false;
        }
        internal void ShowImpact(Vector3 point)
        {
            // At most one block effect is sent per 0.1 s, however many hits are blocked.
            if (Time.time<nextImpact) return; nextImpact=Time.time+0.1f;
            BehemothFxMessage.Broadcast(BehemothFxKind.ArmorBlock,body,point,Vector3.up,0.3f,1f,0,0,0);
        }
    }

    /// <summary>
    /// A red spark that scales from 0.4 to about 1.9 over 0.3 seconds while fading, then destroys
    /// itself; for example, at age 0.15 its scale is 1.15 and its alpha 0.5.
    /// </summary>
    public sealed class BehemothArmorImpact : MonoBehaviour
    {
        MeshRenderer spark; float age;
        internal void Begin(Vector3 point) { transform.position=point; spark=BehemothFx.Shape(transform,new Color(3.0f,0.03f,0.07f)); }
        void Update()
        {
            age+=Time.deltaTime; if (age>0.3f) { Destroy(gameObject); return; }
            spark.transform.localScale=Vector3.one*(0.4f+age*5f); BehemothFx.Tint(spark,new Color(3.0f,0.05f,0.1f,1f-age/0.3f));
        }
    }

    /// <summary>
    /// Combat skill whose Action picks the entity state it starts; any other Action starts an empty
    /// state.
    /// </summary>
    public sealed class BehemothCombatSkillDef : RoR2.Skills.SkillDef
    {
        public BehemothCombatAction Action;
        protected override EntityStates.EntityState InstantiateNextState(GenericSkill slot)
        {
            switch (Action)
            {
                case BehemothCombatAction.Primary:   return new BehemothHubLightningState();
                case BehemothCombatAction.Secondary: return new BehemothSupportPulseState();
                case BehemothCombatAction.Storm:     return new BehemothShieldGenerationState();
                default:                             return new BehemothLiveEmptyState();
            }
        }

        /// <summary>
        /// Refused while deployment input is blocking, before Ready, while the teleport map blocks
        /// combat, or for Secondary while the shield is off; a missing teleport map does not block.
        /// </summary>
        public override bool CanExecute(GenericSkill slot)
        {
            var input = slot.characterBody ? slot.characterBody.GetComponent<BehemothDeploymentInput>() : null;
            if (input && input.Blocking) return false;
            var map=slot.characterBody?slot.characterBody.GetComponent<BehemothTeleportMap>():null;
            var shield=slot.characterBody?slot.characterBody.GetComponent<BehemothShieldEmitter>():null;
            if (Action==BehemothCombatAction.Secondary && (!shield || !shield.ShieldActive)) return false;
            return BehemothSkillRuntime.Ready(slot.characterBody) && (!map || !map.BlockCombat) && base.CanExecute(slot);
        }
        public override void OnExecute(GenericSkill slot)
        {
            // The checks repeat here so that a press which became invalid after the earlier check
            // does not run the base execution.
            if (CanExecute(slot)) base.OnExecute(slot);
        }
    }

    /// <summary>
    /// Utility skill that runs only when the teleport map allows it, and passes any chosen
    /// destination to the new teleport state.
    /// </summary>
    public sealed class BehemothTeleportSkillDef : RoR2.Skills.SkillDef
    {
        public override bool CanExecute(GenericSkill slot)
        {
            var input = slot.characterBody ? slot.characterBody.GetComponent<BehemothDeploymentInput>() : null;
            if (input && input.Blocking) return false;
            var map=slot.characterBody?slot.characterBody.GetComponent<BehemothTeleportMap>():null;
            // Unlike the combat skill, this one is refused when the teleport map is missing.
            return BehemothSkillRuntime.Ready(slot.characterBody) && map && map.CanUseUtility && base.CanExecute(slot);
        }
        public override void OnExecute(GenericSkill slot)
        {
            var map=slot.characterBody?slot.characterBody.GetComponent<BehemothTeleportMap>():null;
            if (slot.characterBody?.GetComponent<BehemothDeploymentInput>()?.Blocking==true || !map || !BehemothSkillRuntime.Ready(slot.characterBody) || !base.CanExecute(slot)) return;
            // HandleUtilityPress can take the press without committing, and a false result starts
            // no state.
            if (!map.HandleUtilityPress()) return;
            // base.OnExecute comes first, so the new state is created and can take the destination
            // before Committed runs.
            base.OnExecute(slot); map.Committed();
        }

        protected override EntityStates.EntityState InstantiateNextState(GenericSkill slot)
        {
            var state=new BehemothLiveTeleportState();
            var map=slot.characterBody?slot.characterBody.GetComponent<BehemothTeleportMap>():null;
            // When no destination is pending, the state starts with HasDestination false.
            if (map && map.TryConsumeDestination(out Vector3 destination)) { state.HasDestination=true; state.Destination=destination; }
            return state;
        }
    }

    /// <summary>
    /// Cast or cancel request from client to server. Serialize and Deserialize must keep the same
    /// field order, and Kind travels as a single byte.
    /// </summary>
    public sealed class BehemothSkillRequest : INetMessage
    {
        internal uint Owner, Sequence; internal ulong Token; internal BehemothCastScope Scope; internal BehemothCastKind Kind; internal bool Cancel, HasDestination;
        internal Vector3 Aim, Destination; internal float Timing;
        public void Serialize(NetworkWriter w) { w.Write(Owner); w.Write(Sequence); w.Write(Token); Scope.Write(w); w.Write((byte)Kind); w.Write(Cancel); w.Write(HasDestination); w.Write(Aim); w.Write(Destination); w.Write(Timing); }
        public void Deserialize(NetworkReader r) { Owner=r.ReadUInt32(); Sequence=r.ReadUInt32(); Token=r.ReadUInt64(); Scope=BehemothCastScope.Read(r); Kind=(BehemothCastKind)r.ReadByte(); Cancel=r.ReadBoolean(); HasDestination=r.ReadBoolean(); Aim=r.ReadVector3(); Destination=r.ReadVector3(); Timing=r.ReadSingle(); }
        /// <summary>
        /// Handled only on the server and only for the current scope; the owner is found by network
        /// id and the request goes to Receive as remote.
        /// </summary>
        public void OnReceived() { if (NetworkServer.active && Scope.Matches(BehemothCastScope.Current) && NetworkServer.FindLocalObject(new NetworkInstanceId(Owner)) is GameObject o && o.GetComponent<BehemothSkillRuntime>() is BehemothSkillRuntime r) r.Receive(this,false); }
    }
    /// <summary>
    /// Server-to-owner message carrying the token that later requests must carry.
    /// </summary>
    public sealed class BehemothSkillGrant : INetMessage
    {
        internal uint Owner; internal ulong Token; internal BehemothCastScope Scope;
        public void Serialize(NetworkWriter w) { w.Write(Owner); w.Write(Token); Scope.Write(w); }
        public void Deserialize(NetworkReader r) { Owner=r.ReadUInt32(); Token=r.ReadUInt64(); Scope=BehemothCastScope.Read(r); }
        /// <summary>
        /// Clients only; a host passes Ready without holding a token.
        /// </summary>
        public void OnReceived() { if (!NetworkServer.active && Scope.Matches(BehemothCastScope.Current) && ClientScene.FindLocalObject(new NetworkInstanceId(Owner)) is GameObject o && o.GetComponent<BehemothSkillRuntime>() is BehemothSkillRuntime r) r.Grant(this); }
    }
    /// <summary>
    /// Server answer to one request, echoing its Owner, Sequence and Kind together with the outcome
    /// and a position.
    /// </summary>
    public sealed class BehemothSkillReply : INetMessage
    {
        internal uint Owner, Sequence; internal ulong Token; internal BehemothCastScope Scope; internal BehemothCastKind Kind; internal bool Accepted; internal BehemothPlacementCode Reason; internal Vector3 Position;
        public void Serialize(NetworkWriter w) { w.Write(Owner); w.Write(Sequence); w.Write(Token); Scope.Write(w); w.Write((byte)Kind); w.Write(Accepted); w.Write((byte)Reason); w.Write(Position); }
        public void Deserialize(NetworkReader r) { Owner=r.ReadUInt32(); Sequence=r.ReadUInt32(); Token=r.ReadUInt64(); Scope=BehemothCastScope.Read(r); Kind=(BehemothCastKind)r.ReadByte(); Accepted=r.ReadBoolean(); Reason=(BehemothPlacementCode)r.ReadByte(); Position=r.ReadVector3(); }
        public void OnReceived() { if (!NetworkServer.active && Scope.Matches(BehemothCastScope.Current) && ClientScene.FindLocalObject(new NetworkInstanceId(Owner)) is GameObject o && o.GetComponent<BehemothSkillRuntime>() is BehemothSkillRuntime r) r.Reply(this); }
    }

    // Runs before default-order Update/FixedUpdate.
    [DefaultExecutionOrder(-400)]
    public sealed class BehemothSkillRuntime : MonoBehaviour
    {
        /// <summary>
        /// token is the server-issued credential; sequence counts the owner's casts, and
        /// lastServerSequence is the highest the server accepted; submitted holds the sequence
        /// still awaiting a reply for each kind byte 0–7; deferred holds replies until LateUpdate;
        /// nextGrant paces grant resends; run and scope detect a new run.
        /// </summary>
        CharacterBody body; NetworkConnection connection; ulong token; BehemothCastScope scope; uint sequence, lastServerSequence; readonly uint[] submitted=new uint[8]; readonly Queue<BehemothSkillReply> deferred=new Queue<BehemothSkillReply>(); float nextGrant; Run run;
        void Awake() { body=GetComponent<CharacterBody>(); }
        bool Local => body && body.isPlayerControlled && body.hasEffectiveAuthority;
        /// <summary>
        /// The server needs no token, but a client needs a nonzero token granted for the current
        /// scope, so casts are refused until the first grant arrives.
        /// </summary>
        internal static bool Ready(CharacterBody actor) { var x=actor?actor.GetComponent<BehemothSkillRuntime>():null; return x && x.Local && (NetworkServer.active || (x.token!=0 && x.scope.Matches(BehemothCastScope.Current))); }
        static bool Finite(Vector3 p)=>BehemothRules.Finite(p.x)&&BehemothRules.Finite(p.y)&&BehemothRules.Finite(p.z);
        /// <summary>
        /// Returns the new sequence, or 0 when nothing was sent; kind bytes above 7 would index
        /// past submitted and are refused.
        /// </summary>
        internal static uint Begin(CharacterBody actor,BehemothCastKind kind,float timing,Vector3 aim,bool hasDestination=false,Vector3 destination=default)
        {
            var runtime=actor?actor.GetComponent<BehemothSkillRuntime>():null;
            if ((byte)kind > 7 || !runtime || !Ready(actor) || !BehemothDeploymentOwners.CanCast(actor,kind)) return 0;
            var id=actor.GetComponent<NetworkIdentity>(); if (!id || id.netId.Value==0) return 0;
            // Sequence 0 means no cast, so the counter skips 0 when it wraps. Recording seq per
            // kind makes replies to older casts of that kind stale.
            uint seq=++runtime.sequence; if (seq==0) seq=++runtime.sequence; runtime.submitted[(byte)kind]=seq;
            var request=new BehemothSkillRequest{Owner=id.netId.Value,Sequence=seq,Token=runtime.token,Scope=BehemothCastScope.Current,Kind=kind,Timing=timing,Aim=aim,HasDestination=hasDestination,Destination=destination};
            // A host handles the request in place. If sending throws, a rejection is queued for
            // LateUpdate and the sequence is still returned.
            try { if (NetworkServer.active) runtime.Receive(request,true); else request.Send(R2API.Networking.NetworkDestination.Server); }
            catch (Exception e) { BehemothPlugin.Log.LogError("Behemoth cast request failed: "+e); runtime.QueueFailure(request); }
            return seq;
        }
        /// <summary>
        /// Sends a cancel for an earlier sequence; Receive checks its owner and token, then returns
        /// without acting on it.
        /// </summary>
        internal static void Cancel(CharacterBody actor,uint seq)
        {
            var runtime=actor?actor.GetComponent<BehemothSkillRuntime>():null;
            if (!runtime || !runtime.Local || seq==0) return; var id=actor.GetComponent<NetworkIdentity>(); if (!id) return;
            var request=new BehemothSkillRequest{Owner=id.netId.Value,Sequence=seq,Token=runtime.token,Scope=BehemothCastScope.Current,Cancel=true};
            try { if (NetworkServer.active) runtime.Receive(request,true); else request.Send(R2API.Networking.NetworkDestination.Server); } catch(Exception e) { BehemothPlugin.Log.LogWarning("Behemoth cast cancel failed: "+e.Message); }
        }
        /// <summary>
        /// Server side: finds the owner's connection from the identity's client authority owner, or
        /// else through the master's player controller's network user. A fresh token is issued when
        /// none exists, the run or scope changed, or the connection changed, and lastServerSequence
        /// restarts with it.
        /// </summary>
        void BindOwner()
        {
            BehemothCastScope current=BehemothCastScope.Current; var identity=GetComponent<NetworkIdentity>();
            NetworkConnection authority=identity?BehemothApi.Get(identity,"clientAuthorityOwner") as NetworkConnection:null;
            if (authority==null && body && body.master) { var pcmc=body.master.GetComponent<PlayerCharacterMasterController>(); authority=BehemothApi.Get(pcmc?BehemothApi.Get(pcmc,"networkUser"):null,"connectionToClient") as NetworkConnection; }
            if (!(token!=0 && run==Run.instance && scope.Matches(current)) || connection!=authority)
            { StopCast(); run=Run.instance; scope=current; connection=authority; token=BitConverter.ToUInt64(Guid.NewGuid().ToByteArray(),0); if (token==0) token=1; lastServerSequence=0; nextGrant=0; }
            // The grant is resent every 0.5 s of unscaled time, so an owner that missed one still
            // gets the token; nothing is sent without a connection.
            if (connection!=null && Time.unscaledTime>=nextGrant)
            { nextGrant=Time.unscaledTime+0.5f; try { new BehemothSkillGrant{Owner=identity.netId.Value,Token=token,Scope=scope}.Send(connection);} catch(Exception e){BehemothPlugin.Log.LogWarning("Behemoth owner grant delayed: "+e.Message);}}
        }
        /// <summary>
        /// A new token or scope drops everything outstanding and restarts the sequence, matching
        /// the server's reset; a resend of the same token changes nothing.
        /// </summary>
        internal void Grant(BehemothSkillGrant grant)
        {
            if (!Local || grant.Token==0) return;
            if (token!=grant.Token || !scope.Matches(grant.Scope)) { sequence=0; Array.Clear(submitted,0,submitted.Length); deferred.Clear(); }
            token=grant.Token; scope=grant.Scope;
        }
        /// <summary>
        /// Kinds other than Primary, Secondary and Teleport all map to the special slot.
        /// </summary>
        GenericSkill Slot(BehemothCastKind kind)
        { SkillLocator l=GetComponent<SkillLocator>(); if(l) switch(kind){case BehemothCastKind.Primary:return l.primary;case BehemothCastKind.Secondary:return l.secondary;case BehemothCastKind.Teleport:return l.utility;default:return l.special;} return null; }
        /// <summary>
        /// Requests that fail the checks up to the sequence test, or later drops, get no reply, so
        /// the owner's submitted entry stays until that kind is cast again.
        /// </summary>
        internal void Receive(BehemothSkillRequest request,bool local)
        {
            if (!NetworkServer.active || !Run.instance || !body || !body.isPlayerControlled || !body.healthComponent || !body.healthComponent.alive || !BehemothDeploymentOwners.CanCast(body,request.Kind)) return;
            // BindOwner runs first so a stale token is replaced before comparing. Local requests
            // need the host's own authority; remote requests need a bound connection and the
            // current token.
            BindOwner(); if (!request.Scope.Matches(scope) || !(local ? Local : connection!=null && request.Token!=0 && request.Token==token)) return;
            if (request.Cancel) return;
            // Only strictly increasing sequences pass, so replays and reordered duplicates are
            // dropped silently. The sequence is recorded before the ability runs, so a request
            // that later fails still uses up its number.
            if (request.Sequence==0 || request.Sequence<=lastServerSequence || (byte)request.Kind>7) return;
            lastServerSequence=request.Sequence;
            // A shield toggle is always answered as accepted, even without an emitter.
            if (request.Kind==BehemothCastKind.ToggleShield)
            {
                var emitter=GetComponent<BehemothShieldEmitter>(); if (emitter) emitter.ToggleShield();
                Respond(request,true,BehemothPlacementCode.Fits,body.corePosition,local);
                return;
            }
            // The remaining kind bytes 5–7 are deployments at the requested destination. The reply
            // carries that destination whether or not placement succeeded.
            if ((byte)request.Kind>=5)
            {
                var allyKind=request.Kind==BehemothCastKind.DeployTurret?BehemothAllyKind.Turret:request.Kind==BehemothCastKind.DeployMedium?BehemothAllyKind.Medium:BehemothAllyKind.DropZone;
                bool accepted=false;
                try { accepted=request.HasDestination&&BehemothDeploymentManager.Instance&&BehemothDeploymentManager.Instance.Place(body,allyKind,request.Destination); }
                catch(Exception e) { BehemothPlugin.Log.LogError("Behemoth deployment failed: "+e); }
                Respond(request,accepted,accepted?BehemothPlacementCode.Fits:BehemothPlacementCode.InvalidPoint,request.Destination,local); return;
            }
            // Combat and teleport casts are dropped unless the slot holds one of these skill defs
            // and the aim and timing are finite.
            var slot=Slot(request.Kind); if(!slot || !(slot.skillDef is BehemothCombatSkillDef || slot.skillDef is BehemothTeleportSkillDef) || !Finite(request.Aim) || !BehemothRules.Finite(request.Timing)) return;
            if (request.Kind==BehemothCastKind.Teleport)
            {
                // Without a finite destination, the teleport is rejected as an invalid point.
                var placement=request.HasDestination&&Finite(request.Destination)?BehemothTeleportPlacement.Evaluate(body,request.Destination):new BehemothPlacement{Code=BehemothPlacementCode.InvalidPoint};
                if (!placement.Fits) Respond(request,false,placement.Code,Vector3.zero,local);
                else { StopCast(); Vector3 oldPosition=body.transform.position; body.AddTimedBuff(RoR2Content.Buffs.Immune,0.15f); BehemothApi.Teleport(body,placement.Position);
                    BehemothFxMessage.Broadcast(BehemothFxKind.Teleport,body,oldPosition,placement.Position,BehemothFxPlan.LightningLife,BehemothConfig.Width*0.5f,0,0,0); Respond(request,true,BehemothPlacementCode.Fits,placement.Position,local); }
                return;
            }
            // Aim shorter than 0.1 (squared 0.01) or timing outside 0–1 is dropped without reply.
            if (request.Aim.sqrMagnitude<0.01f || request.Timing<0 || request.Timing>1) return;
            try
            {
                if (request.Kind==BehemothCastKind.Primary) BehemothHubLightning.Fire(body);
                else if (request.Kind==BehemothCastKind.Secondary)
                {
                    var emitter=GetComponent<BehemothShieldEmitter>();
                    // The server checks the shield again, since it can drop after the owner's
                    // CanExecute, and answers with a rejection.
                    if (!emitter || !emitter.ShieldActive) { Respond(request,false,BehemothPlacementCode.InvalidPoint,Vector3.zero,local); return; }
                    BehemothSupport.Pulse(body);
                }
                else if (request.Kind==BehemothCastKind.Storm) { var emitter=GetComponent<BehemothShieldEmitter>(); if(emitter) emitter.ActivateUltimate(); }
                Respond(request,true,BehemothPlacementCode.Fits,body.corePosition,local);
            }
            catch(Exception e) { BehemothPlugin.Log.LogError("Behemoth server ability failed: "+e); Respond(request,false,BehemothPlacementCode.InvalidPoint,Vector3.zero,local); }
        }
        /// <summary>
        /// The reply is stamped with the current token and scope. Host replies go straight to
        /// Reply, and remote ones go to the bound connection.
        /// </summary>
        void Respond(BehemothSkillRequest request,bool accepted,BehemothPlacementCode reason,Vector3 position,bool local)
        {
            var reply=new BehemothSkillReply{Owner=request.Owner,Sequence=request.Sequence,Token=token,Scope=scope,Kind=request.Kind,Accepted=accepted,Reason=reason,Position=position};
            if (local) Reply(reply); else if(connection!=null) reply.Send(connection);
        }
        /// <summary>
        /// Built locally without a token and queued directly, skipping Reply's checks; ApplyReply
        /// never looks at the token.
        /// </summary>
        void QueueFailure(BehemothSkillRequest request) { deferred.Enqueue(new BehemothSkillReply{Sequence=request.Sequence,Kind=request.Kind,Accepted=false,Reason=BehemothPlacementCode.InvalidPoint,Scope=request.Scope}); }
        /// <summary>
        /// Only the reply for the latest sequence submitted for that kind and the current scope is
        /// kept; a client also needs its current token.
        /// </summary>
        internal void Reply(BehemothSkillReply reply) { if (Local && (byte)reply.Kind<=7 && submitted[(byte)reply.Kind]==reply.Sequence && reply.Scope.Matches(BehemothCastScope.Current) && (NetworkServer.active || reply.Token==token)) deferred.Enqueue(reply); }
        /// <summary>
        /// Replies are applied here and not on arrival, so a host reply produced inside Begin is
        /// acted on after Begin returns.
        /// </summary>
        void LateUpdate() { while(deferred.Count>0) ApplyReply(deferred.Dequeue()); }
        void ApplyReply(BehemothSkillReply reply)
        {
            // Checked again because Grant or a newer Begin can change submitted after the reply
            // was queued.
            if (!Local || submitted[(byte)reply.Kind]!=reply.Sequence || !reply.Scope.Matches(BehemothCastScope.Current)) return;
            // Clearing the entry turns a duplicate of the same reply into a no-op.
            submitted[(byte)reply.Kind]=0;
            if ((byte)reply.Kind>=5) { var input=GetComponent<BehemothDeploymentInput>(); if (input) input.Reply(reply.Accepted); return; }
            // A rejection refunds one stock to the slot, except for toggles, and a rejected
            // teleport shows its placement message; an accepted teleport moves passengers to the
            // server's position and resets grounding.
            if (!reply.Accepted) { var s=reply.Kind==BehemothCastKind.ToggleShield?null:Slot(reply.Kind); if(s) s.AddOneStock(); if(reply.Kind==BehemothCastKind.Teleport){var map=GetComponent<BehemothTeleportMap>(); if(map) map.Rejected(new BehemothPlacement{Code=reply.Reason}.Message);} }
            else if(reply.Kind==BehemothCastKind.Teleport) { BehemothPassengerCarrier.Place(body,reply.Position,true); var driver=GetComponent<BehemothBodyDriver>(); if(driver) driver.ResetGrounding(); }
        }

        /// <summary>
        /// Server tick: a dead or missing body stops the cast; otherwise the binding and grant
        /// resends are refreshed every physics step.
        /// </summary>
        void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            if (!body || !body.healthComponent || !body.healthComponent.alive || !Run.instance) { StopCast(); return; }
            BindOwner();
            try { Advance(Time.fixedDeltaTime); }
            catch(Exception e) { StopCast(); BehemothPlugin.Log.LogError("Behemoth server cast tick failed: "+e); }
        }
        internal void Advance(float dt) { }
        void StopCast() { }
        /// <summary>
        /// Clearing the token makes BindOwner issue a new one after re-enabling, and on a client it
        /// makes Ready fail until a new grant arrives.
        /// </summary>
        void OnDisable() { StopCast(); token=0; deferred.Clear(); }
    }
}
