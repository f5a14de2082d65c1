using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;

namespace MileRel.OnEvent
{
    public class CallUnityEventOnEvent : OnEvent
    {
        public UnityEvent Event = new UnityEvent();

        public override void OnEventFunc(EventData data)
        {
            Event.Invoke();
        }
    }

    /// <summary>
    /// Logs one line per event, with the text of a StringEvent.
    /// </summary>
    public class DebugMessageOnEvent : OnEvent
    {
        public override void OnEventFunc(EventData data)
        {
            Debug.Log(data is StringEvent text ? $"{name}: {text.value}" : $"{name}: {listenEventName.EventName}");
        }
    }

    public class OpenUrlOnEvent : OnEvent
    {
        public string URL;

        public override void OnEventFunc(EventData data)
        {
            Application.OpenURL(URL);
        }
    }

    /// <summary>
    /// The input actions the package reads; the game sets them before the first scene loads.
    /// </summary>
    public class InputSystemSupport
    {
        public static InputSystemSupport Instance { get; } = new InputSystemSupport();

        public InputAction Point { get; set; }
    }
}
