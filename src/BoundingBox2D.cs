using ClipperLib;
using UnityEngine;

/// <summary>
/// An axis-aligned 2D box grown from points (Clipper integer points or Vector2).
/// </summary>
public class BoundingBox2D
{
    public Vector2 min;
    public Vector2 max;

    public void Init(IntPoint p)
    {
        Init(new Vector2(p.X, p.Y));
    }

    public void Init(Vector2 p)
    {
        min = p;
        max = p;
    }

    public void Encapsulate(IntPoint p)
    {
        Encapsulate(new Vector2(p.X, p.Y));
    }

    public void Encapsulate(Vector2 p)
    {
        min = Vector2.Min(min, p);
        max = Vector2.Max(max, p);
    }

    /// <summary>True when the boxes overlap or touch.</summary>
    public bool Intersect(BoundingBox2D other)
    {
        return min.x <= other.max.x && other.min.x <= max.x && min.y <= other.max.y && other.min.y <= max.y;
    }
}
