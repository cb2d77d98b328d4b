using System.Collections.Generic;
using UnityEngine;

/// <summary>A triangle of a mesh: its three vertices and the offset of its first index.</summary>
public class TriangleDef
{
    public List<Vector3> vertices = new List<Vector3>();
    public int triangleID;
}
