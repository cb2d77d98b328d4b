/*
 * Builds a mesh that covers the region a directional light's shadow from this object would fall on
 * a target mesh. FindSilhouetteEdges gathers the shadow-casting triangles under this object that
 * face the light, projects them into a plane frame aligned with the light, and scales them to
 * integer coordinates. CreateOutline merges them with Clipper, drops small pieces, and bounds the
 * result. It then runs GetTargetTriangles, ClipTriangleShapes and RaycastToWorld in that order,
 * because each step reads state the previous one left in the shared fields. ClipTriangleShapes
 * clips, triangulates and projects the pieces back onto the target surface, and CreateShadowMesh
 * turns the projected points into a child mesh.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.Rendering;
using System.Linq;

using ClipperLib;
using TriangleNet.Geometry;

public class ShadowVolumeGenerator : MonoBehaviour
{
    public Transform lightSource;
    public Material volumeMaterial;
    public LayerMask hitMask;
    public Transform targetMesh;

    private Mesh casterMesh;

    /// <summary>
    /// Scale between light-plane units and Clipper's integer coordinates. A coordinate of 1.23456
    /// becomes 12345 after truncation, so detail finer than 0.0001 units is lost.
    /// </summary>
    private float mult = 10000;

    private float timer = 0;

    /// <summary>
    /// Filled by Extrude with silhouette edges dropped onto the light plane.
    /// </summary>
    private List<MeshEdge> shadowEdges = new List<MeshEdge>();

    private List<Vector3> vertices = new List<Vector3>();
    private List<int> indices = new List<int>();

    public bool magicSetting1 = false;
    public bool magicSetting2 = false;
    public bool fixHoles = false;

    /// <summary>
    /// Distance in world units that projected shadow points are pulled back toward the light from
    /// the target surface.
    /// </summary>
    public float offset;
    /// <summary>
    /// Compared with Clipper.Area, which is in squared scaled units. At mult 10000, a shape of 0.01
    /// by 0.01 world units has an area of 10000.
    /// </summary>
    public float minimumShapeVolume;

    public bool useComputeHull = false;

    //debug
    private List<List<IntPoint>> outline = new List<List<IntPoint>>();
    private List<Vector3> pointsOnPlane = new List<Vector3>();
    private List<Vector3> raycastedPoints = new List<Vector3>();
    private List<List<MeshEdge>> shapes = new List<List<MeshEdge>>();
    private List<MeshEdge> debugLines = new List<MeshEdge>();
    private List<ShapeDebug> shapeDebug = new List<ShapeDebug>();

    /// <summary>
    /// Candidate triangles of the target mesh. GetTargetTriangles overwrites their vertices in
    /// place with scaled light-space positions.
    /// </summary>
    private List<TriangleDef> targetTriangles = new List<TriangleDef>();

    public PolyFillType unionProblemPass = PolyFillType.pftEvenOdd;
    public PolyFillType unionCombinePass = PolyFillType.pftEvenOdd;

    void Start()
    {
    }

    /// <summary>
    /// Merges every MeshRenderer under root whose shadow mode matches into one mesh in world space.
    /// Each renderer's triangle indices are shifted by the number of vertices already added: if the
    /// first renderer has 24 vertices, the second one's index 0 becomes 24. The caller owns the
    /// returned Mesh and must destroy it.
    /// </summary>
    public Mesh GetMesh(GameObject root, ShadowCastingMode shadowMode)
    {
        MeshRenderer[] meshRenderers = root.GetComponentsInChildren<MeshRenderer>();

        List<Vector3> vertices = new List<Vector3>();
        List<int> indices = new List<int>();

        int startIndex = 0;

        for (int i = 0; i < meshRenderers.GetLength(0); i++)
        {
            if (meshRenderers[i].shadowCastingMode == shadowMode)
            {
                Vector3[] localVertices = meshRenderers[i].GetComponent<MeshFilter>().sharedMesh.vertices;
                int[] localIndices = meshRenderers[i].GetComponent<MeshFilter>().sharedMesh.triangles;

                Matrix4x4 localToWorld = meshRenderers[i].localToWorldMatrix;

                for (int j = 0; j < localVertices.GetLength(0); j++)
                {
                    vertices.Add(localToWorld.MultiplyPoint(localVertices[j]));
                }

                for (int j = 0; j < localIndices.GetLength(0); j++)
                {
                    indices.Add(localIndices[j] + startIndex);
                }

                startIndex += localVertices.GetLength(0);
            }
        }

        Mesh combined = new Mesh();

        combined.SetVertices(vertices);
        combined.SetTriangles(indices, 0);

        return combined;
    }

    /// <summary>
    /// Returns each triangle of this object's shadow-casting meshes whose normal points against the
    /// light's forward direction, as a closed path of four points with the first point repeated.
    /// Mathf.Sign returns 1 for a zero dot product, so triangles edge-on to the light are skipped
    /// as well.
    /// </summary>
    public List<List<Vector3>> FindFrontFacingTriangles()
    {
        Mesh mesh = GetMesh(gameObject, ShadowCastingMode.On);
        List<List<Vector3>> triangles = new List<List<Vector3>>();

        Vector3[] vertices = mesh.vertices;
        int[] indices = mesh.triangles;
        // Only the copied vertex and index arrays are needed past this point, so the temporary
        // mesh is released here.
        Destroy(mesh);

        Vector3 lightDirection = lightSource.forward;

        for (int i = 0; i < indices.Length; i += 3)
        {
            int index = i;

            Vector3 v1 = vertices[indices[index + 1]] - vertices[indices[index + 0]];
            Vector3 v2 = vertices[indices[index + 2]] - vertices[indices[index + 0]];

            Vector3 normal = Vector3.Cross(v1, v2).normalized;

            if (Mathf.Sign(Vector3.Dot(lightDirection, normal)) < 0f)
            {
                List<Vector3> triangle = new List<Vector3>();
                triangles.Add(triangle);

                triangle.Add(vertices[indices[index]]);
                triangle.Add(vertices[indices[index + 1]]);
                triangle.Add(vertices[indices[index + 2]]);
                triangle.Add(vertices[indices[index]]);
            }
        }

        return triangles;
    }

    /// <summary>
    /// Entry point of the shadow pipeline. It clears the debug output, falls back to any Light in
    /// the scene when lightSource is unset, and passes the projected front-facing triangles to
    /// CreateOutline.
    /// </summary>
    public void FindSilhouetteEdges()
    {
        debugLines.Clear();
        shapeDebug.Clear();

        Debug.Log("find silhouette");

        if (lightSource == null)
        {
            lightSource = FindObjectOfType<Light>().transform;
        }

        List<List<Vector3>> triangleShapes = FindFrontFacingTriangles();
        List<List<IntPoint>> intSpaceShapes = new List<List<IntPoint>>();

        Matrix4x4 worldToLightspace = new Matrix4x4();
        // Places a frame at this object's position whose z axis points back toward the light. Its
        // inverse maps world points into that frame, so x and y are positions on the light plane
        // and z is dropped.
        worldToLightspace.SetTRS(transform.position, Quaternion.LookRotation(-lightSource.forward), Vector3.one);

        //transform from world to perspective space of the light
        for (int i = 0; i < triangleShapes.Count; i++)
        {
            //transfrorm vertices
            List<IntPoint> intShape = new List<IntPoint>();

            Vector3 v = Vector3.zero;

            for (int j = 0; j < triangleShapes[i].Count; j++)
            {
                v = worldToLightspace.inverse.MultiplyPoint(triangleShapes[i][j]);
                // Coordinates are scaled by mult and truncated to integers, because Clipper works
                // only on integer points.
                intShape.Add(new IntPoint(((int)(v.x * mult)), ((int)(v.y * mult))));
            }

            intSpaceShapes.Add(intShape);
        }

        

        //clipper
        CreateOutline(intSpaceShapes);
    }

    /// <summary>
    /// Shifts each edge endpoint 10 units back against the light direction, then casts along the
    /// light onto the plane through this object's position that faces the light. An edge is kept
    /// only if both of its endpoints hit the plane.
    /// </summary>
    public void Extrude(List<MeshEdge> silhouetteEdges)
    {
        shadowEdges.Clear();

        //trace from edges to the light plane
        for (int i = 0; i < silhouetteEdges.Count; i++)
        {
            Plane lightPlane = new Plane(-lightSource.forward, transform.position);
            float p1HitDistance = 0;
            float p2HitDistance = 0;

            Vector3 point1 = silhouetteEdges[i].A - lightSource.forward * 10;
            Vector3 point2 = silhouetteEdges[i].B - lightSource.forward * 10;

            if (lightPlane.Raycast(new Ray(point1, lightSource.forward), out p1HitDistance) &&
                lightPlane.Raycast(new Ray(point2, lightSource.forward), out p2HitDistance))
            {
                shadowEdges.Add(new MeshEdge(point1 + lightSource.forward * p1HitDistance, point2 + lightSource.forward * p2HitDistance));
            }
        }
    }

    /// <summary>
    /// Expects at least one shape, because sourceShapes[0] seeds the union. Each following shape is
    /// unioned into the running outline one at a time with even-odd filling. The final outline
    /// feeds the target-triangle search, clipping and raycasting at the end of the method.
    /// </summary>
    public void CreateOutline(List<List<IntPoint>> sourceShapes)
    {
        //merge shapes
        outline.Clear();

        outline.Add(sourceShapes[0]);

        for (int i = 1; i < sourceShapes.Count; i++)
        {
            List<List<IntPoint>> next = new List<List<IntPoint>>();
            next.Add(sourceShapes[i]);

            List<List<IntPoint>> unionSolution = new List<List<IntPoint>>();

            Clipper c = new Clipper();

            //clipper: make solution
            c.AddPaths(outline, PolyType.ptSubject, true);
            c.AddPaths(next, PolyType.ptClip, true);

            c.Execute(ClipType.ctUnion, unionSolution, PolyFillType.pftEvenOdd, PolyFillType.pftEvenOdd);

            outline = unionSolution;
        }

        // A distance of 10 scaled units, which is 0.001 world units, merges nearly coincident
        // vertices produced by the repeated unions.
        outline = Clipper.CleanPolygons(outline, 10);

        //filter small shapes
        List<List<IntPoint>> outline2 = new List<List<IntPoint>>();
        
        for (int i = 0; i < outline.Count; i++)
        {
            double area = Clipper.Area(outline[i]);

            // The absolute value is used because Clipper's area is negative for paths with the
            // opposite orientation, such as holes.
            if (Mathf.Abs((float)area) > minimumShapeVolume)
            {
                outline2.Add(outline[i]);
            }
        }

        outline = outline2;

        //debug to mesh edges
        for (int i = 0; i < outline.Count; i++)
        {
            // Adds the edges between consecutive points, and the block below closes each path from
            // its last point back to its first. These lines stay in light-plane coordinates and
            // are not converted to world space.
            for (int j = 0; j < outline[i].Count - 1; j++)
            {
                Vector3 vertex1 = new Vector3(((float)outline[i][j].X / mult), ((float)outline[i][j].Y / mult));
                Vector3 vertex2 = new Vector3(((float)outline[i][j + 1].X / mult), ((float)outline[i][j + 1].Y / mult));

                debugLines.Add(new MeshEdge(vertex1, vertex2));
            }

            if (outline[i].Count > 0)
            {
                Vector3 vertex1 = new Vector3(((float)outline[i][0].X / mult), ((float)outline[i][0].Y / mult));
                Vector3 vertex2 = new Vector3(((float)outline[i][outline[i].Count - 1].X / mult), ((float)outline[i][outline[i].Count - 1].Y / mult));

                debugLines.Add(new MeshEdge(vertex1, vertex2));
            }
        }

        BoundingBox2D bb = new BoundingBox2D();
        // The box is initialized from the first outline point and then grown by every point, so it
        // spans all remaining shapes in scaled light-space units.
        bool first = false;

        for (int i = 0; i < outline.Count; i++)
        {
            for (int j = 0; j < outline[i].Count; j++)
            {
                if (!first)
                {
                    first = true;
                    bb.Init(outline[i][j]);
                }

                bb.Encapsulate(outline[i][j]);
            }
        }

        GetTargetTriangles(bb);

        ClipTriangleShapes();
        RaycastToWorld();
    }

    //after target triangles have been found, clips each triangle against the outline
    public void ClipTriangleShapes()
    {
        // Turns each target triangle into a one-path Clipper polygon. Its vertices are already
        // scaled light-space values from GetTargetTriangles, so they are not multiplied again
        // here.
        List<List<List<IntPoint>>> triangleDefs = new List<List<List<IntPoint>>>();

        Debug.Log("ClipTriangleShapes: target triangles count: " + targetTriangles.Count);

        for (int i = 0; i < targetTriangles.Count; i++)
        {
            List<List<IntPoint>> triangle = new List<List<IntPoint>>();
            triangle.Add(new List<IntPoint>());
            triangleDefs.Add(triangle);

            for (int j = 0; j < targetTriangles[i].vertices.Count; j++)
            {
                Vector3 vertex = targetTriangles[i].vertices[j];
                triangle[0].Add(new IntPoint(vertex.x, vertex.y));
            }
        }

        Debug.Log("Outline: count" + outline.Count);
        for (int i = 0; i < outline.Count; i++)
        {
            Debug.Log("outline shape: point count: " + outline[i].Count);
        }

        List<List<List<IntPoint>>> finalSolution = new List<List<List<IntPoint>>>();
        // Kept parallel to finalSolution, so the same index gives both a clipped piece and the
        // target triangle it came from.
        List<TriangleDef> finalSolutionTriDefs = new List<TriangleDef>();

        for (int i = 0; i < triangleDefs.Count; i++)
        {
            List<List<IntPoint>> triangleSolution = new List<List<IntPoint>>();

            Clipper c = new Clipper();

            //clipper: make solution
            c.AddPaths(outline, PolyType.ptSubject, true);
            c.AddPaths(triangleDefs[i], PolyType.ptClip, true);

            // Intersects the whole outline with one target triangle. Only results whose first path
            // has points are kept.
            if (c.Execute(ClipType.ctIntersection, triangleSolution, PolyFillType.pftEvenOdd, PolyFillType.pftEvenOdd))
            {
                if (triangleSolution.Count > 0)
                {
                    if (triangleSolution[0].Count > 0)
                    {
                        finalSolution.Add(triangleSolution);
                        finalSolutionTriDefs.Add(targetTriangles[i]);
                    }
                    else
                    {
                        Debug.LogWarning("warning: clipper solution has no points");
                    }
                }
                else
                {
                    Debug.LogWarning("warning: clipper solution empty");
                }
            }
            else
            {
                Debug.Log("clipper intersection error");
            }
        }

        Debug.Log("Full solution: count" + finalSolution.Count);
        for (int i = 0; i < finalSolution.Count; i++)
        {
            Debug.Log("shape point count: " + finalSolution[i][0].Count);
        }
        //clipper end

        // triangulate

        List<List<Vector3>> triangulatedSolution = new List<List<Vector3>>();

        //create individual triangles
        for (int i = 0; i < finalSolution.Count; i++)
        {
            List<Vector3> triangulation = TriangulateShape(finalSolution[i]);

            if (triangulation.Count > 2)
            {
                List<Vector3> triangle = new List<Vector3>();
                triangulatedSolution.Add(triangle);

                for (int j = 0; j < triangulation.Count; j++)
                {
                    Vector3 vertex = triangulation[j];
                    // z holds the index into finalSolutionTriDefs, so the projection loop below
                    // can find which target triangle each vertex belongs to.
                    vertex.z = i;
                    triangle.Add(vertex);
                }
            }
            else
            {
                Debug.LogError("Triangulate: invalid triangle!");
            }
        }

        Debug.Log("DONE! Final Vertex count (not optimized): " + triangulatedSolution.Count);

        //back to world space
        Matrix4x4 localToWorld = new Matrix4x4();
        // Uses the same TRS as the world-to-light transform, so multiplying by it undoes the
        // projection. A point with z 0 lands on the light plane through this object's position.
        localToWorld.SetTRS(transform.position, Quaternion.LookRotation(-lightSource.forward), Vector3.one);

        pointsOnPlane.Clear();
        Vector3 worldPointXZ;
        
        //raycast to target surface
        Mesh targetGeometry = GetMesh(targetMesh.gameObject, UnityEngine.Rendering.ShadowCastingMode.On);
        Vector3[] targetVertices = targetGeometry.vertices;
        int[] targetIndices = targetGeometry.triangles;
        Destroy(targetGeometry);

        Plane plane = new Plane();
        Ray ray = new Ray();
        float rayOut = 0;

        for (int i = 0; i < triangulatedSolution.Count; i++)
        {
            for (int j = 0; j < triangulatedSolution[i].Count; j++)
            {
                worldPointXZ = new Vector3(((float)triangulatedSolution[i][j].x / mult), ((float)triangulatedSolution[i][j].y / mult), 0);

                worldPointXZ = localToWorld.MultiplyPoint(worldPointXZ); //transform to world space on plane

                int triangleIndex = (int)triangulatedSolution[i][j].z;

                // triangleID is an offset into the index array, always a multiple of 3, so i1, i1
                // + 1 and i1 + 2 address that triangle's three corners.
                int i1 = finalSolutionTriDefs[triangleIndex].triangleID;

                Vector3 side1 = targetVertices[targetIndices[i1 + 1]] - targetVertices[targetIndices[i1]];
                Vector3 side2 = targetVertices[targetIndices[i1 + 2]] - targetVertices[targetIndices[i1]];

                debugLines.Add(new MeshEdge(targetVertices[targetIndices[i1 + 1]], targetVertices[targetIndices[i1]]));
                debugLines.Add(new MeshEdge(targetVertices[targetIndices[i1 + 2]], targetVertices[targetIndices[i1]]));
                debugLines.Add(new MeshEdge(targetVertices[targetIndices[i1 + 2]], targetVertices[targetIndices[i1 + 1]]));

                Vector3 normal = Vector3.Cross(side1, side2).normalized;
                plane.SetNormalAndPosition(normal, targetVertices[targetIndices[i1]]);

                debugLines.Add(new MeshEdge(targetVertices[targetIndices[i1]], targetVertices[targetIndices[i1]] + normal));

                ray.origin = worldPointXZ;
                ray.direction = lightSource.forward;

                // The return value is not checked. Unity sets rayOut to zero when the ray is
                // parallel to the plane, and to a negative distance when the plane lies behind the
                // origin, and that value is used either way.
                plane.Raycast(ray, out rayOut);

                // Subtracting offset along the ray lifts the point back toward the light. With
                // offset 0.01, the point sits 0.01 units in front of the surface.
                pointsOnPlane.Add(ray.origin + ray.direction * rayOut - ray.direction * offset);
            }
        }
    }

    /// <summary>
    /// Keeps only the target triangles whose light-space bounds overlap the outline's bounds.
    /// triangleID records each triangle's index offset, and every vertex is rewritten into scaled
    /// light space so it can be compared with the integer outline.
    /// </summary>
    public void GetTargetTriangles(BoundingBox2D boundingBox)
    {
        //finds Triangles in target mesh, check in bounds or not
        targetTriangles.Clear();

        Mesh targetGeometry = GetMesh(targetMesh.gameObject, UnityEngine.Rendering.ShadowCastingMode.On);
        int[] targetIndices = targetGeometry.triangles;
        Vector3[] targetVertices = targetGeometry.vertices;
        Destroy(targetGeometry);

        for (int i = 0; i < targetIndices.Length; i+=3)
        {
            List<Vector3> targetTri = new List<Vector3>();
            targetTri.Add(targetVertices[targetIndices[i]]);
            targetTri.Add(targetVertices[targetIndices[i + 1]]);
            targetTri.Add(targetVertices[targetIndices[i + 2]]);

            TriangleDef targetTriDef = new TriangleDef();
            targetTriDef.vertices = targetTri;
            targetTriDef.triangleID = i;

            targetTriangles.Add(targetTriDef);
        }

        //transform to lightspace
        Matrix4x4 worldToLightspace = new Matrix4x4();
        worldToLightspace.SetTRS(transform.position, Quaternion.LookRotation(-lightSource.forward), Vector3.one);

        List<int> indicesToBeRemoved = new List<int>();


        BoundingBox2D boundingBox2 = new BoundingBox2D();
        bool first = false;

        for (int i = 0; i < targetTriangles.Count; i++)
        {
            // Resetting the flag re-initializes the box for each triangle, so every triangle is
            // tested against its own bounds only.
            first = false;

            for (int j = 0; j < targetTriangles[i].vertices.Count; j++)
            {
                Vector3 vertex = targetTriangles[i].vertices[j];
                vertex = worldToLightspace.inverse.MultiplyPoint(vertex);

                // z is scaled along with x and y, but only x and y are used by the bounding box
                // and by clipping.
                targetTriangles[i].vertices[j] = vertex * mult;

                if (!first)
                {
                    first = true;
                    boundingBox2.Init((Vector2)targetTriangles[i].vertices[j]);
                }

                boundingBox2.Encapsulate((Vector2)targetTriangles[i].vertices[j]);
            }

            if (!boundingBox2.Intersect(boundingBox))
            {
                indicesToBeRemoved.Add(i);
            }
        }

        Debug.Log("tris: " + targetTriangles.Count + " removed " + indicesToBeRemoved.Count + " unneccessary triangles");

        // The indices were collected in ascending order, so removing from the end keeps the
        // indices still to be removed valid.
        for (int i = indicesToBeRemoved.Count - 1; i >= 0; i--)
        {
            targetTriangles.RemoveAt(indicesToBeRemoved[i]);
        }
    }

    /// <summary>
    /// Feeds every path of a clipped shape to Triangle.NET as points and closed segments. It
    /// returns a flat list with three consecutive vertices per triangle, and an empty list when
    /// fewer than three points were added.
    /// </summary>
    public List<Vector3> TriangulateShape(List<List<IntPoint>> shape)
    {
        InputGeometry geometry = new InputGeometry(100);

        // Running count of points added from earlier paths, so segment indices refer to positions
        // in the whole geometry rather than to the current path.
        int point = 0;
        for (int i = 0; i < shape.Count; i++)
        {
            for (int j = 0; j < shape[i].Count; j++)
            {
                geometry.AddPoint(shape[i][j].X, shape[i][j].Y);
            }

            for (int j = 0; j < shape[i].Count; j++)
            {
                if ((j + 1) < shape[i].Count)
                {
                    geometry.AddSegment(point + j, point + j + 1);
                }
                else
                {
                    // The last segment links the final point back to the path's first point, which
                    // closes the ring.
                    geometry.AddSegment(point + j, point + 0);
                }
            }

            // When fixHoles is set, a path whose Clipper orientation is false is marked as a hole.
            // The marker is placed at the centroid of the path's first three points, so that path
            // needs at least three points.
            if (!Clipper.Orientation(shape[i]) && fixHoles == true)
            {//holes

                //find something inside
                Vector3 v1 = new Vector3(((float)shape[i][0].X), ((float)shape[i][0].Y), 0);
                Vector3 v2 = new Vector3(((float)shape[i][1].X), ((float)shape[i][1].Y), 0);
                Vector3 v3 = new Vector3(((float)shape[i][2].X), ((float)shape[i][2].Y), 0);

                Vector3 center = (v1 + v2 + v3) / 3;

                geometry.AddHole(center.x, center.y);
            }

            point += shape[i].Count;
        }

        // triangulate

        if (geometry.Count > 2)
        {
            var mesh = new TriangleNet.Mesh();
            mesh.Triangulate(geometry);

            ICollection<TriangleNet.Data.Triangle> tris = mesh.Triangles;
            Dictionary<int, TriangleNet.Data.Vertex> vertices = mesh.vertices;

            List<Vector3> triangle = new List<Vector3>();

            foreach (TriangleNet.Data.Triangle t in tris)
            {
                // Triangle corners refer to vertex ids, which are looked up in the mesh's vertex
                // dictionary.
                TriangleNet.Data.Vertex v1 = vertices[t.P0];
                TriangleNet.Data.Vertex v2 = vertices[t.P1];
                TriangleNet.Data.Vertex v3 = vertices[t.P2];

                triangle.Add(new Vector3((float)v1.X, (float)v1.Y, 0));
                triangle.Add(new Vector3((float)v2.X, (float)v2.Y, 0));
                triangle.Add(new Vector3((float)v3.X, (float)v3.Y, 0));
            }

            return triangle;
        }
        else
        {
            Debug.LogError("invalid geometry, must be at least 3 vertices");
        }

        return new List<Vector3>();
    }

    /// <summary>
    /// Disables this object's colliders while the shadow mesh is built and re-enables them
    /// afterward. The projected points are copied unchanged into raycastedPoints, which
    /// CreateShadowMesh reads.
    /// </summary>
    public void RaycastToWorld()
    {
        SetColliders(false);

        raycastedPoints.Clear();

        for (int i = 0; i < pointsOnPlane.Count; i++)
        {
            raycastedPoints.Add(pointsOnPlane[i]);
        }

        CreateShadowMesh();

        SetColliders(true);
    }

    public void SetColliders(bool enable)
    {
        // GetComponentsInChildren also returns colliders on this object itself. Colliders on
        // inactive children are not found.
        Collider[] cols = GetComponentsInChildren<Collider>();

        foreach (Collider c in cols)
        {
            c.enabled = enable;
        }
    }

    /// <summary>
    /// Adds a new "ShadowMesh" child under this object each time it is called, then converts the
    /// projected world points into the child's local space. Consecutive triples of points form
    /// triangles, and vertices closer than MeshEdge.accuracy in squared distance are merged.
    /// </summary>
    public void CreateShadowMesh()
    {
        GameObject shadowMesh = new GameObject();
        shadowMesh.name = "ShadowMesh";
        shadowMesh.tag = "ShadowMesh";
        shadowMesh.transform.parent = transform;
        shadowMesh.transform.localPosition = Vector3.zero;
        MeshFilter filter = shadowMesh.AddComponent<MeshFilter>();
        MeshRenderer renderer = shadowMesh.AddComponent<MeshRenderer>();
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.sharedMaterial = volumeMaterial;

        Mesh combined = new Mesh();

        Matrix4x4 worldToLocal = renderer.worldToLocalMatrix;

        List<Vector3> verts = new List<Vector3>();

        //back to local space
        for (int i = 0; i < raycastedPoints.Count; i++)
        {
            verts.Add(worldToLocal.MultiplyPoint(raycastedPoints[i]));
        }

        List<int> ind = new List<int>();

        // Each triple of points is one triangle, so the indices start out as 0, 1, 2, 3, and so
        // on, before they are remapped to the merged vertices.
        for (int i = 0; i < verts.Count; i+= 3)
        {
            ind.Add(i);
            ind.Add(i + 1);
            ind.Add(i + 2);
        }

        //optimize vertices
        List<Vector3> optimized = new List<Vector3>();

        // A vertex is added only if no vertex already kept lies within tolerance. For example, two
        // triangles sharing an edge give 6 points and 4 kept vertices.
        for (int i = 0; i < verts.Count; i++)
        {
            bool add = true;
            for (int j = 0; j < optimized.Count; j++)
            {
                //if one already added is dupblicates, do not add

                if (Vector3.SqrMagnitude(optimized[j] - verts[i]) < MeshEdge.accuracy)
                {
                    add = false;
                }
            }

            if (add)
            {
                optimized.Add(verts[i]);
            }
        }

        //optimize indices
        for (int i = 0; i < ind.Count; i++)
        {
            // Each index is remapped to the first kept vertex within tolerance. A match always
            // exists, because every point was either kept or matched a kept vertex.
            Vector3 v = verts[ind[i]];

            for (int j = 0; j < optimized.Count; j++)
            {
                if (Vector3.SqrMagnitude(optimized[j] - v) < MeshEdge.accuracy)
                {
                    ind[i] = j;
                    break;
                }
            }

        }

        Debug.Log("vertices: " + verts.Count + " optimized to: " + optimized.Count);
        
        combined.SetVertices(optimized);
        combined.SetTriangles(ind, 0);

        filter.mesh = combined;
    }

    /// <summary>
    /// Draws each debug shape in its own color, then every debug line in green. The outline lines
    /// are in light-plane coordinates, while the target triangle edges and normals are in world
    /// space.
    /// </summary>
    public void OnDrawGizmos()
    {
        //outputted shapes
        for (int i = 0; i < shapeDebug.Count; i++)
        {
            Gizmos.color = shapeDebug[i].shapeColor;

            for (int j = 0; j < shapeDebug[i].edges.Count; j++)
            {
                Gizmos.DrawLine(shapeDebug[i].edges[j].A, shapeDebug[i].edges[j].B);
            }
        }

        Gizmos.color = Color.green;

        //silhouette
        for (int i = 0; i < debugLines.Count; i++)
        {
            Gizmos.DrawLine(debugLines[i].A, debugLines[i].B);
        }
    }
}
