/*
 * Runs the project migration endpoints end to end against one shared app process, the local
 * repository server and a WebSocket client. The fixture connects the WebSocket first, points the
 * settings at a linked unityhub script and registers two editors, one of which exits at once. Each
 * test then adds projects, posts a migration and blocks on a "migrateProject" message before
 * checking files on disk, since migrations finish after the HTTP answer. Projects, editors and
 * received messages pile up across the class's tests, so each wait filters on the migrated path as
 * well as on the status text.
 */
using static CreatorCompanion.Tests.TestApp;
using System.Diagnostics;
using System.Text.Json;

namespace CreatorCompanion.Tests;

public sealed class MigrationFixture : IDisposable
{
    public RepoServer Server { get; } = new();
    public TestApp App { get; } = new();
    public WsClient Ws { get; }

    public MigrationFixture()
    {
        // Connected before any test runs, so every migration message of the whole class is kept
        // and later waits can find it.
        Ws = App.ConnectWebSocket();
        var hub = Directory.CreateDirectory(Path.Combine(App.Home, "hub")).FullName;
        // The settings call below is refused for a path that does not exist (the settings test
        // checks this), so the link has to be made first.
        File.CreateSymbolicLink(Path.Combine(hub, "unityhub"), Path.Combine(TestApp.RepoRoot, "stubs", "unity", "unityhub"));
        App.Post("settings/pathToUnityHub", new { pathToUnityHub = Path.Combine(hub, "unityhub") });
        // None of these setup answers is checked, so a refused call shows up only later, as a
        // failing migration test.
        App.Post("commands/installUnity", new { version = "", changeset = "" });
        // This version is the default of both NewProject and To2022, so the plain calls in the
        // tests find a registered editor.
        App.Post("unityEditors", new { unityPath = Path.Combine(hub, "Editor", "2022.3.22f1", "Editor", "Unity"), unityVersion = "2022.3.22f1" });
        // an editor that exits at once
        App.Post("unityEditors", new { unityPath = "/bin/true", unityVersion = "2022.3.6f1" });
    }

    /// <summary>
    /// Closes the socket before killing the app, and stops the repository server last.
    /// </summary>
    public void Dispose()
    {
        Ws.Dispose();
        App.Dispose();
        Server.Dispose();
    }
}

// Project migrations and the editors they start, with the stand-in repository server and Unity editor
public class MigrationTests(MigrationFixture fixture) : IClassFixture<MigrationFixture>
{
    TestApp App => fixture.App;

    (string path, string id) NewProject(string name, string unity = "2022.3.22f1")
    {
        // MakeUnityProject writes the given version into ProjectVersion.txt, which is what marks
        // the project as 2019 or 2022.
        var path = TestApp.MakeUnityProject(Path.Combine(App.Home, name), unity);
        App.Post("projects/existing", new { projectPath = path });
        // The id is not in the add answer, so it is read back from the project list by path.
        return (path, Listed(path).GetProperty("ProjectId").GetString()!);
    }

    /// <summary>
    /// Single throws unless exactly one listed project has this path, so calling it also asserts
    /// that the project is listed.
    /// </summary>
    JsonElement Listed(string path) => App.Get("projects").GetProperty("data").EnumerateArray().Single(p => p.GetProperty("Path").GetString() == path);

    /// <summary>
    /// Matches on the raw JSON text of the message data. The closing quote after the path matters:
    /// waiting for ".../Legacy" does not match an earlier message for ".../Legacy-Migrated". The
    /// path is inserted as is, so a path holding characters that JSON escapes would never match.
    /// </summary>
    void WaitForMigration(string text, string path) =>
        fixture.Ws.WaitFor("migrateProject", d => d.ToString().Contains(text) && d.ToString().Contains($"\"migratedPath\":\"{path}\""));

    JsonElement To2022(string id, bool inPlace, string version = "2022.3.22f1") =>
        App.Post("projects/migration/2019to2022", new { id, inPlace, version });

    /// <summary>
    /// Path.Exists is true for a file or a folder, so one helper checks both kinds.
    /// </summary>
    static bool Has(string path, params string[] parts) => Path.Exists(Path.Combine(parts.Prepend(path).ToArray()));

    [Fact]
    public void LegacyProjectGetsTheRepositoryPackagesInPlaceOfTheirFolders()
    {
        var (path, id) = NewProject("Legacy");
        // The legacy folder that the migration replaces with the package from the repository.
        Directory.CreateDirectory(Path.Combine(path, "Assets", "WeldaRiaTools"));
        // A generated folder that the migrated copy must not carry over.
        Directory.CreateDirectory(Path.Combine(path, "Library"));

        Assert.True(Ok(App.Post("projects/migration/legacy", new { id, inPlace = false })));
        // A migration that is not in place writes its result beside the original, with "-Migrated"
        // appended to the path.
        var copy = path + "-Migrated";
        WaitForMigration("complete", copy);
        Assert.True(Has(copy, "Packages", "com.weldaria.tools", "package.json"));
        // The last check makes sure the original was left without a Packages folder, so only the
        // copy was changed.
        Assert.False(Has(copy, "Assets", "WeldaRiaTools") || Has(copy, "Library") || Has(path, "Packages"));
        // The copy is added to the project list; Listed throws if it is not.
        Listed(copy);

        // The second run migrates the original itself, so its completion message names the
        // original path.
        Assert.True(Ok(App.Post("projects/migration/legacy", new { id, inPlace = true })));
        WaitForMigration("complete", path);
        Assert.Contains("com.weldaria.tools", File.ReadAllText(Path.Combine(path, "Packages", "vpm-manifest.json")));
        Assert.False(Has(path, "Assets", "WeldaRiaTools"));
    }

    // a 2019 project with com.weldaria.base 1.0.0 (1.1.0 is for Unity 2022)
    (string path, string id) New2019Project(string name)
    {
        var (path, id) = NewProject(name, "2019.4.31f1");
        // The add call picks the version itself, and the comment above gives 1.0.0 for a 2019
        // project.
        Assert.True(Ok(App.Post("projects/packages", new { projectId = id, packageId = "com.weldaria.base" })));
        return (path, id);
    }

    /// <summary>
    /// Each version of the base package ships a README naming its version, so the text tells which
    /// version is installed.
    /// </summary>
    static string Base(string project) => File.ReadAllText(Path.Combine(project, "Packages", "com.weldaria.base", "README.md"));

    [Fact]
    public void A2019ProjectMovesTo2022AndTheEditorFinishesTheMigration()
    {
        var (path, id) = New2019Project("Old");
        Assert.True(Ok(To2022(id, false)));
        // A 2019-to-2022 copy gets "-2022" appended to the original path.
        var copy = path + "-2022";
        WaitForMigration("complete", copy);
        Assert.Contains("1.1.0", Base(copy));
        // the editor opened the copy, which is now listed as a 2022 project
        Assert.Equal("2022.3.22f1", Listed(copy).GetProperty("UnityVersion").GetString());
        // The original keeps the 2019 package version, because only the copy was migrated.
        Assert.Contains("1.0.0", Base(path));
        // The processes list holds the paths of projects whose editor is still open; the editor
        // started for the copy is expected to be running.
        Assert.Contains(copy, App.Get("processes").GetProperty("data").EnumerateArray().Select(p => p.GetString()));
        Assert.True(Ok(App.Post("processes/close", new { id = copy })));
        // The second close fails because that editor is no longer open.
        Assert.False(Ok(App.Post("processes/close", new { id = copy })));
        // Expects no editor left open by other tests of the shared app; the other registered
        // editor exits at once.
        Assert.Equal(0, App.Get("processes").GetProperty("data").GetArrayLength());
    }

    [Fact]
    public void CancelStopsAMigrationAndTheNextOneRuns()
    {
        var (path, id) = New2019Project("Slow");
        // copying the project waits for this pipe to be written
        var pipe = Path.Combine(path, "Assets", "pipe");
        // Opening a named pipe for reading blocks until a writer opens it, so copying the project
        // stalls here and the cancel below has time to land.
        Process.Start("mkfifo", pipe).WaitForExit();
        Assert.True(Ok(To2022(id, false)));
        // Cancel fails while no migration is running (the last test checks this), so it is retried
        // for up to ten seconds until the migration has started.
        Assert.True(SpinWait.SpinUntil(() => Ok(App.Post("projects/migration/2019to2022/cancel")), 10000));
        // Writing blocks until the copier opens the pipe, then lets the stalled copy go on and see
        // the cancel.
        File.WriteAllText(pipe, "x");
        fixture.Ws.WaitFor("migrateProject", d => d.ToString().Contains("Migration Canceled"));
        // The copy stays at 1.0.0, so the package upgrade never ran after the cancel.
        Assert.Contains("1.0.0", Base(path + "-2022"));

        // in place, with an editor that exits before connecting: failed
        Assert.True(Ok(To2022(id, true, "2022.3.6f1")));
        // The editor registered for this version is the one that exits at once.
        WaitForMigration("\"status\":\"failed\"", path);
        // Though the run failed, the in-place package upgrade to 1.1.0 had already been written.
        Assert.Contains("1.1.0", Base(path));
    }

    [Fact]
    public void MigrationsAndProcessesRefuseWhatIsNotThere()
    {
        const string nobody = "000000000000000000000000";
        Assert.Equal("Project not found", App.Post("projects/migration/legacy", new { id = nobody, inPlace = true }).GetProperty("error").GetString());
        Assert.Equal("Project not found", To2022(nobody, true).GetProperty("error").GetString());
        var (_, id) = NewProject("NoEditor", "2019.4.31f1");
        // No editor is registered for this version, so the request is refused before anything
        // starts.
        Assert.Equal("Unity version not found", To2022(id, true, "2022.3.99f1").GetProperty("error").GetString());
        // No migration is running at this point, so there is nothing to cancel.
        Assert.False(Ok(App.Post("projects/migration/2019to2022/cancel")));
        Assert.False(Ok(App.Post("processes/close", new { id = "/nowhere" })));
    }
}
