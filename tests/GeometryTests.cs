/*
 * Builds small meshes, lights and objects in an empty player and checks four geometry tools
 * against numbers worked out from each setup: a box's shadow volume projected straight down onto a
 * ground plane, vertex-light baking of prop meshes and its undo, a wireframe line through every
 * vertex of a car, and polygon triangulation. AddQuad, Cube, MeshObject and Sun build the scenes,
 * and Area gives the triangle areas that several tests add up. Each test either calls the tool
 * directly or runs one EngineLoop.Step. It then reads back the produced mesh, colors or line
 * positions.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

/// <summary>
/// Deriving from EngineTest gives each test an empty player with reset statics, and the assembly
/// attribute there runs tests one at a time.
/// </summary>
public class GeometryTests : EngineTest
{
    // A quad of side 1 around the origin facing n (Unity's winding: Cross(b - a, c - a) points along n).
    static void AddQuad(List<Vector3> verts, List<int> tris, Vector3 center, Vector3 n)
    {
        // u and v are half-side vectors, perpendicular to n and to each other. The reference axis
        // is right when n has a y part, because crossing up with up or down would give zero. For n
        // = up, u = Cross(up, right)·0.5 = (0,0,-0.5) and v = Cross(up, u) = (-0.5,0,0). With a
        // unit n the corners ±u±v then span a square of side 1.
        Vector3 u = Vector3.Cross(n, n.y == 0 ? Vector3.up : Vector3.right) * 0.5f, v = Vector3.Cross(n, u);
        // Indices are offset by the vertices already in the list, so several quads can share the
        // same lists.
        int i = verts.Count;
        verts.AddRange(new[] { center - u - v, center - u + v, center + u + v, center + u - v });
        // flip tests whether corners a, b, c as listed wind against n. For n = up, Cross(2v,
        // 2u+2v) = Cross((-1,0,0), (-1,0,-1)) = (0,-1,0), whose dot with up is -1, so the order a,
        // c, b is used to make each triangle face along n.
        bool flip = Vector3.Dot(Vector3.Cross(2 * v, 2 * u + 2 * v), n) < 0;
        tris.AddRange(flip ? new[] { i, i + 2, i + 1, i, i + 3, i + 2 } : new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
    }

    /// <summary>
    /// The material may be null; the baker test passes real ones so it can check that they are
    /// swapped and restored.
    /// </summary>
    static GameObject MeshObject(string name, Mesh mesh, Material material = null)
    {
        GameObject go = new GameObject(name);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = material;
        return go;
    }

    /// <summary>
    /// Six outward quads, each centered half a unit along its normal, form a cube of side 1 around
    /// the origin. Corners aren't shared, so the cube has 24 vertices and 12 triangles.
    /// </summary>
    static Mesh Cube()
    {
        List<Vector3> verts = new List<Vector3>();
        List<int> tris = new List<int>();
        foreach (Vector3 n in new[] { Vector3.up, Vector3.down, Vector3.left, Vector3.right, Vector3.forward, Vector3.back })
            AddQuad(verts, tris, n * 0.5f, n);
        Mesh mesh = new Mesh();
        mesh.SetVertices(verts);
        mesh.SetTriangles(tris, 0);
        return mesh;
    }

    /// <summary>
    /// Euler(90,0,0) turns the light's forward axis straight down. Shadows then fall vertically,
    /// and a face is fully lit when its normal is up.
    /// </summary>
    static Light Sun(float intensity = 1f)
    {
        Light sun = new GameObject("Sun").AddComponent<Light>();
        sun.transform.rotation = Quaternion.Euler(90, 0, 0);
        sun.intensity = intensity;
        return sun;
    }

    static float Area(Vector3 a, Vector3 b, Vector3 c) { return Vector3.Cross(b - a, c - a).magnitude / 2; }

    [Fact]
    public void ShadowVolumeOfABoxOverAPlaneCoversTheGroundUnderTheBox()
    {
        Light sun = Sun();
        List<Vector3> verts = new List<Vector3>();
        List<int> tris = new List<int>();
        AddQuad(verts, tris, Vector3.zero, Vector3.up);
        Mesh groundMesh = new Mesh();
        groundMesh.SetVertices(verts);
        groundMesh.SetTriangles(tris, 0);
        GameObject ground = MeshObject("Ground", groundMesh);
        ground.transform.localScale = new Vector3(10, 1, 10);
        GameObject box = MeshObject("Box", Cube());
        // Scaled to 2×1×2 and centered at (0.5, 2, 0), the box spans x from -0.5 to 1.5 and z from
        // -1 to 1, so its vertical shadow is a 2×2 square of area 4.
        box.transform.position = new Vector3(0.5f, 2, 0);
        box.transform.localScale = new Vector3(2, 1, 2);
        ShadowVolumeGenerator generator = box.AddComponent<ShadowVolumeGenerator>();
        generator.lightSource = sun.transform;
        generator.targetMesh = ground.transform;
        generator.volumeMaterial = new Material(Shader.Find("ShadowVolume"));
        generator.offset = 0.01f;

        // Called directly rather than through a frame; the result is expected in a child of the
        // box named ShadowMesh.
        generator.FindSilhouetteEdges();

        Transform shadow = box.transform.Find("ShadowMesh");
        Assert.Equal("ShadowMesh", shadow.tag);
        MeshRenderer renderer = shadow.GetComponent<MeshRenderer>();
        Assert.Same(generator.volumeMaterial, renderer.sharedMaterial);
        Assert.Equal(ShadowCastingMode.Off, renderer.shadowCastingMode);
        Mesh mesh = shadow.GetComponent<MeshFilter>().sharedMesh;
        // Vertices are checked in world space: each must sit at the offset height 0.01 and inside
        // the box's footprint, with a thousandth of slack.
        Vector3[] world = mesh.vertices.Select(shadow.TransformPoint).ToArray();
        Assert.All(world, p => Assert.True(Mathf.Abs(p.y - 0.01f) < 1e-3f && p.x > -0.501f && p.x < 1.501f && Mathf.Abs(p.z) < 1.001f, p.ToString()));
        int[] t = mesh.triangles;
        float area = 0;
        // Every triangle must face up, and the areas must add up to the footprint's 4; a gap or an
        // overlap would change the sum.
        for (int i = 0; i < t.Length; i += 3)
        {
            Assert.True(Vector3.Cross(world[t[i + 1]] - world[t[i]], world[t[i + 2]] - world[t[i]]).y > 0);
            area += Area(world[t[i]], world[t[i + 1]], world[t[i + 2]]);
        }
        Assert.Equal(4f, area, 2);
    }

    [Fact]
    public void VertexLightBakeLightsPropMeshesInTheirOwnSpaceAndRestoreUndoesIt()
    {
        Sun(0.5f);
        Material prop = new Material(Shader.Find("Prop")), simple = new Material(Shader.Find("PropSimple"));
        prop.SetColor("_Ambient", new Color(0.25f, 0.25f, 0.25f, 0));
        Mesh source = new Mesh();
        source.vertices = new[] { Vector3.zero, Vector3.right, Vector3.up, Vector3.one };
        source.triangles = new[] { 0, 1, 2, 1, 3, 2 };
        source.normals = new[] { Vector3.right, Vector3.up, Vector3.left, Vector3.up };
        source.colors = new[] { Color.white, Color.red, Color.white, new Color(0.5f, 1, 1, 1) };
        GameObject lit = MeshObject("Crate", source, prop);
        // Rotating 90° about z maps normals right to up, up to left and left to down. The expected
        // colors match ambient 0.25 plus 0.5 times the clamped dot of the rotated normal with up,
        // times the vertex color. Vertex 0 gets 0.75 on white, vertex 1 gets 0.25 on red, vertex 2
        // faces down and keeps 0.25, and vertex 3 gets 0.25 × (0.5,1,1).
        lit.transform.SetPositionAndRotation(new Vector3(3, 0, 0), Quaternion.Euler(0, 0, 90));
        // The rock's material is not propMaterial, so the baker must leave its mesh alone.
        GameObject other = MeshObject("Rock", source, new Material(Shader.Find("Rock")));
        VertexLightBaker baker = new GameObject("Baker").AddComponent<VertexLightBaker>();
        baker.propMaterial = prop;
        baker.propMaterialSimple = simple;

        baker.BakeAllObjects();

        Mesh baked = lit.GetComponent<MeshFilter>().sharedMesh;
        // The bake works on a copy: the shared source keeps its red vertex and the rock still uses
        // it.
        Assert.NotSame(source, baked);
        Color[] expected = { new Color(0.75f, 0.75f, 0.75f), new Color(0.25f, 0, 0), new Color(0.25f, 0.25f, 0.25f), new Color(0.125f, 0.25f, 0.25f) };
        Color[] colors = baked.colors;
        // Only rgb is compared, so alpha is free.
        for (int i = 0; i < 4; i++)
            Assert.True(Mathf.Abs(colors[i].r - expected[i].r) + Mathf.Abs(colors[i].g - expected[i].g) + Mathf.Abs(colors[i].b - expected[i].b) < 1e-4f, i + ": " + colors[i]);
        Assert.Empty(baked.normals);
        Assert.Same(simple, lit.GetComponent<MeshRenderer>().sharedMaterial);
        Assert.Equal(Color.red, source.colors[1]);
        Assert.Same(source, other.GetComponent<MeshFilter>().sharedMesh);

        // Restoring must put back both the original shared mesh and the prop material.
        baker.RestoreAllObjects();
        Assert.Same(source, lit.GetComponent<MeshFilter>().sharedMesh);
        Assert.Same(prop, lit.GetComponent<MeshRenderer>().sharedMaterial);
    }

    [Fact]
    public void WireframeRunsOneLineThroughEveryVertexOfTheTarget()
    {
        GameObject car = new GameObject("Car");
        car.transform.position = new Vector3(0, 1, 0);
        GameObject body = MeshObject("Body", Cube());
        body.transform.SetParent(car.transform, false);
        body.transform.localScale = new Vector3(2, 1, 4);
        GameObject roof = MeshObject("Roof", Cube());
        roof.transform.SetParent(car.transform, false);
        roof.transform.localPosition = new Vector3(0, 1, 0);
        GameObject wire = new GameObject("Wire");
        // The wire object is offset and turned 45°, so positions only match if the line stores its
        // points in its own local space.
        wire.transform.SetPositionAndRotation(new Vector3(5, 0, 0), Quaternion.Euler(0, 45, 0));
        wire.AddComponent<WireFrameGenerator>().targetObject = car;

        EngineLoop.Step();

        LineRenderer line = wire.GetComponentInChildren<LineRenderer>();
        // The expected order is the body's vertices and then the roof's, both in world space.
        Vector3[] expected = body.GetComponent<MeshFilter>().sharedMesh.vertices.Select(body.transform.TransformPoint)
            .Concat(roof.GetComponent<MeshFilter>().sharedMesh.vertices.Select(roof.transform.TransformPoint)).ToArray();
        Assert.False(line.useWorldSpace);
        // 48 is two cubes of 24 vertices each.
        Assert.Equal(48, line.numPositions);
        for (int i = 0; i < expected.Length; i++)
            Assert.True((line.transform.TransformPoint(line.GetPosition(i)) - expected[i]).magnitude < 1e-4f, i.ToString());
    }

    [Fact]
    public void TriangulationsCoverConcavePolygonsAndHoledShapes()
    {
        // An L shape, a 2×2 square minus its top-right unit square: area 3 and six corners, so
        // four triangles or 12 indices.
        List<Vector2> l = new List<Vector2> { new Vector2(0, 0), new Vector2(2, 0), new Vector2(2, 1), new Vector2(1, 1), new Vector2(1, 2), new Vector2(0, 2) };
        // The contour is checked both counter-clockwise and reversed. Either way every triangle
        // must have positive signed area, and no centroid may fall in the notch where x > 1 and y
        // > 1.
        foreach (List<Vector2> contour in new[] { l, Enumerable.Reverse(l).ToList() })
        {
            List<int> idx = Triangulator.Process(contour);
            Assert.Equal(12, idx.Count);
            float area = 0;
            for (int i = 0; i < idx.Count; i += 3)
            {
                Vector2 a = contour[idx[i]], b = contour[idx[i + 1]], c = contour[idx[i + 2]];
                float signed = ((b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x)) / 2;
                Vector2 centroid = (a + b + c) / 3;
                Assert.True(signed > 0 && !(centroid.x > 1 && centroid.y > 1));
                area += signed;
            }
            Assert.Equal(3f, area, 4);
        }

        TriangleTest test = new GameObject("TriangleTest").AddComponent<TriangleTest>();
        EngineLoop.Step();
        // TriangleTest builds its mesh on its first frame; the test reads it from the private
        // field m.
        TriangleNet.Mesh mesh = (TriangleNet.Mesh)typeof(TriangleTest).GetField("m", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(test);
        Vector3[][] triangles = mesh.Triangles.Select(t => new[] { t.P0, t.P1, t.P2 }.Select(p => TriangleTest.VertexToVector3(mesh.vertices[p])).ToArray()).ToArray();
        // The triangle areas must total 9, and exactly two triangles must lie inside the square
        // from (1,1) to (2,2).
        Assert.Equal(9f, triangles.Sum(t => Area(t[0], t[1], t[2])), 4);
        Assert.Equal(2, triangles.Count(t => t.All(p => p.x >= 1 && p.x <= 2 && p.y >= 1 && p.y <= 2)));
        // Called only to show that drawing the result runs; an exception would fail the test.
        test.OnDrawGizmos();
    }
}
