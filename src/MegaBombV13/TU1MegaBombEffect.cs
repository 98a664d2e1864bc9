/*
 * Plays a fixed-length blast animation by driving named children of its own hierarchy. Awake finds
 * those children by path and puts generated meshes from TU1MegaBombGeometry on their mesh filters.
 * It also allocates reusable vertex and particle buffers, then calls Stop so that everything
 * starts hidden. Play resets the clock and starts the particle systems and the main sound. Each
 * Update advances the clock and calls Animate, which samples one frame from TU1MegaBombPlan and
 * writes scales, tints, mesh vertices, particles and lights from it. When the clock reaches
 * TU1MegaBombPlan.Duration, playback stops and can destroy the object. Awake must run before Play,
 * because Play and Animate rely on the arrays it fills.
 */
using System;
using UnityEngine;

namespace NormeRix.Behemoth.MegaBombV13
{
    /// <summary>Plays the sampled V13 blast on the imported Mega Bomb prefab.</summary>
    [DisallowMultipleComponent]
    public sealed class TU1MegaBombEffect : MonoBehaviour
    {
        [Header("Playback")]
        public bool playOnStart = true;
        /// <summary>
        /// When set, Update destroys the whole GameObject right after the final Stop.
        /// </summary>
        public bool destroyWhenComplete;

        /// <summary>
        /// Scales how many particles each system may show: capacity 200 at density 0.5 gives 100,
        /// and the budget never drops below 1.
        /// </summary>
        [Range(0.1f,1f)] public float particleDensity = 1f;
        /// <summary>
        /// Passed unchanged to every TU1MegaBombPlan.SampleParticle call, together with the system
        /// and particle index.
        /// </summary>
        public int particleSeed = 9137;

        [Header("Exactly four early translucent rays")]
        [Range(1f,10f)] public float rayLifetime = 5.2f;
        [Range(-90f,90f)] public float rayRotationDegreesPerSecond = 34f;
        [Range(0f,1f)] public float rayOpacity = 1f;

        [Header("Faint blue pulses around both body sections")]
        [Range(0f,2f)] public float blueDiskOpacity = 1f;
        [Range(.2f,3f)] public float blueDiskRadius = 1f;

        [Header("Audio")]
        [Range(0f,1f)] public float effectsVolume = 1f;
        /// <summary>
        /// Measured against the playback clock, and played at most once per Play because of
        /// _wallPlayed.
        /// </summary>
        public float blastWallSoundDelay = 2.7f;

        /// <summary>
        /// Optional colour override that receives the system index and the sampled particle; when
        /// it is null, the particle's planned colour is used. It is not serialized, so it can only
        /// be set from code.
        /// </summary>
        [NonSerialized]
        public Func<int,TU1MegaBombPlan.Particle,Color> particleColor;

        Transform _outer,_inner,_collar,_streaks,_ground,_column,_rays;
        Transform[] _caps,_pressure,_blue,_bodyPulses,_bodies;
        /// <summary>
        /// Each renderer array is parallel to the transform array of the same name, and entries are
        /// null where a child or its renderer is missing.
        /// </summary>
        Renderer[] _capRenderers,_pressureRenderers,_blueRenderers,_bodyPulseRenderers,_bodyRenderers;
        Mesh[] _bodyMeshes;
        /// <summary>
        /// Index 0 is the lower fireball and index 1 the upper one, in these arrays and in _bodies.
        /// </summary>
        Vector3[][] _bodyPositions;
        Renderer _outerRenderer,_innerRenderer,_collarRenderer,_streakRenderer,_groundRenderer,_columnRenderer,_rayRenderer;
        ParticleSystem[] _systems;
        /// <summary>
        /// One buffer per particle system, sized by TU1MegaBombPlan.Capacities and refilled on
        /// every frame.
        /// </summary>
        ParticleSystem.Particle[][] _buffers;
        Mesh _columnMesh,_rayMesh,_domeMesh;
        Vector3[] _columnPositions,_rayPositions;
        Light[] _lights;
        AudioSource _nuke,_wallSound;
        /// <summary>
        /// A single block shared by every renderer; Appearance clears it before each use, so no
        /// property carries over from one renderer to the next.
        /// </summary>
        MaterialPropertyBlock _block;
        bool _playing,_wallPlayed;
        float _time;

        /// <summary>Seconds since the bundled clip started.</summary>
        public float Elapsed { get { return _time; } }
        /// <summary>Whether the exactly four rays are actually visible.</summary>
        public bool RaysVisible { get { return _rayRenderer != null && _rayRenderer.enabled; } }
        /// <summary>Emitted particles after random seeds, budgets and transparency culling.</summary>
        public int LiveParticleCount
        {
            get
            {
                int count = 0;
                if (_systems != null) foreach (var s in _systems) if (s != null) count += s.particleCount;
                return count;
            }
        }

        /// <summary>
        /// Returns null for a missing path, and every later use checks for null, so a prefab
        /// lacking a part still plays the parts that are present.
        /// </summary>
        Transform Child(string path) { return transform.Find(path); }
        static Renderer RendererOf(Transform t) { return t == null ? null : t.GetComponent<Renderer>(); }

        void Awake()
        {
            _outer=Child("Subtype5_A/BLAST_WALL_Outer"); _inner=Child("Subtype5_B/BLAST_WALL_Inner");
            _collar=Child("Subtype5_A/BLAST_COLLAR"); _streaks=Child("Subtype5_A/STREAKS");
            _ground=Child("Subtype5_A/Continuous_White_Wave"); _column=Child("Subtype2/Reconstructed_FlameColumn");
            _rays=Child("Four_Rotating_Rays");
            _caps=new Transform[3]; _capRenderers=new Renderer[_caps.Length];
            for(int i=0;i<_caps.Length;i++){_caps[i]=Child("Subtype2/Late_Expanding_Cap_"+i);_capRenderers[i]=RendererOf(_caps[i]);}
            _pressure=new Transform[4]; _pressureRenderers=new Renderer[_pressure.Length];
            for(int i=0;i<_pressure.Length;i++){_pressure[i]=Child("Subtype2/Anchored_Pulse_Disk_"+i);_pressureRenderers[i]=RendererOf(_pressure[i]);}
            _blue=new Transform[10]; _blueRenderers=new Renderer[_blue.Length];
            for(int i=0;i<_blue.Length;i++){_blue[i]=Child("Subtype5_A/Flat_Blue_Shockwave_"+i);_blueRenderers[i]=RendererOf(_blue[i]);}
            _bodyPulses=new Transform[8]; _bodyPulseRenderers=new Renderer[_bodyPulses.Length];
            for(int i=0;i<_bodyPulses.Length;i++){_bodyPulses[i]=Child("Subtype2/Blue_Body_Pulse_"+i);_bodyPulseRenderers[i]=RendererOf(_bodyPulses[i]);}

            _bodies=new Transform[2]; _bodyRenderers=new Renderer[2]; _bodyMeshes=new Mesh[2]; _bodyPositions=new Vector3[2][];
            string[] bodyNames={"Subtype2/Lower_Fireball","Subtype2/Upper_Fireball"};
            for(int i=0;i<2;i++)
            {
                _bodies[i]=Child(bodyNames[i]);
                _bodyRenderers[i]=RendererOf(_bodies[i]);
                if(_bodies[i]!=null)
                {
                    // The body mesh shares Column's grid layout, so the position buffer sized from
                    // its vertex count matches what WriteBody fills.
                    _bodyMeshes[i]=TU1MegaBombGeometry.Body(i==1);
                    _bodies[i].GetComponent<MeshFilter>().sharedMesh=_bodyMeshes[i];
                    _bodyPositions[i]=new Vector3[_bodyMeshes[i].vertexCount];
                }
            }

            if(_outer!=null)
            {
                // The outer wall gets the generated dome, while the inner wall keeps the mesh that
                // the prefab already has.
                _domeMesh=TU1MegaBombGeometry.Dome();
                _outer.GetComponent<MeshFilter>().sharedMesh=_domeMesh;
            }
            _outerRenderer=RendererOf(_outer); _innerRenderer=RendererOf(_inner); _collarRenderer=RendererOf(_collar);
            _streakRenderer=RendererOf(_streaks); _groundRenderer=RendererOf(_ground); _columnRenderer=RendererOf(_column); _rayRenderer=RendererOf(_rays);

            if(_column!=null)
            {
                _columnMesh=TU1MegaBombGeometry.Column();
                _column.GetComponent<MeshFilter>().sharedMesh=_columnMesh;
                _columnPositions=new Vector3[_columnMesh.vertexCount];
            }
            if(_rays!=null)
            {
                _rayMesh=TU1MegaBombGeometry.Rays();
                _rays.GetComponent<MeshFilter>().sharedMesh=_rayMesh;
                _rayPositions=new Vector3[_rayMesh.vertexCount];
            }

            // The order of these paths is the system index s that is used for
            // TU1MegaBombPlan.Capacities, SampleParticle and particleColor, so reordering them
            // mismatches budgets and looks.
            var paths=new[]{"Particles/Gold_White_Sparks","Particles/Pink_Rising_Sparks","Particles/WhiteHot_Fire","Particles/AfterSmoke",
                "Particles/Detached_Hot_Cloud","Particles/Wave_Spray","Particles/Ignition_Flare","Particles/Fireball_Halo"};
            _systems=new ParticleSystem[paths.Length]; _buffers=new ParticleSystem.Particle[paths.Length][];
            for(int i=0;i<paths.Length;i++)
            {
                var t=Child(paths[i]);
                _systems[i]=t!=null?t.GetComponent<ParticleSystem>():null;
                // The buffer is allocated even when the system is missing, which keeps the indices
                // aligned.
                _buffers[i]=new ParticleSystem.Particle[TU1MegaBombPlan.Capacities[i]];
            }
            // Inactive lights are included. In Animate, the first light found gets a larger
            // intensity factor than the others.
            _lights=GetComponentsInChildren<Light>(true);
            _block=new MaterialPropertyBlock();
            var nuke=Child("OriginalAudio_nuke.wav");
            var wall=Child("OriginalAudio_BLAST_WALL.wav");
            _nuke=nuke!=null?nuke.GetComponent<AudioSource>():null;
            _wallSound=wall!=null?wall.GetComponent<AudioSource>():null;
            // Hides every renderer and light so that nothing shows before Play.
            Stop();
        }

        /// <summary>
        /// The check on _playing skips the automatic start when Play was already called between
        /// Awake and Start.
        /// </summary>
        void Start() { if (playOnStart && !_playing) Play(); }

        public void Play()
        {
            // Stopping first clears leftover particles and sound, so calling Play during playback
            // restarts from zero.
            Stop();
            _playing=true; _time=0f; _wallPlayed=false;
            foreach(var s in _systems) if(s!=null) s.Play(false);
            if(_nuke!=null){_nuke.volume=effectsVolume;_nuke.Play();}
            // Drawing the zero-time frame here makes the effect visible right away instead of
            // waiting for the next Update.
            Animate(0f);
        }

        public void Stop()
        {
            _playing=false;
            // StopEmittingAndClear removes the existing particles as well as halting emission.
            if(_systems!=null) foreach(var s in _systems) if(s!=null) s.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            if(_nuke!=null)_nuke.Stop();
            if(_wallSound!=null)_wallSound.Stop();
            if(_lights!=null)foreach(var l in _lights)if(l!=null)l.enabled=false;
            var renderers=new Renderer[][]{_capRenderers,_pressureRenderers,_blueRenderers,_bodyRenderers,_bodyPulseRenderers};
            foreach(var group in renderers) if(group!=null) foreach(var r in group) if(r!=null) r.enabled=false;
            var geometry=new Renderer[]{_outerRenderer,_innerRenderer,_collarRenderer,_streakRenderer,_groundRenderer,_columnRenderer,_rayRenderer};
            foreach(var r in geometry) if(r!=null) r.enabled=false;
        }

        void Update()
        {
            if(!_playing) return;
            // Scaled delta time is used, so a time scale of 0 freezes the blast.
            _time+=Time.deltaTime;
            Animate(_time);
            if(!_wallPlayed && _time>=blastWallSoundDelay)
            {
                _wallPlayed=true;
                if(_wallSound!=null){_wallSound.volume=effectsVolume;_wallSound.Play();}
            }
            // At the end the renderers are hidden before any destroy, and _playing turns false so
            // Update does nothing more.
            if(_time>=TU1MegaBombPlan.Duration)
            {
                Stop();
                if(destroyWhenComplete) Destroy(gameObject);
            }
        }

        void Animate(float time)
        {
            var f=TU1MegaBombPlan.Sample(time,rayLifetime,rayRotationDegreesPerSecond);

            Scale(_outer,f.BlueRadius,f.BlueHeight,f.BlueRadius);
            // The inner wall follows the outer wall by fixed ratios: a BlueRadius of 10 gives
            // 10*.88/.918 ≈ 9.59, and the height factor .85/.413 is about 2.06.
            Scale(_inner,f.BlueRadius*.88f/.918f,f.BlueHeight*.85f/.413f,f.BlueRadius*.88f/.918f);
            Appearance(_outerRenderer,new Color(.035f,.12f,1f,f.BlueAlpha),new Vector2(0f,-time*.9f));
            Appearance(_innerRenderer,new Color(.06f,.07f,1f,f.BlueAlpha),new Vector2(time*.1f,-time*.7f));

            Scale(_ground,f.GroundRadius,f.GroundHeight,f.GroundRadius);
            Appearance(_groundRenderer,new Color(1.1f,1.1f,1.02f,f.GroundAlpha),new Vector2(-time*.18f,-time*.8f));
            Scale(_collar,f.GroundRadius*.98f,f.GroundHeight*1.5f,f.GroundRadius*.98f);
            Appearance(_collarRenderer,new Color(1f,.85f,.9f,f.GroundAlpha*.12f),new Vector2(0f,-time));

            // The streaks use the cap radius but only a tenth of its height, placed at the cap's
            // height CapY.
            Scale(_streaks,f.CapRadius,f.CapHeight*.1f,f.CapRadius);
            if(_streaks!=null)_streaks.localPosition=new Vector3(0f,f.CapY,0f);
            Appearance(_streakRenderer,new Color(1f,1f,.9f,f.CapAlpha*.015f),new Vector2(0f,-time));

            for(int i=0;i<3;i++)
            {
                // The three caps nest at .9, .955 and 1.01 times CapRadius, rise 0, .1 and .2
                // above CapY, and take .26, .21 and .16 of CapAlpha.
                float r=f.CapRadius*(.9f+i*.055f);
                Scale(_caps[i],r,f.CapHeight,r);
                if(_caps[i]!=null)_caps[i].localPosition=new Vector3(0f,f.CapY+i*.1f,0f);
                Appearance(_capRenderers[i],new Color(1.05f,1.05f,.98f,f.CapAlpha*(.26f-i*.05f)),new Vector2(0f,-time*.7f));
            }

            for(int i=0;i<_pressure.Length;i++)
            {
                var ring=TU1MegaBombPlan.PressureDisk(i,time);
                Scale(_pressure[i],ring.Radius,ring.Height,ring.Radius);
                if(_pressure[i]!=null)_pressure[i].localPosition=new Vector3(0f,ring.Y,0f);
                // The colour shifts per disk: disk 0 gets (1, .85, .55) and disk 3 gets (1, .97,
                // .91), with alpha from the plan.
                Appearance(_pressureRenderers[i],new Color(1f,.85f+i*.04f,.55f+i*.12f,ring.Alpha),new Vector2(-time*.24f,0f));
            }

            for(int i=0;i<_blue.Length;i++)
            {
                var ring=TU1MegaBombPlan.BlueWave(i,time);
                Scale(_blue[i],ring.Radius,ring.Height,ring.Radius);
                if(_blue[i]!=null)_blue[i].localPosition=new Vector3(0f,ring.Y,0f);
                Appearance(_blueRenderers[i],new Color(.1f,.24f,1f,ring.Alpha),new Vector2(time*.17f,0f));
            }
            for(int i=0;i<_bodyPulses.Length;i++)
            {
                var ring=TU1MegaBombPlan.BodyPulse(i,time);
                // Only these pulses are scaled by blueDiskRadius and blueDiskOpacity.
                float radius=ring.Radius*blueDiskRadius;
                Scale(_bodyPulses[i],radius,ring.Height,radius);
                if(_bodyPulses[i]!=null)_bodyPulses[i].localPosition=new Vector3(0f,ring.Y,0f);
                Appearance(_bodyPulseRenderers[i],TU1MegaBombPlan.BodyPulseTint(ring.Alpha*blueDiskOpacity),Vector2.zero);
            }

            for(int i=0;i<2;i++)
            {
                if(_bodyMeshes[i]==null)continue;
                // The vertices are rewritten each frame, and normals and bounds are recomputed;
                // with stale bounds the mesh could be culled while on screen.
                TU1MegaBombGeometry.WriteBody(f,_bodyPositions[i],i==1);
                _bodyMeshes[i].vertices=_bodyPositions[i];
                _bodyMeshes[i].RecalculateNormals();
                _bodyMeshes[i].RecalculateBounds();
                // The early body is Figure 9's white-hot body; old red/red-orange
                // colour appears only after the piece has passed its hot-to-cool
                // turning point, shortly before its collapse.
                float redToCool=TU1MegaBombPlan.Smooth(17f,22f,time);
                // The lower body's green and blue drop by .75 and .78 of redToCool, so a redToCool
                // of 1 gives (1, .25, .16). The upper body keeps a fixed near-white colour and
                // changes only in alpha.
                Color color=i==0?new Color(1f,1f-redToCool*.75f,.94f-redToCool*.78f,f.LowerAlpha):new Color(1f,1f,.95f,f.UpperAlpha);
                Appearance(_bodyRenderers[i],color,new Vector2(0f,-time*.46f));
            }
            if(_columnMesh!=null)
            {
                TU1MegaBombGeometry.WriteColumn(f,_columnPositions);
                _columnMesh.vertices=_columnPositions;
                _columnMesh.RecalculateNormals();
                _columnMesh.RecalculateBounds();
            }
            float hotToCool=TU1MegaBombPlan.Smooth(17f,20f,time);
            float collapse=TU1MegaBombPlan.Smooth(22f,25f,time);
            // When both factors are 1, green is .7*.15 = .105 and blue is .22*.4 = .088, so the
            // column ends dark red. Its alpha follows CoreAlpha.
            Appearance(_columnRenderer,new Color(1f,Mathf.Lerp(1f,.7f,hotToCool)*(1f-collapse*.85f),Mathf.Lerp(.94f,.22f,hotToCool)*(1f-collapse*.6f),f.CoreAlpha),new Vector2(0f,-time*.38f));

            if(_rayMesh!=null)
            {
                TU1MegaBombGeometry.WriteRays(f,_rayPositions);
                _rayMesh.vertices=_rayPositions;
                // Only the bounds are recomputed for the ray mesh; its normals are left as they
                // are.
                _rayMesh.RecalculateBounds();
            }
            // A ray alpha at or below .0001, after rayOpacity, disables the ray renderer, which is
            // what RaysVisible reports.
            Appearance(_rayRenderer,TU1MegaBombPlan.RayTint(f.RayAlpha*rayOpacity),Vector2.zero);

            for(int s=0;s<_systems.Length;s++)
            {
                var system=_systems[s];
                if(system==null)continue;
                int capacity=TU1MegaBombPlan.Capacities[s];
                // The budget is rounded and clamped to 1..capacity, so a density of 0.1 on a
                // capacity of 4 still yields 1 particle.
                int budget=Mathf.Clamp(Mathf.RoundToInt(capacity*particleDensity),1,capacity);
                int count=0;
                for(int i=0;i<budget;i++)
                {
                    var p=TU1MegaBombPlan.SampleParticle(s,i,time,particleSeed,f);
                    // Near-transparent samples are skipped without leaving gaps, so count can end
                    // below the budget and only the first count entries are valid.
                    if(p.Color.a<.002f)continue;
                    // Every particle is rebuilt from the plan on each frame, with zero velocity
                    // and a 60-second lifetime, so the system neither moves it nor expires it
                    // between writes.
                    _buffers[s][count++]=new ParticleSystem.Particle
                    {
                        position=p.Position,
                        velocity=Vector3.zero,
                        startColor=particleColor==null?p.Color:particleColor(s,p),
                        startSize3D=new Vector3(p.Width,p.Height,p.Width),
                        rotation=p.Rotation,
                        startLifetime=60f,
                        remainingLifetime=60f,
                        randomSeed=(uint)(i+1)
                    };
                }
                // Only the first count entries are handed over, and they replace the particles the
                // system held before.
                system.SetParticles(_buffers[s],count);
            }
            for(int i=0;i<_lights.Length;i++)
            {
                var l=_lights[i];
                if(l==null)continue;
                // Lights are on while the core or the lower body is more than faintly visible.
                l.enabled=f.CoreAlpha>.01f||f.LowerAlpha>.01f;
                l.range=128f;
                // The base intensity is Fade times 3.5 for the first light and 2 for the others,
                // plus 8 times Flash. It is then modulated by noise keyed to (int)(time*8), so the
                // flicker steps eight times per second.
                l.intensity=(f.Fade*(i==0?3.5f:2f)+f.Flash*8f)*(0.8f+0.2f*TU1MegaBombPlan.Noise((int)(time*8f),19));
            }
            if(_nuke!=null)_nuke.volume=effectsVolume;
            if(_wallSound!=null)_wallSound.volume=effectsVolume;
        }

        /// <summary>
        /// Every tinted part goes through this method: an alpha at or below .0001 disables the
        /// renderer, and the tint and UV scroll reach the material through the shared property
        /// block.
        /// </summary>
        void Appearance(Renderer r, Color tint, Vector2 scroll)
        {
            if(r==null)return;
            r.enabled=tint.a>.0001f;
            _block.Clear();
            _block.SetColor("_TintColor",tint);
            _block.SetVector("_UvScroll",new Vector4(scroll.x,scroll.y,0f,0f));
            r.SetPropertyBlock(_block);
        }

        static void Scale(Transform t, float x, float y, float z)
        {
            if(t!=null)t.localScale=new Vector3(x,y,z);
        }

        /// <summary>
        /// Disabling stops playback, and because Start does not run again, re-enabling shows
        /// nothing until Play is called.
        /// </summary>
        void OnDisable() { Stop(); }
        /// <summary>
        /// The meshes built in Awake are created at runtime, so they are destroyed here along with
        /// the component.
        /// </summary>
        void OnDestroy()
        {
            if(_domeMesh!=null)Destroy(_domeMesh);
            if(_columnMesh!=null)Destroy(_columnMesh);
            if(_rayMesh!=null)Destroy(_rayMesh);
            if(_bodyMeshes!=null)foreach(var m in _bodyMeshes)if(m!=null)Destroy(m);
        }
    }
}
