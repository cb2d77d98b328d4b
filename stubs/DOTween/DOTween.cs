// Stand-in for DOTween (DG.Tweening): the game's files only import the namespace.
namespace DG.Tweening
{
    // A type-less namespace would not exist in this assembly; the marker makes the import resolve.
    static class ImportedNamespaceMarker { }
}
