/*
 * Plays a scripted explosion driven only by a time value. Awake finds child objects at fixed
 * paths, puts generated dynamic meshes into their mesh filters, and caches the renderers, particle
 * systems, lights and audio sources, then hides everything. Play resets the clock and starts the
 * first clip. Update advances the clock and calls Animate once per frame. Animate samples one plan
 * frame and writes scales, positions, per-renderer tint and scroll, mesh vertices, particle arrays
 * and light intensities. Play and the wall-sound flag hold the only run state besides the clock,
 * and Update stops the run at a fixed end time.
 */
using System;
using UnityEngine;

namespace NormeRix.Behemoth.MegaBombV13
{
    [DisallowMultipleComponent]
    public sealed class TU1MegaBombEffect : MonoBehaviour
    {
        [Header("Playback")]
        public bool playOnStart = true;
        /// <summary>
        /// When set, the GameObject is destroyed right after Update's automatic stop at the end of
        /// the timeline.
        /// </summary>
        public bool destroyWhenComplete;
        /// <summary>
        /// Fraction of each emitter's plan capacity sampled per frame. For example, a capacity of
        /// 500 at .1 gives 50 particles, and the count is never below 1.
        /// </summary>
        [Range(.1f, 1f)] public float particleDensity = 1f;
        /// <summary>
        /// Passed to every particle sample, so changing it changes the particle layout.
        /// </summary>
        public int particleSeed = 9137;

        [Header("Exactly four early translucent rays")]
        [Range(1f, 10f)] public float rayLifetime = 5.2f;
        [Range(-90f, 90f)] public float rayRotationDegreesPerSecond = 34f;
        [Range(0f, 1f)] public float rayOpacity = 1f;

        [Header("Faint blue pulses around both body sections")]
        [Range(0f, 2f)] public float blueDiskOpacity = 1f;
        [Range(.2f, 3f)] public float blueDiskRadius = 1f;

        [Header("Audio")]
        [Range(0f, 1f)] public float effectsVolume = 1f;
        /// <summary>
        /// Seconds after Play at which the second clip fires once.
        /// </summary>
        public float blastWallSoundDelay = 2.7f;

        private Transform _outer, _inner, _collar, _streaks, _ground, _column, _rays;
        private Transform[] _caps, _pressure, _blue;
        private Renderer[] _capRenderers, _pressureRenderers, _blueRenderers;
        private Transform[] _bodyPulses;
        private Renderer[] _bodyPulseRenderers;
        private Transform[] _bodies;
        private Renderer[] _bodyRenderers;
        private Mesh[] _bodyMeshes;
        /// <summary>
        /// Per-body scratch vertex arrays, sized once in Awake and rewritten every frame before
        /// they are assigned to the matching mesh.
        /// </summary>
        private Vector3[][] _bodyPositions;
        private Renderer _outerRenderer, _innerRenderer, _collarRenderer, _streakRenderer, _groundRenderer, _columnRenderer, _rayRenderer;
        private ParticleSystem[] _systems;
        /// <summary>
        /// One reusable particle array per emitter, sized to the plan capacity so Animate never
        /// allocates per frame.
        /// </summary>
        private ParticleSystem.Particle[][] _buffers;
        private Mesh _columnMesh, _rayMesh, _domeMesh;
        private Vector3[] _columnPositions, _rayPositions;
        private Light[] _lights;
        private AudioSource _nuke, _wallSound;
        /// <summary>
        /// A single block shared by all renderers, cleared and refilled for each one, so tints
        /// differ per renderer without creating material instances.
        /// </summary>
        private MaterialPropertyBlock _block;
        /// <summary>
        /// _wallPlayed keeps the delayed clip one-shot per run, and Play resets it.
        /// </summary>
        private bool _playing, _wallPlayed;
        private float _time;

        public float Elapsed { get { return _time; } }
        /// <summary>
        /// Tracks Appearance, which turns the ray renderer off whenever its tint alpha is about
        /// zero.
        /// </summary>
        public bool RaysVisible { get { return _rayRenderer != null && _rayRenderer.enabled; } }

        /// <summary>
        /// Sums what the cached systems actually hold, which is what SetParticles last wrote, not
        /// the configured capacities.
        /// </summary>
        public int LiveParticleCount
        {
            get
            {
                int total = 0;
                if (_systems != null)
                    foreach (ParticleSystem system in _systems)
                        if (system != null) total += system.particleCount;
                return total;
            }
        }

        /// <summary>
        /// Paths are relative to this transform, and a missing child comes back null. Scale,
        /// Appearance and the position writes in Animate skip null entries.
        /// </summary>
        private Transform Child(string path) { return transform.Find(path); }
        private static Renderer RendererOf(Transform t) { return t != null ? t.GetComponent<Renderer>() : null; }

        private void Awake()
        {
            _outer = Child("Subtype5_A/BLAST_WALL_Outer");
            _inner = Child("Subtype5_B/BLAST_WALL_Inner");
            _collar = Child("Subtype5_A/BLAST_COLLAR");
            _streaks = Child("Subtype5_A/STREAKS");
            _ground = Child("Subtype5_A/Continuous_White_Wave");
            _column = Child("Subtype2/Reconstructed_FlameColumn");
            _rays = Child("Four_Rotating_Rays");
            _caps = new Transform[3]; _capRenderers = new Renderer[3];
            for (int i = 0; i < 3; i++) { _caps[i] = Child("Subtype2/Late_Expanding_Cap_" + i); _capRenderers[i] = RendererOf(_caps[i]); }
            _pressure = new Transform[4]; _pressureRenderers = new Renderer[_pressure.Length];
            for (int i = 0; i < _pressure.Length; i++) { _pressure[i] = Child("Subtype2/Anchored_Pulse_Disk_" + i); _pressureRenderers[i] = RendererOf(_pressure[i]); }
            _blue = new Transform[10]; _blueRenderers = new Renderer[_blue.Length];
            for (int i = 0; i < _blue.Length; i++) { _blue[i] = Child("Subtype5_A/Flat_Blue_Shockwave_" + i); _blueRenderers[i] = RendererOf(_blue[i]); }
            _bodyPulses = new Transform[8]; _bodyPulseRenderers = new Renderer[_bodyPulses.Length];
            for (int i = 0; i < _bodyPulses.Length; i++) { _bodyPulses[i] = Child("Subtype2/Blue_Body_Pulse_" + i); _bodyPulseRenderers[i] = RendererOf(_bodyPulses[i]); }
            _bodies = new Transform[2]; _bodyRenderers = new Renderer[2]; _bodyMeshes = new Mesh[2]; _bodyPositions = new Vector3[2][];
            for (int i = 0; i < 2; i++)
            {
                _bodies[i] = Child("Subtype2/" + (i == 0 ? "Lower_Fireball" : "Upper_Fireball"));
                _bodyRenderers[i] = RendererOf(_bodies[i]);
                // A body mesh is built only when its child exists, and Animate skips bodies whose
                // mesh is null.
                if (_bodies[i] != null)
                {
                    _bodyMeshes[i] = TU1MegaBombGeometry.Body(i == 1);
                    // The generated mesh is owned by this component and destroyed in OnDestroy.
                    _bodies[i].GetComponent<MeshFilter>().sharedMesh = _bodyMeshes[i];
                    _bodyPositions[i] = new Vector3[_bodyMeshes[i].vertexCount];
                }
            }
            // The dome keeps its shape after this point, and Animate only rescales the outer wall
            // that carries it.
            if (_outer != null) { _domeMesh = TU1MegaBombGeometry.Dome(); _outer.GetComponent<MeshFilter>().sharedMesh = _domeMesh; }
            _outerRenderer = RendererOf(_outer); _innerRenderer = RendererOf(_inner);
            _collarRenderer = RendererOf(_collar); _streakRenderer = RendererOf(_streaks);
            _groundRenderer = RendererOf(_ground); _columnRenderer = RendererOf(_column); _rayRenderer = RendererOf(_rays);
            if (_column != null)
            {
                _columnMesh = TU1MegaBombGeometry.Column();
                _column.GetComponent<MeshFilter>().sharedMesh = _columnMesh;
                _columnPositions = new Vector3[_columnMesh.vertexCount];
            }
            if (_rays != null)
            {
                _rayMesh = TU1MegaBombGeometry.Rays();
                _rays.GetComponent<MeshFilter>().sharedMesh = _rayMesh;
                _rayPositions = new Vector3[_rayMesh.vertexCount];
            }
            _systems = new ParticleSystem[8];
            _buffers = new ParticleSystem.Particle[_systems.Length][];
            string[] emitters = new string[] {
                "Particles/Gold_White_Sparks","Particles/Pink_Rising_Sparks","Particles/WhiteHot_Fire","Particles/AfterSmoke",
                "Particles/Detached_Hot_Cloud","Particles/Wave_Spray","Particles/Ignition_Flare","Particles/Fireball_Halo"
            };
            // Emitter order must match the plan's Capacities indices, because buffer i is sized
            // from Capacities[i] and sampled with index i. Buffers are allocated even when a
            // system is missing.
            for (int i = 0; i < _systems.Length; i++)
            {
                Transform t = Child(emitters[i]);
                _systems[i] = t != null ? t.GetComponent<ParticleSystem>() : null;
                _buffers[i] = new ParticleSystem.Particle[TU1MegaBombPlan.Capacities[i]];
            }
            // Passing true includes lights on inactive children.
            _lights = GetComponentsInChildren<Light>(true);
            _block = new MaterialPropertyBlock();
            Transform nuke = Child("OriginalAudio_nuke.wav"); Transform wall = Child("OriginalAudio_BLAST_WALL.wav");
            _nuke = nuke != null ? nuke.GetComponent<AudioSource>() : null;
            _wallSound = wall != null ? wall.GetComponent<AudioSource>() : null;
            // Everything starts hidden and silent until Play.
            Stop();
        }

        /// <summary>
        /// Skips when already playing, so an earlier Play call is not restarted.
        /// </summary>
        private void Start() { if (playOnStart && !_playing) Play(); }

        public void Play()
        {
            // Stop clears particles and sounds from any previous run before the clock resets.
            // Animate(0) poses the first frame at once instead of waiting for the next Update.
            Stop(); _playing = true; _time = 0f; _wallPlayed = false;
            foreach (ParticleSystem system in _systems) if (system != null) system.Play(false);
            if (_nuke != null) { _nuke.volume = effectsVolume; _nuke.Play(); }
            Animate(0f);
        }

        public void Stop()
        {
            _playing = false;
            // The null checks let Stop run before the caches exist.
            if (_systems != null) foreach (ParticleSystem system in _systems) if (system != null) system.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            if (_nuke != null) _nuke.Stop();
            if (_wallSound != null) _wallSound.Stop();
            if (_lights != null) foreach (Light light in _lights) if (light != null) light.enabled = false;
            // Renderers disabled here come back only through Appearance, once a tint alpha exceeds
            // its threshold.
            foreach (Renderer[] set in new Renderer[][] { _capRenderers, _pressureRenderers, _blueRenderers, _bodyRenderers, _bodyPulseRenderers })
                if (set != null) foreach (Renderer r in set) if (r != null) r.enabled = false;
            foreach (Renderer r in new Renderer[] { _outerRenderer, _innerRenderer, _collarRenderer, _streakRenderer, _groundRenderer, _columnRenderer, _rayRenderer })
                if (r != null) r.enabled = false;
        }

        private void Update()
        {
            if (!_playing) return;
            // Time accumulates scaled delta time, so Time.timeScale slows or pauses the effect.
            _time += Time.deltaTime; Animate(_time);
            // With the default delay of 2.7, this fires on the first frame where the accumulated
            // time reaches 2.7, and never again until Play.
            if (!_wallPlayed && _time >= blastWallSoundDelay) { _wallPlayed = true; if (_wallSound != null) { _wallSound.volume = effectsVolume; _wallSound.Play(); } }
            // Fixed end of the timeline: everything is stopped and the object is optionally
            // destroyed.
            if (_time >= 27.757235f)
            {
                Stop();
                if (destroyWhenComplete) Destroy(gameObject);
            }
        }

        private void Animate(float time)
        {
            // One frame is sampled per call, and every layer below reads from it.
            TU1MegaBombPlan.Frame frame = TU1MegaBombPlan.Sample(time, rayLifetime, rayRotationDegreesPerSecond);
            Scale(_outer, frame.BlueRadius, frame.BlueHeight, frame.BlueRadius);
            // The inner wall follows the outer one by constant ratios. For example, an outer
            // radius of 10 gives 10*.88/.918 ≈ 9.59, and height is multiplied by about 2.06.
            Scale(_inner, frame.BlueRadius * .88f / .918f, frame.BlueHeight * .85f / .413f, frame.BlueRadius * .88f / .918f);
            Appearance(_outerRenderer, new Color(.035f, .12f, 1f, frame.BlueAlpha), new Vector2(0f, -time * .9f));
            Appearance(_innerRenderer, new Color(.06f, .07f, 1f, frame.BlueAlpha), new Vector2(time * .1f, -time * .7f));
            Scale(_ground, frame.GroundRadius, frame.GroundHeight, frame.GroundRadius);
            Appearance(_groundRenderer, new Color(1.1f,1.1f,1.02f, frame.GroundAlpha), new Vector2(-time * .18f, -time * .8f));
            Scale(_collar, frame.GroundRadius * .98f, frame.GroundHeight * 1.5f, frame.GroundRadius * .98f);
            Appearance(_collarRenderer, new Color(1f, .85f, .9f, frame.GroundAlpha * .12f), new Vector2(0f, -time));
            Scale(_streaks, frame.CapRadius, frame.CapHeight * .1f, frame.CapRadius);
            if (_streaks != null) _streaks.localPosition = new Vector3(0f, frame.CapY, 0f);
            Appearance(_streakRenderer, new Color(1f,1f,.9f, frame.CapAlpha * .015f), new Vector2(0f, -time));
            for (int i = 0; i < 3; i++)
            {
                // The three cap layers get radius factors .9, .955 and 1.01 and alpha factors .26,
                // .21 and .16, and each is raised .1 above the previous one.
                float r = frame.CapRadius * (.9f + i * .055f);
                Scale(_caps[i], r, frame.CapHeight, r);
                if (_caps[i] != null) _caps[i].localPosition = new Vector3(0f, frame.CapY + i * .1f, 0f);
                Appearance(_capRenderers[i], new Color(1.05f,1.05f,.98f, frame.CapAlpha * (.26f - i * .05f)), new Vector2(0f, -time * .7f));
            }
            for (int i = 0; i < _pressure.Length; i++)
            {
                TU1MegaBombPlan.Ring ring = TU1MegaBombPlan.PressureDisk(i, time);
                Scale(_pressure[i], ring.Radius, ring.Height, ring.Radius);
                if (_pressure[i] != null) _pressure[i].localPosition = new Vector3(0f, ring.Y, 0f);
                // Tint warms by index. Green is .85+.04i and blue is .55+.12i, so disk 3 gets (1,
                // .97, .91).
                Appearance(_pressureRenderers[i], new Color(1f, .85f + i*.04f, .55f + i*.12f, ring.Alpha), new Vector2(-time * .24f, 0f));
            }
            for (int i = 0; i < _blue.Length; i++)
            {
                TU1MegaBombPlan.Ring ring = TU1MegaBombPlan.BlueWave(i, time);
                Scale(_blue[i], ring.Radius, ring.Height, ring.Radius);
                if (_blue[i] != null) _blue[i].localPosition = new Vector3(0f, ring.Y, 0f);
                Appearance(_blueRenderers[i], new Color(.1f,.24f,1f, ring.Alpha), new Vector2(time * .17f, 0f));
            }
            for (int i = 0; i < _bodyPulses.Length; i++)
            {
                TU1MegaBombPlan.Ring ring = TU1MegaBombPlan.BodyPulse(i, time);
                // blueDiskRadius widens only the horizontal axes, and blueDiskOpacity scales alpha
                // before the tint is built.
                Scale(_bodyPulses[i], ring.Radius * blueDiskRadius, ring.Height, ring.Radius * blueDiskRadius);
                if (_bodyPulses[i] != null) _bodyPulses[i].localPosition = new Vector3(0f, ring.Y, 0f);
                Appearance(_bodyPulseRenderers[i], TU1MegaBombPlan.BodyPulseTint(ring.Alpha * blueDiskOpacity), Vector2.zero);
            }
            for (int i = 0; i < 2; i++) if (_bodyMeshes[i] != null)
            {
                TU1MegaBombGeometry.WriteBody(frame, _bodyPositions[i], i == 1);
                // Vertices are reassigned first, then normals and bounds are recalculated so
                // lighting and culling follow the deformed shape.
                _bodyMeshes[i].vertices = _bodyPositions[i]; _bodyMeshes[i].RecalculateNormals(); _bodyMeshes[i].RecalculateBounds();
                // Weight from Smooth over 17 to 22 seconds. At weight 1 the lower body's green
                // drops to .25 and blue to .16, while the upper body stays untinted.
                float blue = TU1MegaBombPlan.Smooth(17f, 22f, time);
                Color tint = i == 0 ? new Color(1f, 1f - blue * .75f, .94f - blue * .78f, frame.LowerAlpha) : new Color(1f,1f,.95f, frame.UpperAlpha);
                Appearance(_bodyRenderers[i], tint, new Vector2(0f, -time * .46f));
            }
            if (_columnMesh != null)
            {
                TU1MegaBombGeometry.WriteColumn(frame, _columnPositions); _columnMesh.vertices = _columnPositions;
                _columnMesh.RecalculateNormals(); _columnMesh.RecalculateBounds();
            }
            float decay = TU1MegaBombPlan.Smooth(17f, 20f, time), collapse = TU1MegaBombPlan.Smooth(22f, 25f, time);
            // Decay over 17 to 20 seconds lerps green toward .7 and blue toward .22. Collapse over
            // 22 to 25 seconds then scales them by up to .15 and .4, so at full weight green is
            // about .105 and blue about .088.
            Appearance(_columnRenderer, new Color(1f, Mathf.Lerp(1f, .7f, decay) * (1f - collapse * .85f), Mathf.Lerp(.94f, .22f, decay) * (1f - collapse * .6f), frame.CoreAlpha), new Vector2(0f, -time * .38f));
            if (_rayMesh != null)
            {
                TU1MegaBombGeometry.WriteRays(frame, _rayPositions);
                _rayMesh.vertices = _rayPositions;
                _rayMesh.RecalculateBounds();
            }
            Appearance(_rayRenderer, TU1MegaBombPlan.RayTint(frame.RayAlpha * rayOpacity), Vector2.zero);
            for (int i = 0; i < _systems.Length; i++)
            {
                ParticleSystem system = _systems[i]; if (system == null) continue;
                // Target particle count is capacity times density, rounded and clamped to 1
                // through capacity.
                int count = 0; int target = Mathf.Clamp(Mathf.RoundToInt(TU1MegaBombPlan.Capacities[i] * particleDensity), 1, TU1MegaBombPlan.Capacities[i]);
                for (int j = 0; j < target; j++)
                {
                    TU1MegaBombPlan.Particle p = TU1MegaBombPlan.SampleParticle(i, j, time, particleSeed);
                    // Near-invisible samples are dropped, so count can end below target, and
                    // SetParticles writes only the first count entries.
                    if (p.Color.a < .002f) continue;
                    // Each particle gets a long remaining lifetime and zero velocity, so the
                    // system neither expires nor moves it before the next frame overwrites it.
                    _buffers[i][count++] = new ParticleSystem.Particle { position=p.Position, velocity=Vector3.zero, startColor=p.Color, startSize3D=new Vector3(p.Width,p.Height,p.Width), rotation=p.Rotation, startLifetime=60f, remainingLifetime=60f, randomSeed=(uint)(j+1) };
                }
                system.SetParticles(_buffers[i], count);
            }
            for (int i = 0; i < _lights.Length; i++)
            {
                Light light = _lights[i]; if (light == null) continue;
                // Lights stay on while either the column core or the lower body is visible above
                // .01 alpha.
                light.enabled = frame.CoreAlpha > .01f || frame.LowerAlpha > .01f;
                // The first light takes 3.5 times the fade and the others 2 times, and the flash
                // adds 8 times its value. The noise term uses an index that steps eight times per
                // second, so flicker changes at that rate.
                light.range = 128f; light.intensity = (frame.Fade * (i==0 ? 3.5f : 2f) + frame.Flash * 8f) * (.8f + .2f * TU1MegaBombPlan.Noise((int)(time*8f), 19));
            }
            // Volume is re-applied every frame so inspector changes take effect mid-run.
            if (_nuke != null) _nuke.volume = effectsVolume;
            if (_wallSound != null) _wallSound.volume = effectsVolume;
        }

        private void Appearance(Renderer r, Color tint, Vector2 scroll)
        {
            if (r == null) return;
            // Alpha at or below .0001 disables the renderer, so fully faded layers are not drawn.
            r.enabled = tint.a > .0001f;
            // Clearing first keeps properties from the previous renderer out of this one.
            _block.Clear(); _block.SetColor("_TintColor", tint); _block.SetVector("_UvScroll", new Vector4(scroll.x, scroll.y, 0f, 0f));
            r.SetPropertyBlock(_block);
        }

        private static void Scale(Transform t, float x, float y, float z) { if (t != null) t.localScale = new Vector3(x, y, z); }

        /// <summary>
        /// Disabling halts and hides the effect, and re-enabling does not resume it without a Play
        /// call.
        /// </summary>
        private void OnDisable() { Stop(); }
        private void OnDestroy()
        {
            // Only meshes generated in Awake are destroyed here.
            if (_domeMesh != null) Destroy(_domeMesh); if (_columnMesh != null) Destroy(_columnMesh);
            if (_rayMesh != null) Destroy(_rayMesh);
            if (_bodyMeshes != null) foreach (Mesh m in _bodyMeshes) if (m != null) Destroy(m);
        }
    }
}
