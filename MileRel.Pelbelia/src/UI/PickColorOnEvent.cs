/*
 * Opens a colour picker when its event fires, placed under the global UI canvas and seeded with
 * InitialColor. When the picker sends ColorPicked, the chosen colour is dispatched as
 * EventData<Color>, passed to OnColorPicked, and the picker is destroyed.
 */
using MileRel.SingletonScriptableObject;
using MileRel.Pelbelia.ScriptableObjects;
using MileRel.Extensions.GameObject;
using UnityEngine;
using UnityEngine.Events;

namespace MileRel.Pelbelia.UI
{
    public class PickColorOnEvent : OnEvent.OnEvent
    {
        public ColorPropertyDelegate InitialColor = new();
        public ColorUnityEvent OnColorPicked = new();

        public GameObject ColorPickerPrefab;
        GameObject PrefabInstance;

        public override void Awake()
        {
            base.Awake();
            this.delayedDispatch = true;
        }

        public override void OnEventFunc(EventData data)
        {
            if (PrefabInstance)
            {
                // A second trigger replaces the open picker, so at most one exists at a time.
                PrefabInstance.Destroy();
            }

            PrefabInstance = Instantiate(ColorPickerPrefab, SingletonScriptableObject<GameGlobals>.Instance.UICanvas.transform);
            ColorSaturationBrightnessPicker colorSaturationBrightnessPicker = PrefabInstance.GetComponentInChildren<ColorSaturationBrightnessPicker>();
            var initialColor = this.InitialColor.GetValue();
            colorSaturationBrightnessPicker.RGBColor = initialColor;
            EventSystem.Connect(PrefabInstance, "ColorPicked", OnColorPickedEvent);
        }

        public void OnColorPickedEvent(EventData data)
        {
            Color selectedColor = PrefabInstance.GetComponentInChildren<ColorSaturationBrightnessPicker>().GetColor();
            // The event data is set before DispatchEvent so that listeners receive the picked
            // colour.
            this.dispatchEventData.EventData = (new EventData<Color>(selectedColor));
            DispatchEvent();
            OnColorPicked.Invoke(selectedColor);
            PrefabInstance.Destroy();
        }
    }
}
