using System.Collections;
using MileRel.AgnosticCoroutines;
using UnityEngine;

namespace MileRel.Pelbelia.SceneManagement.Middlewares
{
    /// <summary>
    /// Asks the game session to play a sound effect clip for as long as the given routine runs.
    /// </summary>
    public class PlaySFXRequest
    {
        public AgnosticCoroutine Routine { get; }
        public AudioClip Clip { get; }

        public PlaySFXRequest(AgnosticCoroutine routine, AudioClip clip)
        {
            Routine = routine;
            Clip = clip;
        }
    }

    /// <summary>
    /// What a request started; Action, when not null, can be yielded to wait for it to end.
    /// </summary>
    public class SessionRequest
    {
        public Coroutine Action { get; }

        public SessionRequest(Coroutine action) => Action = action;
    }

    public static class SessionRequests
    {
        /// <summary>
        /// Plays the clip at the sound-effect volume on a new object in the scene (the session
        /// object is an asset, which plays nothing) and removes it when the request's routine ends;
        /// the wait runs on the requester. Without a clip nothing plays and Action is null.
        /// </summary>
        public static SessionRequest Request(this GameObject session, MonoBehaviour requester, PlaySFXRequest request)
        {
            if (!request.Clip)
                return new SessionRequest(null);
            var source = new GameObject(request.Clip.name, typeof(AudioSource)).GetComponent<AudioSource>();
            source.clip = request.Clip;
            source.volume = ScriptableObjects.AudioSettings.GetVolumeFromSoundType(ScriptableObjects.AudioSettings.SoundType.SFX);
            source.Play();
            return new SessionRequest(requester.StartCoroutine(StopWhenDone(source, request.Routine)));
        }

        private static IEnumerator StopWhenDone(AudioSource source, AgnosticCoroutine routine)
        {
            yield return routine.PlayerRoutine;
            source.Stop();
            Object.Destroy(source.gameObject);
        }
    }
}
