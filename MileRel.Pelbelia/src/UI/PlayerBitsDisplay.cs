/*
 * Shows the world time and the player's Bits, using each text's initial contents as a format
 * string. The time refreshes on WorldTimeUpdated and once in Awake; Bits refreshes every frame
 * from the Yarn variable $Bits.
 */
using MileRel.GameSession;
using MileRel.SingletonScriptableObject;
using MileRel.Pelbelia.ScriptableObjects;
using MileRel.Pelbelia.Yarn;
using TMPro;
using UnityEngine;

namespace MileRel.Pelbelia.UI
{
    public class PlayerBitsDisplay : MonoBehaviour
    {
        public TMP_Text TimeText;
        public TMP_Text BitsText;

        private string InitialTimeText;
        private string InitialBitsText;

        void Awake()
        {
            // With an initial text of "Bits: {0}" and 25 bits, the label reads "Bits: 25".
            InitialTimeText = TimeText.text;
            InitialBitsText = BitsText.text;
            EventSystem.Connect(Game.GameSession, "WorldTimeUpdated", OnWorldTimeUpdated);
            OnWorldTimeUpdated(null);
        }

        private void OnWorldTimeUpdated(EventData obj)
        {
            TimeText.text = string.Format(InitialTimeText, SingletonScriptableObject<WorldManager>.Instance.CurrentTime.ToString());
        }

        void Update()
        {
            VariableStorage.TryGetVariable("$Bits", out global::Yarn.Value bits);
            BitsText.text = string.Format(InitialBitsText, bits.numberValue);
        }
    }
}
