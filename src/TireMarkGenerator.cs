using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Leaves the skid marks of one tire: each time it is enabled (the car's effects turn it on for a
/// drift) it starts a new mark, a line on the ground under its tire with one point each time the
/// tire has moved minDistance.
/// </summary>
public class TireMarkGenerator : MonoBehaviour
{
    public TireController tire;
    public float minDistance = 0.5f;

    private LineRenderer line;
    private readonly List<Vector3> points = new List<Vector3>();

    void OnEnable()
    {
        points.Clear();
        line = new GameObject("Mark").AddComponent<LineRenderer>();
        line.transform.SetParent(transform, false);
        line.useWorldSpace = true;
    }

    void FixedUpdate()
    {
        if (tire == null || !tire.IsGrounded()) return;
        Vector3 p = tire.GroundPoint;
        if (points.Count > 0 && Vector3.Distance(points[points.Count - 1], p) < minDistance) return;
        points.Add(p);
        line.numPositions = points.Count;
        line.SetPositions(points.ToArray());
    }
}
