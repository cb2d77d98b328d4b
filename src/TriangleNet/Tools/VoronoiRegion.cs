/*
 * Holds one Voronoi cell: its generating vertex, an ID copied from that vertex, and the cell's
 * points in insertion order. It also has a Bounded flag that starts true and callers may change.
 */
using System.Collections.Generic;
using TriangleNet.Geometry;
using TriangleNet.Data;

namespace TriangleNet.Tools
{
    public class VoronoiRegion
    {
        int id;

        Point generator;

        List<Point> vertices;

        bool bounded;

        public VoronoiRegion(Vertex generator)
        {
            // The ID is copied once, so a later change to generator.id does not update it.
            id = generator.id;
            this.generator = generator;
            this.vertices = new List<Point>();
            this.bounded = true;
        }

        public int ID
        {
            get { return id; }
        }

        public Point Generator
        {
            get { return generator; }
        }

        public ICollection<Point> Vertices
        {
            // Returns the live list, so a caller can also add points through it.
            get { return vertices; }
        }

        public bool Bounded
        {
            get { return bounded; }
            set { bounded = value; }
        }

        public void Add(Point point)
        {
            vertices.Add(point);
        }

        public void Add(List<Point> points)
        {
            // Appends in the given order; duplicates are not filtered out.
            vertices.AddRange(points);
        }

        public override string ToString()
        {
            return string.Format("R-ID {0}", id);
        }
    }
}
