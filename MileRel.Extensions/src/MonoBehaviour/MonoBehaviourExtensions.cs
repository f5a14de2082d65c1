/*
 * Forwards layer setting and get-or-add component calls from a MonoBehaviour to its GameObject's
 * extensions.
 */
using MileRel.Extensions.GameObject;
using UnityEngine;

#pragma warning disable CS0618 // Type or member is obsolete
namespace MileRel.Extensions.MonoBehaviour
{
    public static class MonoBehaviourExtensions
    {
        public static void SetLayerRecursively(this UnityEngine.MonoBehaviour instance, int layer, bool includeInactive = true)
        {
            // No ignoredLayers mask is passed, so every object in the subtree gets the layer.
            instance.gameObject.SetLayerRecursively(layer, includeInactive);
        }

        public static void SetLayerRecursively(this UnityEngine.MonoBehaviour instance, string layer, bool includeInactive = true)
        {
            // The layer name is turned into its index with LayerMask.NameToLayer before
            // forwarding.
            instance.SetLayerRecursively(UnityEngine.LayerMask.NameToLayer(layer), includeInactive);
        }

        public static T GetOrAddComponent<T>(this UnityEngine.MonoBehaviour me) where T : UnityEngine.Component
        {
            return me.gameObject.GetOrAddComponent<T>();
        }
    }
}
