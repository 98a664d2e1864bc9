/*
 * Builds the fortress content at load time: one non-stacking buff, plus a stationary master and
 * body prefab pair for each fortress kind. Each pair is cloned from the stationary ally
 * foundation, then stripped of its AI, ally behaviours, movement and donor model. Each body gets a
 * new model holding the kind's visual. That visual's meshes serve as precise hurtboxes and,
 * through slightly inset copies, as world-layer walkable hulls. Build needs the ally masters to
 * exist already, and it stores each finished master by kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates; using R2API; using RoR2; using RoR2.ContentManagement; using UnityEngine;

namespace NormeRix.Behemoth.Runtime010 {
internal static class BehemothFortressContent {
    /// <summary>
    /// Indexed by each kind's integer value; any kind whose value is 3 or more would throw when it
    /// is stored at the end of Build.
    /// </summary>
    internal static readonly GameObject[] Masters = new GameObject[3];
    internal static BuffDef FactoryBuff;
    internal static void Build(ContentPack pack) {
        FactoryBuff = ScriptableObject.CreateInstance<BuffDef>();FactoryBuff.name="FortressFactory50Percent";FactoryBuff.buffColor=Color.red;FactoryBuff.iconSprite=BehemothAssets.TripleIcon;FactoryBuff.canStack=false;pack.buffDefs.Add(new[]{FactoryBuff});
        // Build stops here if the stationary ally prefab at index 5 is missing, so ally content
        // must be built first.
        GameObject ally=BehemothAllyContent.Masters[5]; if(!ally) throw new InvalidOperationException("Fortress needs the native stationary ally foundation.");
        foreach(BehemothFortressKind kind in Enum.GetValues(typeof(BehemothFortressKind))){
            string id="BehemothFortress"+kind;
            // For the Gate kind this gives clones named BehemothFortressGateMaster and
            // BehemothFortressGateBody; the next lines point the master at its own body clone
            // instead of the ally's.
            GameObject master=PrefabAPI.InstantiateClone(ally,id+"Master");
            GameObject body=PrefabAPI.InstantiateClone(ally.GetComponent<CharacterMaster>().bodyPrefab,id+"Body");
            master.GetComponent<CharacterMaster>().bodyPrefab=body;
            BehemothNativeAI.Remove(master);
            foreach(var c in body.GetComponents<Behaviour>())  if(c is BehemothAllyUnit || c is BehemothAllyScaling || c is BehemothAllyRig || c is BehemothAllyOrders || c is BehemothAllyAudio || c is BehemothPilotSeat) UnityEngine.Object.DestroyImmediate(c);
            // Motors are disabled rather than removed, and two are matched by type name; with the
            // kinematic, gravity-free rigidbody below, the body stays where it is placed.
            foreach(var c in body.GetComponents<Behaviour>()) if(c is CharacterMotor || c.GetType().Name=="RigidbodyMotor" || c.GetType().Name=="KinematicCharacterMotor") c.enabled=false;
            foreach(var c in body.GetComponents<Collider>())c.enabled=false;
            var rb=body.GetComponent<Rigidbody>(); if(rb){rb.isKinematic=true;rb.useGravity=false;}
            // Setting both initial and main states to the empty state keeps every state machine
            // from running skills or movement.
            foreach(var m in body.GetComponents<EntityStateMachine>()) {m.initialStateType=new SerializableEntityStateType(typeof(BehemothLiveEmptyState));m.mainStateType=m.initialStateType;}
            var cb=body.GetComponent<CharacterBody>(); cb.baseNameToken="BEHEMOTH_FORTRESS_"+kind.ToString().ToUpperInvariant();
            LanguageAPI.Add(cb.baseNameToken,kind==BehemothFortressKind.Hub?"Red Support Hub":"Fortress "+kind);
            // Only base health is nonzero, and with zero level scaling the body keeps the rules
            // value at every level.
            cb.baseMaxHealth=BehemothFortressRules.Health(kind,false);cb.levelMaxHealth=0;cb.baseArmor=0;cb.levelArmor=0;cb.baseRegen=cb.levelRegen=cb.baseMaxShield=cb.levelMaxShield=0;cb.baseDamage=cb.levelDamage=0;cb.baseMoveSpeed=0;cb.baseJumpCount=0;
            cb.preferredInitialStateType=new SerializableEntityStateType(typeof(BehemothLiveEmptyState));
            // The donor model loses its hitboxes and is deactivated, so it neither renders nor
            // takes hits.
            var locator=body.GetComponent<ModelLocator>(); Transform donor=locator.modelTransform; BehemothDonorHitboxes.Remove(donor); donor.gameObject.SetActive(false);
            // The model starts inactive so the components added below are configured before Unity
            // wakes them; it is activated at the end of the loop.
            GameObject model=new GameObject(id+"Model");model.SetActive(false);model.transform.SetParent(locator.modelBaseTransform,false);
            locator.modelBaseTransform.localPosition=Vector3.zero;locator.modelTransform=model.transform;
            GameObject visual=BehemothFortressAssets.Clone(kind==BehemothFortressKind.Gate?"Gate":kind==BehemothFortressKind.Wall?"Wall":"Hub",model.transform);visual.name="FortressVisual";
            var characterModel=model.AddComponent<CharacterModel>();characterModel.body=cb;characterModel.autoPopulateLightInfos=false;characterModel.baseLightInfos=Array.Empty<CharacterModel.LightInfo>();characterModel.itemDisplayRuleSet=ScriptableObject.CreateInstance<ItemDisplayRuleSet>();characterModel.itemDisplayRuleSet.keyAssetRuleGroups=Array.Empty<ItemDisplayRuleSet.KeyAssetRuleGroup>();
            // Only renderers that pass the native-surface filter become renderer infos, so any
            // other renderer gets no skin or overlay handling.
            characterModel.baseRendererInfos=visual.GetComponentsInChildren<Renderer>(true).Where(BehemothSurfaceAppearance.NativeSurface).Select(r=>new CharacterModel.RendererInfo{renderer=r,defaultMaterial=r.sharedMaterial,defaultShadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.On,ignoreOverlays=false}).ToArray();
            BehemothContent.DefaultSkin(model,characterModel,id+"Skin");
            var group=model.AddComponent<HurtBoxGroup>();var hurtboxes=new List<HurtBox>();
            // For the Hub, meshes whose names end in Aspect Surface get no collider or hurtbox;
            // each other mesh becomes a hurtbox, and the first one is the bullseye.
            foreach(var mesh in visual.GetComponentsInChildren<MeshFilter>(true)) if(kind!=BehemothFortressKind.Hub || !mesh.sharedMesh.name.EndsWith("Aspect Surface",StringComparison.Ordinal)){
                GameObject child=mesh.gameObject;child.layer=LayerIndex.entityPrecise.intVal;child.AddComponent<MeshCollider>().sharedMesh=mesh.sharedMesh;
                var hurtbox=child.AddComponent<HurtBox>();hurtbox.healthComponent=body.GetComponent<HealthComponent>();hurtbox.hurtBoxGroup=group;hurtbox.isBullseye=hurtboxes.Count==0;hurtboxes.Add(hurtbox);
                Transform solidChild=BehemothAssets.Child(child.transform,"Fortress solid hull",Vector3.zero);solidChild.gameObject.layer=LayerIndex.world.intVal;
                var surface=mesh.sharedMesh;
                Mesh solidMesh=UnityEngine.Object.Instantiate(surface);solidMesh.name="Inset fortress walkable hull";
                var vertices=solidMesh.vertices;var normals=solidMesh.normals;
                // Each vertex moves 0.002 units against its normal, insetting the world-layer
                // hull: a top vertex at y 1 with an upward normal ends at y 0.998, so the walkable
                // surface sits just inside the precise hurtbox mesh.
                for(int i=0;i<vertices.Length;i++)vertices[i]-=normals[i]*0.002f;
                solidMesh.vertices=vertices;solidMesh.RecalculateBounds();
                solidChild.gameObject.AddComponent<MeshCollider>().sharedMesh=solidMesh;BehemothFortressAssets.Keep(solidMesh);
            }
            // The first hurtbox becomes the main one, so this throws if the visual produced no
            // eligible mesh.
            group.hurtBoxes=hurtboxes.ToArray();group.mainHurtBox=hurtboxes[0];group.bullseyeCount=1;BehemothApi.TrySet(cb,"hurtBoxGroup",group);BehemothApi.TrySet(cb,"mainHurtBox",hurtboxes[0]);
            // A core half a unit above the model origin serves as both the aim origin and the core
            // transform.
            Transform core=BehemothAssets.Child(model.transform,"FortressCore",Vector3.up*0.5f);cb.aimOriginTransform=core;BehemothApi.TrySet(cb,"overrideCoreTransform",core);BehemothApi.TrySet(characterModel,"coreTransform",core);
            var piece=body.AddComponent<BehemothFortressPiece>();piece.Kind=kind;model.SetActive(true);
            pack.bodyPrefabs.Add(new[]{body});pack.masterPrefabs.Add(new[]{master});Masters[(int)kind]=master;
        }
    }
}
}
