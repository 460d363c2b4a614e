// Namespaces of the VRC package-manager library that the program imports but uses nothing from.
namespace VRC.PackageManagement.Resolver { internal static class NamespaceMarker { } }
namespace VRC.PackageManagement.Resolvers { internal static class NamespaceMarker { } }
namespace VRC.PackageManagement.Unity { internal static class NamespaceMarker { } }
namespace VRC.PackageManagement.Core.Types.Structs { internal static class NamespaceMarker { } }
