/*
 * Boots the desktop app in a fixed order. It sets up file logging and the window frame, parses
 * arguments, starts mDNS discovery to find other running instances, reserves local ports for the
 * static web server and API server, advertises the API, then loads settings. On a settings failure
 * it shows an error page; otherwise it switches to a richer logger, prepares the database and
 * templates, opens a Photino window on the web app and runs the host until the window closes.
 * Static fields (ports, URLs, window, deep-link URL, cancellation tokens) are shared by the event
 * handlers and by Cleanup, which ProcessExit skips once it has run.
 */
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using CommandLine;
using Makaretu.Dns;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Serilog.Events;
using Photino.NET;
using VCCApp.Analytics;
using VCCApp.Extensions;
using VCCApp.Models;
using VCCApp.Services;
using VRC.CreatorCompanion.Core;
using VRC.CreatorCompanion.Core.Models;
using VRC.PackageManagement.Core;
using HostApplicationBuilder = Microsoft.Extensions.Hosting.HostApplicationBuilder;
using IHost = Microsoft.Extensions.Hosting.IHost;
using VRC.PackageManagement;

using static VRC.CreatorCompanion.Core.Utilities;
using Utilities = VRC.PackageManagement.Core.Utilities;

namespace VCCApp;

public abstract class Program
{
    internal static string WindowTitle = "Creator Companion";
    /// <summary>
    /// Cancelled in Cleanup; it is passed to Task.Run for the resize poll, so it only stops a poll
    /// that has not yet started.
    /// </summary>
    private static readonly CancellationTokenSource ResizeToken = new();
    /// <summary>
    /// Cancelling this ends the SendQueries loop, either at its next check or by interrupting its
    /// Task.Delay.
    /// </summary>
    private static readonly CancellationTokenSource DnsRefreshToken = new();
    /// <summary>
    /// Services are registered on this builder at several boot steps; only those added before Build
    /// is called at startup are part of the running host.
    /// </summary>
    private static readonly HostApplicationBuilder Builder = Microsoft.Extensions.Hosting.Host.CreateEmptyApplicationBuilder(null);
    /// <summary>
    /// Lower bound enforced by EnsureMinimumWindowSize, and the fallback size whenever MainWindow
    /// is null.
    /// </summary>
    private static readonly Size MinWindowSize = new(975, 600);
    /// <summary>
    /// API ports of other instances already seen through mDNS, so each port is logged and acted on
    /// only once.
    /// </summary>
    private static readonly List<int> VCCInstances = [];
    /// <summary>
    /// Set when the type initializes; MDNSAnswerReceived compares against it for its one-second
    /// rule.
    /// </summary>
    private static DateTime _launchTime = DateTime.Now;
    /// <summary>
    /// First port tried for the API; any other instance found on this exact port makes this process
    /// exit, however long after launch.
    /// </summary>
    internal const int InitialApiServerPort = 5477;
    /// <summary>
    /// Starting points passed to Helpers.GetAvailableTcpPort; the setup methods overwrite these
    /// with the port it returns.
    /// </summary>
    internal static int StaticServerPort = 5476;
    internal static int ApiServerPort = InitialApiServerPort;
    internal static string WebAppStaticURL = string.Empty;
    internal static string ApiServerURL = string.Empty;
    internal static string IconPath = "";
    internal static ServiceDiscovery? ServiceDiscovery;
    internal static MulticastService? MulticastService;
    private static IHost? _applicationHost;
    private static Serilog.Core.Logger? _logger;
    /// <summary>
    /// Set from the positional command-line argument; either forwarded to an existing instance or
    /// handled when the frontend connects, then cleared.
    /// </summary>
    private static string? _deepLinkUrl;
    internal static PhotinoWindow? MainWindow;
    internal static ApiServer? ApiServer;
    /// <summary>
    /// True while a Windows resize is in progress, so only one mouse-up poll runs at a time.
    /// </summary>
    private static bool _isResizing;
    private static Action _debouncedSaveSizeAndPosition = Helpers.Debounce(SaveSizeAndPosition, 300);
    private static bool _devMode;
    /// <summary>
    /// Set in Cleanup's finally block even when teardown threw, so ProcessExit does not run it a
    /// second time.
    /// </summary>
    private static bool _cleanedUp;
    /// <summary>
    /// Null until RunVCC starts it, which is why the setup helpers read it with ?.
    /// </summary>
    private static System.Diagnostics.Stopwatch? _bootSw;

    [STAThread]
    private static void Main(string[] args)
    {
        // Wait wraps a failure in an AggregateException, so e.Message below is the wrapper's
        // message while the full log text goes into the page.
        try
        {
            RunVCC(args).Wait();
        }
        catch (Exception e)
        {
            VRCLibLogger.LogError(e, "Creator Companion crashed: {message}", e.Message);
            VRCLibLogger.LogVerbose(e.StackTrace);
            // Called again because the failure may have happened before the boot call set IconPath
            // and WindowTitle.
            SetupWindowFrame();
            var errorWindow = new PhotinoWindow
            {
                IconFile = IconPath,
                Title = WindowTitle,
                UseOsDefaultSize = true,
                Resizable = true
            };

            // crash.html holds the {{LOG_LOCATION}} and {{ERROR}} placeholders that are filled in
            // below.
            var crashPage = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebApp", "Dist", "crash.html"));
            crashPage = crashPage.Replace("{{LOG_LOCATION}}", VRCLibLogger.LogPath);

            // open the log file and read the contents
            using (var fs = File.Open(VRCLibLogger.LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // The log is opened with FileShare.ReadWrite because the file logger still holds
                // it open; the entire log text replaces {{ERROR}}, so the page grows with the log.
                using (var reader = new StreamReader(fs))
                {
                    var error = reader.ReadToEnd();
                    crashPage = crashPage.Replace("{{ERROR}}", error);

                    errorWindow.LoadRawString(crashPage);
                    // Blocks until the user closes the crash window, then tears down and exits
                    // with code 0.
                    errorWindow.WaitForClose();

                    Cleanup().Wait();
                    Environment.Exit(0);
                }
            }
        }
    }

    private static async Task RunVCC(string[] args)
    {
        _bootSw = new System.Diagnostics.Stopwatch();
        _bootSw.Start();

        // Writes only to the debug output and log file; it is replaced after settings load,
        // because the Sentry sink needs settings.allowPii.
        _logger = SetupBootupLogging();
        VRCLibLogger.SetLoggerDirectly(_logger);
        VRCLibLogger.LogInfo($"VRCLibLogger Writing logs to {VRCLibLogger.LogPath}");

        // Setup stuff we need
        SetupWindowFrame();

        // This is the entry point for the VCC
        VRCLibLogger.LogVerbose("Starting Creator Companion");
        // Relative paths such as IconPath ("WebApp/Dist/...") and the template folder resolve
        // against this directory.
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        VRCLibLogger.LogVerbose($"Set working directory to {AppContext.BaseDirectory}");

        // Covers exits through Environment.Exit, including the ones in the mDNS handler, so
        // Cleanup still runs.
        AppDomain.CurrentDomain.ProcessExit += ProcessExit;

        // Get current build info and log it for debugging purposes
        LogBuildInfo();

        // Parse commandline arguments
        SetupCommandLineArgs(args);

        // With StopHost, a failing hosted service such as the static server or update checker
        // stops the whole host.
        Builder.Services.Configure<Microsoft.Extensions.Hosting.HostOptions>(options =>
        {
            // If any background services fail, stop the app
            options.BackgroundServiceExceptionBehavior = Microsoft.Extensions.Hosting.BackgroundServiceExceptionBehavior.StopHost;
        });

        // Setup and start the mDNS discovery service to see if any other instances are already running
        SetupMDNSDiscovery();

        // Start the static file server only if not in dev mode
        SetupStaticFileServer();

        // Start the API server
        ApiServer = SetupApiServer();

        // Advertise the api server using mDNS
        AdvertiseVCCApi();

        // Load the settings file
        var settings = Settings.Load();
        // Only the static file server is registered at this point, so the host built here can
        // serve the error page without the update checker.
        if (settings == null)
        {
            VRCLibLogger.LogError($"Failed to load settings at {Constants.SettingsFilePath}");
            // Dev mode loads pages from the dev server on port 3000 instead of the local static
            // server.
            var settingErrorUrl = _devMode ? "http://localhost:3000/error/settingsError" : WebAppStaticURL + "error/settingsError";

            MainWindow = CreateWindow(WindowTitle, _devMode);
            _applicationHost = Builder.Build();
            await _applicationHost.StartAsync();

            VRCLibLogger.LogVerbose($"Loading the error page at {_bootSw.Elapsed:g}");
            MainWindow.Load(settingErrorUrl);
            MainWindow.WaitForClose();
            await Cleanup();

            // Returns without Environment.Exit, so Main simply ends after the error window has
            // closed.
            return;
        }
        VRCLibLogger.LogInfo($"Loaded settings at {_bootSw.Elapsed:g}");

        // Same log file as the boot logger, plus websocket and Sentry sinks.
        _logger = SetupRichLogger(settings);
        VRCLibLogger.SetLoggerDirectly(_logger);

        VRCLibLogger.LogVerbose($"Running setup functions at {_bootSw.Elapsed:g}");

        // The database is initialized before templates are synced and before the window exists.
        SetupDatabase();
        SetupTemplates(); 

        VRCLibLogger.LogVerbose($"Finished setup functions at {_bootSw.Elapsed:g}");

        SetupAmplitude();

        VRCLibLogger.LogVerbose($"Creating window at {_bootSw.Elapsed:g}");
        // The window is created before the host starts; handlers are attached now so they are in
        // place when WaitForClose shows it.
        MainWindow = CreateWindow(WindowTitle, _devMode);
        VRCLibLogger.LogVerbose($"Window created at {_bootSw.Elapsed:g}");

        // Setup the main window
        MainWindow.WindowSizeChangedHandler += OnMainWindowWindowSizeChangedHandler;
        MainWindow.WindowLocationChangedHandler += OnMainWindowWindowLocationChangedHandler;
        MainWindow.WindowCreated += OnMainWindowOnWindowCreated;

        VRCLibLogger.LogVerbose($"Loading app at {_bootSw.Elapsed:g}");
        var url = _devMode ? "http://localhost:3000/project" : WebAppStaticURL + "project";
        // Load only sets the start URL here; the static server starts with the host a few lines
        // below.
        MainWindow.Load(url);

        // Clamps a saved size that is too small, e.g. 800x500 from settings becomes 975x600.
        EnsureMinimumWindowSize();

        //Start the update checker
        VRCLibLogger.LogVerbose($"Checking for updates at {_bootSw.Elapsed:g}");

        // Must be registered before Builder.Build below to be part of the host.
        Builder.Services.AddHostedService<UpdateChecker>();

        // A deep link is handled only once the frontend has connected over the websocket, so the
        // UI is ready to receive its effects.
        ApiServer.OnFrontendConnected += OnApiServerOnOnFrontendConnected;
        MainWindow.WindowClosing += OnMainWindowOnWindowClosing;

        _bootSw.Stop();

        VRCLibLogger.LogVerbose($"Everything ready, total elapsed time: {_bootSw.Elapsed:g}");

        _applicationHost = Builder.Build();
        await _applicationHost.StartAsync();

        // Blocks until the main window closes; Environment.Exit then raises ProcessExit, which
        // skips Cleanup because the closing handler already ran it.
        MainWindow.WaitForClose();
        Environment.Exit(0);
    }

    /// <summary>
    /// Runs Cleanup synchronously; returning false lets the close go ahead.
    /// </summary>
    private static bool OnMainWindowOnWindowClosing(object o, EventArgs eventArgs)
    {
        Cleanup().Wait();
        return false;
    }

    /// <summary>
    /// The null check runs on the event thread; handling runs on the thread pool, and the URL is
    /// cleared afterwards so a reconnecting frontend does not replay it.
    /// </summary>
    private static void OnApiServerOnOnFrontendConnected(object o, WebSocket webSocket)
    {
        // Handle deep link url
        if (_deepLinkUrl == null)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            await VCCSchemeHandlers.HandleCustomUrl(new Uri(_deepLinkUrl));
            _deepLinkUrl = null;
        });
    }

    private static void OnMainWindowWindowLocationChangedHandler(object o, Point point)
    {
        _debouncedSaveSizeAndPosition();
    }

    /// <summary>
    /// CreateWindow already applied the saved location when the saved size was positive; this
    /// re-applies it only when both x and y are positive, so a saved 0 or negative coordinate is
    /// not restored here.
    /// </summary>
    private static void OnMainWindowOnWindowCreated(object o, EventArgs eventArgs)
    {
        if (MainWindow == null)
            return;

        // Load the window size from the settings file (or use the default)
        var settings = Settings.Load();
        var windowSizeData = settings?.windowSizeData;
        if (windowSizeData is { x: > 0, y: > 0 })
        {
            MainWindow.Location = new Point(windowSizeData.x, windowSizeData.y);
        }
    }

    /// <summary>
    /// On Windows the size is not clamped during a drag; a background poll waits for the left mouse
    /// button to be released and clamps once. On other platforms every size change is clamped
    /// immediately.
    /// </summary>
    private static void OnMainWindowWindowSizeChangedHandler(object o, Size size)
    {
        if (System.OperatingSystem.IsWindows())
        {
            if (_isResizing) return;
            _isResizing = true;

            Task.Run(CheckForMouseUp, ResizeToken.Token);
        }
        else
        {
            EnsureMinimumWindowSize();
        }
    }

    /// <summary>
    /// Initializes analytics, tags it with the installed version and sends one startup event.
    /// </summary>
    private static void SetupAmplitude()
    {
        Amplitude.Initialize("YOUR_AMPLITUDE_API_KEY");
        Amplitude.Instance.SetBuildVersion(VCCUpdater.GetInstalledVersion());
        Amplitude.Send("VCC_Initialize");
    }

    private static void AdvertiseVCCApi()
    {
        // Instance name is "VCCApi-" plus the first group of a new GUID, e.g. "VCCApi-3f2a9c1b";
        // only the loopback address is advertised, with the reserved API port.
        var serviceProfile = new ServiceProfile($"VCCApi-{Guid.NewGuid().ToString().Split('-')[0]}", "_vccapi._tcp", (ushort)ApiServerPort, [IPAddress.Loopback]);
        ServiceDiscovery?.Advertise(serviceProfile);

        VRCLibLogger.LogInfo($"Advertising VCC API as {serviceProfile.InstanceName} on port {ApiServerPort} at {_bootSw?.Elapsed:g}");
    }

    private static ApiServer SetupApiServer()
    {
        // Find a port that is not in use
        ApiServerPort = Helpers.GetAvailableTcpPort("localhost", ApiServerPort);
        ApiServerURL = $"http://localhost:{ApiServerPort}/";

        VRCLibLogger.LogVerbose($"Starting VCC API Server at {ApiServerURL} at {_bootSw?.Elapsed:g}");
        return new ApiServer(ApiServerURL);
    }

    private static void SetupStaticFileServer()
    {
        VRCLibLogger.LogVerbose("Setting up static file server");

        // Find a port that is not in use
        StaticServerPort = Helpers.GetAvailableTcpPort("localhost", StaticServerPort);
        WebAppStaticURL = $"http://localhost:{StaticServerPort}/";

        // In dev mode no static server is registered, but the port and URL are still reserved and
        // assigned.
        if (_devMode == false)
        {
            VRCLibLogger.LogVerbose($"Starting static server at {WebAppStaticURL} at {_bootSw?.Elapsed:g}");

            Builder.Services.AddHostedService<StaticFileServer>(_ => new StaticFileServer(WebAppStaticURL));
        }
        else
        {
            // The WebView2 argument variable is set here, before any window is created, so the
            // browser process started later can pick it up.
            VRCLibLogger.LogVerbose("Running in dev mode, no static server launch");

            // Enable network debugging
            Environment.SetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS", "--enable-features=msEdgeDevToolsWdpRemoteDebugging");
        }
    }

    /// <summary>
    /// IconPath stays relative to the working directory; Windows gets the .ico, other platforms the
    /// .png.
    /// </summary>
    private static void SetupWindowFrame()
    {
        // Setup window frame
        WindowTitle = "WeldaRia Creator Companion";
        
        IconPath = Path.Combine("WebApp", "Dist");
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            IconPath = Path.Combine(IconPath, "favicon.ico");
        }
        else
        {
            IconPath = Path.Combine(IconPath, "icon.png");
        }
    }

    /// <summary>
    /// If parsing fails, WithParsed is not called and the defaults stay: no dev mode and no deep
    /// link.
    /// </summary>
    private static void SetupCommandLineArgs(string[] args)
    {
        _devMode = false;
        Parser.Default.ParseArguments<Options>(args)
            .WithParsed(o =>
            {
                _devMode = o.DevMode;
                if (!string.IsNullOrWhiteSpace(o.Url))
                    _deepLinkUrl = o.Url;
            });
    }

    /// <summary>
    /// When build info is missing, both lines are skipped, including the OS line.
    /// </summary>
    private static void LogBuildInfo()
    {
        var buildInfo = Helpers.GetBuildInfo();
        if (buildInfo != null)
        {
            // Produces e.g. "VCC version 2.3.4 (beta)", or "VCC version 2.3.4" when the branch is
            // blank.
            VRCLibLogger.LogInfo($"VCC version {buildInfo.version.Major}.{buildInfo.version.Minor}.{buildInfo.version.Patch}{(string.IsNullOrWhiteSpace(buildInfo.branch) ? "" : " (" + buildInfo.branch + ")")}");
            VRCLibLogger.LogInfo("Running on " + VRC.CreatorCompanion.Core.Utilities.OperatingSystem.GetOSInformation());
        }
    }

    /// <summary>
    /// Discovery uses IPv4 only and ignores duplicate messages; queries are sent whenever an
    /// interface appears and every 2 seconds after that.
    /// </summary>
    private static void SetupMDNSDiscovery()
    {
        VRCLibLogger.LogVerbose($"Setting up VCC discovery at {_bootSw?.Elapsed:g}");

        MulticastService = new MulticastService
        {
            UseIpv6 = false,
            IgnoreDuplicateMessages = true
        };

        ServiceDiscovery = new ServiceDiscovery(MulticastService);

        // Querying as soon as an interface is found means other instances can answer without
        // waiting for the first timed refresh.
        MulticastService.NetworkInterfaceDiscovered += (_, _) =>
        {
            // Send a query for all services
            MulticastService.SendQuery("_vccapi._tcp.local", DnsClass.IN, DnsType.ANY);
        };
        MulticastService.AnswerReceived += MDNSAnswerReceived;

        // Start the multicast service
        MulticastService.Start();

        // Refresh the mDNS query every 2 seconds until cancelled
        _ = Task.Run(SendQueries, DnsRefreshToken.Token);
    }

    /// <summary>
    /// File rolling allows 1024*1024*1024 = 1,073,741,824 bytes per file and keeps 31 files. Sentry
    /// records breadcrumbs from Debug and sends events from Error at a 0.5 sample rate, with PII
    /// controlled by the user's allowPii setting.
    /// </summary>
    private static Serilog.Core.Logger SetupRichLogger(Settings settings)
    {
        return new Serilog.LoggerConfiguration()
            .MinimumLevel.Verbose()
            .WriteTo.Debug()
            .WriteTo.LogListener(WSLogListener)
            .WriteTo.File(VRCLibLogger.LogPath, outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}", fileSizeLimitBytes: 1024 * 1024 * 1024, rollOnFileSizeLimit: true, retainedFileCountLimit: 31)
            .Enrich.FromLogContext()
            .WriteTo.Sentry(o =>
            {
                o.MinimumBreadcrumbLevel = LogEventLevel.Debug;
                o.MinimumEventLevel = LogEventLevel.Error;
                o.Dsn = "https://public-key@sentry.example/1";
                o.Environment = "dotnet";
                o.AttachStacktrace = true;
                o.StackTraceMode = Sentry.StackTraceMode.Enhanced;
                o.SampleRate = 0.5f;
                o.SendDefaultPii = settings.allowPii;
            })
            .CreateLogger();

        // Forwards each non-verbose log line to the frontend as a "log" websocket message without
        // waiting for it; verbose lines still reach the file and debug sinks.
        void WSLogListener(string s, LogEventLevel level, DateTimeOffset timestamp)
        {
            if (level == LogEventLevel.Verbose)
                return;
                
            // Logs written before the API server exists are not forwarded.
            if (ApiServer == null)
                return;
            _ = Task.Run(async () =>
            {
                await ApiServer.SendWSMessage(new WSMessage
                {
                    messageType = "log",
                    data = new Models.LogEvent
                    {
                        Message = s,
                        Level = level,
                        Timestamp = timestamp.DateTime
                    }
                });
            });
        }
    }
    
    /// <summary>
    /// Minimal logger for the boot phase, before settings are known.
    /// </summary>
    private static Serilog.Core.Logger SetupBootupLogging()
    {
        var logger = new LoggerConfiguration()
            .MinimumLevel.Verbose()
            .WriteTo.Debug()
            .WriteTo.File(VRCLibLogger.LogPath, outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}", fileSizeLimitBytes: 1024 * 1024 * 1024, rollOnFileSizeLimit: true, retainedFileCountLimit: 31)
            .Enrich.FromLogContext()
            .CreateLogger();
        VRCLibLogger.SetLoggerDirectly(logger);
        return logger;
    }

    private static void MDNSAnswerReceived(object? sender, MessageEventArgs evt)
    {
        var message = evt.Message;

        // Only check answer messages from other hosts (IAC = Inter application communication)
        try
        {
            // Ignores answers that do not mention the VCC API service type.
            if (!message.Answers.Any(record => record.CanonicalName.Contains("_vccapi._tcp")))
            {
                return;
            }

            // Check if there are any answers that match our service profile
            var answers = message.Answers.Where(r => r.CanonicalName.Contains("_vccapi._tcp"));
            // The SRV records are scanned once per matching answer, but the VCCInstances check
            // makes repeated ports skip straight past.
            foreach (var record in answers)
            {
                try
                {
                    // Check if we have any additional records that match our service profile
                    foreach (var srv in message.AdditionalRecords.OfType<SRVRecord>())
                    {
                        var port = srv.Port;
                        // Check if we already know about this instance
                        if (VCCInstances.Contains(port) || ApiServerPort == port)
                            continue;

                        VRCLibLogger.LogVerbose($"Discovered VCC API instance on port {port}");
                        VCCInstances.Add(port);

                        // If it's been less than 1 second since we launched, check if we're deep linking. if we are, send the link to the other VCC instance and close this one
                        // Also if the port is 5477 (the default API port), check if we're deep linking and close
                        if ((DateTime.Now - _launchTime).TotalSeconds >= 1 && port != InitialApiServerPort)
                            continue;

                        // Exits itself after forwarding when there is a deep link; otherwise
                        // execution falls through to the exit below.
                        CheckIfDeepLinking(port);
                        VRCLibLogger.LogVerbose("VCC is already open, closing this instance");
                        Environment.Exit(0);
                    }
                }
                catch (Exception)
                {
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// POSTs the link to the other instance's openUrl endpoint with this instance's API URL as
    /// Origin, blocking until it answers, then exits. If the request throws, the catch in
    /// MDNSAnswerReceived absorbs the exception and this instance keeps running.
    /// </summary>
    private static void CheckIfDeepLinking(int port)
    {
        if (string.IsNullOrWhiteSpace(_deepLinkUrl))
            return;

        var httpClient = new HttpClient();
        httpClient.DefaultRequestHeaders.Add("Origin", ApiServerURL);
        httpClient.PostAsJsonAsync($"http://localhost:{port}/api/commands/openUrl", new OpenUrlRequest
        {
            url = _deepLinkUrl
        }).GetAwaiter().GetResult();

        VRCLibLogger.LogInfo($"Deep link {_deepLinkUrl} opened, closing this instance");
        Environment.Exit(0);
    }

    /// <summary>
    /// Skips Cleanup if it already ran from the window-closing handler or the crash path.
    /// </summary>
    private static void ProcessExit(object sender, EventArgs e)
    {
        if (_cleanedUp)
        {
            return;
        }

        Cleanup().Wait();
    }

    /// <summary>
    /// Teardown order: API server, host (static server and update checker), resize poll, database,
    /// mDNS advertisement, then the multicast service and query loop. An exception stops the
    /// remaining steps; a TimeoutException is logged, and any other exception is dropped.
    /// </summary>
    private static async Task Cleanup()
    {
        try
        {
            ApiServer?.Close();

            if (_applicationHost != null)
            {
                await _applicationHost.StopAsync();
            }

            ResizeToken.Cancel();

            VCCDatabase.Instance.Teardown();

            ServiceDiscovery?.Unadvertise();
            ServiceDiscovery?.Dispose();
            MulticastService?.Stop();
            DnsRefreshToken.Cancel();
        }
        catch (TimeoutException te)
        {
            VRCLibLogger.LogError(te.Message);
        }
        catch (Exception)
        {
        }
        finally
        {
            _cleanedUp = true;
        }
    }

    /// <summary>
    /// A saved size is used only when both width and height are positive, and the saved location
    /// comes with it; otherwise the window is 1300x800 and centered. Dev mode enables dev tools;
    /// otherwise the context menu is turned off.
    /// </summary>
    private static PhotinoWindow CreateWindow(string windowTitle, bool devMode, PhotinoWindow? parent = null)
    {
        var window = new PhotinoWindow(parent)
        {
            IconFile = IconPath,
            Title = windowTitle,
            UseOsDefaultSize = false,
            Resizable = true
        };

        var settings = Settings.Load();
        if (settings?.windowSizeData is { width: > 0, height: > 0 })
        {
            window.Size = new Size(settings.windowSizeData.width, settings.windowSizeData.height);
            window.Location = new Point(settings.windowSizeData.x, settings.windowSizeData.y);
        }
        else
        {
            window.Size = new Size(1300, 800);
            window.Centered = true;
        }

        if (devMode)
        {
            window.SetDevToolsEnabled(true);
        }
        else
        {
            // Disable context menu
            window.SetContextMenuEnabled(false);
        }
        return window;
    }

    public static void HandleCustomUrl(Uri url)
    {
        VRCLibLogger.LogInfo($"HandleCustomUrl called with {url}");
        
    }

    /// <summary>
    /// Accepts a -d/--dev-mode flag and an optional first positional value taken as the URL to
    /// open.
    /// </summary>
    private class Options
    {
        [Option('d', "dev-mode", Required = false, HelpText = "Start in Dev Mode for React.")]
        public bool DevMode { get; set; }

        [Value(0, MetaName = "urlToOpen", Required = false)]
        public string Url { get; set; }
    }


    /// <summary>
    /// Polls every 50 ms; GetAsyncKeyState(1) reads the left mouse button, and once it reports 0
    /// the window is clamped and the loop ends.
    /// </summary>
    private static async Task CheckForMouseUp()
    {
        while (_isResizing)
        {
            if (GetAsyncKeyState(1) == 0)
            {
                _isResizing = false;
                EnsureMinimumWindowSize();
            }

            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Each axis is checked separately, e.g. 1200x500 only gets its height raised to 600. A save is
    /// queued in every case.
    /// </summary>
    private static void EnsureMinimumWindowSize()
    {
        var curSize = MainWindow?.Size ?? MinWindowSize;

        if (curSize.Width < MinWindowSize.Width)
        {
            MainWindow?.SetWidth(MinWindowSize.Width);
        }

        if (curSize.Height < MinWindowSize.Height)
        {
            MainWindow?.SetHeight(MinWindowSize.Height);
        }

        _debouncedSaveSizeAndPosition();
    }

    /// <summary>
    /// Reloads settings from disk so other stored values are kept, and overwrites only the window
    /// fields. With no window it stores 975x600 at 0,0, and nothing is written if loading fails.
    /// </summary>
    private static void SaveSizeAndPosition()
    {
        var settings = Settings.Load();
        if (settings == null) return;

        var curSize = MainWindow?.Size ?? MinWindowSize;
        var curLocation = MainWindow?.Location ?? new Point(0, 0);

        settings.windowSizeData.width = curSize.Width;
        settings.windowSizeData.height = curSize.Height;

        settings.windowSizeData.x = curLocation.X;
        settings.windowSizeData.y = curLocation.Y;

        settings.Save();
    }

    private static void SetupDatabase()
    {
        VRCLibLogger.LogVerbose("Setting up VCC database");

        VCCDatabase.Instance.Initialize();
    }

    /// <summary>
    /// Bundled templates are matched to installed ones by folder name. A missing one is copied; one
    /// whose installed manifest is not found is replaced; otherwise it is replaced only if the
    /// bundled version is strictly higher, e.g. bundled 1.2.0 over installed 1.1.5, while equal
    /// versions are left alone.
    /// </summary>
    private static void SetupTemplates()
    {
        var bundledTemplates = Directory.GetDirectories(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates"));
        var templateNames = bundledTemplates.Select(t => Path.GetFileName(t)).ToArray();
        // When the installed template folder does not exist yet, every bundled template is treated
        // as new.
        var officialTemplates = Directory.Exists(Templates.OfficialTemplatePath) ? Directory.GetDirectories(Templates.OfficialTemplatePath) : Array.Empty<string>();
        var officialTemplateNames = officialTemplates.Select(t => Path.GetFileName(t)).ToArray();

        for (var i = 0; i < bundledTemplates.Length; i++)
        {
            var templatePath = bundledTemplates[i];
            // templateNames[i] lines up with bundledTemplates[i] because both arrays come from the
            // same directory listing.
            if (Array.IndexOf(officialTemplateNames, templateNames[i]) == -1)
            {
                VRCLibLogger.LogInfo($"Copying new bundled template {templateNames[i]}");
                DirectoryCopy(templatePath, templateNames[i]);
            }
            else
            {
                var bundledTemplateManifest = Templates.GetManifestInDir(templatePath);
                var officialTemplateManifest = Templates.GetManifestByName(templateNames[i]);
                if (officialTemplateManifest == null)
                {
                    VRCLibLogger.LogInfo($"Copying new bundled template {templateNames[i]}");
                    DirectoryCopy(templatePath, templateNames[i], true);
                }
                else
                {
                    if (SemanticVersioning.Version.Parse(bundledTemplateManifest.version) > SemanticVersioning.Version.Parse(officialTemplateManifest.version))
                    {
                        VRCLibLogger.LogInfo($"Updating bundled template {templateNames[i]} to {bundledTemplateManifest.version}");
                        DirectoryCopy(templatePath, templateNames[i], true);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Checks for cancellation before each query; cancelling during the 2000 ms delay throws inside
    /// Task.Delay and ends the background task that way.
    /// </summary>
    internal static async Task SendQueries()
    {
        while (true)
        {
            if (DnsRefreshToken.Token.IsCancellationRequested)
                break;
            MulticastService?.SendQuery("_vccapi._tcp.local", DnsClass.IN, DnsType.ANY);
            await Task.Delay(2000, DnsRefreshToken.Token);
        }
    }

    /// <summary>
    /// The destination is the installed template folder for that name; with clean set it is deleted
    /// recursively first, so files dropped from the bundled template do not linger.
    /// </summary>
    internal static void DirectoryCopy(string source, string name, bool clean = false)
    {
        var dest = Path.Combine(Templates.OfficialTemplatePath, name);
        if (clean)
        {
            Directory.Delete(dest, true);
        }
        Utilities.DirectoryCopy(source, dest, true);
    }
}
