/*
 * Drives the visible turret of a model: Bind locates named transforms in the hierarchy, LateUpdate
 * spins the yaw transform at a fixed rate, and a shutdown replaces that spin with an angle
 * computed by BehemothHubRules.ShutdownAngle from the start angle, speed, elapsed age and
 * duration. SetAngles sets yaw directly, and ResumeSpin returns to the free spin from wherever the
 * angle was left.
 */
using UnityEngine;

namespace NormeRix.Behemoth {
    public sealed class BehemothVisualRig : MonoBehaviour {
        public Transform turretYaw;
        public Transform gunPitch;
        public Transform gunRecoil;
        public Transform muzzle;
        public Transform barrelFace;
        public float yawDegreesPerSecond = 12f;
        public float pitchDegreesPerSecond;
        float angle, shutdownAge, shutdownStart, shutdownSpeed, shutdownSeconds;
        bool stopping;
        public bool IsShuttingDown => stopping;
        void Awake() { Bind(); }
        public void Bind() {
            turretYaw = Find(transform, "TurretYaw"); gunPitch = Find(transform, "GunPitch");
            gunRecoil = Find(transform, "GunRecoil"); muzzle = Find(transform, "muzzle");
            barrelFace = muzzle;
            // Seeding from the current yaw keeps the first spin frame from snapping to zero.
            if (turretYaw) angle = turretYaw.localEulerAngles.y;
        }
        public void AimWorld(Vector3 direction) { }
        public void AimLocal(Vector3 direction) { }
        public void FireVisualRecoil() { }
        public void SetAngles(float yaw, float elevation) {
            angle = yaw;
            if (turretYaw) turretYaw.localRotation = Quaternion.Euler(0f, angle, 0f);
        }
        public void BeginShutdown(float seconds) {
            // Repeated calls are ignored so a running shutdown is not restarted from its current
            // angle.
            if (stopping) return;
            SetShutdown(angle, yawDegreesPerSecond, 0f, seconds);
        }
        public void SetShutdown(float start, float speed, float age, float seconds) {
            stopping = true; shutdownStart = start; shutdownSpeed = speed;
            // A nonzero age lets a shutdown begin part-way through; negative ages clamp to zero.
            shutdownAge = Mathf.Max(0f, age); shutdownSeconds = seconds;
            ApplyShutdown();
        }
        public void ResumeSpin() { stopping = false; }
        void ApplyShutdown() {
            angle = BehemothHubRules.ShutdownAngle(shutdownStart, shutdownSpeed, shutdownAge, shutdownSeconds);
            if (turretYaw) turretYaw.localRotation = Quaternion.Euler(0f, angle, 0f);
        }
        void LateUpdate() {
            if (!turretYaw) return;
            if (stopping) {
                shutdownAge += Time.deltaTime;
                ApplyShutdown();
                return;
            }
            // Repeat keeps the angle within 0 to 360 as it accumulates.
            angle = Mathf.Repeat(angle + yawDegreesPerSecond * Time.deltaTime, 360f);
            turretYaw.localRotation = Quaternion.Euler(0f, angle, 0f);
        }
        public static Transform Find(Transform root, string name) {
            // Searches depth-first with the root checked first; the first match wins and null
            // means no match.
            if (root.name == name) return root;
            for (int i = 0; i < root.childCount; i++) {
                Transform found = Find(root.GetChild(i), name);
                if (found) return found;
            }
            return null;
        }
    }
}
