/*
 * Tests the project endpoints: listing, adding, lookup by id or path, favourites, removal, path
 * checks, creation from a template and backups. ProjectListTests runs its own app with settings
 * written before start, so it can check how the saved project list is read and rewritten. The
 * other tests share one ProjectsApp and work in separate GUID-named folders under its home, so
 * their projects do not collide. Creation and backup finish after the HTTP answer, and each
 * signals its end with a WebSocket message.
 */
using static CreatorCompanion.Tests.TestApp;
using System.IO.Compression;
using System.Text.Json;

namespace CreatorCompanion.Tests;

/// <summary>
/// The class fixture behind ProjectTests: one app for all its tests, removed with its temporary
/// home on dispose.
/// </summary>
public sealed class ProjectsApp : IDisposable
{
    public TestApp App { get; } = new();
    /// <summary>
    /// Creates a folder named by a fresh GUID under the app's home and returns its full path.
    /// </summary>
    public string NewFolder() => Directory.CreateDirectory(Path.Combine(App.Home, Guid.NewGuid().ToString("N"))).FullName;
    public void Dispose() => App.Dispose();
}

// its own app: a second program started beside the shared one would close itself
public class ProjectListTests
{
    /// <summary>
    /// For a string, JsonElement.ToString gives the plain text; for other kinds it gives the raw
    /// JSON, which is why the array check below compares against JSON text.
    /// </summary>
    private static string Text(JsonElement answer) => answer.GetProperty("data").ToString();

    [Fact]
    public void ListFollowsSettingsDropsGoneFoldersAndFlagsKnownEditors()
    {
        // A home this test owns, so settings can be written before the app starts; the app does
        // not delete a home it was given.
        var home = Directory.CreateTempSubdirectory("vcc-test-").FullName;
        var known = TestApp.MakeUnityProject(Path.Combine(home, "Known"));
        var other = TestApp.MakeUnityProject(Path.Combine(home, "Other"), "2019.4.31f1");
        // A path inside the program's own folder that is never created.
        var inVcc = Path.Combine(TestApp.AppDirectory, "InVcc");
        var settingsPath = Path.Combine(home, ".local", "share", "WeldaRiaCreatorCompanion", "settings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)!);
        // Written before the app starts, so the app reads this list at startup; "Gone" names a
        // folder that does not exist.
        File.WriteAllText(settingsPath, JsonSerializer.Serialize(new { userProjects = new[] { known, other, Path.Combine(home, "Gone"), inVcc } }));
        using (var app = new TestApp(home))
        {
            // Only the entry inside the program's folder comes back here.
            Assert.Equal($"[\"{inVcc}\"]", Text(app.Get("projectsInVCCFolder")));
            // Only 2022.3.22f1 gets an editor, so the flag below is true for the 2022 project and
            // false for the 2019 one.
            Assert.True(app.Post("unityEditors", new { unityPath = "/opt/unity/Editor/Unity", unityVersion = "2022.3.22f1" }).GetProperty("success").GetBoolean());

            // Maps each listed path to its editor flag; the missing "Gone" folder is not listed.
            var list = app.Get("projects").GetProperty("data").EnumerateArray()
                .ToDictionary(p => p.GetProperty("Path").GetString()!, p => p.GetProperty("UnityVersionInstalled").GetBoolean());
            Assert.Equal(new Dictionary<string, bool> { [known] = true, [other] = false }, list);

            Directory.Delete(other, true);
            // Deleting a project folder drops it from the next listing.
            Assert.Equal(known, app.Get("projects").GetProperty("data").EnumerateArray().Single().GetProperty("Path").GetString());
            // The saved list is rewritten to the one project left; neither "Gone" nor the entry in
            // the program's folder stays in it.
            Assert.Equal(new[] { known }, JsonDocument.Parse(File.ReadAllText(settingsPath)).RootElement.GetProperty("userProjects").EnumerateArray().Select(p => p.GetString()));
        }
        // Removed here because an app given a home leaves that home in place.
        Directory.Delete(home, true);
    }
}

public class ProjectTests(ProjectsApp fixture) : IClassFixture<ProjectsApp>
{
    private readonly TestApp _app = fixture.App;

    private static string Text(JsonElement answer) => answer.GetProperty("data").ToString();
    /// <summary>
    /// The path is escaped, because it is passed as a query value.
    /// </summary>
    private JsonElement ByPath(string path) => _app.Get("projects/project?path=" + Uri.EscapeDataString(path));

    [Fact]
    public void AddLookUpFavouriteAndRemoveProject()
    {
        var path = TestApp.MakeUnityProject(Path.Combine(fixture.NewFolder(), "MyWorld"));
        Assert.True(Ok(_app.Post("projects/existing", new { projectPath = path })));
        // Adding the same path again gives this message as the answer's data.
        Assert.Equal("Project was already added: " + path, Text(_app.Post("projects/existing", new { projectPath = path })));

        var id = ByPath(path).GetProperty("data").GetProperty("ProjectId").GetString();
        var project = _app.Get("projects/project?id=" + id).GetProperty("data");
        // Compares path, name and Unity version at once; the name comes from the folder name.
        Assert.Equal((path, "MyWorld", "2022.3.22f1"), (project.GetProperty("Path").GetString(), project.GetProperty("Name").GetString(), project.GetProperty("UnityVersion").GetString()));

        // The favourite call answers with the updated project.
        Assert.True(_app.Post("projects/favorite?projectId=" + id).GetProperty("data").GetProperty("Favorite").GetBoolean());
        Assert.True(ByPath(path).GetProperty("data").GetProperty("Favorite").GetBoolean());

        Assert.True(Ok(_app.Delete("projects", new { id })));
        // Removal also takes the path out of the saved settings.
        Assert.DoesNotContain(path, File.ReadAllText(_app.SettingsPath));
        Assert.False(Ok(_app.Get("projects/project?id=" + id)));
        Assert.False(Ok(_app.Delete("projects", new { id })));
        Assert.False(Ok(_app.Post("projects/favorite?projectId=" + id)));
        // Without a project id the favourite call is refused.
        Assert.False(Ok(_app.Post("projects/favorite")));
        Assert.False(Ok(_app.Get("projects/project")));
    }

    [Fact]
    public void AddSeveralProjectsAndProjectsInSubfolders()
    {
        var root = fixture.NewFolder();
        var a = TestApp.MakeUnityProject(Path.Combine(root, "A"));
        var b = TestApp.MakeUnityProject(Path.Combine(root, "B"));
        // Takes a list of paths; the missing folder is skipped and only the two projects count.
        Assert.Equal("Added 2 Projects.", Text(_app.Post("projects/existing", new { projectPaths = new[] { a, Path.Combine(root, "Missing"), b } })));

        var group = Path.Combine(root, "Group");
        var c = TestApp.MakeUnityProject(Path.Combine(group, "C"));
        Directory.CreateDirectory(Path.Combine(group, "NoProject"));
        // A folder that is not a project is searched one level down: C counts, and NoProject,
        // which has no project files, does not.
        Assert.Equal("Added 1 Projects.", Text(_app.Post("projects/existing", new { projectPath = group })));
        Assert.All(new[] { a, b, c }, p => Assert.True(Ok(ByPath(p))));

        // The only project in the group is already added, so nothing new is found and the call
        // fails.
        Assert.False(Ok(_app.Post("projects/existing", new { projectPath = group })));
        Assert.False(Ok(_app.Post("projects/existing", new { projectPath = Path.Combine(group, "NoProject") })));
        Assert.False(Ok(_app.Post("projects/existing", new { projectPath = Path.Combine(root, "Missing") })));
        // Neither projectPath nor projectPaths is given.
        Assert.False(Ok(_app.Post("projects/existing", new { })));
    }

    [Fact]
    public void ValidatePathRejectsBadNamesMissingFolderExistingTargetAndLongPaths()
    {
        var folder = fixture.NewFolder();
        Directory.CreateDirectory(Path.Combine(folder, "Taken"));
        var valid = _app.Post("projects/validatePath", new { projectFolder = folder, projectName = "New" });
        // The answer gives the full path the new project would get.
        Assert.Equal(Path.Combine(folder, "New"), valid.GetProperty("data").GetProperty("sanitizedPath").GetString());

        // In turn: an empty name, a name with a separator, a missing parent folder, a target that
        // already exists and a name far longer than a path may be.
        foreach (var (projectFolder, projectName) in new[] { (folder, ""), (folder, "a/b"), (folder + "/missing", "New"), (folder, "Taken"), (folder, new string('x', 5000)) })
        {
            var answer = _app.Post("projects/validatePath", new { projectFolder, projectName });
            Assert.False(Ok(answer));
            // Each refused case also carries isValid false in its data.
            Assert.False(answer.GetProperty("data").GetProperty("isValid").GetBoolean());
        }
    }

    [Fact]
    public void CreateProjectFromTemplate()
    {
        // Single asserts the app offers exactly one template.
        var template = _app.Get("templates").GetProperty("data").EnumerateArray().Single();
        Assert.Equal("Blank", template.GetProperty("manifest").GetProperty("displayName").GetString());
        var templatePath = template.GetProperty("path").GetString();
        var path = Path.Combine(fixture.NewFolder(), "Created");
        // Connected before the request, so the createProject message is received and kept.
        using var ws = _app.ConnectWebSocket();

        Assert.True(Ok(_app.Post("projects", new { templatePath, projectPath = path })));
        // The POST only starts creation; this message marks its end and carries the new project's
        // id.
        var created = ws.WaitFor("createProject");
        Assert.True(Ok(created));
        var project = _app.Get("projects/project?id=" + created.GetProperty("data").GetProperty("id").GetString()).GetProperty("data");
        Assert.Equal((path, "2022.3.22f1"), (project.GetProperty("Path").GetString(), project.GetProperty("UnityVersion").GetString()));
        Assert.True(File.Exists(Path.Combine(path, "Packages", "vpm-manifest.json")));
        // The template's own description file is not copied into the project.
        Assert.False(File.Exists(Path.Combine(path, "template.json")));

        // The target folder now exists, so creating there again fails.
        Assert.False(Ok(_app.Post("projects", new { templatePath, projectPath = path })));
        // A template path that does not exist.
        Assert.False(Ok(_app.Post("projects", new { templatePath = templatePath + "x", projectPath = path + "2" })));
    }

    [Fact]
    public void BackupZipsProjectWithoutGeneratedFolders()
    {
        var path = TestApp.MakeUnityProject(Path.Combine(fixture.NewFolder(), "Backed"));
        // One real asset plus one file in each generated folder that the backup must leave out.
        foreach (var file in new[] { "Assets/a.txt", "Library/l", "Temp/t", "Logs/g", "obj/o" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(path, file))!);
            File.WriteAllText(Path.Combine(path, file), file);
        }
        _app.Post("projects/existing", new { projectPath = path });
        var id = ByPath(path).GetProperty("data").GetProperty("ProjectId").GetString();
        // Connected before the backup starts, so its completion message is kept.
        using var ws = _app.ConnectWebSocket();

        Assert.True(Ok(_app.Post("projects/backup", new { id })));
        Assert.True(Ok(ws.WaitFor("backupProject")));
        // Backups go to the Backups folder under the data folder and are named after the project,
        // with a suffix matched by the wildcard.
        var zip = Directory.GetFiles(Path.Combine(_app.DataFolder, "Backups"), "Backed-*.zip").Single();
        using (var archive = ZipFile.OpenRead(zip))
            Assert.Equal(new[] { "Assets/a.txt", "ProjectSettings/ProjectVersion.txt" }, archive.Entries.Select(e => e.FullName).Order());

        Assert.False(Ok(_app.Post("projects/backup", new { id = "000000000000000000000000" })));
    }
}
