/*
 * Tests whether an absolute array index lies inside the segment's Offset-to-Offset+Count window.
 */
using System;

namespace MileRel.Extensions.ArraySegment
{
    public static class ArraySegmentExtensions
    {
        public static bool IsIndexInRange<T>(this ArraySegment<T> me, int index)
        {
            return index >= me.Offset && index < me.Offset+me.Count;
        }
    }
}
