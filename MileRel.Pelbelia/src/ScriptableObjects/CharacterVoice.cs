/*
 * Holds a talk sound with its volume and pitch settings, and registers each enabled asset in a
 * static lookup keyed by asset name.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MileRel.Pelbelia.ScriptableObjects
{
	[CreateAssetMenu(fileName = "CharacterVoice", menuName = "Settings/CharacterVoice", order = 3)]
	public class CharacterVoice : ScriptableObject
	{
		public static Dictionary<string, CharacterVoice> AllVoices = new Dictionary<string, CharacterVoice>();
		
		public AudioClip TalkSound;
		
		[Range(0f, 1f)]
		public float Volume = .2f;
		
		[Range(-3f, 3f)]
		public float Pitch;
		
		[Range(0f, 3f)]
		public float PitchVariation = .04f;

		private void OnEnable()
		{
			// Indexer assignment replaces any earlier asset with the same name instead of
			// throwing.
			AllVoices[name] = this;
		}
	}
}
