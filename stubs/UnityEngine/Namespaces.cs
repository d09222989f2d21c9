// Stand-in for the host engine (UnityEngine, Unity): namespaces the plug-in imports but uses nothing from.
namespace Unity.Profiling
{
    internal static class NamespaceMarker { }
}

namespace UnityEngine.Playables
{
    internal static class NamespaceMarker { }
}

namespace UnityEngine.Serialization
{
    internal static class NamespaceMarker { }
}

namespace UnityEngine.Events
{
    internal static class NamespaceMarker { }
}
