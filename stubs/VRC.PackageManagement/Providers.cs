// Replacement for the VRC package-manager library: package providers (remote repositories, local folders).
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using VRC.PackageManagement.Core.Types.Packages;

namespace VRC.PackageManagement.Core.Types.Providers;

public interface IVRCPackageProvider
{
    List<IVRCPackage> GetAll();
    bool HasPackage(string packageId);
}

// A repository: its listing, fetched from its url (with its headers) and cached in the data folder
public class VPMPackageProvider : IVRCPackageProvider
{
    private static readonly HttpClient Http = new();
    private readonly Uri _url;
    private readonly Dictionary<string, string>? _headers;
    private VRCRepoList? _repo;

    public VPMPackageProvider(string url, Dictionary<string, string>? headers)
    {
        _url = new Uri(url);
        _headers = headers;
    }

    private string CachePath => Path.Combine(Constants.DataFolder, "Repos", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_url.ToString())))[..16] + ".json");

    public VRCRepoList Repo
    {
        get
        {
            if (_repo == null && File.Exists(CachePath)) _repo = JsonConvert.DeserializeObject<VRCRepoList>(File.ReadAllText(CachePath));
            if (_repo == null) Refresh();
            return _repo ?? new VRCRepoList { url = _url.ToString() };
        }
    }

    public void Refresh()
    {
        var repo = GetRepoList(_url, _headers).Result;
        if (repo != null) Keep(repo);
    }

    internal void Keep(VRCRepoList repo)
    {
        _repo = repo;
        Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
        File.WriteAllText(CachePath, JsonConvert.SerializeObject(repo, Settings.JsonWriteOptions));
    }

    public static async Task<VRCRepoList?> GetRepoList(Uri url, Dictionary<string, string>? headers)
    {
        try
        {
            var repo = JsonConvert.DeserializeObject<VRCRepoList>(Encoding.UTF8.GetString(await Download(url, headers)));
            if (repo?.packages == null) return null;
            repo.id ??= url.ToString();
            foreach (var package in repo.packages.Values.SelectMany(p => p.versions.Values).Where(p => p.url != null))
                package.url = new Uri(url, package.url).ToString();
            return repo;
        }
        catch (Exception e)
        {
            VRCLibLogger.LogWarning($"Failed to load the repository listing at {url}: {e.Message}");
            return null;
        }
    }

    internal static async Task<byte[]> Download(Uri url, Dictionary<string, string>? headers)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        foreach (var (name, value) in headers ?? new()) request.Headers.Add(name, value);
        using var response = await Http.SendAsync(request);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync();
    }

    public List<IVRCPackage> GetAll()
    {
        var showPrerelease = Settings.Load()!.showPrereleasePackages;
        return (Repo.packages ?? new()).Values.SelectMany(p => p.versions.Values).Where(p => showPrerelease || !p.SemVer.IsPreRelease)
            .Select(p => { p.Headers = _headers; return (IVRCPackage)p; }).ToList();
    }

    public bool HasPackage(string packageId) => Repo.packages?.ContainsKey(packageId) == true;
}

// Package folders (each folder holding a package.json is a package)
public class LocalFolderPackageProvider : IVRCPackageProvider
{
    private readonly IEnumerable<string> _folders;

    public LocalFolderPackageProvider(IEnumerable<string> folders) => _folders = folders;

    public List<IVRCPackage> GetAll() => _folders.Where(f => File.Exists(Path.Combine(f, "package.json")))
        .Select(f => { var p = VRCPackageManifest.Read(f); p.LocalPath = f; return (IVRCPackage)p; }).ToList();

    public bool HasPackage(string packageId) => GetAll().Any(p => p.Id == packageId);
}
