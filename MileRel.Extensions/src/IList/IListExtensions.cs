/*
 * Adds bounds checks, predicate search, swapping, and front, back, pop and random access to any
 * IList.
 */
#pragma warning disable CS0618 // Type or member is obsolete
using System.Collections.Generic;
using UnityEngine;

namespace MileRel.Extensions.IList
{
    public static class IListExtensions
    {
        public static bool IsInBounds<T>(this IList<T> me, int index)
        {
            return index >= 0 && index < me.Count;
        }

        public static int IndexOf<T>(this IList<T> me, System.Func<T,bool> predicate)
        {
            // Returns the first index whose item satisfies the predicate, scanning from 0, or -1
            // if none does.
            for (int i = 0; i < me.Count; ++i)
                if (predicate(me[i]))
                    return i;

            return -1;
        }

        public static void Swap<T>(this IList<T> instance, int indexA, int indexB)
        {
            T a = instance[indexA];
            instance[indexA] = instance[indexB];
            instance[indexB] = a;
        }

        public static T PopBack<T>(this IList<T> instance)
        {
            T item = instance.Back();
            // Reads the last item before removing it, so the removed item is the one returned.
            instance.RemoveAt(instance.Count - 1);
            return item;
        }
        public static T RandomFrom<T>(this IList<T> instance)
        {
            if (instance.Count > 0)
                return instance[Random.Range(0, instance.Count)];

            return default;
        }

        public static T Back<T>(this IList<T> instance)
        {
            return instance[instance.Count - 1];
        }

        public static T Front<T>(this IList<T> instance)
        {
            return instance[0];
        }
    }
}
