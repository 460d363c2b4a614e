// Replacement for the VRC package-manager library: project migrations.
using VRC.PackageManagement.Core.Types.Packages;

namespace VRC.PackageManagement.Core.Types;

public partial class UnityProject
{
    public static CancellationTokenSource UnityVersionMigrationCancellationSource { get; private set; } = new();

    private static bool _unityVersionMigrationRunning;

    private static readonly string[] MigrationExcludedFolders = { "Library", "Temp" };

    // The Unity version packages are picked for instead of the project's own (a migration's view), or null
    private string? TargetUnityVersion { get; init; }

    // A legacy project (no Packages/vpm-manifest.json), or its copy, gets a manifest and, for each official or curated
    // package whose legacy folders are in it, that package (newest version the project can take) in place of those folders
    public static Task<UnityProject?> MigrateLegacyProject(string path, bool inPlace) => Task.Run(() =>
    {
        try
        {
            var project = new UnityProject(inPlace ? path : CopyProject(path, "-Migrated"));
            VPMProjectManifest.Load(project.Path).Save(project.Path);
            var packageIds = Repos.Official.GetAll().Concat(Repos.Curated.GetAll()).Cast<VRCPackageManifest>()
                .Where(p => (p.legacyFolders ?? new()).Keys.Any(f => Directory.Exists(System.IO.Path.Combine(project.Path, f))))
                .Select(p => p.Id).Distinct();
            foreach (var packageId in packageIds)
            {
                if (project.AddVPMPackage(packageId, null)) continue;
                VRCLibLogger.LogError($"Failed to add {packageId} to {project.Path}");
                return null;
            }
            VPMProjectManifest.DeleteLegacyPackageFolders(project.Path);
            VRCLibLogger.LogInfo($"Migrated legacy project {path} to {project.Path}");
            return project;
        }
        catch (Exception e)
        {
            VRCLibLogger.LogError(e, "Failed to migrate legacy project {Path}", path);
            return null;
        }
    });

    // Moves each VPM dependency of the project, or of its copy, to the newest version Unity 2022 can take; the Unity 2022
    // editor that opens it then finishes the migration. A cancelled migration stops there and returns the project.
    public static Task<UnityProject?> Migrate2019ProjectTo2022(string path, bool inPlace)
    {
        UnityVersionMigrationCancellationSource = new();
        var token = UnityVersionMigrationCancellationSource.Token;
        _unityVersionMigrationRunning = true;
        return Task.Run(() =>
        {
            try
            {
                var project = new UnityProject(inPlace ? path : CopyProject(path, "-2022")) { TargetUnityVersion = "2022.3" };
                foreach (var packageId in VPMProjectManifest.Load(project.Path).dependencies.Keys)
                {
                    if (token.IsCancellationRequested) break;
                    if (project.AddVPMPackage(packageId, null)) continue;
                    VRCLibLogger.LogError($"Failed to move {packageId} of {project.Path} to a version for Unity 2022");
                    return null;
                }
                return project;
            }
            catch (Exception e)
            {
                VRCLibLogger.LogError(e, "Failed to migrate project {Path} to Unity 2022", path);
                return null;
            }
            finally
            {
                _unityVersionMigrationRunning = false;
            }
        });
    }

    public static bool IsUnityVersionMigrationRunning() => _unityVersionMigrationRunning;

    public static void CancelUnityVersionMigration() => UnityVersionMigrationCancellationSource.Cancel();

    // Copies the project, without Library/ and Temp/, beside it under its name with the suffix
    private static string CopyProject(string path, string suffix)
    {
        var target = path.TrimEnd('/', '\\') + suffix;
        if (Directory.Exists(target)) throw new IOException($"{target} already exists");
        Directory.CreateDirectory(target);
        foreach (var file in Directory.GetFiles(path))
            File.Copy(file, System.IO.Path.Combine(target, System.IO.Path.GetFileName(file)));
        foreach (var folder in Directory.GetDirectories(path).Where(d => !MigrationExcludedFolders.Contains(System.IO.Path.GetFileName(d))))
            Utilities.DirectoryCopy(folder, System.IO.Path.Combine(target, System.IO.Path.GetFileName(folder)), true);
        return target;
    }
}
