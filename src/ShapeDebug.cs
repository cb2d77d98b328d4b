using System.Collections.Generic;
using UnityEngine;

/// <summary>An outline drawn as gizmos while baking shadow volumes.</summary>
public class ShapeDebug
{
    public Color shapeColor;
    public List<MeshEdge> edges = new List<MeshEdge>();
}
