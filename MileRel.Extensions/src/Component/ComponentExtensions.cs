/*
 * Lets any component get or add a sibling component of type T by forwarding to its GameObject's
 * extension.
 */
using MileRel.Extensions.GameObject;
using UnityEngine;

#pragma warning disable CS0618 // Type or member is obsolete
namespace MileRel.Extensions.Component
{
    public static class ComponentExtensions
    {
        public static T GetOrAddComponent<T>(this UnityEngine.Component me) where T : UnityEngine.Component
        {
            return me.gameObject.GetOrAddComponent<T>();
        }
    }
}
