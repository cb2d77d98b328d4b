using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The racing line: points PointInterval world units apart around one lap. Cars find their
/// progress by the closest point; points marked noBoost keep bots from boosting there.
/// </summary>
public class TrackSpline : MonoBehaviour
{
    [Serializable]
    public class SplinePoint
    {
        public Vector3 pos;
        public bool noBoost;
    }

    public List<SplinePoint> RealPoints = new List<SplinePoint>();
    public float PointInterval = 2f;

    /// <summary>The point at index; with loop, an index past the end wraps around the lap.</summary>
    public SplinePoint GetPointWithIndex(int index, bool loop)
    {
        int count = RealPoints.Count;
        index = loop ? ((index % count) + count) % count : Mathf.Clamp(index, 0, count - 1);
        return RealPoints[index];
    }

    /// <summary>
    /// The index closest to position among from-window .. from+window, wrapping at the lap end.
    /// </summary>
    public int GetClosestIndex(Vector3 position, int from, int window)
    {
        int count = RealPoints.Count;
        int best = from;
        float bestDist = float.MaxValue;
        for (int i = from - window; i <= from + window; i++)
        {
            int index = ((i % count) + count) % count;
            float dist = (RealPoints[index].pos - position).sqrMagnitude;
            if (dist < bestDist)
            {
                bestDist = dist;
                best = index;
            }
        }
        return best;
    }

    /// <summary>True where bots must not boost.</summary>
    public bool CheckForBoostPoint(int index)
    {
        return GetPointWithIndex(index, true).noBoost;
    }
}
