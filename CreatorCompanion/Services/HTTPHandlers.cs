/*
 * Exposes the desktop app's local HTTP API by mapping "METHOD:/api/path" keys to private static
 * handler methods, each of which takes the raw HttpListenerRequest and returns an IApiResponse
 * that is either an ApiResult or an ApiError. The constructor finds every handler by reflection,
 * so adding a route means adding a method with an ApiHandler attribute; an ApiTimeoutAttribute
 * sets a per-route timeout in HandlerOptions. Handlers read JSON bodies or query strings, work
 * with shared state such as the settings file (loaded, changed and saved on each call), the LiteDB
 * project and editor collections, the package repositories and the spawned-process table. Long
 * jobs such as updating, creating, backing up or migrating projects start in a background
 * Task.Run, return a "started" result at once, and later report progress and outcome as WebSocket
 * messages through Program.ApiServer. Calls that touch windows or start shell processes are sent
 * through Program.MainWindow.Invoke.
 */
using System.IO.Compression;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using LiteDB;
using Newtonsoft.Json.Linq;
using VCCApp.Analytics;
using VCCApp.Attributes;
using VCCApp.Models;
using VRC.CreatorCompanion.Core;
using VRC.CreatorCompanion.Core.Models;
using VRC.PackageManagement;
using VRC.PackageManagement.Core;
using VRC.PackageManagement.Core.Types;
using VRC.PackageManagement.Core.Types.Packages;
using VRC.PackageManagement.Core.Types.Providers;
using VRC.PackageManagement.Resolver;
using OperatingSystem = VRC.CreatorCompanion.Core.Utilities.OperatingSystem;
using VCCDatabase = VRC.CreatorCompanion.Core.VCCDatabase;
using Utilities = VRC.PackageManagement.Core.Utilities;
using CoreUtilities = VRC.CreatorCompanion.Core.Utilities;
using JsonSerializer = System.Text.Json.JsonSerializer;
using LogEvent = VCCApp.Models.LogEvent;


using System.Text.RegularExpressions;
using System.Threading;
using Serilog.Events;
using Helpers = VCCApp.Extensions.Helpers;

namespace VCCApp.Services;

public class HTTPHandlers
{
    /// <summary>
    /// Routing table keyed by "METHOD:/api/path"; the value pairs the handler delegate with its
    /// options. TryGetHandler builds the same key shape from a request, so both sides must agree on
    /// the format.
    /// </summary>
    private readonly Dictionary<string, (Func<HttpListenerRequest, Task<IApiResponse>>, HandlerOptions)> _handlers = new();
    /// <summary>
    /// Returns the same dictionary instance, not a copy, so callers can see and change the
    /// registered routes.
    /// </summary>
    public Dictionary<string, (Func<HttpListenerRequest, Task<IApiResponse>>, HandlerOptions)> Handlers => _handlers;

    /// <summary>
    /// Registration runs once per instance: the routing table is filled from attributes and not
    /// from any config, so a handler exists only if its method is private, static and carries an
    /// ApiHandler attribute.
    /// </summary>
    public HTTPHandlers()
    {
        // Use reflection to find all methods with the ApiHandler attribute
        MethodInfo[] methods = typeof(HTTPHandlers).GetMethods(BindingFlags.NonPublic | BindingFlags.Static);
        // Each private static method is checked in turn; methods without an ApiHandler attribute
        // (such as EmptyHandler or the helpers) keep an empty routing key and are skipped at the
        // end.
        foreach (MethodInfo method in methods)
        {
            // Passing false means only attributes declared directly on the method are read, not
            // inherited ones.
            object[] attributes = method.GetCustomAttributes(false);
            // Stays empty unless an ApiHandler attribute is found, which is the signal used below
            // to decide whether to register the method.
            string routingKey = "";
            // Placeholder delegate so the variable is always assigned even for methods that never
            // become routes.
            Func<HttpListenerRequest, Task<IApiResponse>> handlerFunc = EmptyHandler;
            // A fresh options object per method, so a timeout from one handler never leaks into
            // the next.
            HandlerOptions options = new();
            foreach (object attribute in attributes)
            {
                // Attributes come in no guaranteed order, so the ApiHandler and timeout checks are
                // done independently for every attribute rather than relying on one appearing
                // first.
                if (attribute is ApiHandler apiAttribute)
                {
                    // CreateDelegate binds the static method directly; a method tagged ApiHandler
                    // whose signature is not (HttpListenerRequest) -> Task<IApiResponse> makes
                    // this call throw and the constructor fail.
                    handlerFunc = (Func<HttpListenerRequest, Task<IApiResponse>>)Delegate.CreateDelegate(
                        typeof(Func<HttpListenerRequest, Task<IApiResponse>>),
                        method
                    );
                    // The "/api" prefix is added here, so attribute paths omit it. For example
                    // Method POST and Path "/commands/update" become "POST:/api/commands/update".
                    routingKey = $"{apiAttribute.Method}:/api{apiAttribute.Path}";
                }
                // Separate from the ApiHandler test so an ApiTimeoutAttribute is applied whether
                // it appears before or after the ApiHandler attribute.
                switch (attribute)
                {
                    case ApiTimeoutAttribute t:
                        // Copies the attribute's timeout into this method's options; routes
                        // without the attribute keep the HandlerOptions default.
                        options.Timeout = t.Timeout;
                        break;
                }
            }

            // The first method registered for a key wins; a later method with the same method and
            // path is silently skipped instead of throwing.
            if (!string.IsNullOrWhiteSpace(routingKey) && !_handlers.ContainsKey(routingKey))
                _handlers.Add(routingKey, (handlerFunc, options));
        }
    }

    /// <summary>
    /// Adds a route at runtime; the caller must supply the full "METHOD:/api/path" key.
    /// Dictionary.Add throws ArgumentException if the key is already present, unlike the
    /// constructor which skips duplicates.
    /// </summary>
    public void AddHandler(string path, (Func<HttpListenerRequest, Task<IApiResponse>>, HandlerOptions) handler)
    {
        _handlers.Add(path, handler);
    }


    /// <summary>
    /// Looks up a route for an incoming request. Both out values are always set, to EmptyHandler
    /// and default options on a miss, so callers must check the boolean rather than the delegate.
    /// </summary>
    public bool TryGetHandler(HttpListenerRequest request, out Func<HttpListenerRequest, Task<IApiResponse>> handler, out HandlerOptions options)
    {
        // A request without a URL cannot form a key and is reported as unrouted.
        if (request.Url is null)
        {

            handler = EmptyHandler;
            options = new HandlerOptions();
            return false;
        }
        // AbsolutePath leaves out the query string, so "GET /api/projects/project?id=x" routes to
        // "GET:/api/projects/project" and handlers read parameters themselves. The HTTP method
        // string must match the attribute's Method text exactly.
        string key = request.HttpMethod + ":" + request.Url.AbsolutePath;
        // One dictionary lookup returns both the delegate and its options together.
        if (_handlers.TryGetValue(key, out var value))
        {
            handler = value.Item1;
            options = value.Item2;
            return true;
        }
        // Miss path: same defaults as the null-URL case.
        options = new HandlerOptions();
        handler = EmptyHandler;
        return false;
    }

    /// <summary>
    /// No-op handler that reports success with no data; used as the fallback delegate everywhere a
    /// handler is needed but none was found.
    /// </summary>
    private static Task<IApiResponse> EmptyHandler(HttpListenerRequest request)
    {
        return Task.FromResult<IApiResponse>(new ApiResult { success = true });
    }


    /// <summary>
    /// Maps a tool id sent by the client to a path relative to the application base directory;
    /// HandleLaunchTool only launches ids present here.
    /// </summary>
    private static readonly Dictionary<string, string> _vccTools = new()
    {
        {"com.weldaria.vrc-quick-launcher", @"Tools\VRC Quick Launcher\VRC Quick Launcher.exe"}
    };
    #region Command API
    // handles OpenFolderPicker
    [ApiHandler(ApiHandler.HttpMethod.POST, "/commands/openFolderPicker")]
    private static Task<IApiResponse> HandleOpenFolderPicker(HttpListenerRequest request)
    {
        // The body is deserialized synchronously from the request stream; startingPath and
        // allowMultiple drive the dialog.
        OpenFolderPickerRequest data = JsonSerializer.Deserialize<OpenFolderPickerRequest>(request.InputStream)!;
        string? startingPath = data.startingPath;
        // If the start path is not an existing folder, its parent is used instead. For example a
        // path to a file "C:\a\b.txt" becomes "C:\a", so the dialog can open next to that file.
        if (startingPath is not null && !Directory.Exists(startingPath))
            startingPath = Directory.GetParent(startingPath)?.FullName;
        FileSystemPickerResponse fileSystemPickerResponse = new();
        // The dialog title gets "(s)" when several folders may be picked. If there is no main
        // window the null-conditional leaves paths null.
        string[]? paths = Program.MainWindow?.ShowOpenFolder("Select Folder" + (data.allowMultiple ? "(s)" : ""), startingPath, data.allowMultiple);
        // A cancelled dialog leaves paths null; the response is still a success carrying an empty
        // picker response, so clients must check Path for null.
        if (paths is not null)
        {
            fileSystemPickerResponse.Paths = paths;
            fileSystemPickerResponse.Path = paths.FirstOrDefault();
        }

        // Path mirrors the first selected entry so single-selection callers need not index Paths.
        return Task.FromResult<IApiResponse>(new ApiResult { success = true, data = fileSystemPickerResponse });
    }

    // handles OpenFilePicker
    [ApiHandler(ApiHandler.HttpMethod.POST, "/commands/openFilePicker")]
    private static Task<IApiResponse> HandleOpenFilePicker(HttpListenerRequest request)
    {
        // Same flow as the folder picker, except the starting path is passed through unchanged
        // without falling back to a parent folder.
        OpenFilePickerRequest data = JsonSerializer.Deserialize<OpenFilePickerRequest>(request.InputStream)!;
        string? startingPath = data.startingPath;
        FileSystemPickerResponse fileSystemPickerResponse = new();
        // Title is "Select File" or "Select File(s)" depending on allowMultiple.
        string[]? paths = Program.MainWindow?.ShowOpenFile("Select File" + (data.allowMultiple ? "(s)" : ""), startingPath, data.allowMultiple);
        if (paths is not null)
        {
            fileSystemPickerResponse.Paths = paths;
            fileSystemPickerResponse.Path = paths.FirstOrDefault();
        }

        return Task.FromResult<IApiResponse>(new ApiResult { success = true, data = fileSystemPickerResponse });
    }

    // handles OpenURL
    [ApiHandler(ApiHandler.HttpMethod.POST, "/commands/openUrl")]
    private static async Task<IApiResponse> HandleOpenUrl(HttpListenerRequest request)
    {
        // The url string is passed to the Uri constructor and later to the shell unchanged.
        OpenUrlRequest body = await JsonSerializer.DeserializeAsync<OpenUrlRequest>(request.InputStream);
        try
        {
            // Throws UriFormatException for relative or malformed strings, which the catch turns
            // into an "Invalid url" error.
            Uri uri = new(body.url);
            // Links with the app's own "vcc" scheme are handled in-process by VCCSchemeHandlers
            // and never reach the shell.
            if (uri.Scheme == "vcc")
                return await VCCSchemeHandlers.HandleCustomUrl(uri);
            if (AllowedUrlSchemes.Contains(uri.Scheme))
            {
                // UseShellExecute lets the operating system pick the default handler for the URL,
                // such as the browser for http.
                Process process = new() { StartInfo = { UseShellExecute = true, FileName = body.url } };
                process.Start();
                return new ApiResult { success = true, data = $"Opened url `{body.url}`" };
            }
            return new ApiError { success = false, error = "Unsupported scheme", data = "Unsupported scheme in url " + body.url };
        }
        catch (UriFormatException)
        {
            // Only UriFormatException is caught here; other exceptions propagate to the caller of
            // the handler.
            return new ApiError { success = false, error = "Invalid url", data = "Invalid url " + body.url };
        }
    }

    // handles commands/launchTool
    private static readonly string[] AllowedUrlSchemes = { "http", "https", "unityhub" };
    /// <summary>
    /// Launches a bundled tool identified by toolId. An id not present in _vccTools makes the
    /// dictionary indexer throw KeyNotFoundException.
    /// </summary>
    [ApiHandler(ApiHandler.HttpMethod.POST, "/commands/launchTool")]
    private static async Task<IApiResponse> HandleLaunchTool(HttpListenerRequest request)
    {
        LaunchToolRequest body = await JsonSerializer.DeserializeAsync<LaunchToolRequest>(request.InputStream);
        // The lookup translates the client's id into a relative executable path.
        string toolPath = _vccTools[body.toolId];
        // Resolved against the application's base directory, not the current working directory.
        string fullPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, toolPath);
        var process = new Process();
        process.StartInfo.UseShellExecute = true;
        process.StartInfo.FileName = "file:///" + fullPath;
        // The process is started through the main window's Invoke so the launch happens on the UI
        // thread.
        Program.MainWindow.Invoke(() => process.Start());
        return new ApiResult { success = true, data = $"Launched tool `{body.toolId}`" };
    }

    // handles /commands/clearSettings
    [ApiHandler(ApiHandler.HttpMethod.POST, "/commands/clearSettings")]
    private static Task<IApiResponse> HandleClearSettings(HttpListenerRequest request)
    {
        // Clearing is refused when there is no settings file, with a logged error and an ApiError.
        if (!File.Exists(Constants.SettingsFilePath))
        {
            VRCLibLogger.LogError("Could not clear settings because the file does not exist " + Constants.SettingsFilePath);
            return Task.FromResult<IApiResponse>(new ApiError { success = false, error = "Failed to clear settings", data = "Could not clear settings because settings file does not exist " + Constants.SettingsFilePath });
        }
        // The file is deleted before reloading so that Settings.Load runs with no file present;
        // the success message describes the result as recreated.
        File.Delete(Constants.SettingsFilePath);
        // The return value is discarded; the call is made for its side effect of loading settings
        // again after deletion.
        Settings.Load();
        VRCLibLogger.LogInfo("Settings file has been cleared and recreated");
        return Task.FromResult<IApiResponse>(new ApiResult { success = true, data = "Settings file has been cleared and recreated" });
    }

    // handles /commands/clearData
    [ApiHandler(ApiHandler.HttpMethod.POST, "/commands/clearData")]
    private static Task<IApiResponse> HandleClearData(HttpListenerRequest request)
    {
        // Same guard as settings clearing, applied to the LiteDB database file.
        if (!File.Exists(Constants.DatabasePath))
        {
            VRCLibLogger.LogError("Could not clear Data because the file does not exist " + Constants.DatabasePath);
            return Task.FromResult<IApiResponse>(new ApiError { success = false, error = "Failed to clear Data", data = "Could not clear data because vcc.liteDb file does not exist" });
        }
        // The database is disconnected first so the file is not held open by the database when it
        // is deleted.
        VCCDatabase.Instance.Disconnect();
        // Deleting the file removes all stored projects and Unity editor records.
        File.Delete(Constants.DatabasePath);
        // Reload reopens the database after the file is gone, and the success message describes
        // this as recreated.
        VCCDatabase.Instance.Reload();
        VRCLibLogger.LogInfo("Database file has been cleared and recreated");
        return Task.FromResult<IApiResponse>(new ApiResult { success = true, data = "Database file has been cleared and recreated" });
    }

    // handles /commands/copySettings
    [ApiHandler(ApiHandler.HttpMethod.POST, "/commands/copySettings")]
    private static Task<IApiResponse> HandleCopySettings(HttpListenerRequest request)
    {
        // This route always fails; it logs an error and returns an ApiError explaining that
        // copying is limited to beta builds.
        VRCLibLogger.LogError("Settings can only be copied in beta builds");
        return Task.FromResult<IApiResponse>(new ApiError { success = false, error = "Cannot copy settings", data = "Settings can only be copied in beta builds" });
    }

    // handles /commands/copyData
    [ApiHandler(ApiHandler.HttpMethod.POST, "/commands/copyData")]
    private static Task<IApiResponse> HandleCopyData(HttpListenerRequest request)
    {
        // Like copySettings, this route never succeeds in this build and only reports that copying
        // data is limited to beta builds.
        VRCLibLogger.LogError("Data can only be copied in beta builds");
        return Task.FromResult<IApiResponse>(new ApiError { success = false, error = "Cannot copy data", data = "Data can only be copied in beta builds" });
    }

    // handles /commands/backupSettings
    [ApiHandler(ApiHandler.HttpMethod.POST, "/commands/backupSettings")]
    private static Task<IApiResponse> HandleBackupSettings(HttpListenerRequest request)
    {
        // A missing settings file means there is nothing to back up.
        if (!File.Exists(Constants.SettingsFilePath))
            return Task.FromResult<IApiResponse>(new ApiError { success = false, error = "Failed to backup settings", data = "Could not backup settings because settings file does not exist" });
        string fileContents = File.ReadAllText(Constants.SettingsFilePath);
        string folderPath = Directory.GetParent(Constants.SettingsFilePath)!.FullName;
        string[] filesInFolder = Directory.GetFiles(folderPath);

        // The backup number starts at 1 and is increased by one for each existing backup file, so
        // the new name follows the count of backups already present.
        int count = 1;
        foreach (string fileInFolder in filesInFolder)
        {
            // A file counts only if its name starts with "settings-old" and its extension is
            // ".json". For example with settings-old-1.json and settings-old-2.json present, count
            // becomes 3.
            if (!Path.GetFileName(fileInFolder).StartsWith("settings-old") || Path.GetExtension(fileInFolder) != ".json")
                continue;
            count += 1;
        }

        // Continuing the example, the new backup is written as settings-old-3.json next to the
        // settings file.
        string backupPath = Path.Combine(folderPath, $"settings-old-{count}.json");

        // The backup is a plain text copy of the current settings contents read above.
        File.WriteAllText(backupPath, fileContents);
        VRCLibLogger.LogInfo("Settings file has been backed up to " + backupPath);
        return Task.FromResult<IApiResponse>(new ApiResult { success = true, data = "Settings file has been backed up" });
    }

    // handles /commands/update
    [ApiHandler(ApiHandler.HttpMethod.POST, "/commands/update")]
    private static async Task<IApiResponse> HandleUpdate(HttpListenerRequest request)
    {
        // Asks the updater whether a newer version exists before doing anything else.
        VCCUpdater.UpdateInfo updateInfo = await VCCUpdater.UpdateAvailable();
        if (!updateInfo.UpdateAvailable)
            return new ApiError { success = false, error = "Failed to update", data = "Creator Companion is up to date" };
        // The download and installer launch run in the background without being awaited, so the
        // HTTP response below returns at once and the client follows progress over the WebSocket.
        Task.Run(async () =>
        {
            string filePath = "";
            // Starts at -1 so the first report, even at 0 percent, is sent.
            int lastProgressCount = -1;
            await VCCUpdater.DownloadUpdate((sender, args) =>
            {
                // Only increasing percentages are forwarded, so repeated reports of the same value
                // do not flood the WebSocket.
                if (args.ProgressPercentage > lastProgressCount)
                {
                    lastProgressCount = args.ProgressPercentage;
                    var message = new WSMessage
                    {
                        messageType = "updateProgress",
                        data = args.ProgressPercentage
                    };
                    // Wait blocks the progress callback until the message has been sent, keeping
                    // progress messages in order.
                    Task.Run(async () =>
                    {
                        await Program.ApiServer.SendWSMessage(message);
                    }).Wait();
                }
            }, path =>
            {
                // The completion callback stores where the installer was saved; an empty value
                // afterwards means the download did not produce a file.
                filePath = path;
            });
            // A final 100 is always sent after the download call returns, whether or not a file
            // was produced.
            await Program.ApiServer.SendWSMessage(new WSMessage
            {
                messageType = "updateProgress",
                data = 100
            });
            // No file path means the download failed; the client receives an updateStatus error
            // and the app stays open.
            if (string.IsNullOrWhiteSpace(filePath))
            {
                var errorMessage = new WSMessage
                {
                    messageType = "updateStatus",
                    data = new ApiError { success = false, error = "Failed to update", data = "New version download was unsuccessful" }
                };
                await Program.ApiServer.SendWSMessage(errorMessage);
                return;
            }
            var process = new Process();
            // The downloaded installer is started through the shell with the "/SILENT" argument.
            var startInfo = new ProcessStartInfo(filePath)
            {
                UseShellExecute = true,
                Arguments = "/SILENT"
            };
            process.StartInfo = startInfo;
            // Process.Start returning false is reported as an updateStatus error and the app is
            // not closed.
            if (!process.Start())
            {
                var errorMessage = new WSMessage
                {
                    messageType = "updateStatus",
                    data = new ApiError { success = false, error = "Failed to update", data = "Could not start the installer process" }
                };
                await Program.ApiServer.SendWSMessage(errorMessage);
                return;
            }
            var launchedMessage = new WSMessage
            {
                messageType = "updateStatus",
                data = new ApiResult { success = true, data = "Updater launched, closing the VCC" }
            };
            await Program.ApiServer.SendWSMessage(launchedMessage);
            // The app closes only after the installer started and the client was told, so the
            // installer can replace the running files.
            Program.MainWindow.Close();
        });
        // The immediate reply only says the update started; the real outcome arrives as
        // updateProgress and updateStatus WebSocket messages.
        return new ApiResult { success = true, data = new { status = "updating", message = "Starting the update" } };
    }
    #endregion

    #region Info API

    // handles /info/updateInfo
    [ApiHandler("/info/updateInfo")]
    private static async Task<IApiResponse> HandleGetUpdateInfo(HttpListenerRequest request)
    {
        // Returns the updater's UpdateInfo unchanged as the data of a success result.
        VCCUpdater.UpdateInfo data = await VCCUpdater.UpdateAvailable();
        return new ApiResult { success = true, data = data };
    }


    // handles /info/version
    [ApiHandler("/info/version")]
    private static Task<IApiResponse> HandleGetVersionInfo(HttpListenerRequest request)
    {
        // A null build info is reported as an error instead of an empty success.
        BuildInfo? data = Helpers.GetBuildInfo();
        if (data is null)
            return Task.FromResult<IApiResponse>(new ApiError { success = false, error = "Failed to get build info", data = "Something went wrong when trying to load build information" });
        return Task.FromResult<IApiResponse>(new ApiResult { success = true, data = data });
    }
    #endregion

    #region ProjectInfo API

    // handles /projects
    [ApiHandler("/projects")]
    private static Task<IApiResponse> HandleGetProjectsList(HttpListenerRequest request)
    {
        // The project list is first synchronised with the settings file and pruned of invalid
        // entries, so the returned list reflects both stores.
        Projects.SyncWithSettings();
        Projects.RemoveInvalidProjects();
        List<Project> data = VCCDatabase.Instance.ProjectsCollection.FindAll().ToList();
        List<UnityVersion> unityVersions = VCCDatabase.Instance.UnityVersionCollection.FindAll().ToList();
        // Installed-editor checks are skipped when no Unity editors are recorded.
        if (unityVersions.Any())
        {
            foreach (Project project in data)
            {
                project.CheckInstalledUnityVersion(unityVersions);
            }
        }
        // Each project carries the result of CheckInstalledUnityVersion against the recorded
        // editors.
        return Task.FromResult<IApiResponse>(new ApiResult { success = true, data = data.ToList() });
    }

    // handles /projects/project
    [ApiHandler("/projects/project")]
    private static Task<IApiResponse> HandleGetProject(HttpListenerRequest request)
    {
        // A project may be looked up by id or by path; at least one query parameter must be
        // non-blank.
        string? projectId = request.QueryString.Get("id");
        string? projectPath = request.QueryString.Get("path");
        bool searchById = !string.IsNullOrWhiteSpace(projectId);
        bool searchByPath = !string.IsNullOrWhiteSpace(projectPath);

        // With neither id nor path the request is rejected before touching the database.
        if (!searchById && !searchByPath)
        {
            return Task.FromResult<IApiResponse>(new ApiError
            {
                success = false,
                error = "Project id or path are not specified",
                data = "Either project path or id are required to get project info"
            });
        }
        List<UnityVersion> unityVersions = VCCDatabase.Instance.UnityVersionCollection.FindAll().ToList();
        Project? project = null;
        // The id is turned into a LiteDB ObjectId for FindById.
        if (searchById)
            project = VCCDatabase.Instance.ProjectsCollection.FindById(new ObjectId(projectId));
        // When both parameters are given, the path lookup runs second and replaces the id result,
        // even if the path finds nothing.
        if (searchByPath)
            project = VCCDatabase.Instance.ProjectsCollection.FindOne(p => p.Path == projectPath);

        // Not found covers both an unknown id and an unknown path.
        if (project is null)
        {
            return Task.FromResult<IApiResponse>(new ApiError
            {
                success = false,
                error = "Project not found",
                data = "Project not found"
            });
        }

        // The editor list loaded above is used to mark whether this project's Unity version is
        // installed.
        project.CheckInstalledUnityVersion(unityVersions);

        return Task.FromResult<IApiResponse>(new ApiResult { success = true, data = project });
    }

    // handles /projectsInVCCFolder
    [ApiHandler("/projectsInVCCFolder")]
    private static async Task<IApiResponse> HandleGetProjectsInVCCFolder(HttpListenerRequest request)
    {
        // Reuses the settings handler so the same validation and error responses apply; its error
        // is returned unchanged.
        IApiResponse settingsResponse = await HandleGetSettings(request);
        if (!settingsResponse.success)
            return settingsResponse;

        // Keeps user project paths that contain the application base directory as a substring;
        // missing settings or an empty list yield an empty list.
        List<string> data = (settingsResponse.data as Settings)?.userProjects?
            .Where(p => p.Contains(AppContext.BaseDirectory)).ToList() ?? new List<string>();
        return new ApiResult { success = true, data = data };
    }

    // handles commands/openFolder
    [ApiHandler(ApiHandler.HttpMethod.POST, "/commands/openFolder")]
    private static async Task<IApiResponse> HandleOpenFolder(HttpListenerRequest request)
    {
        // The folder path comes straight from the request body.
        OpenFolderRequest body = await JsonSerializer.DeserializeAsync<OpenFolderRequest>(request.InputStream);
        // A null result from OpenFolder is taken as failure, reported as a missing or non-folder
        // path.
        if (Utilities.OpenFolder(body.path) is null)
        {
            return new ApiError
            {
                success = false,
                error = "Failed to open folder",
                data = "Could not open folder because it does not exist or isn't a folder:  " + body.path
            };
        }

        return new ApiResult { success = true, data = "Opened folder " + body.path };
    }

    // handles openUnityProject
    [ApiHandler(ApiHandler.HttpMethod.POST, "/commands/openUnityProject")]
    private static async Task<IApiResponse> HandleOpenUnityProject(HttpListenerRequest request)
    {
        // Uses ApiServer.JsonOptions so the id in the body deserializes into the type FindById
        // expects.
        OpenUnityProjectRequest body = await JsonSerializer.DeserializeAsync<OpenUnityProjectRequest>(request.InputStream, ApiServer.JsonOptions);
        Project? dbProject = VCCDatabase.Instance.ProjectsCollection.FindById(body.id);
        if (dbProject is null)
        {
            return new ApiError
            {
                success = false,
                error = "Project not found",
                data = "Project not found"
            };
        }
        // Legacy package folders are removed before the project is loaded and validated.
        VPMProjectManifest.DeleteLegacyPackageFolders(dbProject.Path);
        // Loading the project from disk decides whether it is still a valid Unity project.
        var project = new UnityProject(dbProject.Path);
        
        // Check if the project exists
        if (!project.valid)
        {
            // An invalid project is removed from the database so it stops appearing in the list;
            // the settings file is not touched here.
            VCCDatabase.Instance.ProjectsCollection.Delete(dbProject.ProjectId);
            return new ApiError
            {
                success = false,
                error = "Failed to open project",
                data = "Cannot open project at " + dbProject.Path + " because it is not valid"
            };
        }

        // The stored record is refreshed from disk and its last-modified time updated before the
        // editor is chosen.
        dbProject.UpdateFromUnityProject(project);
        dbProject.UpdateLastModified();
        // A version requested by the client takes priority over the project's own recorded Unity
        // version.
        var targetUnityVersion = !string.IsNullOrWhiteSpace(body.unityVersion) ? body.unityVersion : dbProject.UnityVersion;
        // Exact version match against recorded editors; when found its path is used directly.
        UnityVersion? dbEditor = VCCDatabase.Instance.UnityVersionCollection.FindOne(v => v.Version == targetUnityVersion);
        var path = "";
        // Without an exact match, the fallback is the preferred editor saved for the project's
        // major version.
        if (dbEditor is null)
        {
            // Try to get the preferred editor for the project
            if (Utilities.TryGetMajorUnityVersion(dbProject.UnityVersion, out var majorUnityVersion)) {
                // The preferred editors are keyed by the major version as a string, so the parsed
                // number is converted with ToString.
                if (Settings.Load().preferredUnityEditors.TryGetValue(majorUnityVersion.ToString(), out var preferredEditor))
                {
                    // The preferred entry stores an editor path, which must also exist in the
                    // editor collection.
                    dbEditor = VCCDatabase.Instance.UnityVersionCollection.FindOne(v => v.Path == preferredEditor);
                    // A preferred path that is no longer recorded stops the open with an error
                    // instead of trying another editor.
                    if (dbEditor is null)
                    {
                        return new ApiError
                        {
                            success = false,
                            error = "Failed to open project",
                            data = "No suitable Unity Version found for " + dbProject.Path
                        };
                    }
                    // If the major version cannot be parsed or no preferred entry exists, path
                    // stays empty and OpenProject receives an empty string.
                    path = dbEditor.Path;
                }
            }
        }
        else
        {
            path = dbEditor.Path;
        }

        
        // The discarded out value is the launched process; only the boolean result is used.
        if (UnityEditorControl.OpenProject(dbProject.Path, out _, path))
        {
            // A successful open moves the project to the top of the settings project order.
            Settings.Load().SortProjectToTop(dbProject.Path);
            return new ApiResult { success = true, data = "Opened Unity project " + dbProject.Path };
        }

        // This error carries no data field, only the error text.
        return new ApiError { success = false, error = "Failed to open Unity project " + dbProject.Path };
    }

    // handles bringProjectToFront
    [ApiHandler(ApiHandler.HttpMethod.POST, "/commands/bringProjectToFront")]
    private static async Task<IApiResponse> HandleBringProjectToFront(HttpListenerRequest request)
    {
        // The path in the body identifies which running Unity window to raise.
        BringProjectToFrontRequest body = await JsonSerializer.DeserializeAsync<BringProjectToFrontRequest>(request.InputStream);
        bool success = false;
        // A null window means no running editor was found for that path, and the request fails
        // with success still false.
        UnityWindow? window = UnityWindow.GetUnityWindowFromPath(body.path);
        if (window is not null)
        {
            // BringToFront runs through the main window's Invoke; its result is stored in the
            // captured local and read after Invoke.
            Program.MainWindow.Invoke(() =>
            {
                success = window.BringToFront();
            });
        }

        // The outcome depends only on BringToFront's boolean.
        if (success)
        {
            return new ApiResult { success = true, data = "Brought the project " + body.path + " to the foreground." };
        }

        return new ApiError { success = false, error = "Could not bring the Unity project " + body.path + " to the foreground." };
    }

    // handles /commands/openSettingsJson
    [ApiHandler(ApiHandler.HttpMethod.POST, "/commands/openSettingsJson")]
    private static async Task<IApiResponse> HandleOpenSettingsJson(HttpListenerRequest request)
    {
        // Goes through the settings handler to learn the settings path and whether settings are
        // usable.
        IApiResponse data = await HandleGetSettings(request);
        if (!data.success)
        {
            // When settings fail to load but the file exists, its folder is still opened; only a
            // missing file returns the settings error.
            if (!File.Exists(Constants.SettingsFilePath))
                return data;
            // Folder opening happens through the main window's Invoke; a null parent directory
            // throws inside the delegate.
            Program.MainWindow.Invoke(() =>
            {
                string? directoryName = Directory.GetParent(Constants.SettingsFilePath)?.FullName;
                if (directoryName == null)
                {
                    throw new InvalidOperationException("Settings Json path is null");
                }

                Utilities.OpenFolder(directoryName);
            });
            return new ApiResult { success = true };
        }
        // On success the settings object is read back from the response data to find its path.
        Settings settingsInstance = data.data as Settings;
        Program.MainWindow.Invoke(() =>
        {
            string? directoryName = Directory.GetParent(settingsInstance.Path)?.FullName;
            if (directoryName == null)
            {
                throw new InvalidOperationException("Settings Json path is null");
            }

            Utilities.OpenFolder(directoryName);
        });
        return new ApiResult { success = true };
    }

    // handles /commands/openTemplatesFolder
    [ApiHandler(ApiHandler.HttpMethod.POST, "/commands/openTemplatesFolder")]
    private static Task<IApiResponse> HandleOpenTemplatesFolder(HttpListenerRequest request)
    {
        // The user template folder is created first, so opening it works on first use;
        // CreateDirectory does nothing if it already exists.
        Directory.CreateDirectory(Templates.UserTemplatePath);
        Utilities.OpenFolder(Templates.UserTemplatePath);
        return Task.FromResult<IApiResponse>(new ApiResult { success = true, data = "Opened folder " + Templates.UserTemplatePath });
    }

    // handles /commands/openVCCFolder
    [ApiHandler(ApiHandler.HttpMethod.POST, "/commands/openVCCFolder")]
    private static Task<IApiResponse> HandleOpenVCCFolder(HttpListenerRequest request)
    {
        // Opens the application data folder without checking its result.
        Utilities.OpenFolder(Constants.DataFolder);
        return Task.FromResult<IApiResponse>(new ApiResult { success = true, data = "Opened " + Constants.DataFolder });
    }

    // handles /commands/openLogsFolder
    [ApiHandler(ApiHandler.HttpMethod.POST, "/commands/openLogsFolder")]
    private static Task<IApiResponse> HandleOpenLogsFolder(HttpListenerRequest request)
    {
        // The log path is a file, so its parent folder is what gets opened; a null parent throws
        // InvalidOperationException.
        string? directoryName = Directory.GetParent(VRCLibLogger.LogPath)?.FullName;
        if (directoryName == null)
        {
            throw new InvalidOperationException("VRCLibLogger path is null");
        }
        Utilities.OpenFolder(directoryName);
        return Task.FromResult<IApiResponse>(new ApiResult { success = true, data = "Opened folder " + VRCLibLogger.LogPath });
    }

    // handles setPii
    [ApiHandler(ApiHandler.HttpMethod.POST, "/settings/pii")]
    private static async Task<IApiResponse> HandleSetPii(HttpListenerRequest request)
    {
        // Each settings setter follows the same pattern: read the body, load settings, change one
        // field, save, and echo the new value.
        SetPiiRequest body = await JsonSerializer.DeserializeAsync<SetPiiRequest>(request.InputStream);
        Settings settings = Settings.Load();
        settings.allowPii = body.piiState;
        // Save persists immediately, so the change survives a restart without another call.
        settings.Save();
        return new ApiResult { success = true, data = $"Set pii to {body.piiState}" };
    }

    // handles setTrackCommunityRepos
    [ApiHandler(ApiHandler.HttpMethod.POST, "/settings/trackCommunityRepos")]
    private static async Task<IApiResponse> HandleSetTrackCommunityRepos(HttpListenerRequest request)
    {
        // Stores whether additions of community repositories and packages may be sent to
        // analytics, as checked in the repo and package handlers.
        SetTrackCommunityReposRequest body = await JsonSerializer.DeserializeAsync<SetTrackCommunityReposRequest>(request.InputStream);
        Settings settings = Settings.Load();
        settings.trackCommunityRepos = body.trackCommunityReposState;
        settings.Save();
        return new ApiResult { success = true, data = $"Set TrackCommunityRepos to {body.trackCommunityReposState}" };
    }

    // handles setShowPreReleasePackages
    [ApiHandler(ApiHandler.HttpMethod.POST, "/settings/showPreReleasePackages")]
    private static async Task<IApiResponse> HandleSetShowPreReleasePackages(HttpListenerRequest request)
    {
        // This flag also controls the resolve handlers, which switch it on temporarily when
        // pre-releases are forced.
        ShowPreReleaseRequest body = await JsonSerializer.DeserializeAsync<ShowPreReleaseRequest>(request.InputStream);
        Settings settings = Settings.Load();
        settings.showPrereleasePackages = body.showPreReleasePackages;
        settings.Save();
        return new ApiResult { success = true, data = (body.showPreReleasePackages ? "Showing" : "Not showing") + " pre-release packages" };
    }

    // handles /settings/defaultProjectsFolder
    [ApiHandler(ApiHandler.HttpMethod.POST, "/settings/defaultProjectsFolder")]
    private static async Task<IApiResponse> HandleSetDefaultProjectsFolder(HttpListenerRequest request)
    {
        // The value is saved without validation; the response returns it as sent.
        SetDefaultProjectsFolderRequest body = await JsonSerializer.DeserializeAsync<SetDefaultProjectsFolderRequest>(request.InputStream);
        Settings settings = Settings.Load();
        settings.defaultProjectPath = body.defaultProjectPath;
        settings.Save();
        return new ApiResult { success = true, data = body.defaultProjectPath };
    }

    // handles /settings/projectBackupPath
    [ApiHandler(ApiHandler.HttpMethod.POST, "/settings/projectBackupPath")]
    private static async Task<IApiResponse> HandleSetProjectBackupPath(HttpListenerRequest request)
    {
        // Stored without checking that the folder exists.
        SetProjectBackupPathRequest body = await JsonSerializer.DeserializeAsync<SetProjectBackupPathRequest>(request.InputStream);
        Settings settings = Settings.Load();
        settings.projectBackupPath = body.projectBackupPath;
        settings.Save();
        return new ApiResult { success = true, data = "Set project backup path to " + body.projectBackupPath };
    }

    // handles pathToUnityHub
    [ApiHandler(ApiHandler.HttpMethod.POST, "/settings/pathToUnityHub")]
    private static async Task<IApiResponse> HandleSetPathToUnityHub(HttpListenerRequest request)
    {
        // Unlike the other setters, this one validates the path before saving.
        SetPathToUnityHubRequest body = await JsonSerializer.DeserializeAsync<SetPathToUnityHubRequest>(request.InputStream);
        // Blank paths are rejected so the setting is never cleared through this route.
        if (string.IsNullOrWhiteSpace(body.pathToUnityHub))
        {
            return new ApiError { success = false, error = "Path is empty", data = "Path to Unity Hub cannot be empty" };
        }

        // The path must name an existing file, not a folder.
        if (!File.Exists(body.pathToUnityHub))
        {
            return new ApiError { success = false, error = "Invalid path", data = "Path to Unity Hub cannot point to a non-existing file" };
        }

        // Settings are loaded only after validation, so a rejected request leaves the file
        // untouched.
        Settings settings = Settings.Load();
        settings.pathToUnityHub = body.pathToUnityHub;
        settings.Save();
        return new ApiResult { success = true, data = settings.pathToUnityHub };
    }

    // handles /packages/user
    [ApiHandler(ApiHandler.HttpMethod.POST, "/packages/user")]
    private static async Task<IApiResponse> HandleSetUserPackage(HttpListenerRequest request)
    {
        // Registers a local package folder; what counts as valid is left to AddLocalPackage.
        SetUserPackageRequest body = await JsonSerializer.DeserializeAsync<SetUserPackageRequest>(request.InputStream);
        Settings settings = Settings.Load();
        settings.AddLocalPackage(body.packageFolder);
        settings.Save();
        return new ApiResult { success = true, data = "Added user package " + body.packageFolder };
    }
    [ApiHandler(ApiHandler.HttpMethod.DELETE, "/packages/user")]
    private static async Task<IApiResponse> HandleDeleteUserPackage(HttpListenerRequest request)
    {
        // The DELETE route shares the "/packages/user" path with the POST and GET handlers; the
        // HTTP method in the routing key keeps them apart.
        DeleteUserPackageRequest body = await JsonSerializer.DeserializeAsync<DeleteUserPackageRequest>(request.InputStream);
        Settings settings = Settings.Load();
        settings.RemoveLocalPackage(body.packageFolder);
        settings.Save();
        return new ApiResult { success = true, data = "Removed user package " + body.packageFolder };
    }


    /// <summary>
    /// Also called directly by other handlers with their own request, which this method ignores;
    /// callers rely on data being a Settings object when success is true.
    /// </summary>
    [ApiHandler("/settings")]
    private static Task<IApiResponse> HandleGetSettings(HttpListenerRequest request)
    {
        // Load is treated as possibly returning null, which becomes an error response.
        Settings? settings = Settings.Load();
        if (settings is null)
        {
            return Task.FromResult<IApiResponse>(new ApiError { success = false, error = "Settings file invalid", data = "Settings are invalid, or the path to settings was null or empty" });
        }

        // A settings object without a path is also treated as invalid, because callers use Path to
        // locate the file.
        if (settings.Path is null)
            return Task.FromResult<IApiResponse>(new ApiError { success = false, error = "Settings path invalid", data = "The path to settings was null or empty" });
        return Task.FromResult<IApiResponse>(new ApiResult { success = true, data = settings });
    }
    #endregion

    #region Unity API

    // handles /unityEditors
    [ApiHandler("/unityEditors")]
    private static Task<IApiResponse> HandleGetUnityEditors(HttpListenerRequest request)
    {
        // Only the exact text "true" forces a rescan of installed editors; any other value uses
        // the stored list.
        if (request.QueryString.Get("forceRefresh") == "true")
        {
            UnityEditorList.RefreshEditorList();
        }
        // The editor list is returned ordered by Version descending.
        var data = VCCDatabase.Instance.UnityVersionCollection.Query().OrderByDescending(x => x.Version).ToList();
        return Task.FromResult<IApiResponse>(new ApiResult { success = true, data = data });
    }

    // handles unityEditors/refresh
    [ApiHandler(ApiHandler.HttpMethod.POST, "/unityEditors/refresh")]
    private static Task<IApiResponse> HandleRefreshUnityEditors(HttpListenerRequest request)
    {
        // Always rescans before returning, unlike the GET route, which rescans only on request.
        UnityEditorList.RefreshEditorList();
        var data = VCCDatabase.Instance.UnityVersionCollection.Query().OrderByDescending(x => x.Version).ToList();
        return Task.FromResult<IApiResponse>(new ApiResult { success = true, data = data });
    }

    // handles unityEditors/supportedInfo
    [ApiHandler("/unityEditors/supportedInfo")]
    private static Task<IApiResponse> HandleGetSupportedUnityEditors(HttpListenerRequest request)
    {
        // Bundles the supported versions with the recommended version and its changeset in one
        // response.
        var supportedVersions = UnityEditorList.SupportedUnityVersions.ToList();
        return Task.FromResult<IApiResponse>(new ApiResult
        {
            success = true,
            data = new SupportedUnityVersionsResponse()
            {
                supported = supportedVersions,
                recommended = UnityEditorList.RecommendedUnityVersion,
                recommendedChangeset = UnityEditorList.RecommendedUnityVersionChangeset
            }
        });
    }

    // handles unityEditors/hasSupportedEditor
    [ApiHandler("/unityEditors/hasSupportedEditor")]
    private static Task<IApiResponse> HandleGetHasSupportedEditor(HttpListenerRequest request)
    {
        // Only the boolean is returned; the editor found is discarded.
        bool hasSupportedEditor = UnityEditorList.TryFindValidUnityEditor(out _);
        return Task.FromResult<IApiResponse>(new ApiResult { success = true, data = hasSupportedEditor });
    }

    // handles unityEditors/hasRecommendedEditor
    [ApiHandler("/unityEditors/hasRecommendedEditor")]
    private static Task<IApiResponse> HandleGetHasRecommendedEditor(HttpListenerRequest request)
    {
        // The list is refreshed first so a freshly installed recommended editor is detected.
        UnityEditorList.RefreshEditorList();
        var hasRecommendedEditor = VCCDatabase.Instance.UnityVersionCollection.Exists(v => v.Version == UnityEditorList.RecommendedUnityVersion);
        return Task.FromResult<IApiResponse>(new ApiResult { success = true, data = hasRecommendedEditor });
    }

    // handles unityEditors/version
    [ApiHandler("/unityEditors/version")]
    private static Task<IApiResponse> HandleGetUnityVersionFromPath(HttpListenerRequest request)
    {
        // The path is the editor executable on disk, given as a query parameter.
        var path = request.QueryString.Get("path");
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return Task.FromResult<IApiResponse>(new ApiError { success = false, error = "File not found", data = "Did not find a valid editor at " + path });
        }
        // Both a failed parse and an empty parsed version count as failure.
        if (!UnityEditorList.TryGetVersionFromPath(path, out var version) || string.IsNullOrWhiteSpace(version))
        {
            return Task.FromResult<IApiResponse>(new ApiError { success = false, error = "Failed to parse version", data = "Failed to get version for Unity Editor at " + path });
        }
        return Task.FromResult<IApiResponse>(new ApiResult { success = true, data = version });
    }

    // handles unityEditors/preferred
    [ApiHandler(ApiHandler.HttpMethod.POST, "/unityEditors/preferred")]
    private static async Task<IApiResponse> HandleSetPreferredUnityEditor(HttpListenerRequest request)
    {
        // path: The Path to the Unity Install (can be empty)
        // majorVersion: the major unity version to set the editor for (eg '2019')
        SetPreferredUnityVersionRequest body = await JsonSerializer.DeserializeAsync<SetPreferredUnityVersionRequest>(request.InputStream);
        // The editor must already be recorded with this exact path before it can be preferred.
        UnityVersion? dbEditorAtPath = VCCDatabase.Instance.UnityVersionCollection.FindOne(v => v.Path == body.path);
        if (dbEditorAtPath is null)
        {
            return new ApiError
            {
                success = false,
                error = "Failed to set preferred Unity version",
                data = $"Could not find saved Unity version at {body.path}. Add it to the list of Unity versions first"
            };
        }
        // to ensure this does not accidentally break with saving the preferred editors, check if the major version matches
        if (!Utilities.TryGetMajorUnityVersion(dbEditorAtPath.Version, out int parsedMajorUnityVersion))
        {
            return new ApiError
            {
                success = false,
                error = "Failed to set preferred Unity version",
                data = $"Could not parse major version from {dbEditorAtPath.Version}"
            };
        }
        // The parsed major number is compared as text with the request's majorVersion. If the
        // editor parses to 2022, "2022" passes while "2019" or "2022.0" is rejected.
        if (parsedMajorUnityVersion.ToString() != body.majorVersion)
        {
            return new ApiError
            {
                success = false,
                error = "Failed to set preferred Unity version",
                data = $"Cannot set preferred Unity version for {body.majorVersion} to {body.path} because the major version does not match"
            };
        }
        Settings settings = Settings.Load();
        // Creates the dictionary when the loaded settings have none, so the assignment below
        // cannot hit null.
        settings.preferredUnityEditors ??= new Dictionary<string, string>();
        // The indexer replaces any earlier preference for the same major version.
        settings.preferredUnityEditors[body.majorVersion] = body.path;
        settings.Save();
        return new ApiResult { success = true, data = $"Set preferred Unity version for {body.majorVersion} to {body.path}" };
    }


    // handles unityEditors Add
    [ApiHandler(ApiHandler.HttpMethod.POST, "/unityEditors")]
    private static async Task<IApiResponse> HandleAddUnityEditor(HttpListenerRequest request)
    {
        // Adds an editor the user located by hand, given its path and version.
        AddUnityVersionRequest body = await JsonSerializer.DeserializeAsync<AddUnityVersionRequest>(request.InputStream);

        // Check if this Editor is already added
        if (VCCDatabase.Instance.UnityVersionCollection.Exists(v => v.Version == body.unityVersion || v.Path == body.unityPath))
        {
            return new ApiError
            {
                success = false,
                error = "Editor Already Added",
                data = $"Unity Editor {body.unityVersion} at {body.unityPath} already exists in the VCC"
            };
        }

        // The editor is inserted with the version and path from the request; no further validation
        // is done here.
        VCCDatabase.Instance.UnityVersionCollection.Insert(new UnityVersion(body.unityPath, body.unityVersion, false));
        return new ApiResult
        {
            success = true,
            data = $"Added Unity version: {body.unityVersion} at {body.unityPath}"
        };
    }


    // handles unityEditors Remove
    [ApiHandler(ApiHandler.HttpMethod.DELETE, "/unityEditors")]
    private static async Task<IApiResponse> HandleRemoveUnityEditor(HttpListenerRequest request)
    {
        // Uses ApiServer.JsonOptions so the id deserializes into the type FindById expects.
        RemoveUnityVersionRequest body = await JsonSerializer.DeserializeAsync<RemoveUnityVersionRequest>(request.InputStream, ApiServer.JsonOptions);
        UnityVersion? dbEditor = VCCDatabase.Instance.UnityVersionCollection.FindById(body.id);
        if (dbEditor is null)
        {
            return new ApiError
            {
                success = false,
                error = "Editor not found",
                data = "Could not find Unity Editor with the given ID"
            };
        }
        Settings settings = Settings.Load();
        // Finds the major version, if any, whose preferred editor points at this editor's path, so
        // the preference can be removed with it.
        var registeredMajorVersionForEditor = settings.preferredUnityEditors.FindFirstKeyByValue(dbEditor.Path);
        if (!string.IsNullOrWhiteSpace(registeredMajorVersionForEditor))
        {
            // Remove this version from the list of preferred editors and save the settings
            settings.preferredUnityEditors.Remove(registeredMajorVersionForEditor);
        }
        // Settings are saved whether or not a preference was removed, and before the database
        // delete is tried.
        settings.Save();
        // Delete returns false if nothing was removed, which becomes an error even though the
        // record was found above.
        if (VCCDatabase.Instance.UnityVersionCollection.Delete(body.id))
        {
            return new ApiResult { success = true, data = $"Removed Unity Version {dbEditor.Version} from the VCC" };
        }

        return new ApiError { success = false, error = "Something went wrong", data = "Failed to remove Unity Version " + dbEditor.Version + " from the VCC" };
    }
    #endregion

    #region Templates API

    // handles /templates
    [ApiHandler("/templates")]
    private static Task<IApiResponse> HandleGetTemplatesList(HttpListenerRequest request)
    {
        // Template paths and their manifests come from two calls and are paired by position.
        var templatePaths = Templates.GetAllTemplates();
        var templatesInfo = Templates.GetManifestsForTemplates(templatePaths);
        // make a list of TemplateResponseObjects
        List<TemplateResponseObject> templates = new();
        // Index i of both lists must describe the same template; the manifest list must be at
        // least as long as the path list or indexing throws.
        for (var i = 0; i < templatePaths.Count; i++)
        {
            string? templatePath = templatePaths[i];
            Templates.Manifest? templateInfo = templatesInfo[i];
            TemplateResponseObject templateResponseObject = new()
            {
                manifest = templateInfo,
                path = templatePath
            };
            templates.Add(templateResponseObject);
        }
        return Task.FromResult<IApiResponse>(new ApiResult { success = true, data = templates });
    }
    #endregion

    #region Platform API

    // handles /info/platform
    [ApiHandler("/info/platform")]
    private static Task<IApiResponse> HandleGetPlatformInfo(HttpListenerRequest request)
    {
        // Anything that is neither Linux nor macOS is reported as "win".
        string platform = "win";
        if (OperatingSystem.IsLinux())
        {
            platform = "linux";
        }
        else if (OperatingSystem.IsMacOS())
        {
            platform = "mac";
        }

        // Along with the platform name, the client receives the maximum path length, directory
        // separator and line ending for building paths.
        return Task.FromResult<IApiResponse>(new ApiResult { success = true, data = new { platform, maxPathLength = OperatingSystem.GetMaxPathLength(), directorySeparator = OperatingSystem.DirectorySeparator, eol = OperatingSystem.EOL } });
    }
    #endregion

    #region Projects API

    // handles Project Path Validation
    [ApiHandler(ApiHandler.HttpMethod.POST, "/projects/validatePath")]
    private static async Task<IApiResponse> HandleValidateProjectPath(HttpListenerRequest request)
    {
        // Checks a folder and project name together and returns the full validation result whether
        // valid or not.
        ValidateProjectPathRequest body = await JsonSerializer.DeserializeAsync<ValidateProjectPathRequest>(request.InputStream);
        CoreUtilities.ProjectPathValidationResult result = CoreUtilities.ValidateProjectPath(body.projectFolder, body.projectName);
        // An invalid path returns the validation result as error data so the client can show why.
        if (!result.isValid)
        {
            return new ApiError { success = false, error = "Project path is invalid", data = result };
        }

        return new ApiResult { success = true, data = result };
    }

    // handles /projects/create
    [ApiHandler(ApiHandler.HttpMethod.POST, "/projects")]
    private static async Task<IApiResponse> HandleCreateProject(HttpListenerRequest request)
    {
        // The template must be one of the known templates, compared by exact path string.
        CreateProjectRequest body = await JsonSerializer.DeserializeAsync<CreateProjectRequest>(request.InputStream);
        // Unknown templates are rejected before any path validation or disk work.
        if (!Templates.GetAllTemplates().Contains(body.templatePath))
        {
            return new ApiError { error = "Template not found", data = "The requested template at $" + body.templatePath + " was not found" };
        }
        // Validate input
        CoreUtilities.ProjectPathValidationResult pathResult = CoreUtilities.ValidateProjectPath(body.projectPath);
        // An invalid path returns the validation details instead of starting creation.
        if (!pathResult.isValid)
        {
            return new ApiError { success = false, error = "Project path is invalid", data = pathResult };
        }
        // The sanitized path from validation, not the raw request path, is used for creation and
        // in every later message.
        string finalPath = pathResult.sanitizedPath;
        // Create a task to create the project
        Task.Run(async () =>
        {
            // Every failure inside the background task is caught, logged and reported as a
            // createProject message, because no HTTP response is waiting any more.
            try
            {
                // Create the project from the template
                var success = await Templates.CreateProjectFromTemplate(finalPath, body.templatePath);
                // Only a successful template copy adds the project to the database and the
                // settings project list.
                if (success) {
                    Dictionary<string, string> successData = new()
                    {
                        {"status", "complete"},
                        {"message", "Project created successfully"},
                        {"path", finalPath},
                    };
                    // Add the project to the VCC
                    var projectId = VCCDatabase.Instance.ProjectsCollection.Insert(new Project(finalPath));
                    // The project is added to the settings list as well as the database, keeping
                    // both in step.
                    Settings.Load().AddProject(finalPath);
                    // The insert result is turned into an id string when present; the client can
                    // use it to open the new project.
                    if (projectId != null)
                    {
                        successData.Add("id", projectId.AsObjectId?.ToString() ?? "");
                    }
                    // Send a message to the client that the project was created successfully
                    ApiResult createdMessage = new() { success = true, data = successData};
                    var createdMessageObject = new WSMessage()
                    {
                        messageType = "createProject",
                        data = createdMessage,
                    };
                    await Program.ApiServer.SendWSMessage(createdMessageObject);
                    return;
                }
                // Send a message to the client that project creation was failed
                ApiError failedMessage = new()
                {
                    error = "Failed to create a project",
                    data = new Dictionary<string, string> { { "status", "failed" }, { "message", "Project creation failed, check the logs for more information" } }
                };
                var failedMessageObject = new WSMessage()
                {
                    messageType = "createProject",
                    data = failedMessage,
                };
                await Program.ApiServer.SendWSMessage(failedMessageObject);
            }
            catch (Exception e)
            {
                // The exception is logged, and the client receives the same generic failure
                // message as an unsuccessful creation.
                VRCLibLogger.LogError(e, e.Message);
                ApiError exceptionMessage = new()
                {
                    error = "Failed to create a project",
                    data = new Dictionary<string, string> { { "status", "failed" }, { "message", "Project creation failed, check the logs for more information" } }
                };
                var exceptionMessageObject = new WSMessage()
                {
                    messageType = "createProject",
                    data = exceptionMessage,
                };
                await Program.ApiServer.SendWSMessage(exceptionMessageObject);
            }
        });
        // Create a json response that the project is being created
        Dictionary<string, string> response = new()
        {
            {"status", "creating"},
            {"message", "Project creation started"},
            {"path", finalPath},
        };
        // The immediate reply only says creation started and names the path; completion arrives
        // later as a createProject message.
        return new ApiResult
        {
            success = true,
            data = response
        };
    }

    // handles /projects/favorite
    [ApiHandler(ApiHandler.HttpMethod.POST, "/projects/favorite")]
    private static Task<IApiResponse> HandleSetProjectFavorite(HttpListenerRequest request)
    {
        // The project id comes from the query string even though this is a POST route.
        string? projectId = request.QueryString.Get("projectId");
        if (string.IsNullOrWhiteSpace(projectId))
        {
            return Task.FromResult<IApiResponse>(new ApiError { success = false, error = "Project id not provided" });
        }
        // Converted to a LiteDB ObjectId before lookup.
        Project? project = VCCDatabase.Instance.ProjectsCollection.FindById(new ObjectId(projectId));
        if (project is null)
        {
            return Task.FromResult<IApiResponse>(new ApiError { success = false, error = "Project not found" });
        }
        // Toggles the flag: each call flips the current value, so two calls restore the original
        // state.
        project.Favorite = !project.Favorite;
        VCCDatabase.Instance.ProjectsCollection.Update(project);
        return Task.FromResult<IApiResponse>(new ApiResult { success = true, data = project });
    }


    // handles adding existing projects
    [ApiHandler(ApiHandler.HttpMethod.POST, "/projects/existing")]
    private static async Task<IApiResponse> HandleAddExistingProject(HttpListenerRequest request)
    {
        // Accepts either a list of paths or one path; the list wins when it has entries.
        AddExistingProjectRequest body = await JsonSerializer.DeserializeAsync<AddExistingProjectRequest>(request.InputStream);

        // Create a list from either projectsPaths or projectPath
        List<string> finalPathsList = new();
        // A missing or empty list falls back to the single path, and if that is blank too the
        // request is rejected.
        if (body.projectPaths == null || body.projectPaths.Count == 0)
        {
            if (!string.IsNullOrWhiteSpace(body.projectPath))
            {
                finalPathsList.Add(body.projectPath);
            }
            else
            {
                return new ApiError { error = "No project paths provided", data = "No project paths were provided" };
            }
        }
        else
        {
            finalPathsList.AddRange(body.projectPaths);
        }

        // Loaded once and reused for every path; AddProject is called on this object for each
        // added project.
        Settings settings = Settings.Load();

        // Batch mode is any request with more than one path; it changes how errors are handled
        // below.
        if (finalPathsList.Count > 1)
        {
            VRCLibLogger.LogInfo($"Adding {finalPathsList.Count} Projects...");
        }

        // Counts projects added in this request for the batch summary message.
        var addedProjects = 0;
        // Process each project path
        foreach (string projectPath in finalPathsList)
        {
            // Check if the project exists
            if (!Directory.Exists(projectPath))
            {
                // If we are adding a bunch of projects, we don't want to fail the entire request if one project doesn't exist
                if (finalPathsList.Count > 1)
                {
                    VRCLibLogger.LogError("The requested project path at $" + projectPath + " was not found");
                    continue;
                }
                // With a single path, a missing folder is a hard error; in batch mode it is logged
                // and skipped.
                return new ApiError { error = "Project path not found", data = "The requested project path at $" + projectPath + " was not found" };
            }

            // Check if the project is already added
            if (VCCDatabase.Instance.ProjectsCollection.Exists(p => p.Path == projectPath))
            {
                if (finalPathsList.Count > 1)
                {
                    VRCLibLogger.LogInfo("Project was already added: " + projectPath);
                    continue;
                }
                // Already-known projects are skipped in batch mode but returned as an error for a
                // single path.
                return new ApiError { error = "Project was already added", data = "Project was already added: " + projectPath };
            }
            // Loading the folder as a Unity project decides validity.
            var project = new UnityProject(projectPath);
            // Check if the project exists
            if (!project.valid)
            {
                if (finalPathsList.Count > 1)
                {
                    VRCLibLogger.LogError("The requested project path is not a valid Unity project: " + projectPath);
                    continue;
                }
                // A single invalid folder may be a parent of projects, so its direct subfolders
                // are scanned instead of failing at once; batch mode never scans subfolders.
                return HandleAddExistingProjectsInSubfolders(projectPath);
            }
            // The UnityProject is explicitly converted to the stored Project type for insertion.
            VCCDatabase.Instance.ProjectsCollection.Insert((Project)project);
            settings.AddProject(projectPath);
            // Projects inside the application base directory trigger a warning alert to the
            // client, sent over the WebSocket while the request is still running.
            if (!projectPath.Contains(AppContext.BaseDirectory))
            {
                if (finalPathsList.Count > 1)
                {
                    addedProjects++;
                    VRCLibLogger.LogInfo("Added project " + projectPath);
                }
            }
            else
            {
                // The alert warns that a project inside the installation folder is at risk; the
                // project is still added.
                var message = new WSMessage()
                {
                    messageType = "alert",
                    data = new AlertMessage()
                    {
                        type = AlertMessageType.Warning,
                        title = "Warning: Project in installation folder",
                        description = "You just added a project inside the Creator Companion's installation folder.\nThis is not recommended. The Creator Companion may delete your folder when updating.\n\nPlease move your project to a different location to reduce the risk of data loss.\nAfter moving your project, please add it to the Creator Companion again.",
                        learnMoreShown = false,
                    }
                };
                await Program.ApiServer.SendWSMessage(message);
                addedProjects++;
            }
        }
        // For a single path the reply names it; for a batch it reports the count. For example
        // three paths with one missing and one already added give "Added 1 Projects."
        if (finalPathsList.Count == 1)
        {
            return new ApiResult { success = true, data = "Added project " +  finalPathsList[0] };
        }
        // The count includes projects that triggered the installation-folder warning.
        return new ApiResult { success = true, data = $"Added {addedProjects} Projects." };
    }

    /// <summary>
    /// Scans only the immediate subfolders of a folder that is not itself a Unity project and adds
    /// any projects found there. It is not recursive.
    /// </summary>
    private static IApiResponse HandleAddExistingProjectsInSubfolders(string projectPath)
    {
        // GetDirectories lists only the direct children of the folder.
        var directoriesInProject = new DirectoryInfo(projectPath).GetDirectories();
        if (directoriesInProject.Length == 0)
        {
            return new ApiError { error = "Invalid project", data = "The requested project path is not a valid Unity project and has no subfolders to check for additional projects: $" + projectPath };
        }
        VRCLibLogger.LogInfo("Checking subfolders for Unity Projects: " + projectPath);
        Settings settings = Settings.Load();
        List<string> addedProjectsPaths = new();
        List<string> projectsAlreadyAddedPaths = new();
        foreach (DirectoryInfo directoryInfo in directoriesInProject)
        {
            // Linked folders (symbolic links or junctions) are skipped, so the same project is not
            // added twice through a link.
            if (directoryInfo.LinkTarget is not null)
            {
                continue;
            }
            string subFolderPath = directoryInfo.FullName;
            // Only subfolders recognised as Unity projects are considered.
            if (Utilities.FolderIsUnityProject(subFolderPath))
            {
                if (!VCCDatabase.Instance.ProjectsCollection.Exists(p => p.Path == subFolderPath))
                {
                    addedProjectsPaths.Add(subFolderPath);
                    VCCDatabase.Instance.ProjectsCollection.Insert(new Project(subFolderPath));
                }
                else
                {
                    projectsAlreadyAddedPaths.Add(subFolderPath);
                }
                // Added to the settings list whether or not it was already in the database, so
                // both stores end up listing it.
                settings.AddProject(subFolderPath);
            }
        }
        // Any new project makes the whole scan a success, even if others were already known.
        if (addedProjectsPaths.Count > 0)
        {
            return new ApiResult { success = true, data = $"Added {addedProjectsPaths.Count} Projects." };
        }
        // When nothing new was found but some were already known, the error text depends on
        // whether one or several were found.
        if (projectsAlreadyAddedPaths.Count > 0)
        {
            return new ApiError { error = projectsAlreadyAddedPaths.Count == 1 ? "Project was already added": "All projects were already added", data = $"{projectsAlreadyAddedPaths.Count} projects were already in the list." };
        }
        return new ApiError { error = "Invalid project", data = "The requested project path is not a valid Unity project: " + projectPath };
    }

    // Handles removing existing projects
    [ApiHandler(ApiHandler.HttpMethod.DELETE, "/projects")]
    private static async Task<IApiResponse> HandleRemoveProject(HttpListenerRequest request)
    {
        // Get the request params
        RemoveProjectRequest body = await JsonSerializer.DeserializeAsync<RemoveProjectRequest>(request.InputStream, ApiServer.JsonOptions);

        // Check if the project is added
        Project? project = VCCDatabase.Instance.ProjectsCollection.FindById(body.id);
        // An unknown id is an error; nothing is removed from settings.
        if (project is null)
        {
            return new ApiError { success = false, error = "Failed to find project", data = "Project not found" };
        }
        // Removed from both the database and the settings list so it does not return on the next
        // sync.
        VCCDatabase.Instance.ProjectsCollection.Delete(project.ProjectId);
        Settings.Load().RemoveProject(project.Path);
        return new ApiResult { success = true, data = "Removed project " + project.Path };
    }

    // Handles getting the list of opened projects by id
    [ApiHandler("/projects/open")]
    private static Task<IApiResponse> HandleGetOpenProjects(HttpListenerRequest request)
    {
        // Returns the values of the server's connected-projects map; the migration code compares
        // these values with project paths.
        return Task.FromResult<IApiResponse>(new ApiResult { success = true, data = Program.ApiServer.connectedProjects.Values.ToList() });
    }


    // Handle Unity Project calls

    // handles Project Manifest
    [ApiHandler(ApiHandler.HttpMethod.POST, "/projects/manifest")]
    private static async Task<IApiResponse> HandleGetManifest(HttpListenerRequest request)
    {
        // Reads the project id with ApiServer.JsonOptions; any exception below becomes a "Failed
        // to get project manifest" error with the exception message.
        ProjectManifestRequest body = await JsonSerializer.DeserializeAsync<ProjectManifestRequest>(request.InputStream, ApiServer.JsonOptions);
        try
        {
            Project? dbProject = VCCDatabase.Instance.ProjectsCollection.FindById(body.id);
            if (dbProject is null)
            {
                return new ApiError { error = "Failed to find project", data = "Project not found" };
            }

            // The stored record is explicitly converted to a UnityProject, which reads the project
            // from disk.
            var project = (UnityProject)dbProject;
            // Check if the project exists
            if (!project.valid)
            {
                // Invalid projects are removed from both the database and the settings file before
                // the error is returned.
                VCCDatabase.Instance.ProjectsCollection.Delete(dbProject.ProjectId);
                Settings.Load().RemoveProject(dbProject.Path);
                return new ApiError { error = "Invalid project path", data = "The project path " + dbProject.Path + " does not contain a valid unity project" };
            }


            // Installed packages are read from the project's VPM provider and returned as the
            // dependencies list.
            List<IVRCPackage> projectPackages = project.VPMProvider.GetAll();
            List<UnityVersion> unityVersions = VCCDatabase.Instance.UnityVersionCollection.FindAll().ToList();

            // The stored record is refreshed from the disk project, then checked against the
            // recorded editors before being returned.
            dbProject.UpdateFromUnityProject(project);

            dbProject.CheckInstalledUnityVersion(unityVersions);
            ProjectManifestResponse response = new() { project = dbProject, dependencies = projectPackages };
            return new ApiResult { success = true, data = response };
        }
        catch (Exception e)
        {
            // Only the message of the exception is returned to the client.
            return new ApiError { error = "Failed to get project manifest", data = e.Message };
        }
    }

    // Filter out legacy packages from the packages list that are listed in the legacyPackages field of the installed manifest
    private static List<IVRCPackage> FilterLegacyPackages(Project? dbProject, List<IVRCPackage> packages)
    {
        // With no project, or an invalid one, the list is returned unfiltered.
        if (dbProject is null)
        {
            return packages;
        }
        var project = (UnityProject)dbProject;
        // Check if the project exists
        if (!project.valid)
        {
            return packages;
        }
        // Installed packages are read from disk to collect their legacy-package declarations.
        var projectPackages = project.VPMProvider.GetAll();
        List<string> legacyPackages = new();
        // Only installed entries that are VRCPackageManifest instances can declare legacyPackages;
        // others are ignored.
        foreach (var installedPackage in projectPackages)
        {
            if (installedPackage is VRCPackageManifest manifest)
            {
                if (manifest.legacyPackages is not null)
                {
                    legacyPackages.AddRange(manifest.legacyPackages);
                }
            }
        }
        // Drops every listed package whose Id is declared legacy by an installed package. For
        // example if an installed manifest lists "com.example.old", a package with that Id is
        // removed from the listing.
        return packages.Where(p => !legacyPackages.Contains(p.Id)).ToList();
    }


    // handles official packages
    [ApiHandler("/packages/official")]
    private static Task<IApiResponse> HandleGetOfficialPackages(HttpListenerRequest request)
    {
        // The official repository is refreshed only when it is a VPMPackageProvider; other
        // provider types are read as they are.
        if (Repos.Official is VPMPackageProvider officialRepo)
        {
            officialRepo.Refresh();
        }
        var data = Repos.Official.GetAll();
        // Passing a project id limits the listing to packages not replaced by that project's
        // installed packages.
        var projectId = request.QueryString.Get("id");
        // id querystring filters out any packages that exist in the legacyPackages field
        if (!string.IsNullOrWhiteSpace(projectId))
        {
            // An id that matches no project makes FilterLegacyPackages return the list unchanged.
            data = FilterLegacyPackages(VCCDatabase.Instance.ProjectsCollection.FindById(new ObjectId(projectId)), data);
        }
        return Task.FromResult<IApiResponse>(new ApiResult { success = true, data = data });
    }

    // handles curated packages
    [ApiHandler("/packages/curated")]
    private static Task<IApiResponse> HandleGetCuratedPackages(HttpListenerRequest request)
    {
        // Same refresh-then-list flow as the official packages, applied to the curated repository.
        if (Repos.Curated is VPMPackageProvider curatedRepo)
        {
            curatedRepo.Refresh();
        }
        var data = Repos.Curated.GetAll();
        var projectId = request.QueryString.Get("id");
        // id querystring filters out any packages that exist in the legacyPackages field
        if (!string.IsNullOrWhiteSpace(projectId))
        {
            data = FilterLegacyPackages(VCCDatabase.Instance.ProjectsCollection.FindById(new ObjectId(projectId)), data);
        }
        return Task.FromResult<IApiResponse>(new ApiResult { success = true, data = data });
    }

    // handles user packages
    [ApiHandler("/packages/user")]
    private static Task<IApiResponse> HandleGetUserPackages(HttpListenerRequest request)
    {
        // Get all local packages from the user repos that are of type LocalFolderPackageProvider
        var repos = Repos.User.ToList();
        // Collects packages only from user repositories that are local folders; remote user
        // repositories are listed by the repo routes instead.
        List<IVRCPackage> data = new();
        foreach (var repo in repos)
        {
            // Other provider types in Repos.User are skipped here.
            if (repo is LocalFolderPackageProvider)
            {
                data.AddRange(repo.GetAll());
            }
        }
        // id query param filters out any packages that exist in the legacyPackages field
        var projectId = request.QueryString.Get("id");
        // The same optional legacy filter as the other package listings.
        if (!string.IsNullOrWhiteSpace(projectId))
        {
            data = FilterLegacyPackages(VCCDatabase.Instance.ProjectsCollection.FindById(new ObjectId(projectId)), data);
        }
        return Task.FromResult<IApiResponse>(new ApiResult { success = true, data = data });
    }

    // Get all repos
    [ApiHandler("/packages/repos")]
    private static Task<IApiResponse> HandleGetPackageRepos(HttpListenerRequest request)
    {
        // Returns repository listings only for user providers that are VPMPackageProvider
        // instances.
        List<IVRCPackageProvider> repos = Repos.User.ToList();
        List<VRCRepoList> data = new();
        foreach (IVRCPackageProvider repo in repos)
        {
            // Local folder providers and other types have no Repo listing and are skipped.
            if (repo is VPMPackageProvider vpmRepo)
            {
                data.Add(vpmRepo.Repo);
            }
        }
        return Task.FromResult<IApiResponse>(new ApiResult { success = true, data = data });
    }

    // Add new repo (post)
    [ApiHandler(ApiHandler.HttpMethod.POST, "/packages/repos")]
    private static async Task<IApiResponse> HandleAddPackageRepo(HttpListenerRequest request)
    {
        // Needs a non-blank URL; optional headers are stored with the repository and used when it
        // is fetched.
        AddPackageRepoRequest body = await JsonSerializer.DeserializeAsync<AddPackageRepoRequest>(request.InputStream);
        if (string.IsNullOrWhiteSpace(body.url)) {
            return new ApiError { success = false, error = "No URL provided", data = "You need to provide a URL to add a repo" };
        }
        Uri url;
        try {
            // Any parse exception is logged as a warning and reported as "Invalid URL".
            url = new Uri(body.url);
        } catch (Exception e) {
            VRCLibLogger.LogWarning($"Failed to parse repo url URL: {e.Message}");
            return new ApiError { success = false, error = "Invalid URL", data = $"The provided URL is not valid" };
        }
        // Repos.AddRepo decides success; a false result returns an error pointing to the logs.
        if (Repos.AddRepo(url, body.headers))
        {
            Settings settings = Settings.Load();
            // Analytics are sent only when the user allowed tracking of community repositories;
            // only the URL and whether headers were used are sent, not the header values.
            if (settings.trackCommunityRepos)
            {
                Amplitude.Send("VCC_AddRepo", new Dictionary<string, object>
                {
                    { "url", url.ToString() },
                    { "usingHeaders", body.headers != null && body.headers.Count > 0 }
                });
            }
            return new ApiResult { success = true, data = $"Added repo {url}" };
        }
        return new ApiError { success = false, error = "Failed to add repo", data = $"Failed to add repo {url}, check the logs for more details" };
    }

    /// <summary>
    /// Fetches a repository listing for preview without adding it.
    /// </summary>
    [ApiHandler("/packages/repos/info")]
    private static async Task<IApiResponse> HandleGetRepoInfo(HttpListenerRequest request)
    {
        // Both values come from the query string; headers are sent as one comma-separated
        // "headers[]" value.
        string? url = request.QueryString["url"];
        // Read before the URL check, so header parsing runs even for requests later rejected for a
        // missing URL.
        string? headersString = request.QueryString["headers[]"];
        Dictionary<string, string> headers = new();
        if (!string.IsNullOrWhiteSpace(headersString)) {
            // Each comma-separated entry is one "name:value" header.
            string[] individualHeaders = headersString.Split(',');
            foreach (string header in individualHeaders) {
                string[] headerParts = header.Split(':');
                // Only entries with exactly one colon are kept. For example "A:1,B:2" gives A=1
                // and B=2, while "C:d:e" splits into three parts and is dropped; spaces are not
                // trimmed.
                if (headerParts.Length == 2) {
                    headers[headerParts[0]] = headerParts[1];
                }
            }
        }
        // A missing URL is rejected after header parsing.
        if (string.IsNullOrWhiteSpace(url)) {
            return new ApiError { success = false, error = "No URL provided", data = "You need to provide a URL to get repo info" };
        }
        Uri uri;
        try {
            uri = new Uri(url);
        } catch (Exception) {
            return new ApiError { success = false, error = "Bad URL provided", data = $"The provided URL is not valid: {url}" };
        }
        // A null listing means the URL could not be fetched or did not contain a valid repository.
        var repo = await VPMPackageProvider.GetRepoList(uri, headers);
        if (repo is null)
        {
            return new ApiError
            {
                success = false,
                error = "Failed to load repo",
                data = $"Failed to load repository data from {url}. The URL is invalid or does not contain a valid repository listing."
            };
        }
        return new ApiResult { success = true, data = repo };
    }

    /// <summary>
    /// Answers whether a user repository with this URL is already added.
    /// </summary>
    [ApiHandler("/packages/repos/exists")]
    private static Task<IApiResponse> HandleGetRepoExists(HttpListenerRequest request)
    {
        string? url = request.QueryString["url"];
        if (string.IsNullOrWhiteSpace(url)) {
            return Task.FromResult<IApiResponse>(new ApiError { success = false, error = "No URL provided", data = "You need to provide a URL to check if the repo is already added" });
        }
        // The URL is parsed here without a try, unlike the other repo handlers.
        return Task.FromResult<IApiResponse>(new ApiResult { success = true, data = Repos.UserRepoExists(new Uri(url)) });
    }

    // Delete a repo (delete)
    [ApiHandler(ApiHandler.HttpMethod.DELETE, "/packages/repos")]
    private static async Task<IApiResponse> HandleDeletePackageRepo(HttpListenerRequest request)
    {
        // Repositories are deleted by their id, not by URL.
        DeleteRepoRequest body = await JsonSerializer.DeserializeAsync<DeleteRepoRequest>(request.InputStream);
        if (string.IsNullOrWhiteSpace(body.repoId)) {
            return new ApiError { success = false, error = "No repo ID provided", data = "You need to provide a repo ID to delete a repo" };
        }
        // A false result from RemoveRepo becomes an error pointing to the logs.
        if (Repos.RemoveRepo(body.repoId)) {
            return new ApiResult { success = true, data = "Successfully deleted repo with ID " + body.repoId };
        }
        return new ApiError { success = false, error = "Failed to delete repo", data = "Failed to delete repo, see logs for more information. Repo ID: " + body.repoId };
    }


    // Get all packages in a repo (get)
    [ApiHandler("/packages/repos/packages")]
    private static Task<IApiResponse> HandleGetRepoPackages(HttpListenerRequest request)
    {
        // Repo ids may come from "repo", from a comma-separated "repos[]", or both, and the
        // results are combined.
        string? repoId = request.QueryString["repo"];
        string? repoIds = request.QueryString["repos[]"];
        List<string> repoIdList = new();
        if (!string.IsNullOrWhiteSpace(repoId)) {
            repoIdList.Add(repoId);
        }
        if (!string.IsNullOrWhiteSpace(repoIds)) {
            // For example repos[]="a,b" with repo="c" checks c, a and b in that order.
            repoIdList.AddRange(repoIds.Split(','));
        }
        List<IVRCPackage> data = new();
        foreach (var repoIdToCheck in repoIdList)
        {
            // Unknown ids return null and are skipped without error.
            VPMPackageProvider? repo = Repos.GetRepo(repoIdToCheck);
            if (repo is not null)
                data.AddRange(repo.GetAll().Where(p => p is not null));
        }

        // The optional legacy filter applies to the combined list.
        var projectId = request.QueryString.Get("id");
        if (!string.IsNullOrWhiteSpace(projectId))
        {
            data = FilterLegacyPackages(VCCDatabase.Instance.ProjectsCollection.FindById(new ObjectId(projectId)), data);
        }

        return Task.FromResult<IApiResponse>(new ApiResult { success = true, data = data });
    }

    // Handle getting latest package version
    [ApiHandler(ApiHandler.HttpMethod.GET, "/projects/packages/latest")]
    private static Task<IApiResponse> HandleGetLatestCompatiblePackageVersion(HttpListenerRequest request)
    {
        // Both a package id and a project id are required.
        string? packageId = request.QueryString["packageId"];
        if (string.IsNullOrWhiteSpace(packageId)) {
            return Task.FromResult<IApiResponse>(new ApiError { success = false, error = "No package ID provided", data = "You need to provide a package ID to get the latest version" });
        }
        string? projectId = request.QueryString["projectId"];
        if (string.IsNullOrWhiteSpace(projectId)) {
            return Task.FromResult<IApiResponse>(new ApiError { success = false, error = "No project ID provided", data = "You need to provide a project ID to get the latest version" });
        }
        // The project id must be an ObjectId string.
        Project? project = VCCDatabase.Instance.ProjectsCollection.FindById(new ObjectId(projectId));
        if (project is null) {
            return Task.FromResult<IApiResponse>(new ApiError { success = false, error = "Failed to find project", data = "Project not found" });
        }
        // The project decides which version of the package is the latest compatible one; null
        // means none is.
        var package = ((UnityProject)project).GetLatestPackageVersion(packageId);
        if (package is null) {
            return Task.FromResult<IApiResponse>(new ApiError { success = false, error = "Failed to find a compatible version", data = $"Compatible package version for {packageId} not found" });
        }
        return Task.FromResult<IApiResponse>(new ApiResult { success = true, data = package });
    }

    // handles TryAddVCCPackage
    [ApiHandler(ApiHandler.HttpMethod.POST, "/projects/packages")]
    private static async Task<IApiResponse> HandleAddPackage(HttpListenerRequest request)
    {
        // Uses ApiServer.JsonOptions; the version field is optional.
        AddPackageRequest body = await JsonSerializer.DeserializeAsync<AddPackageRequest>(request.InputStream, ApiServer.JsonOptions);
        try
        {
            Project? dbProject = VCCDatabase.Instance.ProjectsCollection.FindById(body.projectId);
            if (dbProject is null)
            {
                return new ApiError { success = false, error = "Failed to find project", data = "Project not found" };
            }

            UnityProject? project = (UnityProject)dbProject;
            bool added;
            // Captured before installation so analytics can tell an update from a first install.
            var isPackageInstalled = project.VPMProvider.HasPackage(body.packageId);
            // A blank version is passed on as null, leaving the choice of version to
            // AddVPMPackage.
            if (!string.IsNullOrWhiteSpace(body.version))
            {
                added = project.AddVPMPackage(body.packageId, body.version);
            }
            else
            {
                added = project.AddVPMPackage(body.packageId, null);
            }
            // A false result is turned into an exception so the catch below logs it and builds the
            // error response.
            if (!added)
                throw new Exception("AddVPMPackage failed");

            VRCLibLogger.LogInfo("Added package " + body.packageId + " to project " + dbProject.Path);

            // Packages from the official or curated repositories are always reported to analytics;
            // others only when community tracking is enabled.
            var isPackageFromOfficialRepo = Repos.Official.HasPackage(body.packageId);
            var isPackageFromCuratedRepo = Repos.Curated.HasPackage(body.packageId);
            // Settings are loaded here only when the package is from neither built-in repository,
            // because the || stops at the first true term.
            if (isPackageFromOfficialRepo || isPackageFromCuratedRepo || Settings.Load().trackCommunityRepos)
            {
                Amplitude.Send("VCC_AddPackage", new Dictionary<string, object>
                {
                    { "packageId", body.packageId },
                    { "packageVersion", body.version },
                    { "event_type", isPackageInstalled ? "update" : "install" }
                });
            }

            // Marks the project as modified only after a successful add.
            dbProject.UpdateLastModified();
            return new ApiResult { success = true, data = $"Package {body.packageId}@{body.version} added successfully" };
        }
        catch (Exception e)
        {
            VRCLibLogger.LogError(e, e.Message);
            return new ApiError { success = false, error = "Failed to add package " + body.packageId + "@" + body.version, data = e.Message };
        }
    }

    // handles TryRemovePackage
    [ApiHandler(ApiHandler.HttpMethod.DELETE, "/projects/packages")]
    private static async Task<IApiResponse> HandleRemovePackage(HttpListenerRequest request)
    {
        // Same structure as adding: a false result becomes an exception handled by the catch.
        RemovePackageRequest body = await JsonSerializer.DeserializeAsync<RemovePackageRequest>(request.InputStream, ApiServer.JsonOptions);
        try
        {
            Project? dbProject = VCCDatabase.Instance.ProjectsCollection.FindById(body.projectId);
            if (dbProject is null)
            {
                return new ApiError { success = false, error = "Failed to find project", data = "Project not found" };
            }

            UnityProject? project = (UnityProject)dbProject;
            // Failed removal is reported with the text "RemoveVPMPackage failed" as the error
            // data.
            if (!project.RemoveVPMPackage(body.packageId))
                throw new Exception("RemoveVPMPackage failed");
            VRCLibLogger.LogInfo("Removed package " + body.packageId + " from project " + dbProject.Path);
            dbProject?.UpdateLastModified();
            return new ApiResult { success = true, data = "Package " + body.packageId + " removed successfully" };
        }
        catch (Exception e)
        {
            VRCLibLogger.LogError(e, e.Message);
            return new ApiError { success = false, error = "Failed to remove package " + body.packageId, data = e.Message };
        }
    }

    // handles GetProjectPackageChanges
    [ApiHandler("/projects/packages/changes")]
    private static Task<IApiResponse> HandleGetProjectPackageChanges(HttpListenerRequest request)
    {
        // All three query values are required: project id, package id and package version.
        string? projectId = request.QueryString["projectId"];
        if (string.IsNullOrWhiteSpace(projectId)) {
            return Task.FromResult<IApiResponse>(new ApiError { success = false, error = "No project path provided", data = "You need to provide a project id to check for package changes" });
        }
        var packageId = request.QueryString["packageId"];
        var packageVersion = request.QueryString["packageVersion"];
        // Missing package id or version gives one shared error message.
        if (string.IsNullOrWhiteSpace(packageId) || string.IsNullOrWhiteSpace(packageVersion)) {
            return Task.FromResult<IApiResponse>(new ApiError { success = false, error = "No package ID or Version provided", data = "You need to provide a package ID or Version to check for package changes" });
        }
        Project? project = VCCDatabase.Instance.ProjectsCollection.FindById(new ObjectId(projectId));
        if (project is null) {
            return Task.FromResult<IApiResponse>(new ApiError { success = false, error = "Failed to find project", data = "Project not found" });
        }
        // Returns what installing that package version would change in the project, as computed by
        // GetPackageChanges.
        var versionCheck = ((UnityProject)project).GetPackageChanges(packageId, packageVersion);
        return Task.FromResult<IApiResponse>(new ApiResult { success = true, data = versionCheck });
    }

    // handles IsResolveIsNeeded
    [ApiHandler("/projects/packages/resolveNeeded")]
    private static Task<IApiResponse> HandleGetResolveNeeded(HttpListenerRequest request)
    {
        // Checks whether the project's installed packages differ from its manifest.
        string? projectId = request.QueryString["projectId"];
        if (string.IsNullOrWhiteSpace(projectId)) {
            return Task.FromResult<IApiResponse>(new ApiError { success = false, error = "No project path provided", data = "You need to provide a project id to check if resolve is needed" });
        }
        Project? project = VCCDatabase.Instance.ProjectsCollection.FindById(new ObjectId(projectId));
        if (project is null) {
            return Task.FromResult<IApiResponse>(new ApiError { success = false, error = "Failed to find project", data = "Project not found" });
        }

        bool result;
        try
        {
            // Any exception from the check becomes an error naming the project path; the exception
            // itself is not logged.
            result = VPMProjectManifest.ResolveIsNeeded(project.Path);
        }
        catch (Exception)
        {
            return Task.FromResult<IApiResponse>(new ApiError { success = false, error = "Failed to check resolve status", data = "Failed to check resolve status for project at " + project.Path });
        }

        return Task.FromResult<IApiResponse>(new ApiResult { success = true, data = result });
    }

    // handles ResolveCanBeDoneViaVPMProjectManifest
    [ApiHandler("/projects/packages/canResolve")]
    private static Task<IApiResponse> HandleGetCanResolveProject(HttpListenerRequest request)
    {
        // Only the exact text "true" turns on forcePreRelease or allPackages.
        string? projectId = request.QueryString["projectId"];
        // When pre-releases are forced, the saved setting is switched on for the duration of the
        // check.
        bool forcePreRelease = request.QueryString["forcePreRelease"] == "true";
        bool allPackages = request.QueryString["allPackages"] == "true";
        if (string.IsNullOrWhiteSpace(projectId)) {
            return Task.FromResult<IApiResponse>(new ApiError { success = false, error = "No project path provided", data = "You need to provide a project id to check if resolve is needed" });
        }
        Project? project = VCCDatabase.Instance.ProjectsCollection.FindById(new ObjectId(projectId));
        if (project is null) {
            return Task.FromResult<IApiResponse>(new ApiError { success = false, error = "Failed to find project", data = "Project not found" });
        }

        bool result;
        // ReSharper disable once JoinDeclarationAndInitializer
        Dictionary<string, VPMProjectManifest.ResolveResult>? resultData;
        Settings settings = Settings.Load();
        // Only needed when forcing is requested and the user has pre-releases off; if they are
        // already on, settings are left untouched.
        bool shouldForcePreRelease = forcePreRelease && !settings.showPrereleasePackages;
        try
        {
            // The change is saved to disk because the resolver reads settings from there.
            if (shouldForcePreRelease)
            {
                settings.showPrereleasePackages = true;
                settings.Save();
            }
            // resultData receives the per-package resolve details returned alongside the boolean.
            result = VPMProjectManifest.CanResolveProject(project.Path, out resultData, allPackages);
            if (shouldForcePreRelease)
            {
                // Settings are reloaded before switching the flag back, so other changes saved
                // during the check are kept.
                settings = Settings.Load();
                settings.showPrereleasePackages = false;
                settings.Save();
            }
        }
        catch (Exception)
        {
            // The flag is restored on the failure path too, so a thrown check does not leave
            // pre-releases switched on.
            if (shouldForcePreRelease)
            {
                settings = Settings.Load();
                settings.showPrereleasePackages = false;
                settings.Save();
            }
            return Task.FromResult<IApiResponse>(new ApiError { success = false, error = "Failed to check resolve availability", data = "Failed to check resolve availability for project at " + project.Path });
        }

        // Both the boolean and the details are returned together as one anonymous object.
        return Task.FromResult<IApiResponse>(new ApiResult { success = true, data = new { result, resultData } });
    }

    // handles TryResolveProject
    [ApiHandler(ApiHandler.HttpMethod.POST, "/projects/packages/resolve")]
    private static async Task<IApiResponse> HandleResolveProject(HttpListenerRequest request)
    {
        // The body carries the project id as a string that is converted to an ObjectId below.
        ResolveProjectRequest body = await JsonSerializer.DeserializeAsync<ResolveProjectRequest>(request.InputStream, ApiServer.JsonOptions);
        Settings settings = Settings.Load();
        // Same temporary pre-release switch as the canResolve handler: only when forced and
        // currently off.
        bool shouldForcePreRelease = body.forcePreRelease && !settings.showPrereleasePackages;
        Project? dbProject = VCCDatabase.Instance.ProjectsCollection.FindById(new ObjectId(body.projectId));
        if (dbProject is null)
        {
            return new ApiError { success = false, error = "Failed to find project", data = "Project not found" };
        }
        var project = (UnityProject)dbProject;

        // Resolve runs between switching the setting on and restoring it; both exit paths restore
        // it.
        try
        {
            if (shouldForcePreRelease)
            {
                settings.showPrereleasePackages = true;
                settings.Save();
            }
            // A false result after restoring the setting becomes an error response.
            var result = VPMProjectManifest.Resolve(project.Path);
            if (shouldForcePreRelease)
            {
                settings = Settings.Load();
                settings.showPrereleasePackages = false;
                settings.Save();
            }
            if (!result)
                return new ApiError { success = false, error = "Failed to resolve packages", data = "Failed to resolve packages for project at " + project.Path };
        }
        catch (Exception e)
        {
            if (shouldForcePreRelease)
            {
                settings = Settings.Load();
                settings.showPrereleasePackages = false;
                settings.Save();
            }
            VRCLibLogger.LogError(e, e.Message);
            return new ApiError { success = false, error = "Failed to resolve packages", data = e.Message };
        }
        // The project is marked modified only when resolving succeeded.
        dbProject.UpdateLastModified();
        return new ApiResult { success = true, data = "Resolved all packages for project at " + project.Path };
    }

    // handles CleanUpUnavailablePackages
    [ApiHandler(ApiHandler.HttpMethod.POST, "/projects/packages/cleanUp")]
    private static async Task<IApiResponse> HandleCleanUpUnavailablePackages(HttpListenerRequest request)
    {
        // Removes packages that can no longer be found from the project at the stored path.
        var body = await JsonSerializer.DeserializeAsync<CleanUpUnavailablePackagesRequest>(request.InputStream, ApiServer.JsonOptions);
        Project? dbProject = VCCDatabase.Instance.ProjectsCollection.FindById(new ObjectId(body.projectId));
        if (dbProject is null)
        {
            return new ApiError { success = false, error = "Failed to find project", data = "Project not found" };
        }
        var project = (UnityProject)dbProject;
        try
        {
            // A false result and a thrown exception both produce the same error message; only the
            // exception is logged.
            if (!VPMProjectManifest.CleanUpUnavailablePackages(project.Path))
                return new ApiError { success = false, error = "Failed to clean up packages", data = "Failed to clean up unavailable packages for " + project.Path };
            dbProject.UpdateLastModified();
        }
        catch (Exception e)
        {
            // The exception is logged while the client receives only the generic message.
            VRCLibLogger.LogError(e, e.Message);
            return new ApiError { success = false, error = "Failed to clean up packages", data = "Failed to clean up unavailable packages for " + project.Path };
        }

        return new ApiResult { success = true, data = "Cleaned up unavailable packages for project at " + project.Path };
    }

    // handles ReinstallPackages
    [ApiHandler(ApiHandler.HttpMethod.POST, "/projects/packages/reinstall")]
    private static async Task<IApiResponse> HandleReinstallPackages(HttpListenerRequest request)
    {
        // Reinstalls every package of the project listed in its manifest.
        ReinstallPackagesRequest body = await JsonSerializer.DeserializeAsync<ReinstallPackagesRequest>(request.InputStream, ApiServer.JsonOptions);
        Settings settings = Settings.Load();
        // Remembers whether pre-releases were off, so the setting is restored only in that case.
        bool shouldForcePreRelease = !settings.showPrereleasePackages;
        Project? dbProject = VCCDatabase.Instance.ProjectsCollection.FindById(new ObjectId(body.projectId));
        if (dbProject is null)
        {
            return new ApiError { success = false, error = "Failed to find project", data = "Project not found" };
        }

        // The cast and the reinstall both sit inside the try, so failures in either are logged and
        // returned.
        try
        {
            var project = (UnityProject)dbProject;
            // force prerelease in case the user wants to reinstall a prerelease package
            settings.showPrereleasePackages = true;
            // Pre-releases are switched on and saved on every call, even when already on, so
            // prerelease packages can be reinstalled.
            settings.Save();
            var result = VPMProjectManifest.Reinstall(project.Path);
            // Restored only when it was off before; a user who had pre-releases on keeps them on.
            if (shouldForcePreRelease)
            {
                settings = Settings.Load();
                settings.showPrereleasePackages = false;
                settings.Save();
            }
            if (!result)
                return new ApiError { success = false, error = "Failed to reinstall packages", data = "Failed to reinstall packages for project at " + project.Path };
        }
        catch (Exception e)
        {
            if (shouldForcePreRelease)
            {
                settings = Settings.Load();
                settings.showPrereleasePackages = false;
                settings.Save();
            }
            VRCLibLogger.LogError(e, e.Message);
            return new ApiError { success = false, error = "Failed to reinstall packages", data = e.Message };
        }
        dbProject.UpdateLastModified();
        return new ApiResult { success = true, data = "Reinstalled all packages for project at " + dbProject.Path };
    }

    // handles backupProject
    [ApiHandler(ApiHandler.HttpMethod.POST, "/projects/backup")]
    private static async Task<IApiResponse> HandleBackupProject(HttpListenerRequest request)
    {
        // Starts a backup of the project in the background.
        BackupProjectRequest body = await JsonSerializer.DeserializeAsync<BackupProjectRequest>(request.InputStream, ApiServer.JsonOptions);
        Project? dbProject = VCCDatabase.Instance.ProjectsCollection.FindById(body.id);
        if (dbProject is null)
        {
            return new ApiError { success = false, error = "Project not found", data = "Project not found" };
        }

        // Loading from disk checks that the project still exists before any backup starts.
        UnityProject? project = (UnityProject)dbProject;
        // Check if the project exists
        if (!project.valid)
        {
            // Invalid projects are removed from the database and settings, as in the manifest
            // handler.
            VCCDatabase.Instance.ProjectsCollection.Delete(dbProject.ProjectId);
            Settings.Load().RemoveProject(dbProject.Path);
            return new ApiError { error = "Invalid project path", data = "The project path " + dbProject.Path + " does not contain a valid unity project" };
        }


        // The backup runs in the background; the outcome is sent as a backupProject WebSocket
        // message with status "complete" or "failed".
        Task.Run(async () =>
        {
            var (success, _) = await project.MakeBackup();
            if (success)
            {
                ApiResult backedUpMessage = new() { success = true, data = new Dictionary<string, string> { { "status", "complete" }, { "message", "Project backup completed" } } };
                var backedUpMessageObject = new WSMessage()
                {
                    messageType = "backupProject",
                    data = backedUpMessage,
                };
                await Program.ApiServer.SendWSMessage(backedUpMessageObject);
            }
            else
            {
                ApiError failedMessage = new()
                {
                    error = "Failed to backup a project",
                    data = new Dictionary<string, string> { { "status", "failed" }, { "message", "Project backup failed, check the logs for more information" } }
                };
                var failedMessageObject = new WSMessage()
                {
                    messageType = "backupProject",
                    data = failedMessage,
                };
                await Program.ApiServer.SendWSMessage(failedMessageObject);
            }
        });
        // The immediate reply only reports that the backup started.
        Dictionary<string, string> response = new() { { "status", "backing up" }, { "message", "Project backup started" } };
        return new ApiResult { success = true, data = response };
    }
    #endregion

    #region LegacyProjectsMigration
    /// <summary>
    /// Migrates a legacy project in the background, either in place or into a new project.
    /// </summary>
    [ApiHandler(ApiHandler.HttpMethod.POST, "/projects/migration/legacy")]
    private static async Task<IApiResponse> HandleMigrateLegacyProject(HttpListenerRequest request)
    {
        MigrateProjectRequest body = await JsonSerializer.DeserializeAsync<MigrateProjectRequest>(request.InputStream, ApiServer.JsonOptions);
        Project? dbProject = VCCDatabase.Instance.ProjectsCollection.FindById(body.id);
        if (dbProject is null)
        {
            return new ApiError { success = false, error = "Project not found", data = $"The requested project with ID {body.id} was not found" };
        }
        // Unlike the backup handler, an invalid project here is reported but not removed.
        if (!((UnityProject)dbProject).valid)
        {
            return new ApiError { error = "Invalid project path", data = "The project path " + dbProject.Path + " does not contain a valid unity project" };
        }
        // The migration outcome is sent later as a migrateProject WebSocket message.
        Task.Run(async () =>
        {
            var migratedProject = await UnityProject.MigrateLegacyProject(dbProject.Path, body.inPlace);
            if (migratedProject is not null)
            {
                Dictionary<string, string> successData = new()
                {
                    {"status", "complete"},
                    {"message", "Project migration completed"},
                    {"migratedPath", migratedProject.Path},
                };
                // A migration that is not in place produces a new project, which is added to the
                // database and settings and whose new id is returned.
                if (!body.inPlace)
                {
                    var projectId = VCCDatabase.Instance.ProjectsCollection.Insert(new Project(migratedProject.Path));
                    Settings.Load().AddProject(migratedProject.Path);
                    if (projectId != null)
                    {
                        successData.Add("id", projectId.AsObjectId?.ToString() ?? "");
                    }
                }
                else
                {
                    // In place, the existing record's id is returned because the path does not
                    // change.
                    successData.Add("id", dbProject.ProjectId?.ToString() ?? "");
                }
                // Send a message to the client that the project was migrated successfully
                ApiResult migratedMessage = new() { success = true, data = successData};
                var migratedMessageObject = new WSMessage()
                {
                    messageType = "migrateProject",
                    data = migratedMessage,
                };
                await Program.ApiServer.SendWSMessage(migratedMessageObject);
                return;
            }
            ApiError failedMessage = new()
            {
                error = "Failed to migrate a project",
                data = new Dictionary<string, string> { { "status", "failed" }, { "message", "Project migration failed, check the logs for more information" } }
            };
            var failedMessageObject = new WSMessage()
            {
                messageType = "migrateProject",
                data = failedMessage,
            };
            await Program.ApiServer.SendWSMessage(failedMessageObject);
        });
        Dictionary<string, string> response = new() { { "status", "migrating" }, { "message", "Project migration started" } };
        return new ApiResult { success = true, data = response };
    }
    #endregion

    #region Unity2019To2022Migration
    /// <summary>
    /// Migrates a project to a newer Unity version in the background, then opens it in the chosen
    /// editor and waits for it to finish.
    /// </summary>
    [ApiHandler(ApiHandler.HttpMethod.POST, "/projects/migration/2019to2022")]
    private static async Task<IApiResponse> HandleMigrate2019ProjectTo2022(HttpListenerRequest request)
    {
        MigrateProjectRequest body = await JsonSerializer.DeserializeAsync<MigrateProjectRequest>(request.InputStream, ApiServer.JsonOptions);
        Project? dbProject = VCCDatabase.Instance.ProjectsCollection.FindById(body.id);
        if (dbProject is null)
        {
            return new ApiError { success = false, error = "Project not found", data = $"The requested project with ID {body.id} was not found" };
        }
        if (!((UnityProject)dbProject).valid)
        {
            return new ApiError { error = "Invalid project path", data = "The project path " + dbProject.Path + " does not contain a valid unity project" };
        }
        // The target editor must be recorded with this exact version, because its path is needed
        // to open the migrated project.
        UnityVersion? dbEditor = VCCDatabase.Instance.UnityVersionCollection.FindOne(v => v.Version == body.version);
        if (dbEditor is null)
        {
           return new ApiError { success = false, error = "Unity version not found", data = $"The requested Unity version {body.version} was not found" };
        }
        // All remaining steps run in the background and report through migrateProject messages.
        Task.Run(async () =>
        {
            UnityProject? result = null;
            // An exception during migration is logged and leaves result null, which takes the
            // failure branch at the end.
            try
            {
                result = await UnityProject.Migrate2019ProjectTo2022(dbProject.Path, body.inPlace);
            }
            catch (Exception e)
            {
                VRCLibLogger.LogError(e, e.Message);
            }
            // A non-null result means the file-level migration finished and the editor step
            // follows.
            if (result is not null)
            {
                WSMessage launchingMessage = new()
                {
                    messageType = "migrateProject",
                    data = new ApiResult
                    {
                        success = true,
                        data = new Dictionary<string, string> { { "status", "migrating" }, { "message", "Launching Unity to finalize migration" }, { "migratedPath", result.Path } }
                    }
                };
                await Program.ApiServer.SendWSMessage(launchingMessage);
                // Cancellation is checked only after the file-level migration returns and the
                // launching message has been sent; a cancel leads to a "failed" status message.
                if (UnityProject.UnityVersionMigrationCancellationSource.IsCancellationRequested)
                {
                    ApiError canceledMessage = new()
                    {
                        error = "Migration Canceled",
                        data = new Dictionary<string, string> { { "status", "failed" }, { "message", "Project migration canceled" } }
                    };
                    await Program.ApiServer.SendWSMessage(new WSMessage { messageType = "migrateProject", data = canceledMessage });
                    return;
                }
                // A 2019 project was successfully migrated to a 2022 project, now open it and finalize the migration
                VRCLibLogger.LogInfo($"Launching Unity {dbEditor.Version} to finalize migration");
                // Legacy package folders are removed from the migrated project before it is
                // opened.
                VPMProjectManifest.DeleteLegacyPackageFolders(result.Path);
                // Opens the migrated project in the editor found above; the process handle is used
                // to watch it.
                var openResult = UnityEditorControl.OpenProject(result.Path, out var process, dbEditor.Path);
                // The && makes sure the process is only read when the open succeeded. Live
                // processes are recorded under the project path so the processes routes can list
                // and close them.
                if (openResult && !process.HasExited) {
                    lock (Instances.SpawnedProcesses) {
                        Instances.SpawnedProcesses.Add(result.Path, process);
                    }
                }
                // If the editor could not be started, the client gets a failed status and nothing
                // is added to the database.
                if (!openResult)
                {
                    VRCLibLogger.LogError($"Failed to open project with Unity {dbEditor.Version} to finalize migration");
                    WSMessage failedMessage = new()
                    {
                        messageType = "migrateProject",
                        data = new Dictionary<string, string> { { "status", "failed" }, { "message", "Project migration failed, check the logs for more information" } }
                    };
                    await Program.ApiServer.SendWSMessage(failedMessage);
                    return;
                }
                // Set when the migrated project connects back to the server, which is treated as
                // the migration being finished.
                bool projectFinishedMigrating = false;
                // Wait for the project to be connected to VRC
                VRCLibLogger.LogInfo($"Wait for Unity {dbEditor.Version} to finalize migration");
                // While the project is open, stay in loop
                await Task.Run(async () =>
                {
                    // Wait for the process to exit or the project is opened by VRC (meaning the user saved and hit continue)
                    do
                    {
                        // poll every second
                        await Task.Delay(1000);
                        // Check if the project is open in VRC, if so, break
                        if (!Program.ApiServer.connectedProjects.ContainsValue(result.Path))
                            continue;
                        // Polls once per second; the do-while runs at least once even if the
                        // process already exited, and ends when the project connects or the editor
                        // exits.
                        projectFinishedMigrating = true;
                        break;
                    } while (!process.HasExited);
                });
                Dictionary<string, string> successData = new()
                {
                    {"status", "complete"},
                    {"message", "Project migration completed"},
                    {"migratedPath", result.Path},
                };
                // The record is added before the outcome is decided, which is why the failed
                // branch below can carry the id forward.
                if (!body.inPlace) {
                    var projectId = VCCDatabase.Instance.ProjectsCollection.Insert((Project)result);
                    Settings.Load().AddProject(result.Path);
                    if (projectId != null)
                    {
                        successData.Add("id", projectId.AsObjectId?.ToString() ?? "");
                    }
                }
                else
                {
                    successData.Add("id", dbProject.ProjectId?.ToString() ?? "");
                }
                IApiResponse responseData = new ApiResult
                {
                    success = true,
                    data = successData,
                };
                // An editor that exited without the project ever connecting turns the result into
                // an ApiError with status "failed".
                if (process.HasExited && !projectFinishedMigrating)
                {
                    // If the Unity process closed without the project being finished migrating, then the project migration failed
                    successData.TryGetValue("id", out var projectId);
                    // The id found above, or an empty string, is kept in the failure data so the
                    // client can still find the project.
                    successData = new Dictionary<string, string> { { "status", "failed" }, { "message", "Project migration failed" }, { "migratedPath", result.Path }, { "id", projectId ?? "" } };
                    responseData = new ApiError
                    {
                        success = false,
                        error = "Failed to migrate a project",
                        data = successData
                    };
                }
                // Send a message to the client that the project was migrated successfully or process was killed
                WSMessage migratedMessage = new()
                {
                    messageType = "migrateProject",
                    data = responseData
                };
                await Program.ApiServer.SendWSMessage(migratedMessage);
                return;
            }
            ApiError migrationFailedMessage = new()
            {
                error = "Failed to migrate a project",
                data = new Dictionary<string, string> { { "status", "failed" }, { "message", "Project migration failed, check the logs for more information" } }
            };
            WSMessage migrationFailedMessageObject = new()
            {
                messageType = "migrateProject",
                data = migrationFailedMessage
            };
            await Program.ApiServer.SendWSMessage(migrationFailedMessageObject);
        });
        Dictionary<string, string> response = new() { { "status", "migrating" }, { "message", "Project migration started" } };
        return new ApiResult { success = true, data = response };
    }


    /// <summary>
    /// Requests cancellation of a running Unity version migration.
    /// </summary>
    [ApiHandler(ApiHandler.HttpMethod.POST, "/projects/migration/2019to2022/cancel")]
    private static Task<IApiResponse> Handle2019To2022MigrationCancel(HttpListenerRequest request)
    {
        // Without a running migration the request fails and nothing is cancelled.
        var isMigrationActive = UnityProject.IsUnityVersionMigrationRunning();
        if (!isMigrationActive)
            return Task.FromResult<IApiResponse>(
                new ApiError { success = false, error = "No migration running", data = "There is no migration running" });
        // The background migration task checks the cancellation source after the file-level step
        // finishes, so the editor is not launched after a cancel.
        UnityProject.CancelUnityVersionMigration();
        return Task.FromResult<IApiResponse>(
            new ApiResult { success = true, data = "Migration cancelled" });
    }
    #endregion

    #region ProcessHandling
    // Handle getting a list of all spawned processes by IDs
    [ApiHandler("/processes")]
    private static Task<IApiResponse> HandleGetSpawnedProcesses(HttpListenerRequest request)
    {
        // Returns the keys of live spawned processes, which are project paths for editors opened
        // by the migration flow.
        List<string> ids = new();

        // Locked because the migration task adds entries from another thread.
        lock (Instances.SpawnedProcesses)
        {
            // Iterates over a copy so entries can be removed from the dictionary during the loop.
            foreach (KeyValuePair<string, Process> process in Instances.SpawnedProcesses.ToList())
            {
                // Exited processes are pruned here, so this route also cleans the table.
                if (process.Value.HasExited)
                {
                    Instances.SpawnedProcesses.Remove(process.Key);
                    continue;
                }

                ids.Add(process.Key);
            }
        }

        return Task.FromResult<IApiResponse>(new ApiResult { success = true, data = ids });
    }
    /// <summary>
    /// Closes a spawned process by its key and removes it from the table.
    /// </summary>
    [ApiHandler(ApiHandler.HttpMethod.POST, "/processes/close")]
    private static async Task<IApiResponse> HandleCloseSpawnedProcess(HttpListenerRequest request)
    {
        var body = await JsonSerializer.DeserializeAsync<CloseSpawnedProcessRequest>(request.InputStream);
        // The presence check is made without the lock; unknown keys return an error.
        if (!Instances.SpawnedProcesses.ContainsKey(body.id))
            return new ApiError
            {
                success = false,
                error = "No spawned process found",
                data = "No spawned process found for id " + body.id
            };
        // The process is read by key from the table before it is closed.
        var process = Instances.SpawnedProcesses[body.id];
        try
        {
            // Kill the process together with its child processes
            process.Kill(true);
        }
        catch (InvalidOperationException)
        {
            // An InvalidOperationException is treated as the process having already closed, and
            // the request still succeeds.
            VRCLibLogger.LogInfo("Process was already closed");
        }
        catch (Exception e)
        {
            // Any other exception returns an error, but the finally block still removes the entry.
            VRCLibLogger.LogError(e, "Something went wrong when closing the process: {message}", e.Message);
            return new ApiError
            {
                success = false,
                error = "Something went wrong",
                data = e.Message
            };
        }
        finally
        {
            // Removal always happens under the lock, whatever the outcome of Kill.
            lock (Instances.SpawnedProcesses)
            {
                Instances.SpawnedProcesses.Remove(body.id);
            }
        }

        return new ApiResult
        {
            success = true,
            data = "Closed spawned process for id " + body.id
        };
    }
    #endregion

    #region Install Prerequisites
    // handles unity hub check
    [ApiHandler("/info/unityHubExists")]
    private static Task<IApiResponse> HandleUnityHubExists(HttpListenerRequest request)
    {
        // Returns only whether the Hub is installed, as a boolean.
        return Task.FromResult<IApiResponse>(new ApiResult { success = true, data = UnityEditorList.HubIsInstalled() });
    }

    // handles unity changeset request
    [ApiHandler("/unityEditors/changeset")]
    private static Task<IApiResponse> HandleGetUnityVersionChangeset(HttpListenerRequest request)
    {
        // The version is required as a query parameter.
        var version = request.QueryString.Get("version");
        if (string.IsNullOrWhiteSpace(version))
        {
            return Task.FromResult<IApiResponse>(new ApiError { success = false, error = "Version not provided", data = "You need to provide a version to get the changeset" });
        }
        // A null changeset means none could be found for the version.
        var changeset = UnityInstaller.GetUnityChangesetFromVersion(version);
        if (changeset is null)
        {
            return Task.FromResult<IApiResponse>(new ApiError { success = false, error = "Failed to get changeset", data = "Failed to get changeset for version " + version });
        }
        return Task.FromResult<IApiResponse>(new ApiResult { success = true, data = changeset });
    }

    // handles TryInstallUnity
    [ApiTimeout(86400 * 1000)]
    [ApiHandler(ApiHandler.HttpMethod.POST, "/commands/installUnity")]
    private static async Task<IApiResponse> HandleInstallUnity(HttpListenerRequest request)
    {
        // This route has a raised timeout set with ApiTimeout, since the install call below is
        // awaited before the response is sent.
        InstallUnityRequest body = await JsonSerializer.DeserializeAsync<InstallUnityRequest>(request.InputStream)!;
        // An initial "downloading" message at progress 0 is sent before the installer starts.
        var progressMessage = new ApiResult
        {
            success = true,
            data = new Dictionary<string, object>
            {
                {"status", "downloading"},
                {"progress", 0f},
                {"message", "Preparing to download"},
            }
        };
        var progressMessageObject = new WSMessage()
        {
            messageType = "unityInstallStatus",
            data = progressMessage,
        };
        // Sent before installation so the client can show progress immediately.
        await Program.ApiServer.SendWSMessage(progressMessageObject);
        // Install Unity
        bool androidQueued = false;
        // Filled by the output callback when an error line is seen; a non-empty value suppresses
        // the final success message.
        string installError = "";
        // A blank version falls back to the recommended Unity version; the changeset is passed as
        // sent.
        var version = string.IsNullOrWhiteSpace(body.version) ? UnityEditorList.RecommendedUnityVersion : body.version;
        // The callback receives installer output lines one at a time and turns recognised lines
        // into unityInstallStatus messages.
        var result = await UnityInstaller.InstallUnity(version, body.changeset, async (o, args) =>
        {
            var statusMessage = "";
            var progressValue = 0f;
            var messageText = "";
            // The checks form one else-if chain, so each line is matched against the first pattern
            // it fits; lines matching no pattern send nothing.
            if (args.Data.Contains("queued for download") && args.Data.Contains("Unity"))
            {
                statusMessage = "downloading";
                progressValue = 0f;
                messageText = "Queuing download";
            }
            else if (args.Data.Contains("downloading") && args.Data.Contains("Unity") && args.Data.Contains('%'))
            {
                // Takes the text after "downloading ", which is expected to end with "%".
                var splitData = args.Data.Split("downloading ")[1];
                // The last character is dropped and the rest divided by 100. For example "42.5%"
                // becomes 42.5 and then 0.425.
                var progress = float.Parse(splitData.Remove(splitData.Length - 1)) / 100;
                statusMessage = "downloading";
                progressValue = progress;
                messageText = "Downloading Unity installer";
            }
            else if (args.Data.Contains("Unity") && args.Data.Contains("queued for install"))
            {
                statusMessage = "installing";
                // -1 marks phases without measurable progress.
                progressValue = -1;
                messageText = "Queuing Unity editor install";
            }
            else if (args.Data.Contains("Unity") && args.Data.Contains("installing..."))
            {
                statusMessage = "installing";
                progressValue = -1;
                messageText = "Installing Unity editor";
            }
            else if (args.Data.Contains("Unity") && args.Data.Contains("installed successfully"))
            {
                statusMessage = "installing";
                progressValue = 1;
                messageText = "Successfully installed Unity editor";
            }
            else if (args.Data.Contains("Android") && args.Data.Contains("queued for install") && !androidQueued)
            {
                // The Android queued message is sent only once, even if the installer prints it
                // several times.
                androidQueued = true;
                statusMessage = "installing";
                progressValue = -1;
                messageText = "Queuing Android Build Support install";
            }
            else if (args.Data.Contains("Android") && args.Data.Contains("installing..."))
            {
                statusMessage = "installing";
                progressValue = -1;
                messageText = "Installing Android Build Support";
            }
            else if (args.Data.Contains("Android") && args.Data.Contains("installed successfully"))
            {
                statusMessage = "installing";
                progressValue = 1;
                messageText = "Successfully installed Android Build Support";
            }
            else if (args.Data.ToLower().Contains("error"))
            {
                // Lower-cases the line and keeps the text after the first "error". For example
                // "Error: disk full" gives ": disk full".
                var errorMessage = args.Data.ToLower().Split("error")[1];
                statusMessage = "failure";
                // Recording the error makes the final success message not be sent.
                installError = errorMessage;
                // 403 or accessdenied are indicating the user likely needs to go through the hub onboarding again.
                if (errorMessage.Contains("403") || errorMessage.Contains("<code>accessdenied</code>"))
                {
                    VRCLibLogger.LogError("Failed to install unity with the following error: " + errorMessage);
                    // Access errors are logged and installError is replaced with a longer help
                    // message, while the WebSocket failure message below still carries the raw
                    // error text.
                    installError = "Failed to access Unity download servers. Make sure you followed the Unity Hub installation instructions during the previous step and try again. If the issue persists - ensure that Unity Hub is updated to the latest version.";
                }
                // The failure message is an ApiResult with success true and status "failure"
                // inside its data.
                ApiResult message = new()
                {
                    success = true,
                    data = new Dictionary<string, string>
                    {
                        {"status", "failure"},
                        {"error", errorMessage},
                    }
                };
                WSMessage failureMessageObject = new()
                {
                    messageType = "unityInstallStatus",
                    data = message,
                };
                await Program.ApiServer.SendWSMessage(failureMessageObject);
            }
            // Unrecognised lines leave all three values at their defaults and send nothing.
            if (statusMessage == "" && progressValue == 0 && messageText == "") return;
            // Failure messages were already sent in the error branch, so only other statuses are
            // sent here.
            if (statusMessage != "failure")
            {
                var message = new ApiResult
                {
                    success = true,
                    data = new Dictionary<string, object>
                    {
                        {"status", statusMessage},
                        {"progress", progressValue},
                        {"message", messageText},
                    }
                };
                var statusMessageObject = new WSMessage()
                {
                    messageType = "unityInstallStatus",
                    data = message,
                };
                await Program.ApiServer.SendWSMessage(statusMessageObject);
            }
        });
        // The installer reporting success is not enough on its own: the success message also needs
        // no recorded error.
        if (result)
        {
            // The installer process already reports failures, so only report success here
            if (string.IsNullOrWhiteSpace(installError))
            {
                var message = new ApiResult
                {
                    success = true,
                    data = new Dictionary<string, string>
                    {
                        {"status", "success"},
                        {"message", "Unity successfully installed"},
                    }
                };
                var successMessageObject = new WSMessage()
                {
                    messageType = "unityInstallStatus",
                    data = message,
                };
                // The editor list is refreshed so the new install is recorded before it is looked
                // up below.
                UnityEditorList.RefreshEditorList();
                // Set prefferedUnityEditor to the newly installed version if it is selected to be installed during installation
                if (version == UnityEditorList.RecommendedUnityVersion)
                {
                    // Try to set the preferred editor for the major unity version based on the version and the unity version collection
                    Settings settings = Settings.Load();
                    // The new editor is found by exact version in the refreshed collection.
                    var dbEditorForVersion = VCCDatabase.Instance.UnityVersionCollection.FindOne(v => v.Version == version);
                    if (dbEditorForVersion is not null)
                    {
                        // The major version is the text before the first dot. For example
                        // "2022.3.1f1" gives "2022".
                        var majorVersion = version.Split('.')[0];
                        settings.preferredUnityEditors![majorVersion] = dbEditorForVersion.Path;
                    }
                    // Settings are saved even when no matching editor was found, in which case
                    // nothing changed.
                    settings.Save();
                }
                // The success message is sent after the editor list and preferences are updated.
                await Program.ApiServer.SendWSMessage(successMessageObject);
            }
        }
        else
        {
            // A false result is only logged; no WebSocket message is sent.
            VRCLibLogger.LogError("Unity was not found after installation ended, please try again");
            // Don't send anything here since this means the user canceled the install
        }
        // The HTTP response only repeats the installer's boolean; details went out over the
        // WebSocket.
        return new ApiResult
        {
            success = result,
        };
    }

    // handles TryCancelUnityInstall
    [ApiHandler(ApiHandler.HttpMethod.POST, "/commands/cancelUnityInstall")]
    private static Task<IApiResponse> HandleCancelUnityInstall(HttpListenerRequest request)
    {
        // Stops the installer process; the response is a success whatever the outcome.
        UnityInstaller.KillInstallerProcess();
        return Task.FromResult<IApiResponse>(new ApiResult { success = true });
    }

    // Handles Close VCC Command
    [ApiHandler(ApiHandler.HttpMethod.POST, "/commands/closeVCC")]
    private static Task<IApiResponse> HandleCloseVCC(HttpListenerRequest request)
    {
        // Closes the main window and reports success.
        Program.MainWindow.Close();
        return Task.FromResult<IApiResponse>(new ApiResult { success = true, data = "VCC is closing" });
    }
    #endregion

    #region Logs

    /// <summary>
    /// Matches lines made of a timestamp with milliseconds and a UTC offset, a three-letter level
    /// in square brackets, and a non-empty message. Lines in any other shape fail the match.
    /// </summary>
    private static readonly Regex LogParseRegex = new("^(?<Timestamp>\\d{4}-\\d{2}-\\d{2} \\d{2}:\\d{2}:\\d{2}\\.\\d{3} [+-]\\d{2}:\\d{2}) \\[(?<Level>\\w{3})\\] (?<Message>.+?)$");

    /// <summary>
    /// Translates the three-letter level codes in the log text back into Serilog levels.
    /// </summary>
    private static readonly Dictionary<string, LogEventLevel> LogLevelMap = new()
    {
        {"VRB", LogEventLevel.Verbose},
        {"DBG", LogEventLevel.Debug},
        {"INF", LogEventLevel.Information},
        {"WRN", LogEventLevel.Warning},
        {"ERR", LogEventLevel.Error},
        {"FTL", LogEventLevel.Fatal},
    };

    /// <summary>
    /// Reads the whole log file and returns it as structured events.
    /// </summary>
    [ApiHandler("/logs")]
    private static async Task<IApiResponse> HandleGetLogs(HttpListenerRequest request)
    {
        if (!File.Exists(VRCLibLogger.LogPath))
        {
            return new ApiError
            {
                success = false,
                error = "No logs found",
                data = "Log file was not found at " + VRCLibLogger.LogPath
            };
        }

        // FileShare.ReadWrite lets the logger keep writing to the file while it is being read.
        await using FileStream fs = File.Open(VRCLibLogger.LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using StreamReader sr = new(fs);
        List<LogEvent> logs = new();

        while (!sr.EndOfStream)
        {
            string? fullLogLine = await sr.ReadLineAsync();

            // Blank and whitespace-only lines are skipped.
            if (string.IsNullOrWhiteSpace(fullLogLine?.Trim()))
                continue;

            // Each line is matched against LogParseRegex on its own, so multi-line entries such as
            // stack traces are split across events.
            Match logMatch = LogParseRegex.Match(fullLogLine);

            if (!logMatch.Success)
            {
                // Lines that do not match become Information events stamped with the current time,
                // since they carry no timestamp of their own.
                LogEvent unparsedEvent = new()
                {
                    Message = fullLogLine,
                    Level = LogEventLevel.Information,
                    Timestamp = DateTime.Now
                };
                logs.Add(unparsedEvent);
                continue;
            }

            // DateTime.Parse converts the offset-bearing timestamp to local time, and a level code
            // missing from LogLevelMap makes the lookup throw KeyNotFoundException.
            LogEvent parsedLog = new()
            {
                Timestamp = DateTime.Parse(logMatch.Groups["Timestamp"].Value),
                Level = LogLevelMap[logMatch.Groups["Level"].Value],
                Message = logMatch.Groups["Message"].Value
            };
            logs.Add(parsedLog);
        }

        return new ApiResult { success = true, data = logs };
    }

    #endregion
}
