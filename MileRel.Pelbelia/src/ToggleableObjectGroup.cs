using UnityEngine;

namespace MileRel.Pelbelia
{
    /// <summary>
    /// A set of objects of which at most one is selected at a time.
    /// </summary>
    public class ToggleableObjectGroup : MonoBehaviour
    {
        public GameObject SelectedObject { get; private set; }

        /// <summary>
        /// Selects the object, or clears the selection when it is the selected one.
        /// </summary>
        public void Toggle(GameObject obj) => SelectedObject = SelectedObject == obj ? null : obj;
    }
}
