// Stand-in for the Unity engine: types and namespaces the game's code only names (GUIContent, UnityEngine.Playables).
namespace UnityEngine
{
    public class GUIContent
    {
        public string text { get; set; } = string.Empty;
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
    }
}

namespace UnityEngine.Playables
{
    // A type-less namespace would not exist in this assembly; the marker makes the import resolve.
    static class ImportedNamespaceMarker { }
}
