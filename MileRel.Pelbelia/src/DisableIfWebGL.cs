/*
 * Deactivates its own game object on Start when the game runs as a WebGL player.
 */
using UnityEngine;

namespace MileRel.Pelbelia
{
    public class DisableIfWebGL : MonoBehaviour
    {
        private void Start()
        {
            if (Application.platform == RuntimePlatform.WebGLPlayer)
                gameObject.SetActive(false);
        }
    }
}
