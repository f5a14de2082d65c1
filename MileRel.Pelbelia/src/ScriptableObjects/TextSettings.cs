/*
 * Holds the player's text display settings and keeps the game's active locale in step with Unity's
 * LocalizationSettings. Per-character delays come from the serialized SpecialCharacterDelays list,
 * which is rebuilt into a lookup on every deserialization and scaled by CharacterDelay. Pausing
 * saves the current delay and sets it to positive infinity. A locale change can start in the
 * CurrentLocale setter, in LocalizationSettings' SelectedLocaleChanged event, or in
 * RefreshActiveLocale. Each route ends in OnLocaleTableChanged, which hands the string table to
 * the dialogue manager and raises the locale notifications. Selecting a locale requires
 * LocalizationSettings initialization to be done.
 */
using FileHelpers;
using MileRel.GameSession;
using MileRel.SingletonScriptableObject;
using MileRel.Pelbelia.UI;
using MileRel.Pelbelia.Yarn;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace MileRel.Pelbelia.ScriptableObjects
{
	[CreateAssetMenu(fileName = nameof(TextSettings), menuName = "Settings/TextSettings", order = 01)]
	public class TextSettings : SingletonScriptableObject<TextSettings>, ISerializationCallbackReceiver
	{
		[HideInInspector]
		[SerializeField] private bool _CharacterVoicesEnabled = true;
		[HideInInspector]
		[SerializeField] private float _TextDelay = 0.01f;
		[SerializeField] private float _OptionsDelay = 0.66f;
		[HideInInspector]
		[SerializeField] private float LastTextDelayVal = 0.01f;
		[SerializeField] private bool _InstantComplete = false;

		/// <summary>
		/// True between OnEnable and OnDisable; OnAfterDeserialize refreshes the locale only while
		/// this is set.
		/// </summary>
		private bool CheckEnabled;

		public bool CharacterVoicesEnabled
		{
			get => _CharacterVoicesEnabled;
			set
			{
				// The event is dispatched only on a real change, so assigning the same value twice
				// sends nothing.
				if (value == _CharacterVoicesEnabled)
					return;
				_CharacterVoicesEnabled = value;
				EventSystem.DispatchEvent(Game.GameSession, "SetCharacterVoicesActive", new BoolEvent(value));
			}
		}
		public bool InstantComplete
		{
			get => _InstantComplete;
			set
			{
				_InstantComplete = value;
			}
		}

		/// <summary>
		/// If true, the text writer will skip to the end of the text box.
		/// </summary>
		public bool InstantCompleteText
		{
			// Either the persistent setting or the per-text-box request makes the writer skip to
			// the end.
			get => _InstantCompleteText || _InstantComplete;
			set
			{
				// InstantComplete is dispatched only on a false-to-true change; clearing the flag
				// or setting true again sends nothing.
				if (value != _InstantCompleteText)
				{
					if (value)
					{
						EventSystem.DispatchEvent(Game.GameSession, "InstantComplete");
					}
				}

				_InstantCompleteText = value;
			}
		}

		private bool _InstantCompleteText;

		/// <summary>
		/// If true, the game will pause the tweener.
		/// </summary>
		public bool Paused
		{
			// Paused has no flag of its own; any delay equal to positive infinity counts as
			// paused.
			get => CharacterDelay == float.PositiveInfinity;
			set
			{
				if (value == Paused)
					return;
				if (value)
				{
					// The current delay is kept so unpausing restores it.
					LastTextDelayVal = CharacterDelay;
					// Writes the backing field directly, because the CharacterDelay setter would
					// unpause first.
					_TextDelay = float.PositiveInfinity;
				}
				else
				{
					_TextDelay = LastTextDelayVal;
				}
			}
		}

		public float CharacterDelay
		{
			get => _TextDelay;
			set
			{
				// Assigning a delay unpauses first. For example, if paused with a saved 0.01 and
				// then set to 0.05, the 0.01 is restored and then replaced by 0.05.
				Paused = false;
				_TextDelay = value;
			}
		}

		public float OptionsDelay
		{
			get => _OptionsDelay;
			set => _OptionsDelay = value;
		}

		#region Serializable Fields
		[System.Serializable]
		public struct CharDelay
		{
			public char Character;
			public float DelayMultiplier;
		}

		public List<CharDelay> SpecialCharacterDelays = new List<CharDelay>();
		#endregion

		/// <summary>
		/// Built from SpecialCharacterDelays in OnAfterDeserialize; if a character is listed twice,
		/// the first multiplier wins.
		/// </summary>
		private Dictionary<char, float> CharacterDelayMap = new Dictionary<char, float>();

		[SerializeField]
		private LocaleIdentifier currentLocale;
		private LocaleSettings activeLocale;

		public LocaleSettings CurrentLocale
		{
			get => activeLocale;
			set
			{
				// Stops re-entry: selecting the Unity locale raises SelectedLocaleChanged, which
				// assigns the same LocaleSettings here again and returns at this check.
				if (activeLocale == value)
				{
					return;
				}

				var oldLocale = activeLocale;

				void UpdateLocale()
				{
					UpdateLocalizationSelectedLocale();

					OnLocaleChanged(oldLocale);

					if (Application.isPlaying)
					{
						// update the save for next time
						SaveGameManager.SaveSettings();
					}
				}

				activeLocale = value;
				if (activeLocale)
				{
					currentLocale = activeLocale.LocalizationTable.LocaleIdentifier;
				}
				else
				{
					// With no locale, an empty identifier is stored, so RefreshActiveLocale finds
					// no match on its next pass.
					currentLocale = new UnityEngine.Localization.LocaleIdentifier(string.Empty);
				}
				// to updatethe custom hidden field when CurrentLocale is changed from code

				UpdateLocale();
			}
		}

		protected override void OnEnable()
		{
			base.OnEnable();
			LocalizationSettings.SelectedLocaleChanged += OnLocalizationSelectedLocaleChanged;
			CheckEnabled = true;
			// Once initialization completes, the serialized identifier is resolved to a
			// LocaleSettings.
			LocalizationSettings.InitializationOperation.Completed += OnLocalizationSettingsInitialized;
		}
		private void OnLocalizationSettingsInitialized(AsyncOperationHandle<LocalizationSettings> handle)
		{
			// Posting runs the refresh through the current synchronization context instead of
			// inside the completion callback.
			SynchronizationContext.Current.Post((state) =>
			{
				RefreshActiveLocale();
			}, null);
		}

		public float GetAfterCharacterDelay(char character)
		{
			// Characters missing from the map leave delay at 0, so they add no pause. For example,
			// a multiplier of 10 with a CharacterDelay of 0.01 gives 0.1.
			if (CharacterDelayMap.TryGetValue(character, out var delay))
			{
				// scale its delay by the user's preference
				delay *= CharacterDelay;
			}

			return delay;
		}

		/// <summary>
		/// Iterated as a coroutine; it waits for the string table before handing it to the dialogue.
		/// Requires activeLocale to be set.
		/// </summary>
		public IEnumerator FirstLoadLocaleAsync()
		{
			// Yields the handle so the coroutine resumes once the table has loaded. The old locale
			// passed on is null, so no deactivation is dispatched.
			var localizationTable = LocalizationSettings.StringDatabase.GetTableAsync(activeLocale.LocalizationTable.TableCollectionName);
			yield return localizationTable;
			OnLocaleTableChanged(null, localizationTable.Result);
		}

		protected override void OnSetAsInstance()
		{
			base.OnSetAsInstance();
			EventSystem.Connect(Game.GameSession, "SetInstantComplete", Instance.OnSetInstantComplete);
		}

		protected override void OnDisable()
		{
			base.OnDisable();
			EventSystem.Disconnect(Game.GameSession, "SetInstantComplete", OnSetInstantComplete);
			// do not reset data in case there are multiple managers ┐(￣ヘ￣;)┌

			LocalizationSettings.InitializationOperation.Completed -= OnLocalizationSettingsInitialized;
			CheckEnabled = false;
		}

		private void OnSetInstantComplete(EventData data)
		{
			// BoolEvent's conversion to bool supplies the new flag.
			InstantCompleteText = (bool)(data as BoolEvent);
		}

		public void OnBeforeSerialize()
		{

		}

		public void OnAfterDeserialize()
		{
			// whenever a value is deserialized or overwritten manually (not stricly local)
			CharacterDelayMap.Clear();
			foreach (CharDelay specialDelay in SpecialCharacterDelays)
			{
				if (!CharacterDelayMap.ContainsKey(specialDelay.Character))
				{
					CharacterDelayMap.Add(specialDelay.Character, specialDelay.DelayMultiplier);
				}
			}

			// Skipped while disabled, so editor or asset loading does not try to change locales.
			if (CheckEnabled)
			{
				RefreshActiveLocale();
			}
		}

		private void RefreshActiveLocale()
		{
			SingletonScriptableObjectRuntime.WhenInitialized((s, e) =>
			{
				// Acts only when no locale is active or the serialized identifier differs from the
				// active one.
				if (activeLocale == null || (activeLocale.LocalizationTable.LocaleIdentifier != this.currentLocale))
				{
					// If initialization is still running, nothing happens here;
					// OnLocalizationSettingsInitialized calls this again later.
					if (LocalizationSettings.InitializationOperation.IsDone)
					{
						// SingleOrDefault returns null when no entry matches, which clears the
						// locale, and throws if several entries match.
						var locale = SingletonScriptableObject<GameGlobals>.Instance.AvailableLocales.SingleOrDefault
					(b => currentLocale == b.LocalizationTable.LocaleIdentifier);

						SynchronizationContext.Current.Post((o) =>
						{
							CurrentLocale = locale;
						}, null);
					}
				}
			});
		}

		/// <summary>
		/// https://forum.unity.com/threads/2021-locale.1400819/#post-9316706
		/// WARNING: This operation will deadlock if called anytime between Awake() and when InitializationOperation.IsDone is true.
		/// </summary>
		private void UpdateLocalizationSelectedLocale()
		{
			if (!LocalizationSettings.InitializationOperation.IsDone)
			{
				throw new System.InvalidOperationException("This operation will deadlock when LocalizationSettings.InitializationOperation.IsDone is not true.");
			}

			Locale locale = null;
			if (activeLocale)
			{
				locale = LocalizationSettings.AvailableLocales.GetLocale(activeLocale.LocalizationTable.LocaleIdentifier);
			}
			// The assignment raises SelectedLocaleChanged, which comes back into CurrentLocale and
			// stops at its equality check.
			if (LocalizationSettings.SelectedLocale != locale)
			{
				LocalizationSettings.SelectedLocale = locale;
			}
		}

		private void OnLocalizationSelectedLocaleChanged(Locale selectedLocale)
		{
			// dispatched from the LocalizationSettings so we shouldn't also dispatch it from here. it would cause a loop
			var settings = SingletonScriptableObject<GameGlobals>.Instance.AvailableLocales
				.Single(l => l.LocalizationTable.LocaleIdentifier == selectedLocale.Identifier);
			CurrentLocale = settings;
		}

		private void OnLocaleChanged(LocaleSettings oldLocale)
		{
			// Loads the table synchronously, unlike FirstLoadLocaleAsync.
			var table = activeLocale
			 ? LocalizationSettings.StringDatabase.GetTable(activeLocale.LocalizationTable.TableCollectionName)
			 : null;
			OnLocaleTableChanged(oldLocale, table);
		}

		private void OnLocaleTableChanged(LocaleSettings oldLocale, UnityEngine.Localization.Tables.StringTable localizationTable)
		{
			// Without a dialogue manager, nothing is applied and no locale events fire.
			if (!DialogueManager.Instance)
			{
				return;
			}

			DialogueManager.Instance.SetLocalization(localizationTable);

			if (activeLocale)
			{
				activeLocale.DialogueSettings.Apply(TextBoxProController.Instance.TextComp);
			}

			if (oldLocale)
			{
				oldLocale.DispatchDeactivated();
			}

			if (activeLocale)
			{
				activeLocale.DispatchActivated();
			}

			// Listeners receive the new locale first and the previous one second; either may be
			// null.
			SingletonScriptableObject<GameGlobals>.Instance.LocaleChanged.Invoke(activeLocale, oldLocale);
		}		
	}
	
	[System.Serializable]
	public class LocaleChangedEvent : UnityEngine.Events.UnityEvent<LocaleSettings, LocaleSettings>
	{

	}
}
