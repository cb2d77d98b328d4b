// Stand-in for the Unity engine (UnityEngine.Mesh, MeshFilter): plain geometry state; arrays copy on get and set as Unity's do.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        // Stored arrays are never changed in place, only replaced, so a shallow clone (Instantiate) stays independent.
        internal Vector3[] m_Vertices = new Vector3[0];
        Vector3[] m_Normals = new Vector3[0];
        Vector2[] m_Uv = new Vector2[0], m_Uv2 = new Vector2[0];
        Color[] m_Colors = new Color[0];
        internal int[][] m_SubMeshes = { new int[0] };

        public Vector3[] vertices
        {
            get { return (Vector3[])m_Vertices.Clone(); }
            set { SetVertices(value); }
        }

        public Vector3[] normals { get { return (Vector3[])m_Normals.Clone(); } set { m_Normals = Attribute(value, m_Normals, "normals"); } }
        public Vector2[] uv { get { return (Vector2[])m_Uv.Clone(); } set { m_Uv = Attribute(value, m_Uv, "uv"); } }
        public Vector2[] uv2 { get { return (Vector2[])m_Uv2.Clone(); } set { m_Uv2 = Attribute(value, m_Uv2, "uv2"); } }
        public Color[] colors { get { return (Color[])m_Colors.Clone(); } set { m_Colors = Attribute(value, m_Colors, "colors"); } }

        // All submeshes' indices, in order.
        public int[] triangles
        {
            get { return m_SubMeshes.SelectMany(s => s).ToArray(); }
            set
            {
                if (CheckIndices(value)) m_SubMeshes = new[] { (int[])value.Clone() };
            }
        }

        public void SetVertices(List<Vector3> inVertices) { SetVertices(inVertices.ToArray()); }

        public void SetTriangles(List<int> triangles, int submesh) { SetTriangles(triangles.ToArray(), submesh); }
        void SetTriangles(int[] triangles, int submesh)
        {
            if (submesh < 0) { Debug.LogError("Failed setting triangles. Submesh index is out of bounds."); return; }
            if (!CheckIndices(triangles)) return;
            int[][] subs = m_SubMeshes;
            // Unity refuses a submesh index at or past subMeshCount with the out-of-bounds error;
            // this stub instead grows the submesh list and fills the gap with empty index arrays,
            // so submesh 3 on a one-submesh mesh leaves four submeshes with the middle two empty.
            if (submesh >= subs.Length)
            {
                subs = subs.Concat(Enumerable.Repeat(new int[0], submesh + 1 - subs.Length)).ToArray();
            }
            else subs = (int[][])subs.Clone();
            subs[submesh] = (int[])triangles.Clone();
            m_SubMeshes = subs;
        }

        void SetVertices(Vector3[] value)
        {
            value = value ?? new Vector3[0];
            if (m_SubMeshes.Any(s => s.Any(i => i >= value.Length)))
            {
                Debug.LogError("Mesh.vertices is too small. The supplied vertex array has less vertices than are referenced by the triangles array.");
                return;
            }
            m_Vertices = (Vector3[])value.Clone();
            // Other vertex attributes follow the new vertex count.
            m_Normals = Resized(m_Normals);
            m_Uv = Resized(m_Uv);
            m_Uv2 = Resized(m_Uv2);
            m_Colors = Resized(m_Colors);
        }

        T[] Resized<T>(T[] a)
        {
            if (a.Length == 0 || a.Length == m_Vertices.Length) return a;
            var r = (T[])a.Clone();
            Array.Resize(ref r, m_Vertices.Length);
            return r;
        }

        // Unity accepts an attribute array that is empty (removes it) or matches the vertex count.
        T[] Attribute<T>(T[] value, T[] old, string what)
        {
            value = value ?? new T[0];
            if (value.Length != 0 && value.Length != m_Vertices.Length)
            {
                Debug.LogError("Mesh." + what + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                return old;
            }
            return (T[])value.Clone();
        }

        bool CheckIndices(int[] indices)
        {
            // Unity logs a separate error when the index count is not a multiple of 3; this stub
            // reports that case with the same out-of-bounds message.
            if (indices == null || indices.Length % 3 != 0 || indices.Any(i => i < 0 || i >= m_Vertices.Length))
            {
                Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                return false;
            }
            return true;
        }
    }

    public sealed class MeshFilter : Component
    {
        Mesh m_Mesh;
        [NonSerialized] bool m_OwnsMesh;

        public Mesh sharedMesh
        {
            get { return m_Mesh; }
            set { m_Mesh = value; m_OwnsMesh = false; }
        }

        // The first read copies the shared mesh for this filter alone, as Unity does.
        public Mesh mesh
        {
            get
            {
                if (!m_OwnsMesh)
                {
                    Mesh copy = m_Mesh != null ? Instantiate(m_Mesh) : new Mesh();
                    copy.name = (m_Mesh != null ? m_Mesh.name : string.Empty) + " Instance";
                    m_Mesh = copy;
                    m_OwnsMesh = true;
                }
                return m_Mesh;
            }
            set { m_Mesh = value; m_OwnsMesh = true; }
        }
    }
}
