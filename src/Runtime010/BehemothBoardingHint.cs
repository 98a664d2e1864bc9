/*
 * Each frame, picks the nearest passenger carrier the local player could board and shows a prompt
 * for it. A carrier counts only if it is enabled, in the player's aim direction and not blocked by
 * world geometry. Pressing Interact boards through the player's Interactor. Any vanilla
 * interactable the InteractionDriver finds takes precedence and hides the prompt.
 */
using RoR2;
using UnityEngine;

namespace NormeRix.Behemoth.Runtime010 {
    // Shows a boarding prompt and boards on the vanilla Interact input.
    public sealed class BehemothBoardingHint : MonoBehaviour {
        private string prompt;
        private void Update() {
            // Cleared first so that OnGUI hides the prompt whenever a check below returns early.
            prompt = null;
            if (!Run.instance || Time.timeScale == 0f || !BehemothConfig.PassengerEnabled.Value) return;
            var body = BehemothApi.Get(LocalUserManager.GetFirstLocalUser(), "cachedBody") as CharacterBody;
            if (!body || !body.healthComponent || !body.healthComponent.alive || !body.inputBank) return;
            var interactor = body.GetComponent<Interactor>(); if (!interactor) return;
            BehemothPassengerCarrier nearest = null;
            // Starts at 3.25 squared, and each closer candidate's BoardingDistance replaces it, so
            // the loop keeps the smallest.
            float bestDistance = 3.25f * 3.25f;
            foreach (var candidate in BehemothPassengerCarrier.Active) {
                if (!candidate || candidate.GetInteractability(interactor) == Interactability.Disabled) continue;
                // Distance is measured from 1.3 units above the feet.
                float distance = candidate.BoardingDistance(body.footPosition + Vector3.up * 1.3f, out var seat);
                if (distance >= bestDistance) continue;
                var toSeat = seat - body.corePosition; // direction toward the seat, not its facing
                // Skips seats more than about 81 degrees off the aim, where the cosine drops below
                // 0.15; a seat within 0.1 units of the body skips this test.
                if (toSeat.sqrMagnitude > .01f && Vector3.Dot(body.inputBank.aimDirection, toSeat.normalized) < .15f) continue;
                if (Physics.Linecast(body.corePosition, seat, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                bestDistance = distance; nearest = candidate;
            }
            if (!nearest) return;
            var driver = body.GetComponent<InteractionDriver>();
            if ((bool)(driver ? driver.FindBestInteractableObject() : null)) return; // never beat vanilla priority
            prompt = "Interact (default E): " + nearest.GetContextString(interactor);
            // The prompt also shows for carriers that are not Available, but pressing Interact
            // boards only when the carrier is Available.
            if (body.inputBank.interact.justPressed && nearest.GetInteractability(interactor) == Interactability.Available) interactor.AttemptInteraction(nearest.gameObject);
        }
        private void OnGUI() {
            if (prompt == null) return;
            // A 600 by 44 box, centred horizontally at 68% of screen height.
            GUI.Box(new Rect(Screen.width * .5f - 300f, Screen.height * .68f, 600f, 44f), prompt);
        }
    }
}
