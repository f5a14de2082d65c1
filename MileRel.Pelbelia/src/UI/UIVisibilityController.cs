/*
 * Tracks whether the UI root is shown and switches it on UIOn and UIOff session events, keeping
 * the state in statics that other code can read. On each scene load it makes the EventSystem among
 * its children the current one. The empty classes below give UnityEvent types concrete,
 * serializable forms.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using MileRel.GameSession;

namespace MileRel.Pelbelia.UI
{
    public class UIVisibilityController : MonoBehaviour
    {
        public static bool UIInitialized { get; private set; }
        public static bool WasUIOn { get; private set; }
        public static bool IsUIOn => UIToggleObject.activeInHierarchy;

        /// <summary>
        /// Copied from UIToggleObj in Awake; IsUIOn depends on that having run.
        /// </summary>
        private static GameObject UIToggleObject;

        public GameObject UIToggleObj;

        void Awake()
        {
            UIToggleObject = UIToggleObj;

            EventSystem.Connect(Game.GameSession, "UIOff", OnUIOff);
            EventSystem.Connect(Game.GameSession, "UIOn", OnUIOn);
            EventSystem.Connect(Game.GameSession, "UIInitialized", OnUIInitialized);

            SceneManager.sceneLoaded += OnSceneLoad;
        }

        void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoad;
        }

        private void OnUIInitialized(EventData data)
        {
            UIInitialized = true;
        }

        /// <summary>
        /// The state is saved before switching, so after UIOff with the UI shown WasUIOn is true.
        /// </summary>
        private void OnUIOff(EventData data)
        {
            WasUIOn = IsUIOn;
            UIToggleObj.SetActive(false);
        }

        private void OnUIOn(EventData data)
        {
            WasUIOn = IsUIOn;
            UIToggleObj.SetActive(true);
        }

        private void OnSceneLoad(UnityEngine.SceneManagement.Scene scene, LoadSceneMode mode)
        {
            // Each loaded scene hands input back to this object's child EventSystem.
            UnityEngine.EventSystems.EventSystem.current = GetComponentInChildren<UnityEngine.EventSystems.EventSystem>();
        }
    }

    /// <summary>
    /// A concrete serializable subclass lets Unity store and show the event in the inspector.
    /// </summary>
    [System.Serializable]
    public class IntUnityEvent : UnityEvent<int>
    {
        //Empty on purpose
    }

    [System.Serializable]
    public class FloatUnityEvent : UnityEvent<float>
    {
        //Empty on purpose
    }

    [System.Serializable]
    public class StringUnityEvent : UnityEvent<string>
    {
        //Empty on purpose
    }

    [System.Serializable]
    public class ColorUnityEvent : UnityEvent<Color>
    {
        //Empty on purpose
    }

    [System.Serializable]
    public class BoolUnityEvent : UnityEvent<bool>
    {
        //Empty on purpose
    }
}
