/*
 * Test harness that triangulates a 3×3 square containing a 1×1 square at start. Both squares are
 * closed by four segments each, and no hole is added. Once the mesh exists, each triangle's edges
 * are drawn as red gizmos.
 */
using UnityEngine;
using System.Collections;
using TriangleNet.Geometry;
using TriangleNet.Data;
using System.Collections.Generic;

public class TriangleTest : MonoBehaviour 
{
	InputGeometry geometry;
	TriangleNet.Mesh m;
	// Use this for initialization
	void Start () 
	{
		//Setup Geometry
		geometry = new InputGeometry(8);
		// Points 0 to 3 are the outer corners and 4 to 7 the inner ones. The segments below refer
		// to these indices.
		geometry.AddPoint(0, 0);
		geometry.AddPoint(3, 0);
		geometry.AddPoint(3, 3);
		geometry.AddPoint(0, 3);

		geometry.AddPoint(1, 1);
		geometry.AddPoint(2, 1);
		geometry.AddPoint(2, 2);
		geometry.AddPoint(1, 2);

		geometry.AddSegment(0, 1);
		geometry.AddSegment(1, 2);
		geometry.AddSegment(2, 3);
		geometry.AddSegment(3, 0);

		geometry.AddSegment(4, 5);
		geometry.AddSegment(5, 6);
		geometry.AddSegment(6, 7);
		geometry.AddSegment(7, 4);

		m = new TriangleNet.Mesh();
		m.Triangulate(geometry);

	}
	
	// Update is called once per frame
	void Update () 
	{
		
	}

	public void OnDrawGizmos()
	{
		// Nothing is drawn in the editor before Start has built the mesh.
		if(m!=null)
		{
			Gizmos.color = Color.red;
			Dictionary<int, Vertex> allVertices = m.vertices;
			ICollection<Triangle> allTriangles = m.Triangles;
			foreach(Triangle triangle in allTriangles)
			{
				// P0, P1 and P2 are vertex ids, looked up in the mesh's vertex dictionary.
				Gizmos.DrawLine(VertexToVector3(allVertices[triangle.P0]),VertexToVector3(allVertices[triangle.P1]));
				Gizmos.DrawLine(VertexToVector3(allVertices[triangle.P1]),VertexToVector3(allVertices[triangle.P2]));
				Gizmos.DrawLine(VertexToVector3(allVertices[triangle.P2]),VertexToVector3(allVertices[triangle.P0]));
			}
			
	
		}
	
	}
	public static Vector3 VertexToVector3(Vertex v)
	{
		// Z is fixed at 0, so the mesh lies in the XY plane. The double coordinates are narrowed
		// to float.
		return new Vector3((float)v.X,(float)v.Y,0);
	}



}
