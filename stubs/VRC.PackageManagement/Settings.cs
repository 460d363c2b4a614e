// Replacement for the VRC package-manager library's settings.json model.
using Newtonsoft.Json;

namespace VRC.PackageManagement.Core;

public class Settings
{
    private static readonly object FileLock = new();

    public static JsonSerializerSettings JsonWriteOptions { get; } = new() { Formatting = Formatting.Indented, NullValueHandling = NullValueHandling.Ignore };
    public static JsonSerializerSettings JsonReadOptions { get; } = new() { ObjectCreationHandling = ObjectCreationHandling.Replace };

    public static event Action<Settings>? OnSettingsChanged;

    [JsonIgnore] public string? Path { get; set; }

    public bool allowPii;
    public bool trackCommunityRepos;
    public bool showPrereleasePackages;
    public string defaultProjectPath = "";
    public string projectBackupPath = "";
    public string pathToUnityHub = "";
    public string pathToUnityExe = "";
    public List<string> unityEditors = new();
    public List<string> userProjects = new();
    public Dictionary<string, string> preferredUnityEditors = new();
    public WindowSizeData windowSizeData = new();
    // Listing urls of the official and curated repositories (by default the stand-in repository server, stubs/repos)
    public string officialRepoUrl = "http://localhost:8765/official.json";
    public string curatedRepoUrl = "http://localhost:8765/curated.json";
    // Update feed (by default the stand-in repository server, stubs/repos)
    public string updateFeedUrl = "http://localhost:8765/updates/latest.json";
    public List<UserRepoSetting> userRepos = new();
    public List<string> userPackageFolders = new();

    public class WindowSizeData
    {
        public int x, y, width, height;
    }

    public class UserRepoSetting
    {
        public string url = "";
        public string id = "";
        public string name = "";
        public Dictionary<string, string>? headers;
    }

    public static Settings? Load()
    {
        var path = Constants.SettingsFilePath;
        lock (FileLock)
        {
            try
            {
                if (!File.Exists(path))
                {
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
                    File.WriteAllText(path, JsonConvert.SerializeObject(new Settings(), JsonWriteOptions));
                }
                var settings = JsonConvert.DeserializeObject<Settings>(File.ReadAllText(path), JsonReadOptions);
                if (settings == null) return null;
                settings.Path = path;
                return settings;
            }
            catch (Exception e)
            {
                VRCLibLogger.LogError($"Failed to read settings at {path}: {e.Message}");
                return null;
            }
        }
    }

    public void Save()
    {
        var path = Path ?? Constants.SettingsFilePath;
        lock (FileLock)
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonConvert.SerializeObject(this, JsonWriteOptions));
        }
        OnSettingsChanged?.Invoke(this);
    }

    public void AddProject(string path)
    {
        if (userProjects.Contains(path)) return;
        userProjects.Insert(0, path);
        Save();
    }

    public void RemoveProject(string path)
    {
        if (userProjects.Remove(path)) Save();
    }

    public void SortProjectToTop(string path)
    {
        userProjects.Remove(path);
        userProjects.Insert(0, path);
        Save();
    }

    public void AddLocalPackage(string packageFolder)
    {
        if (!userPackageFolders.Contains(packageFolder)) userPackageFolders.Add(packageFolder);
    }

    public void RemoveLocalPackage(string packageFolder) => userPackageFolders.Remove(packageFolder);
}
