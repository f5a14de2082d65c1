/*
 * Asset holding one preset of music playback data for the music controller's music channel.
 */
using UnityEngine;

namespace MileRel.Pelbelia.ScriptableObjects
{
    [CreateAssetMenu(fileName = "MusicCue", menuName = "Settings/MusicCue", order = 3)]
    public class MusicCue : ScriptableObject
    {
        public MusicController.SetMusicData MusicData = new(null, 0.5f, 1f, true, 0f, MusicController.MusicChannelType.Music);
    }
}
