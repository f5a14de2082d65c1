/*
 * Marker component: InteractiveObject.Select skips children that carry it when adding outlines.
 */
using UnityEngine;

namespace MileRel.Pelbelia
{
    public class IgnoreOutlineChild : MonoBehaviour
    { }
}
