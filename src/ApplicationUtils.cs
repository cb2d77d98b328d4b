using UnityEngine;

public static class ApplicationUtils
{
    /// <summary>Quits the application (used when a forced update is refused).</summary>
    public static void KillApplication()
    {
        Application.Quit();
    }
}
