using System.Collections.Generic;

/// <summary>Average, minimum and maximum of a series of int samples (ping ms).</summary>
public class Stats
{
    public float avg;
    public int min;
    public int max;

    private readonly List<int> values = new List<int>();

    public void AddValue(int value)
    {
        values.Add(value);
    }

    /// <summary>Fills avg, min and max (all 0 without samples) and returns this.</summary>
    public Stats Calculate()
    {
        avg = 0;
        min = values.Count > 0 ? int.MaxValue : 0;
        max = 0;
        foreach (int v in values)
        {
            avg += v;
            min = System.Math.Min(min, v);
            max = System.Math.Max(max, v);
        }
        if (values.Count > 0)
        {
            avg /= values.Count;
        }
        return this;
    }

    public override string ToString()
    {
        return "avg " + avg.ToString("0.0") + " min " + min + " max " + max + " (" + values.Count + ")";
    }
}
