/*
 * Fills a dropdown with the project's quality level names whenever it is enabled, selects the
 * current level, and applies the chosen level with or without expensive changes.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace MileRel.Pelbelia.UI
{
    public class QualityOptions : MonoBehaviour
    {
        [Tooltip("The dropdown that will be populated with quality options.")]
        public TMP_Dropdown dropdown;

        [Tooltip("Whether or not to apply expensive changes (Anti-aliasing etc)")]
        public bool ApplyExpensiveQualityChanges = true;

        private string[] Qualities;

        void Start()
        {
            // Start runs after the first OnEnable, so filling the dropdown the first time doesn't
            // call OnChangeQuality.
            dropdown.onValueChanged.AddListener(OnChangeQuality);
        }

        void OnEnable()
        {
            Qualities = QualitySettings.names;

            int currentLevel = QualitySettings.GetQualityLevel();

            List<TMP_Dropdown.OptionData> options = new List<TMP_Dropdown.OptionData>();

            foreach (string q in Qualities)
            {
                // Options follow the order of QualitySettings.names, so a dropdown index is a
                // quality level index.
                options.Add(new TMP_Dropdown.OptionData(q));
            }

            dropdown.options = options;
            dropdown.value = currentLevel;
        }

        void OnChangeQuality(int newVal)
        {
            QualitySettings.SetQualityLevel(newVal, this.ApplyExpensiveQualityChanges);
        }
    }
}
