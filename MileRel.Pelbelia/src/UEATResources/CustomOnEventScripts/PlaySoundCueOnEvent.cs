/*
 * Plays one randomly picked sound cue when the event fires. It also builds an action sequence on
 * this object's action group that spans the delay and, optionally, the cue's length.
 */
using System.Collections.Generic;
using ActionSystem;
using MileRel.OnEvent;
using MileRel.Pelbelia.ScriptableObjects;
using MileRel.Extensions.IList;
using UnityEngine;

namespace MileRel.Pelbelia.UEATResources.CustomOnEventScripts
{
	public class PlaySoundCueOnEvent : EditOnEvent
	{
		public List<SoundCue> Sounds = new List<SoundCue>();
		public float Delay = 0f;
		public bool WaitForCompletion = true;
		public bool DestroyOnLoad = true;
		public int Repeat = 1;
		private ActionGroup Grp;

		public override void Awake()
		{
			base.Awake();

			Grp = this.GetActions();
		}

		public override void OnEventFunc(EventData data)
		{
			if (!isActiveAndEnabled)
			{
				return;
			}

			var seq = Action.Sequence(Grp);

			if (Delay > 0)
			{
				Action.Delay(seq, Delay);
			}

			var cue = Sounds.RandomFrom();

			if (cue)
			{
				// The start delay goes to the cue itself; the sequence delay above only lengthens
				// the sequence.
				cue.Play(Delay, dontDestroyOnLoad: !DestroyOnLoad, repeat: Repeat);
			}

			if (DispatchOnFinish)
			{
				if (cue && WaitForCompletion)
				{ 
					// With a Delay of 0.5 and a 2 second cue, the sequence spans 2.5 seconds.
					Action.Delay(seq, cue.Length);
				}
			}

			EditChecks(seq);
		}
	}
}
