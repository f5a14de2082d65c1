/*
 * Mouse event dispatcher that replaces any other DispatchMouseEventsBlockableByUI on the object.
 * It lets UI blocking be overridden when a StartDialogueOnInventoryObjectUse on the same object
 * reports a valid selected item.
 */
using MileRel.Pelbelia.UEATResources.ReactiveScripts;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace MileRel.Pelbelia
{
    public class InteractiveMouseEvents : DispatchMouseEventsBlockableByUI
    {
        public bool AllowSpecialObjectInteractions = true;

        protected virtual void Awake()
        {
            // GetComponent returns the first matching component, which may be this one; only a
            // different one is destroyed.
            var script = GetComponent<DispatchMouseEventsBlockableByUI>();
            if(script != this)
            {
                Destroy(script);
            }
        }

        public override bool IsMouseBlocked(PointerEventData eventData)
        {
            bool blocked = base.IsMouseBlocked(eventData);
            var overrider = GetComponent<StartDialogueOnInventoryObjectUse>();
            if(blocked && overrider)
            {
                blocked = !overrider.SelectedItemIsValid();
            }
            return blocked;
        }
    }
}
