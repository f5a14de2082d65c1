/*
 * Keeps a history of dialogue text pages so the player can page back and forward through earlier
 * lines in one text box. Each text set on the listened box appends an entry with its text, line ID
 * and speaker, while session events clear or reset the list and patch the speaker onto the newest
 * entry. OnPageUp and OnPageDown either move one page within the current entry or step
 * CurrentIndex to a neighbouring entry, and SetCurrentText redraws the box and announces that
 * entry's speaker. FinalCurrentPage holds the page the live dialogue reached, so paging down stops
 * there.
 */
using System.Collections.Generic;
using MileRel.Extensions;
using MileRel.Extensions.IList;
using UnityEngine;
using MileRel.Pelbelia.ScriptableObjects;
using MileRel.Pelbelia.UI;
namespace MileRel.Pelbelia.Yarn
{
	public class WaybackMachine : MonoBehaviour, ISerializationCallbackReceiver
	{
		public static WaybackMachine Instance;
		[SerializeField]
		[HideInInspector]
		public List<TextPageInfo> PageList = new ();
		[HideInInspector]
		private int CurrentIndex = -1;
		[SerializeField]
		[HideInInspector]
		public int FinalCurrentPage = 1;
		public TextSettings TextSettings;
		/// <summary>
		/// With an empty list CurrentIndex is -1, which equals Count - 1, so this is also true
		/// then.
		/// </summary>
		private bool IsFinalIndex => CurrentIndex == PageList.Count - 1;
		public bool ClearHistoryOnClose = true;
		public CharacterSettings LastCharacter
		{
			// The speaker is kept as a name rather than a reference, and the getter looks it up
			// again through Settings each time.
			get => Settings.GetCharacterSettings(LastCharacterName);
			set
			{
				if (!value)
				{
					LastCharacterName = null;
					return;
				}
				LastCharacterName = value.YarnInitials;
				// ReSharper disable once HeapView.BoxingAllocation
				if (value.LocalVariables.TryGetValue("StringifyName", out global::Yarn.Value sName) && sName.AsBool)
					LastCharacterName = value.FullName;
			}
		}
		[SerializeField]
		private string LastCharacterName;
		
		[HideInInspector]
		private bool ShouldReset;
		/// <summary>
		/// True when an older entry is shown, or when the newest entry is shown on a page before
		/// the one the live dialogue reached.
		/// </summary>
		public bool IsInHistory => !IsFinalIndex || ListenTextBox.TextComp.pageToDisplay < FinalCurrentPage; 
		public TextBoxProController ListenTextBox;
		
		private void Awake()
		{
			Instance = this;
			GameSession.Game.GameSession.Connect("ResetState", OnResetState);
			GameSession.Game.GameSession.Connect("NextPage", OnNextPage);
			ListenTextBox.gameObject.Connect("SetText", OnSetText);
			GameSession.Game.GameSession.Connect("DialogueClosed", OnDialogueClosed);

			GameSession.Game.GameSession.Connect("CharacterSpeakingInfo", OnCharacterSpeakingInfo);
			GameSession.Game.GameSession.Connect("DialogueLoaded", OnDialogueLoaded);
			GameSession.Game.GameSession.Connect("SetWaybackToCurrentPage", OnSetToCurrentPage);
		}

		private void OnResetState(EventData obj)
		{
			PageList.Clear();
			ResetHistory();
		}
		
		private void OnSetToCurrentPage(EventData obj)
		{
			SetToCurrentPage();
		}

		public void SetToCurrentPage()
		{
			CurrentIndex = PageList.Count - 1;
			SetCurrentText(FinalCurrentPage);
		}
		private void OnDialogueLoaded(EventData obj)
		{
		}
		private void OnCharacterSpeakingInfo(EventData obj)
		{
			// Unless the list is empty, the last node was an option set or dialogue is loading,
			// the previous speaker is written onto the newest page before LastCharacter takes the
			// incoming one.
			if (PageList.Count > 0 && DialogueManager.LastNodeType != DialogueManager.NodeType.OptionSet && !DialogueManager.IsDialogueLoading)
			{
				TextPageInfo lastPageInfo = PageList.Back();
				if (LastCharacter)
					lastPageInfo.Character = LastCharacter;
				else
					lastPageInfo.CharacterObjectName = LastCharacterName;
					
				// TextPageInfo is a struct, so the local is a copy and must be stored back for the
				// change to stick.
				PageList[^1] = lastPageInfo;
			}
			
			LastCharacter = (CharacterSettings)(obj as EventData<CharacterSettings>);
		}

		private void OnDialogueClosed(EventData obj)
		{
			ResetHistory();
		}
		private void ResetHistory()
		{
			LastCharacter = null;
			ShouldReset = false;
			// When ClearHistoryOnClose is off, pages are kept across dialogues and the index points
			// at the newest, as after a line; the page still resets.
			if (ClearHistoryOnClose)
			{
				PageList.Clear();
			}
			// Gives -1 after a clear, so the next OnSetText entry becomes index 0.
			CurrentIndex = PageList.Count - 1;
			FinalCurrentPage = 1;
		}
		
		
		private void OnSetText(EventData obj)
		{
			// The line ID stays null when the event is not a LineEvent.
			PageList.Add(new TextPageInfo((string)(obj as StringEvent), (obj as LineEvent)?.lineID, LastCharacter));
			FinalCurrentPage = DialogueNavigator.CurrentPage;
			CurrentIndex = PageList.Count - 1;
			UpdateCharacter();
			EventSystem.DispatchEvent(gameObject, "PageHistoryAdded");
		}

		private void OnTextFinished(EventData obj)
		{
		}

		private void OnPageFinished(EventData obj)
		{
		}

		private void UpdateCharacter()
		{
			TextPageInfo textPageInfo = PageList[CurrentIndex];
			if (textPageInfo.Character != null)
			{
				if (textPageInfo.Character.ShowNameBox)
					EventSystem.DispatchEvent(GameSession.Game.GameSession, "ShowCharacterName");
				else
				{
					EventSystem.DispatchEvent(GameSession.Game.GameSession, "HideCharacterName");
				}
				EventSystem.DispatchEvent(GameSession.Game.GameSession, "CharacterSpeaking", new StringEvent(textPageInfo.Character.FullName));
			}else if (!string.IsNullOrEmpty(textPageInfo.CharacterObjectName))
			{
				EventSystem.DispatchEvent(GameSession.Game.GameSession, "CharacterSpeaking", new StringEvent(textPageInfo.CharacterObjectName));
			}
			else
				EventSystem.DispatchEvent(GameSession.Game.GameSession, "HideCharacterName");
		}
		
		private void OnNextPage(EventData obj)
		{
			// A pending reset is used up by the next page request instead of recording that page.
			if (ShouldReset)
			{
				ResetHistory();
				return;
			}

			if (!gameObject.activeInHierarchy)
				return;
			FinalCurrentPage = ListenTextBox.TextComp.pageToDisplay;
		}

		
		public void OnPageUp()
		{
			int page = ListenTextBox.TextComp.pageToDisplay;
			// For example, entry 0 on page 1 cannot go further back, and an empty list has nothing
			// to show.
			if ((CurrentIndex <= 0 && page <= 1) || PageList.Count == 0)
				return;

			if (page > 1)
			{
				// Within one entry, page 3 goes to page 2.
				page = Mathf.Max(1, page - 1);
				SetCurrentText(page);
				return;
			}

			// Entry 2 on page 1 moves to entry 1. Page 1 is drawn first so textInfo.pageCount is
			// read from the newly laid-out text, say 4, and then page 4 is shown.
			CurrentIndex = Mathf.Max(0, CurrentIndex - 1);
			SetCurrentText(page);
			page = ListenTextBox.TextComp.textInfo.pageCount;
			SetCurrentText(page);
		}

		public void OnPageDown()
		{
			if (!gameObject.activeInHierarchy)
				return;
			int page = ListenTextBox.TextComp.pageToDisplay;
			// History must not run ahead of the live dialogue, so the newest entry stops at
			// FinalCurrentPage.
			if (IsFinalIndex && page >= FinalCurrentPage)
			{
				return;
			}

			if (ListenTextBox.TextComp.pageToDisplay < ListenTextBox.TextComp.textInfo.pageCount)
			{
				page += 1;
			}
			else
			{
				// Past the last page of an entry, move to the next entry's first page. The index
				// is clamped to the newest entry.
				CurrentIndex = Mathf.Min(PageList.Count - 1, CurrentIndex + 1);
				page = 1;
			}

			SetCurrentText(page);
		}

		private void SetCurrentText(int page = 1)
		{
			// The running page is finished before its text is replaced.
			ListenTextBox.FinishPage(ListenTextBox.IsRunning);
			ListenTextBox.SetTextAndPage(PageList[CurrentIndex].Text, PageList[CurrentIndex].LineID, page);
			UpdateCharacter();
		}

		public void OnBeforeSerialize()
		{
		}

		public void OnAfterDeserialize()
		{
			// After loading, the newest page is dropped and the index points at the new last
			// entry. One entry or fewer resets everything.
			if (PageList.Count > 1)
			{
				PageList.PopBack();
				CurrentIndex = PageList.Count - 1;
			}
			else
			{
				ResetHistory();
			}
		}

		[System.Serializable]
		public struct TextPageInfo
		{
			public string Text;
			public string LineID;
			public string CharacterObjectName;
			public CharacterSettings Character
			{
				get => Settings.GetCharacterSettings(CharacterObjectName);
				set
				{
					if (!value)
					{
						CharacterObjectName = null;
						return;
					}
					SetCharacter(value);
				}
			}

			/// <summary>
			/// CharacterObjectName is assigned before SetCharacter because a struct constructor
			/// must set every field before it calls an instance method.
			/// </summary>
			public TextPageInfo(string text = "", string lineID = null, CharacterSettings character = null)
			{
				Text = text;
				LineID = lineID;
				CharacterObjectName = null;
				SetCharacter(character);
			}

			/// <summary>
			/// A YarnInitials name is stored, or FullName when the character's StringifyName
			/// variable is true. A null character leaves the name unchanged.
			/// </summary>
			private void SetCharacter(CharacterSettings character)
			{
				if (!character)
					return;
				CharacterObjectName = character.YarnInitials;
				if (character.LocalVariables.TryGetValue("StringifyName", out global::Yarn.Value sName) && sName.AsBool)
					CharacterObjectName = character.FullName;
			}
		}

	}
}
