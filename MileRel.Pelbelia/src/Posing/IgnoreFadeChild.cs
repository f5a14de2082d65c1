/*
 * Empty marker component with no fields or methods of its own.
 */
using UnityEngine;

namespace MileRel.Pelbelia.Posing
{
    public class IgnoreFadeChild : MonoBehaviour
    {

    }
}
