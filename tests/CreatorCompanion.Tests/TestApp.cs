/*
 * Starts the program as its own dotnet process, with HOME and XDG_DATA_HOME under a temporary
 * folder, and talks to it over HTTP and WebSocket as the front end does. The constructor waits for
 * the "Showing <url>" output line, reads the API port from the served page and sets up an
 * HttpClient that sends the static server's Origin. WsClient stores every message in the
 * background so WaitFor can also find messages that came before it was called. RepoServer runs
 * serve.sh on the fixed port 8765; the assembly attribute makes tests run one at a time, so two
 * servers never claim that port at once.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CreatorCompanion.Tests;

/// <summary>
/// Starts the program as a user would (its own process, HOME at a temporary folder) and talks to it
/// as the front end does. Runs inside the network namespace that tests/run.sh makes.
/// </summary>
public sealed class TestApp : IDisposable
{
    public static readonly string AppDirectory = AppContext.BaseDirectory;
    /// <summary>
    /// Five levels up from the build output folder (bin/&lt;configuration&gt;/&lt;framework&gt;/
    /// under the test project), which is the repository root.
    /// </summary>
    public static readonly string RepoRoot = Path.GetFullPath(Path.Combine(AppDirectory, "..", "..", "..", "..", ".."));

    /// <summary>
    /// Filled by the process's output and error handlers on other threads, so every access locks
    /// it.
    /// </summary>
    private readonly StringBuilder _output = new();
    /// <summary>
    /// Only a home made here is deleted on dispose; a home passed in stays with the caller.
    /// </summary>
    private readonly bool _ownsHome;

    public TestApp(string? home = null, params string[] args)
    {
        _ownsHome = home == null;
        Home = home ?? Directory.CreateTempSubdirectory("vcc-test-").FullName;
        Process = StartProcess(Home, args, _output);
        // The program prints the URL it shows; up to 30 seconds are allowed for start-up.
        var shown = WaitForOutput(@"Showing (\S+)", TimeSpan.FromSeconds(30));
        ShownUrl = shown.Groups[1].Value;
        // A start that shows a local file, such as the crash page, has no server: StaticUrl stays
        // empty, ApiPort stays 0 and Http keeps no base address.
        if (!ShownUrl.StartsWith("http://localhost:")) return;
        StaticUrl = new Uri(ShownUrl).GetLeftPart(UriPartial.Authority) + "/";
        var index = GetPage(StaticUrl + "project");
        // The page embeds the API address as "localhost:<port>"; the first match gives the port.
        ApiPort = int.Parse(Regex.Match(index, @"""localhost:(\d+)""").Groups[1].Value);
        Http = new HttpClient { BaseAddress = new Uri($"http://localhost:{ApiPort}/api/"), Timeout = TimeSpan.FromMinutes(2) };
        // Every API call carries the static server's origin, as the front end's calls do.
        Http.DefaultRequestHeaders.Add("Origin", StaticUrl.TrimEnd('/'));
    }

    public string Home { get; }
    public string DataFolder => Path.Combine(Home, ".local", "share", "WeldaRiaCreatorCompanion");
    public string SettingsPath => Path.Combine(DataFolder, "settings.json");
    public Process Process { get; }
    public string ShownUrl { get; } = "";
    public string StaticUrl { get; } = "";
    public int ApiPort { get; }
    public HttpClient Http { get; } = new();

    public string Output
    {
        get { lock (_output) return _output.ToString(); }
    }

    /// <summary>Fetches a page of the static server, waiting for it to start.</summary>
    public static string GetPage(string url)
    {
        // Retries up to 100 times, 100 ms apart, so about ten seconds; .Result wraps any failure,
        // including an error status, in AggregateException, and the 101st failure is thrown.
        for (var i = 0; ; i++)
        {
            try
            {
                return new HttpClient().GetStringAsync(url).Result;
            }
            catch (AggregateException) when (i < 100)
            {
                Thread.Sleep(100);
            }
        }
    }

    public static Process StartProcess(string home, string[] args, StringBuilder output)
    {
        // Runs the built program from the test output folder, with both streams redirected so they
        // can be kept.
        var startInfo = new ProcessStartInfo("dotnet") { WorkingDirectory = AppDirectory, RedirectStandardOutput = true, RedirectStandardError = true };
        startInfo.ArgumentList.Add(Path.Combine(AppDirectory, "CreatorCompanion.dll"));
        foreach (var arg in args) startInfo.ArgumentList.Add(arg);
        startInfo.Environment["HOME"] = home;
        // Points the data folder at home/.local/share, which DataFolder and HomeWithDataFile rely
        // on.
        startInfo.Environment["XDG_DATA_HOME"] = Path.Combine(home, ".local", "share");
        var process = new Process { StartInfo = startInfo };
        // A null line arrives when the stream closes; it is appended as an empty line.
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.Start();
        // Reading only begins after Start; both streams go into the same buffer.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    public Match WaitForOutput(string pattern, TimeSpan timeout)
    {
        var deadline = DateTime.Now + timeout;
        while (DateTime.Now < deadline)
        {
            var match = Regex.Match(Output, pattern);
            if (match.Success) return match;
            // The output is matched once more after the exit is seen, so lines written just before
            // the exit still count; then the loop stops early.
            if (Process.HasExited && !Regex.IsMatch(Output, pattern)) break;
            Thread.Sleep(100);
        }
        // Carries the whole output, so a failed start shows what the program printed.
        throw new TimeoutException($"No output matching {pattern}; output was:\n{Output}");
    }

    /// <summary>Calls the API as the front end does and returns the answer's JSON.</summary>
    public JsonElement Call(HttpMethod method, string path, object? body = null)
    {
        // A leading slash would replace the /api/ path of the base address, so it is removed.
        var request = new HttpRequestMessage(method, path.TrimStart('/'));
        // A request without a body still gets empty content.
        request.Content = body == null ? new StringContent("") : JsonContent.Create(body);
        var response = Http.Send(request);
        // The status code is not checked; the body is parsed as JSON either way, so an answer that
        // is not JSON throws JsonException.
        return JsonDocument.Parse(response.Content.ReadAsStringAsync().Result).RootElement;
    }

    /// <summary>Whether an answer says success.</summary>
    public static bool Ok(JsonElement answer) => answer.GetProperty("success").GetBoolean();

    public JsonElement Get(string path) => Call(HttpMethod.Get, path);
    public JsonElement Post(string path, object? body = null) => Call(HttpMethod.Post, path, body);
    public JsonElement Delete(string path, object? body = null) => Call(HttpMethod.Delete, path, body);

    /// <summary>A temporary home whose data folder holds one file, for a start that reads it.</summary>
    public static string HomeWithDataFile(string fileName, string content)
    {
        var home = Directory.CreateTempSubdirectory("vcc-test-").FullName;
        var file = Path.Combine(home, ".local", "share", "WeldaRiaCreatorCompanion", fileName);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, content);
        return home;
    }

    /// <summary>Makes the plainest Unity project folder (Assets/, ProjectSettings/ProjectVersion.txt).</summary>
    public static string MakeUnityProject(string path, string unityVersion = "2022.3.22f1")
    {
        // Assets and ProjectSettings/ProjectVersion.txt with the editor version line are all it
        // writes.
        Directory.CreateDirectory(Path.Combine(path, "Assets"));
        Directory.CreateDirectory(Path.Combine(path, "ProjectSettings"));
        File.WriteAllText(Path.Combine(path, "ProjectSettings", "ProjectVersion.txt"), $"m_EditorVersion: {unityVersion}\n");
        return path;
    }

    /// <summary>
    /// Without the front-end flag no Origin header is sent.
    /// </summary>
    public WsClient ConnectWebSocket(bool asFrontend = true) => new(ApiPort, asFrontend ? StaticUrl.TrimEnd('/') : null);

    public void Dispose()
    {
        try
        {
            if (!Process.HasExited)
            {
                // Kills the whole process tree, which includes editors that the program started.
                Process.Kill(true);
                // Waits up to ten seconds; HasExited and Kill throw InvalidOperationException when
                // no process is associated, and that is ignored.
                Process.WaitForExit(10000);
            }
        }
        catch (InvalidOperationException)
        {
        }
        if (_ownsHome)
        {
            // A folder that cannot be deleted is left behind without failing the test.
            try { Directory.Delete(Home, true); } catch (IOException) { }
        }
    }
}

/// <summary>A WebSocket client that keeps every message it receives.</summary>
public sealed class WsClient : IDisposable
{
    /// <summary>
    /// Written by the receive loop and read by test threads, so every access locks it.
    /// </summary>
    private readonly List<JsonElement> _messages = new();

    public WsClient(int port, string? origin)
    {
        // Set before connecting, because the header goes out with the handshake.
        if (origin != null) Socket.Options.SetRequestHeader("Origin", origin);
        Socket.ConnectAsync(new Uri($"ws://localhost:{port}/"), CancellationToken.None).Wait();
        // Receives on a background task for the life of the socket; the constructor does not wait
        // for it.
        Task.Run(Receive);
    }

    /// <summary>
    /// Property initializers run before the constructor body, so the socket exists when the
    /// constructor uses it.
    /// </summary>
    public ClientWebSocket Socket { get; } = new();

    /// <summary>
    /// Sends the same {messageType, data} envelope that WaitFor reads from received messages.
    /// </summary>
    public void Send(string messageType, object? data) =>
        Socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new { messageType, data }), WebSocketMessageType.Text, true, CancellationToken.None).Wait();

    /// <summary>
    /// Scans every stored message from the first one, so the earliest match wins, even one received
    /// before the call, and a later call can return it again. Polls every 100 ms for 30 seconds by
    /// default.
    /// </summary>
    public JsonElement WaitFor(string messageType, Func<JsonElement, bool>? match = null, int seconds = 30)
    {
        var deadline = DateTime.Now.AddSeconds(seconds);
        while (DateTime.Now < deadline)
        {
            lock (_messages)
            {
                foreach (var message in _messages)
                {
                    if (message.GetProperty("messageType").GetString() == messageType && (match == null || match(message.GetProperty("data"))))
                        return message.GetProperty("data");
                }
            }
            Thread.Sleep(100);
        }
        // Names the types of all messages received so far, to help read a failed wait.
        throw new TimeoutException($"No WS message {messageType}; got: {string.Join(", ", Messages.Select(m => m.GetProperty("messageType").GetString()))}");
    }

    public List<JsonElement> Messages
    {
        // Returns a copy, so callers can enumerate it while messages keep arriving.
        get { lock (_messages) return _messages.ToList(); }
    }

    private async Task Receive()
    {
        // A message can come in several frames; they are gathered into this 1 MiB buffer before
        // parsing.
        var buffer = new byte[1 << 20];
        try
        {
            while (Socket.State == WebSocketState.Open)
            {
                var count = 0;
                WebSocketReceiveResult result;
                do
                {
                    // Each frame is appended after those already received.
                    result = await Socket.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), CancellationToken.None);
                    count += result.Count;
                } while (!result.EndOfMessage);
                // A close frame ends the loop without parsing.
                if (result.MessageType == WebSocketMessageType.Close) break;
                var message = JsonDocument.Parse(Encoding.UTF8.GetString(buffer, 0, count)).RootElement;
                lock (_messages) _messages.Add(message);
            }
        }
        catch (WebSocketException)
        {
        }
    }

    public void Dispose() => Socket.Dispose();
}

/// <summary>The stand-in repository server (stubs/repos/serve.sh) on the port the default settings name.</summary>
public sealed class RepoServer : IDisposable
{
    /// <summary>
    /// The port the program's default settings use for repositories.
    /// </summary>
    public const int Port = 8765;
    public static readonly string Url = $"http://localhost:{Port}/";

    public RepoServer()
    {
        var startInfo = new ProcessStartInfo("bash") { RedirectStandardOutput = true, RedirectStandardError = true };
        startInfo.ArgumentList.Add(Path.Combine(TestApp.RepoRoot, "stubs", "repos", "serve.sh"));
        startInfo.ArgumentList.Add(Port.ToString());
        Process = Process.Start(startInfo)!;
        // The redirected streams are read so the script cannot block on a full pipe.
        Process.BeginOutputReadLine();
        Process.BeginErrorReadLine();
        // Blocks until the server answers, for about ten seconds at most.
        TestApp.GetPage(Url);
    }

    public Process Process { get; }

    public void Dispose()
    {
        // Kills the whole tree, so processes that the script started end as well.
        Process.Kill(true);
        Process.WaitForExit(10000);
    }
}
