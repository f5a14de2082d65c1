using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace MileRel.Pelbelia.UI.ScriptedUI
{
    /// <summary>
    /// A popup with a title and buttons added at run time, in the order they are added.
    /// </summary>
    public class ConfirmationObject : MonoBehaviour
    {
        public TMP_Text Title;
        public Button ButtonPrefab;
        public Transform ButtonParent;

        /// <summary>
        /// The label goes on the button's text; with closeOnClick the popup is destroyed after
        /// onClick has run.
        /// </summary>
        public void AddButton(string label, UnityAction onClick, bool closeOnClick)
        {
            var button = Instantiate(ButtonPrefab, ButtonParent);
            button.GetComponentInChildren<TMP_Text>().text = label;
            if (onClick != null)
                button.onClick.AddListener(onClick);
            if (closeOnClick)
                button.onClick.AddListener(() => Destroy(gameObject));
        }
    }
}
