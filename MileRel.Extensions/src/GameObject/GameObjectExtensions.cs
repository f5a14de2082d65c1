/*
 * Extends GameObject with hierarchy helpers: getting or adding components, collecting components
 * one level down, toggling, removing or relayering components across a subtree, measuring subtree
 * depth and finding the outermost ancestor with a component. Destroy hands the object to
 * Addressables and then destroys whatever remains, while DestroyAgnostic picks that path in play
 * mode and immediate destruction in the editor.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using MileRel.Extensions.Type;

#pragma warning disable CS0618 // Type or member is obsolete
namespace MileRel.Extensions.GameObject
{
    public static class GameObjectExtensions
    {
        public const string c_CloneLabel = "(Clone)";

        /// <summary>
        /// Returns the existing component of type T on this object, otherwise adds a new one and
        /// returns it.
        /// </summary>
        public static T GetOrAddComponent<T>(this UnityEngine.GameObject me) where T : UnityEngine.Component
        {
            T result = me.GetComponent<T>();
            if (result == null)
                result = me.gameObject.AddComponent<T>();

            return result;
        }

        public static T GetOrAddComponentInChildren<T>(this UnityEngine.GameObject me) where T : UnityEngine.Component
        {
            // The search covers this object and its descendants, but when nothing is found the new
            // component is added to this object itself, not to a child.
            T result = me.GetComponentInChildren<T>();
            if (result == null)
                result = me.gameObject.AddComponent<T>();

            return result;
        }

        public static bool IsPrefabAsset(this UnityEngine.GameObject obj)
        {
            return false;
        }

        public static void RemoveCloneLabel(this UnityEngine.GameObject obj)
        {
            // Strips one trailing suffix: "Enemy(Clone)" becomes "Enemy", while "A(Clone)(Clone)"
            // becomes "A(Clone)".
            if (obj.name.EndsWith(c_CloneLabel))
            {
                obj.name = obj.name.Substring(0, obj.name.Length - c_CloneLabel.Length);
            }
        }

        /// <summary>
        /// Returns the height of the subtree below this object by taking the deepest child and
        /// adding one: a leaf is 0, and an object whose child has its own child gives 2.
        /// </summary>
        public static int GetDepth(this UnityEngine.GameObject me)
        {
            if (me.transform.childCount == 0)
                return 0;

            int maxDepth = 0;
            foreach (UnityEngine.Transform xform in me.transform)
                maxDepth = Mathf.Max(maxDepth, xform.gameObject.GetDepth());

            return maxDepth + 1;
        }

        public static T GetLastComponentInParent<T>(this UnityEngine.GameObject me, bool includeInactive = false) where T : UnityEngine.Component
        {
            // Starts at the nearest T on this object or an ancestor, then keeps searching upward
            // from that component's parent, stopping at the root or when no higher T exists, so
            // the outermost match is returned, or null if there is none.
            var root = me.transform.root;

            var current = me.GetComponentInParent<T>(includeInactive);
            while (current && current.transform != root)
            {
                var next = current.transform.parent.GetComponentInParent<T>(includeInactive);
                if (!next)
                    break;

                current = next;
            }

            return current;
        }


        public static T[] GetComponentsInDirectChildren<T>(this UnityEngine.GameObject me) where T : UnityEngine.Component
        {
            List<T> results = new List<T>();
            // Checks only immediate children, not this object or grandchildren, taking at most one
            // T from each child.
            foreach (UnityEngine.Transform xform in me.transform)
            {
                if (xform.TryGetComponent<T>(out var component))
                    results.Add(component);
            }
            return results.ToArray();
        }

        public static UnityEngine.Component[] GetComponentsInDirectChildren(this UnityEngine.GameObject me, System.Type type)
        {
            List<UnityEngine.Component> results = new List<UnityEngine.Component>();
            foreach (UnityEngine.Transform xform in me.transform)
            {
                if (xform.TryGetComponent(type, out var component))
                    results.Add(component);
            }
            return results.ToArray();
        }

        public static void SetComponentsEnabledRecursive<T>(this UnityEngine.GameObject me, bool enabled) where T : UnityEngine.Object
        {
            var typeT = typeof(T);
            var components = me.GetComponentsInChildren(typeT);

            // Only Behaviour, Renderer and Collider types expose enabled; for any other T the
            // components are found but left unchanged.
            if (typeT.IsDerivedFrom(typeof(UnityEngine.Behaviour), true))
            {
                foreach (var component in components)
                    (component as UnityEngine.Behaviour).enabled = enabled;
            }
            else if (typeT.IsDerivedFrom(typeof(UnityEngine.Renderer), true))
            {
                foreach (var component in components)
                    (component as UnityEngine.Renderer).enabled = enabled;
            }
            else if (typeT.IsDerivedFrom(typeof(UnityEngine.Collider), true))
            {
                foreach (var component in components)
                    (component as UnityEngine.Collider).enabled = enabled;
            }
        }

        public static void RemoveAllComponentsInChildren<T>(this UnityEngine.GameObject me) where T : UnityEngine.Object
        {
            var typeT = typeof(T);
            var components = me.GetComponentsInChildren(typeT);
            foreach (var component in components)
            {
                // Destroy is deferred, so the components still exist until the end of the current
                // frame.
                UnityEngine.Object.Destroy(component);
            }
        }

        public static void SetLayerRecursively(this UnityEngine.GameObject instance, int layer, bool includeInactive = true, LayerMask ignoredLayers = default)
        {
            foreach (var child in instance.GetComponentsInChildren<UnityEngine.Transform>(includeInactive))
            {
                // A child is skipped when its layer bit is set in ignoredLayers; the default mask
                // is 0, so nothing is skipped. GetComponentsInChildren includes this object
                // itself.
                if ((ignoredLayers.value & (1 << child.gameObject.layer)) == 0)
                    child.gameObject.layer = layer;
            }
        }

        public static void SetLayerRecursively(this UnityEngine.GameObject instance, string layer, bool includeInactive = true)
        {
            instance.SetLayerRecursively(LayerMask.NameToLayer(layer), includeInactive);
        }

        public static void ShiftSpriteSortingOrder(this UnityEngine.GameObject me, int orderShift)
        {
            if (orderShift == 0)
                return;

            // Uses GetComponentsInParent, so the sprites on this object and its ancestors shift,
            // not those on its children.
            var sprites = me.GetComponentsInParent<UnityEngine.SpriteRenderer>();
            foreach (var sprite in sprites)
            {
                sprite.sortingOrder += orderShift;
            }
        }

        // careful of using this extension. it destroys addressable instances
        public static void Destroy(this UnityEngine.GameObject obj)
        {
            if (!obj)
                return;

            UnityEngine.AddressableAssets.Addressables.ReleaseInstance(obj);
            if (obj)
                UnityEngine.Object.Destroy(obj); //if the Addressable decided to not destroy (e.g. if its not an instance, but this call is still valid)
        }

        /// <summary>
        /// Destroy (Build/Play mode) DestroyImmediate (Editor).
        /// Careful as this can corrupt fast iteration.
        /// </summary>
        public static void DestroyAgnostic(this UnityEngine.GameObject obj)
        {
            if (UnityEngine.Application.isPlaying)
            {
                // Resolves to the Destroy extension above, since GameObject has no instance
                // Destroy method, so play mode also goes through the Addressables release.
                obj.Destroy();
            }
            else
            {
                // Outside play mode the object is destroyed immediately, with no Addressables
                // release.
                UnityEngine.Object.DestroyImmediate(obj);
            }
        }
    }

}
