/*
 * Tests the program's handling of instances and start arguments: a second start hands its link to
 * the running one, and a lone start keeps its link for its front end. They also check that
 * front-end log messages reach the log file and come back over the websocket, that settings saves
 * are broadcast, and that the saved window geometry is restored at the next start.
 */
using System.Text;
using System.Text.Json;

namespace CreatorCompanion.Tests;

public class InstanceTests
{
    /// <summary>
    /// The link adds a repository with one header; IsLinkedRepo checks that addRepo carries both
    /// the url and the X-Key header parsed out of headers[].
    /// </summary>
    private const string Link = "vcc://vpm/addRepo?url=http://localhost:8765/extra.json&headers[]=X-Key:abc";

    private static bool IsLinkedRepo(JsonElement data) =>
        data.GetProperty("url").GetString() == "http://localhost:8765/extra.json" && data.GetProperty("headers").GetProperty("X-Key").GetString() == "abc";

    [Fact]
    public void SecondStartHandsItsLinkToTheRunningOneAndExits()
    {
        using var app = new TestApp();
        using var ws = app.ConnectWebSocket();
        ws.WaitFor("welcome");
        Thread.Sleep(1000); // within its first second a start gives way to any other one it finds
        // The second starts get a temporary home of their own, which is removed at the end.
        var home = Directory.CreateTempSubdirectory("vcc-test-").FullName;
        // Two further starts, one with the link and one with no arguments, must each exit with
        // code 0 within 30 seconds; a start that hangs is killed so the test fails instead of
        // blocking.
        foreach (var args in new[] { new[] { Link }, [] })
        {
            using var second = TestApp.StartProcess(home, args, new StringBuilder());
            var exited = second.WaitForExit(30000);
            if (!exited) second.Kill(true);
            Assert.True(exited);
            Assert.Equal(0, second.ExitCode);
        }
        // The link from the second start must reach the first program's front end, and that
        // program must keep running.
        ws.WaitFor("addRepo", IsLinkedRepo);
        Assert.False(app.Process.HasExited);
        Directory.Delete(home, true);
    }

    [Fact]
    public void StartedAloneWithALinkSendsItToItsFrontEndOnConnect()
    {
        // Started with the link as its only argument and no other instance running, it must hold
        // the link until a front end connects.
        using var app = new TestApp(null, Link);
        using var ws = app.ConnectWebSocket();
        ws.WaitFor("addRepo", IsLinkedRepo);
    }

    [Fact]
    public void FrontEndLogsAreWrittenAtTheirLevelAndLogsAndSettingsSavesAreSent()
    {
        using var app = new TestApp();
        using var ws = app.ConnectWebSocket();
        ws.WaitFor("welcome");
        // Waiting for the error to come back as a level 4 log message before reading vcc.log gives
        // the program time to write both entries with their level tags.
        ws.Send("log", new { Message = "front warning", Level = "Warning", Timestamp = DateTime.Now });
        ws.Send("log", new { Message = "front error", Level = "Error", Timestamp = DateTime.Now });
        ws.WaitFor("log", d => d.GetProperty("Message").GetString() == "front error" && d.GetProperty("Level").GetInt32() == 4);
        var log = File.ReadAllText(Path.Combine(app.DataFolder, "Logs", "vcc.log"));
        Assert.Contains("[WRN] front warning", log);
        Assert.Contains("[ERR] front error", log);

        // Saving the default projects folder is broadcast as settingsChanged, whose text must
        // contain the new path.
        app.Post("settings/defaultProjectsFolder", new { defaultProjectPath = "/tmp/saved-folder" });
        ws.WaitFor("settingsChanged", d => d.GetString()!.Contains("/tmp/saved-folder"));
    }

    [Fact]
    public void SavedWindowGeometryIsUsedAtTheNextStartNeverBelowTheMinimum()
    {
        // The saved width of 500 is below the window's minimum, so the geometry expected after the
        // next start is (30, 40, 975, 700): the position and height are kept and the width is
        // raised to 975.
        var home = TestApp.HomeWithDataFile("settings.json", """{ "windowSizeData": { "x": 30, "y": 40, "width": 500, "height": 700 } }""");
        using var app = new TestApp(home);
        (int, int, int, int) Saved()
        {
            var w = app.Get("settings").GetProperty("data").GetProperty("windowSizeData");
            return (w.GetProperty("x").GetInt32(), w.GetProperty("y").GetInt32(), w.GetProperty("width").GetInt32(), w.GetProperty("height").GetInt32());
        }

        // the window's size and position are saved (debounced) once it is shown
        for (var i = 0; i < 50 && Saved() != (30, 40, 975, 700); i++) Thread.Sleep(100);
        // Polling above allows up to 5 seconds (50 × 100 ms) for the debounced save.
        Assert.Equal((30, 40, 975, 700), Saved());
        // Disposed here rather than at the end of scope so the program stops before its home
        // folder is deleted.
        app.Dispose();
        Directory.Delete(home, true);
    }
}
