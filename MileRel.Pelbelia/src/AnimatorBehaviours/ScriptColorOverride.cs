/*
 * While the state is active, listens for ChangeColor and ChangeAlpha events on the animator's
 * object. On every LateUpdate it reapplies the last values received to the ICharacter of each
 * animator held in the maps. Entering the state connects the three handlers; exiting disconnects
 * them and drops that animator's entries.
 */
using System.Collections.Generic;
using UnityEngine;


namespace MileRel.Pelbelia.AnimatorBehaviours
{
    public class ScriptColorOverride : StateMachineBehaviour
    {
        /// <summary>
        /// Keyed by the Animator carried in the event data, which may differ from the animator
        /// whose object raised the event.
        /// </summary>
        Dictionary<Animator, Color> ColorMap = new Dictionary<Animator, Color>();
        Dictionary<Animator, float> AlphaMap = new Dictionary<Animator, float>();

        public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            EventSystem.Connect(animator.gameObject, "ChangeColor", OnChangeColor);
            EventSystem.Connect(animator.gameObject, "ChangeAlpha", OnChangeAlpha);
            EventSystem.Connect(GameSession.Game.GameSession, "Update/LateUpdate", OnLateUpdate);
        }

        private void OnChangeAlpha(EventData obj)
        {
            // The event data must be EventData<Animator, float>: value is the key and value2 is
            // the alpha.
            var alphaData = obj as EventData<Animator, float>;
            AlphaMap[alphaData.value] = alphaData.value2;
        }

        private void OnLateUpdate(EventData obj)
        {
            foreach (var kvp in ColorMap)
            {
                // Each keyed animator's object must have an ICharacter. Colours are written before
                // alphas on every frame.
                kvp.Key.gameObject.GetComponent<ICharacter>().Color = kvp.Value;
            }

            foreach (var kvp in AlphaMap)
            {
                kvp.Key.gameObject.GetComponent<ICharacter>().Alpha = kvp.Value;
            }
        }

        private void OnChangeColor(EventData obj)
        {
            var colorData = obj as EventData<Animator, Color>;
            ColorMap[colorData.value] = colorData.value2;
        }

        public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            EventSystem.Disconnect(animator.gameObject, "ChangeAlpha", OnChangeAlpha);
            EventSystem.Disconnect(animator.gameObject, "ChangeColor", OnChangeColor);
            EventSystem.Disconnect(GameSession.Game.GameSession, "Update/LateUpdate", OnLateUpdate);

            // Only this animator's entries are dropped; entries keyed by other animators remain.
            ColorMap.Remove(animator);
            AlphaMap.Remove(animator);
        }
    }
}
