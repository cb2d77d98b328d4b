// Stand-in for the video-ad SDK namespace GameVideoAD: the game only imports it.
namespace GameVideoAD
{
    // A type-less namespace would not exist in this assembly; the marker makes the import resolve.
    static class ImportedNamespaceMarker { }
}
