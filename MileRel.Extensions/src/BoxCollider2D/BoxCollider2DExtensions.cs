/*
 * Fits a 2D box collider to sprite renderer bounds: either the union of the renderers on the
 * object and its descendants, converted into the collider's local space, or the object's own
 * renderer alone.
 */
using UnityEngine;

namespace MileRel.Extensions.BoxCollider2D
{
    public static class BoxCollider2DExtensions
    {
        public static void ResizeToRenderer(this UnityEngine.BoxCollider2D me, bool includeChildren = true)
        {
            if (includeChildren)
            {
                var childRenderers = me.GetComponentsInChildren<UnityEngine.SpriteRenderer>();
                // With no renderers at all, the collider keeps its current size and offset.
                if (childRenderers.Length == 0)
                    return;

                // The first renderer's bounds start the result, so the origin is not included
                // unless a renderer covers it.
                var boundsResults = new Bounds();
                foreach (var childRenderer in childRenderers)
                {
                    var bounds = childRenderer.bounds;
                    var extents = bounds.extents;

                    // World extents are divided by the lossy scale to get local units; e.g. a
                    // renderer 4 units wide under scale 2 gives extents 1 and size 2. A zero-scale
                    // axis collapses that extent to 0.
                    if (me.transform.lossyScale.x != 0)
                        extents.x /= me.transform.lossyScale.x;
                    else
                        extents.x = 0;

                    if (me.transform.lossyScale.y != 0)
                        extents.y /= me.transform.lossyScale.y;
                    else
                        extents.y = 0;

                    if (me.transform.lossyScale.z != 0)
                        extents.z /= me.transform.lossyScale.z;
                    else
                        extents.z = 0;

                    bounds.extents = extents;

                    // The renderer's center in the collider's own space, however deep it sits.
                    bounds.center = me.transform.InverseTransformPoint(bounds.center);

                    if (childRenderer == childRenderers[0])
                        boundsResults = bounds;
                    else
                        boundsResults.Encapsulate(bounds);
                }

                me.size = boundsResults.size;
                me.offset = boundsResults.center;
            }
            else
            {
                var spriteRenderer = me.GetComponent<UnityEngine.SpriteRenderer>();
                // Only size is set here, taken from world-space bounds without any scale division,
                // and offset is left unchanged.
                if (spriteRenderer)
                    me.size = spriteRenderer.bounds.size;
            }
        }
    }
}
