/*
 * Plays a one-shot shell impact or muzzle effect around a point. Begin builds a flash sprite, a
 * point light and particle bursts, plus a ring and optional ground fire for impacts, all oriented
 * by a frame derived from the surface normal. Update then ages the effect each frame, fading the
 * flash and light, growing the ring, and destroying the whole object once its lifetime ends. Begin
 * has to run before the first Update, because life starts at zero and an un-begun effect would be
 * destroyed on its first frame.
 */
using RoR2;
using UnityEngine;

namespace NormeRix.Behemoth.Runtime010
{
    public sealed class BehemothShellImpactFx : MonoBehaviour
    {
        private MeshRenderer flash;
        private LineRenderer ring;
        private Light lightSource;
        private ParticleSystem fire;
        private Vector3 normal;
        private Vector3 tangent;
        private Vector3 bitangent;
        private float age;
        private float radius;
        private float life;
        private bool muzzle;

        internal void Begin(Vector3 point, Vector3 surfaceNormal, float size, bool ground, uint seed, bool isMuzzle = false)
        {
            transform.position = point;
            muzzle = isMuzzle;
            radius = size;
            // A muzzle effect lasts 0.5 s. An impact lasts 5 s, which outlasts the 3 s ground-fire
            // cutoff in Update and the longest smoke lifetime of 2.8 s.
            life = muzzle ? 0.5f : 5f;
            // The check is on squared length, so any normal shorter than 0.1 falls back to world
            // up.
            normal = surfaceNormal.sqrMagnitude > .01f ? surfaceNormal.normalized : Vector3.up;
            // Tangent and bitangent form a frame perpendicular to the normal, and every radial
            // direction in this class is built from them. If the normal lies along world forward,
            // the cross product is zero and the fallback below substitutes world right.
            tangent = Vector3.Cross(normal, Vector3.forward).normalized;
            if (tangent.sqrMagnitude < .01f) tangent = Vector3.right;
            bitangent = Vector3.Cross(normal, tangent).normalized;

            flash = BehemothFxSprites.Sprite(transform, "White pink impact flash", BehemothFxSprites.Flare, new Color(1, .85f, .9f, .9f));
            // The flash scales with the effect radius: an impact of radius 2 gives a 3.6-unit
            // flash, and a muzzle of radius 2 gives 2.2 units.
            flash.transform.localScale = Vector3.one * radius * (muzzle ? 1.1f : 1.8f);
            lightSource = gameObject.AddComponent<Light>();
            lightSource.type = LightType.Point; lightSource.color = new Color(1, .25f, .13f);
            lightSource.range = radius * 2f; lightSource.intensity = muzzle ? 2 : 6; lightSource.shadows = LightShadows.None;
            // Each burst adds a different offset to the seed, so the fireball, smoke, sparks and
            // ground fire draw separate hash sequences from one impact seed.
            Clouds(seed, muzzle ? 10 : 28, false);
            if (!muzzle)
            {
                Clouds(seed + 41, 18, true);
                Sparks(seed + 73);
                ring = BehemothFx.Line(transform, .09f, new Color(1, .38f, .42f, .65f), new Color(1, .38f, .42f, .65f));
                ring.positionCount = 65; ring.loop = true; ring.endWidth = .09f;
                // Ground fire needs the ground flag and a normal that points mostly upward, with y
                // above 0.4.
                if (ground && normal.y > .4f) GroundFire(seed + 113);
            }
        }

        /// <summary>
        /// Creates a child particle system that emits nothing by itself, because emission is
        /// disabled and particles come only from explicit Emit calls. The object stays inactive
        /// while it is configured and is activated and played at the end. World simulation space
        /// leaves emitted particles in place when this object moves. AlwaysSimulate keeps them
        /// running while off-screen.
        /// </summary>
        private ParticleSystem System(string name, Material material, int capacity)
        {
            var go = new GameObject(name); go.SetActive(false); go.transform.SetParent(transform, false);
            var ps = go.AddComponent<ParticleSystem>(); ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main; main.playOnAwake = false; main.loop = false; main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = capacity; main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            var emission = ps.emission; emission.enabled = false;
            var renderer = ps.GetComponent<ParticleSystemRenderer>(); renderer.sharedMaterial = material;
            renderer.renderMode = ParticleSystemRenderMode.Billboard; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
            go.SetActive(true); ps.Play(); return ps;
        }

        private void Clouds(uint seed, int count, bool smoke)
        {
            // Capacity is the burst count plus 8 spare slots.
            var ps = System(smoke ? "Rolling smoke and dust" : "Layered hot white pink fireball", smoke ? BehemothFxSprites.Smoke : BehemothFxSprites.Cloud, count + 8);
            var size = ps.sizeOverLifetime; size.enabled = true;
            // Particles start at 0.4 of their emitted size and reach full size at 16% of their
            // life. They end at 2.3× size for smoke and 1.5× for fireball.
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0, .4f), new Keyframe(.16f, 1f), new Keyframe(1, smoke ? 2.3f : 1.5f)));
            var color = ps.colorOverLifetime; color.enabled = true;
            var gradient = new Gradient();
            gradient.SetKeys(smoke
                ? new[] { new GradientColorKey(new Color(.25f,.2f,.23f),0), new GradientColorKey(new Color(.12f,.11f,.14f),1) }
                : new[] { new GradientColorKey(new Color(1,1,.95f),0), new GradientColorKey(new Color(1,.35f,.43f),.22f), new GradientColorKey(new Color(.75f,.04f,.1f),.6f), new GradientColorKey(new Color(.22f,.12f,.16f),1) },
                new[] { new GradientAlphaKey(smoke ? .4f : .85f, 0), new GradientAlphaKey(smoke ? .32f : .65f, .4f), new GradientAlphaKey(0, 1) });
            color.color = gradient;
            for (int i = 0; i < count; i++)
            {
                // Successive particles step about 2.4 rad around the normal, so i=0 sits at 0 rad
                // and i=1 near 2.4 rad, which spreads them around the ring instead of clustering.
                float angle = i * 2.399963f;
                float a = BehemothRules.LightningHash(seed, i), b = BehemothRules.LightningHash(seed + 1, i);
                Vector3 radial = tangent * Mathf.Cos(angle) + bitangent * Mathf.Sin(angle);
                // The hash values a and b set how much the direction leans outward versus along
                // the normal. With a=0 and b=0 it is radial·0.35 + normal·0.3 before normalizing.
                Vector3 direction = (radial * (.35f + .65f * a) + normal * (.3f + .9f * b)).normalized;
                // Muzzle particles ignore the hashed direction and fire mostly along the normal,
                // weighted 2 to 0.5 against the radial.
                if (muzzle) direction = (normal * 2 + radial * .5f).normalized;
                var emit = new ParticleSystem.EmitParams
                {
                    position = transform.position + radial * radius * .12f,
                    velocity = direction * radius * (smoke ? .38f : .9f) * (1 + a),
                    startLifetime = muzzle ? .12f + .16f * b : (smoke ? 1.5f + 1.3f * b : .35f + .9f * b),
                    startSize = radius * (smoke ? .25f : .16f) * (1 + a),
                    startColor = Color.white, rotation = a * 360
                };
                ps.Emit(emit, 1);
            }
        }

        private void Sparks(uint seed)
        {
            var ps = System("Fast red orange impact sparks", BehemothFxSprites.Core, 40);
            var renderer = ps.GetComponent<ParticleSystemRenderer>();
            // Stretch mode draws sparks as streaks along their velocity, which is why their speed
            // matters visually here.
            renderer.renderMode = ParticleSystemRenderMode.Stretch; renderer.lengthScale = 2; renderer.velocityScale = .08f;
            var main = ps.main; main.gravityModifier = .6f;
            var size = ps.sizeOverLifetime; size.enabled = true; size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0, 1, 1, 0));
            for (int i=0;i<30;i++)
            {
                float a=BehemothRules.LightningHash(seed, i), b=BehemothRules.LightningHash(seed+1, i), angle=i*2.399963f;
                // The spark colour's green channel runs from 0.25 to 0.70 with the hash a,
                // shifting sparks between red and orange.
                ps.Emit(new ParticleSystem.EmitParams{position=transform.position, velocity=(tangent*Mathf.Cos(angle)+bitangent*Mathf.Sin(angle)+normal*(.5f+b))*radius*(.6f+a), startSize=.08f+a*.15f, startLifetime=.25f+b*.65f, startColor=new Color(1,.25f+a*.45f,.08f,.9f)},1);
            }
        }

        private void GroundFire(uint seed)
        {
            fire = System("Brief fire at shell ground contact", BehemothFxSprites.Cloud, 96);
            // A system's randomSeed can only be set while it is stopped, so the system that System
            // already started is stopped here and played again at the end of this method.
            fire.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); fire.useAutoRandomSeed = false; fire.randomSeed = seed;
            // Unlike the bursts, this system loops and emits continuously until Update stops it at
            // 3 s.
            var main = fire.main; main.loop = true; main.startLifetime = new ParticleSystem.MinMaxCurve(.35f,.8f); main.startSize = new ParticleSystem.MinMaxCurve(.45f,1.4f); main.startSpeed=new ParticleSystem.MinMaxCurve(.05f,.3f); main.startRotation=new ParticleSystem.MinMaxCurve(0,Mathf.PI*2);
            // The emitter sits 0.07 units below the contact point. LookRotation aims the circle
            // shape's axis along the normal, so the circle lies flat on the surface.
            fire.transform.position=transform.position-normal*.07f; fire.transform.rotation=Quaternion.LookRotation(normal);
            // The fire patch spreads over 20% of the radius, capped at 2.1 units.
            var shape=fire.shape; shape.enabled=true; shape.shapeType=ParticleSystemShapeType.Circle; shape.radius=Mathf.Min(2.1f,radius*.2f);
            var emission=fire.emission; emission.enabled=true; emission.rateOverTime=28;
            // The flames drift along the surface normal at 1.5 units per second in world space.
            var velocity=fire.velocityOverLifetime; velocity.enabled=true; velocity.space=ParticleSystemSimulationSpace.World; velocity.x=new ParticleSystem.MinMaxCurve(normal.x*1.5f); velocity.y=new ParticleSystem.MinMaxCurve(normal.y*1.5f); velocity.z=new ParticleSystem.MinMaxCurve(normal.z*1.5f);
            var color=fire.colorOverLifetime; color.enabled=true; var g=new Gradient(); g.SetKeys(new[]{new GradientColorKey(new Color(1,.9f,.55f),0),new GradientColorKey(new Color(1,.28f,.045f),.25f),new GradientColorKey(new Color(.7f,.03f,.02f),1)},new[]{new GradientAlphaKey(0,0),new GradientAlphaKey(.7f,.12f),new GradientAlphaKey(.55f,.6f),new GradientAlphaKey(0,1)}); color.color=g;
            var size=fire.sizeOverLifetime; size.enabled=true; size.size=new ParticleSystem.MinMaxCurve(1f,new AnimationCurve(new Keyframe(0,.35f),new Keyframe(.3f,1),new Keyframe(1,.05f))); fire.Play();
        }

        private void Update()
        {
            age += Time.deltaTime;
            if (age >= life) { Destroy(gameObject); return; }
            var camera = BehemothFx.ViewCamera;
            // The flash is turned to face the view camera each frame and fades linearly over 0.18
            // s. At age 0.09 s its alpha is 0.45, and after 0.18 s it is hidden.
            if (flash) { if (camera) flash.transform.rotation = Quaternion.LookRotation(-camera.transform.forward, camera.transform.up); float fade=Mathf.Clamp01(1-age/.18f); BehemothFx.Tint(flash,new Color(1,.9f,.95f,fade*.9f)); if(age>.18f)flash.enabled=false; }
            // The light falls from 2 or 6 intensity to zero over 0.25 s.
            if (lightSource) lightSource.intensity=(muzzle?2:6)*Mathf.Clamp01(1-age/.25f);
            if (ring)
            {
                // The ring grows over 0.55 s on a square-root curve, so it expands fast at first.
                // At age 0.1375 s, t is 0.25, its root is 0.5, and r is 0.55·radius.
                float t=Mathf.Clamp01(age/.55f), r=radius*(.1f+.9f*Mathf.Sqrt(t));
                // Index 64 reaches 2π, repeating the first point, so the 65 points close the
                // circle. The ring sits 0.08 units off the surface along the normal.
                for(int i=0;i<65;i++){float angle=i/64f*Mathf.PI*2;ring.SetPosition(i,transform.position+normal*.08f+(tangent*Mathf.Cos(angle)+bitangent*Mathf.Sin(angle))*r);}
                var color=new Color(1,.35f,.4f,(1-t)*.55f); ring.startColor=ring.endColor=color; if(t>=1)ring.enabled=false;
            }
            // Only new emission stops here, so flames already alive finish their lifetimes before
            // the 5 s destroy.
            if (fire&&age>=3) fire.Stop(true,ParticleSystemStopBehavior.StopEmitting);
        }
    }
}
