/*
 * Contains an input gate and a reach updater. The gate blocks input while a selection is open, and
 * after it closes until the buttons are seen released on a later frame. The reach updater sets the
 * interactor distance and resizes a pickup trigger box to fit the hull footprint, about every 0.1
 * seconds.
 */
using RoR2;
using UnityEngine;

namespace NormeRix.Behemoth.Runtime010 {
    sealed class BehemothInputGate {
        bool selecting;
        bool releaseLatch;
        int closedFrame = -1;

        /// <summary>
        /// Input also stays blocked on the exact frame Close ran.
        /// </summary>
        internal bool Blocked(int frame) => selecting || releaseLatch || frame == closedFrame;

        internal void Open() {
            selecting = true;
        }

        internal void Close(int frame) {
            selecting = false;
            releaseLatch = true;
            closedFrame = frame;
        }

        internal void ObserveButtons(int frame, bool held) {
            // The latch clears only on a release seen after the closing frame, so a button still
            // held at close cannot act.
            if (releaseLatch && !held && frame != closedFrame) releaseLatch = false;
        }
    }

    public sealed class BehemothInteractionReach : MonoBehaviour {
        CharacterBody body;
        BoxCollider pickup;
        Transform hull;
        float next;

        void Start() {
            body = GetComponent<CharacterBody>();
            ModelLocator locator = GetComponent<ModelLocator>();
            hull = locator ? locator.modelBaseTransform : null;
            foreach (BoxCollider collider in GetComponents<BoxCollider>())
                if (collider.isTrigger && collider.size.y < 4) { pickup = collider; break; }
            UpdateReach();
        }

        void Update() {
            // Unscaled time keeps the refresh rate independent of Time.timeScale.
            if (Time.unscaledTime >= next) {
                next = Time.unscaledTime + 0.1f;
                UpdateReach();
            }
        }

        void UpdateReach() {
            if (!body) return;
            Interactor interactor = GetComponent<Interactor>();
            if (interactor) interactor.maxInteractionDistance = BehemothConfig.InteractionReach;
            if (!pickup || !hull) return;
            // DeltaAngle gives the hull's yaw relative to the body in −180..180, which
            // PickupExtents and the center rotation use.
            float relative = Mathf.DeltaAngle(transform.eulerAngles.y, hull.eulerAngles.y);
            float padding = BehemothSupportSettings.PickupPadding.Value;
            BehemothSupportRules.PickupExtents(BehemothConfig.Width + padding * 2, BehemothConfig.Length + padding * 2, relative, hull.eulerAngles.x, hull.eulerAngles.z, out float x, out float y, out float z);
            Quaternion encoded = Quaternion.Euler(0, relative, 0);
            // Rotates the footprint offset by that relative yaw and lowers the box center toward
            // the footprint.
            pickup.center = encoded * BehemothConfig.FootprintOffset + Vector3.down * (BehemothConfig.Height * 0.5f - 1.2f);
            pickup.size = new Vector3(x * 2, y * 2, z * 2);
        }
    }
}
