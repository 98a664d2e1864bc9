/*
 * Timing rules for a walking attacker plus two state machines built on them: BehemothTitanAttack
 * runs one strike at a time, reporting impact once and then enforcing a reload, and
 * BehemothTitanPlayback applies pose snapshots ordered by a wrapping sequence number, advances
 * pose age locally between them and reports footfalls from landing offsets or a fixed stride.
 */
using System;

namespace NormeRix.Behemoth {
    public static class BehemothTitanRules {
        public const float Height = 18f;
        public const float Range = 15f, RoarSeconds = 2.717143f, StrikeSeconds = 96f / 32f,
            DeathSeconds = 9f, ReloadSeconds = 4f, ImpactTime = 4f / 3f;
        public const float WallRadius = 45f, WallSeconds = 27.757235f;
        public const float StompSide = 2.14f, StompForward = 4.33f;

        public static bool Finite(float n) { return !float.IsNaN(n) && !float.IsInfinity(n); }
        /// <summary>
        /// Compares as a wrapping counter where the signed difference decides, so id 1 is newer
        /// than 0xFFFFFFFF; 0 is never newer, and a previous of 0 accepts any other id.
        /// </summary>
        public static bool Newer(uint id, uint previous) { return id != 0 && (previous == 0 || unchecked((int)(id - previous) > 0)); }
        public static string Clip(BehemothTitanPose pose) {
            switch (pose) {
                case BehemothTitanPose.Fly: return "fly";
                case BehemothTitanPose.Flinch: return "flinch";
                case BehemothTitanPose.Die: return "die";
                case BehemothTitanPose.Strike: return "strike";
                case BehemothTitanPose.Walk: return "walk";
                default: return "idle";
            }
        }
        /// <summary>
        /// Returns a frame position, not an index: one-shot clips clamp at frames - 1 and looping
        /// clips wrap; age 3, seconds 2, frames 10 gives 9 one-shot and 5 looping.
        /// </summary>
        public static float Sample(float age, float seconds, int frames, bool loop) {
            if (!Finite(age) || !Finite(seconds) || seconds <= 0f || frames < 2) return 0f;
            float p = Math.Max(0f, age) / seconds;
            if (!loop) return Math.Min(1f, p) * (frames - 1);
            return (p - (float)Math.Floor(p)) * frames;
        }
        public static float WalkRate(float speed, float natural) {
            return Finite(speed) && Finite(natural) && natural > 0.01f ? Math.Max(0.5f, Math.Min(1.6f, speed / natural)) : 1f;
        }
        public static bool Landed(float previous, float current, float cycle, float[] lands) {
            if (lands == null || !Finite(previous) || !Finite(current) || !Finite(cycle) || cycle <= 0f || current <= previous || current - previous >= cycle) return false;
            foreach (float land in lands) {
                // A landing counts when the number of whole cycles elapsed since that offset
                // rises; cycle 2, land 0.5, 0.4 to 0.6 gives floor(-0.05) = -1 then floor(0.05) =
                // 0.
                double before = Math.Floor((previous - land) / cycle), after = Math.Floor((current - land) / cycle);
                if (after > before) return true;
            }
            return false;
        }
        public static bool Footstep(float previous, float current) {
            // Steps fall every 1.5 units, shifted by 0.375; 1.0 to 1.2 crosses one since
            // floor(1.375 / 1.5) = 0 and floor(1.575 / 1.5) = 1.
            return Finite(previous) && Finite(current) && current > previous && Math.Floor((current + 0.5f * 0.75f) / 1.5f)
                > Math.Floor((previous + 0.5f * 0.75f) / 1.5f);
        }
    }

    public sealed class BehemothTitanAttack {
        bool hit;
        public float Started { get; private set; }
        public float ReadyAt { get; private set; }
        public bool Active { get; private set; }
        public bool Dead { get; private set; }

        public bool Begin(float now) {
            if (!BehemothTitanRules.Finite(now) || Dead || Active || now < ReadyAt) return false;
            Started = now; Active = true; hit = false; return true;
        }
        public bool Tick(float now) {
            if (!Active || Dead || !BehemothTitanRules.Finite(now) || now < Started) return false;
            // The hit flag limits impact to one report per strike; with Started 10 it is reported
            // on the first tick at or after about 11.33, the strike ends at 13 and ReadyAt becomes
            // 17.
            var age = now - Started; bool impact = !hit && age >= BehemothTitanRules.ImpactTime;
            if (impact) hit = true;
            if (age >= BehemothTitanRules.StrikeSeconds) {
                Active = false; ReadyAt = Started + BehemothTitanRules.StrikeSeconds + BehemothTitanRules.ReloadSeconds;
            }
            return impact;
        }
        public BehemothTitanPose Pose(float now) { return BehemothTitanPose.Strike; }
        public float PoseAge(float now) { return Math.Max(0f, now - Started); }
        public void Die() { Dead = true; Active = false; }
        /// <summary>
        /// Reviving sets a full reload from now, so Begin fails until then.
        /// </summary>
        public void Revive(float now) { Dead = false; Active = false; hit = false; ReadyAt = now + BehemothTitanRules.ReloadSeconds; }
    }

    public sealed class BehemothTitanPlayback {
        public float[] Lands; public float Cycle;
        int lastStep = -1;
        public BehemothTitanPose Pose { get; private set; }
        public float Age { get; private set; }
        public uint Sequence { get; private set; }

        public bool Snapshot(BehemothTitanPose pose, float age, uint id) {
            // Stale or repeated ids, negative or non-finite ages and pose ordinals above 6 are
            // rejected without changing state.
            if (!BehemothTitanRules.Newer(id, Sequence) || !BehemothTitanRules.Finite(age) || age < 0 || (int)pose > 6) return false;
            // A new pose, or an age rewound by more than a second, forgets the last stride step so
            // the next crossing is reported again.
            if (pose != Pose || age + 1f < Age) lastStep = -1;
            // Repeated Walk snapshots keep the locally advanced age instead of jumping back; the
            // first snapshot always takes the given age.
            bool motionUpdate = pose == Pose && pose == BehemothTitanPose.Walk && Sequence != 0;
            Sequence = id; Pose = pose; if (!motionUpdate) Age = age; return true;
        }
        public bool Advance(float seconds, float rate = 1f) {
            if (!BehemothTitanRules.Finite(seconds) || seconds <= 0) return false;
            if (!BehemothTitanRules.Finite(rate) || rate <= 0f) rate = 1f;
            var previous = Age; Age += Math.Min(seconds, 0.25f) * (Pose == BehemothTitanPose.Walk ? rate : 1f);
            // With landing times set, footfalls come only from Landed and the stride fallback
            // below is skipped.
            if (Lands != null && Cycle > 0f) return Pose == BehemothTitanPose.Walk &&
                BehemothTitanRules.Landed(previous, Age, Cycle, Lands);
            int step = (int)Math.Floor((Age + 0.5f * 0.75f) / 1.5f);
            if (Pose != BehemothTitanPose.Walk || !BehemothTitanRules.Footstep(previous, Age) || step <= lastStep) return false;
            lastStep = step; return true;
        }
    }
}
