// Stand-in for the Input System package's InputAction (UnityEngine.InputSystem) written for this build: phases,
// callbacks and the per-frame queries. No device is read: Press/Release/Trigger (not package API) feed it input.
using System;

namespace UnityEngine.InputSystem
{
    public enum InputActionPhase { Disabled, Waiting, Started, Performed, Canceled }
    public enum InputActionType { Value, Button, PassThrough }

    public sealed class InputAction
    {
        InputActionPhase m_Phase = InputActionPhase.Waiting;
        object m_Value;
        bool m_Pressed, m_InteractionMade;
        int m_PressedFrame = -1, m_ReleasedFrame = -1, m_PerformedFrame = -1;
        IInputInteraction m_Interaction;

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null, string interactions = null)
        {
            this.name = name;
            this.type = type;
            this.interactions = interactions;
        }

        public string name { get; }
        public InputActionType type { get; }
        public Guid id { get; } = Guid.NewGuid();
        public string interactions { get; }
        public InputActionMap actionMap { get; internal set; }
        public bool enabled { get; private set; }
        public InputActionPhase phase => enabled ? m_Phase : InputActionPhase.Disabled;
        public InputControl activeControl { get; private set; }
        public bool triggered => WasPerformedThisFrame();

        public event Action<CallbackContext> started, performed, canceled;

        public void Enable() => enabled = true;

        /// <summary>As in the package, disabling cancels an action in progress.</summary>
        public void Disable()
        {
            if (!enabled) return;
            if (m_Phase == InputActionPhase.Started || m_Phase == InputActionPhase.Performed) ChangePhase(InputActionPhase.Canceled, activeControl);
            m_Interaction?.Reset();
            enabled = false;
            m_Pressed = false;
            m_Value = null;
        }

        public TValue ReadValue<TValue>() where TValue : struct => enabled && m_Value is TValue v ? v : default;
        public bool IsPressed() => enabled && m_Pressed;
        public bool IsInProgress() => phase == InputActionPhase.Started || phase == InputActionPhase.Performed;
        public bool WasPressedThisFrame() => enabled && m_PressedFrame == Time.frameCount;
        public bool WasReleasedThisFrame() => enabled && m_ReleasedFrame == Time.frameCount;
        public bool WasPerformedThisFrame() => enabled && m_PerformedFrame == Time.frameCount;

        // Not package API: feed the action input as a device would. As in the package, input is processed at
        // the start of a frame: the next Host frame sets the value, the phase and the per-frame queries, and
        // raises the callbacks before its Update. A disabled action ignores it. The control defaults to
        // Mouse.current's position for a Vector2 value, else its left button.
        public void Press(object value = null, InputControl control = null) => Host.BeforeFrame += () => Apply(value ?? 1f, control, true);
        public void Release(InputControl control = null) => Host.BeforeFrame += () => Apply(null, control, false);
        /// <summary>Not package API: a press held for one frame, released at the start of the frame after.</summary>
        public void Trigger(object value = null, InputControl control = null)
            => Host.BeforeFrame += () => { Apply(value ?? 1f, control, true); Host.BeforeFrame += () => Apply(null, control, false); };

        void Apply(object value, InputControl control, bool pressed)
        {
            if (!enabled) return;
            control = control ?? (value is Vector2 ? (InputControl)Mouse.current.position : Mouse.current.leftButton);
            control.Feed(value, pressed);
            activeControl = control;
            m_Value = value;
            if (m_Pressed != pressed)
            {
                if (pressed) m_PressedFrame = Time.frameCount;
                else m_ReleasedFrame = Time.frameCount;
                m_Pressed = pressed;
            }
            if (!m_InteractionMade) { m_InteractionMade = true; m_Interaction = InputSystem.CreateInteraction(interactions); }
            if (m_Interaction != null)
            {
                var context = new InputInteractionContext(this, control);
                m_Interaction.Process(ref context);
            }
            else if (pressed)
            {
                if (m_Phase == InputActionPhase.Waiting) ChangePhase(InputActionPhase.Started, control);
                ChangePhase(InputActionPhase.Performed, control);
            }
            else if (m_Phase != InputActionPhase.Waiting) ChangePhase(InputActionPhase.Canceled, control);
        }

        // An interaction that performs or cancels goes back to waiting and is reset; the default one stays
        // performed until the release cancels it.
        internal void ChangePhase(InputActionPhase newPhase, InputControl control)
        {
            m_Phase = newPhase;
            if (newPhase == InputActionPhase.Performed) m_PerformedFrame = Time.frameCount;
            var handler = newPhase == InputActionPhase.Started ? started : newPhase == InputActionPhase.Performed ? performed : canceled;
            handler?.Invoke(new CallbackContext(this, newPhase, control));
            if (newPhase == InputActionPhase.Canceled || newPhase == InputActionPhase.Performed && m_Interaction != null)
            {
                m_Phase = InputActionPhase.Waiting;
                m_Interaction?.Reset();
            }
        }

        public struct CallbackContext
        {
            internal CallbackContext(InputAction action, InputActionPhase phase, InputControl control)
            {
                this.action = action;
                this.phase = phase;
                this.control = control;
            }

            public InputAction action { get; }
            public InputActionPhase phase { get; }
            public InputControl control { get; }
            public bool started => phase == InputActionPhase.Started;
            public bool performed => phase == InputActionPhase.Performed;
            public bool canceled => phase == InputActionPhase.Canceled;
            public TValue ReadValue<TValue>() where TValue : struct => action?.ReadValue<TValue>() ?? default;
        }

        public override string ToString() => actionMap != null ? actionMap.name + "/" + name : name;
    }
}
