/*
 * Fades a full-screen Image between transparent and FadeColor using ActionSystem sequences,
 * answering fade events sent to its own object and to the game session. Validate derives the start
 * and end colors of both fades from FadeColor, and FadeOut and FadeIn each build a tween followed
 * by done events and an optional callback. CurrentState tracks which fade is running, so a new
 * fade can first complete the old one. One Global instance is kept in Instance and also reports
 * completion on the session, and serialized state is stored on Deserialize but only applied when a
 * room is about to load.
 */
using System;
using ActionSystem;
using MileRel.GameSession;
using UnityEngine;
using UnityEngine.UI;
using Action = ActionSystem.Action;

namespace MileRel.Pelbelia
{
    public class FadeController : SerializedBehaviour<FadeController>,
        ISerializationCallbackReceiver
    {
        //serializable
        public Color FadeColor = Color.black;
        public float FadeDuration = 0.275f;
        public Curve EasingCurve = Ease.Smooth;

        public static FadeController Instance;
        public bool Global;
        public bool InstantSetOnLoad;

        public Image FadeInOutSprite;

        public float InitialFadeDuration { get; private set; }

        public enum FadeState
        {
            Ready,
            FadingIn,
            FadingOut
        }

        public FadeState CurrentState { get; protected set; }
        /// <summary>
        /// Derived by Validate. Example with FadeColor opaque black: fade-out goes from alpha 0 to
        /// alpha 1, and fade-in goes from alpha 1 to alpha 0.
        /// </summary>
        private Color FadeInInitialColor, FadeInColor, FadeOutInitialColor, FadeOutColor;

        [SerializeField] [HideInInspector]
        private Color LastTargetColor;
        private ActionSequence Seq;
        private SerializationPair LastSerializationPair;

        protected override void Awake()
        {
            if (Global)
            {
                // A second Global controller throws here, before base.Awake runs or any event is
                // connected.
                if (Instance)
                {
                    throw new InvalidOperationException($"{this}: Another {nameof(FadeController)} already exists in the scene. {Instance}");
                }
                Instance = this;
                // The global controller answers the "FadeOut"/"FadeIn" that room loads send on the session.
                EventSystem.Connect(Game.GameSession, "FadeOut", OnFadeOutStart);
                EventSystem.Connect(Game.GameSession, "FadeIn", OnFadeInStart);
            }
            base.Awake();
            
            // Captured from the serialized value before any SetFadeDuration, so OnResetState and a
            // SetFadeDuration event without float data both return to it.
            InitialFadeDuration = FadeDuration;

            Validate();

            EventSystem.Connect(Game.GameSession, "SetFadeColor", OnSetFadeColor);
            EventSystem.Connect(Game.GameSession, "SetFadeDuration", OnSetFadeDuration);
            EventSystem.Connect(gameObject, "FadeOutStart", OnFadeOutStart);
            EventSystem.Connect(gameObject, "FadeInStart", OnFadeInStart);
            EventSystem.Connect(gameObject, "FadeInDone", OnFadeInDone);
            EventSystem.Connect(Game.GameSession, "GameLoaded", OnGameLoaded);

            // Validate runs first so the snapshot holds consistent colors; OnPreRoomLoaded
            // restores this snapshot until Deserialize replaces it.
            LastSerializationPair = Serialize();

            FadeInOutSprite.gameObject.SetActive(false);
        }

        private void OnGameLoaded(EventData obj)
        {
            // Forces the fade-out target to black without re-deriving the other colors, and arms
            // OnPreRoomLoaded, which disconnects itself after one call.
            FadeOutColor = Color.black;
            EventSystem.Connect(Game.GameSession, "PreRoomLoaded", OnPreRoomLoaded);
        }

        protected override void OnResetState(EventData obj)
        {
            base.OnResetState(obj);
            FadeDuration = InitialFadeDuration;
            FadeColor = Color.black;
            Validate();
        }

        private void OnPreRoomLoaded(EventData obj)
        {
            var container = FadeInOutSprite;
            // FadeInOutSprite is saved and put back around the restore so the scene reference
            // outlives the stored data.
            base.Deserialize(LastSerializationPair);
            FadeInOutSprite = container;
            
            if (InstantSetOnLoad)
            {
                FadeInOutSprite.color = LastTargetColor;
                FadeInOutSprite.gameObject.SetActive(LastTargetColor.a > 0);
            }
            Color savedFadeInColor = FadeInColor;
            // A visible last target keeps the image active even without InstantSetOnLoad;
            // FadeInColor ends as it was before this block.
            if (LastTargetColor.a > 0)
            {
                FadeInColor = LastTargetColor;
                FadeInOutSprite.gameObject.SetActive(true);
            }
            FadeInColor = savedFadeInColor;
            EventSystem.Disconnect(Game.GameSession, "PreRoomLoaded", OnPreRoomLoaded);
        }

        private void OnSetFadeDuration(EventData obj)
        {
            if (obj is FloatEvent floatEvent)
            {
                SetFadeDuration(floatEvent);
            }
            else
            {
                SetFadeDuration(InitialFadeDuration);
            }
        }

        public void SetFadeDuration(float duration)
        {
            FadeDuration = duration;
        }

        private void OnFadeInStart(EventData obj) => FadeIn();

        private void OnFadeOutStart(EventData obj) => FadeOut();

        public void FadeOut(System.Action onFadeOutDone = null, bool setBlocker = true)
        {
            Debug.Log(FadeInOutSprite.gameObject);
            // With setBlocker false the image stays inactive during the fade.
            FadeInOutSprite.gameObject.SetActive(setBlocker);

            // If the sprite already shows the target, no tween runs: the done event and
            // onFadeOutDone follow at once.
            if (FadeInOutSprite.color == FadeOutColor)
            {
                // On this path CurrentState and LastTargetColor are left unchanged.
                SendFadeOutDoneEvents();
                onFadeOutDone?.Invoke();
                return;
            }

            // A running fade is completed before CurrentState is overwritten, so any done events
            // it triggers pass their own state check and do not reset the new fade.
            FinishIfNotDone();
            
            CurrentState = FadeState.FadingOut;
            
            Seq = Action.Sequence(this.GetActions());

            // The color is set to the start color before tweening, so each fade runs over the full
            // range from its start color.
            FadeInOutSprite.color = FadeOutInitialColor;
            Action.Property(
                Seq,
                FadeInOutSprite.GetProperty(o => o.color),
                FadeOutColor,
                FadeDuration,
                EasingCurve
            );

            Action.Call(
                Seq,
                SendFadeOutDoneEvents
            );

            if (onFadeOutDone != null)
            {
                Action.Call(
                    Seq,
                    onFadeOutDone
                );
            }


            LastTargetColor = FadeOutColor;
        }

        public void FinishIfNotDone()
        {
            // Ready means no sequence is pending, so Seq is completed only while a fade runs.
            if (CurrentState == FadeState.Ready)
            {
                return;
            }

            Seq.InstantComplete();
        }

        private void SendFadeOutDoneEvents()
        {
            EventSystem.DispatchEvent(gameObject, "FadeOutDone");
            // The state returns to Ready only if no other fade has started since; the session
            // event is sent only by the Global instance.
            if (CurrentState == FadeState.FadingOut)
            {
                CurrentState = FadeState.Ready;
            }
            if (Global) EventSystem.DispatchEvent(Game.GameSession, "FadeOutDone");
        }

        private void SendFadeInDoneEvents()
        {
            EventSystem.DispatchEvent(gameObject, "FadeInDone");
            if (CurrentState == FadeState.FadingIn)
            {
                CurrentState = FadeState.Ready;
            }
            if (Global) EventSystem.DispatchEvent(Game.GameSession, "FadeInDone");
        }

        public void FadeIn(System.Action onFadeInDone = null)
        {
            if (FadeInOutSprite.color == FadeInColor)
            {
                SendFadeInDoneEvents();
                onFadeInDone?.Invoke();
                return;
            }

            FinishIfNotDone();
            
            CurrentState = FadeState.FadingIn;

            Seq = Action.Sequence(this.GetActions());

            FadeInOutSprite.color = FadeInInitialColor;
            Action.Property(
                Seq,
                FadeInOutSprite.GetProperty(o => o.color),
                FadeInColor,
                FadeDuration,
                EasingCurve
            );

            Action.Call(
                Seq,
                SendFadeInDoneEvents
            );

            if (onFadeInDone != null)
            {
                Action.Call(
                    Seq,
                    onFadeInDone
                );
            }

            LastTargetColor = FadeInColor;
        }

        private void OnFadeInDone(EventData obj)
        {
            // Every FadeInDone on this object hides the image, including the immediate one sent by
            // FadeIn.
            FadeInOutSprite.gameObject.SetActive(false);
        }

        private void OnSetFadeColor(EventData data)
        {
            var color = (Color)(data as EventData<Color>);
            SetFadeColor(color);
        }

        public void SetFadeColor(Color color)
        {
            FadeColor = color;
            Validate();
        }

        /// <summary>
        /// Opaque FadeColor is the fade-out end and the fade-in start; the same color with alpha 0
        /// is the fade-out start and the fade-in end.
        /// </summary>
        private void Validate()
        {
            Color color_ = FadeColor;
            FadeInInitialColor = color_;
            FadeOutColor = color_;
            color_.a = 0f;
            FadeInColor = color_;
            FadeOutInitialColor = color_;
        }

        /// <summary>
        /// Re-derives the fade colors after inspector edits; OnAfterDeserialize does the same after
        /// Unity loads the serialized fields.
        /// </summary>
        private void OnValidate()
        {
            Validate();
        }

        /// <summary>
        /// Only stores the data; base.Deserialize applies it later in OnPreRoomLoaded.
        /// </summary>
        public override void Deserialize(SerializationPair data)
        {
            LastSerializationPair = data;
        }

        public void OnBeforeSerialize()
        { }

        public void OnAfterDeserialize()
        {
            Validate();
        }
    }
}
