/*
 * Serves the web app's built files over an HttpListener as a hosted service, answering only local
 * requests. StartAsync starts the listener and launches a background loop. StopAsync cancels the
 * shared token, stops and closes the listener, then waits up to ten seconds for that loop to end.
 * Request paths without an extension are rewritten to index.html, and its {{API_URL}} placeholder
 * is replaced with the API server's localhost port. Other files are streamed unchanged. Missing
 * files and files outside the asset root give 404, unknown extensions give 400, and other failures
 * abort the response.
 */
using System.Net;
using Microsoft.Extensions.Hosting;

namespace VCCApp.Services;

public class StaticFileServer : IHostedService
{
    public StaticFileServer(string httpListenerPrefix)
    {
        // WebAssetsRoot is static but assigned here, so GetRequestedWebAppFile only has a root
        // once an instance exists, and every new instance overwrites it.
        WebAssetsRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebApp", "Dist");

        TokenSource = new CancellationTokenSource();
        // The token is cached so that Listen and StopAsync both observe the same cancellation.
        Token = TokenSource.Token;
        this.httpListenerPrefix = httpListenerPrefix;
        Listener = new HttpListener();
        Listener.Prefixes.Add(httpListenerPrefix);
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        Listener.Start();
        if (!Listener.IsListening) throw new Exception($"Failed to start listener at {httpListenerPrefix}");

        _listeningTask = Listen(Token);
        // If the loop has already ended before its first pending await, that task is handed back
        // so the host sees the fault; otherwise the loop keeps running in the background.
        if (_listeningTask.IsCompleted) return _listeningTask;

        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Cancelling first makes the pending WaitAsync in Listen throw
            // OperationCanceledException; that throw happens outside the per-request try, so it
            // ends the loop.
            await TokenSource.CancelAsync();
            Listener.Stop();
            Listener.Close();
        }
        finally
        {
            try
            {
                // Only a loop that ended by cancellation is swallowed here; a timeout or a fault
                // still propagates to the host.
                await _listeningTask.WaitAsync(TimeSpan.FromSeconds(10), cancellationToken);
            }
            catch (OperationCanceledException) when (_listeningTask.IsCanceled)
            {
            }
        }
    }

    private async Task Listen(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            // WaitAsync is what lets cancellation interrupt a GetContextAsync call that would
            // otherwise wait forever for the next request.
            var context = await Listener.GetContextAsync().WaitAsync(token);

            try
            {
                // Non-local requests are closed with the default status and an empty body.
                if (!context.Request.IsLocal)
                {
                    await context.Response.OutputStream.FlushAsync(token);
                    context.Response.Close();

                    continue;
                }

                if (context.Request.Url is null)
                {
                    await context.Response.OutputStream.FlushAsync(token);
                    context.Response.Close();

                    continue;
                }

                var requestPath = context.Request.Url.AbsolutePath;
                var requestExtension = Path.GetExtension(requestPath);
                var handleApiUrl = false;

                // Extensionless paths such as /projects/42 are treated as client-side routes: all
                // of them serve index.html with the API URL substituted.
                if (string.IsNullOrWhiteSpace(requestExtension))
                {
                    requestPath = "/index.html";
                    requestExtension = ".html";
                    handleApiUrl = true;
                }

                // The [1..] slice drops the leading slash so Path.Combine does not treat the path
                // as rooted; for example, /assets/app.js becomes WebAssetsRoot/assets/app.js.
                var requestFile = Path.Combine(WebAssetsRoot, requestPath[1..]);

                // The file is opened before the MIME check, so a missing file with an unknown
                // extension still yields 404 rather than 400.
                await using (var targetFile = GetRequestedWebAppFile(requestFile))
                {
                    // Extension lookup uses the dictionary's default case-sensitive comparer, so
                    // /logo.PNG is rejected with 400.
                    if (!MimeMapping.ContainsKey(requestExtension))
                    {
                        context.Response.StatusCode = 400;
                        await context.Response.OutputStream.FlushAsync(Token);
                        context.Response.Close();

                        continue;
                    }

                    context.Response.ContentType = MimeMapping[requestExtension];
                    context.Response.StatusCode = 200;

                    if (handleApiUrl)
                    {
                        using var sr = new StreamReader(targetFile);
                        var page = await sr.ReadToEndAsync();
                        page = page.Replace("{{API_URL}}", $"localhost:{Program.ApiServerPort}");

                        var bytes = System.Text.Encoding.UTF8.GetBytes(page);
                        // The length is taken from the UTF-8 bytes, not from the string, because
                        // non-ASCII characters take more than one byte.
                        context.Response.ContentLength64 = bytes.Length;
                        await context.Response.OutputStream.WriteAsync(bytes, Token);
                    }
                    else
                    {
                        context.Response.ContentLength64 = targetFile.Length;
                        await targetFile.CopyToAsync(context.Response.OutputStream, Token);
                    }
                }

                await context.Response.OutputStream.FlushAsync(Token);
                context.Response.Close();
            }
            catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
            {
                context.Response.StatusCode = 404;
                context.Response.Close();
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                context.Response.Abort();
            }
        }
    }

    /// <summary>
    /// GetFullPath resolves any dot segments before the prefix check. Appending the separator stops
    /// a sibling folder such as Dist2 from matching the prefix of Dist. Rejected paths throw
    /// FileNotFoundException so that they take the same 404 route as missing files.
    /// </summary>
    private static FileStream GetRequestedWebAppFile(string path) =>
        Path.GetFullPath(path).StartsWith(WebAssetsRoot + Path.DirectorySeparatorChar) ? File.OpenRead(path) : throw new FileNotFoundException("Not in the web app folder", path);
    private readonly HttpListener Listener;
    private readonly CancellationToken Token;
    private readonly CancellationTokenSource TokenSource;
    private readonly string httpListenerPrefix;
    private Task _listeningTask;

    private static string WebAssetsRoot;
    /// <summary>
    /// Only these extensions are served; each key includes the leading dot exactly as
    /// Path.GetExtension returns it.
    /// </summary>
    private static Dictionary<string, string> MimeMapping = new()
    {
        { ".png", "image/png" },
        { ".ico", "image/x-icon" },
        { ".json", "application/json" },
        { ".html", "text/html" },
        { ".css", "text/css" },
        { ".map", "application/json" },
        { ".js", "application/x-javascript" },
        { ".svg", "image/svg+xml" }
    };
}
