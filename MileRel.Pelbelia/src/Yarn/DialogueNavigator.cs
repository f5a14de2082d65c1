/*
 * Manages the dialogue text box as a state machine. It holds lines that arrive from the dialogue
 * manager, pages through text that is longer than one page, and asks for the next line only once
 * the current one has finished. Events from the dialogue manager, the text box and the game
 * session set the private flags. Every handler then funnels into NextPage, which tests those flags
 * in a fixed order to pick exactly one action for each call. A line ending in the continue-page
 * tag is chained onto the next line without waiting for player input.
 */
using UnityEngine;
using System;
using System.Reflection;
using TMPro;
using FileHelpers;
using MileRel.Pelbelia.ScriptableObjects;
using MileRel.Pelbelia.UI;
using MileRel.Pelbelia.UEATResources;

namespace MileRel.Pelbelia.Yarn
{
	public class DialogueNavigator : MonoBehaviour
	{
		[SerializeField]
		private GameObject _DialogueManagerTarget;
		/// <summary>
		/// Falls back to this component's own GameObject when no target is assigned, so every
		/// dialogue-manager event below is then listened for and dispatched locally.
		/// </summary>
		public GameObject DialogueManagerTarget
		{
			get
			{
				if(_DialogueManagerTarget == null)
				{
					_DialogueManagerTarget = gameObject;
				}
				return _DialogueManagerTarget;
			}
			set => _DialogueManagerTarget = value;
		}
		public GameObject TextBoxTarget;
		public TextSettings Settings;
		/// <summary>
		/// A delegate to object.MemberwiseClone, giving a shallow copy of a StringEvent so that
		/// editing its text does not change the instance the dispatcher handed over.
		/// </summary>
		private static readonly Func<object, object> s_memberwiseCloneMethod = (Func<object, object>)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).CreateDelegate(typeof(Func<object, object>));

		private bool PickingOption = false;
		private bool IsLineComplete = true;
		private bool IsTextRemaining = false;
		private bool IsLineReady = false;
		private bool DialogueEnded = false;
		private bool ContinuePage = false;

		//delay first line until everything is setup
		private bool NewDialogue = true;

		private StringEvent StoredLine;
		private bool Initialized;
		private bool WaitingForCommand;
		private bool LineStartedSent;

		/// <summary>
		/// True while the typewriter has not yet revealed the current page's last character; for
		/// example, with lastCharacterIndex 40 it is still running at 40 visible characters and
		/// done at 41.
		/// </summary>
		private bool IsPageRunning
		{
			get
			{
				return TextBoxProController.Instance.TextComp.maxVisibleCharacters <= TextBoxProController.Instance.CurrentPage.lastCharacterIndex;
			}
		}


		private void Awake()
		{
			// NextPage arrives on this object; the rest arrive from the dialogue manager target,
			// the text box or the game session. GameLoaded and ResetState share one reset handler.
			EventSystem.Connect(gameObject, "NextPage", NextPage);
			EventSystem.Connect(DialogueManagerTarget, "LineResult", OnLineResult);
			EventSystem.Connect(DialogueManagerTarget, "PickOptionResult", OnPickOptionResult);
			EventSystem.Connect(DialogueManagerTarget, "DialogueStarted", OnDialogueStarted);
			EventSystem.Connect(DialogueManagerTarget, "DialogueClosed", OnDialogueEnded);
			EventSystem.Connect(DialogueManagerTarget, "OptionPicked", OnOptionPicked);
			EventSystem.Connect(GameSession.Game.GameSession, "CommandFinished", OnCommandFinished);
			EventSystem.Connect(TextBoxTarget, "PageFinished", OnPageDone);
			EventSystem.Connect(TextBoxTarget, "TextFinished", OnTextFinished);
			EventSystem.Connect(GameSession.Game.GameSession, "RoomLoaded", OnRoomLoaded);
			EventSystem.Connect(GameSession.Game.GameSession, "GameLoaded", OnResetState);
			EventSystem.Connect(GameSession.Game.GameSession, "DialogueLoaded", OnDialogueLoaded);
			EventSystem.Connect(GameSession.Game.GameSession, "WaitForCommand", OnWaitForCommand);
			EventSystem.Connect(GameSession.Game.GameSession, "ResetState", OnResetState);
		}

		private void OnResetState(EventData obj)
		{
			IsLineComplete = true;
			PickingOption = false;
			IsTextRemaining = false;
			IsLineReady = false;
			DialogueEnded = false;
			ContinuePage = false;
			NewDialogue = true;
			StoredLine = null;
			Initialized = false;
			WaitingForCommand = false;
			LineStartedSent = false;
		}

		private void OnWaitForCommand(EventData data)
		{
			// While this is true, NextPage returns without acting unless an option is being
			// picked.
			WaitingForCommand = (bool)(data as BoolEvent);
		}

		/// <summary>
		/// Page number within the current line, shared statically: 1 at dialogue start and for each
		/// new line that is not a continuation, then raised once for each overflow page, so a
		/// three-page line counts 1, 2, 3.
		/// </summary>
		public static int CurrentPage = 1;

		private void OnDialogueLoaded(EventData obj)
		{
			StringEvent data = obj as StringEvent;
			WaitingForCommand = false;
			DialogueEnded = false;
			IsLineComplete = true;
			PickingOption = false;
			Initialized = true;
			// A non-empty loaded line becomes the stored, ready line, so the NextPage call below
			// displays it at once.
			if (!string.IsNullOrEmpty(data))
			{
				IsLineReady = true;
				StoredLine = data;
			}
			if (DialogueManager.LastNodeType == DialogueManager.NodeType.NodeComplete)
			{
				DialogueManager.Instance.InstantComplete = false;
			}
			// Runs before DialogueLoadedAndVisible is dispatched, so listeners of that event see
			// the restored text already set.
			NextPage();
			EventSystem.DispatchEvent(GameSession.Game.GameSession, "DialogueLoadedAndVisible");
		}

		private void OnCommandFinished(EventData obj)
		{
			IsLineReady = false;
			IsLineComplete = true;
			// With instant completion on, NextPage can run here and then run again if the page has
			// already finished, which advances twice.
			if (DialogueManager.Instance.InstantComplete && Initialized)
			{
				NextPage();
			}
			if (!IsPageRunning)
			{
				NextPage();
			}
		}

		private void OnRoomLoaded(EventData data)
		{
			// Unsubscribes itself, so only the first RoomLoaded after Awake reaches this handler
			// and it does nothing else.
			EventSystem.Disconnect(GameSession.Game.GameSession, "RoomLoaded", OnRoomLoaded);
		}

		private void InitialInit()
		{
			if (!Initialized)
			{
				// On the first line only, this extra NextPage takes the line-complete branch and
				// marks the stored line ready, so the NextPage that follows in OnLineResult can
				// show it.
				if (!IsLineReady)
				{
					NextPage();
				}
				Initialized = true;
			}
		}

		private void OnDialogueStarted(EventData data)
		{
			CurrentPage = 1;
			WaitingForCommand = false;
			DialogueEnded = false;
			IsLineComplete = true;
			PickingOption = false;
			// The first dialogue after a reset leaves the line not ready; any later dialogue marks
			// it ready straight away.
			IsLineReady = !NewDialogue;
			NewDialogue = false;
		}

		private void OnOptionPicked(EventData data)
		{
			IsLineComplete = true;
			PickingOption = false;
			NextPage();
			if (!IsPageRunning)
			{
				NextPage();
			}
		}

		private void OnPickOptionResult(EventData data)
		{
			// With this flag set, NextPage only forces instant completion until an option is
			// picked.
			PickingOption = true;
			IsLineReady = false;
		}

		private void OnDialogueEnded(EventData data)
		{
			IsLineReady = false;
			DialogueEnded = true;
			PickingOption = false;
			StoredLine = null;
			NextPage();
		}

		/// <summary>
		/// Stores the incoming line and strips the continue-page tag. When a line is complete and
		/// no page is running, a single NextPage usually just marks the line ready through the
		/// line-complete branch, so it appears on the following NextPage.
		/// </summary>
		public void OnLineResult(EventData data)
		{
			StoredLine = data as StringEvent;
			GetContinuePage();
			IsTextRemaining = false;
			if (PickingOption)
			{
				PickingOption = false;
				NextPage();
			}

			InitialInit();
			NextPage();
		}

		public void OnPageDone(EventData data)
		{
			IsTextRemaining = true;
			IsLineReady = false;
			// An instant-complete request then covers only the page it was made on, except in a
			// continue-page chain, where it carries over.
			if (!ContinuePage)
			{
				Settings.InstantCompleteText = false;
			}
		}

		public void OnTextFinished(EventData data)
		{
			IsTextRemaining = false;
			IsLineComplete = true;

			if (!DialogueEnded && !PickingOption)
			{
				// Captured before RunLine because that dispatch may deliver a new line, and
				// OnLineResult recomputes ContinuePage from that line.
				bool previousContinuePage = ContinuePage;
				EventSystem.DispatchEvent(DialogueManagerTarget, "RunLine");
				EventSystem.DispatchEvent(DialogueManagerTarget, "PostRunLine");
				// A finished continue-page line moves on to the next line without input, then
				// restores text clearing after the SetClearText false that NextPage sent.
				if (previousContinuePage)
				{
					NextPage();
					ContinuePage = false;
					EventSystem.DispatchEvent(TextBoxTarget, "SetClearText", new BoolEvent(true));
				}
			}
		}

		private void GetContinuePage()
		{
			string continuePageTag = CustomTags.ContinuePageTag;
			// Lines shorter than the tag cannot end with it. Trailing spaces are ignored when the
			// test is made, but Replace then removes every occurrence of the tag in the copied
			// text.
			if (StoredLine.value.Length >= continuePageTag.Length)
			{
				ContinuePage = StoredLine.value.TrimEnd(' ').EndsWith(continuePageTag);
				if (ContinuePage)
				{
					StoredLine = (StringEvent)s_memberwiseCloneMethod(StoredLine);
					StoredLine.value = StoredLine.value.Replace(continuePageTag, string.Empty);
				}
			}
			else
			{
				ContinuePage = false;
			}
		}

		/// <summary>
		/// Only the first branch whose condition holds runs, in this priority: option picking,
		/// command wait, dialogue end, ready line, remaining pages, completed line, running page.
		/// </summary>
		public void NextPage()
		{
			if (PickingOption)
			{
				Settings.InstantCompleteText = true;
			}
			else if (WaitingForCommand)
			{
				return;
			}
			else if (DialogueEnded)
			{
				EventSystem.DispatchEvent(GameSession.Game.GameSession, "UIOff");
				//End of line
			}
			else if (IsLineReady)
			{
				if (StoredLine != null)
				{
					if (!LineStartedSent)
						EventSystem.DispatchEvent(GameSession.Game.GameSession, "LineStarted");
					if (RoomManager.IsRoomBeingLoaded || CommandHandler.Instance.RoomWillBeLoaded)
					{
						// Text is held back until the room load finishes, then NextPage runs
						// again; the line stays stored meanwhile and its start is not sent twice.
						LineStartedSent = true;
						EventRoutine.Create(GameSession.Game.GameSession, (Events)"PreRoomLoaded", data =>
						{
							NextPage();
						});
						return;
					}
					LineStartedSent = false;
					IsLineComplete = false;
					Settings.InstantCompleteText = false;
					// Set before SetText, so that the history records the new line's page.
					if (!ContinuePage)
					{
						CurrentPage = 1;//this is when we know the page is new
					}
					SetText(StoredLine);
					if (ContinuePage)
					{
						EventSystem.DispatchEvent(TextBoxTarget, "SetClearText", new BoolEvent(false));
					}
				}
				// Also drops the ready flag when no line was stored, which leaves the navigator
				// waiting for the next line.
				StoredLine = null;
				IsLineReady = false;
				//else keep waiting for line
			}
			else if (IsTextRemaining && !IsPageRunning)
			{
				Settings.InstantCompleteText = false;
				IsTextRemaining = false;
				IsLineComplete = false;
				CurrentPage++;
				EventSystem.DispatchEvent(TextBoxTarget, "NextPage");
				EventSystem.DispatchEvent(GameSession.Game.GameSession, "LineStarted");
			}
			else if (IsLineComplete && !IsPageRunning)
			{
				//This can occur on a variable wait
				if (StoredLine != null)
				{
					IsLineReady = true;
				}
				else
				{
					EventSystem.DispatchEvent(DialogueManagerTarget, "RunLine");
					EventSystem.DispatchEvent(DialogueManagerTarget, "PostRunLine");
				}
			}
			else if (IsPageRunning)
			{
				Settings.InstantCompleteText = true;
				// During a continue-page chain, later lines are routed to OnInstantLineResult so
				// they appear at once instead of waiting for input.
				if (ContinuePage)
				{
					EventSystem.Disconnect(DialogueManagerTarget, "LineResult", OnLineResult);
					EventSystem.Connect(DialogueManagerTarget, "LineResult", OnInstantLineResult);
				}
			}
		}

		/// <summary>
		/// Shows each incoming line immediately and restores the normal LineResult handler as soon
		/// as a line without the continue-page tag arrives.
		/// </summary>
		private void OnInstantLineResult(EventData data)
		{
			StoredLine = data as StringEvent;
			GetContinuePage();
			if (!ContinuePage)
			{
				EventSystem.Connect(DialogueManagerTarget, "LineResult", OnLineResult);
				EventSystem.Disconnect(DialogueManagerTarget, "LineResult", OnInstantLineResult);
			}
			SetText(StoredLine);
		}

		/// <summary>
		/// The same event object is sent to the text box, to this object and to the game session.
		/// </summary>
		private void SetText(StringEvent data)
		{
			EventSystem.DispatchEvent(TextBoxTarget, "SetText", data);
			EventSystem.DispatchEvent(gameObject, "SetText", data);
			EventSystem.DispatchEvent(GameSession.Game.GameSession, "SetText", data);
		}
	}
}
