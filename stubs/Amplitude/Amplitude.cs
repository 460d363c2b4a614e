// Plain stand-in for the Amplitude analytics service: keeps the key and build version,
// writes each event to the log at verbose level and sends nothing.
using Newtonsoft.Json;
using VRC.PackageManagement;

namespace VCCApp.Analytics;

public class Amplitude
{
    public static Amplitude Instance { get; } = new();

    public string ApiKey { get; private set; } = "";

    public string BuildVersion { get; private set; } = "";

    public static void Initialize(string apiKey) => Instance.ApiKey = apiKey;

    public static void Send(string eventType, Dictionary<string, object>? eventProperties = null) =>
        VRCLibLogger.LogVerbose($"Amplitude event {eventType} {JsonConvert.SerializeObject(eventProperties)}");

    public void SetBuildVersion(string version) => BuildVersion = version;
}
