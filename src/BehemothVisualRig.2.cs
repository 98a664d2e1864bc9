/*
 * Drives a turret model: Bind finds named child transforms, LateUpdate spins the yaw transform at
 * a steady rate, and shutdown hands the yaw over to BehemothHubRules.ShutdownAngle as its age
 * advances. The angle field holds the yaw shared by spinning, SetAngles and shutdown, so each
 * continues from where the last stopped. Aim and recoil calls leave the rig unchanged.
 */
using UnityEngine;

namespace NormeRix.Behemoth
{
    public sealed class BehemothVisualRig : MonoBehaviour
    {
        public float yawDegreesPerSecond = 12f;
        public float pitchDegreesPerSecond = 0f;

        public Transform turretYaw;
        public Transform gunPitch;
        public Transform gunRecoil;
        public Transform muzzle;
        public Transform barrelFace;

        /// <summary>
        /// Yaw in degrees about the local Y axis.
        /// </summary>
        private float angle;
        private float shutdownAge;
        private float shutdownStart;
        private float shutdownSpeed;
        private float shutdownSeconds;
        private bool stopping;
        public bool IsShuttingDown => stopping;

        private void Awake()
        {
            Bind();
        }

        /// <summary>
        /// Names are matched exactly; a missing one leaves its field null, and later code checks
        /// turretYaw before use. barrelFace points at the same transform as muzzle.
        /// </summary>
        public void Bind()
        {
            turretYaw = Find(transform, "TurretYaw");
            gunPitch = Find(transform, "GunPitch");
            gunRecoil = Find(transform, "GunRecoil");
            muzzle = Find(transform, "muzzle");
            barrelFace = muzzle;

            if (turretYaw)
            {
                // Starts from the authored rotation so the first spin frame does not snap.
                angle = turretYaw.localEulerAngles.y;
            }
        }

        public void AimWorld(Vector3 direction)
        {
            // Intentionally inert. A moving aim target never drags the replica yaw.
        }

        public void AimLocal(Vector3 direction)
        {
            // Intentionally inert for the same reason.
        }

        public void FireVisualRecoil()
        {
        }

        public void SetAngles(float yaw, float elevation)
        {
            angle = yaw;
            if (turretYaw) turretYaw.localRotation = Quaternion.Euler(0f, angle, 0f);
        }

        /// <summary>
        /// A no-op while stopping, so repeated calls don't restart the curve; a new shutdown starts
        /// at age 0 from the current angle and spin speed.
        /// </summary>
        public void BeginShutdown(float seconds)
        {
            if (stopping) return;
            SetShutdown(angle, yawDegreesPerSecond, 0f, seconds);
        }

        /// <summary>
        /// Lets a caller start part way through with a given age; negative ages become 0 and the
        /// angle is applied at once.
        /// </summary>
        public void SetShutdown(float start, float speed, float age, float seconds)
        {
            stopping = true;
            shutdownStart = start;
            shutdownSpeed = speed;
            shutdownAge = Mathf.Max(0f, age);
            shutdownSeconds = seconds;
            ApplyShutdown();
        }

        /// <summary>
        /// Spinning resumes from whatever angle the shutdown reached.
        /// </summary>
        public void ResumeSpin() => stopping = false;

        private void ApplyShutdown()
        {
            angle = BehemothHubRules.ShutdownAngle(
                shutdownStart, shutdownSpeed, shutdownAge, shutdownSeconds);
            if (turretYaw) turretYaw.localRotation = Quaternion.Euler(0f, angle, 0f);
        }

        private void LateUpdate()
        {
            if (!turretYaw) return;

            if (stopping)
            {
                // The age only advances while turretYaw exists, because of the early return above.
                shutdownAge += Time.deltaTime;
                ApplyShutdown();
                return;
            }

            // Repeat keeps the angle within [0, 360).
            angle = Mathf.Repeat(angle + yawDegreesPerSecond * Time.deltaTime, 360f);
            turretYaw.localRotation = Quaternion.Euler(0f, angle, 0f);
        }

        /// <summary>
        /// Depth-first search that checks the root before its children; the first match wins.
        /// </summary>
        public static Transform Find(Transform root, string name)
        {
            if (root.name == name) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform child = Find(root.GetChild(i), name);
                if (child) return child;
            }
            return null;
        }
    }
}
