/*
 * Tests settings endpoints, the official, curated and user package lists, and user repositories.
 * Each test starts its own app and, where packages are needed, its own repository server; as using
 * declarations, they are disposed in reverse order, app before server. Names reduces an answer or
 * a bare array to "name@version" strings, and PackageTests uses it too.
 */
using static CreatorCompanion.Tests.TestApp;
using System.Text.Json;

namespace CreatorCompanion.Tests;

// Settings endpoints, package lists, user package folders, repositories (stand-in server stubs/repos)
public class RepoTests
{
    /// <summary>
    /// The community listing served by the local repository server, and the id that listing
    /// declares.
    /// </summary>
    const string Community = "http://localhost:8765/community.json", CommunityId = "com.weldaria.vpm-repos.community";

    // "name@version" of each package of an answer (or of a list of packages)
    internal static List<string> Names(JsonElement answer) =>
        (answer.ValueKind == JsonValueKind.Array ? answer : answer.GetProperty("data")).EnumerateArray().Select(p => p.GetProperty("name").GetString() + "@" + p.GetProperty("version").GetString()).ToList();

    [Fact]
    public void SettingsEndpointsWriteTheSettings()
    {
        using var app = new TestApp();
        var hub = Path.Combine(app.Home, "unityhub");
        // An empty file is enough: the hub path only has to exist, while a missing one is refused
        // below.
        File.WriteAllText(hub, "");
        Assert.True(Ok(app.Post("settings/pii", new { piiState = true })));
        Assert.True(Ok(app.Post("settings/trackCommunityRepos", new { trackCommunityReposState = true })));
        Assert.True(Ok(app.Post("settings/showPreReleasePackages", new { showPreReleasePackages = true })));
        Assert.True(Ok(app.Post("settings/defaultProjectsFolder", new { defaultProjectPath = "/projects" })));
        Assert.True(Ok(app.Post("settings/projectBackupPath", new { projectBackupPath = "/backups" })));
        Assert.True(Ok(app.Post("settings/pathToUnityHub", new { pathToUnityHub = hub })));
        // A blank hub path is answered with this message as its data.
        Assert.Equal("Path to Unity Hub cannot be empty", app.Post("settings/pathToUnityHub", new { pathToUnityHub = " " }).GetProperty("data").GetString());
        Assert.False(Ok(app.Post("settings/pathToUnityHub", new { pathToUnityHub = hub + "-missing" })));

        var settings = app.Get("settings").GetProperty("data");
        // The answer spells the key showPrereleasePackages, unlike showPreReleasePackages in the
        // request.
        Assert.True(settings.GetProperty("allowPii").GetBoolean() && settings.GetProperty("trackCommunityRepos").GetBoolean() && settings.GetProperty("showPrereleasePackages").GetBoolean());
        Assert.Equal("/projects /backups " + hub, string.Join(" ", new[] { "defaultProjectPath", "projectBackupPath", "pathToUnityHub" }.Select(k => settings.GetProperty(k).GetString())));
    }

    [Fact]
    public void OfficialAndCuratedListsStayWhenTheServerIsDown()
    {
        using var app = new TestApp();
        // The server runs only while the first two lists are fetched.
        using (new RepoServer())
        {
            // Pre-releases are hidden, so the beta of base is left out.
            Assert.Equal(new[] { "com.weldaria.base@1.0.0", "com.weldaria.base@1.1.0", "com.weldaria.avatars@1.0.0" }, Names(app.Get("packages/official")));
            Assert.Equal(new[] { "com.weldaria.legacy-tools@1.0.0", "com.weldaria.tools@1.0.0" }, Names(app.Get("packages/curated")));
        }
        app.Post("settings/showPreReleasePackages", new { showPreReleasePackages = true });
        // The server is down now, yet the beta shows up: the fetched lists were kept, only
        // filtered anew.
        Assert.Contains("com.weldaria.base@2.0.0-beta.1", Names(app.Get("packages/official")));
        Assert.Equal(2, Names(app.Get("packages/curated")).Count);
    }

    [Fact]
    public void UserPackageFoldersAreListedOnce()
    {
        using var app = new TestApp();
        var folder = Path.Combine(TestApp.RepoRoot, "stubs", "repos", "packages", "com.weldaria.tools", "1.0.0");
        app.Post("packages/user", new { packageFolder = folder });
        // Adding the same folder again still succeeds, but the next listing shows it only once.
        Assert.True(Ok(app.Post("packages/user", new { packageFolder = folder })));
        app.Post("packages/user", new { packageFolder = app.Home }); // no package.json: no package
        Assert.Equal(new[] { "com.weldaria.tools@1.0.0" }, Names(app.Get("packages/user")));
        Assert.True(Ok(app.Delete("packages/user", new { packageFolder = folder })));
        Assert.Empty(Names(app.Get("packages/user")));
    }

    [Fact]
    public void UserRepositoriesAreAddedListedAndRemoved()
    {
        using var server = new RepoServer();
        using var app = new TestApp();
        // Reads the listing's id without adding the repository.
        Assert.Equal(CommunityId, app.Get("packages/repos/info?url=" + Community).GetProperty("data").GetProperty("id").GetString());
        // Headers are sent along, so a repository that needs them can be reached.
        Assert.True(Ok(app.Post("packages/repos", new { url = Community, headers = new Dictionary<string, string> { ["X-Token"] = "t" } })));
        Assert.True(app.Get("packages/repos/exists?url=" + Community).GetProperty("data").GetBoolean());
        // Only user repositories are listed, so the community one is first and only.
        Assert.Equal(CommunityId, app.Get("packages/repos").GetProperty("data")[0].GetProperty("id").GetString());
        Assert.Equal(new[] { "com.weldaria.community-extras@1.0.0" }, Names(app.Get("packages/repos/packages?repo=" + CommunityId)));
        // Two repository ids separated by a comma: one community package plus the two curated ones
        // gives three.
        Assert.Equal(3, Names(app.Get($"packages/repos/packages?repos[]={CommunityId},com.weldaria.vpm-repos.curated")).Count);
        Assert.True(Ok(app.Delete("packages/repos", new { repoId = CommunityId })));
        Assert.False(app.Get("packages/repos/exists?url=" + Community).GetProperty("data").GetBoolean());
        // After removal no user repository is left.
        Assert.Empty(app.Get("packages/repos").GetProperty("data").EnumerateArray());
    }

    [Fact]
    public void RepositoryErrors()
    {
        using var server = new RepoServer();
        using var app = new TestApp();
        // An empty url, a value that is not a URL, a package manifest instead of a listing, and a
        // file the server does not have.
        var notListings = new[] { "", "nope", RepoServer.Url + "packages/com.weldaria.base/1.0.0/package.json", RepoServer.Url + "missing.json" };
        foreach (var url in notListings)
        {
            Assert.False(Ok(app.Get("packages/repos/info?url=" + url)));
            Assert.False(Ok(app.Post("packages/repos", new { url })));
        }
        // The url parameter is missing.
        Assert.False(Ok(app.Get("packages/repos/exists")));
        Assert.False(Ok(app.Post("packages/repos", new { url = RepoServer.Url + "official.json" }))); // its id is there
        Assert.True(Ok(app.Post("packages/repos", new { url = Community })));
        // The same repository cannot be added twice.
        Assert.False(Ok(app.Post("packages/repos", new { url = Community })));
        Assert.False(Ok(app.Delete("packages/repos", new { repoId = "com.unknown" })));
        Assert.False(Ok(app.Delete("packages/repos", new { repoId = "" })));
        // Only the community repository, added once, remains.
        Assert.Single(app.Get("packages/repos").GetProperty("data").EnumerateArray());
    }
}
