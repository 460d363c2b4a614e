/*
 * Maps websocket message types to async handlers and reports settings changes back to the
 * frontend. The constructor registers a log handler that forwards frontend log lines to the app
 * logger by level. It also subscribes to settings changes, which are pushed as serialized settings
 * in a settingsChanged message.
 */
using Newtonsoft.Json;
using Serilog.Events;
using VCCApp.Models;
using VRC.PackageManagement;
using VRC.PackageManagement.Core;
using LogEvent = VCCApp.Models.LogEvent;

namespace VCCApp.Services;

public class WSHandlers
{
    public Dictionary<string, Func<WSMessage, Task<object?>>> Handlers => _handlers;

    public void AddHandler(string path, Func<WSMessage, Task<object?>> handler)
    {
        // Dictionary.Add throws on a duplicate path, including the built-in "log".
        _handlers.Add(path, handler);
    }

    private Dictionary<string, Func<WSMessage, Task<object?>>> _handlers = new();

    public WSHandlers()
    {
        _handlers.Add("log", LogFrontend);
        Settings.OnSettingsChanged += HandleSettingsChanged;
    }

    public bool TryGetHandler(WSMessage message, out Func<WSMessage, Task<object?>> handler)
    {
        if (_handlers.ContainsKey(message.messageType))

        {
            handler = _handlers[message.messageType];
            return true;
        }

        // An unknown type returns false but still supplies a handler that resolves to null, so
        // callers can invoke it unconditionally.
        handler = EmptyHandler;
        return false;
    }

    private Task<object?> EmptyHandler(WSMessage message)
    {
        return Task.FromResult<object?>(null);
    }

    private Task<object?> LogFrontend(WSMessage message)
    {
        var logEvent = JsonConvert.DeserializeObject<LogEvent>(message.data?.ToString() ?? "");
        if (string.IsNullOrWhiteSpace(logEvent.Message))
            return EmptyHandler(message);

        // Warning maps to LogWarning, Error and Fatal map to LogError, and every other level maps
        // to LogInfo.
        switch (logEvent.Level)
        {
            case LogEventLevel.Warning:
                VRCLibLogger.LogWarning(logEvent.Message);
                break;
            case LogEventLevel.Error:
            case LogEventLevel.Fatal:
                VRCLibLogger.LogError(logEvent.Message);
                break;
            default:
                VRCLibLogger.LogInfo(logEvent.Message);
                break;
        }

        return EmptyHandler(message);
    }

    private static void HandleSettingsChanged(Settings settings)
    {
        // Wait blocks whichever thread raised the settings event until the message has been sent.
        Program.ApiServer.SendWSMessage(new WSMessage
        {
            messageType = "settingsChanged",
            data = JsonConvert.SerializeObject(settings, Settings.JsonWriteOptions)
        }).Wait();
    }
}
