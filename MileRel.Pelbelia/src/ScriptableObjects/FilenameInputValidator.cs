/*
 * Attaches a validator to a TMP input field that rejects each character whose code appears in the
 * blacklist.
 */
using TMPro;
using UnityEngine;

namespace MileRel.Pelbelia.ScriptableObjects
{
    public class FilenameInputValidator : MonoBehaviour
    {
        public TMP_InputField InputField;
        
        // Characters: NULL TAB LF CR " * / : < > ? \ | ZERO-WIDTH-SPACE
        private static readonly int[] blacklist = { 0,    9,   10, 13, 34, 42, 47, 58, 60, 62, 63, 92, 124, 8203 };

        private void OnEnable()
        {
            if (InputField)
            {
                InputField.onValidateInput = Validate;
            }
        }

        /// <summary>
        /// Returning '\0' tells the input field not to insert the typed character. All other
        /// characters pass through unchanged after a linear scan of the blacklist.
        /// </summary>
        public static char Validate(string text, int pos, char ch)
        {
            int charCode = System.Convert.ToInt32(ch);
            
            for (int i = 0; i < blacklist.Length; i++) {
                if (charCode == blacklist[i])
                {
                    return '\0';
                }
            }
            
            return ch;
        }
    }
}
