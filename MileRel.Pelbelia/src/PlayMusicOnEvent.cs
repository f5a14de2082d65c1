/*
 * When its configured event fires, asks the game session to switch music by dispatching "SetMusic"
 * with the Music cue, skipping the dispatch if that cue is already current unless Repeat is set.
 */
using UnityEngine;
using MileRel.GameSession;
using MileRel.Pelbelia.ScriptableObjects;

namespace MileRel.Pelbelia
{
    public class PlayMusicOnEvent : MileRel.OnEvent.OnEvent
    {
        public MusicCue Music;
        public bool Repeat;
        public override void OnEventFunc(EventData data)
        {
            base.OnEventFunc(data);
            Play();
        }

        public void Play()
        {
            if (MusicController.CurrentCue == Music && !Repeat)
                return;

            EventSystem.DispatchEvent(Game.GameSession, "SetMusic", new EventData<MusicCue>(Music));
        }
    }
}
