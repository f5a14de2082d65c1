using UnityEngine;

namespace MileRel.GameSession
{
    /// <summary>
    /// Utility component which marks the object it's attached to as DontDestroyOnLoad().
    /// </summary>
    public class DontDestroyOnLoad : MonoBehaviour
    {
        /// <summary>
        /// Marks the object as DontDestroyOnLooad() on awake.
        /// </summary>
        void Awake() => DontDestroyOnLoad(gameObject);
    }
}
