/*
 * Describes a sound asset and plays it by creating a temporary GameObject with an AudioSource for
 * each play; that object is destroyed after the delay plus the clip length. Volume is scaled by
 * the volume for the cue's sound type, and pitch is varied at random on each play. A play can
 * repeat a set number of times or without end, and can be stopped early when dialogue closes or a
 * new line starts.
 */
using MileRel.AgnosticCoroutines;
using MileRel.Extensions;
using System.Collections;
using System.Collections.Generic;
using MileRel.GameSession;
using UnityEngine;

using ComponentExtensions = MileRel.Extensions.Component.ComponentExtensions;
using GameObjectExtensions = MileRel.Extensions.GameObject.GameObjectExtensions;
using System;

namespace MileRel.Pelbelia.ScriptableObjects
{
    [CreateAssetMenu(fileName = "SoundCue", menuName = "Settings/SoundCue", order = 3)]
    public class SoundCue : ScriptableObject
    {
        public AudioClip SoundClip;

        [Range(0.0f, 1.0f)]
        public float Volume = 0.4f;

        [Range(-3.0f, 3.0f)]
        public float Pitch = 1;

        [Range(0.0f, 3.0f)]
        public float PitchVariation;

        public AudioSettings.SoundType SoundType;

        /// <summary>
        /// Clips a hover sound picks from, and how long it plays before it is stopped.
        /// </summary>
        public List<AudioClip> Clips = new List<AudioClip>();
        /// <summary>
        /// Default stop delay falls between half a second and one second.
        /// </summary>
        public DelayRange StopDelay = new DelayRange { Min = 0.5f, Max = 1f };

        [Serializable]
        public struct DelayRange
        {
            public float Min;
            public float Max;

            /// <summary>
            /// Returns a random float between Min and Max, both ends included.
            /// </summary>
            public float GetRandom() => UnityEngine.Random.Range(Min, Max);
        }

        /// <summary>
        /// Lasts the given time; a sound requested with it as its routine stops when it ends.
        /// </summary>
        public IEnumerator PlayStopSound(float stopDelay)
        {
            yield return new WaitForSeconds(stopDelay);
        }

        public float Length
        {
            get
            {
                // A cue with no clip reports a length of 0.
                if (!SoundClip)
                    return 0;
                return SoundClip.length;
            }
        }

        public AudioSource Play()
        {
            return Play(0f);
        }

        public AudioSource Play(float delay, bool endOnNextLine = false, bool dontDestroyOnLoad = false, int repeat = 1, Action onComplete = null)
        {
            // A cue with no clip logs an error and returns null instead of playing.
            if (!SoundClip)
            {
                Debug.LogError("SoundCue " + this.name + " has no assigned AudioClip.");
                return null;
            }
            var source = new GameObject(this.name, typeof(AudioSource)).GetComponent<AudioSource>();
            if (dontDestroyOnLoad)
                ComponentExtensions.GetOrAddComponent<DontDestroyOnLoad>(source);

            source.clip = this.SoundClip;
            // Example: a Volume of 0.4 with a sound-type volume of 0.5 plays at 0.2.
            source.volume = Volume * AudioSettings.GetVolumeFromSoundType(SoundType);
            // Example: a Pitch of 1 with a PitchVariation of 0.2 plays at a pitch between 0.8 and
            // 1.2.
            source.pitch = Pitch + UnityEngine.Random.Range(-PitchVariation, PitchVariation);
            source.PlayDelayed(delay);
            var actions = GameObjectExtensions.GetOrAddComponent<ObjectActions>(source.gameObject);
            // The wait runs on an ObjectActions component on the sound's own object, so it ends
            // when that object is destroyed.
            var routine = actions.StartAgnosticCoroutine(WaitForSoundCueEnd());

            IEnumerator WaitForSoundCueEnd()
            {
                // Waits the delay and then the clip length.
                if (Application.isPlaying)
                    yield return new AgnosticWaitForSecondsRealtime(delay + SoundClip.length);
                else
                    yield return new WaitForSeconds(delay + SoundClip.length);

                if (source)
                    GameObjectExtensions.DestroyAgnostic(source.gameObject);
                onComplete?.Invoke();

                // Each repeat creates a new source; the returned source belongs to the first play
                // only. Example: repeat 3 plays three times, and any negative value repeats
                // without end.
                if (repeat > 1)
                {
                    Play(delay, endOnNextLine, dontDestroyOnLoad, repeat - 1);
                }
                else if (repeat < 0)
                {
                    Play(delay, endOnNextLine, dontDestroyOnLoad, repeat);
                }
            }

            // Stops the pending wait first, so the end-of-play step and any repeat don't run after
            // an early stop.
            void DestroySource()
            {
                if (actions)
                    actions.StopAgnosticCoroutine(routine);

                if (source && source.gameObject)
                    GameObjectExtensions.DestroyAgnostic(source.gameObject);

                onComplete?.Invoke();
            }

            if (endOnNextLine) {
                Action action = DestroySource;
                // Without a game session the early-stop hook is not set up, and the sound plays to
                // its end.
                if (Game.GameSession)
                    MultiEventRoutine.Create(Game.GameSession, new Events[] { "DialogueClosed", "LineStarted" }, action, MultiEventRoutine.DispatchMode.AnyEvent);
            }
            return source;
        }
    }
}
