/*
 * Shows the choice buttons when the dialogue manager asks for an option. It picks a choice format,
 * using the one named by the Yarn variable CurrentChoiceFormat if set, waits OptionsDelay seconds
 * unless text is completing instantly, and then spawns the buttons. A button or one of seven
 * option keys calls PickOption. PickOption passes the index to the callback from the option set,
 * removes the buttons, requests the next line and dispatches OptionPicked. Game loads and dialogue
 * ends tear the option box down.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Yarn;
using MileRel.Pelbelia.InputManager;
using MileRel.Pelbelia.ScriptableObjects;
using MileRel.Extensions.GameObject;
using MileRel.Pelbelia.UEATResources;

namespace MileRel.Pelbelia.Yarn
{
	public class OptionPicker : MonoBehaviour
	{
		private List<Button> currentButtons = new List<Button>();
		public GameObject DialogueManagerObj => DialogueManager.Instance.gameObject;
		public ChoiceFormatInfo ChoiceFormat;
		private ChoiceFormatInfo defaultChoiceFormat;
		public TextSettings Settings;
		private GameObject optionBoxInstance;
		private OptionChooser optionChooser;
		private IList<string> options;

		private InputAction[] Keys;
		private void Awake()
		{
			var input = InputManager.PelbeliaInputActions.Instance.Player;
			// Key index maps to option index, so only the first seven options can be chosen from
			// the keyboard.
			Keys = new []
			{
				input.Option1,
				input.Option2,
				input.Option3,
				input.Option4,
				input.Option5,
				input.Option6,
				input.Option7
			};
			EventSystem.Connect(DialogueManagerObj, "PickOptionResult", OnPickOption);
			EventSystem.Connect(GameSession.Game.GameSession, "GameLoaded", OnGameLoadedOrDialogueEnded);
			EventSystem.Connect(GameSession.Game.GameSession, "EndDialogue", OnGameLoadedOrDialogueEnded);
			// Remembers the inspector-assigned format so that each new option set starts from it
			// again.
			defaultChoiceFormat = ChoiceFormat;
		}

		private void OnGameLoadedOrDialogueEnded(EventData obj)
		{
			DestroyButtons();
			// The shown options are gone with the dialogue, so their keys choose nothing.
			optionBoxInstance.Destroy();
			EventSystem.Disconnect(GameSession.Game.GameSession, "Update/Update", OnLogicUpdate);
		}

		private void OnPickOption(EventData eventData)
		{
			ChoiceFormat = defaultChoiceFormat;
			if (VariableStorage.TryGetVariable("CurrentChoiceFormat", out Value value))
			{
				if (!string.IsNullOrEmpty(value.AsString) || value.AsString == "0")
				{
					// Loads the named asset synchronously; an asset that fails to load falls back
					// to the default format and logs an error.
					ChoiceFormat = Addressables.LoadAssetAsync<ChoiceFormatInfo>(
						"Assets/Addressable/ScriptableObjects/ChoiceFormats/" + value.AsString + ".asset").WaitForCompletion();
					if (!ChoiceFormat)
					{
						Debug.LogError("Failed to find choice format " + value.AsString + ".");
						ChoiceFormat = defaultChoiceFormat;
					}
				}
			}

			DestroyButtons();
			var data = ((EventData<Dialogue.OptionSetResult>)eventData).value;
			float delay = Settings.OptionsDelay;
			if (!Settings.InstantCompleteText)
			{
				
				// Counts down once per Update and spawns the buttons as soon as the delay runs out
				// or instant completion is turned on; for example, OptionsDelay 0.5 at 60 frames
				// per second takes about 30 frames. The routine then kills itself.
				Action<EventRoutine> optionsDelay = routine =>
				{
					delay -= Time.deltaTime;
					if (delay <= 0 || Settings.InstantCompleteText)
					{
						SpawnButtons(data);
						routine.KillRoutine();
					}
				};
				EventRoutine.Create(GameSession.Game.GameSession, (Events)"Update/Update", optionsDelay, true);
			}
			else
			{
				SpawnButtons(data);
			}
		}

		private void SpawnButtons(Dialogue.OptionSetResult data)
		{
			// The format builds the option box, fills currentButtons through the ref and wires
			// each button to PickOption.
			optionBoxInstance = ChoiceFormat.Instantiate(transform, PickOption, data.options.options, ref currentButtons);
			optionChooser = data.SetResult;
			options = data.options.options;

			//not sure why logicupdate is not enough here, but it is not
			EventSystem.Connect(GameSession.Game.GameSession, "Update/Update", OnLogicUpdate);
		}

		private IEnumerator UpdateEndOfFrame()
		{
			yield return new WaitForEndOfFrame();
			LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)transform);
		}

		private void OnLogicUpdate(EventData data)
		{
			// Key index equals option index, so the earlier key wins if several fire on one frame.
			// A key past the options or on a skipped (null) option does nothing.
			for (var index = 0; index < Keys.Length; index++)
			{
				var key = Keys[index];
				if (key.WasPerformedThisFrame() && index < options.Count && options[index] != null)
				{
					PickOption(index);
					return;
				}
			}
		}

		public void PickOption(int optionNum)
		{
			// The choice reaches Yarn before RunLine is dispatched, so dialogue resumes on the
			// chosen branch.
			optionChooser(optionNum);
			DestroyButtons();
			optionBoxInstance.Destroy();
			EventSystem.DispatchEvent(DialogueManagerObj, "RunLine");
			// The log is one-based; optionNum itself is zero-based.
			Debug.Log("Option Picked: " + (optionNum + 1));
			IntEvent evt = new IntEvent(optionNum);
			EventSystem.DispatchEvent(gameObject, "OptionPicked", evt);
			EventSystem.DispatchEvent(DialogueManagerObj, "OptionPicked", evt);
			// Stops polling the option keys once a choice has been made.
			EventSystem.Disconnect(GameSession.Game.GameSession, "Update/Update", OnLogicUpdate);
		}

		public void DestroyButtons()
		{
			foreach (var button in currentButtons)
			{
				button.gameObject.Destroy();
			}
			currentButtons.Clear();
		}
	}
}
