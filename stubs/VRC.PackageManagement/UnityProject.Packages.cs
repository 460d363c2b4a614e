// Replacement for the VRC package-manager library: packages of a Unity project.
using VRC.PackageManagement.Core.Types.Packages;
using VRC.PackageManagement.Core.Types.Providers;

namespace VRC.PackageManagement.Core.Types;

public partial class UnityProject
{
    public IVRCPackageProvider VPMProvider => throw new NotImplementedException();
    public bool AddVPMPackage(string packageId, string? version) => throw new NotImplementedException();
    public bool RemoveVPMPackage(string packageId) => throw new NotImplementedException();
    public IVRCPackage? GetLatestPackageVersion(string packageId) => throw new NotImplementedException();
    public object GetPackageChanges(string packageId, string packageVersion) => throw new NotImplementedException();
}
