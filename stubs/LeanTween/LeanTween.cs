// Stand-in for LeanTween (DentedPixel): the game's files only import the namespace.
namespace DentedPixel
{
    // A type-less namespace would not exist in this assembly; the marker makes the import resolve.
    static class ImportedNamespaceMarker { }
}
