// Part of the stand-in for the Unity engine (not Unity): namespaces the code only names in a using directive.
namespace UnityEngine.Networking { internal static class NamespaceAnchor { } }
namespace UnityEngine.Scripting { internal static class NamespaceAnchor { } }
namespace UnityEngine.Profiling { internal static class NamespaceAnchor { } }
namespace UnityEngine.Diagnostics { internal static class NamespaceAnchor { } }
namespace UnityEngine.Audio { internal static class NamespaceAnchor { } }
