// Replacement for the VRC package-manager library: the package manager's view of a Unity project.
using System.IO.Compression;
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

    private static readonly string[] BackupExcludedFolders = { "Library", "Temp", "Logs", "obj" };

    // zips the project (without Library/, Temp/, Logs/, obj/) into the backup folder from settings
    public Task<(bool success, string? backupPath)> MakeBackup() => Task.Run<(bool, string?)>(() =>
    {
        try
        {
            var backupFolder = Settings.Load()?.projectBackupPath;
            if (string.IsNullOrWhiteSpace(backupFolder)) backupFolder = System.IO.Path.Combine(Constants.DataFolder, "Backups");
            Directory.CreateDirectory(backupFolder);
            var zipPath = System.IO.Path.Combine(backupFolder, $"{System.IO.Path.GetFileName(Path.TrimEnd('/', '\\'))}-{DateTime.Now:yyyy-MM-dd-HH-mm-ss}.zip");
            using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
            foreach (var file in Directory.EnumerateFiles(Path, "*", SearchOption.AllDirectories))
            {
                var relativePath = System.IO.Path.GetRelativePath(Path, file);
                if (BackupExcludedFolders.Contains(relativePath.Split(System.IO.Path.DirectorySeparatorChar)[0])) continue;
                zip.CreateEntryFromFile(file, relativePath.Replace('\\', '/'));
            }
            VRCLibLogger.LogInfo($"Backed up project {Path} to {zipPath}");
            return (true, zipPath);
        }
        catch (Exception e)
        {
            VRCLibLogger.LogError(e, "Failed to back up project {Path}", Path);
            return (false, null);
        }
    });
}
