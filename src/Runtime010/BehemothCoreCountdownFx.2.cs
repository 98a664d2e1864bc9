namespace NormeRix.Behemoth.Runtime010
{
    using RoR2;
    using System;
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.Networking;
    using UnityEngine.Rendering;
    public sealed class BehemothCoreCountdownFx : MonoBehaviour
    {
        /// <summary>
        /// Holds the message passed to Begin; from 50 s on, Update writes the current Age into it
        /// before each PlayVoice call.
        /// </summary>
        BehemothCoreMessage snapshot;
        internal float Age { get; private set; }
        float height;
        Transform wreck;
        BehemothVisualRig wreckRig;
        BehemothHubFx wreckHub;
        Material smokeMaterial;
        ParticleSystem smoke;
        ParticleSystem sparks;
        BehemothAudioVoice alarm;
        LineRenderer[] arcs;
        Light coreLight;
        internal void Begin(BehemothCoreMessage message)
        {
            snapshot = message;
            Age = message.Age;
            // Every size in the effect scales from this; at Scale 1 the height is about 34.43, so
            // the effect sits about 22.4 above the message position and the light range is about
            // 172.
            height = message.Scale * 34.428566f;
            transform.position = message.Position + Vector3.up * height * .65f;
            // The alarm starts only when the countdown is joined before the 50 s mark.
            if (Age < 50f) alarm = BehemothAudio.Play("CoreAlarm", transform.position, true, transform);
            // The engine effects are isolated so that a failure is logged and the rest of the
            // countdown still builds.
            try
            {
                GameObject engineObject = new GameObject("Rear engine core meltdown");
                engineObject.transform.SetParent(transform, false);
                engineObject.AddComponent<BehemothCoreEngineFx>().Begin(message, this);
            }
            catch (Exception exception)
            {
                BehemothPlugin.Log.LogError("Rear engine core effects failed; countdown continues: " + exception);
            }
            BehemothFx.Prepare();
            BehemothFxSprites.Ensure();
            // This component owns the material and destroys it in OnDestroy.
            smokeMaterial = BehemothFxMaterials.Create("Unstable core smoke", BehemothFxSprites.Cloud.mainTexture, 3040);
            smoke = BehemothCoreParticles.Smoke(transform, smokeMaterial, height * .4f);
            ParticleSystem.MainModule smokeMain = smoke.main;
            smokeMain.startColor = new Color(.7f, .01f, .035f, .65f);
            smokeMain.startLifetime = new ParticleSystem.MinMaxCurve(6f, 9f);
            ParticleSystem.EmissionModule smokeEmission = smoke.emission;
            smokeEmission.rateOverTime = 60f;
            // Sparks reuse the smoke factory with the core sprite; zero emission means particles
            // come only from the explicit Burst calls in Update.
            sparks = BehemothCoreParticles.Smoke(transform, BehemothFxSprites.Core, .3f);
            var sparksEmission = sparks.emission;
            sparksEmission.rateOverTime = 0f;
            var sparksMain = sparks.main;
            sparksMain.maxParticles = 384;
            var sparksSize = sparks.sizeOverLifetime;
            sparksSize.size = new ParticleSystem.MinMaxCurve(
                1f,
                AnimationCurve.Linear(0f, 1f, 1f, 0f));
            // Update fills exactly 13 points per arc, so positionCount must stay at 13.
            arcs = new LineRenderer[9];
            for (int index = 0; index < arcs.Length; index++)
            {
                arcs[index] = BehemothFx.Line(transform, .15f, new Color(3f, .015f, .04f, .85f), new Color(2f, .01f, .03f));
                arcs[index].positionCount = 13;
            }
            coreLight = gameObject.AddComponent<Light>();
            coreLight.type = LightType.Point;
            coreLight.shadows = LightShadows.None;
            coreLight.color = new Color(1f, .05f, .15f);
            coreLight.range = height * 5f;
            // Called here so the wreck exists before the first frame, not only from Update.
            EnsureWreck();
        }
        /// <summary>
        /// Ages only move forward: with Age 20, a late Synchronize(18) leaves 20. Crossing 50 s
        /// here also stops the alarm.
        /// </summary>
        internal void Synchronize(float age)
        {
            Age = Mathf.Max(Age, age);
            if (Age >= 50f && alarm)
            {
                alarm.Release();
                alarm = null;
            }
        }
        /// <summary>
        /// When the owner body exists and is dead, its own rig is put into shutdown and any wreck
        /// is removed. In every other case, whether the body is missing or alive, a wreck is
        /// created once and then updated with the current Age on each call.
        /// </summary>
        void EnsureWreck()
        {
            CharacterBody body = BehemothCoreFx.Body(snapshot.Owner);
            if (body && body.healthComponent && !body.healthComponent.alive)
            {
                BehemothBodyDriver liveDriver = body.GetComponent<BehemothBodyDriver>();
                if (liveDriver && liveDriver.Rig)
                    liveDriver.Rig.SetShutdown(snapshot.TurretYaw, snapshot.HubSpeed, Age, 8f);
            }
            if (body && body.healthComponent && !body.healthComponent.alive)
            {
                if (wreck)
                {
                    // Deactivating first hides the wreck at once, because Destroy takes effect
                    // only at the end of the frame.
                    wreck.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(wreck.gameObject);
                    wreck = null;
                }
                return;
            }
            if (wreck)
            {
                if (wreckRig) wreckRig.SetShutdown(snapshot.TurretYaw, snapshot.HubSpeed, Age, 8f);
                if (wreckHub) wreckHub.WreckAge(Age);
                return;
            }
            GameObject wreckObject = UnityEngine.Object.Instantiate(BehemothAssets.Model);
            wreckObject.name = "Behemoth abandoned meltdown wreck";
            wreck = wreckObject.transform;
            wreck.SetParent(transform, true);
            Quaternion hullRotation = Quaternion.Euler(snapshot.HullAngles);
            // Uprightness is the world-up component of the hull's up axis, floored at 0.55 so a
            // tipped hull cannot blow up 1/uprightness.
            float uprightness = Mathf.Max(.55f, (hullRotation * Vector3.up).y);
            float radius = 85.89091f * snapshot.Scale * .2f;
            float cappedRadius = Mathf.Min(radius, height * .25f);
            // At Scale 1 the radius is about 17.18, capped to height/4 (about 8.61); at
            // uprightness 0.55 the lift is about 8.61 × 0.818 ≈ 7.04, and an upright hull gets 0.
            float tipLift = cappedRadius * ((1f / uprightness) - 1f);
            wreck.SetPositionAndRotation(
                snapshot.Position - Vector3.up * (height * .5f + tipLift),
                hullRotation);
            wreck.localScale = Vector3.one * snapshot.Scale;
            // Missing bones are skipped, so the wreck still appears with its default pose.
            Transform turret = BehemothVisualRig.Find(wreck, "TurretYaw");
            if (turret) turret.localRotation = Quaternion.Euler(0f, snapshot.TurretYaw, 0f);
            Transform barrel = BehemothVisualRig.Find(wreck, "GunPitch");
            if (barrel) barrel.localRotation = Quaternion.Euler(snapshot.GunPitch, 0f, 0f);
            wreckObject.SetActive(true);
            wreckRig = wreckObject.AddComponent<BehemothVisualRig>();
            wreckRig.Bind();
            wreckRig.SetShutdown(snapshot.TurretYaw, snapshot.HubSpeed, Age, 8f);
            wreckHub = wreckObject.AddComponent<BehemothHubFx>();
            wreckHub.BeginWreck(wreckRig, Age);
        }
        void Update()
        {
            Age += Time.deltaTime;
            EnsureWreck();
            if (Age >= 50f)
            {
                if (alarm)
                {
                    alarm.Release();
                    alarm = null;
                }
                snapshot.Age = Age;
                BehemothCoreFx.PlayVoice(snapshot);
            }
            // Danger ramps linearly from 0 to 1 over 50 s. The pulse speeds up from 4 to 16 rad/s,
            // and the light intensity swings up to 9.
            float danger = Mathf.Clamp01(Age / 50f);
            float pulse = .5f + .5f * Mathf.Sin(Age * (4f + danger * 12f));
            if (coreLight) coreLight.intensity = 1f + danger * 8f * pulse;
            if (smoke)
            {
                ParticleSystem.EmissionModule smokeEmission = smoke.emission;
                // This replaces the rate of 60 set in Begin; the smoke rate runs from 40 at the
                // start to 110 from 50 s onward.
                smokeEmission.rateOverTime = 40f + danger * 70f;
            }
            if (sparks && Time.deltaTime > 0f)
            {
                // At 60 fps with danger 0, the spark count is 10 × 0.0167 ≈ 0.17, which rounds to
                // 0 and is raised to 1. At danger 1 it is about 1.17, which rounds to 1. At high
                // frame rates the floor of one spark per frame sets the count.
                int sparkCount = Mathf.Max(1,
                    Mathf.RoundToInt((10f + danger * 60f) * Time.deltaTime));
                BehemothCoreParticles.Burst(
                    sparks, sparkCount,
                    transform.position,
                    height * .025f, height * (.4f + danger),
                    new Color(3f, .02f, .045f), .4f + danger * .5f,
                    snapshot.Core + (uint)(Age * 100f));
            }
            if (arcs != null)
                for (int index = 0; index < arcs.Length; index++)
                {
                    // Each arc's base direction depends only on Core and the index; its y value is
                    // folded upward and halved, so arcs reach outward and up.
                    Vector3 target = BehemothCoreParticles.Direction(snapshot.Core, index);
                    target.y = Mathf.Abs(target.y) * .5f;
                    Vector3 end = transform.position + target * height * (.5f + danger);
                    for (int point = 0; point < 13; point++)
                    {
                        float amount = point / 12f;
                        // The warp seed changes every 1/14 s. The sine is zero at both ends, so
                        // the arcs flicker in the middle while staying pinned to the core and the
                        // end point.
                        Vector3 warp = BehemothCoreParticles.Direction(
                            snapshot.Core + (uint)(Age * 14f),
                            index * 13 + point) * height * .1f *
                            Mathf.Sin(amount * Mathf.PI);
                        arcs[index].SetPosition(point,
                            Vector3.Lerp(transform.position, end, amount) + warp);
                    }
                    arcs[index].startWidth = arcs[index].endWidth = .08f + danger * .32f;
                    arcs[index].startColor = new Color(2f + danger * 3f, .015f, .045f, .4f + danger * .6f);
                }
            // Lives 6 s past the blast time that the danger zone computes as BlastAt.
            if (Age > 50f + BehemothCorePlan.Data.voiceSeconds + 6f) Destroy(gameObject);
        }
        void OnDestroy()
        {
            // Releases the alarm if 50 s was never reached, and frees the owned material.
            if (alarm) alarm.Release();
            if (smokeMaterial) Destroy(smokeMaterial);
        }
    }
    /// <summary>
    /// Shows the blast boundary and local escape routes around a fixed Center set in Begin.
    /// </summary>
    public sealed class BehemothCoreDangerZone : MonoBehaviour
    {
        internal Vector3 Center { get; private set; }
        internal float Age { get; private set; }
        internal float BlastAt { get { return 50f + BehemothCorePlan.Data.voiceSeconds; } }
        Material material;
        LineRenderer[] boundary;
        /// <summary>
        /// A pool of exit lines that grows to the largest number of local players inside at once;
        /// surplus lines are disabled, never removed.
        /// </summary>
        readonly List<LineRenderer> exits = new List<LineRenderer>();
        internal void Begin(BehemothCoreMessage message)
        {
            Center = message.Position;
            Age = message.Age;
            transform.position = Center;
            try
            {
                material = BehemothFxMaterials.Create(
                    "Behemoth 250 m core danger boundary", Texture2D.whiteTexture, 3100, true);
                // ZTest Always lets the rings draw through terrain and walls.
                if (material.HasProperty("_ZTest"))
                    material.SetFloat("_ZTest", (float)CompareFunction.Always);
                // Rings 0 and 1 are vertical great circles in the XY and YZ planes. Rings 2 to 8
                // are horizontal slices at heights -200, -125, -62.5, 0, 62.5, 125 and 200, each
                // with the radius that BehemothCoreRules gives for that height.
                boundary = new LineRenderer[9];
                for (int ring = 0; ring < boundary.Length; ring++)
                {
                    LineRenderer line = Line("Core danger sphere " + ring, 2f);
                    line.loop = true;
                    // Point 128 lies at angle 2π and repeats point 0, in addition to loop being
                    // set.
                    line.positionCount = 129;
                    boundary[ring] = line;
                    float offset = ring < 2 ? 0f : new[] { -.8f, -.5f, -.25f, 0f, .25f, .5f, .8f }[ring - 2] * 250f;
                    float horizontal = BehemothCoreRules.HorizontalRadius(offset);
                    for (int point = 0; point <= 128; point++)
                    {
                        float angle = point * Mathf.PI / 64f;
                        float x = Mathf.Cos(angle);
                        float y = Mathf.Sin(angle);
                        float r = 250f;
                        Vector3 local = ring == 0 ? new Vector3(x * r, y * r, 0f)
                            : ring == 1 ? new Vector3(0f, y * r, x * r)
                            : new Vector3(x * horizontal, offset, y * horizontal);
                        // The lines use world space and Center is added here, so the rings stay
                        // where they were built even if the object moves.
                        line.SetPosition(point, Center + local);
                    }
                }
            }
            catch (Exception exception)
            {
                // After a failure, boundary or material may be null; Update checks both and keeps
                // aging toward self-destruction.
                BehemothPlugin.Log.LogError("Behemoth world danger boundary failed; evacuation HUD remains active: " + exception);
            }
        }
        internal void Synchronize(float age) { Age = Mathf.Max(Age, age); }
        /// <summary>
        /// Update treats a result of 0 or less as already safe.
        /// </summary>
        internal float EscapeDistance(Vector3 point)
        {
            Vector3 offset = point - Center;
            return BehemothCoreRules.DistanceToSafety(offset.x, offset.y, offset.z);
        }
        /// <summary>
        /// Projects outward from Center onto a sphere of radius 252, 2 m past the 250 m boundary.
        /// For an offset of (30, 0, 40) the result is Center + (151.2, 0, 201.6). A point at Center
        /// falls back to forward.
        /// </summary>
        internal Vector3 ExitPoint(Vector3 point)
        {
            Vector3 offset = point - Center;
            return Center + (offset.sqrMagnitude > 1e-4f ? offset.normalized : Vector3.forward) *
                252f;
        }
        /// <summary>
        /// Shares the zone's material, so it is only useful after Begin has created that material;
        /// Update builds exit lines only when the material exists.
        /// </summary>
        LineRenderer Line(string name, float width)
        {
            GameObject holder = new GameObject(name);
            holder.transform.SetParent(transform, false);
            LineRenderer line = holder.AddComponent<LineRenderer>();
            line.sharedMaterial = material;
            line.useWorldSpace = true;
            line.startWidth = line.endWidth = width;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.numCapVertices = 2; return line;
        }
        void Update()
        {
            Age += Time.deltaTime;
            // Alpha pulses between 0.3 and 1.0 and speeds up after 45 s. The rate is driven by
            // Time.time, while Age only picks the speed.
            float pulse = .65f + .35f * Mathf.Sin(Time.time * (Age > 45f ? 9f : 4f));
            if (boundary != null)
                foreach (LineRenderer line in boundary)
                    if (line) line.startColor = line.endColor = new Color(1f, .12f, .04f, pulse);
            int activeExits = 0;
            if (material)
                foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList)
                {
                    CharacterBody body = user.cachedBody;
                    // Skips bodies that are missing or dead and players already outside the blast.
                    if (!body || !body.healthComponent || !body.healthComponent.alive || EscapeDistance(body.corePosition) <= 0f) continue;
                    // Grows the pool only when every existing line is already in use this frame.
                    if (activeExits == exits.Count)
                    {
                        LineRenderer line = Line("Local route out of the core blast", 1.3f);
                        line.positionCount = 2; exits.Add(line);
                    }
                    LineRenderer exit = exits[activeExits++];
                    exit.enabled = true;
                    exit.startColor = exit.endColor = new Color(.2f, 1f, .65f, .85f);
                    exit.SetPosition(0, body.corePosition + Vector3.up);
                    exit.SetPosition(1, ExitPoint(body.corePosition) + Vector3.up);
                }
            // Hides the lines of players who left the zone or died this frame.
            for (int index = activeExits; index < exits.Count; index++)
                if (exits[index]) exits[index].enabled = false;
            // Removed 2 s after BlastAt.
            if (Age > BlastAt + 2f) Destroy(gameObject);
        }
        void OnDestroy()
        {
            if (material) Destroy(material);
        }
    }
    /// <summary>
    /// Keeps the body still for the countdown. Only the server starts it, and the frozen components
    /// come back only if the body survives.
    /// </summary>
    public sealed class BehemothLiveCoreDeathState : EntityStates.BaseSkillState
    {
        /// <summary>
        /// Held as Behaviour so that Freeze and Restore can treat the driver, the teleport map, the
        /// motor and its KCC motor the same way.
        /// </summary>
        Behaviour driver, map, motor, kcc, rig;
        bool driverWas, mapWas, motorWas, kccWas, rigWas;
        /// <summary>
        /// Returns the previous enabled flag, or false for a missing component, so that Restore
        /// puts back exactly what was there.
        /// </summary>
        static bool Freeze(Behaviour component)
        {
            if (!component) return false; else { bool value = component.enabled; component.enabled = false; return value; }
        }
        static void Restore(Behaviour component, bool value)
        {
            if (component) component.enabled = value;
        }
        public override void OnEnter()
        {
            base.OnEnter();
            if (!characterBody) return;
            // If starting the countdown throws, the authority falls back to the generic death
            // state, and nothing is frozen because of the early return.
            try { if (NetworkServer.active) BehemothCoreManager.BeginDeath(characterBody); }
            catch (Exception exception)
            {
                BehemothPlugin.Log.LogError("Behemoth death countdown failed to start: " + exception);
                if (isAuthority) outer.SetNextState(new EntityStates.GenericCharacterDeath());
                return;
            }
            driver = characterBody.GetComponent<BehemothBodyDriver>();
            map = characterBody.GetComponent<BehemothTeleportMap>();
            motor = characterBody.characterMotor;
            kcc = characterBody.characterMotor ? characterBody.characterMotor.Motor : null;
            // The rig is reachable only through a driver that really is a BehemothBodyDriver.
            BehemothBodyDriver behemothDriver = driver as BehemothBodyDriver;
            rig = behemothDriver && behemothDriver.Rig ? behemothDriver.Rig : null;
            // The rig is not disabled; only its enabled flag is recorded. It is put into shutdown
            // mode instead, so it keeps animating.
            driverWas = Freeze(driver); mapWas = Freeze(map); motorWas = Freeze(motor); kccWas = Freeze(kcc); rigWas = rig ? rig.enabled : false;
            if (behemothDriver && behemothDriver.Rig) behemothDriver.Rig.BeginShutdown(8f);
            // Zeroing velocity and root motion stops any leftover movement from carrying the body
            // along after the motor is frozen.
            if (characterBody.characterMotor) { characterBody.characterMotor.velocity = Vector3.zero; characterBody.characterMotor.rootMotion = Vector3.zero; }
            ClearInput();
        }
        void ClearInput()
        {
            if (!characterBody || !characterBody.inputBank) return;
            InputBankTest input = characterBody.inputBank;
            input.moveVector = Vector3.zero;
            input.skill1.PushState(false); input.skill2.PushState(false); input.skill3.PushState(false); input.skill4.PushState(false); input.jump.PushState(false);
            input.sprint.PushState(false); input.interact.PushState(false);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Cleared every fixed tick so that held buttons or movement never reach skills while
            // the state runs.
            ClearInput();
        }
        public override void OnExit()
        {
            // A body that died stays frozen; only a surviving body gets its components, prior
            // enabled flags and rig spin back.
            if (characterBody && characterBody.healthComponent && characterBody.healthComponent.alive)
            {
                Restore(driver, driverWas); Restore(map, mapWas); Restore(motor, motorWas); Restore(kcc, kccWas); Restore(rig, rigWas);
                BehemothBodyDriver behemothDriver = driver as BehemothBodyDriver;
                if (behemothDriver && behemothDriver.Rig) behemothDriver.Rig.ResumeSpin();
            }
            base.OnExit();
        }
        /// <summary>
        /// Death priority means this state can only be replaced by interrupts of death priority.
        /// </summary>
        public override EntityStates.InterruptPriority GetMinimumInterruptPriority() { return EntityStates.InterruptPriority.Death; }
    }
}
