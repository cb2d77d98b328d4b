// Stand-in for the CMPlay GDPR consent SDK wrapper (CMPGDPRUtilsHelp): consent state the host sets; by default an enforcing country without consent.
using UnityEngine;

public static class CMPGDPRUtilsHelp
{
    static bool enforcedCountry = true;
    static bool agreed;

    public static bool checkIsGDPREnforcedCountry()
    {
        return enforcedCountry;
    }

    public static bool checkIfGDPRAgreedAdStayInformed()
    {
        return agreed;
    }

    /// <summary>Stand-in-only, for the host (example, tests): whether the device is in a GDPR-enforcing country (default true).</summary>
    public static void SetEnforcedCountry(bool enforced)
    {
        enforcedCountry = enforced;
    }

    /// <summary>Stand-in-only, for the host (example, tests): whether the player has agreed (default false).</summary>
    public static void SetAgreed(bool value)
    {
        agreed = value;
        Debug.Log("[CMPGDPR] consent " + (value ? "given" : "withdrawn"));
    }
}
