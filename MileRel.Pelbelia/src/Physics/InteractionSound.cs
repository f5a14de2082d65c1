/*
 * Plays sound cues while the pointer moves over this object. Entering starts the MouseSound
 * coroutine, with only one running at a time, tracked by CurrentRoutine. After the frame ends, the
 * coroutine quits if Select must be held and isn't. Otherwise it waits for pointer movement, then
 * requests each cue from the game session as a PlaySFXRequest in turn. It waits on any returned
 * action and stops once the pointer has left.
 */
using MileRel.Pelbelia.InputManager;
using MileRel.Pelbelia.ScriptableObjects;
using MileRel.GameSession;
using MileRel.Pelbelia.SceneManagement.Middlewares;
using System;
using System.Collections;
using MileRel.Extensions.IList;
using MileRel.AgnosticCoroutines;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using System.Collections.Generic;

namespace MileRel.Pelbelia.Physics
{
    public class InteractionSound : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public List<SoundCue> SoundsToPlay = new List<SoundCue>();
        public bool OnlyIfMouseDown = true;
        public bool OnlyOnMouseMove = true;

        private AudioSource CurrentSound;
        private bool MouseOver;
        private IEnumerator CurrentRoutine;
        InputAction pointAction;
        private void Awake()
        {
            pointAction = PelbeliaInputActions.Instance.UI.Point;
        }

        void IPointerEnterHandler.OnPointerEnter(PointerEventData eventData)
        {
            MouseOver = true;
            // Re-entering while a routine runs only sets MouseOver again.
            if (CurrentRoutine == null)
            {
                CurrentRoutine = MouseSound();
                StartCoroutine(CurrentRoutine);
            }
        }
        void IPointerExitHandler.OnPointerExit(PointerEventData eventData)
        {
            MouseOver = false;
        }

        private IEnumerator MouseSound()
        {
            yield return new WaitForEndOfFrame();
            if (OnlyIfMouseDown)
            {
                if (!PelbeliaInputActions.Instance.Player.Select.IsPressed())
                {
                    // CurrentRoutine is cleared on each way out of the coroutine, so the next
                    // enter can start a new one.
                    CurrentRoutine = null;
                    yield break;
                }
            }
            // Waits for the pointer to move away from where it rests now.
            var restPoint = pointAction.ReadValue<Vector2>();
            // With OnlyOnMouseMove off the loop is skipped; otherwise it polls once a frame until
            // Point differs from restPoint by any amount.
            while (OnlyOnMouseMove && (pointAction.ReadValue<Vector2>() - restPoint).magnitude <= 0)
            {
                yield return null;
            }
            foreach (SoundCue cue in SoundsToPlay)
            {
                // Each cue starts its PlayStopSound coroutine with a random stop delay and sends
                // it, wrapped, with a random clip from the cue in the session request.
                var request = Game.GameSession.Request(this, new PlaySFXRequest(new AgnosticCoroutine(StartCoroutine(cue.PlayStopSound(cue.StopDelay.GetRandom()))), cue.Clips.RandomFrom()));
                if (request.Action != null)
                    yield return request.Action;
                // MouseOver is checked only after a cue's request, so the cue in progress finishes
                // before leaving stops the list.
                if (MouseOver == false)
                    break;
            }
            CurrentRoutine = null;

        }
    }
}
