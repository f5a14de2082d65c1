/*
 * Spawns a standalone audio object at this object's position when the event fires and plays the
 * clip on it. Volume is scaled by the setting for the chosen sound type, and pitch gets a random
 * offset. The object is destroyed after the clip's length unless it loops or DestroySoundOnFinish
 * is off.
 */
using MileRel.OnEvent;
using MileRel.Pelbelia.ScriptableObjects;
using ActionSystem;
using UnityEngine;
using UnityEngine.Events;
using MileRel.Extensions.GameObject;
using AudioSettings = MileRel.Pelbelia.ScriptableObjects.AudioSettings;

namespace MileRel.Pelbelia.UEATResources.CustomOnEventScripts
{
  public class SpawnSoundOnEvent : MileRel.OnEvent.OnEvent
  {
    public AudioSettings.SoundType SoundType;
	public AudioClip SoundClip;
	public bool DestroySoundOnFinish = true;
	public GameObject SoundBasePrefab;
	public bool Loop;
	[Range(0, 256)] public int Priority = 128;
    [Range(0f, 1f)] public float Volume = 1f;
    [Range(-3, 3)] public float Pitch = 1f;
    [Range(0f, 3f)] public float PitchVariation;

	public override void OnEventFunc(EventData data)
	{
		GameObject spawnedSound;

		if (!SoundBasePrefab)
		{
			spawnedSound = new GameObject("Spawned Sound (Clone)");
		}
		else
		{
			spawnedSound = Instantiate(SoundBasePrefab);
		}

		spawnedSound.transform.position = transform.position;

		AudioSource audioSource = spawnedSound.GetOrAddComponent<AudioSource>();

		audioSource.clip = SoundClip;
		audioSource.loop = Loop;
		audioSource.priority = Priority;
		// The type's volume multiplies the local one: 0.8 with that type at 0.5 plays at 0.4.
		audioSource.volume = Volume * AudioSettings.GetVolumeFromSoundType(SoundType);
		// Pitch 1 with a variation of 0.2 gives a value from 0.8 to 1.2, drawn anew for each
		// spawn.
		audioSource.pitch = Pitch + PitchVariation * Random.Range(-1f, 1f);

		audioSource.Play();

		// A looped sound never finishes, so it stays.
		if (DestroySoundOnFinish && !Loop)
		{
			// The sequence runs on the spawned object's own actions.
			var seq = Action.Sequence(spawnedSound.GetActions());
			// Timed by a single clip length; without a clip it goes at once.
			Action.Delay(seq, SoundClip ? SoundClip.length : 0);
			Action.Call(seq, Destroy, spawnedSound);
		}

	}
  }
}
