/*
 * Tests whether a point lies in a triangle from the signs of three cross products, one for each
 * edge.
 */
using UnityEngine;

namespace MileRel.Pelbelia.UI
{
    public static class Vector2Extensions
    {
        public static bool PointInTriangle2D(this Vector2 p, Vector2 t0, Vector2 t1, Vector2 t2)
        {
            var d0 = Sign(p, t0, t1);
            var d1 = Sign(p, t1, t2);
            var d2 = Sign(p, t2, t0);

            bool has_neg = (d0 < 0) || (d1 < 0) || (d2 < 0);
            bool has_pos = (d0 > 0) || (d1 > 0) || (d2 > 0);

            // Inside when no two signs disagree; zero counts as on an edge, so edge points are
            // inside. For (0,0),(1,0),(0,1) and p=(0.25,0.25), the signs are 0.25, 0.5 and 0.25.
            return !(has_neg && has_pos);
        }

        // Helper function to determine the sign of the cross product
        private static float Sign(Vector2 p1, Vector2 p2, Vector2 p3)
        {
            return (p1.x - p3.x) * (p2.y - p3.y) - (p2.x - p3.x) * (p1.y - p3.y);
        }
    }
}
