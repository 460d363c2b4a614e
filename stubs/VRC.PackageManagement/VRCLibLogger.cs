// Replacement for the VRC package-manager library's logger (the library is not served by any registry).
using Serilog;
using Serilog.Events;
using VRC.PackageManagement.Core;

namespace VRC.PackageManagement;

public static class VRCLibLogger
{
    public static string LogPath { get; } = System.IO.Path.Combine(Constants.DataFolder, "Logs", "vcc.log");

    public static ILogger Log { get; private set; } = Serilog.Core.Logger.None;

    public static void SetLoggerDirectly(ILogger logger) => Log = logger;

    public static void LogVerbose(string? message) => Log.Verbose("{Message:l}", message);

    public static void LogInfo(string message) => Log.Information("{Message:l}", message);

    public static void LogWarning(string message) => Log.Warning("{Message:l}", message);

    public static void LogError(string? message) => Log.Error("{Message:l}", message);

    public static void LogError(Exception exception, string messageTemplate, params object?[] args) => Log.Error(exception, messageTemplate, args);

    public static void StdOut(object sender, CustomDataReceivedEventArgs e) => Log.Information("{Message:l}", e.Data);

    public static void StdErr(object sender, CustomDataReceivedEventArgs e) => Log.Error("{Message:l}", e.Data);

    public static void SaveStringAsLog(string content, string logName) =>
        System.IO.File.WriteAllText(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(LogPath)!, logName + ".log"), content);
}
