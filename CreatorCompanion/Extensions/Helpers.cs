using System.Net;
using System.Net.Sockets;
using System.Reflection;
using VCCApp.Models;

namespace VCCApp.Extensions;

public static class Helpers
{
    public static Action Debounce(Action action, int milliseconds)
    {
        Timer? timer = null;
        return () =>
        {
            timer?.Dispose();
            timer = new Timer(_ => action(), null, milliseconds, Timeout.Infinite);
        };
    }

    public static int GetAvailableTcpPort(string host, int startPort)
    {
        var address = Dns.GetHostAddresses(host).First(a => a.AddressFamily == AddressFamily.InterNetwork);
        for (var port = startPort; port <= IPEndPoint.MaxPort; port++)
        {
            try
            {
                var listener = new TcpListener(address, port);
                listener.Start();
                listener.Stop();
                return port;
            }
            catch (SocketException)
            {
            }
        }
        throw new InvalidOperationException($"No free TCP port on {host} from {startPort}");
    }

    public static BuildInfo? GetBuildInfo()
    {
        var informational = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (informational == null) return null;
        var parts = informational.Split('+', 2);
        if (!SemanticVersioning.Version.TryParse(parts[0], out var version)) return null;
        return new BuildInfo { version = version, branch = parts.Length > 1 ? parts[1] : null };
    }
}
