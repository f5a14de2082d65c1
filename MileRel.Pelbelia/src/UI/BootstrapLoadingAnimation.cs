/*
 * Fades a loading overlay's CanvasGroup in or out to match the public Visible flag. Update copies
 * Visible into FadingIn, whose setter calls SetVisible only when the value changes. SetVisible
 * then prepares the overlay and starts the FadeColor coroutine. While that coroutine runs,
 * RoutineRunning blocks a second one, and the running loop reads FadingIn on each step, so
 * flipping Visible mid-fade reverses it. OnEnable applies Visible at once without animating.
 */
using System.Collections;
using MileRel.Pelbelia.ScriptableObjects;
using MileRel.Pelbelia.Utility;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MileRel.Pelbelia.UI
{
    public class BootstrapLoadingAnimation : MonoBehaviour
    {
        public  CanvasGroup FadeGroup;
        public  TMP_Text    LoadingText;
        public  Slider      LoadingSlider;
        public  Image       Blocker;
        public  Image       SliderForeground, SliderBackground;

        public  bool  Visible;

        public  float AnimationDelay = 1f, FadeSpeed = 1f;
        
        private bool _FadingIn;
        protected bool FadingIn
        {
            get => _FadingIn;
            set { if (value != _FadingIn) SetVisible(value, false); }
        }

        private bool RoutineRunning;

        /// <summary>
        /// Subclasses can override this; ShowLoading forces its alpha to 1 before use.
        /// </summary>
        protected virtual Color ShowLoadingFadeColor => Color.white;

        protected virtual void Awake()
        {
        }

        protected virtual void OnEnable()   => SetVisible(Visible, true);
        // A disable stops the fade coroutine, so the next show or hide must start a new one.
        protected virtual void OnDisable()  => RoutineRunning = false;
        
        protected virtual void Update()
        {
            if(FadingIn != Visible) FadingIn = Visible;
        }
        
        private void SetVisible(bool value, bool skipFade)
        {
            Visible = _FadingIn = value;
            if (value) ShowLoading(skipFade);
            else       HideLoading(skipFade);
        }


        private void ShowLoading(bool skipFade)
        {
            Color color        = ShowLoadingFadeColor;
            color.a            = 1;
            LoadingText.enabled = true;
            // Alpha goes back to 0 on every show, even when a fade is already running.
            FadeGroup.alpha    = 0;
            if (SliderForeground) SliderForeground.color = color;
            if (SliderBackground) SliderBackground.color = color;
            LoadingText.color   = color;
            if (LoadingSlider) LoadingSlider.value = 0;
            FadeGroup.blocksRaycasts = true;
            // LoadingDots starts only together with a new fade, not when one is already running.
            if (!RoutineRunning)
            {
                StartCoroutine(FadeColor(skipFade));
                StartCoroutine(LoadingDots());
            }
        }

        private void HideLoading(bool skipFade)
        {
            if (!RoutineRunning) StartCoroutine(FadeColor(skipFade));
            FadeGroup.blocksRaycasts = false;
        }

        private IEnumerator FadeColor(bool skipFade)
        {
            RoutineRunning = true;
            // Waiting for the end of the frame lets the new colors and zero alpha be drawn before
            // the fade moves.
            if(!skipFade) yield return new WaitForEndOfFrame();
            // The delay applies only to fade-ins and uses real time, so time scale does not affect
            // it.
            if (FadingIn && !skipFade) yield return new WaitForSecondsRealtime(AnimationDelay);
            while (RoutineRunning)
            {
                if (FadingIn)
                {
                    if (skipFade) FadeGroup.alpha = 1f;
                    else FadeGroup.alpha += Time.deltaTime * FadeSpeed;
                    if (FadeGroup.alpha >= 1)
                    {
                        FadeGroup.alpha = 1;
                        RoutineRunning  = false;
                    }
                }
                else
                {
                    if (skipFade) FadeGroup.alpha = 0f;
                    else FadeGroup.alpha -= Time.deltaTime * FadeSpeed;
                    if (FadeGroup.alpha <= 0)
                    {
                        FadeGroup.alpha = 0;
                        RoutineRunning  = false;
                        // The slider is deactivated here and nothing in this class turns it back
                        // on.
                        if (LoadingSlider) LoadingSlider.gameObject.SetActive(false);
                    }
                }

                if (RoutineRunning) yield return null;
            }
        }

        /// <summary>
        /// Empty hook that subclasses can override; it is started alongside each new show fade.
        /// </summary>
        protected virtual IEnumerator LoadingDots()
        {
            yield break;
        }
    }
}
