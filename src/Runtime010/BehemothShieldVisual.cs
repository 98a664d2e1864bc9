/*
 * Draws the shield dome around an emitter: two textured sphere layers, a red ground ring and a
 * looping hum. All of them fade with the emitter's active state and track its radius. While an
 * ultimate runs, thin lightning tethers link the body to allies inside the dome. Textures,
 * materials and mesh copies created here are kept in owned and destroyed with the root in
 * OnDestroy.
 */
using System.IO;
using System.Linq;
using RoR2;
using NormeRix.Behemoth;
using UnityEngine;

namespace NormeRix.Behemoth.Runtime010
{
    public sealed class BehemothShieldVisual : MonoBehaviour
    {
        private BehemothShieldEmitter emitter;
        private GameObject root;
        private LineRenderer perimeter;
        private MeshRenderer[] layers;
        private Material[] flowMaterials;
        private readonly System.Collections.Generic.Dictionary<CharacterBody, BehemothRedBolt> tethers = new System.Collections.Generic.Dictionary<CharacterBody, BehemothRedBolt>();
        private float nextTargets, fade, radius;
        private BehemothAudioVoice shieldHum;
        private bool wasUltimate;
        private readonly System.Collections.Generic.List<Object> owned = new System.Collections.Generic.List<Object>();

        private void Start()
        {
            emitter=GetComponent<BehemothShieldEmitter>();BehemothFx.Prepare();root=new GameObject("Behemoth shield presentation");root.transform.SetParent(transform,false);
            perimeter=BehemothFx.Line(root.transform,.18f,Color.red,Color.red);perimeter.endWidth=.18f;perimeter.positionCount=129;perimeter.loop=true;
            layers=new MeshRenderer[2];flowMaterials=new Material[2];
            for(int layer=0;layer<2;layer++)
            {
                string file=layer==0?"B1_SHIELD_01.PNG":"B2_SHIELD_02.PNG";
                // The 2×2 size is only a starting size, because LoadImage replaces it with the
                // file's dimensions.
                var texture=new Texture2D(2,2,TextureFormat.RGBA32,true){name="Behemoth "+file,wrapMode=TextureWrapMode.Repeat};owned.Add(texture);
                if(!ImageConversion.LoadImage(texture,File.ReadAllBytes(Path.Combine(BehemothAssets.Root,file))))throw new InvalidDataException("Invalid shield texture: "+file);
                var material=BehemothFxMaterials.Create("Behemoth red shield flow "+layer,texture,3010+layer,true);owned.Add(material);
                flowMaterials[layer]=material;material.mainTextureScale=new Vector2(2.5f,2.5f);
                var go=GameObject.CreatePrimitive(PrimitiveType.Sphere);go.name="Flowing red shield layer "+layer;go.transform.SetParent(root.transform,false);
                // Disabling the collider stops it colliding right away, since Destroy only takes
                // effect at the end of the frame.
                var collider=go.GetComponent<Collider>();collider.enabled=false;Destroy(collider);
                // Use a per-layer UV rotation rather than signed Y tiling.
                var filter=go.GetComponent<MeshFilter>();var mesh=Object.Instantiate(filter.sharedMesh);owned.Add(mesh);
                var colorsUv=new Color[mesh.vertexCount];for(int vertex=0;vertex<colorsUv.Length;vertex++)colorsUv[vertex]=Color.white;
                mesh.colors=colorsUv;
                var uv=mesh.uv;
                for(int vertex=0;vertex<uv.Length;vertex++)
                {
                    float x=uv[vertex].x,y=uv[vertex].y;
                    // Both layers use the same angle but rotate in opposite senses, so their
                    // textures flow across each other.
                    uv[vertex]=layer==0?
                        new Vector2(x*0.965926f+y*0.258819f,y*0.965926f-x*0.258819f):
                        new Vector2(x*0.965926f-y*0.258819f,x*0.258819f+y*0.965926f);
                }
                mesh.uv=uv;
                filter.sharedMesh=mesh;
                layers[layer]=go.GetComponent<MeshRenderer>();layers[layer].sharedMaterial=material;layers[layer].shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;layers[layer].receiveShadows=false;layers[layer].enabled=false;
            }
        }

        private void LateUpdate()
        {
            if(!emitter||!root)return;
            bool alive=emitter.Alive,active=emitter.ShieldActive;
            // Fade moves toward 1 while the shield is active and toward 0 while it is not.
            fade=BehemothSupportRules.Fade(fade,active,Time.deltaTime,BehemothSupportSettings.ShieldFade.Value);
            // On first activation the radius snaps to the emitter's value. Afterwards it eases
            // toward it exponentially, closing about 4.9% of the gap per frame at 60 fps. While
            // inactive, the radius is held so the dome fades out at its last size.
            if(active)radius=radius<=0?emitter.Radius:Mathf.Lerp(radius,emitter.Radius,1-Mathf.Exp(-Time.deltaTime*3));
            Vector3 pos=emitter.Body?emitter.Body.corePosition:transform.position;
            bool ultimate=emitter.UltimateRemaining>0;
            // The disconnect sound plays once, on the frame the ultimate ends, if the emitter is
            // still alive.
            if (wasUltimate && !ultimate && alive) BehemothAudio.Play("HubDisconnect", pos, false);
            wasUltimate = ultimate;
            // This is a smoothstep of fade: 0.5 stays 0.5, and 0.25 becomes 0.15625.
            float eased = fade * fade * (3 - 2f * fade);
            float speed=BehemothSupportSettings.ShieldFlowSpeed.Value;
            for(int layer=0;layer<layers.Length;layer++)
            {
                // The second layer is scaled 0.1% larger so it sits just outside the first.
                layers[layer].enabled=eased>.001f;layers[layer].transform.position=pos;layers[layer].transform.localScale=Vector3.one*radius*2*(layer==0?1:1.001f);
                flowMaterials[layer].mainTextureOffset=layer==0?new Vector2(Time.time*speed,Time.time*speed*.6f):new Vector2(Time.time*speed*.35f,Time.time*speed*.65f);
                BehemothFx.Tint(layers[layer],new Color(2.5f,.008f,.025f,eased*BehemothSupportSettings.ShieldOpacity.Value*(layer==0?1:.35f)));
            }
            perimeter.enabled=eased>.001f;perimeter.startColor=perimeter.endColor=new Color(2,.01f,.04f,eased*.25f);
            // The 129 points step π/64, so index 128 reaches 2π and closes the circle. The ring
            // lies flat in world XZ at the body's height.
            for(int i=0;i<129;i++){float a=i*Mathf.PI/64f;perimeter.SetPosition(i,pos+new Vector3(Mathf.Cos(a)*radius,0,Mathf.Sin(a)*radius));}
            if(eased>.001f&&!shieldHum)shieldHum=BehemothAudio.Play("ShieldHum",pos,true,transform,1f,false,0f,0f);
            // The hum follows the dome's radius and opacity and is released only once the fade
            // reaches exactly zero.
            if(shieldHum){shieldHum.SphereRadius=radius;shieldHum.SetAudibility(eased);if(fade<=0){shieldHum.Release();shieldHum=null;}}
            // Tethers are re-evaluated every 0.15 s rather than every frame.
            if(Time.time>=nextTargets)
            {
                nextTargets=Time.time+.15f;
                // The keys are copied first so entries can be removed during the loop. A tether is
                // dropped when its target is gone, leaves the dome, stops being allied, or when
                // the ultimate or shield ends.
                foreach(var target in tethers.Keys.ToArray())if(!target||!ultimate||!active||!BehemothSupport.Allied(emitter.Body,target)||!emitter.Contains(target)){if(tethers[target])tethers[target].Release(.65f);tethers.Remove(target);}
                // Each new tether reads its endpoints through closures every frame and takes its
                // seed from the target's instance ID. If the target is destroyed, the end falls
                // back to the origin point.
                if(ultimate&&active)foreach(var target in CharacterBody.readOnlyInstancesList)if(BehemothSupport.Allied(emitter.Body,target)&&emitter.Contains(target)&&!tethers.ContainsKey(target)){var go=new GameObject("Faint thin ally tether");go.transform.SetParent(root.transform,false);var bolt=go.AddComponent<BehemothRedBolt>();bolt.SetAllyTether();bolt.Begin(()=>BehemothHubLightning.Origin(emitter.Body),()=>target?target.corePosition:Vector3.zero,BehemothFxPlan.Data.teleportMainBoltWidth*.12f,0,(uint)target.GetInstanceID(),true);tethers.Add(target,bolt);}
            }
        }

        private void OnDestroy()
        {
            // Destroying root also removes the layers, perimeter and tether objects parented under
            // it.
            if(shieldHum)shieldHum.Release();if(root)Destroy(root);foreach(var o in owned)if(o)Destroy(o);owned.Clear();tethers.Clear();
        }
    }
}
