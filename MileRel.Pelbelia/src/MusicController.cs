/*
 * Plays music through channels, each built on a pair of AudioSources, and cross-fades from the
 * playing source to the idle one whenever a new cue starts. MusicController makes itself the
 * static Instance in Awake and builds a Music channel, which follows the current room's default
 * cue, and an SFX channel. It then connects its handlers to the game session's music, room, load
 * and reset events, and picks the target channel from the event or from the cue's own data. Each
 * frame, Update lets every channel catch a wrap of its clip and jump to the cue's loop point. On a
 * game load, saved JSON is written over the controller, the live AudioSources are put back onto
 * the loaded channels, and playback resumes once the room has loaded.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq.Expressions;
using ActionSystem;
using MileRel.Collections.Serializable;
using MileRel.GameSession;
using MileRel.SingletonScriptableObject;
using MileRel.Pelbelia.ScriptableObjects;
using UnityEngine;
using UnityEngine.Serialization;
using Action = ActionSystem.Action;
using AudioSettings = MileRel.Pelbelia.ScriptableObjects.AudioSettings;
using MileRel.Versioning;

namespace MileRel.Pelbelia
{
    public class MusicController : MonoBehaviour
    {
        /// <summary>
        /// Used whenever a caller gives no fade duration.
        /// </summary>
        public const float c_DefaultFadeDuration = 1f;
        public const MusicChannelType c_DefaultMusicChannel = MusicChannelType.Music;
        
        /// <summary>
        /// Starting volume of every AudioSource a channel is built with, and the volume of the
        /// silent data used for a null cue.
        /// </summary>
        public const float DefaultVolume = 0.5f;
        
        /// <summary>
        /// Playback settings of one cue. LoopStart is in seconds: UpdateSamplesAndLoopPosition
        /// multiplies it by the clip's sample rate. Channel is the key GetMusicChannel uses to
        /// choose where the cue plays.
        /// </summary>
        [Serializable]
        public class SetMusicData
        {
            public AudioClip Music;
            [Range(0,1)]public float Volume;
            [Range(0,3)]public float Pitch;
            public bool Loop;
            public float LoopStart;
            public MusicChannelType Channel;

            public SetMusicData(
                AudioClip music,
                float volume = DefaultVolume,
                float pitch = 1,
                bool loop = true,
                float loopStart = 0,
                MusicChannelType channel = c_DefaultMusicChannel)
            {
                Music = music;
                Volume = volume;
                Pitch = pitch;
                Loop = loop;
                LoopStart = loopStart;
                Channel = channel;
            }
            
            /// <summary>
            /// Pushes clip, volume, pitch and loop onto the source. LoopStart and Channel are not
            /// pushed, because the jump to LoopStart is done by hand in
            /// UpdateSamplesAndLoopPosition. The volume set here is overwritten at once by
            /// FadeInSource, which starts from 0.
            /// </summary>
            public void SetData(AudioSource source)
            {
                source.clip = Music;
                source.volume = Volume;
                source.pitch = Pitch;
                source.loop = Loop;
            }
        }
        
        /// <summary>
        /// A null Duration becomes c_DefaultFadeDuration in MusicChannel.SetMusic. A null
        /// ChannelType lets the cue's own channel decide, while a set ChannelType is used directly
        /// as the key into channels.
        /// </summary>
        public class SetMusicCueEvent : EventData
        {
            public MusicCue MusicCue { get; set; }
            public float? Duration { get; set; }
            public MusicChannelType? ChannelType { get; set; }
            
            public SetMusicCueEvent(MusicCue musicCue, float? duration, MusicChannelType? channel) 
            {
                MusicCue = musicCue;
                Duration = duration;
                ChannelType = channel;
            }
        }

        /// <summary>
        /// The volume is scaled by AudioSettings.Instance.MusicVolume before the fade. An event for
        /// a channel type that is not in channels is dropped.
        /// </summary>
        public class SetMusicVolumeEvent : EventData
        {
            public float Volume { get; set; }
            public float Duration { get; set; }
            public MusicChannelType Channel { get; set; }
                
            public SetMusicVolumeEvent(
                float volume = DefaultVolume, 
                float duration = c_DefaultFadeDuration,
                MusicChannelType channel = c_DefaultMusicChannel)
            {
                Volume = volume;
                //how long should the fade be
                Duration = duration;
                Channel = channel;
            }
        }
        
        [Serializable]
        public enum MusicChannelType
        {
            Music,
            SFX
        }

        /// <summary>
        /// One music line built on two AudioSources. PrimarySource plays the current cue, and
        /// SecondarySource is the one fading out after a swap. Only the properties marked
        /// SerializeField go into a save. UseRoomDefault, the sources and MusicCue are not
        /// serialized: MergeChannels restores the first two, and LoadFromSavedData rebuilds the cue
        /// from LastCue.
        /// </summary>
        [Serializable]
        public sealed class MusicChannel
        {
            [field: SerializeField] public string LastCue { get; private set; }
            [field: SerializeField] public float LastFadeDuration { get; private set; }
            [field: SerializeField] public float LastVolume { get; private set; }
            /// <summary>
            /// True when the last cue set differs from the room default. RestartIfChanged then
            /// leaves the channel alone when a new room loads.
            /// </summary>
            [field: SerializeField] public bool HasOverrideCue { get; private set; }
            public bool UseRoomDefault { get; set; }

            public AudioSource PrimarySource { get; private set; }
            public AudioSource SecondarySource { get; private set; }

            /// <summary>
            /// Null unless UseRoomDefault is on. When it is on, this is the current room's
            /// DefaultMusic, or null when no room is loaded.
            /// </summary>
            public MusicCue DefaultMusicCue => !UseRoomDefault
                ? null
                : RoomLoader.CurrentRoom ? RoomLoader.CurrentRoom.DefaultMusic : null;

            public MusicCue MusicCue { get; private set; }

            /// <summary>
            /// Both sources start at DefaultVolume, set to loop, and do not play on awake.
            /// </summary>
            public MusicChannel(AudioSource primarySource, AudioSource secondarySource, bool useRoomDefault = false)
            {
                UseRoomDefault = useRoomDefault;
                
                SetAudioSources(primarySource, secondarySource);
                
                SetDefaultSourceSettings(primarySource);
                SetDefaultSourceSettings(secondarySource);
            }
            /// <summary>
            /// Adds two new AudioSources to the given object, so every channel built this way owns
            /// its own pair. AddChannels therefore leaves four sources on the controller's object.
            /// </summary>
            public MusicChannel(GameObject gameObject, bool useRoomDefault = false) : this(
                gameObject.AddComponent<AudioSource>(), 
                gameObject.AddComponent<AudioSource>(),
                useRoomDefault) {}
            
            /// <summary>
            /// Replaces the pair with two new sources on gameObject without applying
            /// SetDefaultSourceSettings to them.
            /// </summary>
            public void SetGameObject(GameObject gameObject)    
            {
                SetAudioSources(
                    gameObject.AddComponent<AudioSource>(),
                    gameObject.AddComponent<AudioSource>()
                );
            }

            public void SetAudioSources(AudioSource primarySource, AudioSource secondarySource)
            {
                PrimarySource = primarySource;
                SecondarySource = secondarySource;
            }
            
            /// <summary>
            /// Sets the playing source to the last cue volume times vol; for example, LastVolume
            /// 0.8 and vol 0.5 give 0.4. SecondarySource is not changed.
            /// </summary>
            public void UpdateVolume(float vol)
            {
                PrimarySource.volume = LastVolume * vol;
            }
            
            private void SetDefaultSourceSettings(AudioSource source)
            {
                source.volume = DefaultVolume;
                source.loop = true;
                source.playOnAwake = false;
            }
            
            /// <summary>
            /// The old primary becomes the secondary, so it can fade out while the new cue starts
            /// on the other source.
            /// </summary>
            private void SwapSources()
            {
                (PrimarySource, SecondarySource) = (SecondarySource, PrimarySource);
            }
            
            /// <summary>
            /// The timeSamples of PrimarySource seen on the previous Update. A smaller value now
            /// means the clip wrapped.
            /// </summary>
            private int sample;
            
            /// <summary>
            /// Returns true only on the frame it moved the source to the loop point. With no source
            /// or no clip it does nothing and returns false. Update ignores the result.
            /// </summary>
            public bool UpdateSamplesAndLoopPosition()
            {
                var didLoop = false;
                if (PrimarySource == null || PrimarySource.clip == null)
                {
                    return didLoop;
                }

                int newSample = PrimarySource.timeSamples;

                // A position lower than last frame means the clip wrapped. The source is moved
                // to its loop point; for example a 44100 Hz clip with LoopStart 2.5
                // seeks to sample 110250.
                if (newSample < sample)
                {
                    MusicCue cue = MusicCue;
                    if (cue != null)
                    {
                        SetMusicData data = cue.MusicData;
                        
                        if (data.Loop)
                        {
                            // The playing source goes on from the loop point; no restart or
                            // cross-fade.
                            int loopStart = Mathf.FloorToInt(data.Music.frequency * data.LoopStart);
                            PrimarySource.timeSamples = loopStart;
                            didLoop = true;
                        }
                    }
                }

                sample = newSample;
                return didLoop;
            }
            
            /// <summary>
            /// With UseRoomDefault off, DefaultMusicCue is null, so this fades the channel out to
            /// silence: the null cue turns into data with no clip, which is never played.
            /// </summary>
            public void SetDefaultMusic()
            {
                SetMusic(DefaultMusicCue, fadeDuration: c_DefaultFadeDuration);
            }
            
            /// <summary>
            /// Records the fade length before anything else, because both FadeInSource and
            /// FadeOutSource read LastFadeDuration. It then marks whether the cue overrides the
            /// room default and turns the cue into playback data. A null fadeDuration, as from a
            /// SetMusicCueEvent with no Duration, becomes c_DefaultFadeDuration.
            /// </summary>
            public void SetMusic(MusicCue cue, 
                float? volume = null,
                float? fadeDuration = c_DefaultFadeDuration)
            {
                LastFadeDuration = fadeDuration ?? c_DefaultFadeDuration;
                // The comparison uses the room default at this moment. A cue equal to that default
                // counts as no override, so a later room change may replace it.
                HasOverrideCue = cue != DefaultMusicCue;
                // Must come before UpdateCueState, which reads the MusicCue property rather than
                // its cue argument.
                MusicCue = cue;

                var data = UpdateCueState(cue);
                // An explicit volume replaces the cue's own volume for this play; the cue asset
                // keeps its own.
                if (volume.HasValue)
                    data = new SetMusicData(data.Music, volume.Value, data.Pitch, data.Loop, data.LoopStart, data.Channel);
                
                SetMusic(data);
            }
            
            /// <summary>
            /// The cross-fade itself. If something is playing, the sources swap and the old one
            /// fades out and stops; then the new data goes onto the source that is now primary.
            /// </summary>
            private void SetMusic(SetMusicData data)
            {
                
                if (PrimarySource.isPlaying)
                {
                    SwapSources();
                    FadeOutSource(SecondarySource);
                }

                data.SetData(PrimarySource);

                if (PrimarySource.clip) // it is possible the cue is silent (clip == null), therefore unplayable
                {
                    // Restarts the wrap check. Without this, the previous position would be
                    // compared with the new clip's start and would look like a loop.
                    sample = 0;
                    PrimarySource.Play();
                    FadeInSource(PrimarySource, volume: data.Volume);
                }
                
                // Stored even for a silent cue, so UpdateVolume and the save file still have a
                // volume.
                LastVolume = data.Volume;
            }

            /// <summary>
            /// Fades the source up from silence to volume times the global music volume over
            /// LastFadeDuration. Only the latest fade-in is kept, in fadeInSeq.
            /// </summary>
            private void FadeInSource(AudioSource source, float volume = DefaultVolume)
            {
                if (fadeInSeq != null)
                {
                    //Instant complete previous fade so the previous fadeIN action
                    //doesn't mess up the new fade id.
                    fadeInSeq.InstantComplete();
                }

                // Starting from 0 is what makes this a fade. SetData had just set the cue's volume
                // on this source.
                source.volume = 0;
                fadeInSeq = FadeVolume(
                    source, volume, LastFadeDuration);
            }

            /// <summary>
            /// Fades the source to zero and adds a Stop call to the same sequence, so the source
            /// that fades out ends up not playing.
            /// </summary>
            private void FadeOutSource(AudioSource source)
            {
                if (fadeOutSeq != null)
                {
                    //Instant complete previous fade so the previous fadeOut action
                    //doesn't mess up the new fade id.
                    fadeOutSeq.InstantComplete();
                }

                var action = FadeVolume(source, 0, LastFadeDuration);
                Action.Call(action, source.Stop);
                fadeOutSeq = action;
            }
            /// <summary>
            /// The latest fade sequences of this channel, kept so a new fade can finish the
            /// previous one at once before it starts.
            /// </summary>
            private ActionSequence fadeOutSeq;
            private ActionSequence fadeInSeq;
            
            /// <summary>
            /// Fades only PrimarySource; SetMusicVolumeEvent and MusicController.FadeVolume use it.
            /// The sequence goes back to the caller and is not kept in fadeInSeq or fadeOutSeq.
            /// </summary>
            public ActionSequence FadeVolume(float volume, float duration)
            {
                return FadeVolume(PrimarySource, volume, duration);
            }
            
            /// <summary>
            /// Builds a sequence from the source GameObject's actions that tweens source.volume to
            /// the target. For example, volume 0.5 with a global MusicVolume of 0.8 targets 0.4.
            /// </summary>
            private static ActionSequence FadeVolume(AudioSource source, float volume, float duration)
            {
                ActionSequence action = Action.Sequence(source.gameObject.GetActions());
                Action.Property(action, source.GetProperty(p => p.volume),
                    volume *AudioSettings.Instance.MusicVolume, //target
                    duration);
                return action;
            }

            /// <summary>
            /// Runs for every channel after a room loads. A channel playing an override keeps it;
            /// otherwise it may switch to the new room's default.
            /// </summary>
            public void RestartIfChanged()
            {
                if (HasOverrideCue)
                    return;

                MusicCue cue = DefaultMusicCue;
                if (cue != Instance.InstanceCurrentCue)
                {
                    SetMusic(cue, fadeDuration: c_DefaultFadeDuration);
                }
            }
            public const string c_FoldoutLabel = "Serialized Data";
            /// <summary>
            /// Resumes a channel after its saved fields are loaded. With no saved cue name, it
            /// plays the room default, or silence. Otherwise it loads the cue by name through
            /// AssetManager and, in the completion callback, plays it at the saved LastVolume.
            /// </summary>
            public void LoadFromSavedData()
            {
                if (string.IsNullOrEmpty(LastCue))
                {
                    SetMusic(DefaultMusicCue, fadeDuration: c_DefaultFadeDuration); //We're just use default, we don't need to load a scriptable object
                    return;
                }
                
                SingletonScriptableObject<AssetManager>.Instance.MusicCues.LoadAsset(LastCue,
                    onComplete: o =>
                    {
                        //Song was loaded, forward it into set int so we can start it playing
                        SetMusic(o.Result, LastVolume, fadeDuration: c_DefaultFadeDuration);
                    });
            }
            
            /// <summary>
            /// Turns the cue into playback data and records its name in LastCue, the serialized
            /// field that LoadFromSavedData reads back.
            /// </summary>
            private SetMusicData UpdateCueState(MusicCue cue)
            {
                SetMusicData musicData;
                if (cue)
                {
                    musicData = MusicCue.MusicData;
                    LastCue = MusicCue.name;
                    //Then save the cue's name, for the reset state scenario
                }
                else
                {
                    // last cue invalid: use defaults
                    musicData = new SetMusicData(
                        null, //I.E No song, silence.
                        DefaultVolume, 1, true, 0, MusicChannelType.Music);
                    // Clearing the name makes LoadFromSavedData fall back to the room default
                    // after a reload.
                    LastCue = null;
                }
                
                return musicData;
            }
        }

        /// <summary>
        /// Needs Instance, which is set in Awake, and reads the cue of the Music channel.
        /// </summary>
        public static MusicCue CurrentCue => Instance.InstanceCurrentCue;
        private MusicCue InstanceCurrentCue => DefaultChannel.MusicCue;
        private MusicChannel DefaultChannel => channels[MusicChannelType.Music];

        /// <summary>
        /// Keyed by channel type. It is filled in Awake and replaced by the result of MergeChannels
        /// after a game load. Because it is serialized, it is part of the JSON that OnGameLoaded
        /// writes over the controller.
        /// </summary>
        [SerializeField]
        private SerializableDictionary<MusicChannelType, MusicChannel> channels = new();

        /// <summary>
        /// Save data kept on the controller itself; OnGameLoaded reads it only for files before
        /// 6.4, then clears it.
        /// </summary>
        [SerializeField, HideInInspector] private string LastCueName;
        [SerializeField, HideInInspector] private float LastVolume;
    
        public static MusicController Instance { get; private set; }

        public void Awake()
        {
            // First one out the gate takes .Instance
            Instance = this;
            
            // Channels must exist before any handler is connected, because every handler looks
            // channels up.
            AddChannels();

            AudioSettings.OnMusicVolumeUpdated.AddListener(OnMusicVolumeUpdated);
            ConnectToMusic();
            
            EventSystem.Connect(Game.GameSession, Events.GameLoaded, OnGameLoaded);
            EventSystem.Connect(Game.GameSession, Events.ResetState, OnSetDefaultMusic);
        }
        
        /// <summary>
        /// Only the Music channel follows the room default. The SFX channel stays silent until a
        /// cue is sent to it.
        /// </summary>
        private void AddChannels()
        {
            channels.Add(MusicChannelType.Music, new MusicChannel(gameObject, true));
            channels.Add(MusicChannelType.SFX, new MusicChannel(gameObject));
        }

        //It's necessary to perform this BEFORE fades & time lapse in unity
        //because audio is non deterministic, therefore always
        //relies on the current state of undeterministic systems to play.
        private void Update()
        {
            foreach (MusicChannel channel in channels.Values)
            {
                channel.UpdateSamplesAndLoopPosition();
            }
        }

        /// <summary>
        /// vol is the new global music volume from AudioSettings. Each channel's playing source
        /// becomes its own LastVolume times vol.
        /// </summary>
        private void OnMusicVolumeUpdated(float vol)
        {
            foreach (MusicChannel channel in channels.Values)
            {
                channel.UpdateVolume(vol);
            }
        }
        
        /// <summary>
        /// SetMusic is connected for two payload types, a bare cue and SetMusicCueEvent, and each
        /// has its own OnSetMusic overload. DisconnectFromMusic must remove exactly this list.
        /// </summary>
        private void ConnectToMusic()
        {
            EventSystem.Connect<EventData<MusicCue>>(Game.GameSession,
                Events.SetMusic, OnSetMusic);
            EventSystem.Connect<SetMusicCueEvent>(Game.GameSession,
                Events.SetMusic, OnSetMusic);
            
            EventSystem.Connect<SetMusicVolumeEvent>(Game.GameSession,
                Events.SetMusicVolume, OnSetMusicVolume);
            
            EventSystem.Connect(Game.GameSession,
                Events.SetDefaultMusic, OnSetDefaultMusic);
            
            EventSystem.Connect(Game.GameSession,
                Events.PostRoomLoaded, OnPostRoomLoaded);
        }

        /// <summary>
        /// Used while a save loads, so that no music event changes the channels during the merge.
        /// ConnectToMusic runs again after the room loads.
        /// </summary>
        private void DisconnectFromMusic()
        {
            EventSystem.Disconnect<EventData<MusicCue>>(Game.GameSession,
                Events.SetMusic, OnSetMusic);
            EventSystem.Disconnect<SetMusicCueEvent>(Game.GameSession,
                Events.SetMusic, OnSetMusic);
            
            EventSystem.Disconnect<SetMusicVolumeEvent>(Game.GameSession,
                Events.SetMusicVolume, OnSetMusicVolume);
            
            EventSystem.Disconnect(Game.GameSession,
                Events.SetDefaultMusic, OnSetDefaultMusic);
            
            EventSystem.Disconnect(Game.GameSession,
                Events.PostRoomLoaded, OnPostRoomLoaded);
        }

        /// <summary>
        /// Steps: stop listening, keep the current channels, write the saved JSON over the
        /// controller, put the live sources back through MergeChannels, and wait for the room load
        /// to restart music and reconnect.
        /// </summary>
        private void OnGameLoaded(EventData obj)
        {
#pragma warning disable CS0618 // Type or member is obsolete --- don't need game version because version already checked before new game is loaded
            DisconnectFromMusic();
            
            // The save-file info carries the controller's JSON and the file version that decides
            // which restore path runs below.
            var data = (SaveGameManager.SaveFileInfo)(obj as EventData<SaveGameManager.SaveFileInfo>);
            // recover default channels
            var oldChannels = new SerializableDictionary<MusicChannelType, MusicChannel>(channels);
            // load saved data over our new default channels
            JsonUtility.FromJsonOverwrite(data.MusicControllerJSON, this);
            // merge new default channels with saved data
            
            channels = MergeChannels(channels, oldChannels);
            
            // Restoring waits for the room load so that DefaultMusicCue reads the new room.
            EventRoutine.Create(Game.GameSession, Events.PostRoomLoaded, () =>
            {
                // Files before 6.4 stored one cue name and volume on the controller rather than in
                // each channel. That cue plays on the channel its data names, and the old fields
                // are then cleared.
                if (data.FileVersion < new FileVersion(6, 4))
                {
                    // Can move to the versioning system, but keeping it here 
                    // because this is the single instance == easier to read logic
                    if (string.IsNullOrEmpty(LastCueName))
                    {
                        DefaultChannel.SetDefaultMusic();
                    }
                    else
                    {
                        SingletonScriptableObject<AssetManager>.Instance.MusicCues.LoadAsset(LastCueName,
                            onComplete: o =>
                            {
                                MusicCue cue = o.Result;
                                MusicChannel channel = GetMusicChannel(cue);
                                if (cue)
                                {
                                    channel.SetMusic(cue, LastVolume);
                                }

                                LastCueName = null;
                                LastVolume = 1f;
                            });
                    }
                }
                else
                {
                    
                    // we must transfer settings from the saved data to the default channels
                    // so we can load up music
                    foreach (MusicChannel channel in channels.Values)
                    {
                        channel.LoadFromSavedData();
                    }
                }

                // Reconnect to music after everything is loaded
                ConnectToMusic();
            }, once: false);
#pragma warning restore CS0618
        }
        
        //Why are we doing this? Well because json serializer
        //destroys the scriptableObject references in the play mode
        //scenario. Loading the dictionaries from a json object then
        //too
        private static SerializableDictionary<MusicChannelType, MusicChannel> MergeChannels(
            IDictionary<MusicChannelType, MusicChannel> newChannels, 
                IDictionary<MusicChannelType, MusicChannel> oldChannels)
        {
            var mergedChannels = new SerializableDictionary<MusicChannelType, MusicChannel>();
            foreach (KeyValuePair<MusicChannelType, MusicChannel> kvp in oldChannels)
            {
                if (newChannels.TryGetValue(kvp.Key, out MusicChannel newChannel))
                {
                    // this is for the _saved channel_
                    // should it use room?
                    newChannel.UseRoomDefault = kvp.Value.UseRoomDefault;
                    // Because we don't save the _audio source references_ we have to
                    // copy these here as well
                    newChannel.SetAudioSources(kvp.Value.PrimarySource, kvp.Value.SecondarySource);
                    mergedChannels[kvp.Key] = newChannel;
                }
            }

            return mergedChannels;
        }

        private void OnSetMusicVolume(SetMusicVolumeEvent data)
        {
            if (!channels.TryGetValue(data.Channel, out MusicChannel channel))
            {
                //This is going to come up when the user is setting volumes.
                //Would be better to just show an empty one, and then make it when we need to play it
                return;
            }
            
            channel.FadeVolume(data.Volume, data.Duration);
        }
        
        public void FadeVolume(float volume, float duration)
        {
            FadeVolume(MusicChannelType.Music, volume, duration);
        }
        /// <summary>
        /// Does nothing when the channel type is not in channels.
        /// </summary>
        public void FadeVolume(MusicChannelType channelType, float volume, float duration)
        {
            if (!channels.TryGetValue(channelType, out MusicChannel channel))
            {
                return;
            }
            channel.FadeVolume(volume, duration);
        }

        /// <summary>
        /// Picks the channel named in the cue's data. A null cue, null data or a channel type that
        /// is not in channels falls back to the Music channel.
        /// </summary>
        private MusicChannel GetMusicChannel(MusicCue cue)
        {
            if (cue != null && cue.MusicData is { } musicData)
            {
                if (channels.TryGetValue(cue.MusicData.Channel, out MusicChannel channel))
                {
                    //use the proper channel
                    return channel;
                }
            }
            
            return DefaultChannel;
        }
        
        /// <summary>
        /// Plays the cue on the channel its data names, with the default fade.
        /// </summary>
        public void OnSetMusic(EventData<MusicCue> obj)
        {
            MusicChannel channel = GetMusicChannel((MusicCue)obj);
            channel.SetMusic((MusicCue)obj, fadeDuration: MusicController.c_DefaultFadeDuration);
        }

        /// <summary>
        /// An explicit ChannelType overrides the cue's own channel; otherwise the cue picks it. A
        /// null Duration becomes the default fade in SetMusic.
        /// </summary>
        public void OnSetMusic(SetMusicCueEvent obj)
        {
            MusicChannel channel = obj.ChannelType.HasValue 
                ? channels[obj.ChannelType.Value] 
                : GetMusicChannel(obj.MusicCue);
            
            channel.SetMusic(
                obj.MusicCue,
                fadeDuration: obj.Duration);
        }

        /// <summary>
        /// Connected for both SetDefaultMusic and ResetState. Only the Music channel is touched.
        /// </summary>
        public void OnSetDefaultMusic()
        {
            DefaultChannel.SetDefaultMusic();
        }

        /// <summary>
        /// After a room load, each channel may switch to the new room's default music; see
        /// RestartIfChanged.
        /// </summary>
        private void OnPostRoomLoaded(EventData obj)
        {
            foreach (MusicChannel channel in channels.Values)
            {
                channel.RestartIfChanged();
            }
        }
    }
}
