/*
 * Outlines a UI element while the pointer is over it by moving its GameObject onto the "UIOutline"
 * layer and counting it in UIOutlinePostProcess.HighlightedUICount. Awake ensures a Canvas and
 * GraphicRaycaster exist and records the starting layer and any Selectable. Pointer and
 * enable/disable callbacks route through HighlightOn and HighlightOff, whose layer checks pair
 * each increment with one decrement.
 */
using MileRel.Extensions.Component;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.UI;

namespace MileRel.Pelbelia.UI
{
    [ExecuteInEditMode]
    public class InteractiveHighlightUI : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        private int OriginalLayer;
        private int OutlineLayer;
        private Selectable SelectableComp;
        private bool PointerOver;

        private void Awake()
        {
            OutlineLayer = LayerMask.NameToLayer("UIOutline");
            this.GetOrAddComponent<Canvas>();
            this.GetOrAddComponent<GraphicRaycaster>();
            SelectableComp = GetComponent<Selectable>();
            OriginalLayer = gameObject.layer;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            PointerOver = true;
            HighlightOn();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            HighlightOff();
            PointerOver = false;
        }

        private void HighlightOn()
        {
            // The layer check stops a repeated enter from counting the same element twice.
            if (SelectableComp && !SelectableComp.interactable ||
                !gameObject.activeInHierarchy ||
                gameObject.layer == OutlineLayer)
            {
                return;
            }

            UIOutlinePostProcess.HighlightedUICount++;
            gameObject.layer = OutlineLayer;
        }

        private void OnEnable()
        {
            if (PointerOver)
            {
                HighlightOn();
            }
        }

        private void HighlightOff()
        {
            // Still on the original layer means no increment happened, so the count is left alone.
            if (gameObject.layer == OriginalLayer)
            {
                return;
            }
            gameObject.layer = OriginalLayer;
            UIOutlinePostProcess.HighlightedUICount--;
        }

        private void OnDisable()
        {
            // Clearing the flag means re-enabling does not restore the outline until the pointer
            // enters again.
            PointerOver = false;
            HighlightOff();
        }
    }
}
