/*
 * Tests the app's Unity editor, Unity Hub and project-opening features through its HTTP API and
 * WebSocket events, using the unityhub program under stubs/unity. xUnit builds a new instance for
 * each test, so each test gets its own app, home folder and socket. The constructor opens the
 * socket before any command is posted, then points the app's Hub setting at a link to the program.
 * Tests post commands, wait for matching socket events, and check the files the app writes: logs,
 * the settings file and installed editors.
 */
using static CreatorCompanion.Tests.TestApp;
using System.Diagnostics;
using System.Text.Json;

namespace CreatorCompanion.Tests;

/// <summary>Unity editors, Unity Hub and opening projects, with the stand-ins in stubs/unity.</summary>
public sealed class UnityTests : IDisposable
{
    /// <summary>
    /// Every instance owns a separate app, so editors, settings and logs never carry over between
    /// tests.
    /// </summary>
    private readonly TestApp _app = new();
    private readonly WsClient _ws;
    /// <summary>
    /// Holds the link to the Hub program, and editors installed through it land under this folder;
    /// Editor() builds paths from it.
    /// </summary>
    private readonly string _hubFolder;

    public UnityTests()
    {
        _ws = _app.ConnectWebSocket();
        // a link to the Hub stand-in, so that it installs editors into this test's home
        _hubFolder = Directory.CreateDirectory(Path.Combine(_app.Home, "hub")).FullName;
        var hub = File.CreateSymbolicLink(Path.Combine(_hubFolder, "unityhub"), Path.Combine(TestApp.RepoRoot, "stubs", "unity", "unityhub")).FullName;
        // The existence check is false before the setting and true after it, so the flag follows
        // the configured path.
        Assert.False(_app.Get("info/unityHubExists").GetProperty("data").GetBoolean());
        Assert.True(Ok(_app.Post("settings/pathToUnityHub", new { pathToUnityHub = hub })));
        Assert.True(_app.Get("info/unityHubExists").GetProperty("data").GetBoolean());
    }

    /// <summary>
    /// For example, Editor("2022.3.22f1") gives &lt;home&gt;/hub/Editor/2022.3.22f1/Editor/Unity.
    /// </summary>
    private string Editor(string version) => Path.Combine(_hubFolder, "Editor", version, "Editor", "Unity");

    /// <summary>
    /// Matches a substring of the event data's JSON text, so the expected text must use the same
    /// key order and quoting as the app's output.
    /// </summary>
    private void WaitForInstallStatus(string text) => _ws.WaitFor("unityInstallStatus", d => d.ToString().Contains(text));

    [Fact]
    public void InstallUnityRunsTheHubAndReportsItsProgress()
    {
        // With an empty version and changeset, the test still expects 2022.3.22f1 to be installed,
        // which is the version reported as recommended further down; the response itself is not
        // checked.
        _app.Post("commands/installUnity", new { version = "", changeset = "" });
        WaitForInstallStatus("\"progress\":0.5,\"message\":\"Downloading Unity installer\"");
        WaitForInstallStatus("Successfully installed Unity editor");
        WaitForInstallStatus("Successfully installed Android Build Support");
        Assert.True(File.Exists(Editor("2022.3.22f1")));
        Assert.Contains("installed successfully", File.ReadAllText(Path.Combine(_app.DataFolder, "Logs", "Unity Install.log")));
        // Cancelling after the install has finished still reports success.
        Assert.True(Ok(_app.Post("commands/cancelUnityInstall")));
    }

    [Fact]
    public void InstallUnityReportsHubErrorsAndRefusesUnsafeVersions()
    {
        // no changeset known for this version: the Hub stand-in fails
        Assert.False(Ok(_app.Post("commands/installUnity", new { version = "2022.3.99f1", changeset = "" })));
        WaitForInstallStatus("\"status\":\"failure\",\"error\":\": no changeset given");
        // A version containing '&' is refused even with a changeset, and no editor folder is
        // created for it.
        Assert.False(Ok(_app.Post("commands/installUnity", new { version = "2022.3.99f1&x", changeset = "abc" })));
        Assert.False(Directory.Exists(Path.Combine(_hubFolder, "Editor", "2022.3.99f1&x")));
    }

    [Fact]
    public void EditorsCanBeAddedPreferredAndRemoved()
    {
        var editor = Editor("2022.3.22f1");
        Assert.True(Ok(_app.Post("unityEditors", new { unityPath = editor, unityVersion = "2022.3.22f1" })));
        // Adding the same path and version a second time fails.
        Assert.False(Ok(_app.Post("unityEditors", new { unityPath = editor, unityVersion = "2022.3.22f1" })));
        var listed = _app.Get("unityEditors").GetProperty("data")[0];
        Assert.Equal(editor, listed.GetProperty("Path").GetString());

        // A preferred editor is rejected if its major version does not match, or if its path is
        // not a listed editor.
        Assert.False(Ok(_app.Post("unityEditors/preferred", new { path = editor, majorVersion = "2019" })));
        Assert.False(Ok(_app.Post("unityEditors/preferred", new { path = "/nowhere/Unity", majorVersion = "2022" })));
        Assert.True(Ok(_app.Post("unityEditors/preferred", new { path = editor, majorVersion = "2022" })));
        // The preferred choice is persisted to the settings file.
        Assert.Contains(editor, File.ReadAllText(_app.SettingsPath));
        Assert.True(_app.Get("unityEditors/hasSupportedEditor").GetProperty("data").GetBoolean());

        Assert.Equal("bd5abf232a62", _app.Get("unityEditors/changeset?version=2019.4.31f1").GetProperty("data").GetString());
        Assert.False(Ok(_app.Get("unityEditors/changeset?version=2022.3.99f1")));
        Assert.Equal("2022.3.22f1", _app.Get("unityEditors/supportedInfo").GetProperty("data").GetProperty("recommended").GetString());
        // on Linux no version can be read from an editor
        Assert.False(Ok(_app.Get("unityEditors/version?path=" + Uri.EscapeDataString(editor))));

        Assert.False(Ok(_app.Delete("unityEditors", new { id = "000000000000000000000000" })));
        // Deleting by the listed UnityVersionId also removes the path from the settings file.
        Assert.True(Ok(_app.Delete("unityEditors", new { id = listed.GetProperty("UnityVersionId").GetString() })));
        Assert.DoesNotContain(editor, File.ReadAllText(_app.SettingsPath));
        Assert.Equal(0, _app.Get("unityEditors").GetProperty("data").GetArrayLength());
    }

    [Fact]
    public void RefreshAsksTheHubAndKeepsEditorsWhoseVersionCannotBeRead()
    {
        // The install result is not checked; only the editor file it leaves behind is used.
        _app.Post("commands/installUnity", new { version = "2019.4.31f1", changeset = "" });
        Assert.True(Ok(_app.Post("unityEditors", new { unityPath = Editor("2019.4.31f1"), unityVersion = "2019.4.31f1" })));
        // on Linux no version can be read from an editor: it stays, with the version it was added with
        Assert.Equal("2019.4.31f1", _app.Post("unityEditors/refresh").GetProperty("data").EnumerateArray().Single().GetProperty("Version").GetString());
        // The log line shows the refresh queried the Hub and found the one installed editor.
        Assert.Contains("Loaded 1 editors from Unity Hub", File.ReadAllText(Path.Combine(_app.DataFolder, "Logs", "vcc.log")));
        // A 2019 editor alone does not count as the recommended one.
        Assert.False(_app.Get("unityEditors/hasRecommendedEditor").GetProperty("data").GetBoolean());
        Assert.Equal(1, _app.Get("unityEditors?forceRefresh=true").GetProperty("data").GetArrayLength());
    }

    [Fact]
    public void OpeningAProjectStartsTheEditorWhichConnects()
    {
        _app.Post("commands/installUnity", new { version = "", changeset = "" });
        Assert.True(Ok(_app.Post("unityEditors", new { unityPath = Editor("2022.3.22f1"), unityVersion = "2022.3.22f1" })));
        var project = TestApp.MakeUnityProject(Path.Combine(_app.Home, "MyProject"));
        Assert.True(Ok(_app.Post("projects/existing", new { projectPath = project })));
        var id = _app.Get("projects").GetProperty("data")[0].GetProperty("ProjectId").GetString();

        // An empty unityVersion still opens the project with the editor registered above.
        Assert.True(Ok(_app.Post("commands/openUnityProject", new { id, unityVersion = "" })));
        Assert.Equal(project, _ws.WaitFor("projectConnected").GetString());
        Assert.Equal(project, _app.Get("projects/open").GetProperty("data")[0].GetString());
        // no window handles on Linux
        Assert.False(Ok(_app.Post("commands/bringProjectToFront", new { path = project })));

        // Finds the running editor as the single dotnet process whose /proc command line contains
        // the project path, which works only on Linux. Single throws if there are zero or several
        // matches. Killing it should produce the disconnect event.
        Process.GetProcessesByName("dotnet").Single(p => File.ReadAllText($"/proc/{p.Id}/cmdline").Contains(project)).Kill();
        Assert.Equal(project, _ws.WaitFor("projectDisconnected").GetString());
        Assert.Equal(0, _app.Get("projects/open").GetProperty("data").GetArrayLength());
    }

    /// <summary>
    /// The socket is closed before the app it is connected to.
    /// </summary>
    public void Dispose()
    {
        _ws.Dispose();
        _app.Dispose();
    }
}
