// Replacement for the VRC package-manager library: packages of a Unity project.
using System.IO.Compression;
using VRC.PackageManagement.Core.Types.Packages;
using VRC.PackageManagement.Core.Types.Providers;
using SemRange = SemanticVersioning.Range;

namespace VRC.PackageManagement.Core.Types;

public partial class UnityProject
{
    // What adding a package version would do: packages to install (id -> version), to update (id -> from, to), and
    // conflicts (package id -> its dependencies that would be left outside its range or can't be found)
    public class PackageChanges
    {
        public Dictionary<string, string> install = new();
        public Dictionary<string, Update> update = new();
        public Dictionary<string, List<string>> conflicts = new();

        public record Update(string from, string to);
    }

    // The installed packages: Packages/<id>/ folders with their package.json
    public IVRCPackageProvider VPMProvider =>
        new LocalFolderPackageProvider(Directory.Exists(PackagesPath) ? Directory.GetDirectories(PackagesPath) : Array.Empty<string>());

    private string PackagesPath => System.IO.Path.Combine(Path, "Packages");

    internal bool IsInstalled(string packageId) => File.Exists(System.IO.Path.Combine(PackagesPath, packageId, "package.json"));

    // m_EditorVersion in ProjectSettings/ProjectVersion.txt ("2022.3.22f1"), "" when there is none
    public string UnityVersion
    {
        get
        {
            var file = System.IO.Path.Combine(Path, "ProjectSettings", "ProjectVersion.txt");
            var line = File.Exists(file) ? File.ReadLines(file).FirstOrDefault(l => l.StartsWith("m_EditorVersion:")) : null;
            return line?.Substring("m_EditorVersion:".Length).Trim() ?? "";
        }
    }

    public bool AddVPMPackage(string packageId, string? version)
    {
        var manifest = VPMProjectManifest.Load(Path);
        if (!Plan(packageId, version, manifest, out var plan, new())) return false;
        manifest.dependencies[packageId] = new VPMProjectManifest.Dependency { version = plan[packageId].version };
        return Install(plan.Values.ToList(), manifest);
    }

    public bool RemoveVPMPackage(string packageId)
    {
        if (!Directory.Exists(System.IO.Path.Combine(PackagesPath, packageId))) return false;
        Directory.Delete(System.IO.Path.Combine(PackagesPath, packageId), true);
        var manifest = VPMProjectManifest.Load(Path);
        manifest.dependencies.Remove(packageId);
        manifest.locked.Remove(packageId);
        manifest.Save(Path);
        return true;
    }

    public IVRCPackage? GetLatestPackageVersion(string packageId) => Pick(packageId, "*");

    public object GetPackageChanges(string packageId, string packageVersion)
    {
        var changes = new PackageChanges();
        var manifest = VPMProjectManifest.Load(Path);
        Plan(packageId, packageVersion, manifest, out var plan, changes.conflicts);
        foreach (var package in plan.Values)
        {
            if (!manifest.locked.TryGetValue(package.Id, out var locked)) changes.install[package.Id] = package.version;
            else if (locked.version != package.version) changes.update[package.Id] = new PackageChanges.Update(locked.version, package.version);
        }
        foreach (var (id, locked) in manifest.locked.Where(l => !plan.ContainsKey(l.Key)))
            foreach (var (dependency, range) in locked.dependencies ?? new())
                if (plan.TryGetValue(dependency, out var package) && !Satisfies(range, package.version))
                    AddConflict(changes.conflicts, id, dependency);
        return changes;
    }

    // The versions of a package the project can take: pre-releases only while showPrereleasePackages is set,
    // none made for a newer Unity than the project's; from the official, curated and user repositories and user package folders
    internal List<VRCPackageManifest> Candidates(string packageId)
    {
        var showPrerelease = Settings.Load()!.showPrereleasePackages;
        var projectUnity = MinorUnityVersion(TargetUnityVersion ?? UnityVersion);
        return Repos.All.SelectMany(r => r.GetAll()).Cast<VRCPackageManifest>()
            .Where(p => p.Id == packageId && (showPrerelease || !p.SemVer.IsPreRelease) && !(MinorUnityVersion(p.unity) > projectUnity)).ToList();
    }

    // "2022.3.22f1" -> 2022.3
    private static System.Version? MinorUnityVersion(string? unity) =>
        System.Version.TryParse(string.Join('.', (unity ?? "").Split('.').Take(2)), out var version) ? version : null;

    // The newest version inside a range that the project can take, or null
    internal VRCPackageManifest? Pick(string packageId, string range) =>
        Candidates(packageId).Where(p => Satisfies(range, p.version)).MaxBy(p => p.SemVer);

    private static bool Satisfies(string range, string version) => new SemRange(range, true).IsSatisfied(SemanticVersioning.Version.Parse(version, true), true);

    private static void AddConflict(Dictionary<string, List<string>> conflicts, string packageId, string dependency)
    {
        if (!conflicts.TryGetValue(packageId, out var list)) conflicts[packageId] = list = new();
        list.Add(dependency);
    }

    // The package (that version, or the newest the project can take) with its dependencies in turn: the newest inside each
    // range unless the locked version is inside it. False when one can't be found; conflicts get what can't be had.
    internal bool Plan(string packageId, string? version, VPMProjectManifest manifest, out Dictionary<string, VRCPackageManifest> plan, Dictionary<string, List<string>> conflicts)
    {
        plan = new();
        var found = true;
        var wanted = new Queue<(string by, string id, string range)>();
        wanted.Enqueue((packageId, packageId, version ?? "*"));
        while (wanted.TryDequeue(out var w))
        {
            if (plan.TryGetValue(w.id, out var planned))
            {
                if (!Satisfies(w.range, planned.version)) AddConflict(conflicts, w.by, w.id);
                continue;
            }
            if (w.id != packageId && manifest.locked.TryGetValue(w.id, out var locked) && Satisfies(w.range, locked.version)) continue;
            var package = Pick(w.id, w.range);
            if (package == null)
            {
                AddConflict(conflicts, w.by, w.id);
                found = false;
                continue;
            }
            plan[w.id] = package;
            foreach (var (id, range) in package.vpmDependencies ?? new())
                wanted.Enqueue((w.id, id, range));
        }
        return found;
    }

    // Fetches every package first (zip from its repository, or its user package folder), then unpacks each into
    // Packages/<id>/ in place of what was there and locks it; false, changing nothing, when one can't be fetched
    internal bool Install(List<VRCPackageManifest> packages, VPMProjectManifest manifest)
    {
        var zips = new Dictionary<VRCPackageManifest, ZipArchive>();
        foreach (var package in packages.Where(p => p.LocalPath == null))
        {
            try
            {
                zips[package] = new ZipArchive(new MemoryStream(VPMPackageProvider.Download(new Uri(package.url!), package.Headers).Result));
            }
            catch (Exception e)
            {
                VRCLibLogger.LogError($"Failed to fetch {package.Id}@{package.version} from {package.url}: {e.Message}");
                return false;
            }
        }
        foreach (var package in packages)
        {
            var folder = System.IO.Path.Combine(PackagesPath, package.Id);
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            if (package.LocalPath != null) Utilities.DirectoryCopy(package.LocalPath, folder, true);
            else zips[package].ExtractToDirectory(folder);
            manifest.locked[package.Id] = new VPMProjectManifest.LockedDependency { version = package.version, dependencies = package.vpmDependencies };
        }
        manifest.Save(Path);
        return true;
    }
}
