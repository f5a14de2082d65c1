/*
 * Holds game-wide settings as a singleton asset and derives some values from them at runtime. The
 * lighting colour and sky sprite follow the world manager's current time, and a stored variable
 * can override the lighting. Static helpers spawn confirmation dialogs under the main canvas,
 * which is looked up on first use. OnEnable snapshots the labels for ResetToDefault and registers
 * their tags. OnAssetsLoaded handles the all-texts-loaded event once: it starts the initial
 * dialogue nodes and then announces that texts are initialized.
 */
using MileRel.SingletonScriptableObject;
using MileRel.Versioning;
using MileRel.Pelbelia.UI.ScriptedUI;
using MileRel.Pelbelia.Yarn;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Security.AccessControl;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.ResourceManagement.ResourceLocations;
using Color = UnityEngine.Color;
using Random = UnityEngine.Random;

namespace MileRel.Pelbelia.ScriptableObjects
{
	[CreateAssetMenu(fileName = "GameGlobals", menuName = "Settings/GameGlobals", order = 1)]
	public class GameGlobals : SingletonScriptableObject<GameGlobals>
	{
		#region Variables
		private const string CanvasTag = "MainCanvas";
		[SerializeField][HideInInspector]
		private Canvas _UICanvas = null;
		/// <summary>
		/// Looked up by tag on first access and cached in a hidden serialized field;
		/// GetComponentInChildren also matches a Canvas on the tagged object itself.
		/// </summary>
		public Canvas UICanvas
		{
			get
			{
				if (!_UICanvas)
				{
					_UICanvas = GameObject.FindGameObjectWithTag(CanvasTag).GetComponentInChildren<Canvas>();
				}
				return _UICanvas;
			}
		}
		private const string c_sectionSkyLabel = "Sky";
		public Sprite MorningSky;
		public Sprite AfternoonSky;
		public Sprite NightSky;

		private const string c_sectionRPLabel = "RP";
		
		private const string c_sectionSettingsLabel = "Settings";
		public Color InteractiveObjectTintColor = Color.yellow;
        public Color ToggleableObjectTintColor = Color.grey;
        public Material NameMaterial;
		public bool OutlineByDefault;

		/// <summary>
		/// Color to use for lighting at Morning
		/// </summary>
		public Color MorningLighting = new Color(0, 0.14509805f, 0.5411765f);
		/// <summary>
		/// Color to use for lighting at Afternoon
		/// </summary>
		public Color AfternoonLighting = new Color(0, 0, 0, 0);
		/// <summary>
		/// Color to use for lighting at Night
		/// </summary>
		public Color NightLighting = new Color(0, 0.14509805f, 0.5411765f);
        public Color CurrentLightingColor
        {
            get
            {
                // A "LightingColor" variable that parses as an HTML colour string, such as
                // "#FF8800", takes precedence over the time-of-day colours.
                if (VariableStorage.TryGetVariable("LightingColor", out var value)
                    && ColorUtility.TryParseHtmlString(value.stringValue, out var customColor))
                {
                    return customColor;
                }
                switch (WorldManager.Instance.CurrentTime)
                {
                    case WorldManager.WorldTime.Morning:
                        return MorningLighting;
                    case WorldManager.WorldTime.Afternoon:
                        return AfternoonLighting;
                    case WorldManager.WorldTime.Night:
                        return NightLighting;
                    // Any time value outside the three listed ones falls back to the afternoon
                    // colour.
                    default:
                        return AfternoonLighting;
                }
            }
        }
        public Sprite CurrentSkySprite
        {
            get
            {
                switch (WorldManager.Instance.CurrentTime)
                {
                    case WorldManager.WorldTime.Morning:
                        return MorningSky;
                    case WorldManager.WorldTime.Afternoon:
                        return AfternoonSky;
                    case WorldManager.WorldTime.Night:
                        return NightSky;
                    // Any time value outside the three listed ones falls back to the afternoon
                    // sky.
                    default:
                        return AfternoonSky;
                }
            }
        }
		public float CuddlesRPMin = 20;
		public float DatingRPMin = 40;
		public float RelationshipRPMin = 60;
		public float LewdRPMin = 60;

		public string SaveFileExtension = ".pone";
		public bool UseCharacterTextStyle = true;
		public bool UseCharacterTextColor = true;
		public bool DefaultInstantPoseChange = true;

		public List<string> InitialYarnNodes = new List<string>();

		public List<CustomName> Labels = new List<CustomName>();
		private string DefaultLabelsJSON;
		[SerializeField]
		private LocaleSettings[] availableLocales = Array.Empty<LocaleSettings>();
		public ConfirmationObject ConfirmationPrefab;

		public static bool AllTextsInitialized { get; private set; }

		/// <summary>
		/// Set in OnEnable as a read-only wrapper over the serialized array, so it is unset before
		/// the asset is enabled.
		/// </summary>
		public ReadOnlyCollection<LocaleSettings> AvailableLocales { get; private set;}
		public LocaleChangedEvent LocaleChanged => localeChanged;
		[SerializeField]
		private LocaleChangedEvent localeChanged;
		private const string c_eventsGroupName = "Events";

		/// <summary>
		/// The current version of the game.
		/// </summary>
		public static UnityApplicationVersion CurrentVersion => UnityApplicationVersion.Current;
		private static string VersionTitle => $"Version: {CurrentVersion}";

		public static async Task<UnityApplicationVersion> GetRemoteVersion()
		{
			// Reads "game_version" from the remote config, defaulting to the text of
			// UnityApplicationVersion.Zero, and converts that string to a version by explicit
			// cast.
			var remoteValue = await ConfigManager.GetApplicationConfig();
			return (UnityApplicationVersion)remoteValue.GetString("game_version", UnityApplicationVersion.Zero.ToString());
		}
        #endregion

        #region Spawn Confirmations
        public static ConfirmationObject SpawnEmptyConfirmation(string title)
        {
            // Parents the instance under the canvas's transform, so the UI canvas must exist and
            // carry the "MainCanvas" tag.
            var conf = Instantiate(Instance.ConfirmationPrefab.gameObject, Instance.UICanvas.transform)
                .GetComponent<ConfirmationObject>();
			conf.name = "Confirmation";
            conf.Title.text = title;

            return conf;
        }

        public static ConfirmationObject SpawnYesNoConfirmation(string title, UnityAction onYes = null, UnityAction onNo = null)
        {
            var conf = SpawnEmptyConfirmation(title);
			// Buttons are added in order, so "Yes" comes before "No"; a null handler is passed
			// through as it is.
			conf.AddButton("Yes", onYes, true);

			conf.AddButton("No", onNo, true);
			return conf;
		}


        public static ConfirmationObject SpawnOkConfirmation(string title, UnityAction onOk = null, UnityAction onCancel = null)
        {
            var conf = SpawnEmptyConfirmation(title);
			conf.AddButton("Ok", onOk, true);
            return conf;
        }
        #endregion

        #region OnEvents
        protected override void OnEnable()
		{
			base.OnEnable();
			// Snapshots the labels as loaded so ResetToDefault can restore them after runtime
			// edits; one JSON line per label, as a bare list does not serialize.
			DefaultLabelsJSON = string.Join("\n", Labels.ConvertAll(JsonUtility.ToJson));
			foreach (var customName in Labels)
			{
				// Only labels with a non-empty tag become replacement tags.
				if (!string.IsNullOrEmpty(customName.NameTagPair.Tag))
	                CustomTags.AddReplacementTag(customName);
			}
			AvailableLocales = Array.AsReadOnly(availableLocales);
		}

		public void OnAssetsLoaded(EventData obj) 
		{
			foreach (var nodeName in InitialYarnNodes)
			{
				// Nodes start in list order, and names the dialogue manager does not know are
				// skipped silently.
				if(DialogueManager.Instance.NodeExists(nodeName))
					DialogueManager.Instance.StartDialogue(nodeName, true, true);
			}
			Debug.Log($"AllTextsInitialized");
			// Set before the dispatch below, so listeners of "AllTextsInitialized" already see the
			// flag as true.
			AllTextsInitialized = true;
			// Disconnecting here makes the handler run once per connection, even if
			// "AllTextsLoaded" fires again.
			EventSystem.Disconnect(GameSession.Game.GameSession, "AllTextsLoaded", OnAssetsLoaded);
            EventSystem.DispatchEvent(GameSession.Game.GameSession, "AllTextsInitialized");
        }
		public void ResetToDefault()
		{
			// Empty lines are dropped. Labels are then restored pairwise by index: with 5
			// snapshots and 3 current labels only the first 3 are overwritten, and labels added
			// after the snapshot stay untouched.
			var defaults = DefaultLabelsJSON.Split('\n', StringSplitOptions.RemoveEmptyEntries);
			for (int i = 0; i < defaults.Length && i < Labels.Count; i++)
				JsonUtility.FromJsonOverwrite(defaults[i], Labels[i]);
		}
        protected override void OnValidate()
        {
            base.OnValidate();
			// Defers the "GameGlobalsUpdated" dispatch until the session exists, since edits can
			// be validated before it is ready.
			GameSession.Game.WhenGameSessionIsReady((s, e) =>
			{
                EventSystem.DispatchEvent(GameSession.Game.GameSession, "GameGlobalsUpdated");
            });
        }
        #endregion
    }
}
