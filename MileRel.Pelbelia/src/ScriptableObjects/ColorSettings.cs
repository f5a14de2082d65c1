/*
 * Keeps a singleton set of UI color themes: a default theme plus a named list. The current theme
 * is stored only by name and resolved on demand. Each setter stores a name, falls back to the
 * default on a miss, and always raises OnUIThemeChanged, even on failure. Once settings finish
 * loading, the current theme is broadcast again so listeners can update.
 */
using System.Collections.Generic;
using MileRel.SingletonScriptableObject;
using MileRel.Pelbelia.ScriptableObjects;
using UnityEngine;
using UnityEngine.Events;

namespace MileRel.Pelbelia.ScriptableObjects
{
	[ExecuteInEditMode]
	[CreateAssetMenu(fileName = "ColorSettings", menuName = "Settings/ColorSettings", order = 1)]
	public class ColorSettings : SingletonScriptableObject<ColorSettings>, ISerializationCallbackReceiver
	{
		public ColorTheme DefaultTheme = new ColorTheme();
		public List<ColorTheme> Themes = new List<ColorTheme>();
		
		[System.Serializable]
		public class ColorTheme
		{
			public string Name = "DefaultColorTheme";
			public Color OutlineTint = Color.white;
			public Color FillTint = new Color(0.9137255f, 0.41960785f, 0.54901963f);
			public Color TextTint = Color.white;
		}
		
		[System.Serializable]
		public class ThemeEvent : UnityEvent<ColorTheme> {}

		public ThemeEvent OnUIThemeChanged = new ThemeEvent();
		
		/// <summary>
		/// Serialized name of the active theme. A name that matches no listed theme resolves to
		/// DefaultTheme.
		/// </summary>
		[SerializeField] private string _CurrentThemeName;
		
		/// <summary>
		/// Returns the matching listed theme, or DefaultTheme on a miss. A miss also resets the
		/// stored name to the default's name.
		/// </summary>
		public ColorTheme GetCurrentColorTheme()
		{
			if (!TryGetColorTheme(_CurrentThemeName, out ColorTheme theme))
			{
				_CurrentThemeName = DefaultTheme.Name;
			}

			return theme;
		}
		
		/// <summary>
		/// Matching is exact and case-sensitive, and the first of any duplicates wins. An unknown
		/// name still switches to the default and fires the event, then returns false.
		/// </summary>
		public bool SetThemeByName(string name)
		{
			foreach (var colorTheme in Themes)
			{
				if (colorTheme.Name == name)
				{
					_CurrentThemeName = colorTheme.Name;
					OnUIThemeChanged.Invoke(colorTheme);
					return true;
				}
			}
			
			_CurrentThemeName = DefaultTheme.Name;
			OnUIThemeChanged.Invoke(DefaultTheme);
			
			return false;
		}
		
		/// <summary>
		/// An index of -1 or of Themes.Count is out of range, so it switches to the default, fires
		/// the event and returns false.
		/// </summary>
		public bool SetThemeByIndex(int index)
		{
			if (index < 0 || index >= Themes.Count)
			{
				_CurrentThemeName = DefaultTheme.Name;
				OnUIThemeChanged.Invoke(DefaultTheme);

				return false;
			}

			_CurrentThemeName = Themes[index].Name;
			OnUIThemeChanged.Invoke(Themes[index]);
			return true;
		}

		public bool TryGetColorTheme(string name, out ColorTheme outTheme)
		{
			foreach (ColorTheme theme in Themes)
			{
				if (theme.Name == name)
				{
					outTheme = theme;
					return true;
				}
			}

			outTheme = DefaultTheme;
			return false;
		}
		
		protected override void OnEnable()
		{
			base.OnEnable();
		}

		/// <summary>
		/// Hooks SettingsLoaded only once this asset becomes the singleton instance.
		/// </summary>
		protected override void OnSetAsInstance()
		{
			base.OnSetAsInstance();
			EventSystem.Connect(MileRel.GameSession.Game.GameSession, "SettingsLoaded", Instance.OnSettingsLoaded);
		}

		private void OnSettingsLoaded(EventData obj)
		{
			OnUIThemeChanged.Invoke(GetCurrentColorTheme());
		}
		
		protected override void OnValidate()
		{
			base.OnValidate();
		}
		
		public void OnBeforeSerialize() {}

		public void OnAfterDeserialize() {}
	}
}
