/*
 * Links a CharacterSettings asset to name input fields, a color swatch and a mute-voice toggle in
 * both directions. UpdateCharacterFromSettings copies settings into the UI. It runs on enable when
 * UpdateOnEnable is set, and whenever Character is assigned. UpdateSettingsFromCharacters copies
 * the UI back into the asset and by default saves names through SaveGameManager. Every UI
 * reference is optional and skipped when unassigned.
 */
using MileRel.Pelbelia.ScriptableObjects;
using MileRel.Pelbelia.UI.ScriptedUI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MileRel.Pelbelia.UI
{
    public class CharacterEditor : MonoBehaviour
    {
        [SerializeField] private CharacterSettings _Character;
        public CharacterSettings Character
        {
            get => _Character;
            set { _Character = value; UpdateCharacterFromSettings(); }
        }

        public TMP_InputField FirstName, LastName, Nickname;
        public ToggleObject   MuteVoiceToggle;
        public Image          CharacterColor;
        public bool           UpdateOnEnable = true;

        /// <summary>
        /// Reads and writes the asset directly, with no UI refresh or save.
        /// </summary>
        public bool MuteVoice
        {
            get => Character.MuteVoice;
            set => Character.MuteVoice = value;
        }

        private void OnEnable()
        {
            if (UpdateOnEnable)
            {
                UpdateCharacterFromSettings();
            }
        }

        public void UpdateCharacterFromSettings()
        {
            UpdateNames();
            UpdatePreviewColor(Character.NameColor);
            // The toggle is hidden, not just disabled, for characters without a voice.
            if (MuteVoiceToggle) MuteVoiceToggle.gameObject.SetActive(Character.HasVoice);
        }

        private void UpdateNames()
        {
            SetTextName(FirstName, Character.FirstName.Name);
            SetTextName(LastName, Character.LastName.Name);
            SetTextName(Nickname, Character.Nickname.Name);
            if (MuteVoiceToggle) MuteVoiceToggle.gameObject.SetActive(Character.HasVoice);
        }

        public void UpdatePreviewColor(Color color)
        {
            if (CharacterColor) CharacterColor.color = color;
            // The color is applied to each field's inner text component, so it tints typed text
            // rather than the field background.
            UpdateTextColors(color);
        }

        private void UpdateTextColors(Color color)
        {
            SetTextColor(FirstName, color);
            SetTextColor(LastName, color);
            SetTextColor(Nickname, color);
        }
        public void UpdateSettingsFromCharacters(bool saveSettings = true)
        {
            if (FirstName)  Character.FirstNameString    = FirstName.text;
            if (LastName)   Character.LastNameString     = LastName.text;
            if (Nickname)   Character.NicknameString     = Nickname.text;
            // The swatch color becomes the name color, so UpdatePreviewColor should run before
            // this to pick up a new color.
            if (CharacterColor) Character.NameColor = CharacterColor.color;
            // Pass false to change the asset without writing names to the save.
            if (saveSettings) SaveGameManager.SaveNames();
        }

        /// <summary>
        /// These setters write straight to the asset without saving, unlike
        /// UpdateSettingsFromCharacters.
        /// </summary>
        public void SetNewFirstName(string name) => Character.FirstNameString = name;
        public void SetNewLastName(string name)  => Character.LastNameString  = name;
        public void SetNewNickname(string name)  => Character.NicknameString  = name;

        private void SetTextName(TMP_InputField text, string name)
        {
            if (text) text.text = name;
        }

        private void SetTextColor(TMP_InputField text, Color color)
        {
            if (text) text.textComponent.color = color;
        }
    }
}
