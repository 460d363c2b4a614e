/*
 * Drives a freshly started program through its HTTP commands and info routes (app.Post, app.Get)
 * and, where the program pushes messages, through a websocket. The tests check that settings are
 * backed up, cleared and recreated, that platform, version and parsed logs are reported, that
 * links and folders are checked before opening, and that the update feed is compared with the
 * installed version.
 */
using static CreatorCompanion.Tests.TestApp;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CreatorCompanion.Tests;

// Each test starts its own program: a second one started beside it would hand over to the running instance
public class CommandTests
{
    /// <summary>
    /// Returns an answer's "data" as text; the refused commands' messages are compared through it.
    /// </summary>
    private static string Text(JsonElement answer) => answer.GetProperty("data").ToString();

    [Fact]
    public void SettingsAndDataFilesAreBackedUpClearedAndRecreated()
    {
        using var app = new TestApp();
        // Two backups in a row: the second is expected as settings-old-2.json and must still match
        // the settings file byte for byte.
        Assert.True(Ok(app.Post("commands/backupSettings")));
        Assert.True(Ok(app.Post("commands/backupSettings")));
        Assert.Equal(File.ReadAllText(app.SettingsPath), File.ReadAllText(Path.Combine(app.DataFolder, "settings-old-2.json")));

        // Turning allowPii on by hand shows that clearSettings really rewrites the file, since the
        // cleared settings are expected to have it off.
        File.WriteAllText(app.SettingsPath, "{\"allowPii\": true}");
        Assert.True(Ok(app.Post("commands/clearSettings")));
        Assert.False(JsonNode.Parse(File.ReadAllText(app.SettingsPath))!["allowPii"]!.GetValue<bool>());
        Assert.True(Ok(app.Post("commands/clearData")));
        Assert.True(Ok(app.Get("projects")));
        // Both copy commands are refused in this build, and the exact message is asserted.
        Assert.Equal("Settings can only be copied in beta builds", Text(app.Post("commands/copySettings")));
        Assert.Equal("Data can only be copied in beta builds", Text(app.Post("commands/copyData")));

        // With the settings file and the vcc.liteDb database removed, clearing and backing up have
        // nothing to work on, so all three commands must report failure.
        File.Delete(app.SettingsPath);
        File.Delete(Path.Combine(app.DataFolder, "vcc.liteDb"));
        Assert.False(Ok(app.Post("commands/clearSettings")));
        Assert.False(Ok(app.Post("commands/backupSettings")));
        Assert.False(Ok(app.Post("commands/clearData")));
    }

    [Fact]
    public void PlatformVersionAndParsedLogsAreReported()
    {
        using var app = new TestApp();
        var platform = app.Get("info/platform").GetProperty("data");
        // Expects a Linux host: platform "linux", a 4096 path limit, "/" as separator and "\n" as
        // line end.
        Assert.Equal(("linux", 4096, "/", "\n"), (platform.GetProperty("platform").GetString(), platform.GetProperty("maxPathLength").GetInt32(),
            platform.GetProperty("directorySeparator").GetString(), platform.GetProperty("eol").GetString()));
        var version = app.Get("info/version").GetProperty("data");
        Assert.Equal("2.3.0 main", $"{version.GetProperty("version").GetProperty("Major")}.{version.GetProperty("version").GetProperty("Minor")}.{version.GetProperty("version").GetProperty("Patch")} {version.GetProperty("branch")}");

        // Log entries become (Message, Level) pairs, with levels as numbers in Serilog's order: 0
        // is Verbose and 2 is Information.
        var logs = app.Get("logs").GetProperty("data").EnumerateArray().Select(e => (e.GetProperty("Message").GetString(), e.GetProperty("Level").GetInt32())).ToList();
        Assert.Contains(("Starting Creator Companion", 0), logs);
        Assert.Contains(("VCC version 2.3.0 (main)", 2), logs);
    }

    [Fact]
    public void LinksAndFoldersAreCheckedBeforeOpening()
    {
        using var app = new TestApp();
        using var ws = app.ConnectWebSocket();
        Assert.True(Ok(app.Post("commands/openUrl", new { url = "vcc://vpm/addRepo?url=http://localhost:8765/community.json" })));
        Assert.Equal("http://localhost:8765/community.json", ws.WaitFor("addRepo").GetProperty("url").GetString());
        Assert.Equal("Unsupported scheme in url file:///etc/passwd", Text(app.Post("commands/openUrl", new { url = "file:///etc/passwd" })));
        Assert.Equal("Invalid url not a url", Text(app.Post("commands/openUrl", new { url = "not a url" })));
        Assert.False(Ok(app.Post("commands/openFolder", new { path = Path.Combine(app.Home, "missing") })));
        Assert.False(Ok(app.Post("commands/launchTool", new { toolId = "unknown" })));
    }

    [Fact]
    public void UpdateFeedSaysWhetherANewerVersionIsOffered()
    {
        // The repository server is started before the program, and the test waits up to 40 seconds
        // for its first updateAvailable offer of 2.4.0 over 2.3.0.
        using var server = new RepoServer();
        using var app = new TestApp();
        using var ws = app.ConnectWebSocket();
        var offer = ws.WaitFor("updateAvailable", seconds: 40);
        Assert.Equal(("2.3.0", "2.4.0", true), (offer.GetProperty("InstalledVersion").GetString(), offer.GetProperty("LatestVersion").GetString(), offer.GetProperty("UpdateAvailable").GetBoolean()));

        var feed = Path.Combine(app.Home, "latest.json");
        File.WriteAllText(feed, "{\"version\": \"2.3.0\", \"url\": \"setup.sh\"}");
        var settings = JsonNode.Parse(File.ReadAllText(app.SettingsPath))!;
        settings["updateFeedUrl"] = new Uri(feed).ToString();
        File.WriteAllText(app.SettingsPath, settings.ToJsonString());
        Assert.False(app.Get("info/updateInfo").GetProperty("data").GetProperty("UpdateAvailable").GetBoolean());
        Assert.Equal("Creator Companion is up to date", Text(app.Post("commands/update")));
    }
}
