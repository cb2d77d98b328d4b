/*
 * Draws one continuous line through every vertex of the meshes found under targetObject. GetMesh
 * merges the meshes of all MeshRenderers there into one world-space mesh, and CreateLine feeds its
 * vertices, in order, to a LineRenderer on a new object parented to this one. The line follows
 * vertex order, so the triangle list built by GetMesh is not used for drawing.
 */
using UnityEngine;
using System.Collections.Generic;

public class WireFrameGenerator : MonoBehaviour
{
    public GameObject targetObject = null;

    // Use this for initialization
    void Start()
    {
        var mesh = this.GetMesh(targetObject);
        this.CreateLine(mesh);
    }

    void CreateLine(Mesh m)
    {
        var lineObject = new GameObject();
        lineObject.transform.parent = this.transform;

        var render = lineObject.AddComponent<LineRenderer>();
        render.numCornerVertices = 1;

        render.useWorldSpace = false;
        // set vertex coordinate convert local space 
        var vertices = m.vertices;
        // Because useWorldSpace is false, positions are read in the line object's local space, so
        // the world-space vertices are mapped back through its worldToLocalMatrix.
        var localMatrix = lineObject.transform.worldToLocalMatrix;
        for (int i = 0; i < vertices.Length; i++)
        {
            vertices[i] = localMatrix.MultiplyPoint(vertices[i]);
        }

        render.numPositions = vertices.Length;
        render.SetPositions(vertices);
    }

    // Update is called once per frame
    void Update()
    {
    }

    public Mesh GetMesh(GameObject root)
    {
        var renderers = root.GetComponentsInChildren<MeshRenderer>();
        var combinedVertices = new List<Vector3>();
        var combinedIndices = new List<int>();

        int indexOffset = 0;
        for (int i = 0; i < renderers.GetLength(0); ++i)
        {
            var meshFilter = renderers[i].GetComponent<MeshFilter>();
            var vertices = meshFilter.sharedMesh.vertices;
            var indices = meshFilter.sharedMesh.triangles;

            var localMatrix = renderers[i].localToWorldMatrix;
            for (var j = 0; j < vertices.GetLength(0); ++j)
            {
                combinedVertices.Add(localMatrix.MultiplyPoint(vertices[j]));
            }

            for (var j = 0; j < indices.GetLength(0); ++j)
            {
                // Each mesh's triangle indices shift by the number of vertices already added; for
                // example, after a 24-vertex mesh, the next mesh's index 0 becomes 24.
                combinedIndices.Add(indices[j] + indexOffset);
            }

            indexOffset += vertices.GetLength(0);
        }

        var combinedMesh = new Mesh();
        combinedMesh.SetVertices(combinedVertices);
        combinedMesh.SetTriangles(combinedIndices, 0);
        return combinedMesh;
    }
}
