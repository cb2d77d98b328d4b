using UnityEngine;

/// <summary>
/// An edge between two points of a mesh.
/// </summary>
public class MeshEdge
{
    /// <summary>
    /// Squared distance under which two vertices count as the same point.
    /// </summary>
    public static float accuracy = 0.0001f;

    public Vector3 A;

    public Vector3 B;

    public MeshEdge(Vector3 a, Vector3 b)
    {
        A = a;
        B = b;
    }
}
