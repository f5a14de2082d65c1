/*
 * Lists the screen's resolutions in a dropdown each time it is enabled, adding the current
 * resolution when it isn't among them, and syncs a fullscreen toggle. Picking an entry applies
 * that resolution in the current fullscreen mode and caps the frame rate to the refresh rate.
 */
using System.Linq;
using System.Collections.Generic;
using MileRel.Extensions.Array;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MileRel.Pelbelia.UI
{
    public class ResolutionOptions : MonoBehaviour
    {
        public bool restrictAspectRatio;
        public Vector2 aspectRatio = new Vector2(16, 9);

        public Toggle isFullscreen;
        public TMP_Dropdown dropdown;

        private Resolution[] resolutions;

        void Start()
        {
            dropdown.onValueChanged.AddListener(OnChangeRes);
            isFullscreen.onValueChanged.AddListener(SetIsFullscreen);
        }

        void OnEnable()
        {
            resolutions = Screen.resolutions;
            // A current resolution missing from the list is appended as the last entry so the
            // dropdown can still show it.
            int currentIndex = resolutions.IndexOf(Screen.currentResolution);
            if (currentIndex == -1)
            {
                resolutions = resolutions.Append(Screen.currentResolution).ToArray();
                currentIndex = resolutions.Length - 1;
            }

            // The label rounds the refresh rate, so 59.94 and 60 both show as 60.
            List<TMP_Dropdown.OptionData> options = resolutions.Select(r => new TMP_Dropdown.OptionData($"{r.width} x {r.height} @ {(int)(r.refreshRateRatio.value + 0.5)}")).ToList();

            dropdown.options = options;
            dropdown.value = currentIndex;
            // On later enables the listeners from Start are attached, so setting the dropdown and
            // toggle here can call OnChangeRes and SetIsFullscreen when they differ from what the
            // controls showed.
            isFullscreen.isOn = Screen.fullScreen;
        }

        static Resolution[] PruneResolutions(Resolution[] resolutions)
        {
            return resolutions.Where(r => r.refreshRateRatio.Equals(Screen.currentResolution.refreshRateRatio)).ToArray();
        }

        void OnChangeRes(int newVal)
        {
            // Dropdown indices match the resolutions array built in OnEnable.
            Resolution res = resolutions[newVal];
            Screen.SetResolution(res.width, res.height, Screen.fullScreenMode, res.refreshRateRatio);
            // The frame cap uses the same rounding as the label.
            Application.targetFrameRate = (int)(Screen.currentResolution.refreshRateRatio.value + 0.5);
        }

        public static void SetIsFullscreen(bool val) => Screen.fullScreen = val;
    }
}
