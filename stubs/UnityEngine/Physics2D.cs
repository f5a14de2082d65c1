// Stand-in for UnityEngine.Physics2D queries written for this build: rays are cast against the bounds of the
// active, enabled 2D colliders in the loaded scenes; the nearest one hit is returned. Each frame's physics
// step sends the trigger messages of colliders whose bounds overlap in x and y.
using System.Collections.Generic;
namespace UnityEngine
{
    public struct RaycastHit2D
    {
        internal RaycastHit2D(Collider2D collider, Vector2 point, float distance)
        {
            this.collider = collider;
            this.point = point;
            this.distance = distance;
        }

        public Collider2D collider { get; }
        public Vector2 point { get; }
        public float distance { get; }
        public Transform transform => collider != null ? collider.transform : null;
        public static implicit operator bool(RaycastHit2D hit) => hit.collider != null;
    }

    public static class Physics2D
    {
        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance = Mathf.Infinity)
        {
            var dir = direction.normalized;
            var hit = new RaycastHit2D();
            foreach (var c in Object.FindObjectsOfType<Collider2D>())
                if (Entry(origin, dir, c.bounds, out float t) && t <= distance && (!hit || t < hit.distance))
                    hit = new RaycastHit2D(c, origin + dir * t, t);
            return hit;
        }

        static HashSet<(Collider2D, Collider2D)> s_Contacts = new HashSet<(Collider2D, Collider2D)>();

        // As the step does for a pair with a trigger and a Rigidbody2D: OnTriggerEnter2D on the first step they
        // overlap, OnTriggerStay2D while they do, OnTriggerExit2D once they no longer do or one is gone.
        internal static void Simulate()
        {
            var all = Object.FindObjectsOfType<Collider2D>();
            var now = new HashSet<(Collider2D, Collider2D)>();
            for (int i = 0; i < all.Length; i++)
                for (int j = i + 1; j < all.Length; j++)
                {
                    Collider2D a = all[i], b = all[j];
                    Bounds ab = a.bounds, bb = b.bounds;
                    if ((a.isTrigger || b.isTrigger) && (a.attachedRigidbody || b.attachedRigidbody) && a.attachedRigidbody != b.attachedRigidbody
                        && Mathf.Abs(ab.center.x - bb.center.x) <= ab.extents.x + bb.extents.x && Mathf.Abs(ab.center.y - bb.center.y) <= ab.extents.y + bb.extents.y)
                        now.Add(a.GetInstanceID() < b.GetInstanceID() ? (a, b) : (b, a));
                }
            var was = s_Contacts;
            s_Contacts = now;
            foreach (var pair in now) Send(pair, was.Contains(pair) ? "OnTriggerStay2D" : "OnTriggerEnter2D");
            foreach (var pair in was) if (!now.Contains(pair)) Send(pair, "OnTriggerExit2D");
        }

        static void Send((Collider2D a, Collider2D b) pair, string message)
        {
            if (pair.a) pair.a.gameObject.SendMessage(message, pair.b, SendMessageOptions.DontRequireReceiver);
            if (pair.b) pair.b.gameObject.SendMessage(message, pair.a, SendMessageOptions.DontRequireReceiver);
        }

        // Slab test: the distance at which the ray enters the box, 0 if it starts inside.
        static bool Entry(Vector2 o, Vector2 d, Bounds b, out float t)
        {
            float near = 0f, far = float.PositiveInfinity;
            t = 0f;
            for (int axis = 0; axis < 2; axis++)
            {
                float oi = axis == 0 ? o.x : o.y, di = axis == 0 ? d.x : d.y;
                float min = axis == 0 ? b.min.x : b.min.y, max = axis == 0 ? b.max.x : b.max.y;
                if (Mathf.Abs(di) < 1e-8f)
                {
                    if (oi < min || oi > max) return false;
                    continue;
                }
                float t1 = (min - oi) / di, t2 = (max - oi) / di;
                near = Mathf.Max(near, Mathf.Min(t1, t2));
                far = Mathf.Min(far, Mathf.Max(t1, t2));
                if (near > far) return false;
            }
            t = near;
            return true;
        }
    }
}
