using UnityEngine;

/// <summary>
/// The in-game debug console's log: every line goes to the Unity log.
/// </summary>
public static class CustomConsole
{
    public static void Log(string message, bool show = true)
    {
        Debug.Log("[Console] " + message);
    }
}
