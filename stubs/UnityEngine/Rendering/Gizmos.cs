// Stand-in for the Unity engine's debug drawing (UnityEngine.Gizmos, GUILayout): editor and on-screen overlays; nothing is drawn.
namespace UnityEngine
{
    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;

        // Editor-only drawing: there is no scene view to draw into.
        public static void DrawLine(Vector3 from, Vector3 to) { }
    }

    public static class GUILayout
    {
        // Immediate-mode overlay: there is no screen to draw on.
        public static void Label(string text, params GUILayoutOption[] options) { }
    }

    public sealed class GUILayoutOption { }
}
