using UnityEngine;
using UnityEngine.UI;

namespace MileRel.Pelbelia.UI
{
    /// <summary>
    /// Picks a colour as hue, saturation and brightness, set by the picker's controls. It sits on
    /// the root of its prefab, where Confirm sends "ColorPicked".
    /// </summary>
    public class ColorSaturationBrightnessPicker : MonoBehaviour
    {
        [Range(0, 1)] public float Hue;
        [Range(0, 1)] public float Saturation;
        [Range(0, 1)] public float Brightness = 1;
        public Image Preview;

        public Color RGBColor
        {
            get => GetColor();
            set
            {
                Color.RGBToHSV(value, out Hue, out Saturation, out Brightness);
                UpdatePreview();
            }
        }

        public Color GetColor() => Color.HSVToRGB(Hue, Saturation, Brightness);

        public void SetHue(float hue) { Hue = hue; UpdatePreview(); }
        public void SetSaturation(float saturation) { Saturation = saturation; UpdatePreview(); }
        public void SetBrightness(float brightness) { Brightness = brightness; UpdatePreview(); }

        public void Confirm() => EventSystem.DispatchEvent(gameObject, "ColorPicked");

        private void UpdatePreview()
        {
            if (Preview)
                Preview.color = GetColor();
        }
    }
}
