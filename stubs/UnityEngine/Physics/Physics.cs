// Stand-in for the Unity engine (UnityEngine.Physics): gravity, raycasts and linecasts against Box, Sphere and Mesh colliders, the fixed-step body update, trigger and collision messages.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        // The nearest hit of any enabled collider on a layer in layerMask (triggers too, as Unity's default).
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers)
        {
            hitInfo = default(RaycastHit);
            bool found = false;
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.Intersect(ray, out float distance, out Vector3 normal) && distance <= maxDistance && (!found || distance < hitInfo.distance))
                {
                    hitInfo = new RaycastHit { point = ray.GetPoint(distance), normal = normal, distance = distance, collider = c };
                    found = true;
                }
            }
            return found;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers)
        {
            return Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask);
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers)
        {
            Vector3 d = end - start;
            return Raycast(new Ray(start, d), out RaycastHit hit, d.magnitude, layerMask);
        }

        // ---- fixed step ----
        static readonly HashSet<(Collider, Collider)> s_Touching = new HashSet<(Collider, Collider)>();

        // Idempotent: each new Rigidbody makes sure the step runs.
        internal static void Hook()
        {
            EngineLoop.OnPhysicsStep -= Step;
            EngineLoop.OnPhysicsStep += Step;
        }

        static void Step()
        {
            foreach (Rigidbody rb in Object.FindObjectsOfType<Rigidbody>()) rb.Step(Time.fixedDeltaTime);
            UpdateContacts();
        }

        // A pair touches when a Rigidbody moves at least one and their bounds overlap: with a trigger
        // among them it raises OnTrigger*, otherwise OnCollision*.
        static void UpdateContacts()
        {
            Collider[] cols = Object.FindObjectsOfType<Collider>().Where(c => c.enabled).OrderBy(c => c.GetInstanceID()).ToArray();
            Rigidbody[] bodies = cols.Select(c => c.attachedRigidbody).ToArray();
            var now = new HashSet<(Collider, Collider)>();
            for (int i = 0; i < cols.Length; i++)
            {
                for (int j = i + 1; j < cols.Length; j++)
                {
                    if ((bodies[i] == null && bodies[j] == null) || bodies[i] == bodies[j]) continue;
                    if (cols[i].bounds.Intersects(cols[j].bounds)) now.Add((cols[i], cols[j]));
                }
            }
            // Pairs whose collider was destroyed or disabled are dropped without a message.
            foreach (var pair in s_Touching.ToArray())
            {
                if (now.Contains(pair)) continue;
                s_Touching.Remove(pair);
                if (pair.Item1 != null && pair.Item2 != null && cols.Contains(pair.Item1) && cols.Contains(pair.Item2)) Send("Exit", pair);
            }
            foreach (var pair in now)
            {
                Send(s_Touching.Add(pair) ? "Enter" : "Stay", pair);
            }
        }

        static void Send(string stage, (Collider a, Collider b) pair)
        {
            Notify(pair.a, pair.b, stage);
            Notify(pair.b, pair.a, stage);
        }

        // To the collider's object, and to its Rigidbody's object when that is another one.
        static void Notify(Collider self, Collider other, string stage)
        {
            if (self == null || other == null) return;
            bool trigger = self.isTrigger || other.isTrigger;
            string message = (trigger ? "OnTrigger" : "OnCollision") + stage;
            object arg = trigger ? (object)other : Meet(self, other);
            self.gameObject.SendMessage(message, arg, SendMessageOptions.DontRequireReceiver);
            Rigidbody rb = self.attachedRigidbody;
            if (rb != null && rb.gameObject != self.gameObject) rb.gameObject.SendMessage(message, arg, SendMessageOptions.DontRequireReceiver);
        }

        // What self meets of other: one contact at the middle of their bounds' overlap, its normal along
        // the axis of least overlap, pointing from other to self (none once they have parted); and
        // other's velocity relative to self's.
        static Collision Meet(Collider self, Collider other)
        {
            Rigidbody mine = self.attachedRigidbody, theirs = other.attachedRigidbody;
            var col = new Collision { m_Collider = other };
            col.relativeVelocity = (theirs != null ? theirs.velocity : Vector3.zero) - (mine != null ? mine.velocity : Vector3.zero);
            Bounds a = self.bounds, b = other.bounds;
            if (!a.Intersects(b)) return col;
            Vector3 lo = Vector3.Max(a.min, b.min), hi = Vector3.Min(a.max, b.max), normal = Vector3.zero;
            int axis = 0;
            for (int i = 1; i < 3; i++) if (hi[i] - lo[i] < hi[axis] - lo[axis]) axis = i;
            normal[axis] = a.center[axis] >= b.center[axis] ? 1f : -1f;
            col.contacts = new[] { new ContactPoint { point = (lo + hi) * 0.5f, normal = normal, otherCollider = other } };
            return col;
        }
    }
}
