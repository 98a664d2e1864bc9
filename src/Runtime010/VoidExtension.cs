using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using EntityStates;
using R2API.Networking;
using RoR2;
using RoR2.ExpansionManagement;
#if CHFS || BEHEMOTH_REBUILD
using RoR2.Orbs;
#endif
using RoR2.CharacterAI;
using RoR2.Navigation;
using NormeRix.Config;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
namespace NormeRix.Behemoth.Runtime010 {
internal sealed class BehemothVoidClock {
    internal int Wave { get; private set; }
    float age, nextWave, nextTry;
    int pending, cursor, introduced;
    float openingAt;
    internal void Reset(float delay) { age = 0f; openingAt = delay; nextWave = float.PositiveInfinity; nextTry = 0f; pending = cursor = introduced = 0; Wave = 0; }
    internal int Tick(float dt, bool running, int available, int alive, int cap, float interval, float chance, Func<float> roll) {
        if (!running || float.IsNaN(dt) || float.IsInfinity(dt) || dt <= 0f) return -1;
        age += dt; pending &= available;
        int opening = age >= openingAt ? available & ~introduced : 0;
        if (opening != 0) { if (introduced == 0) nextWave = age + Math.Max(15f,interval); introduced |= opening; pending |= opening; Wave++; }
        if (pending == 0 && available != 0 && age >= nextWave) { nextWave = age + Math.Max(15f,interval); if (roll() * 100f < chance) { pending = available; Wave++; } }
        if (pending == 0 || alive >= cap || age < nextTry) return -1;
        nextTry = age + 2f;
        for (int i = 0; i < 3; i++) { int kind = (cursor + i) % 3; if ((pending & (1 << kind)) == 0) continue; cursor = (kind + 1) % 3; return kind; }
        return -1;
    }
    internal void Spawned(int kind) => pending &= ~(1 << kind);
}


[DefaultExecutionOrder(200)]
public sealed class BehemothTerrainWall : MonoBehaviour {
    sealed class Surface { internal MeshFilter Filter; internal Mesh Mesh, Original; internal Vector3[] Basis, Output; }
    readonly List<Surface> surfaces = new List<Surface>();
    readonly Dictionary<Vector2Int, float> heights = new Dictionary<Vector2Int, float>();
    readonly Queue<Vector2Int> order = new Queue<Vector2Int>();
    int frame = -1; float baseline; ParticleSystem spray; ParticleSystem.Particle[] particles;
    Dictionary<uint, float> sprayOffsets = new Dictionary<uint, float>(), sprayNext = new Dictionary<uint, float>();
    internal void Begin() {
        baseline = transform.position.y;
        foreach (string path in new[] { "Subtype5_A/Continuous_White_Wave", "Subtype5_A/BLAST_COLLAR" }) {
            Transform target = transform.Find(path); MeshFilter mf = target ? target.GetComponent<MeshFilter>() : null;
            if (!mf || !mf.sharedMesh || !mf.sharedMesh.isReadable) continue;
            Mesh mesh = UnityEngine.Object.Instantiate(mf.sharedMesh); mesh.name = mf.sharedMesh.name + " terrain following";
            if (!mesh.isReadable) { UnityEngine.Object.Destroy(mesh); continue; }
            Vector3[] vertices = mesh.vertices; surfaces.Add(new Surface { Filter = mf, Mesh = mesh, Original = mf.sharedMesh, Basis = vertices, Output = new Vector3[vertices.Length] }); mf.sharedMesh = mesh;
        }
        Transform sprayTransform = transform.Find("Particles/Wave_Spray"); spray = sprayTransform ? sprayTransform.GetComponent<ParticleSystem>() : null;
        if (spray) particles = new ParticleSystem.Particle[spray.main.maxParticles];
    }
    float Sample(int x, int z) {
        Vector2Int key = new Vector2Int(x,z); if (heights.TryGetValue(key, out float y)) return y;
        Vector3 probe = new Vector3(key.x * 8f, baseline + 300f, key.y * 8f);
        y = Physics.Raycast(probe, Vector3.down, out RaycastHit hit, 900f, (int)(LayerIndex.world.mask | LayerIndex.defaultLayer.mask), QueryTriggerInteraction.Ignore) && hit.normal.y > 0.1f ? hit.point.y : baseline;
        if (float.IsNaN(y) || float.IsInfinity(y)) y = baseline; heights[key] = y; order.Enqueue(key);
        if (order.Count > 8192) heights.Remove(order.Dequeue());
        return y;
    }
    float Ground(Vector3 world) {
        float gx = world.x / 8f, gz = world.z / 8f; int x = Mathf.FloorToInt(gx), z = Mathf.FloorToInt(gz);
        return Mathf.Lerp(Mathf.Lerp(Sample(x, z), Sample(x + 1, z), gx - x), Mathf.Lerp(Sample(x, z + 1), Sample(x + 1, z + 1), gx - x), gz - z);
    }
    Vector3 Follow(Transform owner, Vector3 point) { Vector3 world = owner.TransformPoint(point); world.y += Ground(world) - baseline; return owner.InverseTransformPoint(world); }
    Vector3 FollowSpray(uint seed, Vector3 point) {
        Vector3 world = spray.transform.TransformPoint(point); sprayOffsets.TryGetValue(seed, out float applied);
        float offset = Ground(world) - baseline; world.y += offset - applied; sprayNext[seed] = offset;
        return spray.transform.InverseTransformPoint(world);
    }
    void LateUpdate() {
        if (frame == Time.frameCount) return; frame = Time.frameCount;
        foreach (Surface s in surfaces) {
            if (!s.Filter || !s.Mesh || !s.Mesh.isReadable) continue; Vector3 scale = s.Filter.transform.lossyScale; if (Mathf.Abs(scale.x) < .00001f || Mathf.Abs(scale.y) < .00001f || Mathf.Abs(scale.z) < .00001f) continue;
            for (int i = 0; i < s.Basis.Length; i++) s.Output[i] = Follow(s.Filter.transform, s.Basis[i]);
            s.Mesh.vertices = s.Output; s.Mesh.RecalculateBounds(); s.Mesh.RecalculateNormals();
        }
        if (spray && particles != null) { int count = spray.GetParticles(particles); sprayNext.Clear(); for (int i = 0; i < count; i++) particles[i].position = FollowSpray(particles[i].randomSeed, particles[i].position); spray.SetParticles(particles,count); var swap = sprayOffsets; sprayOffsets = sprayNext; sprayNext = swap; }
    }
    void OnDestroy() { foreach (Surface s in surfaces) { if (s.Filter && s.Filter.sharedMesh == s.Mesh) s.Filter.sharedMesh = s.Original; if (s.Mesh) UnityEngine.Object.Destroy(s.Mesh); } surfaces.Clear(); heights.Clear(); order.Clear(); }
}


public sealed class BehemothVoidPursuit : MonoBehaviour {
    static readonly string[] Paths = { "RoR2/Base/Nullifier/cscNullifier.asset", "RoR2/DLC1/VoidJailer/cscVoidJailer.asset", "RoR2/DLC1/VoidMegaCrab/cscVoidMegaCrab.asset" };
    static readonly string[] Masters = { "NullifierMaster", "VoidJailerMaster", "VoidMegaCrabMaster" };
    static readonly string[] Names = { "Void Reaver", "Void Jailer", "Void Devastator" };
    readonly AsyncOperationHandle<CharacterSpawnCard>[] handles = new AsyncOperationHandle<CharacterSpawnCard>[3];
    readonly bool[] loading = new bool[3];
    AsyncOperationHandle<ExpansionDef> expansion; bool expansionLoading;
    Run run; Stage stage; int scene, roundRobin, suppressed, preloadMask;
    readonly List<CharacterMaster> own = new List<CharacterMaster>();
    readonly Dictionary<CharacterMaster, float> born = new Dictionary<CharacterMaster,float>();
    readonly HashSet<string> warned = new HashSet<string>();
    readonly List<CharacterBody> targets = new List<CharacterBody>();
    readonly BehemothVoidClock clock = new BehemothVoidClock();
    int announced = -1; float scanAt, preloadAt, backoff, rewardAt; readonly float[] readyAt = new float[3]; Xoroshiro128Plus rng;
    void FixedUpdate() { if (Time.time < backoff) return; try { Step(Time.fixedDeltaTime); } catch (Exception e) { Warn("tick", e.Message); backoff = Time.time + 10f; } }
    internal void Step(float dt) {
        if (!NetworkServer.active || !Run.instance || !Stage.instance || !SceneInfo.instance) { ResetOutsideRun(); return; }
        int live = UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle; if (run != Run.instance || stage != Stage.instance || scene != live) { run = Run.instance; stage = Stage.instance; scene = live; own.Clear(); born.Clear(); targets.Clear(); warned.Clear(); roundRobin = 0; announced = -1; suppressed = 0; preloadMask = 0; Array.Clear(readyAt,0,readyAt.Length); clock.Reset(BehemothVoidSettings.VoidDelay.Value); scanAt = preloadAt = backoff = rewardAt = 0f; rng = new Xoroshiro128Plus(run.seed ^ ((ulong)run.stageClearCount + 1UL) * 0x9E3779B97F4A7C15UL ^ (uint)scene); }
        if (!(BehemothVoidSettings.VoidEnabled.Value && !stage.completed && CombatScene(SceneInfo.instance.sceneDef)) || SceneInfo.instance.groundNodes == null) return;
        if (Time.time >= scanAt) { scanAt = Time.time + 1f; targets.Clear(); foreach (CharacterBody b in CharacterBody.readOnlyInstancesList) if (b && b.isPlayerControlled && b.healthComponent && b.healthComponent.alive && b.GetComponent<BehemothBodyDriver>()) targets.Add(b); for (int i = own.Count-1;i>=0;i--){CharacterMaster m=own[i];CharacterBody c=m?m.GetBody():null;if(!m||(m.IsDeadAndOutOfLivesServer()&&(c||born.TryGetValue(m,out float l)&&Time.time-l>10f))){own.RemoveAt(i);born.Remove(m);}} }
        targets.RemoveAll(b => !b || !b.healthComponent || !b.healthComponent.alive);
        if (targets.Count == 0 || !DirectorCore.instance) return;
        if (Time.time >= rewardAt) { rewardAt = Time.time+1f; foreach(CharacterBody b in CharacterBody.readOnlyInstancesList) if(b && b.healthComponent && b.healthComponent.alive && BehemothSupport.Hostile(targets[0],b) && BehemothVoidDamage.IsVoid(new DamageInfo{attacker=b.gameObject})) EnsureReward(b); }
        int available = Available(), missing = available & ~preloadMask; if (available != 0 && (missing != 0 || Time.time >= preloadAt)) { for (int i=0;i<3;i++) if((missing&(1<<i))!=0) readyAt[i]=Time.time+5f; preloadMask|=available; preloadAt=Time.time+20f; Preload(available); }
        int currentAvailable = available; for (int i=0;i<3;i++) if (Time.time<readyAt[i]) currentAvailable&=~(1<<i);
        int kind = clock.Tick(dt,true,currentAvailable,own.Count,BehemothVoidSettings.VoidCap.Value,BehemothVoidSettings.VoidInterval.Value,BehemothVoidSettings.VoidChance.Value,() => rng.nextNormalizedFloat); if (kind < 0) return;
        CharacterBody anchor=targets[roundRobin++%targets.Count]; var position=new DirectorPlacementRule{placementMode=DirectorPlacementRule.PlacementMode.NearestNode,position=anchor.footPosition,minDistance=75f,maxDistance=150f,preventOverhead=true};
        var request=new DirectorSpawnRequest((SpawnCard)handles[kind].Result,position,rng){teamIndexOverride=TeamIndex.Void,ignoreTeamMemberLimit=false}; GameObject result=DirectorCore.instance.TrySpawnObject(request);
        if(!result){float outer=Mathf.Max(30f,Mathf.Sqrt(BehemothConfig.Width*BehemothConfig.Width+BehemothConfig.Length*BehemothConfig.Length)*.5f+8f);position.minDistance=outer;position.maxDistance=outer+60f;result=DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest((SpawnCard)handles[kind].Result,position,rng){teamIndexOverride=TeamIndex.Void,ignoreTeamMemberLimit=false});}
        if(!result)return;CharacterMaster master=result.GetComponent<CharacterMaster>();if(!master){suppressed|=1<<kind;clock.Spawned(kind);Warn("master"+kind,"Spawn returned no CharacterMaster; that species is disabled for this stage.");return;}
        own.Add(master);born[master]=Time.time;clock.Spawned(kind);EnsureReward(master.GetBody());BehemothPlugin.Log.LogInfo("Behemoth Void pursuit: "+Names[kind]+" spawned; owned alive="+own.Count+"; stage="+SceneInfo.instance.sceneDef.cachedName);
        if(announced!=clock.Wave){announced=clock.Wave;Chat.SendBroadcastChat(new Chat.SimpleChatMessage{baseToken="<style=cIsVoid>The Void is hunting Behemoth.</style>"});}
    }
    internal static void EnsureReward(CharacterBody body) {
        if(!NetworkServer.active||!Run.instance||!body||!body.healthComponent||!body.healthComponent.alive)return;if(body.teamComponent&&(body.teamComponent.teamIndex==TeamIndex.Player||body.teamComponent.teamIndex==TeamIndex.None||body.teamComponent.teamIndex==TeamIndex.Neutral))return;
        DeathRewards r=body.GetComponent<DeathRewards>();if(r&&r.goldReward!=0)return;int award=Mathf.RoundToInt(BehemothVoidSettings.VoidGold.Value);if(award<=0)return;if(!r)r=body.gameObject.AddComponent<DeathRewards>();r.goldReward=(uint)Mathf.Max(1,Run.instance.GetDifficultyScaledCost(award));
    }
    internal static bool CombatScene(SceneDef def) { if(!def||def.isOfflineScene)return false;if(def.sceneType==SceneType.Stage)return true;string n=def.cachedName;return n=="arena"||n=="goldshores"||n=="artifactworld"||n=="voidstage"||n=="voidraid"; }
    int Available() {
        if(!expansionLoading){expansionLoading=true;try{expansion=Addressables.LoadAssetAsync<ExpansionDef>("RoR2/DLC1/Common/DLC1.asset");}catch(Exception e){Warn("expansion",e.Message);}}
        bool dlc=expansion.IsValid()&&expansion.IsDone&&expansion.Status==AsyncOperationStatus.Succeeded&&expansion.Result&&run.IsExpansionEnabled(expansion.Result);int mask=0;
        for(int i=0;i<3;i++){if(i>0&&!dlc)continue;if(!loading[i]){loading[i]=true;try{handles[i]=Addressables.LoadAssetAsync<CharacterSpawnCard>(Paths[i]);}catch(Exception e){Warn("asset"+i,e.Message);}}if(handles[i].IsValid()&&handles[i].IsDone){if(handles[i].Status==AsyncOperationStatus.Succeeded&&handles[i].Result)mask|=1<<i;else Warn("asset"+i,Names[i]+" spawn card unavailable; other patrols remain active.");}}
        return mask&~suppressed;
    }
    void Preload(int mask) {
        Type manager = typeof(Run).Assembly.GetType("RoR2.NetworkPreloadManager") ?? typeof(Run).Assembly.GetType("RoR2.Networking.NetworkPreloadManager"); if (manager == null) return;
        foreach (var method in manager.GetMethods(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static|BindingFlags.Instance)) {
            if (method.Name != "SendMasterPreloadRequest" || method.GetParameters().Length != 1) continue;
            try { IList list = Activator.CreateInstance(method.GetParameters()[0].ParameterType) as IList; if (list == null) break; for (int i=0;i<3;i++) if ((mask&(1<<i))!=0) list.Add(MasterCatalog.FindMasterIndex(Masters[i])); object instance=null; for(Type t=manager;t!=null&&instance==null;t=t.BaseType){var field=t.GetField("instance",BindingFlags.DeclaredOnly|BindingFlags.Instance|BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic);if(field!=null&&field.IsStatic)instance=field.GetValue(null);var prop=t.GetProperty("instance",BindingFlags.DeclaredOnly|BindingFlags.Instance|BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic);if(prop!=null&&prop.GetGetMethod(true)?.IsStatic==true)instance=prop.GetValue(null,null);}if(method.IsStatic||instance!=null)method.Invoke(instance,new object[] { list });}catch(Exception e){Warn("preload","Native master preload request failed: "+e.GetBaseException().Message);}
            break;
        }
    }
    void Warn(string key,string message){if(warned.Add(key))BehemothPlugin.Log.LogWarning("Behemoth Void pursuit: "+message);}
    void ResetOutsideRun(){run=null;stage=null;targets.Clear();own.Clear();born.Clear();}
    void OnDestroy() { for(int i=0;i<3;i++)if(loading[i]&&handles[i].IsValid())Addressables.Release(handles[i]); if(expansionLoading&&expansion.IsValid())Addressables.Release(expansion); ResetOutsideRun(); }
}
}
