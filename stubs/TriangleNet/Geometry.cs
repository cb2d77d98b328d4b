// Stand-in for Triangle.NET (beta API): TriangleNet.Geometry input types and TriangleNet.Data mesh elements.
using System.Collections.Generic;

namespace TriangleNet.Geometry
{
    public class Point
    {
        internal double x;
        internal double y;

        public Point(double x, double y) { this.x = x; this.y = y; }

        public double X { get { return x; } }
        public double Y { get { return y; } }

        public override string ToString() { return string.Format("[{0},{1}]", x, y); }
    }

    /// <summary>Input for Mesh.Triangulate: points, segments between point indices (in the order added), hole markers.</summary>
    public class InputGeometry
    {
        internal readonly List<Point> points;
        internal readonly List<int[]> segments = new List<int[]>();
        internal readonly List<Point> holes = new List<Point>();

        public InputGeometry(int capacity)
        {
            points = new List<Point>(capacity);
        }

        /// <summary>Number of points added.</summary>
        public int Count { get { return points.Count; } }

        public void AddPoint(double x, double y) { points.Add(new Point(x, y)); }

        public void AddSegment(int p0, int p1) { segments.Add(new[] { p0, p1 }); }

        /// <summary>A point inside a region bounded by segments: that region is left out of the mesh.</summary>
        public void AddHole(double x, double y) { holes.Add(new Point(x, y)); }
    }
}

namespace TriangleNet.Data
{
    /// <summary>A mesh vertex; id is the index of its input point.</summary>
    public class Vertex : TriangleNet.Geometry.Point
    {
        public int id;

        internal Vertex(double x, double y, int id) : base(x, y) { this.id = id; }
    }

    /// <summary>A mesh triangle: P0, P1, P2 are vertex ids in counter-clockwise order.</summary>
    public class Triangle
    {
        readonly int p0, p1, p2;

        internal Triangle(int p0, int p1, int p2) { this.p0 = p0; this.p1 = p1; this.p2 = p2; }

        public int P0 { get { return p0; } }
        public int P1 { get { return p1; } }
        public int P2 { get { return p2; } }
    }
}
