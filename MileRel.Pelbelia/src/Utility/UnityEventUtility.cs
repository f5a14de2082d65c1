/*
 * Exposes small actions on this GameObject as public members that take at most one argument, such
 * as enabling renderers and colliders, playing sound cues and clearing pose nodes.
 */
using MileRel.Pelbelia.ScriptableObjects;
using MileRel.Extensions.GameObject;
using MileRel.Pelbelia.UEATResources;
using TMPro;
using UnityEngine;

namespace MileRel.Pelbelia.Utility
{
    public class UnityEventUtility : MonoBehaviour
    {
        /// <summary>
        /// Setter-only property; assigning it enables or disables every SpriteRenderer found
        /// through SetComponentsEnabledRecursive.
        /// </summary>
        public bool SetSpriteEnabledRecursive { set => gameObject.SetComponentsEnabledRecursive<SpriteRenderer>(value); }
        public bool SetCollider2DEnabledRecursive { set => gameObject.SetComponentsEnabledRecursive<Collider2D>(value); }
        public bool SetSpriteAndCollider2DEnabledRecursive
        {
            set
            {
                SetSpriteEnabledRecursive        =  value;
                SetCollider2DEnabledRecursive    =  value;
            }
        }

        /// <summary>
        /// Flips activeSelf, so a parent that is inactive can still leave the object hidden.
        /// </summary>
        public void ToggleObjectActive() => gameObject.SetActive(!gameObject.activeSelf);

        /// <summary>
        /// A missing cue is ignored instead of throwing.
        /// </summary>
        public void PlaySoundCue(SoundCue            cue) { if (cue) cue.Play(); }
        public void PlaySoundGroup(SoundCueGroup cue) { if (cue) cue.PlayRandomCue(); }

        public void ClearNode(string nodeName)
            => PoseManager.ClearNode(nodeName, false, true, true, false, PoseManager.FadeDirection.None);

        public void ClearCharacter(string yarnInitials)
        {
            PoseManager.NodeInfo nodeInfo = PoseManager.GetNodeWithCharacter(
                yarnInitials);
            // Unknown initials give a null node and the call does nothing.
            if (nodeInfo != null) nodeInfo.ClearNode(false, true, false, false, PoseManager.FadeDirection.None);
        }

        public void ChangeScrollbarValue(float step)
        {
            // Scrollbar.value is clamped to 0–1, so repeated steps stop at either end.
            gameObject.GetComponent<UnityEngine.UI.Scrollbar>().value += step;
        }
    }
}
