using System;
using System.Collections;
using MileRel.GameSession;
using MileRel.Pelbelia.ScriptableObjects;
using UnityEngine;

namespace MileRel.Pelbelia.UI
{
    /// <summary>
    /// Moves the dialogue UI's music on to its next loop: the transition cue plays through once,
    /// then the next cue takes over and the caller is told the loop is finished. A missing cue is
    /// skipped.
    /// </summary>
    public class LoopController : MonoBehaviour
    {
        public void PlayLoop(MusicCue next, Action onLoopFinished, MusicCue transition)
        {
            StartCoroutine(PlayLoopRoutine(next, onLoopFinished, transition));
        }

        private IEnumerator PlayLoopRoutine(MusicCue next, Action onLoopFinished, MusicCue transition)
        {
            if (transition)
            {
                SetMusic(transition);
                if (transition.MusicData.Music)
                    yield return new WaitForSeconds(transition.MusicData.Music.length);
            }
            if (next)
                SetMusic(next);
            onLoopFinished?.Invoke();
        }

        private static void SetMusic(MusicCue cue)
        {
            EventSystem.DispatchEvent(Game.GameSession, Events.SetMusic, new EventData<MusicCue>(cue));
        }
    }
}
