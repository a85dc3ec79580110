// Stand-in for the other namespaces of Febucci's Text Animator for Unity that the game imports but takes no
// type from (Febucci.UI.Core.Parsing, .Effects, .Styles, .Examples): each needs a type to exist.
namespace Febucci.UI.Core.Parsing { internal static class NamespaceMarker { } }
namespace Febucci.UI.Effects { internal static class NamespaceMarker { } }
namespace Febucci.UI.Styles { internal static class NamespaceMarker { } }
namespace Febucci.UI.Examples { internal static class NamespaceMarker { } }
