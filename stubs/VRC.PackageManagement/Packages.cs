// Replacement for the VRC package-manager library: packages, repository listings and project manifests.
using System.Text.Json.Serialization;
using Newtonsoft.Json;
using SemVersion = SemanticVersioning.Version;

namespace VRC.PackageManagement.Core.Types.Packages;

// Serialized to the front end as the package manifest it is
[JsonDerivedType(typeof(VRCPackageManifest))]
public interface IVRCPackage
{
    string Id { get; }
}

// A package.json
public class VRCPackageManifest : IVRCPackage
{
    [Newtonsoft.Json.JsonIgnore] public string Id => name;
    public string name = "";
    public string displayName = "";
    public string version = "";
    public string? description;
    public string? unity;
    public string? url;
    public Dictionary<string, string>? vpmDependencies;
    public Dictionary<string, string>? legacyFolders;
    public List<string>? legacyPackages;

    // Where the package comes from: a user package folder, or its url fetched with its repository's headers
    internal string? LocalPath;
    internal Dictionary<string, string>? Headers;

    internal SemVersion SemVer => SemVersion.Parse(version, true);

    internal static VRCPackageManifest Read(string folder) =>
        JsonConvert.DeserializeObject<VRCPackageManifest>(File.ReadAllText(Path.Combine(folder, "package.json")))!;
}

public class VRCPackageVersionList
{
    public Dictionary<string, VRCPackageManifest> versions = new();
}

// A repository listing
public class VRCRepoList
{
    public string? name;
    public string? id;
    public string? url;
    public string? author;
    public Dictionary<string, VRCPackageVersionList>? packages;
}

// A project's Packages/vpm-manifest.json
public class VPMProjectManifest
{
    public Dictionary<string, Dependency> dependencies = new();
    public Dictionary<string, LockedDependency> locked = new();

    public class Dependency
    {
        public string version = "";
    }

    public class LockedDependency
    {
        public string version = "";
        public Dictionary<string, string>? dependencies;
    }

    public class ResolveResult
    {
        public string version = "";
        public bool available;
    }

    private static string FilePath(string projectPath) => Path.Combine(projectPath, "Packages", "vpm-manifest.json");

    internal static VPMProjectManifest Load(string projectPath) =>
        File.Exists(FilePath(projectPath)) ? JsonConvert.DeserializeObject<VPMProjectManifest>(File.ReadAllText(FilePath(projectPath)), Settings.JsonReadOptions)! : new VPMProjectManifest();

    internal void Save(string projectPath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath(projectPath))!);
        File.WriteAllText(FilePath(projectPath), JsonConvert.SerializeObject(this, Settings.JsonWriteOptions));
    }

    public static void DeleteLegacyPackageFolders(string projectPath)
    {
        var project = new UnityProject(projectPath);
        foreach (VRCPackageManifest package in project.VPMProvider.GetAll())
        {
            foreach (var folder in (package.legacyFolders ?? new()).Keys.Select(f => Path.Combine(projectPath, f)).Where(Directory.Exists))
                Directory.Delete(folder, true);
            foreach (var legacyPackage in package.legacyPackages ?? new())
                project.RemoveVPMPackage(legacyPackage);
        }
    }

    public static bool ResolveIsNeeded(string projectPath)
    {
        var project = new UnityProject(projectPath);
        return Load(projectPath).locked.Keys.Any(id => !project.IsInstalled(id));
    }

    public static bool CanResolveProject(string projectPath, out Dictionary<string, ResolveResult>? results, bool allPackages)
    {
        var project = new UnityProject(projectPath);
        var manifest = Load(projectPath);
        var wanted = manifest.locked.ToDictionary(l => l.Key, l => l.Value.version);
        if (allPackages)
            foreach (var (id, dependency) in manifest.dependencies)
                wanted.TryAdd(id, dependency.version);
        results = wanted.ToDictionary(w => w.Key, w => new ResolveResult { version = w.Value, available = project.Pick(w.Key, w.Value) != null });
        return results.Values.All(r => r.available);
    }

    public static bool Resolve(string projectPath) => InstallLocked(projectPath, false);

    public static bool CleanUpUnavailablePackages(string projectPath)
    {
        var project = new UnityProject(projectPath);
        var manifest = Load(projectPath);
        var providers = Repos.All.ToList();
        foreach (var id in manifest.locked.Keys.Concat(manifest.dependencies.Keys).Where(id => !project.IsInstalled(id) && !providers.Any(r => r.HasPackage(id))).ToList())
        {
            manifest.dependencies.Remove(id);
            manifest.locked.Remove(id);
        }
        manifest.Save(projectPath);
        return true;
    }

    public static bool Reinstall(string projectPath) => InstallLocked(projectPath, true);

    // Installs the locked packages (all of them, or those missing from Packages/) at their locked versions
    private static bool InstallLocked(string projectPath, bool all)
    {
        var project = new UnityProject(projectPath);
        var manifest = Load(projectPath);
        var packages = manifest.locked.Where(l => all || !project.IsInstalled(l.Key)).Select(l => project.Pick(l.Key, l.Value.version)).ToList();
        return !packages.Contains(null) && project.Install(packages!, manifest);
    }
}
