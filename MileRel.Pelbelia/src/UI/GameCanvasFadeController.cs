/*
 * Shows or hides the in-game UI canvas by driving a CanvasGroup's alpha, raycasting and active
 * state from game session events. Start subscribes to room-load, dialogue start and close, and
 * shop events, then applies the current room's state at once. Room loads and enables snap the
 * group fully on or off. Dialogue events only set FadingIn and start FadeCanvas when no loop is
 * running. The loop rereads FadingIn every frame, so a direction change mid-fade turns the running
 * fade around instead of starting a second one, with RoutineRunning as the shared guard.
 */
using MileRel.GameSession;
using MileRel.Pelbelia.Yarn;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace MileRel.Pelbelia.UI
{
    public class GameCanvasFadeController : MonoBehaviour
    {
        public GameObject ToggledUI;
        public CanvasGroup FadeGroup;
        public GraphicRaycaster Raycaster;
        /// <summary>
        /// Alpha change per second: at 0.25 a full fade from 0 to 1 takes four seconds.
        /// </summary>
        public float FadeSpeed = 0.25f;
        public bool FadingIn = true;
        public string YarnVisibilityVariable = "HasMapAndBackpack";

        private bool RoutineRunning;

        private void Start()
        {
            Game.GameSession.Connect("PreRoomLoaded", new(OnRoomLoaded));
            Game.GameSession.Connect("DialogueStarted", new(OnDialogueStarted));
            Game.GameSession.Connect("DialogueClosed", new(OnDialogueEnded));
            Game.GameSession.Connect("OpenShop", new(OnOpenShop));

            // Applies room state immediately, covering a room that loaded before these
            // subscriptions existed.
            OnRoomLoaded(null);
        }

        private void OnOpenShop(EventData obj)
        {
            // Sets alpha to full only; raycaster, interactable flags and active state are left as
            // they are.
            FadeGroup.alpha = 1;
        }

        private void OnDialogueStarted(EventData obj)
        {
            FadingIn = false;
            if (!RoutineRunning)
            {
                StartCoroutine(FadeCanvas());
            }
        }

        private void OnDialogueEnded(EventData obj)
        {
            // The UI fades back in only when a current room exists and shows game UI; otherwise
            // closing dialogue leaves it fading out.
            FadingIn = RoomLoader.CurrentRoom && RoomLoader.CurrentRoom.GameUIVisible;

            if (!RoutineRunning)
            {
                StartCoroutine(FadeCanvas());
            }
        }

        private void OnEnable()
        {
            OnRoomLoaded(null);
        }

        // A disable stops the fade coroutine, so the next dialogue event must start a new one.
        private void OnDisable()
        {
            RoutineRunning = false;
        }

        private IEnumerator FadeCanvas()
        {
            // The flag is claimed at once, so a second event in the same frame starts no second loop.
            RoutineRunning = true;
            // The first step waits for the frame to end, so other handlers this frame can still
            // change FadingIn before the loop reads it.
            yield return new WaitForEndOfFrame();
            while (RoutineRunning)
            {
                if (FadingIn)
                {
                    FadeGroup.gameObject.SetActive(true);
                    Raycaster.enabled = true;
                    FadeGroup.interactable = true;
                    FadeGroup.blocksRaycasts = true;
                    // With deltaTime 0.02 and FadeSpeed 0.25, alpha rises 0.005 per frame.
                    FadeGroup.alpha += Time.deltaTime * FadeSpeed;
                    if (FadeGroup.alpha >= 1)
                    {
                        FadeGroup.alpha = 1;
                        RoutineRunning = false;
                    }
                }
                else
                {
                    Raycaster.enabled = false;
                    FadeGroup.interactable = false;
                    FadeGroup.blocksRaycasts = false;
                    FadeGroup.alpha -= Time.deltaTime * FadeSpeed;
                    if (FadeGroup.alpha <= 0)
                    {
                        // The group is deactivated only once fully transparent; fading in
                        // reactivates it on its first step.
                        FadeGroup.gameObject.SetActive(false);
                        FadeGroup.alpha = 0;
                        RoutineRunning = false;
                    }
                }

                yield return null;
            }
        }

        private void OnRoomLoaded(EventData obj)
        {
            bool hideAll = !RoomLoader.CurrentRoom || !RoomLoader.CurrentRoom.GameUIVisible;

            // ToggledUI needs a room that shows game UI and, when YarnVisibilityVariable is
            // non-empty, that Yarn variable true; an empty name skips the variable check.
            ToggledUI.SetActive(!hideAll && (string.IsNullOrEmpty(YarnVisibilityVariable) || VariableStorage.GetVariable(YarnVisibilityVariable).boolValue));

            // Loading or running dialogue hides the UI as well as a room without game UI, so
            // entering a room mid-dialogue does not flash the canvas.
            if (DialogueManager.IsDialogueLoading || 
                DialogueManager.Instance.IsDialogueRunning ||
                hideAll)
            {
                FadingIn = false;
                FadeGroup.alpha = 0;
                Raycaster.enabled = false;
                FadeGroup.interactable = false;
                FadeGroup.blocksRaycasts = false;
                FadeGroup.gameObject.SetActive(false);
            }
            else
            {
                FadingIn = true;
                FadeGroup.alpha = 1;
                Raycaster.enabled = true;
                FadeGroup.interactable = true;
                FadeGroup.blocksRaycasts = true;
                FadeGroup.gameObject.SetActive(true);
            }
        }
    }
}
