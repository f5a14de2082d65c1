/*
 * Each time it is enabled, invokes onGameLocked if Unity's remote setting game_locked is true,
 * treating a missing setting as false.
 */
using UnityEngine;
using UnityEngine.Events;

namespace MileRel.Pelbelia
{
    public class GameLocker : MonoBehaviour
    {
        public UnityEvent onGameLocked = new();

        private void OnEnable()
        {
            if (RemoteSettings.GetBool("game_locked", false))
                onGameLocked.Invoke();
        }
    }
}
