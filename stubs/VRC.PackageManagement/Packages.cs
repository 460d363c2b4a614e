// Replacement for the VRC package-manager library: packages, repository listings and project manifests.
namespace VRC.PackageManagement.Core.Types.Packages;

public interface IVRCPackage
{
    string Id { get; }
}

public class VRCPackageManifest : IVRCPackage
{
    public string Id => throw new NotImplementedException();
    public List<string>? legacyPackages;
}

public class VRCRepoList
{
}

public class VPMProjectManifest
{
    public class ResolveResult
    {
    }

    public static void DeleteLegacyPackageFolders(string projectPath) => throw new NotImplementedException();
    public static bool ResolveIsNeeded(string projectPath) => throw new NotImplementedException();
    public static bool CanResolveProject(string projectPath, out Dictionary<string, ResolveResult>? results, bool allPackages) => throw new NotImplementedException();
    public static bool Resolve(string projectPath) => throw new NotImplementedException();
    public static bool CleanUpUnavailablePackages(string projectPath) => throw new NotImplementedException();
    public static bool Reinstall(string projectPath) => throw new NotImplementedException();
}
