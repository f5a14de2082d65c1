/*
 * Works on SpriteBone lists where each bone's parentId indexes its parent in the same list and -1
 * marks a root. The ancestry checks walk that chain by index and compare guids.
 * GetSkeletonWithParent uses those checks to cut out one subtree and renumber its parent indices.
 * ShiftSpriteBonesByAmount offsets every non-root parent index by a fixed amount.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using MileRel.Extensions.IList;
using UnityEngine.U2D;

#pragma warning disable CS0618 // Type or member is obsolete
namespace MileRel.Extensions.SpriteBone
{
    public static class SpriteBoneExtensions
    {
        public static bool HasAsParent(this UnityEngine.U2D.SpriteBone me, IList<UnityEngine.U2D.SpriteBone> allBones, UnityEngine.U2D.SpriteBone parent, bool includeSelf = true)
        {
            if (me.guid == parent.guid)
                return includeSelf;

            if (me.parentId == -1)
                return false;

            if (!allBones.IsInBounds(me.parentId))
            {
                Debug.LogWarning($"Bone {me.name} had invalid parentId of {me.parentId}.");
                return false;
            }

            // The recursive call uses the default includeSelf of true, so a guid match on any
            // ancestor counts; includeSelf only governs this bone itself.
            return allBones[me.parentId].HasAsParent(allBones, parent);
        }

        public static bool HasAsDirectParent(this UnityEngine.U2D.SpriteBone me, IList<UnityEngine.U2D.SpriteBone> allBones, UnityEngine.U2D.SpriteBone parent)
        {
            if (me.parentId == -1)
                return false;

            if (!allBones.IsInBounds(me.parentId))
            {
                Debug.LogWarning($"Bone {me.name} had invalid parentId of {me.parentId}.");
                return false;
            }

            return allBones[me.parentId].guid == parent.guid;
        }

        public static void ShiftSpriteBonesByAmount(this UnityEngine.U2D.SpriteBone[] me, int shiftAmount)
        {
            for (int i = 0; i < me.Length; ++i)
            {
                var iter = me[i];
                // Roots keep -1. SpriteBone is a struct, so each changed copy must be written back
                // into the array.
                if (iter.parentId > -1)
                {
                    iter.parentId += shiftAmount;
                    me[i] = iter;
                }
            }
        }

        public static UnityEngine.U2D.SpriteBone[] GetSkeletonWithParent(this IList<UnityEngine.U2D.SpriteBone> me, UnityEngine.U2D.SpriteBone parent, bool includeSelf = true)
        {
            var newBones = new List<UnityEngine.U2D.SpriteBone>();
            var oldIndexes = new Dictionary<int, int>();

            // The first pass keeps the descendants of parent, plus parent itself as a root when
            // includeSelf is set, and records each kept bone's old index against its new one.
            for (int i = 0; i < me.Count; ++i)
            {
                bool keep = false;

                var iter = me[i];
                // Without includeSelf, parent's direct children become the new roots below.
                if (iter.HasAsParent(me, parent, false) && (includeSelf || !iter.HasAsDirectParent(me, parent)))
                {
                    keep = true;
                }
                else if (includeSelf)
                {
                    if (iter.guid == parent.guid)
                    {
                        iter.parentId = -1;
                        keep = true;
                    }
                }
                else if (iter.HasAsDirectParent(me, parent))
                {
                    iter.parentId = -1;
                    keep = true;
                }

                if (keep)
                {
                    oldIndexes[i] = newBones.Count();
                    newBones.Add(iter);
                }
            }

            // The second pass maps parent indices to new positions. E.g. [A -1, B 0, C 1] with
            // parent B and includeSelf gives [B -1, C 0]; without includeSelf it gives [C -1]. A
            // root's -1 never matches a key, so it stays.
            for (int i = 0; i < newBones.Count; ++i)
            {
                var iter = newBones[i];

                if (oldIndexes.TryGetValue(iter.parentId, out var remappedIndex)) 
                {
                    iter.parentId = remappedIndex;
                }

                newBones[i] = iter;
            }

            return newBones.ToArray();
        }
    }
}
