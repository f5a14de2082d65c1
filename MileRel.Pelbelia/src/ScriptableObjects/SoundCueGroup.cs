using MileRel.Extensions.IList;
using System.Collections.Generic;
using UnityEngine;

namespace MileRel.Pelbelia.ScriptableObjects
{
	/// <summary>
	/// Functions just like a sound cue, except it plays a random cue from a list.
	/// </summary>
	[CreateAssetMenu(fileName = nameof(SoundCueGroup), menuName = "Settings/SoundCueGroup", order = 03)]
	public class SoundCueGroup : ScriptableObject
	{
		/// <summary>
		/// Plays one random cue each call; with dontRepeat set, the previous cue is left out of the
		/// draw, so consecutive calls differ whenever the list holds at least two distinct cues.
		/// </summary>
		public List<SoundCue> soundCues = new List<SoundCue>();
		public bool dontRepeat;
		private SoundCue lastCue;

		public SoundCue PlayRandomCue()
		{
			if (soundCues.Count == 0)
				return null;

			var copyList = soundCues;
			if (dontRepeat)
			{
				// A copy is taken so removing the last cue never alters the serialized list; a
				// single cue is kept.
				copyList = new List<SoundCue>(copyList);
				if (copyList.Count > 1)
					copyList.Remove(lastCue);
			}

			var cue = copyList.RandomFrom();
			cue.Play();

			lastCue = cue;

			return cue;
		}
	}
}
