using UnityEngine;

namespace MileRel.Pelbelia.UI.ScriptedUI
{
    /// <summary>
    /// A toggle row of a scripted menu; its toggle drives the setting through its own events, and
    /// code only shows or hides the row.
    /// </summary>
    public class ToggleObject : MonoBehaviour
    {
    }
}
