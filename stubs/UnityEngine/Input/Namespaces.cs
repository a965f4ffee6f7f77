// Stand-in for Unity's Netcode and Collections packages: the game only imports these namespaces, so they merely exist.
namespace Unity.Netcode
{
    internal static class NetcodeNamespace { }
}

namespace Unity.Collections
{
    internal static class CollectionsNamespace { }
}
