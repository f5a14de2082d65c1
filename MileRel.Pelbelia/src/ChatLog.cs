/*
 * Mirrors the dialogue page history as text objects under this transform. It rebuilds the whole
 * log on Awake and when a game loads, appends one entry per added page, and clears everything on
 * state reset. Consecutive pages from the same character share one speaker label, so an entry's
 * speaker text may be null.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using MileRel.GameSession;
using MileRel.Pelbelia.Yarn;
using MileRel.Pelbelia.ScriptableObjects;
using MileRel.Extensions.IList;
using MileRel.Extensions.GameObject;

namespace MileRel.Pelbelia
{
	public class ChatLog : MonoBehaviour
	{
		public TMP_Text speakerPrefab;
		public TMP_Text contentPrefab;

		public struct TextPair
		{
			public CharacterSettings speakingCharacter;
			public TMP_Text speaker;
			public TMP_Text dialogue;

			public TextPair(CharacterSettings speakingCharacter, TMP_Text speaker, TMP_Text dialogue)
			{
				this.speakingCharacter = speakingCharacter;
				this.speaker = speaker;
				this.dialogue = dialogue;
			}

			public void DestroyAgnostic()
			{
				// The null-conditional skips the absent speaker label of a continued speaker.
				speaker?.gameObject.DestroyAgnostic();
				dialogue?.gameObject.DestroyAgnostic();
			}
		}

		private List<TextPair> textPairs = new List<TextPair>();
		void Awake()
		{
			EventSystem.Connect(WaybackMachine.Instance.gameObject, "PageHistoryAdded", OnPageHistoryAdded);
			EventSystem.Connect(Game.GameSession, Events.GameLoaded, OnPageHistoryLoaded);
			EventSystem.Connect(Game.GameSession, Events.ResetState, OnResetState);
			RemakeLog();
		}

		private void OnResetState(EventData obj)
		{
			ClearLog();
		}

		private void OnPageHistoryLoaded(EventData obj)
		{
			RemakeLog();
		}

		private void RemakeLog()
		{
			ClearLog();
			foreach (var data in WaybackMachine.Instance.PageList)
			{
				AddPair(data);
			}
		}

		private void OnPageHistoryAdded(EventData obj)
		{
			AddPair(WaybackMachine.Instance.PageList.Back());
		}

		public void ClearLog()
		{
			foreach(var textPair in textPairs)
			{
				textPair.DestroyAgnostic();
			}
			textPairs.Clear();
		}

		private void AddPair(WaybackMachine.TextPageInfo info)
		{
			TMP_Text charTextObj = null;
			// A speaker label is created for the first entry or when the character differs from
			// the previous entry's.
			if (textPairs.Count == 0 || info.Character != textPairs.Back().speakingCharacter)
			{
				charTextObj = Instantiate(speakerPrefab.gameObject, transform).GetComponent<TMP_Text>();
				// A missing character gives " ", which Trim makes empty; an empty last name leaves
				// just the first name.
				charTextObj.text = (info.Character?.FirstName.Name + " " + info.Character?.LastName.Name).Trim();
			}
			var textObj = Instantiate(contentPrefab.gameObject, transform).GetComponent<TMP_Text>();

			textObj.text = info.Text;

			textPairs.Add(new TextPair(info.Character, charTextObj, textObj));
		}
	}
}
