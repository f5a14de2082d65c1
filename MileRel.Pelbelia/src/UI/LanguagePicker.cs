/*
 * Fills a dropdown with one option per available locale and preselects the current one. Picking an
 * option sets the current locale, and locale changes made elsewhere move the dropdown to match.
 * Listeners are added on enable and removed on disable.
 */
using MileRel.Pelbelia.InputManager;
using MileRel.Pelbelia.ScriptableObjects;
using MileRel.Pelbelia.Yarn;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace MileRel.Pelbelia.UI
{
    public class LanguagePicker : MonoBehaviour
    {
        /// <summary>
        /// Carries the locale inside each option, so an option index maps straight back to its
        /// locale.
        /// </summary>
        private class LanguagePickerOptionData : TMP_Dropdown.OptionData
        {
            public LocaleSettings Locale { get; private set; }
            public LanguagePickerOptionData(LocaleSettings locale) : base(locale.DisplayName)
            {
                Locale = locale;
            }
        }

        public TMP_Dropdown Dropdown;

        void OnEnable()
        {
            if (!DialogueManager.Instance || !Dropdown)
                return;

            Dropdown.ClearOptions();
            Dropdown.onValueChanged.AddListener(SetLanguage);

            var options = new List<TMP_Dropdown.OptionData>();
            // Stays 0, the first locale, when the current locale is not in the list.
            int defaultIndex = 0;

            TextSettings textSettings = TextSettings.Instance;
            var locales = GameGlobals.Instance.AvailableLocales;
            int i = 0;
            foreach (LocaleSettings locale in locales)
            {
                options.Add(new LanguagePickerOptionData(locale));
                if (textSettings.CurrentLocale == locale)
                    defaultIndex = i;
                ++i;
            }

            Dropdown.options = options;
            // The value listener is already attached here, so this assignment can run SetLanguage
            // with the locale that is already current.
            Dropdown.value = defaultIndex;

            GameGlobals.Instance.LocaleChanged.AddListener(OnLocaleChanged);
        }

        void OnDisable()
        {
            if (!Dropdown)
                return;
            Dropdown.onValueChanged.RemoveListener(SetLanguage);
            GameGlobals.Instance.LocaleChanged.RemoveListener(OnLocaleChanged);
        }

        private void SetLanguage(int index)
        {
            var pickerOptions = Dropdown.options[index] as LanguagePickerOptionData;
            TextSettings.Instance.CurrentLocale = pickerOptions.Locale;
        }

        /// <summary>
        /// FindIndex yields -1 when the new locale has no option.
        /// </summary>
        private void OnLocaleChanged(LocaleSettings locale, LocaleSettings oldLocale)
        {
            Dropdown.value = Dropdown.options.FindIndex(data => { return (((LanguagePickerOptionData)data).Locale) == locale; });
        }

    }
}
