/*
 * Adds Transform helpers for 2D facing, clearing children, measuring depth and ancestor count,
 * name and path lookup, ancestry checks and picking an ancestor at a given distance from the root.
 * The lookups walk the hierarchy downward with Transform.Find, while the ancestry helpers climb
 * parent links up to the root.
 */
#pragma warning disable CS0618 // Type or member is obsolete
using System.Collections.Generic;
using System.Linq;
using MileRel.Extensions.GameObject;
using UnityEngine;

namespace MileRel.Extensions.Transform
{
    public static class TransformExtensions
    {
        public static void LookAt2D(this UnityEngine.Transform me, UnityEngine.Transform target, float angleOffset = 0.0f)
        {
            // The angle is that of the vector from target to this transform, plus angleOffset;
            // only the z rotation changes.
            var direction = me.position - target.position;

            me.eulerAngles = new Vector3(
                me.eulerAngles.x,
                me.eulerAngles.y,
                Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg + angleOffset);
        }

        public static void DestroyAllChildren(this UnityEngine.Transform me)
        {
            // Destroy is deferred in play mode, so the children are walked by index instead of
            // waiting for childCount to drop.
            for (int i = me.childCount - 1; i >= 0; i--) GameObject.GameObjectExtensions.DestroyAgnostic(me.GetChild(i).gameObject);
        }

        public static int GetDepth(this UnityEngine.Transform me)
        {
            return me.gameObject.GetDepth();
        }

        public static int GetParentCount(this UnityEngine.Transform me)
        {
            int count = 0;
            // Counts ancestors, so a root returns 0 and a child of a root returns 1.
            while (me.parent)
            {
                me = me.parent;
                count++;
            }

            return count;
        }

        public static UnityEngine.Transform FindRecursive(this UnityEngine.Transform me, string name)
        {
            if (me.childCount == 0)
                return null;

            // Checks this transform's children first, then searches each child's subtree
            // depth-first, returning the first match or null.
            var child = me.Find(name);
            if (!child)
                foreach (UnityEngine.Transform childXform in me.transform)
                {
                    child = childXform.FindRecursive(name);
                    if (child)
                    {
                        return child;
                    }
                }

            return child;
        }

        public static UnityEngine.Transform FindAtPath(this UnityEngine.Transform me, string childPath, bool ignoreRootName = false)
        {
            // The first segment must name this transform unless ignoreRootName is set; e.g.
            // "Root/Arm/Hand" called on Root finds Arm, then Hand under it.
            var pathIter = childPath.Split('/').AsEnumerable().GetEnumerator();
            if (!pathIter.MoveNext())
                return null;

            if (pathIter.Current != me.name && !ignoreRootName)
                return null;

            return me.FindAtPathRecursive(pathIter);
        }

        static UnityEngine.Transform FindAtPathRecursive(this UnityEngine.Transform me, IEnumerator<string> pathIter)
        {
            // A missing segment makes Find return null, which then passes back through every
            // remaining call as the result.
            if (!me || !pathIter.MoveNext())
                return me;

            return me.Find(pathIter.Current).FindAtPathRecursive(pathIter);
        }

        public static bool HasParent(this UnityEngine.Transform me, UnityEngine.Transform parent, bool includeSelf = true)
        {
            // With includeSelf false, only strict ancestors count.
            if (includeSelf && me == parent)
                return true;

            var curParent = me.parent;
            while (curParent)
            {
                if (curParent == parent)
                    return true;

                curParent = curParent.parent;
            }

            return false;
        }

        /// <summary>
        /// Gets transform N parents up from the root. 
        /// Ex. the root itself is offset 0
        /// Root is it's immediate parent is 1. 
        /// Etc.
        /// </summary>
        public static UnityEngine.Transform GetOffsetParentFromRoot(this UnityEngine.Transform me, int offsetFromRoot)
        {
            int count = GetParentCount(me);
            offsetFromRoot = Mathf.Clamp(offsetFromRoot, 0, count);

            // E.g. with three ancestors and offset 1, it climbs two parents to reach the root's
            // child; offsets above the count are clamped, which returns this transform.
            var iterCount = count - offsetFromRoot;
            var item = me;

            while (iterCount > 0)
            {
                item = item.parent;
                iterCount--;
            }

            return item;
        }
    }
}
