// Replacement for the VRC package-manager library: the package manager's view of a Unity project.
using VRC.PackageManagement.Core.Types.Packages;
using VRC.PackageManagement.Core.Types.Providers;

namespace VRC.PackageManagement.Core.Types;

public partial class UnityProject
{
    public UnityProject(string path)
    {
        Path = path;
        valid = Utilities.FolderIsUnityProject(path);
    }

    public string Path { get; }

    public bool valid { get; }

    public Task<(bool success, string? backupPath)> MakeBackup() => throw new NotImplementedException();
}
