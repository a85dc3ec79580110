// Stand-in for Unity's Unity.Collections package: the game imports the namespace but takes no type from it,
// and a namespace needs a type to exist.
namespace Unity.Collections { internal static class NamespaceMarker { } }
