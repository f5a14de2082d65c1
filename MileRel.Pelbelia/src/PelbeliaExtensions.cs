using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace MileRel.Pelbelia
{
    public static class PelbeliaExtensions
    {
        /// <summary>
        /// Sets the text with straight quotes turned into curly ones; quotes inside rich-text tags
        /// stay straight. A quote at the start or after a space or bracket opens, any other closes,
        /// so "don't" gets an apostrophe. Curled text is left as it is.
        /// </summary>
        public static void SetTextTypographic(this TMP_Text textComponent, string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                textComponent.text = text;
                return;
            }
            var chars = text.ToCharArray();
            bool inTag = false;
            for (int i = 0; i < chars.Length; i++)
            {
                char c = chars[i];
                if (c == '<')
                    inTag = true;
                else if (c == '>')
                    inTag = false;
                else if (!inTag && (c == '"' || c == '\''))
                {
                    bool opening = i == 0 || char.IsWhiteSpace(chars[i - 1]) || "([{\u201C\u2018".IndexOf(chars[i - 1]) >= 0;
                    chars[i] = c == '"' ? (opening ? '\u201C' : '\u201D') : (opening ? '\u2018' : '\u2019');
                }
            }
            textComponent.text = new string(chars);
        }

        /// <summary>
        /// "RRGGBBAA", with a leading '#' when asked for, as TryParseHtmlString reads it back.
        /// </summary>
        public static string ToHTMLStringRGBA(this Color color, bool includeHash = false)
        {
            return (includeHash ? "#" : "") + ColorUtility.ToHtmlStringRGBA(color);
        }

        public static void SetAllPersistantListenerStates(this UnityEventBase unityEvent, UnityEventCallState state)
        {
            for (int i = 0; i < unityEvent.GetPersistentEventCount(); i++)
                unityEvent.SetPersistentListenerState(i, state);
        }
    }
}
