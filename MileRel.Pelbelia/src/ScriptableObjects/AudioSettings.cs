/*
 * Keeps global, music, sound-effect and voice volumes in a singleton settings asset, and each
 * property setter clamps its value to 0..1. Global volume goes straight to the AudioListener, and
 * music volume is broadcast through the static OnMusicVolumeUpdated event. Sound-effect and voice
 * volumes are only read back through GetVolumeFromSoundType. On the session's SettingsLoaded
 * event, the global and music volumes are applied again from the stored fields.
 */
using System;
using MileRel.Extensions.GameObject;
using MileRel.SingletonScriptableObject;
using MileRel.GameSession;
using UnityEngine;
using UnityEngine.Events;

namespace MileRel.Pelbelia.ScriptableObjects
{
	[CreateAssetMenu(fileName = "AudioSettings", menuName = "Settings/AudioSettings", order = 1)]
	public class AudioSettings : SingletonScriptableObject<AudioSettings>, ISerializationCallbackReceiver
	{
		public enum SoundType
		{
			SFX,
			Music,
			Voice,
		}

		[SerializeField, Range(0, 1)] private float _GlobalVolume = 1;
		public float GlobalVolume
		{
			get
			{
				return _GlobalVolume;
			}
			set
			{
				_GlobalVolume = Mathf.Clamp01(value);

				// AudioListener.volume scales everything that is heard, so all sources change at
				// once.
				AudioListener.volume = _GlobalVolume;
			}
		}

		[SerializeField, Range(0, 1)] private float _MusicVolume = 1;
		public float MusicVolume
		{
			get
			{
				return _MusicVolume;
			}
			set
			{
				_MusicVolume = Mathf.Clamp01(value);

				OnMusicVolumeUpdated.Invoke(_MusicVolume);
			}
		}

		[SerializeField, Range(0, 1)] private float _SFXVolume = 1;
		public float SFXVolume
		{
			get
			{
				return _SFXVolume;
			}
			set
			{
				_SFXVolume = Mathf.Clamp01(value);
			}
		}

		[SerializeField, Range(0, 1)] private float _VoiceVolume = 1;
		public float VoiceVolume
		{
			get
			{
				return _VoiceVolume;
			}
			set
			{
				_VoiceVolume = Mathf.Clamp01(value);
			}
		}

		public class AudioEvent : UnityEvent<float> { }
		public static AudioEvent OnMusicVolumeUpdated = new AudioEvent();

		protected override void OnSetAsInstance()
		{
			base.OnSetAsInstance();

			// The handler reads the raw fields, so values stored there without going through the
			// setters still reach the listener and the music subscribers.
			EventSystem.Connect(Game.GameSession, "SettingsLoaded", OnSettingsLoaded);
		}


		private static void OnSettingsLoaded(EventData obj) {
			AudioListener.volume = Instance._GlobalVolume;
			OnMusicVolumeUpdated.Invoke(Instance._MusicVolume);
		}

		public void OnBeforeSerialize()
		{
		}

		public void OnAfterDeserialize()
		{
		}

		public static float GetVolumeFromSoundType(SoundType type) {
			if (Instance == null) {
				// With no instance, every type plays at full volume.
				return 1;
			}

			switch (type) {
				case SoundType.SFX:   return Instance.SFXVolume;
				case SoundType.Music: return Instance.MusicVolume;
				case SoundType.Voice: return Instance.VoiceVolume;
				// Reached only by a value outside the three named types, such as a cast integer.
				default:              return Instance.GlobalVolume;
			}
		}
	}
}
