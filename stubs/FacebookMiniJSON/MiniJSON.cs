// Stand-in for the Facebook SDK's Facebook.MiniJSON: MultiplayerHelper only imports the namespace.
namespace Facebook.MiniJSON
{
    // A type-less namespace would not exist in this assembly; the marker makes the import resolve.
    static class ImportedNamespaceMarker { }
}
