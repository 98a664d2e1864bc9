/*
 * Plays a short-lived shell impact or muzzle blast. Begin builds a flash sprite, a point light and
 * particle bursts, all laid out in a frame around the surface normal. Update then fades these each
 * frame until the object destroys itself. Begin must run before the first Update, because it sets
 * the radius, the lifetime and the frame that every emitter and the ring read. Muzzle mode keeps
 * only the flash, the light and a small fireball and lives 0.5 s; impacts add smoke, sparks, a
 * ring and possibly ground fire, and live 5 s.
 */
using UnityEngine;

namespace NormeRix.Behemoth.Runtime010 {
    public sealed class BehemothShellImpactFx:MonoBehaviour {
        MeshRenderer flash; LineRenderer ring; Light lightSource; ParticleSystem fire; Vector3 normal,tangent,bitangent; float age,radius,life; bool muzzle;
        internal void Begin(Vector3 point,Vector3 surfaceNormal,float size,bool ground,uint seed,bool isMuzzle=false) {
            transform.position=point; muzzle=isMuzzle; radius=size; life=muzzle?0.5f:5f;
            // A normal of near-zero length falls back to world up.
            normal=surfaceNormal.sqrMagnitude>0.01f?surfaceNormal.normalized:Vector3.up;
            // The cross product with world forward is zero when the normal lies along forward, so
            // world right, which is perpendicular to forward, is used in that case.
            tangent=Vector3.Cross(normal,Vector3.forward).normalized; if(tangent.sqrMagnitude<0.01f)tangent=Vector3.right;
            bitangent=Vector3.Cross(normal,tangent).normalized;
            flash=BehemothFxSprites.Sprite(transform,"White pink impact flash",BehemothFxSprites.Flare,new Color(1f,0.85f,0.9f,.9f));
            flash.transform.localScale=Vector3.one*radius*(muzzle?1.1f:1.8f);
            lightSource=gameObject.AddComponent<Light>(); lightSource.type=LightType.Point;lightSource.color=new Color(1f,.25f,.13f);lightSource.range=radius*2f;lightSource.intensity=muzzle?2:6;lightSource.shadows=LightShadows.None;
            Clouds(seed,muzzle?10:28,false);
            // Ground fire needs normal.y above 0.4, which means a surface within about 66 degrees
            // of level. The ring's 65 points match the loop in Update.
            if(!muzzle){Clouds(seed+41u,18,true);Sparks(seed+73u);ring=BehemothFx.Line(transform,.09f,new Color(1f,.38f,.42f,.65f),new Color(1f,.38f,.42f,.65f));ring.positionCount=65;ring.loop=true;ring.endWidth=.09f;if(ground&&normal.y>.4f)GroundFire(seed+113u);}
        }
        /// <summary>
        /// Creates a child particle system that emits only through explicit Emit calls: emission is
        /// off, it neither loops nor plays on awake, and it simulates in world space even while
        /// off-screen. The object is configured while inactive, then activated and played last.
        /// </summary>
        ParticleSystem System(string name,Material material,int capacity) {
            GameObject go=new GameObject(name); go.SetActive(false); go.transform.SetParent(transform,false);
            ParticleSystem p=go.AddComponent<ParticleSystem>(); p.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main=p.main; main.playOnAwake=false;main.loop=false;main.simulationSpace=ParticleSystemSimulationSpace.World;
            main.maxParticles=capacity;main.cullingMode=ParticleSystemCullingMode.AlwaysSimulate; var emission=p.emission;emission.enabled=false;
            ParticleSystemRenderer r=p.GetComponent<ParticleSystemRenderer>();r.sharedMaterial=material;r.renderMode=ParticleSystemRenderMode.Billboard;r.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;r.receiveShadows=false;
            go.SetActive(true);p.Play();return p;
        }
        void Clouds(uint seed,int count,bool smoke) {
            var p=System(smoke?"Rolling smoke and dust":"Layered hot white pink fireball",smoke?BehemothFxSprites.Smoke:BehemothFxSprites.Cloud,count+8);
            var size=p.sizeOverLifetime;size.enabled=true;size.size=new ParticleSystem.MinMaxCurve(1,new AnimationCurve(new Keyframe(0,.4f),new Keyframe(.16f,1),new Keyframe(1,smoke?2.3f:1.5f)));
            var color=p.colorOverLifetime;color.enabled=true;var gr=new Gradient();
            gr.SetKeys(smoke?new[]{new GradientColorKey(new Color(.25f,.2f,.23f),0),new GradientColorKey(new Color(.12f,.11f,.14f),1)}:
                new[]{new GradientColorKey(new Color(1,1,.95f),0),new GradientColorKey(new Color(1,.35f,.43f),.22f),new GradientColorKey(new Color(.75f,.04f,.1f),.6f),new GradientColorKey(new Color(.22f,.12f,.16f),1)},
                new[]{new GradientAlphaKey(smoke?.4f:.85f,0),new GradientAlphaKey(smoke?.32f:.65f,.4f),new GradientAlphaKey(0,1)});
            color.color=gr;
            // Stepping by 2.399963 rad, the golden angle, for each particle spreads the directions
            // around the normal without clustering. With rr=0.5 and h=0.5, the direction mixes
            // 0.675 of the radial vector with 0.75 of the normal, and fireball speed is
            // radius*0.9*1.5. Muzzle bursts replace this with a direction that points mostly along
            // the normal.
            for(int i=0;i<count;i++){float a=i*2.399963f;float rr=BehemothRules.LightningHash(seed,i),h=BehemothRules.LightningHash(seed+1,i);var radial=tangent*Mathf.Cos(a)+bitangent*Mathf.Sin(a);var v=(radial*(.35f+.65f*rr)+normal*(.3f+.9f*h)).normalized;if(muzzle)v=(normal*2f+radial*.5f).normalized;p.Emit(new ParticleSystem.EmitParams{position=transform.position+radial*radius*.12f,velocity=v*radius*(smoke?.38f:.9f)*(1+rr),startLifetime=muzzle?.12f+.16f*h:smoke?1.5f+1.3f*h:.35f+.9f*h,startSize=radius*(smoke?.25f:.16f)*(1+rr),startColor=Color.white,rotation=rr*360f},1);}
        }
        void Sparks(uint seed) {
            // Stretch mode draws each spark as a streak along its velocity, and the 0.6 gravity
            // modifier bends the streaks downward.
            var p=System("Fast red orange impact sparks",BehemothFxSprites.Core,40);var r=p.GetComponent<ParticleSystemRenderer>();r.renderMode=ParticleSystemRenderMode.Stretch;r.lengthScale=2f;r.velocityScale=.08f;
            var main=p.main;main.gravityModifier=.6f;var size=p.sizeOverLifetime;size.enabled=true;size.size=new ParticleSystem.MinMaxCurve(1,AnimationCurve.Linear(0,1,1,0));
            // Speed grows with the blast radius and with hash a, which also raises the green
            // channel and shifts the colour from red toward orange.
            for(int i=0;i<30;i++){float a=BehemothRules.LightningHash(seed,i),h=BehemothRules.LightningHash(seed+1,i),an=i*2.399963f;p.Emit(new ParticleSystem.EmitParams{position=transform.position,velocity=(tangent*Mathf.Cos(an)+bitangent*Mathf.Sin(an)+normal*(.5f+h))*radius*(.6f+a),startSize=.08f+a*.15f,startLifetime=.25f+h*.65f,startColor=new Color(1,.25f+a*.45f,.08f,.9f)},1);}
        }
        void GroundFire(uint seed) {
            // Unlike the burst systems, this one is stopped again, given a fixed random seed
            // derived from the impact seed, and switched to looping, continuous emission of 28 per
            // second.
            fire=System("Brief fire at shell ground contact",BehemothFxSprites.Cloud,96);fire.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);fire.useAutoRandomSeed=false;fire.randomSeed=seed;
            var main=fire.main;main.loop=true;main.startLifetime=new ParticleSystem.MinMaxCurve(.35f,.8f);main.startSize=new ParticleSystem.MinMaxCurve(.45f,1.4f);main.startSpeed=new ParticleSystem.MinMaxCurve(.05f,.3f);main.startRotation=new ParticleSystem.MinMaxCurve(0,Mathf.PI*2);
            // Placed 0.07 below the surface and facing along the normal, the emitter circle lies
            // in the surface plane.
            fire.transform.position=transform.position-normal*.07f;fire.transform.rotation=Quaternion.LookRotation(normal);
            // The spread is a fifth of the blast radius, capped at 2.1: radius 5 gives 1.0 and
            // radius 20 gives 2.1.
            var shape=fire.shape;shape.enabled=true;shape.shapeType=ParticleSystemShapeType.Circle;shape.radius=Mathf.Min(2.1f,radius*.2f);
            var emission=fire.emission;emission.enabled=true;emission.rateOverTime=28;var velocity=fire.velocityOverLifetime;velocity.enabled=true;velocity.space=ParticleSystemSimulationSpace.World;velocity.x=normal.x*1.5f;velocity.y=normal.y*1.5f;velocity.z=normal.z*1.5f;
            var color=fire.colorOverLifetime;color.enabled=true;var gr=new Gradient();gr.SetKeys(new[]{new GradientColorKey(new Color(1,.9f,.55f),0),new GradientColorKey(new Color(1,.28f,.045f),.25f),new GradientColorKey(new Color(.7f,.03f,.02f),1)},new[]{new GradientAlphaKey(0,0),new GradientAlphaKey(.7f,.12f),new GradientAlphaKey(.55f,.6f),new GradientAlphaKey(0,1)});color.color=gr;
            var size=fire.sizeOverLifetime;size.enabled=true;size.size=new ParticleSystem.MinMaxCurve(1,new AnimationCurve(new Keyframe(0,.35f),new Keyframe(.3f,1),new Keyframe(1,.05f)));
            fire.Play();
        }
        void Update() {
            age+=Time.deltaTime;if(age>=life){Destroy(gameObject);return;}
            // The flash turns to face the view camera, fades linearly over 0.18 s, and is then
            // disabled.
            var cam=BehemothFx.ViewCamera; if(flash){if(cam)flash.transform.rotation=Quaternion.LookRotation(-cam.transform.forward,cam.transform.up);float a=Mathf.Clamp01(1-age/.18f);BehemothFx.Tint(flash,new Color(1,.9f,.95f,a*.9f));if(age>.18f)flash.enabled=false;}
            if(lightSource)lightSource.intensity=(muzzle?2:6)*Mathf.Clamp01(1-age/.25f);
            // The radius eases from 10% to 100% of the blast radius over 0.55 s along a square
            // root: at age 0.1375, p is 0.25 and the ring sits at 0.55 of the radius. Point 64
            // repeats point 0 at 2π.
            if(ring){float p=Mathf.Clamp01(age/.55f),rr=radius*(.1f+.9f*Mathf.Sqrt(p));for(int i=0;i<65;i++){float aa=i/64f*Mathf.PI*2;ring.SetPosition(i,transform.position+normal*.08f+(tangent*Mathf.Cos(aa)+bitangent*Mathf.Sin(aa))*rr);}var c=new Color(1,.35f,.4f,(1-p)*.55f);ring.startColor=ring.endColor=c;if(p>=1)ring.enabled=false;}
            // Emission stops after 3 s, so flames that last at most 0.8 s burn out before the
            // object is destroyed at 5 s.
            if(fire&&age>=3f)fire.Stop(true,ParticleSystemStopBehavior.StopEmitting);
        }
    }
}
