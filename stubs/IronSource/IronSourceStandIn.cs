// Stand-in for the ironSource ads SDK: the stand-in-only switch a test's own call sets (no fill by default).
public static class IronSourceStandIn
{
    /// <summary>Whether ads fill. False until a test's own SetFill(true).</summary>
    public static bool Fill { get; private set; }

    /// <summary>Credits the offer wall has given so far.</summary>
    public static int TotalCredits { get; internal set; }

    /// <summary>Test-only: gives (or takes away) a fill; after init the SDK reports the new availability on the next frame.</summary>
    public static void SetFill(bool fill)
    {
        Fill = fill;
        if (IronSource.Agent.initialized)
            IronSourceEvents.PostAvailability();
    }

    /// <summary>Test-only: back to a fresh, uninitialised SDK with no fill.</summary>
    public static void Reset()
    {
        Fill = false;
        TotalCredits = 0;
        IronSource.Agent.initialized = false;
        IronSource.Agent.initializedUnits.Clear();
        IronSourceEvents.Clear();
    }

    internal static IronSourceError NoFillError()
    {
        return new IronSourceError(509, "no fill");
    }
}
