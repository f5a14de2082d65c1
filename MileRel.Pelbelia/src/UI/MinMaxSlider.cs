using UnityEngine;

namespace MileRel.Pelbelia.UI
{
    /// <summary>
    /// A bar with a low and a high handle, each holding a value from 0 to 1; the fill spans the
    /// bar between them. Values are clamped, not ordered, so the high one may drop below the low.
    /// </summary>
    public class MinMaxSlider : MonoBehaviour
    {
        public RectTransform MinHandle;
        public RectTransform MaxHandle;
        public RectTransform Fill;

        [SerializeField, Range(0, 1)] private float _MinHandleValue;
        [SerializeField, Range(0, 1)] private float _MaxHandleValue = 1;

        public float MinHandleValue { get => _MinHandleValue; set { _MinHandleValue = Mathf.Clamp01(value); UpdateBar(); } }
        public float MaxHandleValue { get => _MaxHandleValue; set { _MaxHandleValue = Mathf.Clamp01(value); UpdateBar(); } }

        private void OnEnable() => UpdateBar();

        private void UpdateBar()
        {
            SetAnchorsX(MinHandle, _MinHandleValue, _MinHandleValue);
            SetAnchorsX(MaxHandle, _MaxHandleValue, _MaxHandleValue);
            SetAnchorsX(Fill, _MinHandleValue, _MaxHandleValue);
        }

        private static void SetAnchorsX(RectTransform rect, float min, float max)
        {
            if (!rect)
                return;
            rect.anchorMin = new Vector2(min, rect.anchorMin.y);
            rect.anchorMax = new Vector2(max, rect.anchorMax.y);
        }
    }
}
