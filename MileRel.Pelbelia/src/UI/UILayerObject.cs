/*
 * Registers itself with the PauseMenuManager instance while enabled and unregisters when disabled,
 * so enabled state decides whether it counts as a UI layer.
 */
using UnityEngine.EventSystems;

namespace MileRel.Pelbelia.UI
{
    public class UILayerObject : UIBehaviour
    {
        public int BlockingLayer = 9;

        protected override void OnEnable()
        {
            PauseMenuManager.Instance.OnAddUILayer(this);
        }

        protected override void OnDisable()
        {
            PauseMenuManager.Instance.OnRemoveUILayer(this);
        }

        public void ToggleActive()
        {
            gameObject.SetActive(!gameObject.activeSelf);
        }
    }
}
