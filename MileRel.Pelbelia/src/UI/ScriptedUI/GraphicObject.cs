using TMPro;
using UnityEngine;

namespace MileRel.Pelbelia.UI.ScriptedUI
{
    /// <summary>
    /// A UI element with a text label, such as a price tag or an action hint.
    /// </summary>
    public class GraphicObject : MonoBehaviour
    {
        public TMP_Text Title;

        public string TitleText { get => Title.text; set => Title.text = value; }
    }
}
