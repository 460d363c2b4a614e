/*
 * Tests the project package endpoints against the local repository server, with one app shared by
 * the whole class. Each test makes its own project in a fresh GUID-named folder, so the shared
 * app's growing project list never mixes tests. The tests add, remove, preview, resolve, clean up
 * and reinstall packages, then check vpm-manifest.json and the Packages folder; Locked turns the
 * manifest's locked section into one sorted "id@version" string. The pre-release setting is
 * app-wide, so the test that turns it on turns it off again at its end.
 */
using System.Text.Json;
using static CreatorCompanion.Tests.TestApp;
using static CreatorCompanion.Tests.RepoTests;

namespace CreatorCompanion.Tests;

public sealed class PackageFixture : IDisposable
{
    public RepoServer Server { get; } = new();
    public TestApp App { get; } = new();

    public void Dispose()
    {
        App.Dispose();
        Server.Dispose();
    }
}

// Project packages, with the stand-in repository server (stubs/repos)
public class PackageTests(PackageFixture fixture) : IClassFixture<PackageFixture>
{
    const string Base = "com.weldaria.base", Avatars = "com.weldaria.avatars";
    TestApp App => fixture.App;

    (string path, string id) NewProject(string unity = "2022.3.22f1")
    {
        // The "N" format gives 32 hex digits without dashes, so each project folder name is
        // unique.
        var path = TestApp.MakeUnityProject(Path.Combine(App.Home, Guid.NewGuid().ToString("N")), unity);
        App.Post("projects/existing", new { projectPath = path });
        var project = App.Get("projects").GetProperty("data").EnumerateArray().First(p => p.GetProperty("Path").GetString() == path);
        return (path, project.GetProperty("ProjectId").GetString()!);
    }

    static string Manifest(string path) => File.ReadAllText(Path.Combine(path, "Packages", "vpm-manifest.json"));

    // locked packages: "id@version ..."
    static string Locked(string path) => string.Join(" ", JsonDocument.Parse(Manifest(path)).RootElement.GetProperty("locked").EnumerateObject()
        .Select(p => p.Name + "@" + p.Value.GetProperty("version").GetString()).Order());

    /// <summary>
    /// A null version is sent as JSON null; the range test shows the server then picks the newest
    /// fitting version.
    /// </summary>
    JsonElement Add(string id, string package, string? version = null) => App.Post("projects/packages", new { projectId = id, packageId = package, version });

    /// <summary>
    /// The version comes from the answer's data object and depends on the project's Unity version
    /// and the pre-release setting.
    /// </summary>
    string? Latest(string id, string package) => App.Get($"projects/packages/latest?projectId={id}&packageId={package}").GetProperty("data").GetProperty("version").GetString();

    void ShowPreRelease(bool show) => App.Post("settings/showPreReleasePackages", new { showPreReleasePackages = show });

    [Fact]
    public void AddingInstallsDependenciesAndRemovingDeletes()
    {
        var (path, id) = NewProject();
        // Only previews the changes: the install map lists the requested package and its
        // dependency at the version that would be chosen.
        var changes = App.Get($"projects/packages/changes?projectId={id}&packageId={Avatars}&packageVersion=1.0.0").GetProperty("data");
        Assert.Equal("{\"com.weldaria.avatars\":\"1.0.0\",\"com.weldaria.base\":\"1.1.0\"}", changes.GetProperty("install").GetRawText());
        // The preview wrote nothing, so the project still has no Packages folder.
        Assert.False(Directory.Exists(Path.Combine(path, "Packages")));

        Assert.True(Ok(Add(id, Avatars)));
        // Adding one package also locks its dependency.
        Assert.Equal("com.weldaria.avatars@1.0.0 com.weldaria.base@1.1.0", Locked(path));
        Assert.Contains("1.1.0", File.ReadAllText(Path.Combine(path, "Packages", Base, "README.md")));
        Assert.Equal(new[] { "com.weldaria.avatars@1.0.0", "com.weldaria.base@1.1.0" }, Names(App.Post("projects/manifest", new { id }).GetProperty("data").GetProperty("dependencies")).Order());

        // Removing the package leaves its dependency locked, as the next check shows.
        Assert.True(Ok(App.Delete("projects/packages", new { projectId = id, packageId = Avatars })));
        Assert.Equal("com.weldaria.base@1.1.0", Locked(path));
        Assert.False(Directory.Exists(Path.Combine(path, "Packages", Avatars)));
        // A second remove of the same package fails, because it is no longer in the project.
        Assert.False(Ok(App.Delete("projects/packages", new { projectId = id, packageId = Avatars })));
    }

    [Fact]
    public void VersionsFollowRangesPreReleasesAndUnityVersion()
    {
        // A 2019 project, so the same package can be compared across Unity versions.
        var (_, id2019) = NewProject("2019.4.31f1");
        var (path, id) = NewProject();
        ShowPreRelease(false);
        // With pre-releases hidden, the 2019 project gets 1.0.0 and the 2022 project gets 1.1.0.
        Assert.Equal("1.0.0", Latest(id2019, Base));
        Assert.Equal("1.1.0", Latest(id, Base));
        ShowPreRelease(true);
        Assert.Equal("2.0.0-beta.1", Latest(id, Base));
        Assert.True(Ok(Add(id, Avatars))); // ^1.0.0: newest inside the range
        // Even with pre-releases shown, the dependency stays at 1.1.0: 2.0.0-beta.1 lies outside
        // the avatars package's range.
        Assert.Equal("com.weldaria.avatars@1.0.0 com.weldaria.base@1.1.0", Locked(path));
        var changes = App.Get($"projects/packages/changes?projectId={id}&packageId={Base}&packageVersion=2.0.0-beta.1").GetProperty("data");
        Assert.Equal("{\"com.weldaria.base\":{\"from\":\"1.1.0\",\"to\":\"2.0.0-beta.1\"}}", changes.GetProperty("update").GetRawText());
        // The update would break avatars, which is why the changes list avatars as conflicting
        // with base.
        Assert.Equal("{\"com.weldaria.avatars\":[\"com.weldaria.base\"]}", changes.GetProperty("conflicts").GetRawText());
        // An explicit version is installed even though it is older than the locked one.
        Assert.True(Ok(Add(id, Base, "1.0.0")));
        Assert.Equal("com.weldaria.avatars@1.0.0 com.weldaria.base@1.0.0", Locked(path));
        ShowPreRelease(false);
    }

    [Fact]
    public void MissingPackagesLeaveTheProjectUnchangedAndUnknownProjectsFail()
    {
        var (path, id) = NewProject();
        Assert.True(Ok(Add(id, Avatars)));
        var manifest = Manifest(path);
        // A package id that the repositories do not have.
        Assert.False(Ok(Add(id, "com.weldaria.missing")));
        Assert.False(Ok(Add(id, Base, "9.9.9")));
        // Neither failed add touched the manifest text.
        Assert.Equal(manifest, Manifest(path));
        // Two package folders plus vpm-manifest.json.
        Assert.Equal(3, Directory.GetFileSystemEntries(Path.Combine(path, "Packages")).Length);

        var unknown = "0123456789abcdef01234567";
        // Each query endpoint refuses the unknown project id, whatever other parameters are
        // passed.
        foreach (var call in new[] { "latest", "changes", "resolveNeeded", "canResolve" })
            Assert.False(Ok(App.Get($"projects/packages/{call}?projectId={unknown}&packageId={Base}&packageVersion=1.0.0")));
        Assert.False(Ok(Add(unknown, Base)));
        Assert.False(Ok(App.Post("projects/packages/resolve", new { projectId = unknown })));
    }

    [Fact]
    public void ResolveCleanUpAndReinstallFollowTheLockedVersions()
    {
        var (path, id) = NewProject();
        // The hand-written manifest has a dependency that is not locked ("wanted") and a locked
        // package that the repositories lack ("gone"), next to a locked pre-release.
        Directory.CreateDirectory(Path.Combine(path, "Packages"));
        File.WriteAllText(Path.Combine(path, "Packages", "vpm-manifest.json"), """
            { "dependencies": { "com.weldaria.avatars": { "version": "1.0.0" }, "com.weldaria.wanted": { "version": "1.0.0" } },
              "locked": { "com.weldaria.avatars": { "version": "1.0.0" }, "com.weldaria.base": { "version": "2.0.0-beta.1" }, "com.weldaria.gone": { "version": "1.0.0" } } }
            """);
        // Resolve is needed because none of the locked packages has a folder yet.
        Assert.True(App.Get($"projects/packages/resolveNeeded?projectId={id}").GetProperty("data").GetBoolean());
        string CanResolve(string query) => App.Get($"projects/packages/canResolve?projectId={id}{query}").GetProperty("data").GetRawText();
        // With pre-releases hidden the beta counts as unavailable, and "gone" is never available,
        // so the result is false.
        Assert.Equal("""{"result":false,"resultData":{"com.weldaria.avatars":{"version":"1.0.0","available":true},"com.weldaria.base":{"version":"2.0.0-beta.1","available":false},"com.weldaria.gone":{"version":"1.0.0","available":false}}}""", CanResolve(""));
        Assert.Contains("\"com.weldaria.base\":{\"version\":\"2.0.0-beta.1\",\"available\":true}", CanResolve("&forcePreRelease=true"));
        // allPackages also reports entries found only under dependencies.
        Assert.Contains("com.weldaria.wanted", CanResolve("&allPackages=true"));
        // Even with pre-releases forced, resolving fails on "gone".
        Assert.False(Ok(App.Post("projects/packages/resolve", new { projectId = id, forcePreRelease = true })));
        // The failed resolve installed nothing: only the manifest is in Packages.
        Assert.Single(Directory.GetFileSystemEntries(Path.Combine(path, "Packages")));

        // Clean-up drops entries that cannot be installed or are not locked; after it, both "gone"
        // and "wanted" are gone from the manifest.
        Assert.True(Ok(App.Post("projects/packages/cleanUp", new { projectId = id })));
        Assert.DoesNotContain("gone", Manifest(path));
        Assert.DoesNotContain("wanted", Manifest(path));
        // Without forcing pre-releases the locked beta still cannot be resolved.
        Assert.False(Ok(App.Post("projects/packages/resolve", new { projectId = id })));
        Assert.True(Ok(App.Post("projects/packages/resolve", new { projectId = id, forcePreRelease = true })));
        // After the successful resolve every locked package has its folder.
        Assert.False(App.Get($"projects/packages/resolveNeeded?projectId={id}").GetProperty("data").GetBoolean());

        var marker = Path.Combine(path, "Packages", Base, "marker");
        File.WriteAllText(marker, "");
        // The marker file disappears, which shows reinstall rewrites the package folder instead of
        // keeping it.
        Assert.True(Ok(App.Post("projects/packages/reinstall", new { projectId = id })));
        Assert.False(File.Exists(marker));
        Assert.Contains("2.0.0-beta.1", File.ReadAllText(Path.Combine(path, "Packages", Base, "package.json")));
    }

    [Fact]
    public void LegacyPackagesAreHiddenAndDeletedWhenOpening()
    {
        var (path, id) = NewProject();
        // A legacy package that the curated list hides.
        Assert.True(Ok(Add(id, "com.weldaria.legacy-tools")));
        Assert.True(Ok(Add(id, "com.weldaria.tools")));
        Directory.CreateDirectory(Path.Combine(path, "Assets", "WeldaRiaTools"));
        // The curated list for this project shows only the non-legacy tools package.
        Assert.Equal(new[] { "com.weldaria.tools@1.0.0" }, Names(App.Get("packages/curated?id=" + id)));
        App.Post("commands/openUnityProject", new { id }); // no Unity editor here: it deletes the legacy folders, then fails to open
        Assert.False(Directory.Exists(Path.Combine(path, "Assets", "WeldaRiaTools")));
        Assert.False(Directory.Exists(Path.Combine(path, "Packages", "com.weldaria.legacy-tools")));
        // Opening the project also removed the legacy package from the locked section.
        Assert.Equal("com.weldaria.tools@1.0.0", Locked(path));
    }
}
