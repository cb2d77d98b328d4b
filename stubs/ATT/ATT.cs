// Stand-in for the App Tracking Transparency plugin (namespace ATT): the game only imports it.
namespace ATT
{
    // A type-less namespace would not exist in this assembly; the marker makes the import resolve.
    static class ImportedNamespaceMarker { }
}
