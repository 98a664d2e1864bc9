/*
 * Draws a damaged-hub look on a behemoth body (glowing cracks, red bolts, vent smoke and sparks)
 * and runs a delayed server-side lightning volley from the hub. BehemothHubFx builds its effects
 * under one root once the visual rig and its GroundOffset and turretbase transforms exist. Each
 * LateUpdate then works out dying state, severity and power and pushes them into every effect.
 * BehemothHubGeometry.Load must run before building, because building reads its crack and vent
 * arrays. Fire adds a BehemothHubVolley that waits ChargeSeconds and then calls Discharge, which
 * strikes unobstructed enemies nearest first.
 */
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NormeRix.Behemoth.Runtime010
{
    /// <summary>
    /// A higher execution order value makes Unity run this component's events later in the frame
    /// than default-order scripts.
    /// </summary>
    [DefaultExecutionOrder(1400)]
    public sealed class BehemothHubFx: MonoBehaviour
    {
        /// <summary>
        /// One block is reused for every hub renderer; GetPropertyBlock refills it from each
        /// renderer before the emission values are changed.
        /// </summary>
        private readonly MaterialPropertyBlock properties=new MaterialPropertyBlock();
        /// <summary>
        /// Runtime objects destroyed in OnDestroy; only fxRoot is added, and every effect is
        /// parented beneath it.
        /// </summary>
        private readonly List<GameObject>owned=new List<GameObject>();
        private CharacterBody body;
        private BehemothVisualRig rig;
        private Transform ground,hub;
        private GameObject fxRoot;
        /// <summary>
        /// built turns true once Build succeeds; manual means the wreck is driven through
        /// BeginWreck and WreckAge rather than by the body's health.
        /// </summary>
        private bool built,manual;
        /// <summary>
        /// Remembers whether the last frame had a positive target severity, so the smoke cut-off in
        /// LateUpdate runs only on the change to undamaged.
        /// </summary>
        private bool wasDamaged;
        /// <summary>
        /// sparkBudget carries fractional spark counts from frame to frame.
        /// </summary>
        private float manualAge,deathAge,severity,sparkBudget;
        private LineRenderer[]crackCore,crackGlow;
        private BehemothRedBolt[]persistent,flares;
        private ParticleSystem[]smoke;
        private ParticleSystem sparks;
        private Material smokeMaterial;
        private Renderer[]hubSurfaces;

        /// <summary>
        /// The rig is passed in directly, so Build skips the ModelLocator lookup; if Build still
        /// fails, LateUpdate retries each frame.
        /// </summary>
        internal void BeginWreck(BehemothVisualRig source,float age)
        {
            manual=true;rig=source;manualAge=age;Build();
        }
        internal void WreckAge(float age){manualAge=age;}

        private void Start()
        {
            // With no graphics device there is nothing to draw, and disabling the component also
            // stops LateUpdate.
            if(SystemInfo.graphicsDeviceType==UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                enabled=false;return;
            }
            body=GetComponent<CharacterBody>();
            Build();
        }

        /// <summary>
        /// Returns false, leaving built false so LateUpdate retries, while the rig or either
        /// transform is missing; nothing is created before those checks pass.
        /// </summary>
        private bool Build()
        {
            if(built)return true;
            if(!rig)
            {
                // A body without a ModelLocator, or no body, skips the lookup and leaves rig
                // unset.
                ModelLocator locator=body?GetComponent<ModelLocator>():null;
                if(locator && locator.modelTransform)rig=locator.modelTransform.GetComponentInChildren<BehemothVisualRig>();
            }
            if(!rig)return false;
            ground=BehemothVisualRig.Find(rig.transform,"GroundOffset");
            hub=BehemothVisualRig.Find(rig.transform,"turretbase");
            if(!ground || !hub)return false;
            BehemothFx.Prepare();
            fxRoot=new GameObject("Behemoth hub electricity and damage");
            fxRoot.transform.SetParent(transform,false);owned.Add(fxRoot);
            // Includes inactive renderers; the list is taken once, so renderers added to the hub
            // later are not tinted.
            hubSurfaces=hub.GetComponentsInChildren<Renderer>(true);

            persistent=new BehemothRedBolt[2];
            for(int i=0;i<persistent.Length;i++)
            {
                // The lambdas capture this copy so each bolt keeps its own side: side 0 uses
                // offsets -5 and -18, side 1 uses +5 and +18.
                int side=i;
                GameObject bolt=new GameObject("Permanent red hub bolt "+i);
                bolt.transform.SetParent(fxRoot.transform,false);
                persistent[i]=bolt.AddComponent<BehemothRedBolt>();
                // Endpoints are closures read later, so the bolt follows the moving hub and ground
                // and falls back to the origin if either transform is destroyed.
                persistent[i].Begin(()=>hub?hub.TransformPoint(new Vector3(side==0?-5:5,38,0)):Vector3.zero,()=>ground?ground.TransformPoint(new Vector3(side==0?-18:18,12,0)):Vector3.zero,.65f,0,(uint)(400+i),true);
            }
            crackCore=new LineRenderer[BehemothHubGeometry.Cracks.Length];
            crackGlow=new LineRenderer[crackCore.Length];
            for(int i=0;i<crackCore.Length;i++)
            {
                crackCore[i]=BehemothFx.Line(fxRoot.transform,.12f,Color.red,Color.red);
                crackGlow[i]=BehemothFx.Line(fxRoot.transform,.4f,Color.red,Color.red);
                crackGlow[i].sharedMaterial=BehemothFxSprites.Halo;
                // One position per crack point; LateUpdate writes exactly that many.
                crackCore[i].positionCount=crackGlow[i].positionCount=BehemothHubGeometry.Cracks[i].Length;
            }
            flares=new BehemothRedBolt[10];
            for(int i=0;i<flares.Length;i++)
            {
                // Flare n starts at crack n modulo the crack count; with 4 cracks, flare 5 starts
                // at crack 1.
                int n=i;
                GameObject bolt=new GameObject("Unstable hub flare "+i);
                bolt.transform.SetParent(fxRoot.transform,false);
                flares[i]=bolt.AddComponent<BehemothRedBolt>();
                flares[i].Begin(()=>hub?hub.TransformPoint(BehemothHubGeometry.Cracks[n%crackCore.Length][0]):Vector3.zero,()=>FlareEnd(n),BehemothFxPlan.Data.teleportMainBoltWidth*1.5f,0,(uint)(900+i),false);
                // Flares start hidden; LateUpdate switches on a subset that grows with severity.
                bolt.SetActive(false);
            }
            smokeMaterial=BehemothFxMaterials.Create("Large red hub smoke",BehemothFxSprites.Cloud.mainTexture,3040,false);
            // One smoke system per vent, each at zero emission rate so nothing is emitted until
            // damage appears.
            int vents=BehemothHubGeometry.Vents.Length;
            smoke=new ParticleSystem[vents];
            for(int i=0;i<vents;i++)
            {
                smoke[i]=BehemothCoreParticles.Smoke(fxRoot.transform,smokeMaterial,BehemothConfig.FullHeight*.08f);
                var main=smoke[i].main;
                main.startLifetime=new ParticleSystem.MinMaxCurve(7,10);
                main.startSpeed=new ParticleSystem.MinMaxCurve(7,13);
                main.startColor=new Color(.72f,.015f,.04f,.55f);
                var emission=smoke[i].emission;
                emission.rateOverTime=0;
            }
            sparks=BehemothCoreParticles.Smoke(fxRoot.transform,BehemothFxSprites.Core,.3f);
            var sparkEmission=sparks.emission;
            // Emission stays off; sparks appear only through the Burst calls in LateUpdate.
            sparkEmission.enabled=false;
            built=true;
            return true;
        }

        /// <summary>
        /// The start crack changes nine times a second, offset by n*3 per flare, and the end is
        /// pushed along a seeded direction by 24 units when dying or wrecked, otherwise 9. For n=2
        /// at Time.time 1.0 the step is 9, so crack (6+9) modulo the count is used.
        /// </summary>
        private Vector3 FlareEnd(int n)
        {
            if(!hub)return Vector3.zero;
            int age=Mathf.FloorToInt(Time.time*9);
            Vector3 local=BehemothHubGeometry.Cracks[(n*3+age)%BehemothHubGeometry.Cracks.Length][0];
            return hub.TransformPoint(local)+BehemothCoreParticles.Direction((uint)(1000+age),n)*(float)(manual || (body && body.healthComponent && !body.healthComponent.alive)?24:9);
        }

        private void LateUpdate()
        {
            if(!built && !Build())return;
            // Manual mode always counts as dying; otherwise dying means the health component
            // reports not alive.
            bool dying=manual || (body && body.healthComponent && !body.healthComponent.alive);
            // Without a health component, manual mode counts as zero health and anything else as
            // full health.
            float health=body && body.healthComponent?body.healthComponent.combinedHealthFraction:manual?0:1;
            if(dying)
            {
                // Manual mode takes its age from WreckAge; otherwise the age grows by each frame's
                // delta.
                deathAge=manual?manualAge:deathAge+Time.deltaTime;
                // IsShuttingDown guards the calls, so shutdown starts once per death and the spin
                // resumes once on revival.
                if(!rig.IsShuttingDown)rig.BeginShutdown(8);
            }
            else
            {
                // Reset so a later death starts the power timeline from zero.
                deathAge=0;
                if(rig.IsShuttingDown)rig.ResumeSpin();
            }
            float target=BehemothHubRules.DamageSeverity(health,dying);
            // When the target severity falls to zero after damage, living smoke is capped at 0.65
            // s, so plumes fade quickly instead of lingering through their 7–10 s lifetime.
            if(target<=0 && wasDamaged)
                foreach(ParticleSystem effect in smoke)
                {
                    // The buffer is sized to the current count, and SetParticles writes back only
                    // the number actually copied.
                    var particles=new ParticleSystem.Particle[effect.particleCount];
                    int copied=effect.GetParticles(particles);
                    for(int j=0;j<copied;j++)particles[j].remainingLifetime=Mathf.Min(particles[j].remainingLifetime,.65f);
                    effect.SetParticles(particles,copied);
                }
            wasDamaged=target>0;
            // Eases at 1.5 per second, so a jump from 0 to 1 takes about 0.67 s.
            severity=Mathf.MoveTowards(severity,target,Time.deltaTime*1.5f);
            // Oscillates between 0.6 and 1.0, faster when dying (21 rad/s against 6).
            float pulse=.8f+.2f*Mathf.Sin(Time.time*(dying?21:6));
            float power=BehemothHubRules.Power(dying,deathAge);
            var charge=body?body.GetComponent<BehemothHubChargeFx>():null;
            // Charge glow counts only while alive and when the body has a BehemothHubChargeFx.
            float chargeGlow=dying || !charge?0:charge.Glow;
            foreach(BehemothRedBolt bolt in persistent){bolt.SetPower(power);bolt.gameObject.SetActive(power>0);}
            foreach(Renderer r in hubSurfaces)
            {
                // Skips destroyed renderers and those carrying a BehemothSurfaceAppearance,
                // leaving their property blocks untouched.
                if(!r || r.GetComponent<BehemothSurfaceAppearance>())continue;
                r.GetPropertyBlock(properties);
                // With charge glow 1 and power 1 this gives 2.0; zero power turns the emission
                // off.
                float hubEmission=(1.15f+chargeGlow*.85f)*power;
                properties.SetFloat("_EmPower",hubEmission);
                properties.SetColor("_EmissionColor",new Color(1,.34f,.39f)*hubEmission);
                properties.SetColor("_EmColor",new Color(1,.34f,.39f)*power);
                r.SetPropertyBlock(properties);
            }
            for(int i=0;i<crackCore.Length;i++)
            {
                bool visible=severity*power>.001f;
                crackCore[i].enabled=crackGlow[i].enabled=visible;
                if(!visible)continue;
                Vector3[]points=BehemothHubGeometry.Cracks[i];
                for(int j=0;j<points.Length;j++)
                {
                    Vector3 p=hub.TransformPoint(points[j]);
                    crackCore[i].SetPosition(j,p);crackGlow[i].SetPosition(j,p);
                }
                // Width runs from 0.09 at no severity to 0.34 at full, and the glow line is three
                // times wider.
                float w=.09f+severity*.25f;
                crackCore[i].startWidth=crackCore[i].endWidth=w;crackGlow[i].startWidth=crackGlow[i].endWidth=w*3;
                // Red above 1 brightens with severity, and alpha follows the pulse.
                BehemothFx.Tint(crackCore[i],new Color(2+severity*4,.018f,.04f,severity*pulse*power));
                BehemothFx.Tint(crackGlow[i],new Color(1.8f,.01f,.03f,severity*.6f*power));
            }
            for(int i=0;i<flares.Length;i++)
            {
                flares[i].SetPower(power);
                // While alive, 2 + floor(severity*4) flares show: severity 0.5 gives flares 0–3
                // and severity 1 gives 0–5; when dying, all ten show.
                flares[i].gameObject.SetActive(power>0 && severity>.01f && (dying || i<2+(int)(severity*4)));
            }
            for(int i=0;i<smoke.Length;i++)
            {
                smoke[i].transform.position=hub.TransformPoint(BehemothHubGeometry.Vents[i]);
                // The on/off switch uses target rather than the eased severity, so emission stops
                // as soon as damage clears.
                var emission=smoke[i].emission;emission.rateOverTime=target>0?severity*(dying?65:30):0;
                // Start size grows from 6.5% to 12% of FullHeight as severity rises.
                var main=smoke[i].main;main.startSize=BehemothConfig.FullHeight*(.065f+.055f*severity);
            }
            // Without power, existing sparks are cleared and leftover budget is dropped so no
            // burst is saved up.
            if(power<=0){sparks.Clear();sparkBudget=0;}
            // At severity 1, power 1, dying, with a 0.016 s frame, this adds 1.76: one spark is
            // burst and 0.76 carries to the next frame.
            sparkBudget+=Time.deltaTime*(severity*power)*(dying?110:35);
            int count=(int)sparkBudget;sparkBudget-=count;
            if(count>0)
            {
                // The spark source moves to the next crack start nine times a second.
                Vector3 point=hub.TransformPoint(BehemothHubGeometry.Cracks[(int)(Time.time*9)%crackCore.Length][0]);
                BehemothCoreParticles.Burst(sparks,count,point,.35f,18,new Color(3,.025f,.055f),1.2f,(uint)(Time.time*100));
            }
        }
        private void OnDisable(){if(fxRoot)fxRoot.SetActive(false);}
        private void OnEnable(){if(fxRoot)fxRoot.SetActive(true);}
        private void OnDestroy()
        {
            // Created objects and the smoke material are destroyed explicitly along with this
            // component.
            foreach(GameObject o in owned)if(o)UnityEngine.Object.Destroy(o);
            if(smokeMaterial)UnityEngine.Object.Destroy(smokeMaterial);
        }
    }

    /// <summary>
    /// Crack polylines and vent points in hub-local space, which BehemothHubFx converts with
    /// hub.TransformPoint.
    /// </summary>
    internal static class BehemothHubGeometry
    {
        internal static Vector3[][]Cracks;
        internal static Vector3[]Vents;
        /// <summary>
        /// Checks a header value and version 1, then compares a stored SHA-256 with the hash of
        /// behemoth_model.bin in the same folder. It then reads 1–128 cracks of 2–64 points each
        /// and 1–8 vents, and rejects any trailing bytes. Any mismatch throws InvalidDataException.
        /// </summary>
        internal static void Load(string root)
        {
            using(System.IO.BinaryReader reader=new System.IO.BinaryReader(System.IO.File.OpenRead(System.IO.Path.Combine(root,"behemoth_hub_cracks.bin"))))
            {
                if(reader.ReadUInt32()!=0x58434842u || reader.ReadInt32()!=1)throw new System.IO.InvalidDataException("Invalid hub crack schema.");
                byte[] expected=reader.ReadBytes(32);
                // The two hashes are compared as hex strings.
                using(var sha=System.Security.Cryptography.SHA256.Create())
                    if(BitConverter.ToString(expected)!=BitConverter.ToString(sha.ComputeHash(System.IO.File.ReadAllBytes(System.IO.Path.Combine(root,"behemoth_model.bin")))))throw new System.IO.InvalidDataException("Hub cracks do not match model.");
                int count=reader.ReadInt32();if(count<1 || count>128)throw new System.IO.InvalidDataException("Invalid crack count.");
                Cracks=new Vector3[count][];
                for(int i=0;i<count;i++)
                {
                    int points=reader.ReadInt32();if(points<2 || points>64)throw new System.IO.InvalidDataException("Invalid crack points.");
                    Cracks[i]=new Vector3[points];
                    for(int j=0;j<points;j++)Cracks[i][j]=Read(reader);
                }
                int vents=reader.ReadInt32();if(vents<1 || vents>8)throw new System.IO.InvalidDataException("Invalid hub vents.");
                Vents=new Vector3[vents];
                for(int i=0;i<vents;i++)Vents[i]=Read(reader);
                if(reader.BaseStream.Position!=reader.BaseStream.Length)throw new System.IO.InvalidDataException("Unexpected hub crack data.");
            }
        }
        private static Vector3 Read(System.IO.BinaryReader r)
        {
            // Reads x, y and z in that order; any value that BehemothSupportRules.Finite rejects
            // throws.
            Vector3 v=new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());
            if(!BehemothSupportRules.Finite(v.x)||!BehemothSupportRules.Finite(v.y)||!BehemothSupportRules.Finite(v.z))throw new System.IO.InvalidDataException("Invalid hub point.");
            return v;
        }
    }

    internal static class BehemothHubLightning
    {
        /// <summary>
        /// BoltCount is the number of bolts per discharge; ChargeSeconds is both the volley delay
        /// and the charge effect duration sent to clients.
        /// </summary>
        internal const int BoltCount=15;
        internal const float ChargeSeconds=.3f;
        internal static Vector3 Origin(CharacterBody body)
        {
            BehemothBodyDriver driver=body?body.GetComponent<BehemothBodyDriver>():null;
            // Falls back to the core position when the driver, rig or muzzle is missing, and to
            // the origin when there is no body.
            if(!driver || !driver.Rig || !driver.Rig.muzzle)return body?body.corePosition:Vector3.zero;
            return driver.Rig.muzzle.position;
        }
        internal static void Fire(CharacterBody body)
        {
            // Only the server starts a volley, and only for a living body.
            if(!UnityEngine.Networking.NetworkServer.active || !body || !body.healthComponent || !body.healthComponent.alive)return;
            body.gameObject.AddComponent<BehemothHubVolley>().Begin(body);
            BehemothFxMessage.Broadcast(BehemothFxKind.HubCharge,body,Origin(body),Vector3.zero,ChargeSeconds,1,0,0,0);
        }

        /// <summary>
        /// True only for a living target other than the source, on a different team that is neither
        /// None nor Neutral.
        /// </summary>
        internal static bool Enemy(CharacterBody source,CharacterBody target)
        {
            return target && target!=source && target.teamComponent && source.teamComponent &&
                target.teamComponent.teamIndex!=source.teamComponent.teamIndex &&
                target.teamComponent.teamIndex!=TeamIndex.None &&
                target.teamComponent.teamIndex!=TeamIndex.Neutral &&
                target.healthComponent && target.healthComponent.alive;
        }

        /// <summary>
        /// Range is measured from the body's core, but line of sight is tested from the muzzle
        /// origin. Candidates are sorted nearest first and bolts are dealt round-robin: with 4
        /// candidates, the 15 bolts go 4, 4, 4 and 3.
        /// </summary>
        internal static void Discharge(CharacterBody body)
        {
            float range=BehemothSupportSettings.LightningRange.Value;
            Vector3 origin=Origin(body);
            var candidates=new System.Collections.Generic.List<CharacterBody>();
            // Iterates over a snapshot copy of the instances list.
            foreach(CharacterBody target in System.Linq.Enumerable.ToArray(CharacterBody.readOnlyInstancesList))
            {
                if(!Enemy(body,target) || (target.corePosition-body.corePosition).sqrMagnitude>range*range)continue;
                Vector3 direction=target.corePosition-origin;
                var cover=new RaycastHit();
                // The ray stops 0.2 short of the target's core, and any world-layer hit counts as
                // cover and excludes the target.
                if(!BehemothTeleportPlacement.RaycastExternal(body,new Ray(origin,direction.normalized),Mathf.Max(0,direction.magnitude-.2f),(int)LayerIndex.world.mask,out cover))
                    candidates.Add(target);
            }
            candidates.Sort((a,b)=>(a.corePosition-body.corePosition).sqrMagnitude.CompareTo((b.corePosition-body.corePosition).sqrMagnitude));
            if(candidates.Count==0)return;
            for(int bolt=0;bolt<BoltCount;bolt++)
            {
                // Refiltered for every bolt, because an earlier bolt may have killed a candidate;
                // if none are left, it falls back to the full list for visuals only.
                CharacterBody[] enemies=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(candidates,t=>Enemy(body,t)));
                CharacterBody target=enemies.Length>0?enemies[bolt%enemies.Length]:candidates[bolt%candidates.Count];
                if(!target)continue;
                Vector3 end=target.corePosition;
                uint targetId=0;
                UnityEngine.Networking.NetworkIdentity identity=target.GetComponent<UnityEngine.Networking.NetworkIdentity>();
                // The target id stays 0 when the target has no NetworkIdentity.
                if(identity)targetId=identity.netId.Value;
                BehemothFxMessage.Broadcast(BehemothFxKind.HubLightning,body,origin,end,.55f,1,0,targetId,(byte)bolt);
                if(Enemy(body,target))
                {
                    // Damage is the body's damage times LightningCoefficient, and crit is rolled
                    // separately for each bolt.
                    var damage=new DamageInfo{attacker=body.gameObject,inflictor=body.gameObject,damage=body.damage*BehemothSupportSettings.LightningCoefficient.Value,crit=body.RollCrit(),position=end,procCoefficient=1,damageColorIndex=DamageColorIndex.Default};
                    target.healthComponent.TakeDamage(damage);
                    // On-hit and on-all procs run only when the damage was not rejected.
                    if(!damage.rejected && GlobalEventManager.instance)
                    {
                        GlobalEventManager.instance.OnHitEnemy(damage,target.gameObject);
                        GlobalEventManager.instance.OnHitAll(damage,target.gameObject);
                    }
                }
            }
        }
    }

    /// <summary>
    /// One-shot delayed discharge that removes itself; it cancels when the server stops, the body
    /// dies, or the run or scene changes.
    /// </summary>
    public sealed class BehemothHubVolley: MonoBehaviour
    {
        private CharacterBody body;private Run run;private int scene;private float age;private bool fired;
        /// <summary>
        /// Records the run and the scene handle so a change can be detected later.
        /// </summary>
        internal void Begin(CharacterBody owner) { body=owner;run=Run.instance;scene=UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle; }
        private void FixedUpdate()
        {
            if(fired)return;
            if(!UnityEngine.Networking.NetworkServer.active||!body||!body.healthComponent||!body.healthComponent.alive||run!=Run.instance||scene!=UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle)
            {fired=true;Destroy(this);return;}
            age+=Time.fixedDeltaTime;
            // The small epsilon lets accumulated fixed steps that land just under ChargeSeconds
            // through float rounding still fire on that step.
            if(age+.0001f<BehemothHubLightning.ChargeSeconds)return;
            fired=true;
            BehemothHubLightning.Discharge(body);
            Destroy(this);
        }
    }

    public sealed class BehemothHubChargeFx: MonoBehaviour
    {
        private float start,duration;
        internal void Begin(float seconds)
        {
            start=Time.time;
            // The 0.01 floor keeps the division by duration away from zero.
            duration=Mathf.Max(.01f,seconds);
        }
        internal float Glow
        {
            get
            {
                float age=Time.time-start;
                // Rises smoothly from 0 to 1 over the duration, then falls to 0 over 0.2 s and
                // stays at 0. With a duration of 0.3, the glow is 0.5 at 0.15 s and again 0.5 at
                // 0.4 s.
                if(age<duration)return Mathf.SmoothStep(0,1,age/duration);
                return 1-Mathf.SmoothStep(0,1,(age-duration)/.2f);
            }
        }
    }

    public sealed class BehemothHubArc: MonoBehaviour
    {
        internal void Begin(CharacterBody owner,CharacterBody target,Vector3 start,Vector3 finish,uint seed)
        {
            // Endpoints follow the owner's muzzle and the target's core while they exist, falling
            // back to the fixed start and finish points.
            gameObject.AddComponent<BehemothRedBolt>().Begin(()=>owner?BehemothHubLightning.Origin(owner):start,()=>target?target.corePosition:finish,BehemothFxPlan.Data.teleportMainBoltWidth*1.5f,.55f,seed,false);
        }
    }
}
