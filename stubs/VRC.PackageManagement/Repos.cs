// Replacement for the VRC package-manager library: the official, curated and user repositories.
using VRC.PackageManagement.Core.Types.Providers;

namespace VRC.PackageManagement.Core;

public static class Repos
{
    public static IVRCPackageProvider Official => throw new NotImplementedException();
    public static IVRCPackageProvider Curated => throw new NotImplementedException();
    public static IEnumerable<IVRCPackageProvider> User => throw new NotImplementedException();
    public static bool AddRepo(Uri url, Dictionary<string, string>? headers) => throw new NotImplementedException();
    public static bool RemoveRepo(string repoId) => throw new NotImplementedException();
    public static bool UserRepoExists(Uri url) => throw new NotImplementedException();
    public static VPMPackageProvider? GetRepo(string repoId) => throw new NotImplementedException();
}
