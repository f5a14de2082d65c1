/*
 * Builds a choice menu by instantiating a container prefab under a parent and adding one button
 * per option. An option starting with "YarnArray" expands into one button per element of a named
 * Yarn array. Each such button sets temporary variables before it reports its option index. Text
 * after '|' in an option is read as tokens that change the button's state or add click behaviour.
 * A segment that matches no token is evaluated as a statement that sets visibility. Every plain
 * button spawned is appended to the caller's list, and the container is returned to the caller.
 */
using System;
using System.Collections.Generic;
using MileRel.SingletonScriptableObject;
using MileRel.Versioning;
using MileRel.Pelbelia.Yarn;
using TMPro;
using UnityEngine;
using UnityEngine.Analytics;
using UnityEngine.Events;
using UnityEngine.UI;
using Yarn;
using Object = UnityEngine.Object;
namespace MileRel.Pelbelia.ScriptableObjects
{
	[CreateAssetMenu(fileName = "ChoiceFormat", menuName = "Settings/ChoiceFormatInfo", order = 3)]
    public class ChoiceFormatInfo : ScriptableObject
    {
        public GameObject ChoiceContainerPrefab;
        public Button ChoiceButtonPrefab;
        public string ButtonParent;
        
        /// <summary>
        /// ButtonParent is a child path passed to Transform.Find. An empty path uses the container
        /// root. A path that cannot be found logs an error and also falls back to the root.
        /// </summary>
        public GameObject Instantiate(Transform parent, UnityAction<int> onButtonPicked, IList<string> options, ref List<Button> currentButtons)
		{
			GameObject choiceContainerInstance = Object.Instantiate(ChoiceContainerPrefab, parent);
			Transform buttonParentInstance = choiceContainerInstance.transform;
			if (!string.IsNullOrEmpty(ButtonParent))
			{
				buttonParentInstance = buttonParentInstance.Find(ButtonParent);
				if (!buttonParentInstance)
				{
					Debug.LogError($"Failed to find child {ButtonParent} on prefab {ChoiceButtonPrefab.name}");
					buttonParentInstance = choiceContainerInstance.transform;
				}
			}
			
			SpawnButtons(buttonParentInstance, onButtonPicked, options, ref currentButtons);
			
			return choiceContainerInstance;
		}

		private void SpawnButtons(Transform parent, UnityAction<int> onButtonPicked, IList<string> options, ref List<Button> currentButtons)
		{
			// Null options are skipped, but the index still advances, so option numbers keep their
			// list positions: ["A", null, "C"] gives buttons that report 0 and 2.
			for (int i = 0; i < options.Count; ++i)
			{
				if (options[i] == null)
					continue;
				
				Debug.Log($"{i + 1}: {options[i]}");
				SpawnButton(parent, options[i], i, onButtonPicked, ref currentButtons);
			}
			
			// Runs once, after every button exists, so the vertical layout includes all of them.
			LayoutGroup layoutGroup = parent.GetComponent<LayoutGroup>();
			layoutGroup?.CalculateLayoutInputVertical();
		}
		
		private Button SpawnButton(Transform parentInstance, string message, int optionNumber, UnityAction<int> onButtonPicked, ref List<Button> currentButtons, UnityAction preCallDelegate = null)
		{
			// Expected form is "YarnArray: name". Without a ':' the option falls through and
			// becomes an ordinary button showing that text.
			if (message.TrimStart().StartsWith("YarnArray"))
			{
				string[] split = message.Split(':');
				if (split.Length > 1)
				{
					string arrayName = split[1].Trim();
					
					// A name starting with '$' is a variable, and its string value becomes the
					// real array name.
					if (arrayName.StartsWith('$') && VariableStorage.TryGetVariable(arrayName, out Value value))
					{
						arrayName = value.AsString;
					}
					
					var arrayToLoad = YarnArrayStorage.GetYarnArrayFromName(arrayName);

					// If no array is found, no buttons are made, and the method still returns
					// null.
					if (arrayToLoad != null)
					{
						for (int i = 0; i < arrayToLoad.Count; ++i)
						{
							// Each iteration captures its own index, so each sub-button writes its
							// own element.
							Value indexValue = new Value(i);
							string arrayLabel = arrayToLoad[i].AsString;
							
							// Each element is spawned as a full option, so its text is parsed for
							// '|' tokens. All sub-buttons report the same optionNumber, and
							// $Temp.ChoiceIndex and $Temp.Choice tell them apart.
							SpawnButton(parentInstance, arrayToLoad[i].AsString, optionNumber, onButtonPicked, ref currentButtons, () => {
								VariableStorage.SetVariable("$Temp.ChoiceIndex", indexValue);
								VariableStorage.SetVariable("$Temp.Choice", arrayToLoad[(int)indexValue.AsNumber]);
								Debug.Log($"SubOption {indexValue}: {arrayLabel}");
							});
						}
					}

					return null;	
				}
			}
			
			Button button = Object.Instantiate(ChoiceButtonPrefab.gameObject, parentInstance).GetComponent<Button>();
			// The button is listed before its tokens are parsed, so hidden or disabled buttons are
			// still in currentButtons.
			currentButtons.Add(button);
			
			string buttonText = ParseShouldShow(message, button);
			
			var buttonTextField = button.GetComponentInChildren<TMP_Text>();

			if (buttonTextField)
			{
				buttonTextField.SetTextTypographic(buttonText);
			}

			// Listeners run in the order they are added. Token listeners from ParseShouldShow run
			// first, then this pre-call, then onButtonPicked. Because of this order, the temp
			// variables are set before the pick is reported.
			if (preCallDelegate != null)
			{
				button.onClick.AddListener(preCallDelegate);	
			}
			
			button.onClick.AddListener(() => {	onButtonPicked(optionNumber);	});
			
			return button;
		}

		/// <summary>
		/// Pairs a case-insensitive prefix with an action that receives the remainder of the
		/// segment and the button.
		/// </summary>
		private struct TokenInfo
		{
			public string TokenName;
			public Action<string, Button> OnToken;

			public TokenInfo(string tokenName, Action<string, Button> onToken)
			{
				TokenName = tokenName;
				OnToken = onToken;
			}

			public bool CheckRemoveToken(ref string str)
			{
				if (str.StartsWith(TokenName, true, System.Globalization.CultureInfo.InvariantCulture))
				{
					str = str.Remove(0, TokenName.Length);
					return true;
				}

				return false;
			}

			/// <summary>
			/// str is a copy, so stripping the prefix here leaves the caller's segment unchanged.
			/// </summary>
			public bool TryRun(string str, Button button)
			{
				if (CheckRemoveToken(ref str))
				{
					OnToken(str, button);
					return true;
				}

				return false;
			}
		}
		
		/// <summary>
		/// The first matching prefix wins. The show and enable tokens AND with the current state,
		/// so several conditions accumulate: once one hides or disables a button, later ones cannot
		/// undo it. TrackAs and Label act on click, and InitEvent dispatches immediately while the
		/// button spawns.
		/// </summary>
		private static readonly TokenInfo[] Tokens = new[]
		{
			new TokenInfo("DisableIf:", (str, button) => button.interactable = button.interactable && !ParseStatement(str)),
			new TokenInfo("HideIf:", (str, button) => button.gameObject.SetActive(button.gameObject.activeSelf && !ParseStatement(str))),
			new TokenInfo("EnableIf:", (str, button) => button.interactable = button.interactable && ParseStatement(str)),
			new TokenInfo("ShowIf:", (str, button) => button.gameObject.SetActive(button.gameObject.activeSelf && ParseStatement(str))),
			new TokenInfo("TrackAs:", (str, button) => button.onClick.AddListener(() => SendAnalyticsData(str.Trim(), button))),
			new TokenInfo("Label:", (str, button) => button.onClick.AddListener(() => VariableStorage.SetVariable("$Temp.ChoiceLabel", new Value(str.Trim())))),
			new TokenInfo("InitEvent:", (str, button) => EventSystem.DispatchEvent(button.gameObject, str))
		};
		
		/// <summary>
		/// Example: "Buy|EnableIf: $gold &gt; 5|TrackAs: buy" shows "Buy", enables it only if the
		/// statement holds, and sends a "buy" analytics event on click. Only items[0] is
		/// preprocessed into visible text.
		/// </summary>
		private string ParseShouldShow(string message, Button button)
		{
			string[] items = message.Split('|');
			string buttonText = TextPreprocessor.PreprocessText(items[0]);

			if (items.Length == 1)
				return buttonText;
			
			for (int i = 1; i < items.Length; ++i)
			{
				string item = items[i].Trim();
				
				bool hasAnyToken = false;

				foreach (TokenInfo token in Tokens)
				{
					if (token.TryRun(item, button))
					{
						hasAnyToken = true;
						break;
					}
				}

				if (!hasAnyToken)
				{
					// Unlike the tokens, this sets visibility outright and can override an earlier
					// hide.
					button.gameObject.SetActive(ParseStatement(item));
				}
			}

			// The preprocessed text is parsed again. Any '|' segments it still contains are
			// applied, and the recursion ends when no '|' remains.
			return ParseShouldShow(buttonText, button);
		}

		/// <summary>
		/// Evaluates through the dialogue manager and reads the boolean of the result.
		/// </summary>
		private static bool ParseStatement(string statement)
		{
			return DialogueManager.Instance.ExecuteStatement(statement).boolValue;
		}
		
		/// <summary>
		/// The event carries the game version and the text of the button's first TMP_Text child, or
		/// null if it has none.
		/// </summary>
		public static void SendAnalyticsData(string name, Button button)
		{
			Dictionary<string, object> analyticsData = new()
			{
				{"version", GameGlobals.CurrentVersion },
				{"label", button.GetComponentInChildren<TMP_Text>()?.text },
			};

			Analytics.CustomEvent(name, analyticsData);
		}
		
		private void OnDestroy()
		{
		}
    }
}
