// Stand-in for the Unity editor (a host program, not rebuilt here). Started as `Unity -projectPath <path> ...`, it does
// what the Unity-side SDK does for the Creator Companion: connects to ws://localhost:<VCC_API_PORT, default 5477>/,
// sends {"messageType":"projectConnected","data":"<path>"} and stays until it is ended or the socket closes. Like Unity, it first
// writes its version (UNITY_VERSION, set by the Editor/<version>/Editor/Unity script) into the project's ProjectVersion.txt.
using System.Net.WebSockets;
using System.Text.Json;

var projectPath = args[Array.IndexOf(args, "-projectPath") + 1];
var version = Environment.GetEnvironmentVariable("UNITY_VERSION");
if (version != null) File.WriteAllText(Path.Combine(projectPath, "ProjectSettings", "ProjectVersion.txt"), $"m_EditorVersion: {version}\n");
var port = Environment.GetEnvironmentVariable("VCC_API_PORT") ?? "5477";
using var socket = new ClientWebSocket();
await socket.ConnectAsync(new Uri($"ws://localhost:{port}/"), CancellationToken.None);
await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new { messageType = "projectConnected", data = projectPath }), WebSocketMessageType.Text, true, CancellationToken.None);
var buffer = new byte[4096];
try
{
    while ((await socket.ReceiveAsync(buffer, CancellationToken.None)).MessageType != WebSocketMessageType.Close) { }
}
catch (WebSocketException)
{
}
