/*
 * Runs a local HTTP and WebSocket API on one HttpListener prefix. The constructor starts the
 * listener and an accept chain in which Listen sends each local request either to
 * HandleHttpRequest or to HandleWSRequest. HandleHttpRequest checks for a localhost Origin,
 * answers CORS preflight and runs an HTTPHandlers route under that route's timeout.
 * HandleWSRequest keeps each socket in ConnectedClients, reads JSON messages for WSHandlers, and
 * tracks sockets that announce a project in connectedProjects, forwarding their connects and
 * disconnects to the first listed client. Every outgoing WebSocket send waits on one static
 * semaphore, and Close closes the sockets, cancels the shared token and stops the listener.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Serilog;
using VCCApp.Extensions;
using VCCApp.Models;
using VRC.PackageManagement;
using VRC.PackageManagement.Core;
using VRC.PackageManagement.Core.Types;
using VRC.PackageManagement.Core.Types.Packages;
using ILogger = Serilog.ILogger;
using System;
using System.IO;
using System.Threading;
using System.Text.Json.Nodes;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VRC.CreatorCompanion.Core;
using VRC.PackageManagement.Core.Types.Structs;

namespace VCCApp.Services;

public class ApiServer
{
    private HttpListener Listener;
    /// <summary>
    /// Comes from TokenSource and is cancelled only by Close; that cancellation ends the accept
    /// chain, the receive loops and pending sends.
    /// </summary>
    private CancellationToken Token;
    private CancellationTokenSource TokenSource;
    private HTTPHandlers HttpHandlers;
    private WSHandlers WsHandlers;

    /// <summary>
    /// Static and replaced by every constructor call; it is used only for HTTP response bodies,
    /// while WebSocket sends serialize with default options.
    /// </summary>
    public static JsonSerializerOptions JsonOptions;

    /// <summary>
    /// Static, so one send at a time runs across all sockets of all instances.
    /// </summary>
    private static SemaphoreSlim WSLock = new SemaphoreSlim(1, 1);
    /// <summary>
    /// A send that waits longer than this is logged as a TimeoutException and dropped.
    /// </summary>
    private static int WS_LOCK_TIMEOUT = 10000; // 10 seconds in milliseconds
    private const int FORCE_CLOSE_TIMEOUT = 3000; // 3 seconds in milliseconds

    /// <summary>
    /// Order matters: index 0 is the client that receives project connect and disconnect notices.
    /// Guarded by locking on the list itself.
    /// </summary>
    private List<WebSocket> ConnectedClients = new List<WebSocket>();
    /// <summary>
    /// Maps a socket to the project path from its "projectConnected" message; HandleWSRequest keeps
    /// at most one socket per path.
    /// </summary>
    public Dictionary<WebSocket, string> connectedProjects = new Dictionary<WebSocket, string>();
    /// <summary>
    /// Raised when a new connection leaves exactly one entry in ConnectedClients.
    /// </summary>
    public event EventHandler<WebSocket> OnFrontendConnected;

    /// <summary>
    /// Starts listening at once; HttpListener.Start throws on an invalid or already used prefix,
    /// before any handler exists.
    /// </summary>
    public ApiServer(string httpListenerPrefix)
    {
        TokenSource = new CancellationTokenSource();
        Token = TokenSource.Token;
        JsonOptions = new JsonSerializerOptions
        {
            IncludeFields = true,
            Converters = { new ObjectIdConverter() }
        };
        Listener = new HttpListener();
        Listener.Prefixes.Add(httpListenerPrefix);
        Listener.Start();

        HttpHandlers = new HTTPHandlers();
        WsHandlers = new WSHandlers();

        if (Listener.IsListening)
        {
            // Begins the accept chain, which Listen keeps going by re-arming itself.
            Listener.BeginGetContext(Listen, Listener);
        }
        else
        {
            throw new Exception("API server failed to start.");
        }
    }

    /// <summary>
    /// Broadcasts one message to every open client, serializing once with default options, so
    /// JsonOptions and its converter do not apply here. The catch sits outside the loop, so an
    /// exception on one socket is logged and the remaining sockets are skipped.
    /// </summary>
    public async Task SendWSMessage(WSMessage message)
    {
        var messageJson = JsonSerializer.Serialize(message);

        var sendBuffer = new ArraySegment<byte>(Encoding.UTF8.GetBytes(messageJson));

        var locked = false;
        try
        {
            // The lock result is stored before the check, so finally releases only a semaphore
            // that was actually taken.
            if (!(locked = await WSLock.WaitAsync(WS_LOCK_TIMEOUT)))
                throw new TimeoutException($"Timed out after {WS_LOCK_TIMEOUT} ms waiting to send");

            WebSocket[] clients;
            // Snapshot under the lock, so connections added or removed during the awaits below do
            // not disturb the loop.
            lock (ConnectedClients) clients = ConnectedClients.ToArray();
            foreach (WebSocket socket in clients)
            {
                if (socket.State == WebSocketState.Open)
                {
                    await socket.SendAsync(sendBuffer, WebSocketMessageType.Text, true, Token);
                }
            }
        }
        catch (Exception ex)
        {
            VRCLibLogger.LogError(ex, "Failed to send WebSocket message: {message}", ex.Message);
        }
        finally
        {
            if (locked) WSLock.Release();
        }
    }

    /// <summary>
    /// A string is sent verbatim as the frame text; any other value is JSON-serialized with default
    /// options, so null becomes "null".
    /// </summary>
    public async Task SendWSMessage(WebSocket client, object? message)
    {
        string data;
        if (message is string text)
        {
            data = text;
        }
        else
        {
            data = JsonSerializer.Serialize(message);
        }
        var sendBuffer = new ArraySegment<byte>(Encoding.UTF8.GetBytes(data));
        var locked = false;
        try
        {
            if (!(locked = await WSLock.WaitAsync(WS_LOCK_TIMEOUT)))
                throw new TimeoutException($"Timed out after {WS_LOCK_TIMEOUT} ms waiting to send");
            await client.SendAsync(sendBuffer, WebSocketMessageType.Text, true, Token);
        }
        catch (Exception ex)
        {
            VRCLibLogger.LogError(ex, "Failed to send WebSocket message: {message}", ex.Message);
        }
        finally
        {
            if (locked) WSLock.Release();
        }
    }

    /// <summary>
    /// Returns without calling EndGetContext once Close has cancelled the token.
    /// </summary>
    private void Listen(IAsyncResult result)
    {
        if (Token.IsCancellationRequested)
            return;

        var context = Listener.EndGetContext(result);
        // Re-armed before this request is processed, so the next request is accepted while this
        // one runs.
        Listener.BeginGetContext(Listen, Listener);

        // Requests from other machines get 401 before any WebSocket or CORS handling.
        if (!context.Request.IsLocal)
        {
            context.Response.StatusCode = 401;
            context.Response.OutputStream.Flush();
            context.Response.Close();
            return;
        }

        if (context.Request.IsWebSocketRequest)
        {
            Task.Run(async () =>
            {
                await HandleWSRequest(context).ConfigureAwait(false);
            }, Token);
        }
        else
        {
            Task.Run(async () =>
            {
                await HandleHttpRequest(context).ConfigureAwait(false);
            }, Token);
        }
    }

    private async Task HandleWSRequest(HttpListenerContext context)
    {
        // Browser pages must come from localhost; editor clients send no Origin header
        var originHeader = context.Request.Headers.Get("Origin");
        if (originHeader != null &&
            (!Uri.TryCreate(originHeader, UriKind.Absolute, out var wsOrigin) || wsOrigin.Host != "localhost"))
        {
            context.Response.StatusCode = 403;
            context.Response.Close();
            return;
        }

        try
        {
            // Accept the WebSocket connection
            var webSocketContext = await context.AcceptWebSocketAsync(null);

            var socket = webSocketContext.WebSocket;
            // Added before the welcome message so that broadcasts already include this socket.
            lock (ConnectedClients) ConnectedClients.Add(socket);

            // Send an initial message to signal connection has been established
            var welcomeMessage = new WSMessage
            {
                messageType = "welcome",
                data = new { success = true, message = "Welcome to the VCC WebSocket API" }
            };

            await SendWSMessage(socket, welcomeMessage);

            // Fires only for a connection that is alone in the list, such as the first one after
            // all the others have closed.
            if (ConnectedClients.Count == 1)
            {
                OnFrontendConnected?.Invoke(this, socket);
            }

            try
            {
                while (socket.State == WebSocketState.Open && !Token.IsCancellationRequested)
                {
                    // Buffer to receive the message from the client
                    var receiveBuffer = new ArraySegment<byte>(new byte[4096]);
                    var received = new MemoryStream();
                    WebSocketReceiveResult receiveResult;
                    do
                    {
                        receiveResult = await socket.ReceiveAsync(receiveBuffer, Token);
                        received.Write(receiveBuffer.Array!, 0, receiveResult.Count);
                    } while (!receiveResult.EndOfMessage);

                    // Parse the received message
                    if (receiveResult.MessageType == WebSocketMessageType.Close)
                    {
                        // Answers the client's close frame; continue goes back to the loop
                        // condition, which no longer sees Open and ends the loop.
                        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", Token);
                        continue;
                    }

                    // Trailing NUL characters are cut before parsing.
                    var receivedMessageJson = Encoding.UTF8.GetString(received.ToArray()).TrimEnd('\0');

                    var receivedMessage = JsonSerializer.Deserialize<WSMessage>(receivedMessageJson);

                    // Only a socket's first announcement is recorded; data.ToString() supplies the
                    // project path used as the key value.
                    if (receivedMessage.messageType == "projectConnected")
                    {
                        var projectFullName = receivedMessage.data.ToString();
                        if (projectFullName != null && !connectedProjects.ContainsKey(socket))
                        {
                            // If another socket already holds this path, it is closed, disposed
                            // and removed, so the new socket replaces it.
                            if (connectedProjects.ContainsValue(projectFullName))
                            {
                                WebSocket staleSocket;
                                lock (connectedProjects) staleSocket = connectedProjects.FindFirstKeyByValue(projectFullName);
                                if (staleSocket != null)
                                {
                                    try
                                    {
                                        await staleSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", Token);
                                        staleSocket.Dispose();
                                    }
                                    finally
                                    {
                                        // Removal is in finally so the old entry goes even when
                                        // CloseAsync throws.
                                        lock (connectedProjects) connectedProjects.Remove(staleSocket);
                                    }
                                }
                            }
                            lock (connectedProjects) connectedProjects.Add(socket, projectFullName);
                            VRCLibLogger.LogVerbose($"{projectFullName} has connected to the VCC.");
                            // Refreshes the stored project record whose Path equals the announced
                            // path, if one exists.
                            VCCDatabase.Instance.ProjectsCollection.FindOne(p => p.Path == projectFullName)?.UpdateFromUnityProject(new UnityProject(projectFullName));
                            WebSocket client;
                            // The announcement is forwarded unchanged to the earliest connection
                            // still listed.
                            lock (ConnectedClients) client = ConnectedClients[0]!;

                            await SendWSMessage(client, receivedMessage);
                        }

                    }

                    // Every message, projectConnected included, also goes through WsHandlers; a
                    // non-null reply goes back to the sender.
                    if (WsHandlers.TryGetHandler(receivedMessage, out var handler))
                    {
                        var response = await handler(receivedMessage);
                        if (response != null)
                        {
                            await SendWSMessage(socket, response);
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                // Cancellation on shutdown is ignored above; other errors are logged only for
                // sockets that are not registered projects.
                if (!connectedProjects.ContainsKey(socket))
                    VRCLibLogger.LogError(e, "Socket exception {exceptionType}: {message}", e.GetType().Name, e.Message);
            }
            finally
            {
                // Cleanup order: tell the first client about a project disconnect while the
                // mapping still exists, then drop and dispose the socket.
                if (ConnectedClients.Count > 0)
                {
                    if (connectedProjects.ContainsKey(socket))
                        await NotifyProjectClosure(socket);
                }
                lock (ConnectedClients) ConnectedClients.Remove(socket);
                socket.Dispose(); // Dispose of the socket only once
                VRCLibLogger.LogVerbose($"Closing a websocket connection.");
            }
        }
        catch (Exception)
        {
            // Reached when the handshake fails, so the plain HTTP response gets 500.
            context.Response.StatusCode = 500;
            context.Response.Close();
        }
    }
    /// <summary>
    /// Sends "projectDisconnected" with the project path to the first client if it is open, then
    /// removes the mapping either way.
    /// </summary>
    private async Task NotifyProjectClosure(WebSocket socket)
    {
        if (connectedProjects.ContainsKey(socket))
        {
            VRCLibLogger.LogInfo($"{connectedProjects[socket]} has disconnected.");
            WebSocket client;
            lock (ConnectedClients) client = ConnectedClients[0]!;
            if (client.State == WebSocketState.Open)
            {
                var wsMessage = new WSMessage
                {
                    messageType = "projectDisconnected",
                    data = connectedProjects[socket]
                };
                await SendWSMessage(client, wsMessage);
            }
            lock (connectedProjects) connectedProjects.Remove(socket);
        }
    }

    /// <summary>
    /// Runs CORS checks, routing and the route handler, always writing JSON for a matched route,
    /// even on failure.
    /// </summary>
    private async Task HandleHttpRequest(HttpListenerContext context)
    {
        // set CORS headers
        if (context.Request.Url == null || context.Request.Headers.Get("Origin") == null)
        {
            // Requests without an Origin header, such as non-browser calls, are turned away with
            // 500.
            context.Response.StatusCode = 500;
            await context.Response.OutputStream.FlushAsync(Token);
            context.Response.Close();
            return;
        }

        var origin = new Uri(context.Request.Headers.Get("Origin") ?? "");
        if (origin.Host == "localhost")
        {
            context.Response.AddHeader("Access-Control-Allow-Origin", origin.Scheme + "://" + origin.Authority);
            context.Response.AddHeader("Access-Control-Allow-Headers", "*");
            context.Response.AddHeader("Access-Control-Allow-Methods", "GET, POST, PUT, DELETE, OPTIONS");
        }
        else
        {
            // A non-localhost origin gets the default 200 with no body and no CORS headers, so a
            // browser blocks the page from reading it.
            await context.Response.OutputStream.FlushAsync(Token);
            context.Response.Close();
            return;
        }

        // Preflight is answered here, with the CORS headers set above, before any route lookup.
        if (context.Request.HttpMethod == "OPTIONS")
        {
            context.Response.StatusCode = 200;
            await context.Response.OutputStream.FlushAsync(Token);
            context.Response.Close();
            return;
        }

        // Only paths under /api/ are routed; others get 400.
        if (!context.Request.Url.AbsolutePath.StartsWith("/api/"))
        {
            context.Response.StatusCode = 400;
            await context.Response.OutputStream.FlushAsync(Token);
            context.Response.Close();
            return;
        }

        // The lookup also returns per-route options whose Timeout is in milliseconds.
        if (HttpHandlers.TryGetHandler(context.Request, out var handler, out var handlerOptions))
        {
            IApiResponse? result = null;
            context.Response.StatusCode = 200;
            context.Response.ContentType = "application/json";

            // Create timeout cancellation token
            using var timeoutTokenSource = new CancellationTokenSource(handlerOptions.Timeout);
            // Example: Timeout 30000 gives "30.0" for the messages below.
            var timeoutFormatted = TimeSpan.FromMilliseconds(handlerOptions.Timeout).TotalSeconds.ToString("F1");

            try
            {
                // With Timeout 0 the source is already cancelled, so this throws
                // OperationCanceledException and the 400 branch runs instead of 408.
                timeoutTokenSource.Token.ThrowIfCancellationRequested();
                // Run handler with timeout
                await Task.Run(async () =>
                {
                    result = await handler(context.Request);
                    // An ApiError result always goes out with success false.
                    if (result is ApiError)
                    {
                        result.success = false;
                    }
                }, Token).WaitAsync(timeoutTokenSource.Token);
            }
            catch (TaskCanceledException)
            {
                VRCLibLogger.LogError($"Request timed out after {timeoutFormatted} seconds");
                context.Response.StatusCode = 408;
                result = new ApiError
                {
                    success = false,
                    error = "Request Timeout",
                    data = $"Request timed out after {timeoutFormatted} seconds"
                };
            }
            catch (OperationCanceledException)
            {
                context.Response.StatusCode = 400;
                result = new ApiError
                {
                    success = false,
                    error = "Request Canceled",
                    data = $"Request was canceled after {timeoutFormatted} seconds"
                };
            }
            catch (Exception e)
            {
                VRCLibLogger.LogError(e, "Failed to handle HTTP request: {message}", e.Message);
                context.Response.StatusCode = 500;
                result = new ApiError
                {
                    success = false,
                    error = "Internal Server Error",
                    data = "An internal server error occurred"
                };
            }
            finally
            {
                timeoutTokenSource.Cancel();
                timeoutTokenSource.Dispose();
            }
            // Serialized as object so that the runtime type's members are written, using
            // JsonOptions.
            var resultJson = JsonSerializer.Serialize<object>(result!, JsonOptions);
            await new MemoryStream(Encoding.UTF8.GetBytes(resultJson)).CopyToAsync(context.Response.OutputStream, Token);

        }
        else
        {
            // The request body of an unmatched route is read to its end before the 404.
            if (context.Request.InputStream != Stream.Null)
            {
                // Never used. Keeping it intact in case it's useful for something in the future.
                var reader = new StreamReader(context.Request.InputStream);
                await reader.ReadToEndAsync();
            }

            context.Response.StatusCode = 404;
            await context.Response.OutputStream.FlushAsync(Token);
            context.Response.Close();
            return;
        }

        await context.Response.OutputStream.FlushAsync(Token);
        context.Response.Close();
    }

    /// <summary>
    /// Gives each client up to 3 seconds to finish a close handshake before the token is cancelled.
    /// </summary>
    public void Close()
    {
        WebSocket[] clients;
        lock (ConnectedClients) clients = ConnectedClients.ToArray();
        foreach (var client in clients)
        {
            try
            {
                // Send close frame and wait for up to 3 seconds
                client.CloseAsync(
                    WebSocketCloseStatus.NormalClosure,
                    "VCC is shutting down",
                    Token
                ).Wait(FORCE_CLOSE_TIMEOUT, Token);
            }
            catch (OperationCanceledException)
            {
                // Force close if the close was canceled
                client.Abort();
            }
        }
        // Cancelled only after the close frames, so they were sent with a live token; afterwards
        // the receive loops and Listen stop.
        TokenSource.Cancel();
        Listener.Stop();
        Listener.Close();
    }

    /// <summary>
    /// Calls Close only if the listener is still running.
    /// </summary>
    ~ApiServer()
    {
        if (Listener.IsListening)
            Close();
    }
}
