using System;
using System.Collections.Generic;

/// <summary>
/// An IComparer built from a comparison function.
/// </summary>
public class FuncComparer<T> : IComparer<T>
{
    private readonly Func<T, T, int> compare;

    public FuncComparer(Func<T, T, int> compare)
    {
        this.compare = compare;
    }

    public int Compare(T x, T y)
    {
        return compare(x, y);
    }
}
