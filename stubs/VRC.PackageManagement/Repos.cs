// Replacement for the VRC package-manager library: the official, curated and user repositories.
using VRC.PackageManagement.Core.Types.Providers;

namespace VRC.PackageManagement.Core;

public static class Repos
{
    public static IVRCPackageProvider Official => new VPMPackageProvider(Settings.Load()!.officialRepoUrl, null);
    public static IVRCPackageProvider Curated => new VPMPackageProvider(Settings.Load()!.curatedRepoUrl, null);

    // Each user repository, then the user package folders
    public static IEnumerable<IVRCPackageProvider> User
    {
        get
        {
            var settings = Settings.Load()!;
            return settings.userRepos.Select(r => (IVRCPackageProvider)new VPMPackageProvider(r.url, r.headers))
                .Append(new LocalFolderPackageProvider(settings.userPackageFolders)).ToList();
        }
    }

    // Every place packages come from
    internal static IEnumerable<IVRCPackageProvider> All => new[] { Official, Curated }.Concat(User);

    public static bool AddRepo(Uri url, Dictionary<string, string>? headers)
    {
        var repo = VPMPackageProvider.GetRepoList(url, headers).Result;
        if (repo == null || UserRepoExists(url) || GetRepo(repo.id!) != null) return false;
        new VPMPackageProvider(url.ToString(), headers).Keep(repo);
        var settings = Settings.Load()!;
        settings.userRepos.Add(new Settings.UserRepoSetting { url = url.ToString(), id = repo.id!, name = repo.name ?? "", headers = headers });
        settings.Save();
        return true;
    }

    public static bool RemoveRepo(string repoId)
    {
        var settings = Settings.Load()!;
        if (settings.userRepos.RemoveAll(r => r.id == repoId) == 0) return false;
        settings.Save();
        return true;
    }

    public static bool UserRepoExists(Uri url) => Settings.Load()!.userRepos.Any(r => new Uri(r.url) == url);

    public static VPMPackageProvider? GetRepo(string repoId) => All.OfType<VPMPackageProvider>().FirstOrDefault(r => r.Repo.id == repoId);
}
