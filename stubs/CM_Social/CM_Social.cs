// Stand-in for the CMPlay social SDK (namespace CM_Social): the game only imports it.
namespace CM_Social
{
    // A type-less namespace would not exist in this assembly; the marker makes the import resolve.
    static class ImportedNamespaceMarker { }
}
