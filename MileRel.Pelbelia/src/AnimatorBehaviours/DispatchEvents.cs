/*
 * Sends named events from animator state callbacks, using three lists: one for entry, one for
 * every update frame and one for exit. Each EventInfo chooses whether its event goes to the
 * animator's GameObject, to the game session, or to both. Each list is walked in order.
 */
using System.Collections.Generic;
using UnityEngine;
using MileRel.GameSession;

namespace MileRel.Pelbelia.AnimatorBehaviours
{
    public class DispatchEvents : StateMachineBehaviour
    {
        /// <summary>
        /// Serializable so that entries in the three lists can be edited as data on the behaviour.
        /// </summary>
        [System.Serializable]
        public struct EventInfo
        {
            [System.Serializable]
            public enum EventTarget
            {
                AnimatorObject,
                GameSession,
                Both
            }
            public EventTarget Target;
            public string EventName;

            public void Dispatch(Animator animator)
            {
                // With Both, the GameObject receives the event before the game session does.
                if (Target == EventTarget.AnimatorObject || Target == EventTarget.Both)
                    EventSystem.DispatchEvent(animator.gameObject, EventName);
                if (Target == EventTarget.GameSession || Target == EventTarget.Both)
                    EventSystem.DispatchEvent(Game.GameSession, EventName);

            }
        }

        public List<EventInfo> OnStateEnterEvents = new List<EventInfo>();
        public List<EventInfo> OnStateUpdateEvents = new List<EventInfo>();
        public List<EventInfo> OnStateExitEvents = new List<EventInfo>();

        public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            foreach (EventInfo evtInfo in OnStateEnterEvents)
            {
                evtInfo.Dispatch(animator);
            }
        }

        /// <summary>
        /// Runs on every frame while the state is active, so these events repeat each frame rather
        /// than firing once.
        /// </summary>
        public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            foreach (EventInfo evtInfo in OnStateUpdateEvents)
            {
                evtInfo.Dispatch(animator);
            }
        }

        public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            foreach (EventInfo evtInfo in OnStateExitEvents)
            {
                evtInfo.Dispatch(animator);
            }
        }
    }
}
