// Stand-in for the Input System package's UI module and pointer data (UnityEngine.InputSystem.UI) written for
// this build: the module sends nothing here; pointer data names the control that made it.
using UnityEngine.EventSystems;

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : UIBehaviour { }

    public class ExtendedPointerEventData : PointerEventData
    {
        public ExtendedPointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public InputControl control { get; set; }
    }
}
