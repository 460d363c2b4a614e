namespace CreatorCompanion.Tests;

public class StartTests
{
    [Fact]
    public void StartServesWebAppAndApiAndClosesOnCommand()
    {
        using var app = new TestApp();
        var index = TestApp.GetPage(app.StaticUrl + "project");
        // The page carries the API port; TestApp reads the port from it the same way.
        Assert.Contains($"const apiUrl = \"localhost:{app.ApiPort}\"", index);
        // a missing file is not found, and the pages are still served after it
        Assert.Equal(System.Net.HttpStatusCode.NotFound, new HttpClient { Timeout = TimeSpan.FromSeconds(10) }.GetAsync(app.StaticUrl + "missing.js").Result.StatusCode);
        Assert.Equal(index, TestApp.GetPage(app.StaticUrl + "project"));
        Assert.True(app.Get("settings").GetProperty("success").GetBoolean());
        // an error answer carries its error for the front end
        Assert.Equal("Project id or path are not specified", app.Get("projects/project").GetProperty("error").GetString());

        // the window closes while the answer is on its way: the process ending is what counts
        try { app.Post("commands/closeVCC"); } catch (Exception e) when (e is HttpRequestException or System.Text.Json.JsonException) { }
        Assert.True(app.Process.WaitForExit(30000));
        // every service stopped cleanly, so the database was closed (its log file folded in)
        Assert.False(File.Exists(Path.Combine(app.DataFolder, "vcc-log.liteDb")));
    }

    [Fact]
    public void UnreadableSettingsShowTheSettingsErrorPage()
    {
        // Settings that are not valid JSON.
        var home = TestApp.HomeWithDataFile("settings.json", "{ not json");
        using var app = new TestApp(home);
        Assert.EndsWith("/error/settingsError", app.ShownUrl);
        Assert.Contains("settingsError", TestApp.GetPage(app.ShownUrl));
        Directory.Delete(home, true);
    }

    [Fact]
    public void CorruptDatabaseEndsInTheCrashPageWithTheLog()
    {
        // A database file that cannot be read.
        var home = TestApp.HomeWithDataFile("vcc.liteDb", new string('Z', 16384));
        using var app = new TestApp(home);
        // ShownUrl is a local file path here, not a URL, so it is read from disk.
        var page = File.ReadAllText(app.ShownUrl);
        Assert.Contains(Path.Combine(app.DataFolder, "Logs"), page);
        Assert.Contains("[ERR] Creator Companion crashed", page);
        Directory.Delete(home, true);
    }
}
