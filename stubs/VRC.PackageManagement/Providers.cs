// Replacement for the VRC package-manager library: package providers (remote repositories, local folders).
using VRC.PackageManagement.Core.Types.Packages;

namespace VRC.PackageManagement.Core.Types.Providers;

public interface IVRCPackageProvider
{
    List<IVRCPackage> GetAll();
    bool HasPackage(string packageId);
}

public class VPMPackageProvider : IVRCPackageProvider
{
    public VRCRepoList Repo => throw new NotImplementedException();
    public void Refresh() => throw new NotImplementedException();
    public static Task<VRCRepoList?> GetRepoList(Uri url, Dictionary<string, string>? headers) => throw new NotImplementedException();
    public List<IVRCPackage> GetAll() => throw new NotImplementedException();
    public bool HasPackage(string packageId) => throw new NotImplementedException();
}

public class LocalFolderPackageProvider : IVRCPackageProvider
{
    public List<IVRCPackage> GetAll() => throw new NotImplementedException();
    public bool HasPackage(string packageId) => throw new NotImplementedException();
}
