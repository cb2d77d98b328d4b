// Stand-in for Triangle.NET (beta API): TriangleNet.Mesh, a small constrained triangulation of its own.
using System;
using System.Collections.Generic;
using TriangleNet.Data;
using TriangleNet.Geometry;

namespace TriangleNet
{
    /// <summary>
    /// Triangulates the input points with its segments as edges (a sweep triangulation, then segment recovery
    /// by edge flips). Triangles outside the segment-bounded region and in regions holding a hole marker are
    /// removed; a region bounded by segments without a marker stays filled.
    /// </summary>
    public class Mesh
    {
        /// <summary>
        /// Vertices by id: the index of the input point (a repeated point is kept once, under its first id), then
        /// the vertices added where two segments cross.
        /// </summary>
        public Dictionary<int, Vertex> vertices = new Dictionary<int, Vertex>();

        readonly List<Triangle> triangles = new List<Triangle>();

        List<double> xs, ys;
        List<int[]> tris;
        Dictionary<(int, int), int> edgeTri;

        public ICollection<Triangle> Triangles { get { return triangles; } }

        public void Triangulate(InputGeometry input)
        {
            vertices.Clear();
            triangles.Clear();
            int n = input.points.Count;
            xs = new List<double>(n);
            ys = new List<double>(n);
            int[] canon = new int[n];
            Dictionary<(double, double), int> byPosition = new Dictionary<(double, double), int>();
            List<int> order = new List<int>();
            for (int i = 0; i < n; i++)
            {
                Point p = input.points[i];
                xs.Add(p.X);
                ys.Add(p.Y);
                if (byPosition.TryGetValue((p.X, p.Y), out canon[i]))
                    continue;
                canon[i] = i;
                byPosition[(p.X, p.Y)] = i;
                vertices[i] = new Vertex(p.X, p.Y, i);
                order.Add(i);
            }

            order.Sort((a, b) => xs[a] != xs[b] ? xs[a].CompareTo(xs[b]) : ys[a].CompareTo(ys[b]));
            tris = new List<int[]>();
            edgeTri = new Dictionary<(int, int), int>();
            if (!Sweep(order))
                return;

            HashSet<(int, int)> constrained = new HashSet<(int, int)>();
            foreach (int[] segment in input.segments)
            {
                int u = canon[segment[0]], v = canon[segment[1]];
                if (u != v)
                    Recover(u, v, order, constrained);
            }

            // Remove triangles reachable without crossing a segment from the outside (when there are segments)
            // and from each hole marker.
            bool[] removed = new bool[tris.Count];
            Queue<int> queue = new Queue<int>();
            for (int t = 0; t < tris.Count; t++)
            {
                for (int k = 0; k < 3; k++)
                {
                    int a = tris[t][k], b = tris[t][(k + 1) % 3];
                    if (input.segments.Count > 0 && !edgeTri.ContainsKey((b, a)) && !constrained.Contains(Key(a, b)) && !removed[t])
                    {
                        removed[t] = true;
                        queue.Enqueue(t);
                    }
                }
            }
            foreach (Point hole in input.holes)
            {
                for (int t = 0; t < tris.Count; t++)
                {
                    int[] tri = tris[t];
                    if (Orient(tri[0], tri[1], hole.X, hole.Y) >= 0 && Orient(tri[1], tri[2], hole.X, hole.Y) >= 0 && Orient(tri[2], tri[0], hole.X, hole.Y) >= 0)
                    {
                        if (!removed[t])
                        {
                            removed[t] = true;
                            queue.Enqueue(t);
                        }
                        break;
                    }
                }
            }
            while (queue.Count > 0)
            {
                int[] tri = tris[queue.Dequeue()];
                for (int k = 0; k < 3; k++)
                {
                    int a = tri[k], b = tri[(k + 1) % 3];
                    int neighbour;
                    if (!constrained.Contains(Key(a, b)) && edgeTri.TryGetValue((b, a), out neighbour) && !removed[neighbour])
                    {
                        removed[neighbour] = true;
                        queue.Enqueue(neighbour);
                    }
                }
            }

            for (int t = 0; t < tris.Count; t++)
            {
                if (!removed[t])
                    triangles.Add(new Triangle(tris[t][0], tris[t][1], tris[t][2]));
            }
        }

        /// <summary>
        /// Triangulates the points in lexicographic order: each new point lies outside the current hull and is
        /// joined to the hull edges it sees. Returns false when all points are collinear.
        /// </summary>
        bool Sweep(List<int> order)
        {
            int k = 2;
            while (k < order.Count && Orient(order[0], order[1], xs[order[k]], ys[order[k]]) == 0)
                k++;
            if (k >= order.Count)
                return false;

            int q = order[k];
            bool left = Orient(order[0], order[1], xs[q], ys[q]) > 0;
            List<int> hull = new List<int>();
            for (int i = 0; i < k; i++)
                hull.Add(order[i]);
            if (!left)
                hull.Reverse();
            hull.Add(q);
            for (int i = 0; i + 1 < k; i++)
                AddTriangle(hull[i], hull[i + 1], q);

            for (int i = k + 1; i < order.Count; i++)
            {
                int p = order[i];
                int m = hull.Count;
                int start = -1, count = 0;
                for (int j = 0; j < m; j++)
                {
                    if (Visible(hull, j, p))
                    {
                        count++;
                        if (!Visible(hull, (j + m - 1) % m, p))
                            start = j;
                    }
                }
                for (int c = 0; c < count; c++)
                    AddTriangle(hull[(start + c + 1) % m], hull[(start + c) % m], p);

                List<int> next = new List<int>(m - count + 2);
                for (int c = count; c <= m; c++)
                    next.Add(hull[(start + c) % m]);
                next.Add(p);
                hull = next;
            }
            return true;
        }

        bool Visible(List<int> hull, int edge, int p)
        {
            return Orient(hull[edge], hull[(edge + 1) % hull.Count], xs[p], ys[p]) < 0;
        }

        void AddTriangle(int a, int b, int c)
        {
            int t = tris.Count;
            tris.Add(new[] { a, b, c });
            edgeTri[(a, b)] = t;
            edgeTri[(b, c)] = t;
            edgeTri[(c, a)] = t;
        }

        /// <summary>Makes u-v an edge of the triangulation by flipping the edges that cross it (Sloan's method).</summary>
        void Recover(int u, int v, List<int> order, HashSet<(int, int)> constrained)
        {
            if (edgeTri.ContainsKey((u, v)) || edgeTri.ContainsKey((v, u)))
            {
                constrained.Add(Key(u, v));
                return;
            }
            // A vertex lying on the segment splits it.
            foreach (int w in order)
            {
                if (w != u && w != v && Orient(u, v, xs[w], ys[w]) == 0
                    && (xs[w] - xs[u]) * (xs[v] - xs[w]) + (ys[w] - ys[u]) * (ys[v] - ys[w]) > 0)
                {
                    Recover(u, w, order, constrained);
                    Recover(w, v, order, constrained);
                    return;
                }
            }

            Queue<(int, int)> crossing = new Queue<(int, int)>();
            foreach ((int, int) edge in edgeTri.Keys)
            {
                if (edge.Item1 < edge.Item2 && Crosses(edge.Item1, edge.Item2, u, v))
                    crossing.Enqueue(edge);
            }
            // Crossing segments (integer-rounded clipper output can have them) meet at a new vertex.
            foreach ((int a, int b) in crossing)
            {
                if (constrained.Contains((a, b)))
                {
                    double ou = Orient(a, b, xs[u], ys[u]);
                    double t = ou / (ou - Orient(a, b, xs[v], ys[v]));
                    int w = SplitEdge(a, b, xs[u] + t * (xs[v] - xs[u]), ys[u] + t * (ys[v] - ys[u]));
                    order.Add(w);
                    constrained.Remove((a, b));
                    constrained.Add(Key(a, w));
                    constrained.Add(Key(w, b));
                    Recover(u, w, order, constrained);
                    Recover(w, v, order, constrained);
                    return;
                }
            }
            int guard = 0;
            while (crossing.Count > 0)
            {
                if (++guard > 1000000)
                    throw new InvalidOperationException("Triangulate: segment recovery did not finish");
                (int a, int b) = crossing.Dequeue();
                int t1 = edgeTri[(a, b)], t2 = edgeTri[(b, a)];
                int c = Third(tris[t1], a), d = Third(tris[t2], b);
                if (!Crosses(a, b, c, d))
                {
                    crossing.Enqueue((a, b));
                    continue;
                }
                // Quad a, d, b, c (counter-clockwise): replace diagonal a-b with c-d.
                edgeTri.Remove((a, b));
                edgeTri.Remove((b, a));
                tris[t1] = new[] { a, d, c };
                tris[t2] = new[] { d, b, c };
                edgeTri[(a, d)] = t1;
                edgeTri[(d, c)] = t1;
                edgeTri[(c, a)] = t1;
                edgeTri[(d, b)] = t2;
                edgeTri[(b, c)] = t2;
                edgeTri[(c, d)] = t2;
                if (Crosses(c, d, u, v))
                    crossing.Enqueue((Math.Min(c, d), Math.Max(c, d)));
            }
            constrained.Add(Key(u, v));
        }

        /// <summary>Adds a vertex at (x, y) on the inner edge a-b, splitting its two triangles in two each.</summary>
        int SplitEdge(int a, int b, double x, double y)
        {
            int w = xs.Count;
            xs.Add(x);
            ys.Add(y);
            vertices[w] = new Vertex(x, y, w);
            int t1 = edgeTri[(a, b)], t2 = edgeTri[(b, a)];
            int c = Third(tris[t1], a), d = Third(tris[t2], b);
            edgeTri.Remove((a, b));
            edgeTri.Remove((b, a));
            tris[t1] = new[] { a, w, c };
            edgeTri[(a, w)] = t1;
            edgeTri[(w, c)] = t1;
            tris[t2] = new[] { b, w, d };
            edgeTri[(b, w)] = t2;
            edgeTri[(w, d)] = t2;
            AddTriangle(w, b, c);
            AddTriangle(w, a, d);
            return w;
        }

        static int Third(int[] tri, int a)
        {
            int i = Array.IndexOf(tri, a);
            return tri[(i + 2) % 3];
        }

        /// <summary>True when segments a-b and c-d cross at a point inside both.</summary>
        bool Crosses(int a, int b, int c, int d)
        {
            return Math.Sign(Orient(a, b, xs[c], ys[c])) * Math.Sign(Orient(a, b, xs[d], ys[d])) < 0
                && Math.Sign(Orient(c, d, xs[a], ys[a])) * Math.Sign(Orient(c, d, xs[b], ys[b])) < 0;
        }

        /// <summary>Positive when (x, y) lies left of a-&gt;b, negative when right, 0 on the line.</summary>
        double Orient(int a, int b, double x, double y)
        {
            return (xs[b] - xs[a]) * (y - ys[a]) - (ys[b] - ys[a]) * (x - xs[a]);
        }

        static (int, int) Key(int a, int b)
        {
            return a < b ? (a, b) : (b, a);
        }
    }
}
