// Stand-in for the Unity engine (UnityEngine.Collider, BoxCollider, SphereCollider, MeshCollider, RaycastHit, Collision, ContactPoint): shapes for raycasts, triggers and collisions, no contact solving.
namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(); } }

        // World-space axis-aligned box around the shape.
        public virtual Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }

        // Distance along the (unit) ray to the first surface facing it; false if the ray starts inside or misses.
        internal virtual bool Intersect(Ray ray, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = Vector3.zero;
            return false;
        }

        internal Bounds TransformBounds(Vector3 localCenter, Vector3 localExtents)
        {
            Matrix4x4 m = transform.localToWorldMatrix;
            var b = new Bounds(m.MultiplyPoint3x4(localCenter), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1);
                b.Encapsulate(m.MultiplyPoint3x4(localCenter + Vector3.Scale(corner, localExtents)));
            }
            return b;
        }

        // A local-space normal carried to world space (inverse transpose, so scaled shapes keep true normals).
        internal Vector3 WorldNormal(Vector3 localNormal)
        {
            return transform.worldToLocalMatrix.transpose.MultiplyVector(localNormal).normalized;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds { get { return TransformBounds(center, size * 0.5f); } }

        internal override bool Intersect(Ray ray, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = Vector3.zero;
            Matrix4x4 w2l = transform.worldToLocalMatrix;
            // In local space the box is axis-aligned; the local direction is not renormalized, so t stays a world distance.
            Vector3 o = w2l.MultiplyPoint3x4(ray.origin) - center, d = w2l.MultiplyVector(ray.direction), h = size * 0.5f;
            float tNear = float.NegativeInfinity, tFar = float.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < -h[i] || o[i] > h[i]) return false;
                    continue;
                }
                float t1 = (-h[i] - o[i]) / d[i], t2 = (h[i] - o[i]) / d[i];
                if (t1 > t2) { float s = t1; t1 = t2; t2 = s; }
                if (t1 > tNear) { tNear = t1; axis = i; }
                if (t2 < tFar) tFar = t2;
            }
            if (tNear > tFar || tNear < 0f || axis < 0) return false;
            var n = Vector3.zero;
            n[axis] = d[axis] > 0 ? -1f : 1f;
            distance = tNear;
            normal = WorldNormal(n);
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        Vector3 WorldCenter { get { return transform.TransformPoint(center); } }
        float WorldRadius
        {
            get { Vector3 s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); }
        }

        public override Bounds bounds { get { float r = WorldRadius; return new Bounds(WorldCenter, new Vector3(r, r, r) * 2f); } }

        internal override bool Intersect(Ray ray, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = Vector3.zero;
            Vector3 oc = ray.origin - WorldCenter;
            float r = WorldRadius, b = Vector3.Dot(oc, ray.direction), c = oc.sqrMagnitude - r * r;
            if (c < 0f) return false;
            float disc = b * b - c;
            if (disc < 0f) return false;
            float t = -b - Mathf.Sqrt(disc);
            if (t < 0f) return false;
            distance = t;
            normal = (ray.GetPoint(t) - WorldCenter).normalized;
            return true;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        public override Bounds bounds
        {
            get
            {
                if (sharedMesh == null || sharedMesh.m_Vertices.Length == 0) return base.bounds;
                Matrix4x4 m = transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(sharedMesh.m_Vertices[0]), Vector3.zero);
                foreach (Vector3 v in sharedMesh.m_Vertices) b.Encapsulate(m.MultiplyPoint3x4(v));
                return b;
            }
        }

        // Ray against each triangle in local space; only front faces (clockwise seen from the ray) are hit, as in Unity.
        internal override bool Intersect(Ray ray, out float distance, out Vector3 normal)
        {
            distance = float.PositiveInfinity; normal = Vector3.zero;
            if (sharedMesh == null) return false;
            bool hit = false;
            Matrix4x4 w2l = transform.worldToLocalMatrix;
            Vector3 o = w2l.MultiplyPoint3x4(ray.origin), d = w2l.MultiplyVector(ray.direction);
            Vector3[] v = sharedMesh.m_Vertices;
            Vector3 bestNormal = Vector3.zero;
            foreach (int[] tris in sharedMesh.m_SubMeshes)
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 a = v[tris[i]], e1 = v[tris[i + 1]] - a, e2 = v[tris[i + 2]] - a;
                Vector3 n = Vector3.Cross(e1, e2);
                float facing = Vector3.Dot(d, n);
                if (facing >= 0f) continue;
                Vector3 p = Vector3.Cross(d, e2);
                float det = Vector3.Dot(e1, p);
                if (Mathf.Abs(det) < 1e-12f) continue;
                Vector3 s = o - a;
                float u = Vector3.Dot(s, p) / det;
                if (u < 0f || u > 1f) continue;
                Vector3 q = Vector3.Cross(s, e1);
                float w = Vector3.Dot(d, q) / det;
                if (w < 0f || u + w > 1f) continue;
                float t = Vector3.Dot(e2, q) / det;
                if (t >= 0f && t < distance) { distance = t; bestNormal = n; hit = true; }
            }
            if (!hit) return false;
            normal = WorldNormal(bestNormal);
            return true;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        /// <summary>
        /// Always the hit collider's own Transform here; Unity gives the Transform of the
        /// collider's attached Rigidbody when it has one, and the collider's otherwise.
        /// </summary>
        public Transform transform { get { return collider != null ? collider.transform : null; } }
    }

    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public Collider otherCollider { get; internal set; }
    }

    // Built by the physics step for OnCollisionEnter / Stay / Exit.
    public class Collision
    {
        internal Collider m_Collider;
        public Vector3 relativeVelocity { get; internal set; }
        public ContactPoint[] contacts { get; internal set; } = new ContactPoint[0];
        /// <summary>
        /// The other collider's own GameObject here; Unity gives the GameObject of the other
        /// collider's Rigidbody when there is one.
        /// </summary>
        public GameObject gameObject { get { return m_Collider != null ? m_Collider.gameObject : null; } }
    }
}
