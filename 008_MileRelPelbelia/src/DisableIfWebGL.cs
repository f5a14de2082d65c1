using UnityEngine;

namespace MileRel.Pelbelia
{
    public class DisableIfWebGL : MonoBehaviour
    {
        private void Start()
        {

        }
    }
}
