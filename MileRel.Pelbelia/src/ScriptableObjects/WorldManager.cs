/*
 * Keeps the world state (day, time of day, lighting and background blur) along with the named
 * variable and array stores read by dialogue scripts. Once the game session is ready, OnEnable
 * registers the stores and connects handlers for save loading, resets, dialogue closing and room
 * loads. Loading a save overwrites the serialized fields from the save's JSON. A reset overwrites
 * them from a default JSON snapshot, taken at enable and taken again after all texts initialize.
 * ProgressTime advances the clock through either a fade or a room load, dispatching PreTimePassed
 * before TimePassed. Changing the day or time writes a matching variable and dispatches an update
 * event.
 */
using ActionSystem;
using Newtonsoft.Json;
using MileRel.GameSession;
using MileRel.SingletonScriptableObject;
using MileRel.Pelbelia.UI;
using MileRel.Pelbelia.Yarn;
using System;
using UnityEngine;
using UnityEngine.UI;
using static ActionSystem.Action;

namespace MileRel.Pelbelia.ScriptableObjects
{
	/// <summary>
	/// A scriptable object that holds the state of the world.
	/// </summary>
	[CreateAssetMenu(fileName = nameof(WorldManager), menuName = "Settings/WorldManager", order = 03)]
	public class WorldManager : SingletonScriptableObject<WorldManager>, ISerializationCallbackReceiver
	{
		[SerializeField] private int _CurrentDay = 0;
		[SerializeField] private WorldTime _CurrentTime = WorldTime.Night;
		public int CurrentDay
		{
			get => _CurrentDay;

			set
			{
				_CurrentDay = value;
				// The CurrentDay variable is always written, but NextDayStarted is dispatched only
				// in play mode.
				UpdateWorldDay();
			}
		}

		public WorldTime CurrentTime
		{
			get => _CurrentTime;
			set
			{
				this._CurrentTime = value;
				UpdateWorldTime();
			}
		}

		[SerializeField]
		private bool _LightingOn = false;
		public bool LightingOn
		{
			get => _LightingOn;
			set => _LightingOn = value;
		}

		[SerializeField]
		[HideInInspector]
		private bool _BackgroundBlurOn = false;

		public bool BackgroundBlurOn { get => _BackgroundBlurOn;  set
			{
				_BackgroundBlurOn = value;
				// This setter always animates; SetBlur lets the caller choose an instant change.
				UpdateBlur(instant: false);
			} }

		public int Bits
		{
			get
			{
				// The value lives in the $Bits variable rather than in a field, and the cast drops
				// any fractional part.
				return (int)VariableStorage.GetVariable("$Bits").AsNumber;
			}
			set
			{
				VariableStorage.GetVariable("$Bits").numberValue = value;
			}
		}

		[Serializable]
		public enum WorldTime
		{
			Morning,
			Afternoon,
			Night
		}

		/// <summary>
		/// Set by ProgressTime and cleared in PostTimePassed, once the fade-in or room load has
		/// finished.
		/// </summary>
		public static bool PassingTime { get; private set; }

		public void SetBlur(bool on, bool instant)
		{
			_BackgroundBlurOn = on;
			UpdateBlur(instant: instant);
		}

		public Versioning.UnityApplicationVersion SavedVersion { get; private set; }

		/// <summary>
		/// Keeps the domain reload true variable references.
		/// </summary>
		public VariableStorage GlobalVariables = new VariableStorage();
		public VariableStorage CompletedDates = new VariableStorage();
		public VariableStorage DateTempVariables = new VariableStorage();
		/// <summary>
		/// Fields that are public or marked SerializeField go into the JsonUtility snapshots. The
		/// readonly private stores (Prefs, PTemp) do not, so loads and resets leave them untouched.
		/// </summary>
		private readonly PlayerPrefsVariableStorage PlayerPrefsStorage = new PlayerPrefsVariableStorage();
		public YarnArrayStorage YarnArrays = new YarnArrayStorage();
		[SerializeField]
		private YarnArrayStorage TempYarnArrays = new YarnArrayStorage();
		[SerializeField]
		private YarnArrayStorage DateTempYarnArrays = new YarnArrayStorage();
		private readonly YarnArrayStorage PersistentTempYarnArrays = new YarnArrayStorage();
		[SerializeField]
		private VariableStorage TempVariables = new VariableStorage();
		private readonly VariableStorage PersistentTempVariables = new VariableStorage();
		/// <summary>
		/// Each store is registered under a prefix: "Yarn", "Date", "DTemp", "Temp", "PTemp" and,
		/// for plain variables only, "Prefs".
		/// </summary>
		public void RegisterVariableHolders()
		{
			VariableStorageManager.RegisterVariableHolder("Yarn", GlobalVariables);
			VariableStorageManager.RegisterVariableHolder("Date", CompletedDates);
			VariableStorageManager.RegisterVariableHolder("DTemp", DateTempVariables);
			VariableStorageManager.RegisterVariableHolder("Temp", TempVariables);
			VariableStorageManager.RegisterVariableHolder("PTemp", PersistentTempVariables);
			VariableStorageManager.RegisterVariableHolder("Prefs", PlayerPrefsStorage);

			VariableStorageManager.RegisterYarnArrayHolder("Yarn", YarnArrays);
			VariableStorageManager.RegisterYarnArrayHolder("Temp", TempYarnArrays);
			VariableStorageManager.RegisterYarnArrayHolder("PTemp", PersistentTempYarnArrays);
			VariableStorageManager.RegisterYarnArrayHolder("DTemp", DateTempYarnArrays);
		}

		protected override void OnEnable()
		{
			base.OnEnable();
			Game.WhenGameSessionIsReady((s, e) =>
			{
				RegisterVariableHolders();
				// Creates a FunnelEventRoutine from AllTextsLoaded and AllCharactersLoaded to
				// InitialAssetsLoaded, which the next step connects to GameGlobals.OnAssetsLoaded.
				FunnelEventRoutine.Create(Game.GameSession, new Events[] { "AllTextsLoaded", "AllCharactersLoaded" }, Game.GameSession, "InitialAssetsLoaded", null);
				SingletonScriptableObjectRuntime.WhenInitialized((a, b) =>
				{
					EventSystem.Connect(Game.GameSession, "InitialAssetsLoaded", SingletonScriptableObject<GameGlobals>.Instance.OnAssetsLoaded);
				});
				EventSystem.Connect(Game.GameSession, "AllTextsInitialized", () =>
				{
					// Replaces the snapshot taken at enable, so a reset returns to the state after
					// all texts have initialized.
					DefaultWorldManagerJSON = JsonUtility.ToJson(this);
				});
				EventSystem.Connect(Game.GameSession, "GameLoaded", OnGameLoaded);
				EventSystem.Connect(Game.GameSession, "PostGameLoaded", OnPostGameLoaded);
				// Two handlers share PostGameLoaded: one announces the load and runs the
				// OnGameLoaded node, the other upgrades old saves.
				EventSystem.Connect(Game.GameSession, "PostGameLoaded", UpgradeSaveFrom_v5_3_0);
				EventSystem.Connect(Game.GameSession, "DialogueClosed", OnDialogueClosed);
				EventSystem.Connect(Game.GameSession, "PreRoomLoaded", OnPreRoomLoaded);
				EventSystem.Connect(Game.GameSession, "DebugRoomLoaded", OnDebugRoomLoaded);
				EventSystem.Connect(Game.GameSession, "ResetVariables", ResetToDefault);
				EventSystem.Connect(Game.GameSession, "ResetState", ResetToDefault);
			});
			DefaultWorldManagerJSON = JsonUtility.ToJson(this);

			LightingOn = RoomLoader.CurrentRoom && RoomLoader.CurrentRoom.AffectedByLighting;
		}

		static readonly System.Version v5_3_0_Version = new System.Version(5,3,0);
		static readonly System.Version v5_5_0_Version = new System.Version(5, 5, 0);
		private void UpgradeSaveFrom_v5_3_0()
		{
			// The range is inclusive. For example, a save from 5.4.2 is upgraded, while one from
			// 5.5.1 is not.
			if (v5_3_0_Version <= SavedVersion.Version && SavedVersion.Version <= v5_5_0_Version)
			{
				VariableStorageManager.UpgradeFromV5_3_0();
			}
		}

		private void OnDebugRoomLoaded(EventData obj)
		{
			BackgroundBlurOn = false;
		}

		private ActionGroup BlurGrp;
		private void UpdateBlur(bool instant)
		{
			// With no main camera or no OutlinePostProcess, only the flag is stored and the next
			// call applies it.
			if (!Camera.main)
				return;

			var outline = Camera.main.GetComponent<OutlinePostProcess>();
			if (!outline)
				return;
			
			if(BlurGrp != null)
			{
				// Finishes the previous tween so it cannot keep writing over the new values.
				BlurGrp.InstantComplete();
			}

			if (instant)
			{
				// On means spread 0.5 and iterations 2.5; off sets both to 0.
				outline.BlurSpread = BackgroundBlurOn ? 0.5f : 0;
				outline.BlurIterations = BackgroundBlurOn ? 2.5f : 0;
				return;
			}

			var actions = outline.GetActions();

			// A parallel group animates both properties linearly over 0.2 seconds.
			BlurGrp = ActionSystem.Action.Group(actions, serial: false);
			ActionSystem.Action.Property(BlurGrp, outline.GetProperty(o => o.BlurSpread), BackgroundBlurOn ? 0.5f : 0, 0.2f, Ease.Linear);
			ActionSystem.Action.Property(BlurGrp, outline.GetProperty(o => o.BlurIterations), BackgroundBlurOn ? 2.5f : 0, 0.2f, Ease.Linear);
		}

		private void OnDialogueClosed(EventData obj)
		{
			TempVariables.Clear();
			TempYarnArrays.Clear();
		}

		/// <summary>
		/// Advances the time service. Plays a fade animation and updates what time it is.
		/// </summary>
		public void ProgressTime(string roomToLoad, float duration = 0.75f)
		{
			CommandHandler.Instance.FadeInOut.SetFadeDuration(duration);

			// Without a room, the clock advances during a fade out and in. With a room, it
			// advances while the room loads.
			if (string.IsNullOrEmpty(roomToLoad))
			{
				EventSystem.DispatchEvent(Game.GameSession, "UIOff");
				CommandHandler.Instance.FadeInOut.FadeOut(OnFadeOutDone);
			}

			else
			{
				// These handlers disconnect themselves, so each fires once per call.
				EventSystem.Connect(Game.GameSession, "PreRoomLoaded", OnTempPreRoomLoaded);
				EventSystem.Connect(Game.GameSession, "RoomLoaded", OnTempRoomLoaded);
				RoomManager.LoadRoom(roomToLoad);
			}

			PauseMenuManager.IsPauseMenuEnabled = false;
			PassingTime = true;
		}

		private void OnTempPreRoomLoaded(EventData data)
		{
			EventSystem.Disconnect(Game.GameSession, "PreRoomLoaded", OnTempPreRoomLoaded);
			// On the room path, the time is advanced at PreRoomLoaded, and the sequence finishes
			// at RoomLoaded through OnFadeInDone.
			UpdateTime();
			PreTimePassed();
		}

		private void OnTempRoomLoaded(EventData data)
		{
			EventSystem.Disconnect(Game.GameSession, "RoomLoaded", OnTempRoomLoaded);
			OnFadeInDone();
		}

		private void UpdateTime()
		{
			// Night wraps to Morning of the next day, so day 3 Night becomes day 4 Morning;
			// otherwise Morning goes to Afternoon and Afternoon to Night.
			if (this.CurrentTime == WorldTime.Night)
			{
				this.CurrentTime = WorldTime.Morning;
				this.CurrentDay++;
			}
			else
			{
				CurrentTime = (WorldTime)((int)this.CurrentTime + 1);
			}
		}

		private void PreTimePassed()
		{
			EventSystem.DispatchEvent(Game.GameSession, "PreTimePassed", new EventData<WorldTime>(CurrentTime));
		}

		private void PostTimePassed()
		{
			PauseMenuManager.IsPauseMenuEnabled = true;
			PassingTime = false;
			EventSystem.DispatchEvent(Game.GameSession, "TimePassed", new EventData<WorldTime>(CurrentTime));
		}

		private void OnFadeOutDone()
		{
			this.UpdateTime();
			CommandHandler.Instance.FadeInOut.FadeIn(OnFadeInDone);
			PreTimePassed();
		}

		private void OnFadeInDone()
		{
			// Restores the default fade duration after ProgressTime changed it.
			CommandHandler.Instance.FadeInOut.SetFadeDuration(CommandHandler.Instance.FadeInOut.InitialFadeDuration);
			// UI is turned back on only if it was on before and a dialogue is still running.
			if (UIVisibilityController.WasUIOn &&
				DialogueManager.Instance.IsDialogueRunning)
			{
				EventSystem.DispatchEvent(Game.GameSession, "UIOn");
			}
			PostTimePassed();
		}

		private void UpdateWorldDay()
		{
			VariableStorage.SetVariable("CurrentDay", new global::Yarn.Value(CurrentDay));
			if (Application.isPlaying)
			{
                EventSystem.DispatchEvent(Game.GameSession, "NextDayStarted", new IntEvent(CurrentDay));
            }
        }

		private void OnGameLoaded(EventData obj)
		{
			TempVariables.Clear();
			TempYarnArrays.Clear();

			var data = (SaveGameManager.SaveFileInfo)(EventData<SaveGameManager.SaveFileInfo>)obj;
			// Writes fields directly, so the CurrentDay and CurrentTime setters and their events
			// do not run here.
			JsonUtility.FromJsonOverwrite(data.WorldManagerJSON, this);
			SavedVersion = data.GameVersion;
		}

		private void OnPostGameLoaded(EventData obj)
		{
			EventSystem.DispatchEvent(Game.GameSession, "WorldManagerLoaded");

			if (DialogueManager.Instance.NodeExists("OnGameLoaded"))
			{
				DialogueManager.Instance.ExecuteExistingNode("OnGameLoaded");
			}
		}

		protected override void OnDisable()
		{
			base.OnDisable();

			EventSystem.Disconnect(Game.GameSession, "GameLoaded", OnGameLoaded);
			EventSystem.Disconnect(Game.GameSession, "PostGameLoaded", OnPostGameLoaded);
			EventSystem.Disconnect(Game.GameSession, "PreRoomLoaded", OnPreRoomLoaded);
		}

		protected override void OnValidate()
		{
			base.OnValidate();

			// Waits until the game is ready to load before writing variables and dispatching
			// events.
			Game.WhenGameIsReadyToLoad((s, e) =>
			{
				UpdateWorldTime();
				UpdateWorldDay();
			});
		}

		private void UpdateWorldTime()
		{
            VariableStorage.SetVariable("CurrentTime", new global::Yarn.Value(CurrentTime.ToString()));
			EventSystem.DispatchEvent(Game.GameSession, "WorldTimeUpdated", new EventData<WorldTime>(CurrentTime));
		}

		/// <summary>
		/// To save memory, the world manager only holds onto one version. Since JsonUtility.FromJsonOverwrite
		/// only ever overlaps data that exists on the scriptable object, all other values are untouched.
		/// Therefore, to make sure everything is identical to the message load, we need to make sure all
		/// those values untouched by OnGameLoaded (via JsonUtility.FromJsonOverwrite) stay the same.
		/// Currently all fields must be resupplied with their default value to be as if the game was just opened freshly.
		/// This is only necessary if their field is not serialized here.
		/// 
		/// Although OnPreRoomLoaded is named strangely, it is called for all resets.
		/// </summary>
		public void ResetToDefault()
		{
			// Applies the snapshot, then reapplies the room-dependent lighting, the time variable
			// and the blur to match it.
			JsonUtility.FromJsonOverwrite(DefaultWorldManagerJSON, this);
			OnPreRoomLoaded(null);

			TempVariables.Clear();
			TempYarnArrays.Clear();

			// Marks the state as current-version, so UpgradeSaveFrom_v5_3_0 does nothing unless a
			// save sets an older version.
			SavedVersion = GameGlobals.CurrentVersion;
		}

		private string DefaultWorldManagerJSON;

		private void OnPreRoomLoaded(EventData eventData)
		{
			// Lighting follows the current room and is off when there is no room.
			LightingOn = RoomLoader.CurrentRoom && RoomLoader.CurrentRoom.AffectedByLighting;
			UpdateWorldTime(); // to update world time
			UpdateBlur(instant: true);
		}

		public void OnBeforeSerialize()
		{
		}

		public void OnAfterDeserialize()
		{
		}
	}

	
}
