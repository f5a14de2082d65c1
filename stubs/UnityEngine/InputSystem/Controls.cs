// Stand-in for the Input System package's controls and devices (UnityEngine.InputSystem and .Controls) written
// for this build: a tree of named controls keeping the last value fed to them through InputAction.Press.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        readonly List<InputControl> m_Children = new List<InputControl>();

        protected InputControl(string name, InputControl parent)
        {
            this.name = name;
            this.parent = parent;
            parent?.m_Children.Add(this);
        }

        public string name { get; }
        public InputControl parent { get; }
        public InputDevice device => this as InputDevice ?? parent?.device;
        public string path => (parent == null ? "" : parent.path) + "/" + name;

        /// <summary>The control at a path of child names below this one, such as "position".</summary>
        public TControl GetChildControl<TControl>(string path) where TControl : InputControl
        {
            InputControl control = this;
            foreach (var part in path.Split('/'))
                if ((control = control.m_Children.Find(c => string.Equals(c.name, part, System.StringComparison.OrdinalIgnoreCase))) == null) return null;
            return control as TControl;
        }

        public bool IsPressed() => magnitude >= 0.5f;
        internal virtual float magnitude => 0f;
        internal virtual void Feed(object value, bool pressed) { }
        public override string ToString() => path;
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        protected InputControl(string name, InputControl parent) : base(name, parent) { }
        public TValue value { get; internal set; }
        public TValue ReadValue() => value;
        internal override void Feed(object fed, bool pressed) { if (fed is TValue v) value = v; }
    }

    public class InputDevice : InputControl
    {
        static int s_NextId;
        public InputDevice(string name) : base(name, null) { deviceId = System.Threading.Interlocked.Increment(ref s_NextId); }
        public int deviceId { get; }
    }

    public class Mouse : InputDevice
    {
        static Mouse s_Current;
        public static Mouse current => s_Current ?? (s_Current = new Mouse());

        public Mouse() : base("Mouse")
        {
            position = new Vector2Control("position", this);
            leftButton = new ButtonControl("leftButton", this);
        }
        public Vector2Control position { get; }
        public ButtonControl leftButton { get; }
    }

    public class Touchscreen : InputDevice
    {
        public Touchscreen() : base("Touchscreen") { primaryTouch = new TouchControl("primaryTouch", this); }
        public TouchControl primaryTouch { get; }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl<float>
    {
        public ButtonControl(string name, InputControl parent) : base(name, parent) { }
        public bool isPressed => IsPressed();
        internal override float magnitude => value;
        internal override void Feed(object fed, bool pressed) => value = !pressed ? 0f : fed is float f ? f : 1f;
    }

    public class Vector2Control : InputControl<Vector2>
    {
        public Vector2Control(string name, InputControl parent) : base(name, parent) { }
        internal override float magnitude => value.magnitude;
    }

    public class IntegerControl : InputControl<int>
    {
        public IntegerControl(string name, InputControl parent) : base(name, parent) { }
    }

    public class TouchControl : InputControl
    {
        public TouchControl(string name, InputControl parent) : base(name, parent) { touchId = new IntegerControl("touchId", this); }
        public IntegerControl touchId { get; }
    }
}
