/*
 * Shows an on-screen boarding prompt for the nearest passenger carrier that the local player is
 * facing, and starts the interaction when the interact key is pressed. It also builds and removes
 * the trigger boxes that act as boarding points on a tank's seats. Each frame, Update clears the
 * prompt, then scans BehemothPassengerCarrier.Active for the closest carrier that is not disabled,
 * is roughly in the aim direction and is not blocked by world geometry. OnGUI then draws whatever
 * prompt Update left. Each boarding point is parented to a seat and refers back to the tank
 * through EntityLocator.
 */
using System;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace NormeRix.Behemoth.Runtime010
{
    public sealed class BehemothBoardingHint : MonoBehaviour
    {
        private string prompt;
        private void Update()
        {
            // The prompt is cleared first so that any early return hides the box that OnGUI draws
            // in the same frame.
            prompt = null;
            if (!(Run.instance && Time.timeScale != 0) || !BehemothConfig.PassengerEnabled.Value) return;
            var body = BehemothApi.Get(LocalUserManager.GetFirstLocalUser(), "cachedBody") as CharacterBody;
            if (!body || !body.healthComponent || !body.healthComponent.alive || !body.inputBank) return;
            var interactor = body.GetComponent<Interactor>();
            if (!interactor) return;
            BehemothPassengerCarrier best = null;
            // This is the starting threshold. A carrier whose BoardingDistance is at or above it
            // is ignored, and each accepted carrier lowers it, so the closest one wins.
            float bestDistance = 10.5625f;
            foreach (var carrier in BehemothPassengerCarrier.Active)
            {
                if (!carrier || carrier.GetInteractability(interactor) == Interactability.Disabled) continue;
                float dist = carrier.BoardingDistance(body.footPosition + Vector3.up * 1.3f, out var point);
                if (dist >= bestDistance) continue;
                var direction = point - body.corePosition;
                // Skips carriers more than about 81 degrees off the aim direction, where the dot
                // product is below .15. A point within .1 units of the core is accepted whatever
                // the aim.
                if (direction.sqrMagnitude > .01f && Vector3.Dot(body.inputBank.aimDirection, direction.normalized) < .15f) continue;
                if (Physics.Linecast(body.corePosition, point, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                bestDistance = dist;
                best = carrier;
            }
            if (!best) return;
            var driver = body.GetComponent<InteractionDriver>();
            var conflicting = driver ? driver.FindBestInteractableObject() : null;
            // The prompt is not shown while the game's own interaction driver has another
            // interactable targeted.
            if (conflicting) return;
            prompt = "Interact (default E): " + best.GetContextString(interactor);
            // The loop excluded only Disabled carriers, so availability is checked again here. A
            // carrier that is shown but not Available displays its prompt and ignores the key.
            if (body.inputBank.interact.justPressed && best.GetInteractability(interactor) == Interactability.Available)
                interactor.AttemptInteraction(best.gameObject);
        }
        private void OnGUI()
        {
            if (prompt != null) GUI.Box(new Rect(Screen.width * .5f - 300, Screen.height * .68f, 600, 44), prompt);
        }
    }

    internal static class BehemothBoardingPoints
    {
        /// <summary>
        /// Expects seats to hold at least four transforms. The offset and box size are divided by
        /// scale, so under a seat whose world scale equals scale the point sits .8 units up and the
        /// box measures 2.2 by 3 by 2.2. At scale 2, for example, the local box is 1.1 by 1.5 by
        /// 1.1.
        /// </summary>
        internal static GameObject[] Create(GameObject tank, Transform[] seats, float scale)
        {
            var points = new GameObject[4];
            for (int i = 0; i < 4; i++)
            {
                var go = new GameObject("Behemoth boarding point " + (i + 1));
                points[i] = go;
                go.layer = LayerIndex.defaultLayer.intVal;
                go.transform.SetParent(seats[i], false);
                go.transform.localPosition = Vector3.up * (.8f / scale);
                go.AddComponent<EntityLocator>().entity = tank;
                var box = go.AddComponent<BoxCollider>(); box.isTrigger = true;
                box.size = new Vector3(2.2f, 3, 2.2f) * (1 / scale);
            }
            return points;
        }
        internal static void Clear(GameObject[] points)
        {
            if (points == null) return;
            // Each point is deactivated before Destroy so its trigger stops counting at once,
            // because Destroy only completes at the end of the frame.
            foreach (var point in points) if (point) { point.SetActive(false); UnityEngine.Object.Destroy(point); }
        }
    }
}
