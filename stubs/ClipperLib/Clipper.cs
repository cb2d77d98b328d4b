// Stand-in for the Clipper 6 polygon library (ClipperLib): the calls the game makes, handed on to the Clipper2 package.
using System;
using System.Collections.Generic;
using Clipper2Lib;

namespace ClipperLib
{
    public struct IntPoint : IEquatable<IntPoint>
    {
        public long X;
        public long Y;

        public IntPoint(long x, long y) { X = x; Y = y; }

        /// <summary>Coordinates are truncated toward zero.</summary>
        public IntPoint(double x, double y) { X = (long)x; Y = (long)y; }

        public static bool operator ==(IntPoint a, IntPoint b) { return a.X == b.X && a.Y == b.Y; }
        public static bool operator !=(IntPoint a, IntPoint b) { return !(a == b); }
        public bool Equals(IntPoint other) { return this == other; }
        public override bool Equals(object obj) { return obj is IntPoint p && this == p; }
        public override int GetHashCode() { return X.GetHashCode() ^ (Y.GetHashCode() << 1); }
        public override string ToString() { return X + "," + Y; }
    }

    public enum PolyType { ptSubject, ptClip }

    public enum ClipType { ctIntersection, ctUnion, ctDifference, ctXor }

    public enum PolyFillType { pftEvenOdd, pftNonZero, pftPositive, pftNegative }

    public class Clipper
    {
        readonly Paths64 subjects = new Paths64();
        readonly Paths64 clips = new Paths64();

        /// <summary>Adds closed polygons as subject or clip. Returns whether any path was added.</summary>
        public bool AddPaths(List<List<IntPoint>> paths, PolyType polyType, bool closed)
        {
            if (!closed)
                throw new NotSupportedException("open paths");
            int before = subjects.Count + clips.Count;
            foreach (List<IntPoint> path in paths)
            {
                if (path.Count < 3)
                    continue;
                (polyType == PolyType.ptSubject ? subjects : clips).Add(ToPath64(path));
            }
            return subjects.Count + clips.Count > before;
        }

        /// <summary>
        /// Clears solution and fills it with the result: outer polygons have positive orientation, holes negative.
        /// </summary>
        public bool Execute(ClipType clipType, List<List<IntPoint>> solution, PolyFillType subjFillType, PolyFillType clipFillType)
        {
            solution.Clear();
            Paths64 subj = subjects;
            Paths64 clip = clips;
            FillRule rule = ToFillRule(subjFillType);
            if (subjFillType != clipFillType)
            {
                // Clipper2 has one fill rule for both sets: resolve each set under its own rule first.
                subj = Clipper2Lib.Clipper.Union(subjects, rule);
                clip = Clipper2Lib.Clipper.Union(clips, ToFillRule(clipFillType));
                rule = FillRule.NonZero;
            }
            Clipper64 clipper = new Clipper64();
            clipper.AddSubject(subj);
            clipper.AddClip(clip);
            Paths64 result = new Paths64();
            if (!clipper.Execute(ToClipType(clipType), rule, result))
                return false;
            foreach (Path64 path in result)
                solution.Add(FromPath64(path));
            return true;
        }

        /// <summary>
        /// Removes vertices within distance of an adjacent vertex, vertices whose neighbours are within distance
        /// of each other (with one of those neighbours) and vertices within distance of the line through their
        /// neighbours. A polygon left with fewer than 3 vertices becomes empty; the list keeps its count.
        /// </summary>
        public static List<List<IntPoint>> CleanPolygons(List<List<IntPoint>> polys, double distance = 1.415)
        {
            double d2 = distance * distance;
            List<List<IntPoint>> result = new List<List<IntPoint>>(polys.Count);
            foreach (List<IntPoint> poly in polys)
            {
                List<IntPoint> pts = new List<IntPoint>(poly);
                int i = 0, unchanged = 0;
                while (pts.Count >= 3 && unchanged < pts.Count)
                {
                    int n = pts.Count;
                    int prev = (i + n - 1) % n, next = (i + 1) % n;
                    if (DistSqr(pts[i], pts[prev]) <= d2)
                    {
                        pts.RemoveAt(i);
                    }
                    else if (DistSqr(pts[prev], pts[next]) <= d2)
                    {
                        pts.RemoveAt(Math.Max(i, next));
                        pts.RemoveAt(Math.Min(i, next));
                    }
                    else if (LineDistSqr(pts[i], pts[prev], pts[next]) <= d2)
                    {
                        pts.RemoveAt(i);
                    }
                    else
                    {
                        i = next;
                        unchanged++;
                        continue;
                    }
                    i = 0;
                    unchanged = 0;
                }
                result.Add(pts.Count < 3 ? new List<IntPoint>() : pts);
            }
            return result;
        }

        static double DistSqr(IntPoint a, IntPoint b)
        {
            double dx = a.X - b.X, dy = a.Y - b.Y;
            return dx * dx + dy * dy;
        }

        static double LineDistSqr(IntPoint p, IntPoint a, IntPoint b)
        {
            double cross = (double)(b.X - a.X) * (p.Y - a.Y) - (double)(b.Y - a.Y) * (p.X - a.X);
            return cross * cross / DistSqr(a, b);
        }

        /// <summary>Signed area: positive for counter-clockwise polygons (Y up), negative for clockwise.</summary>
        public static double Area(List<IntPoint> poly)
        {
            return Clipper2Lib.Clipper.Area(ToPath64(poly));
        }

        /// <summary>True when the area is not negative (outer polygons of a result; holes give false).</summary>
        public static bool Orientation(List<IntPoint> poly)
        {
            return Area(poly) >= 0;
        }

        static Path64 ToPath64(List<IntPoint> path)
        {
            Path64 result = new Path64(path.Count);
            foreach (IntPoint p in path)
                result.Add(new Point64(p.X, p.Y));
            return result;
        }

        static List<IntPoint> FromPath64(Path64 path)
        {
            List<IntPoint> result = new List<IntPoint>(path.Count);
            foreach (Point64 p in path)
                result.Add(new IntPoint(p.X, p.Y));
            return result;
        }

        static FillRule ToFillRule(PolyFillType type)
        {
            switch (type)
            {
                case PolyFillType.pftNonZero: return FillRule.NonZero;
                case PolyFillType.pftPositive: return FillRule.Positive;
                case PolyFillType.pftNegative: return FillRule.Negative;
                default: return FillRule.EvenOdd;
            }
        }

        static Clipper2Lib.ClipType ToClipType(ClipType type)
        {
            switch (type)
            {
                case ClipType.ctUnion: return Clipper2Lib.ClipType.Union;
                case ClipType.ctDifference: return Clipper2Lib.ClipType.Difference;
                case ClipType.ctXor: return Clipper2Lib.ClipType.Xor;
                default: return Clipper2Lib.ClipType.Intersection;
            }
        }
    }
}
