// Stand-in for the Unity engine (UnityEngine.Renderer, MeshRenderer, SpriteRenderer, LineRenderer, Rendering.ShadowCastingMode): state only, nothing is drawn.
using System;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material m_Material;
        [NonSerialized] bool m_OwnsMaterial;   // a clone starts sharing again, as an instantiated renderer does

        public bool enabled { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        // No culling here: a renderer counts as seen while it is enabled on an active object.
        public bool isVisible { get { return enabled && gameObject != null && gameObject.activeInHierarchy; } }

        public Matrix4x4 localToWorldMatrix { get { return transform.localToWorldMatrix; } }
        public Matrix4x4 worldToLocalMatrix { get { return transform.worldToLocalMatrix; } }

        public Material sharedMaterial
        {
            get { return m_Material; }
            set { m_Material = value; m_OwnsMaterial = false; }
        }

        // The first read copies the shared material for this renderer alone, as Unity does.
        public Material material
        {
            get
            {
                if (!m_OwnsMaterial && m_Material != null)
                {
                    m_Material = new Material(m_Material) { name = m_Material.name + " (Instance)" };
                    m_OwnsMaterial = true;
                }
                return m_Material;
            }
            set { m_Material = value; m_OwnsMaterial = true; }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class LineRenderer : Renderer
    {
        Vector3[] m_Positions = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public int numCornerVertices { get; set; }

        public int numPositions
        {
            get { return m_Positions.Length; }
            set { Array.Resize(ref m_Positions, Math.Max(0, value)); }
        }

        // Fills as many positions as numPositions holds.
        public void SetPositions(Vector3[] positions)
        {
            Array.Copy(positions, m_Positions, Math.Min(positions.Length, m_Positions.Length));
        }

        public Vector3 GetPosition(int index) { return m_Positions[index]; }
    }
}
